using System.Text.RegularExpressions;

namespace Skins.Utils
{
    public static class NameUtils
    {
        /// <summary>
        /// Cuts from the first "(Clone)", "(Instance)" or "Instance" to the end, along with any
        /// spaces before it. For example, "Rifle (Clone) (1)" becomes "Rifle".
        /// </summary>
        static readonly Regex CleanPattern = new(@"\s*(?:\(Clone\)|\(Instance\)|Instance).*$", RegexOptions.Compiled);

        /// <summary>
        /// Cleans common Unity/Il2Cpp naming artifacts from a string.
        /// </summary>
        public static string GetCleanName(this string name)
        {
            return CleanPattern.Replace(name, "");
        }
    }
}

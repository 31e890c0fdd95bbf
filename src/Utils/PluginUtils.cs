/*
 * Reports whether BepInEx's IL2CPP chainloader holds a plugin under the given GUID.
 */
using BepInEx.Unity.IL2CPP;

namespace Skins.Utils
{
    public static class PluginUtils
    {
        public static bool IsPluginLoaded(string pluginGuid)
        {
            return IL2CPPChainloader.Instance.Plugins.ContainsKey(pluginGuid);
        }
    }
}

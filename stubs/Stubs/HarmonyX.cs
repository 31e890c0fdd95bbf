// Stand-in for what HarmonyX adds to Lib.Harmony and the plug-in uses: [HarmonyWrapSafe] and PatchAll(Type).
using System.Reflection;

namespace HarmonyLib
{
    /// <summary>An exception thrown inside a patch method with this attribute is logged instead of reaching the game.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafeAttribute : Attribute
    {
    }

    public static class HarmonyXExtensions
    {
        /// <summary>Applies the [HarmonyPatch] methods of one class; its [HarmonyWrapSafe] methods get a finalizer that swallows their exceptions.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            // The wrap-safe methods are patched first, so the replacements built for the game
            // methods below call the already patched (not inlined) patch methods.
            var finalizer = new HarmonyMethod(typeof(HarmonyXExtensions).GetMethod(nameof(WrapSafeFinalizer), BindingFlags.NonPublic | BindingFlags.Static));
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (method.IsDefined(typeof(HarmonyWrapSafeAttribute), false))
                    harmony.Patch(method, finalizer: finalizer);
            }
            harmony.CreateClassProcessor(type).Patch();
        }

        private static Exception WrapSafeFinalizer(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception != null)
                Console.WriteLine($"[HarmonyWrapSafe] {__originalMethod.DeclaringType?.FullName}.{__originalMethod.Name} threw: {__exception.GetType().Name}: {__exception.Message.Replace(Environment.NewLine, " ").Replace('\n', ' ')}");
            return null;
        }
    }
}

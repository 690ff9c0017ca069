// Stand-in for the two HarmonyX members that the plug-in uses and Lib.Harmony lacks.
// Harmony itself is the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    // HarmonyX wraps a patch marked so in a try/catch; here it only marks the patch.
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute { }

    public static class HarmonyXExtensions
    {
        // Patches the patch methods of one class (method-level [HarmonyPatch] included).
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}

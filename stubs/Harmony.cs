// Stand-in for HarmonyX's PatchAll(Type), which the mod loader ships and Lib.Harmony lacks.
// Like HarmonyX it patches the methods of that one type, not its nested types.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}

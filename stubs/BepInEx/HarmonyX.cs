// Stand-in for the two HarmonyX calls that BepInEx ships and Lib.Harmony lacks; both hand on to Lib.Harmony.
using System;
using System.Linq;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Patches the [HarmonyPatch] methods of one class.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Removes every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony)
        {
            foreach (var original in harmony.GetPatchedMethods().ToList())
                harmony.Unpatch(original, HarmonyPatchType.All, harmony.Id);
        }
    }
}

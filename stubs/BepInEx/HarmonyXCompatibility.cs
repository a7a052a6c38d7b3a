// Stand-in for the one HarmonyX member the mod calls that Lib.Harmony lacks (BepInEx ships
// HarmonyX): UnpatchSelf, handed on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXCompatibility
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

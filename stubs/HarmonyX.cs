// Stand-in for the one member of BepInEx's Harmony fork (HarmonyX) that the plug-in calls and
// Lib.Harmony lacks; it hands on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

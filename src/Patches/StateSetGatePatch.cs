using System;
using HarmonyLib;

namespace ExtractionConfirm.Patches
{
    // On the host, blocks a non-shop point's StateSet(Success) while it is
    // Active, unless the hold confirm allowed that call via
    // ConfirmTracker.Allow. Everything else runs the original.
    [HarmonyPatch(typeof(ExtractionPoint), "StateSet")]
    internal static class StateSetGatePatch
    {
        /// <summary>
        /// Returning false skips the original StateSet, so the point stays Active. ConsumeAllow is
        /// checked last, so an allow is spent only on the exact call it was meant for.
        /// </summary>
        private static bool Prefix(ExtractionPoint __instance, ExtractionPoint.State newState)
        {
            try
            {
                if (!Plugin.IsHost())
                    return true;

                if (newState != ExtractionPoint.State.Success)
                    return true;

                if (Fields.IsShop(__instance))
                    return true;

                if (Fields.CurrentState(__instance) != ExtractionPoint.State.Active)
                    return true;

                if (ConfirmTracker.ConsumeAllow(__instance))
                    return true;

                Plugin.Log.LogInfo("Quota reached automatically — holding for manual confirm instead.");
                return false;
            }
            catch (Exception e)
            {
                // On error the original runs, so a failed lookup can never block extraction.
                Plugin.Log.LogError("ExtractionConfirm: StateSetGatePatch threw, letting original run: " + e);
                return true;
            }
        }
    }
}

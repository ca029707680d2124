using System;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;

namespace ExtractionConfirm
{
    /// <summary>
    /// Extraction Confirm — a non-shop extraction point no longer reaches
    /// Success on its own. A neutralized Hidden prop is spawned at the point,
    /// and holding it for two seconds with the haul goal met lets the Success
    /// transition through; holding it short of the goal plays the deny sound
    /// and puts the point into its warning state.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony patches are registered under this id. UnpatchSelf removes only patches with this
        /// id.
        /// </summary>
        public const string PluginGuid = "yourname.extractionconfirm";
        public const string PluginName = "Extraction Confirm";
        public const string PluginVersion = "2.0.0";

        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(PluginGuid);

            try
            {
                // PatchAll applies every [HarmonyPatch] class in this assembly.
                _harmony.PatchAll();
            }
            catch (Exception e)
            {
                Log.LogError("ExtractionConfirm: PatchAll threw — patches may be partially or fully unapplied.");
                Log.LogError(e.ToString());
            }

            // Runs after patching and only logs. Missing members do not stop the plugin from
            // loading.
            Fields.ValidateOrLog();

            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            if (_harmony == null)
                return;

            _harmony.UnpatchSelf();
        }

        // True when this client is the authoritative host: offline/practice or
        // the Photon room's master client. The patches run on every client, so
        // every authority decision must pass through here.
        internal static bool IsHost()
        {
            // Not connected counts as host, so in single-player this client makes every decision
            // itself.
            if (!PhotonNetwork.IsConnected)
                return true;
            // Connected but not yet in a room returns false, so no client acts as host until it
            // joins one.
            return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;
        }
    }
}

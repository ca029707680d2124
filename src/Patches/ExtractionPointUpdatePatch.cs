using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Photon.Pun;

namespace ExtractionConfirm.Patches
{
    /// <summary>
    /// Postfix on ExtractionPoint.Update. It runs after the original Update, every frame, for every
    /// point, on every client.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "Update")]
    internal static class ExtractionPointUpdatePatch
    {
        private const float HoldSeconds = 2f;

        /// <summary>
        /// A failed spawn is retried at most once per second rather than every frame.
        /// </summary>
        private const float SpawnRetrySeconds = 1f;

        // PhysGrabObject.grabbed can blip false for a frame mid-hold. Only
        // treat a release as real if grabbed has stayed false for at least
        // this long.
        private const float ReleaseGraceSeconds = 0.3f;

        // Pitch sweep of the hold loop over the hold duration.
        private const float StartPitch = 1.0f;
        private const float EndPitch = 2.0f;

        // Only the first exception thrown by the patch logic is logged.
        private static bool _loggedUpdateError;

        /// <summary>
        /// Static, so the diagnostic runs once per plugin lifetime, not once per point.
        /// </summary>
        private static bool _loggedDiagnostic;

        private static void Postfix(ExtractionPoint __instance)
        {
            // Runs once per session.
            if (!_loggedDiagnostic)
            {
                _loggedDiagnostic = true;
                Plugin.Log.LogInfo("ExtractionConfirm DIAGNOSTIC: InRoom=" + PhotonNetwork.InRoom
                    + " IsMasterClient=" + PhotonNetwork.IsMasterClient
                    + " IsConnected=" + PhotonNetwork.IsConnected
                    + " OfflineMode=" + PhotonNetwork.OfflineMode
                    + " IsHost()=" + Plugin.IsHost());
            }

            try
            {
                // Exceptions are caught so they never propagate into the game's Update. The flag
                // is static, so only the first error ever is logged.
                RunLogic(__instance);
            }
            catch (Exception e)
            {
                if (!_loggedUpdateError)
                {
                    _loggedUpdateError = true;
                    Plugin.Log.LogError("ExtractionConfirm: ExtractionPointUpdatePatch threw (further occurrences suppressed): " + e);
                }
            }
        }

        private static void RunLogic(ExtractionPoint point)
        {
            // Spawning, hold timing and the confirming StateSet are host-only.
            if (!Plugin.IsHost())
                return;

            bool isShop = Fields.IsShop(point);
            ExtractionPoint.State currentState = Fields.CurrentState(point);

            // Logged once per point.
            if (!_loggedPerPoint.Contains(point))
            {
                _loggedPerPoint.Add(point);
                Plugin.Log.LogInfo("ExtractionConfirm DIAGNOSTIC per-point: name=" + point.name
                    + " isShop=" + isShop
                    + " currentState=" + currentState);
            }

            if (isShop)
                return;

            HiddenState state = ConfirmTracker.GetOrCreate(point);

            // Unity's == null also treats a destroyed prop as missing, so a prop destroyed
            // elsewhere is respawned. The exception is after DespawnHidden, because Despawned is
            // never reset.
            if (currentState == ExtractionPoint.State.Active
                && state.SpawnedObject == null
                && !state.Despawned
                && Time.time - state.LastSpawnAttempt >= SpawnRetrySeconds)
            {
                state.LastSpawnAttempt = Time.time;
                SpawnHidden(point, state);
            }

            // Confirmed stops all hold handling once Success has been requested.
            if (state.SpawnedObject != null && !state.Confirmed)
            {
                UpdateHold(point, state);
            }

            // Once the extraction is complete, the Hidden prop is removed.
            if (state.SpawnedObject != null && !state.Despawned && currentState == ExtractionPoint.State.Complete)
            {
                DespawnHidden(state);
            }
        }

        private static void UpdateHold(ExtractionPoint point, HiddenState state)
        {
            // Holding Hidden for HoldSeconds confirms the extraction if the
            // quota is reached; otherwise the deny sound plays and the player
            // has to let go and grab it again for a fresh decision.
            bool grabbed = Fields.IsGrabbed(state.GrabObject);
            if (grabbed)
                state.LastGrabbedTime = Time.time;

            // Only treat it as a real release after Hidden has been continuously
            // ungrabbed for a moment, so the intermittent single-frame grabbed
            // blip doesn't keep restarting the hold sequence from scratch.
            bool effectivelyReleased = Time.time - state.LastGrabbedTime > ReleaseGraceSeconds;

            // AwaitingRelease blocks a new hold after a deny until the prop has been effectively
            // released.
            if (grabbed && !state.HoldStartTime.HasValue && !state.AwaitingRelease)
            {
                state.HoldStartTime = Time.time;
                StartHoldSound(state);
                return;
            }

            // A real release discards the progress. The next grab restarts the timer from zero.
            if (!grabbed && effectivelyReleased && state.HoldStartTime.HasValue)
            {
                state.HoldStartTime = null;
                StopHoldSound(state);
                return;
            }

            if (!grabbed && effectivelyReleased && state.AwaitingRelease)
            {
                state.AwaitingRelease = false;
            }

            if (!state.HoldStartTime.HasValue)
                return;

            // Within the grace window the timer keeps running, so a one-frame blip neither pauses
            // nor cancels the hold.
            if (!grabbed && effectivelyReleased)
                return;

            float elapsed = Time.time - state.HoldStartTime.Value;

            // Ramp the sound's pitch as the hold charges.
            if (state.HoldSound != null)
            {
                // For example, with a start at t=5.0, at t=6.0 t is 0.5 and the pitch is 1.5. At 2
                // s or more it stays at 2.0.
                float t = Mathf.Clamp01(elapsed / HoldSeconds);
                state.HoldSound.pitch = Mathf.Lerp(StartPitch, EndPitch, t);
            }

            if (elapsed < HoldSeconds)
                return;

            // GrabObject is non-null here, because a hold only starts after IsGrabbed returned
            // true, and IsGrabbed returns false for null.
            Transform soundOrigin = state.GrabObject.transform;
            if (Fields.QuotaReached(point))
            {
                // Confirmed is set before StateSet, so later frames skip UpdateHold even if the
                // call fails.
                state.Confirmed = true;
                StopHoldSound(state);
                // Let exactly this one StateSet(Success) through the gate.
                ConfirmTracker.Allow(point);
                // Allow has to come before this call, because the gate prefix consumes it during
                // this same call.
                Fields.CallStateSet(point, ExtractionPoint.State.Success);
                Plugin.Log.LogInfo("Extraction confirmed via hold.");
            }
            else
            {
                state.HoldStartTime = null;
                state.AwaitingRelease = true;
                StopHoldSound(state);

                PlayOutcomeSound(Fields.GetTruckDenySound(), soundOrigin, "deny");
                // The gate only filters Success, so Warning always goes through.
                Fields.CallStateSet(point, ExtractionPoint.State.Warning);
            }
        }

        private static void StartHoldSound(HiddenState state)
        {
            Sound chargeSound = Fields.GetTruckChargeSound();
            if (chargeSound == null)
            {
                Plugin.Log.LogWarning("ExtractionConfirm: GetTruckChargeSound() returned null — no hold sound will play.");
                return;
            }

            // Play the game's charge sound once only to get its clip and
            // volume, stop it, and loop the clip on a fresh AudioSource of our
            // own so pitch changes don't touch the game's source.
            AudioSource played = chargeSound.Play(state.GrabObject.transform, 1f, 1f, 1f, 1f);
            if (played == null || played.clip == null)
                return;

            AudioClip clip = played.clip;
            // Floor the volume so the hold loop is clearly audible.
            float volume = Mathf.Max(played.volume, 0.7f);
            played.Stop();

            // The source is a new component on the prop. StopHoldSound destroys it, so repeated
            // holds do not pile up AudioSources.
            AudioSource direct = state.GrabObject.gameObject.AddComponent<AudioSource>();
            direct.clip = clip;
            direct.loop = true;
            // A spatial blend of 1 makes the loop fully 3D, positioned at the prop.
            direct.spatialBlend = 1f;
            direct.volume = volume;
            direct.pitch = StartPitch;
            direct.Play();

            state.HoldSound = direct;
        }

        private static void SpawnHidden(ExtractionPoint point, HiddenState state)
        {
            // Prefer a spot 1.25m below the emoji screen, then the haul goal
            // screen, then just above the platform.
            Transform emojiScreenTransform = Fields.GetEmojiScreenTransform(point);
            Transform goalScreenTransform = Fields.GetHaulGoalScreenTransform(point);

            Vector3 spawnPosition;
            Quaternion spawnRotation;
            string usingSource;

            if (emojiScreenTransform != null)
            {
                spawnPosition = emojiScreenTransform.position + new Vector3(0f, -1.25f, 0f);
                spawnRotation = emojiScreenTransform.rotation;
                usingSource = "emojiScreen (lowered 1.25m)";
            }
            else if (goalScreenTransform != null)
            {
                spawnPosition = goalScreenTransform.position;
                spawnRotation = goalScreenTransform.rotation;
                usingSource = "haulGoalScreen";
            }
            else
            {
                Plugin.Log.LogWarning("ExtractionConfirm: no screen transform found, falling back to platform.");
                Transform fallback = Fields.GetPlatform(point) ?? point.transform;
                // If no platform transform is found, the point's own transform is used, raised 0.5
                // m.
                spawnPosition = fallback.position + Vector3.up * 0.5f;
                spawnRotation = fallback.rotation;
                usingSource = "platform/fallback";
            }

            PhysGrabObject grabObject;
            GameObject spawned = HiddenSpawner.SpawnNeutralized(spawnPosition, spawnRotation, out grabObject);
            // SpawnedObject stays null, so RunLogic tries again after SpawnRetrySeconds.
            if (spawned == null)
                return;

            Plugin.Log.LogInfo("ExtractionConfirm: Hidden spawned via " + usingSource + ". spawnPos=" + spawnPosition);

            state.SpawnedObject = spawned;
            state.GrabObject = grabObject;
        }

        private static void DespawnHidden(HiddenState state)
        {
            // The hold source lives on the prop, so it is stopped before the prop is destroyed.
            StopHoldSound(state);

            // Networked objects owned by this client are destroyed through
            // Photon so they disappear everywhere; otherwise destroy locally.
            if (state.SpawnedObject != null)
            {
                if (PhotonNetwork.IsConnected)
                {
                    PhotonView photonView = state.SpawnedObject.GetComponent<PhotonView>();
                    if (photonView != null && photonView.IsMine)
                    {
                        PhotonNetwork.Destroy(state.SpawnedObject);
                    }
                    else
                    {
                        // A local Destroy removes the object only on this client.
                        UnityEngine.Object.Destroy(state.SpawnedObject);
                    }
                }
                else
                {
                    UnityEngine.Object.Destroy(state.SpawnedObject); // local/offline mode fallback
                }
            }

            state.SpawnedObject = null;
            state.GrabObject = null;
            // Despawned is never cleared, so this point never spawns another prop.
            state.Despawned = true;
        }

        private static void StopHoldSound(HiddenState state)
        {
            if (state.HoldSound != null)
            {
                state.HoldSound.Stop();
                // Only the AudioSource component is destroyed. Clearing the reference keeps a
                // second StopHoldSound from acting on it.
                UnityEngine.Object.Destroy(state.HoldSound);
                state.HoldSound = null;
            }
        }

        private static void PlayOutcomeSound(Sound sound, Transform at, string label)
        {
            if (sound == null)
            {
                Plugin.Log.LogWarning("ExtractionConfirm: " + label + " sound unavailable.");
                return;
            }

            sound.Play(at, 1f, 1f, 1f, 1f);
        }

        private static readonly HashSet<ExtractionPoint> _loggedPerPoint =
            new HashSet<ExtractionPoint>();
    }
}

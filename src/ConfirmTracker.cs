/*
 * Keeps per-extraction-point hold state, plus a one-shot permission for a confirming Success. The
 * Update patch creates state lazily through GetOrCreate and calls Allow just before its own
 * StateSet(Success). The StateSet gate then takes that permission back with ConsumeAllow.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ExtractionConfirm
{
    internal class HiddenState
    {
        public GameObject SpawnedObject;
        public PhysGrabObject GrabObject;
        public float? HoldStartTime;
        public bool Confirmed;
        public bool Despawned;
        public AudioSource HoldSound;
        public bool AwaitingRelease;
        /// <summary>
        /// Starts at negative infinity so the first spawn retry check passes at once.
        /// </summary>
        public float LastSpawnAttempt = float.NegativeInfinity;
        public float LastGrabbedTime = float.NegativeInfinity;
    }

    internal static class ConfirmTracker
    {
        private static readonly Dictionary<ExtractionPoint, HiddenState> States =
            new Dictionary<ExtractionPoint, HiddenState>();

        // Host-only: points whose next StateSet(Success) came from the
        // hold confirm and must pass the StateSet gate.
        private static readonly HashSet<ExtractionPoint> AllowNextSuccess =
            new HashSet<ExtractionPoint>();

        public static HiddenState GetOrCreate(ExtractionPoint point)
        {
            HiddenState state;
            if (!States.TryGetValue(point, out state))
            {
                state = new HiddenState();
                States[point] = state;
            }
            return state;
        }

        public static void Allow(ExtractionPoint point)
        {
            AllowNextSuccess.Add(point);
        }

        public static bool ConsumeAllow(ExtractionPoint point)
        {
            // Remove returns false when no permission was set, so each Allow admits exactly one
            // gated call.
            return AllowNextSuccess.Remove(point);
        }
    }
}

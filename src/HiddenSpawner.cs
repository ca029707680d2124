using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;

namespace ExtractionConfirm
{
    internal static class HiddenSpawner
    {
        /// <summary>
        /// Both spawn branches load the prefab by this path.
        /// </summary>
        private const string ResourcePath = "enemies/Enemy - Hidden";

        // Each capsule collider gets an extra box collider this many times
        // wider than the capsule, to make the prop easier to grab.
        private const float GrabHitboxWidenFactor = 3f;

        // Spawns "Enemy - Hidden" and neutralizes it so it sits as a grabbable
        // prop instead of acting like an enemy: every MonoBehaviour except
        // PhotonView and PhysGrabObject is disabled.
        public static GameObject SpawnNeutralized(Vector3 position, Quaternion rotation, out PhysGrabObject grabObject)
        {
            grabObject = null;

            GameObject root;
            // Networked instantiation makes the prop exist on every client in the room, in
            // interest group 0.
            if (PhotonNetwork.IsConnected)
            {
                Plugin.Log.LogInfo("ExtractionConfirm: spawning via PhotonNetwork.Instantiate (connected).");
                root = PhotonNetwork.Instantiate(ResourcePath, position, rotation, 0);
            }
            else
            {
                Plugin.Log.LogInfo("ExtractionConfirm: spawning via local Instantiate (not connected to Photon).");
                GameObject prefab = Resources.Load<GameObject>(ResourcePath);
                if (prefab == null)
                {
                    Plugin.Log.LogError("ExtractionConfirm: Resources.Load<GameObject>(\"enemies/Enemy - Hidden\") returned null.");
                    return null;
                }
                // A local instance exists only on this client.
                root = Object.Instantiate(prefab, position, rotation);
            }

            if (root == null)
            {
                Plugin.Log.LogError("ExtractionConfirm: failed to spawn enemies/Enemy - Hidden");
                return null;
            }

            // Kill every enemy ability/behaviour but keep PhysGrabObject (the
            // thing that makes it grabbable) and PhotonView.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // PhotonView is kept so the object keeps its network identity, which DespawnHidden
                // relies on for PhotonNetwork.Destroy. PhysGrabObject is kept so players can grab
                // it.
                if (behaviour is PhysGrabObject || behaviour is PhotonView)
                    continue;

                behaviour.enabled = false;
            }

            // Silence all of its audio sources.
            foreach (AudioSource source in root.GetComponentsInChildren<AudioSource>(true))
            {
                source.mute = true;
            }

            // Keep every rigidbody kinematic so the prop stays where it spawned.
            foreach (Rigidbody rb in root.GetComponentsInChildren<Rigidbody>(true))
            {
                // Kinematic bodies ignore gravity and forces, so grabbing does not move the prop.
                rb.isKinematic = true;
            }

            // Disable non-convex mesh colliders (remembering their transforms)
            // and add a widened box next to every capsule collider.
            int totalColliders = 0;
            int disabledColliders = 0;
            int convexColliders = 0;
            HashSet<Transform> concaveColliderTransforms = new HashSet<Transform>();
            foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
            {
                totalColliders++;
                MeshCollider mesh = col as MeshCollider;
                bool concave = mesh != null && !mesh.convex;
                if (concave)
                {
                    col.enabled = false;
                    disabledColliders++;
                    // Renderers are matched against these transforms further down. The match is by
                    // transform identity, so only renderers on the same GameObject are affected.
                    concaveColliderTransforms.Add(col.transform);
                    continue;
                }

                convexColliders++;
                CapsuleCollider capsule = col as CapsuleCollider;
                if (capsule != null)
                {
                    // The box sits on the capsule's GameObject and so shares its transform and
                    // scale. Only local X is widened. For radius 0.2 and height 1.8 the box is 1.2
                    // × 1.8 × 0.4. The height is always placed on Y, whatever the capsule's
                    // direction.
                    BoxCollider wideBox = col.gameObject.AddComponent<BoxCollider>();
                    wideBox.center = capsule.center;
                    wideBox.size = new Vector3(capsule.radius * 2f * GrabHitboxWidenFactor, capsule.height, capsule.radius * 2f);
                }
            }

            // Renderers sharing a transform with a disabled concave collider
            // are hidden; all others are activated and made visible.
            int visibleRenderers = 0;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (concaveColliderTransforms.Contains(renderer.transform))
                {
                    renderer.enabled = false;
                }
                else
                {
                    // Only the renderer's own GameObject is activated. If a parent is inactive,
                    // the renderer still stays hidden.
                    renderer.gameObject.SetActive(true);
                    renderer.enabled = true;
                    visibleRenderers++;
                }
            }

            Plugin.Log.LogInfo("ExtractionConfirm: colliders total=" + totalColliders
                + " disabled(concave)=" + disabledColliders
                + " left-solid=" + convexColliders
                + ", renderers=" + visibleRenderers);

            // Returns the first match in hierarchy order, inactive objects included. The root is
            // returned even when no match is found, so the caller stores a null GrabObject.
            grabObject = root.GetComponentInChildren<PhysGrabObject>(true);
            if (grabObject == null)
            {
                Plugin.Log.LogError("ExtractionConfirm: spawned Hidden but found no PhysGrabObject — it won't be grabbable.");
            }

            return root;
        }
    }
}

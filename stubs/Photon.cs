// Stand-in for Photon PUN, the game's network: one process and no server. Whoever plays the
// session sets whether it is connected, in a room and the master client, or in offline mode,
// where PUN counts as all three.
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; internal set; }
    }

    public static class PhotonNetwork
    {
        private static bool _isConnected;
        private static bool _inRoom;
        private static bool _isMasterClient;

        public static bool OfflineMode { get; set; }

        public static bool IsConnected
        {
            get { return OfflineMode || _isConnected; }
            set { _isConnected = value; }
        }

        public static bool InRoom
        {
            get { return OfflineMode || _inRoom; }
            set { _inRoom = value; }
        }

        public static bool IsMasterClient
        {
            get { return OfflineMode || _isMasterClient; }
            set { _isMasterClient = value; }
        }

        // Loads the prefab through Resources, as PUN's default pool does, and owns the copy.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0)
        {
            // Unlike PUN, which returns null before a room is joined, this never checks the
            // connection state.
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null)
                return null;

            GameObject instance = Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView view in instance.GetComponentsInChildren<PhotonView>(true))
                view.IsMine = true;
            return instance;
        }

        public static void Destroy(GameObject target)
        {
            Object.Destroy(target);
        }
    }
}

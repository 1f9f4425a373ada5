// Stand-in for Mirror's hook into the player loop: a hidden object that runs the network update each frame.
using UnityEngine;

namespace Mirror
{
    [DefaultExecutionOrder(-1000)]
    internal class NetworkLoop : MonoBehaviour
    {
        private static NetworkLoop _instance;

        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("Mirror NetworkLoop");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<NetworkLoop>();
        }

        internal static void StopIfIdle()
        {
            if (_instance == null || NetworkServer.active || NetworkClient.active) return;
            Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Update()
        {
            NetworkServer.Poll();
            NetworkClient.Poll();
            // Counted first so that replies sent while handling wait for the next update.
            int toServer = NetworkServer.Pending;
            int toClient = NetworkClient.Pending;
            NetworkServer.Deliver(toServer);
            NetworkClient.Deliver(toClient);
        }
    }
}

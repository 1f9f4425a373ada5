// Stand-in for Mirror's NetworkIdentity: net id and asset id of a spawned object, its owner and visibility.
using UnityEngine;

namespace Mirror
{
    public enum Visibility
    {
        Default,
        ForceShown = 2,
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public Visibility visibility = Visibility.Default;

        /// <summary>0 until NetworkServer.Spawn.</summary>
        public uint netId { get; internal set; }
        public uint assetId { get; internal set; }
        /// <summary>The owning client's connection (set by NetworkServer.AddPlayerForConnection).</summary>
        public NetworkConnectionToClient connectionToClient { get; internal set; }

        public bool isServer => NetworkServer.active && IsIn(NetworkServer.spawned);
        public bool isLocalPlayer => ReferenceEquals(NetworkClient.localPlayer, this);

        private bool IsIn(System.Collections.Generic.Dictionary<uint, NetworkIdentity> spawned)
        {
            return netId != 0 && spawned.TryGetValue(netId, out NetworkIdentity found) && ReferenceEquals(found, this);
        }

        /// <summary>Leaves both spawned lists (also when destroyed without NetworkServer.Destroy).</summary>
        internal void Unspawn()
        {
            if (IsIn(NetworkServer.spawned))
            {
                NetworkServer.spawned.Remove(netId);
                NetworkServer.Unspawned(this);
            }
            if (IsIn(NetworkClient.spawned)) NetworkClient.spawned.Remove(netId);
        }

        private void OnDestroy() => Unspawn();
    }
}

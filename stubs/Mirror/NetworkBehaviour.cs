// Stand-in for Mirror's NetworkBehaviour: a MonoBehaviour that reads its NetworkIdentity's network state.
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity _netIdentity;

        public NetworkIdentity netIdentity
        {
            get
            {
                // Found lazily in the parents and cached here; Mirror assigns netIdentity when the
                // identity sets up its behaviours.
                if (_netIdentity == null) _netIdentity = GetComponentInParent<NetworkIdentity>(true);
                return _netIdentity;
            }
        }

        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;
    }
}

// Stand-in for Mirror's NetworkConnectionToClient: the server's end of one client connection.
namespace Mirror
{
    public class NetworkConnectionToClient
    {
        public int connectionId { get; }
        public bool isReady { get; internal set; }
        /// <summary>The player object of this connection (NetworkServer.AddPlayerForConnection).</summary>
        public NetworkIdentity identity { get; internal set; }

        /// <summary>The remote client's TCP connection; null for the host's local connection.</summary>
        internal readonly TcpPeer peer;

        internal NetworkConnectionToClient(int connectionId, TcpPeer peer)
        {
            this.connectionId = connectionId;
            this.peer = peer;
        }

        /// <summary>Serializes now; the client handles it in the next network update.</summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            byte[] data = MessagePacking.Pack(message);
            if (data == null) return;
            if (peer != null) peer.Send(data);
            else NetworkClient.Enqueue(data);
        }
    }
}

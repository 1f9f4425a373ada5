// Stand-in for Mirror's NetworkConnectionToClient: the server's end of one client connection.
namespace Mirror
{
    public class NetworkConnectionToClient
    {
        public int connectionId { get; }
        public bool isReady { get; internal set; }
        /// <summary>The player object of this connection (NetworkServer.AddPlayerForConnection).</summary>
        public NetworkIdentity identity { get; internal set; }

        internal NetworkConnectionToClient(int connectionId)
        {
            this.connectionId = connectionId;
        }

        /// <summary>Serializes now; the client handles it in the next network update.</summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            byte[] data = MessagePacking.Pack(message);
            // Only the host's local connection exists: its client is in this process.
            if (data != null) NetworkClient.Enqueue(data);
        }
    }
}

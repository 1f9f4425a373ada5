// Stand-in for Mirror's NetworkClient: this process's client (the host's own, or a remote one over
// loopback TCP), its handlers, spawn handlers and spawned objects.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace Mirror
{
    public delegate GameObject SpawnHandlerDelegate(SpawnMessage msg);
    public delegate void UnSpawnDelegate(GameObject spawned);

    public static class NetworkClient
    {
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static bool ready { get; private set; }
        public static Dictionary<uint, NetworkIdentity> spawned { get; } = new Dictionary<uint, NetworkIdentity>();

        internal static NetworkIdentity localPlayer;

        private static readonly Dictionary<int, Action<NetworkReader>> Handlers = new Dictionary<int, Action<NetworkReader>>();
        // Used for objects a remote server spawns; the host client shares the server's objects instead.
        private static readonly Dictionary<uint, (SpawnHandlerDelegate spawn, UnSpawnDelegate unspawn)> SpawnHandlers =
            new Dictionary<uint, (SpawnHandlerDelegate spawn, UnSpawnDelegate unspawn)>();
        private static readonly Queue<byte[]> Inbox = new Queue<byte[]>();
        // The connection to a server in another process; null in host mode.
        private static TcpPeer _peer;
        private static Vector3 _sentPosition;
        private static Quaternion _sentRotation;

        /// <summary>
        /// Host mode: connects to the server of this process (NetworkServer.Listen first) as
        /// connection 0, ready at once; the server's spawned objects appear in spawned.
        /// </summary>
        public static void ConnectHost()
        {
            if (!NetworkServer.active)
            {
                Debug.LogError("NetworkClient.ConnectHost: the server is not active");
                return;
            }
            active = true;
            isConnected = true;
            ready = true;
            NetworkServer.AddLocalConnection();
            foreach (KeyValuePair<uint, NetworkIdentity> pair in NetworkServer.spawned)
                spawned[pair.Key] = pair.Value;
            NetworkLoop.Ensure();
        }

        /// <summary>
        /// Remote client: connects to a server in another process over TCP (NetworkServer.Listen with
        /// a port there). Then NetworkClient.Ready() (the server sends the objects it spawned with an
        /// asset id, which the registered spawn handlers build) and NetworkClient.AddPlayer(player).
        /// </summary>
        public static bool Connect(string address, int port)
        {
            var client = new TcpClient();
            try
            {
                client.Connect(IPAddress.Parse(address), port);
            }
            catch (SocketException e)
            {
                client.Dispose();
                Debug.LogError("NetworkClient: cannot connect to " + address + ":" + port + ": " + e.Message);
                return false;
            }
            _peer = new TcpPeer(client);
            active = true;
            isConnected = true;
            ReplaceHandler<SpawnMessage>(OnSpawn);
            ReplaceHandler<ObjectDestroyMessage>(OnObjectDestroy);
            NetworkLoop.Ensure();
            Debug.Log("NetworkClient: connected to " + address + ":" + port);
            return true;
        }

        /// <summary>Tells the server this client has loaded its level: it starts sending spawned objects.</summary>
        public static void Ready()
        {
            ready = true;
            Send(new ReadyMessage());
        }

        /// <summary>
        /// The client's own player (built by the client in its level) becomes the local player; the
        /// server is asked for this connection's player object, which then follows its moves.
        /// </summary>
        public static void AddPlayer(NetworkIdentity player)
        {
            localPlayer = player;
            Send(new AddPlayerMessage());
        }

        /// <summary>Serializes now; the server handles it in the next network update.</summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkClient.Send: not connected");
                return;
            }
            byte[] data = MessagePacking.Pack(message);
            if (data == null) return;
            if (_peer != null) _peer.Send(data);
            else NetworkServer.Enqueue(NetworkServer.localConnection, data);
        }

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            Handlers[MessagePacking.Id<T>()] = reader =>
            {
                if (MessagePacking.TryRead(reader, out T message)) handler(message);
            };
        }

        public static void RegisterSpawnHandler(uint assetId, SpawnHandlerDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
        {
            SpawnHandlers[assetId] = (spawnHandler, unspawnHandler);
        }

        /// <summary>Disconnects; clears handlers, spawn handlers, spawned objects and queued messages.</summary>
        public static void Shutdown()
        {
            active = false;
            isConnected = false;
            ready = false;
            NetworkServer.RemoveLocalConnection();
            spawned.Clear();
            localPlayer = null;
            Handlers.Clear();
            SpawnHandlers.Clear();
            Inbox.Clear();
            _peer?.Close();
            _peer = null;
            NetworkLoop.StopIfIdle();
        }

        /// <summary>Remote client: queues the frames that arrived and sends the local player's move.</summary>
        internal static void Poll()
        {
            if (_peer == null) return;
            foreach (byte[] frame in _peer.Receive()) Enqueue(frame);
            if (_peer.Closed)
            {
                Debug.Log("NetworkClient: disconnected from the server");
                _peer = null;
                active = false;
                isConnected = false;
                ready = false;
                return;
            }
            if (localPlayer == null) return;
            Transform t = localPlayer.transform;
            if (t.position.Equals(_sentPosition) && t.rotation.Equals(_sentRotation)) return;
            _sentPosition = t.position;
            _sentRotation = t.rotation;
            Send(new PlayerMoveMessage { position = _sentPosition, rotation = _sentRotation });
        }

        private static void OnSpawn(SpawnMessage msg)
        {
            if (!SpawnHandlers.TryGetValue(msg.assetId, out (SpawnHandlerDelegate spawn, UnSpawnDelegate unspawn) handler))
            {
                Debug.LogWarning("NetworkClient: no spawn handler for asset id " + msg.assetId + ", net id " + msg.netId + " not spawned");
                return;
            }
            GameObject go = handler.spawn(msg);
            NetworkIdentity identity = go != null ? go.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError("NetworkClient: the spawn handler for asset id " + msg.assetId + " gave no object with a NetworkIdentity");
                return;
            }
            identity.netId = msg.netId;
            identity.assetId = msg.assetId;
            spawned[msg.netId] = identity;
        }

        private static void OnObjectDestroy(ObjectDestroyMessage msg)
        {
            if (!spawned.TryGetValue(msg.netId, out NetworkIdentity identity)) return;
            spawned.Remove(msg.netId);
            if (identity != null && SpawnHandlers.TryGetValue(identity.assetId, out (SpawnHandlerDelegate spawn, UnSpawnDelegate unspawn) handler))
                handler.unspawn(identity.gameObject);
        }

        internal static void Enqueue(byte[] data)
        {
            if (isConnected) Inbox.Enqueue(data);
        }

        internal static int Pending => Inbox.Count;

        /// <summary>Handles the first <paramref name="count"/> queued messages (those sent before this update).</summary>
        internal static void Deliver(int count)
        {
            for (; count > 0 && Inbox.Count > 0; count--)
            {
                var reader = new NetworkReader(Inbox.Dequeue());
                int id = reader.ReadInt();
                if (!Handlers.TryGetValue(id, out Action<NetworkReader> handler))
                {
                    Debug.LogWarning("NetworkClient: message of unknown type " + id + " dropped");
                    continue;
                }
                try
                {
                    handler(reader);
                }
                catch (Exception e)
                {
                    Debug.LogError("NetworkClient: message handler failed: " + e);
                }
            }
        }
    }
}

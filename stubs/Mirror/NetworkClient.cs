// Stand-in for Mirror's NetworkClient: this process's client, its handlers, spawn handlers and spawned objects.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>What a spawn handler gets to build a spawned object.</summary>
    public struct SpawnMessage
    {
        public Vector3 position;
        public Quaternion rotation;
    }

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

        /// <summary>Serializes now; the server handles it in the next network update.</summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!isConnected)
            {
                Debug.LogError("NetworkClient.Send: not connected");
                return;
            }
            byte[] data = MessagePacking.Pack(message);
            if (data != null) NetworkServer.Enqueue(NetworkServer.localConnection, data);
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
            NetworkLoop.StopIfIdle();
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

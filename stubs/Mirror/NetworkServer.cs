// Stand-in for Mirror's NetworkServer: connections, message handlers and spawned objects of the server.
//
// Host mode (server plus this process's client) — what the host program does:
//   NetworkServer.Listen(maxConnections);   // server active
//   NetworkClient.ConnectHost();            // local client: connected and ready; connection 0 on the server
//   NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, playerObject);  // optional: the local player
//   Engine.Step(dt) ...                     // each frame's network update delivers the messages sent before it
//   NetworkServer.Shutdown();               // stops server and host client; resets all static state
// Messages are packed with Writer<T>.write (type id + payload) when sent and read with Reader<T>.read
// when delivered; a message of a type without a handler is logged and dropped.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; private set; }
        /// <summary>The host's own client connection (id 0); null without a host client.</summary>
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new Dictionary<int, NetworkConnectionToClient>();
        public static Dictionary<uint, NetworkIdentity> spawned { get; } = new Dictionary<uint, NetworkIdentity>();

        private static readonly Dictionary<int, Action<NetworkConnectionToClient, NetworkReader>> Handlers =
            new Dictionary<int, Action<NetworkConnectionToClient, NetworkReader>>();
        private static readonly Queue<(NetworkConnectionToClient conn, byte[] data)> Inbox =
            new Queue<(NetworkConnectionToClient conn, byte[] data)>();
        private static uint _nextNetId = 1;

        public static void Listen(int maxConnections)
        {
            active = true;
            NetworkLoop.Ensure();
        }

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            Handlers[MessagePacking.Id<T>()] = (conn, reader) =>
            {
                if (MessagePacking.TryRead(reader, out T message)) handler(conn, message);
            };
        }

        /// <summary>Gives the object a net id and records its asset id; the host client sees it at once.</summary>
        public static void Spawn(GameObject obj, uint assetId = 0)
        {
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Spawn: server not active, " + obj.name + " not spawned");
                return;
            }
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("NetworkServer.Spawn: " + obj.name + " has no NetworkIdentity");
                return;
            }
            if (identity.isServer) return;
            identity.netId = _nextNetId++;
            identity.assetId = assetId;
            spawned[identity.netId] = identity;
            if (localConnection != null) NetworkClient.spawned[identity.netId] = identity;
        }

        /// <summary>Removes the object from the server's and the client's spawned lists and destroys it.</summary>
        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null) identity.Unspawn();
            UnityEngine.Object.Destroy(obj);
        }

        /// <summary>Makes the object the connection's player (spawning it if needed).</summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError("NetworkServer.AddPlayerForConnection: " + player.name + " has no NetworkIdentity");
                return false;
            }
            conn.identity = identity;
            identity.connectionToClient = conn;
            Spawn(player);
            if (conn == localConnection) NetworkClient.localPlayer = identity;
            return true;
        }

        /// <summary>Stops the server (and the host client); clears connections, handlers, spawned objects and queued messages.</summary>
        public static void Shutdown()
        {
            if (localConnection != null) NetworkClient.Shutdown();
            active = false;
            connections.Clear();
            spawned.Clear();
            Handlers.Clear();
            Inbox.Clear();
            _nextNetId = 1;
            NetworkLoop.StopIfIdle();
        }

        internal static NetworkConnectionToClient AddLocalConnection()
        {
            localConnection = new NetworkConnectionToClient(0) { isReady = true };
            connections[0] = localConnection;
            return localConnection;
        }

        internal static void RemoveLocalConnection()
        {
            if (localConnection == null) return;
            connections.Remove(localConnection.connectionId);
            localConnection = null;
        }

        internal static void Enqueue(NetworkConnectionToClient conn, byte[] data)
        {
            if (active) Inbox.Enqueue((conn, data));
        }

        internal static int Pending => Inbox.Count;

        /// <summary>Handles the first <paramref name="count"/> queued messages (those sent before this update).</summary>
        internal static void Deliver(int count)
        {
            for (; count > 0 && Inbox.Count > 0; count--)
            {
                (NetworkConnectionToClient conn, byte[] data) = Inbox.Dequeue();
                if (!connections.ContainsKey(conn.connectionId)) continue;
                var reader = new NetworkReader(data);
                int id = reader.ReadInt();
                if (!Handlers.TryGetValue(id, out Action<NetworkConnectionToClient, NetworkReader> handler))
                {
                    Debug.LogWarning("NetworkServer: message of unknown type " + id + " from connection " + conn.connectionId + " dropped");
                    continue;
                }
                try
                {
                    handler(conn, reader);
                }
                catch (Exception e)
                {
                    Debug.LogError("NetworkServer: message handler failed: " + e);
                }
            }
        }
    }
}

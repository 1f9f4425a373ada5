// Stand-in for Mirror's NetworkServer: connections, message handlers and spawned objects of the server.
//
// Host mode (server plus this process's client) — what the host program does:
//   NetworkServer.Listen(maxConnections, port);   // server active; with a port > 0 also on 127.0.0.1:port
//   NetworkClient.ConnectHost();            // local client: connected and ready; connection 0 on the server
//   NetworkServer.AddPlayerForConnection(NetworkServer.localConnection, playerObject);  // optional: the local player
//   Engine.Step(dt) ...                     // each frame's network update delivers the messages sent before it
//   NetworkServer.Shutdown();               // stops server and host client; resets all static state
// Messages are packed with Writer<T>.write (type id + payload) when sent and read with Reader<T>.read
// when delivered; a message of a type without a handler is logged and dropped.
//
// Remote clients (other processes, see NetworkClient.Connect): each network update accepts them
// (connections 1, 2, ...) and reads their frames. A client's ReadyMessage makes its connection ready
// and brings it a SpawnMessage for every spawned object with an asset id (and later spawns and
// destroys of such objects); objects without one belong to the client's own level. Its
// AddPlayerMessage goes to the host program's handler, which calls AddPlayerForConnection; the
// player then follows the client's PlayerMoveMessages. A client that goes away loses its player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        private static int _nextConnectionId = 1;
        private static TcpListener _listener;

        /// <summary>Starts the server; a port above 0 also takes remote clients on 127.0.0.1:port.</summary>
        public static void Listen(int maxConnections, int port = 0)
        {
            active = true;
            ReplaceHandler<ReadyMessage>(OnReady);
            ReplaceHandler<PlayerMoveMessage>(OnPlayerMove);
            if (port > 0)
            {
                _listener = new TcpListener(IPAddress.Loopback, port);
                _listener.Start();
                Debug.Log("NetworkServer: listening on 127.0.0.1:" + port);
            }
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
            if (assetId != 0) SendToRemote(SpawnMessageOf(identity));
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
            _listener?.Stop();
            _listener = null;
            foreach (NetworkConnectionToClient conn in connections.Values) conn.peer?.Close();
            _nextConnectionId = 1;
            active = false;
            connections.Clear();
            spawned.Clear();
            Handlers.Clear();
            Inbox.Clear();
            _nextNetId = 1;
            NetworkLoop.StopIfIdle();
        }

        /// <summary>Accepts waiting remote clients, queues the frames they sent and drops those that left.</summary>
        internal static void Poll()
        {
            if (_listener == null) return;
            while (_listener.Pending())
            {
                var conn = new NetworkConnectionToClient(_nextConnectionId++, new TcpPeer(_listener.AcceptTcpClient()));
                connections[conn.connectionId] = conn;
                Debug.Log("NetworkServer: remote client connected as connection " + conn.connectionId);
            }
            foreach (NetworkConnectionToClient conn in connections.Values.Where(c => c.peer != null).ToList())
            {
                foreach (byte[] frame in conn.peer.Receive()) Enqueue(conn, frame);
                if (!conn.peer.Closed) continue;
                connections.Remove(conn.connectionId);
                Debug.Log("NetworkServer: connection " + conn.connectionId + " left");
                if (conn.identity != null) Destroy(conn.identity.gameObject);
            }
        }

        /// <summary>Tells the ready remote clients that a spawned object with an asset id is gone.</summary>
        internal static void Unspawned(NetworkIdentity identity)
        {
            if (identity.assetId != 0) SendToRemote(new ObjectDestroyMessage { netId = identity.netId });
        }

        private static void SendToRemote<T>(T message) where T : struct, NetworkMessage
        {
            foreach (NetworkConnectionToClient conn in connections.Values)
                if (conn.peer != null && conn.isReady) conn.Send(message);
        }

        private static SpawnMessage SpawnMessageOf(NetworkIdentity identity) => new SpawnMessage
        {
            netId = identity.netId,
            assetId = identity.assetId,
            position = identity.transform.position,
            rotation = identity.transform.rotation,
        };

        private static void OnReady(NetworkConnectionToClient conn, ReadyMessage msg)
        {
            if (conn.isReady) return;
            conn.isReady = true;
            foreach (NetworkIdentity identity in spawned.Values)
                if (identity != null && identity.assetId != 0) conn.Send(SpawnMessageOf(identity));
        }

        private static void OnPlayerMove(NetworkConnectionToClient conn, PlayerMoveMessage msg)
        {
            if (conn.identity != null) conn.identity.transform.SetPositionAndRotation(msg.position, msg.rotation);
        }

        internal static NetworkConnectionToClient AddLocalConnection()
        {
            localConnection = new NetworkConnectionToClient(0, null) { isReady = true };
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

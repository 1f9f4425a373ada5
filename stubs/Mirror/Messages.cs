// Stand-in for Mirror's own messages between a remote client and the server: ready, add player,
// spawn, destroy, and the local player's movement; their serializers are set here.
using UnityEngine;

namespace Mirror
{
    /// <summary>A spawned object as the server sends it; also what a spawn handler gets to build it.</summary>
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
    }

    /// <summary>Sent by NetworkClient.AddPlayer; the host program handles it on the server.</summary>
    public struct AddPlayerMessage : NetworkMessage
    {
    }

    internal struct ReadyMessage : NetworkMessage
    {
    }

    internal struct ObjectDestroyMessage : NetworkMessage
    {
        public uint netId;
    }

    /// <summary>The client's player moves on the client; the server's copy follows.</summary>
    internal struct PlayerMoveMessage : NetworkMessage
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    internal static class BuiltinMessages
    {
        public static void Register()
        {
            Writer<SpawnMessage>.write = (w, m) =>
            {
                w.WriteUInt(m.netId);
                w.WriteUInt(m.assetId);
                w.WriteVector3(m.position);
                WriteRotation(w, m.rotation);
            };
            Reader<SpawnMessage>.read = r => new SpawnMessage
            {
                netId = r.ReadUInt(),
                assetId = r.ReadUInt(),
                position = r.ReadVector3(),
                rotation = ReadRotation(r),
            };
            Writer<AddPlayerMessage>.write = (w, m) => { };
            Reader<AddPlayerMessage>.read = r => new AddPlayerMessage();
            Writer<ReadyMessage>.write = (w, m) => { };
            Reader<ReadyMessage>.read = r => new ReadyMessage();
            Writer<ObjectDestroyMessage>.write = (w, m) => w.WriteUInt(m.netId);
            Reader<ObjectDestroyMessage>.read = r => new ObjectDestroyMessage { netId = r.ReadUInt() };
            Writer<PlayerMoveMessage>.write = (w, m) =>
            {
                w.WriteVector3(m.position);
                WriteRotation(w, m.rotation);
            };
            Reader<PlayerMoveMessage>.read = r => new PlayerMoveMessage { position = r.ReadVector3(), rotation = ReadRotation(r) };
        }

        private static void WriteRotation(NetworkWriter w, Quaternion q)
        {
            w.WriteFloat(q.x);
            w.WriteFloat(q.y);
            w.WriteFloat(q.z);
            w.WriteFloat(q.w);
        }

        private static Quaternion ReadRotation(NetworkReader r) => new Quaternion(r.ReadFloat(), r.ReadFloat(), r.ReadFloat(), r.ReadFloat());
    }
}

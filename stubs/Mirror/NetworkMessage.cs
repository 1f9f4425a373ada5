// Stand-in for Mirror's message basics: NetworkMessage, the Writer<T>/Reader<T> serializer slots,
// Channels, and how a message is packed (stable type id + payload) and read back.
using System;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage
    {
    }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public static class Channels
    {
        public const int Reliable = 0;
    }

    internal static class MessagePacking
    {
        static MessagePacking()
        {
            BuiltinMessages.Register();
        }

        /// <summary>Stable id of a message type: FNV-1a hash of its full name, the same in every process.</summary>
        public static int Id<T>()
        {
            uint hash = 2166136261;
            foreach (char c in typeof(T).FullName)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        /// <summary>Type id then the payload written by Writer&lt;T&gt;.write; null when T has no writer.</summary>
        public static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            if (Writer<T>.write == null)
            {
                Debug.LogError("Mirror: no writer for " + typeof(T).FullName + ", message dropped");
                return null;
            }
            var writer = new NetworkWriter();
            writer.WriteInt(Id<T>());
            Writer<T>.write(writer, message);
            return writer.ToArray();
        }

        /// <summary>Reads the payload with Reader&lt;T&gt;.read; false (logged) when that fails.</summary>
        public static bool TryRead<T>(NetworkReader reader, out T message) where T : struct, NetworkMessage
        {
            message = default;
            if (Reader<T>.read == null)
            {
                Debug.LogError("Mirror: no reader for " + typeof(T).FullName + ", message dropped");
                return false;
            }
            try
            {
                message = Reader<T>.read(reader);
            }
            catch (Exception e)
            {
                Debug.LogError("Mirror: reading " + typeof(T).FullName + " failed, message dropped: " + e.Message);
                return false;
            }
            if (reader.Remaining > 0)
                Debug.LogWarning("Mirror: " + typeof(T).FullName + " left " + reader.Remaining + " bytes unread");
            return true;
        }
    }
}

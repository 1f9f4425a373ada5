// Stand-in for Mirror's NetworkReader: reads what NetworkWriter wrote; reading past the end throws.
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public class NetworkReader
    {
        private readonly byte[] _buffer;
        private int _position;

        public NetworkReader(byte[] buffer)
        {
            _buffer = buffer;
        }

        public int Remaining => _buffer.Length - _position;

        public byte ReadByte()
        {
            if (_position >= _buffer.Length)
                throw new EndOfStreamException("NetworkReader: read past the end (" + _buffer.Length + " bytes)");
            return _buffer[_position++];
        }

        public bool ReadBool() => ReadByte() != 0;

        public ushort ReadUShort() => (ushort)(ReadByte() | ReadByte() << 8);

        public uint ReadUInt()
        {
            uint value = 0;
            for (int i = 0; i < 4; i++)
                value |= (uint)ReadByte() << (8 * i);
            return value;
        }

        public int ReadInt() => (int)ReadUInt();

        public float ReadFloat() => BitConverter.UInt32BitsToSingle(ReadUInt());

        public int ReadVarInt()
        {
            uint zigzag = 0;
            for (int shift = 0; ; shift += 7)
            {
                if (shift > 28) throw new InvalidDataException("NetworkReader: VarInt longer than 5 bytes");
                byte b = ReadByte();
                zigzag |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) break;
            }
            return (int)(zigzag >> 1) ^ -(int)(zigzag & 1);
        }

        public string ReadString()
        {
            // Mirror's reader takes a ushort length prefix here (0 for null, otherwise byte count
            // + 1). This stub reads a zigzag VarInt instead, so it only pairs with this stub's
            // writer.
            int prefix = ReadVarInt();
            if (prefix == 0) return null;
            int length = prefix - 1;
            if (length < 0 || length > Remaining)
                throw new EndOfStreamException("NetworkReader: string of " + length + " bytes past the end");
            string value = Encoding.UTF8.GetString(_buffer, _position, length);
            _position += length;
            return value;
        }

        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
    }
}

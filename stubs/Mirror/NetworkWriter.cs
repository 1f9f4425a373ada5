// Stand-in for Mirror's NetworkWriter: little-endian primitives, zigzag VarInt, UTF-8 strings.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public class NetworkWriter
    {
        private readonly List<byte> _bytes = new List<byte>();

        public byte[] ToArray() => _bytes.ToArray();

        public void WriteByte(byte value) => _bytes.Add(value);

        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

        public void WriteUShort(ushort value)
        {
            WriteByte((byte)value);
            WriteByte((byte)(value >> 8));
        }

        public void WriteUInt(uint value)
        {
            for (int i = 0; i < 4; i++)
                WriteByte((byte)(value >> (8 * i)));
        }

        public void WriteInt(int value) => WriteUInt((uint)value);

        public void WriteFloat(float value) => WriteUInt(BitConverter.SingleToUInt32Bits(value));

        /// <summary>Zigzag, then 7 bits a byte: small values of either sign take one byte.</summary>
        public void WriteVarInt(int value)
        {
            uint zigzag = (uint)((value << 1) ^ (value >> 31));
            while (zigzag >= 0x80)
            {
                WriteByte((byte)(zigzag | 0x80));
                zigzag >>= 7;
            }
            WriteByte((byte)zigzag);
        }

        /// <summary>Byte length + 1 as VarInt (0 = null), then UTF-8 bytes.</summary>
        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteVarInt(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // Mirror writes this prefix as a ushort. The VarInt here keeps the same rule (0 for
            // null, byte count + 1) but not Mirror's bytes.
            WriteVarInt(bytes.Length + 1);
            _bytes.AddRange(bytes);
        }

        public void WriteVector3(Vector3 value)
        {
            WriteFloat(value.x);
            WriteFloat(value.y);
            WriteFloat(value.z);
        }
    }
}

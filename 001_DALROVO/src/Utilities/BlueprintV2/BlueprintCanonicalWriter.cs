/*
 * Builds a byte sequence from fixed-layout little-endian values: 32-bit values low byte first,
 * 64-bit as the low word then the high word, floats by their exact bit pattern, and bools as one
 * byte. Strings (as UTF-8) and byte arrays get a 32-bit length prefix, with -1 for null, so null
 * and empty stay distinct.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Utilities.BlueprintV2
{
    public sealed class BlueprintCanonicalWriter
    {
        private readonly List<byte> _bytes = new(256);

        public void WriteByte(byte value) => _bytes.Add(value);

        public void WriteUInt32(uint value)
        {
            // Example: 0x01020304 appends 04, 03, 02, 01 on any machine.
            _bytes.Add((byte)value);
            _bytes.Add((byte)(value >> 8));
            _bytes.Add((byte)(value >> 16));
            _bytes.Add((byte)(value >> 24));
        }

        public void WriteUInt64(ulong value)
        {
            WriteUInt32((uint)value);
            WriteUInt32((uint)(value >> 32));
        }

        public void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

        public void WriteSingle(float value) => WriteInt32(BitConverter.SingleToInt32Bits(value));

        public void WriteString(string value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
            WriteInt32(bytes.Length);
            _bytes.AddRange(bytes);
        }

        public void WriteBytes(byte[] value)
        {
            if (value == null)
            {
                WriteInt32(-1);
                return;
            }

            WriteInt32(value.Length);
            _bytes.AddRange(value);
        }

        public byte[] ToArray() => _bytes.ToArray();
    }
}

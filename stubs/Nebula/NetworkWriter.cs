// Stand-in for Nebula's NetworkWriter and NetworkReader: little-endian binary, strings as a length-prefixed UTF-8 run.
using System;
using System.Text;
using UnityEngine;

namespace Nebula
{
    public sealed class NetworkWriter
    {
        byte[] _buffer;
        int _length;

        public NetworkWriter(int capacity = 64) { _buffer = new byte[Math.Max(capacity, 8)]; }

        public int Length => _length;

        void Put(ulong value, int bytes)
        {
            if (_length + bytes > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + bytes));
            for (int i = 0; i < bytes; i++) _buffer[_length++] = (byte)(value >> (8 * i));
        }

        public void WriteByte(byte value) => Put(value, 1);
        public void WriteSByte(sbyte value) => Put((byte)value, 1);
        public void WriteBool(bool value) => Put(value ? 1UL : 0UL, 1);
        public void WriteUShort(ushort value) => Put(value, 2);
        public void WriteInt(int value) => Put((uint)value, 4);
        public void WriteUInt(uint value) => Put(value, 4);
        public void WriteLong(long value) => Put((ulong)value, 8);
        public void WriteULong(ulong value) => Put(value, 8);
        public void WriteFloat(float value) => Put((uint)BitConverter.SingleToInt32Bits(value), 4);

        public void WriteVector2(Vector2 value) { WriteFloat(value.x); WriteFloat(value.y); }
        public void WriteVector3(Vector3 value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); }

        public void WriteQuaternion(Quaternion value)
        {
            WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); WriteFloat(value.w);
        }

        /// <summary>Null is written as length 0xFFFF and reads back as null.</summary>
        public void WriteString(string value)
        {
            if (value == null) { WriteUShort(ushort.MaxValue); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length >= ushort.MaxValue) throw new ArgumentException("string too long for the wire: " + bytes.Length + " bytes");
            WriteUShort((ushort)bytes.Length);
            WriteBytes(bytes, 0, bytes.Length);
        }

        public void WriteBytes(byte[] bytes, int offset, int count)
        {
            if (_length + count > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
            Buffer.BlockCopy(bytes, offset, _buffer, _length, count);
            _length += count;
        }

        public byte[] ToArray()
        {
            byte[] copy = new byte[_length];
            Buffer.BlockCopy(_buffer, 0, copy, 0, _length);
            return copy;
        }

        public ArraySegment<byte> ToSegment() => new ArraySegment<byte>(_buffer, 0, _length);
    }

    public sealed class NetworkReader
    {
        readonly byte[] _buffer;
        readonly int _end;
        int _position;

        public NetworkReader(byte[] bytes) : this(new ArraySegment<byte>(bytes ?? Array.Empty<byte>())) { }

        public NetworkReader(ArraySegment<byte> bytes)
        {
            _buffer = bytes.Array ?? Array.Empty<byte>();
            _position = bytes.Offset;
            _end = bytes.Offset + bytes.Count;
        }

        public int Remaining => _end - _position;

        public void Skip(int bytes)
        {
            Need(bytes);
            _position += bytes;
        }

        void Need(int bytes)
        {
            if (bytes < 0 || _position + bytes > _end)
                throw new System.IO.EndOfStreamException($"read of {bytes} bytes past the end ({Remaining} left)");
        }

        ulong Take(int bytes)
        {
            Need(bytes);
            ulong value = 0;
            for (int i = 0; i < bytes; i++) value |= (ulong)_buffer[_position++] << (8 * i);
            return value;
        }

        public byte ReadByte() => (byte)Take(1);
        public sbyte ReadSByte() => (sbyte)(byte)Take(1);
        public bool ReadBool() => Take(1) != 0;
        public ushort ReadUShort() => (ushort)Take(2);
        public int ReadInt() => (int)(uint)Take(4);
        public uint ReadUInt() => (uint)Take(4);
        public long ReadLong() => (long)Take(8);
        public ulong ReadULong() => Take(8);
        public float ReadFloat() => BitConverter.Int32BitsToSingle((int)(uint)Take(4));
        public Vector2 ReadVector2() => new Vector2(ReadFloat(), ReadFloat());
        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        public Quaternion ReadQuaternion() => new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());

        public string ReadString()
        {
            ushort length = ReadUShort();
            if (length == ushort.MaxValue) return null;
            Need(length);
            string value = Encoding.UTF8.GetString(_buffer, _position, length);
            _position += length;
            return value;
        }

        public byte[] ReadBytes(int count)
        {
            Need(count);
            byte[] bytes = new byte[count];
            Buffer.BlockCopy(_buffer, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }
    }

    /// <summary>A type that writes itself to the wire and reads itself back.</summary>
    public interface INetworkSerializable
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    /// <summary>Marks a predicted behaviour's per-tick input.</summary>
    public interface INetworkInput { }
}

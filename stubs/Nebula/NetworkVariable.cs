// Stand-in for Nebula's NetworkVariable<T> and its wire codec: a value that raises OnValueChanged when it changes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Nebula
{
    /// <summary>The untyped face of a network variable: persistence reads and writes it by field.</summary>
    public abstract class NetworkVariableBase
    {
        internal abstract void Write(NetworkWriter writer);
        internal abstract void Read(NetworkReader reader);
    }

    public sealed class NetworkVariable<T> : NetworkVariableBase
    {
        T _value;

        public NetworkVariable() { }
        public NetworkVariable(T value) { _value = value; }

        /// <summary>(previous, current), raised on every copy when the value changes.</summary>
        public event Action<T, T> OnValueChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override void Write(NetworkWriter writer) => Wire<T>.Write(writer, _value);
        internal override void Read(NetworkReader reader) => Value = Wire<T>.Read(reader);

        public override string ToString() => _value != null ? _value.ToString() : "";
    }

    /// <summary>How a value of T goes over the wire: primitives, vectors, strings, byte arrays, enums and INetworkSerializable.</summary>
    static class Wire<T>
    {
        static readonly Type Kind = typeof(T).IsEnum ? Enum.GetUnderlyingType(typeof(T)) : typeof(T);

        public static void Write(NetworkWriter w, T value)
        {
            object v = value;
            if (typeof(T).IsEnum) v = Convert.ChangeType(value, Kind);
            switch (v)
            {
                case INetworkSerializable s: w.WriteBool(true); s.Serialize(w); return;
                case null when typeof(INetworkSerializable).IsAssignableFrom(typeof(T)): w.WriteBool(false); return;
                case null when Kind == typeof(byte[]): w.WriteInt(-1); return;
                case bool b: w.WriteBool(b); return;
                case byte b: w.WriteByte(b); return;
                case sbyte b: w.WriteSByte(b); return;
                case ushort u: w.WriteUShort(u); return;
                case short s: w.WriteUShort((ushort)s); return;
                case int i: w.WriteInt(i); return;
                case uint u: w.WriteUInt(u); return;
                case long l: w.WriteLong(l); return;
                case ulong u: w.WriteULong(u); return;
                case float f: w.WriteFloat(f); return;
                case double d: w.WriteLong(BitConverter.DoubleToInt64Bits(d)); return;
                case Vector2 v2: w.WriteVector2(v2); return;
                case Vector3 v3: w.WriteVector3(v3); return;
                case Quaternion q: w.WriteQuaternion(q); return;
                case byte[] bytes: w.WriteInt(bytes.Length); w.WriteBytes(bytes, 0, bytes.Length); return;
                default:
                    if (Kind == typeof(string)) { w.WriteString((string)v); return; }
                    throw new NotSupportedException("no wire form for " + typeof(T).Name);
            }
        }

        public static T Read(NetworkReader r)
        {
            if (typeof(INetworkSerializable).IsAssignableFrom(typeof(T)))
            {
                if (!r.ReadBool()) return default;
                object boxed = Activator.CreateInstance(typeof(T));   // a struct is read into its box
                ((INetworkSerializable)boxed).Deserialize(r);
                return (T)boxed;
            }
            object v;
            if (Kind == typeof(bool)) v = r.ReadBool();
            else if (Kind == typeof(byte)) v = r.ReadByte();
            else if (Kind == typeof(sbyte)) v = r.ReadSByte();
            else if (Kind == typeof(ushort)) v = r.ReadUShort();
            else if (Kind == typeof(short)) v = (short)r.ReadUShort();
            else if (Kind == typeof(int)) v = r.ReadInt();
            else if (Kind == typeof(uint)) v = r.ReadUInt();
            else if (Kind == typeof(long)) v = r.ReadLong();
            else if (Kind == typeof(ulong)) v = r.ReadULong();
            else if (Kind == typeof(float)) v = r.ReadFloat();
            else if (Kind == typeof(double)) v = BitConverter.Int64BitsToDouble(r.ReadLong());
            else if (Kind == typeof(Vector2)) v = r.ReadVector2();
            else if (Kind == typeof(Vector3)) v = r.ReadVector3();
            else if (Kind == typeof(Quaternion)) v = r.ReadQuaternion();
            else if (Kind == typeof(string)) v = r.ReadString();
            else if (Kind == typeof(byte[])) { int n = r.ReadInt(); v = n < 0 ? null : r.ReadBytes(n); }
            else throw new NotSupportedException("no wire form for " + typeof(T).Name);
            return typeof(T).IsEnum ? (T)Enum.ToObject(typeof(T), v) : (T)v;
        }

        /// <summary>The value as the receiving side gets it: written and read back, so nothing is shared with the sender.</summary>
        public static T Copy(T value)
        {
            if (!(value is INetworkSerializable) && !(value is byte[])) return value;
            NetworkWriter w = new NetworkWriter(64);
            Write(w, value);
            return Read(new NetworkReader(w.ToArray()));
        }
    }
}

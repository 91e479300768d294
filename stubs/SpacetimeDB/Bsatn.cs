// Stands in for SpacetimeDB's BSATN serialization: little-endian binary, products as their fields in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace SpacetimeDB.BSATN
{
    public interface IStructuralReadWrite
    {
        object GetSerializer();
    }

    public interface IReadWrite<T>
    {
        T Read(BinaryReader reader);
        void Write(BinaryWriter writer, T value);
        AlgebraicType GetAlgebraicType(ITypeRegistrar registrar);
    }

    public interface ITypeRegistrar
    {
        AlgebraicType.Ref RegisterType<T>(Func<AlgebraicType.Ref, AlgebraicType> make);
    }

    /// <summary>The shape of a type on the wire.</summary>
    public abstract class AlgebraicType
    {
        public sealed class Ref : AlgebraicType { public readonly int Id; public Ref(int id) { Id = id; } }
        public sealed class Product : AlgebraicType { public readonly AggregateElement[] Elements; public Product(AggregateElement[] elements) { Elements = elements; } }
        /// <summary>A type the format knows by name (U32, String...); Element is set for arrays.</summary>
        public sealed class Builtin : AlgebraicType
        {
            public readonly string Name; public readonly AlgebraicType Element;
            public Builtin(string name, AlgebraicType element = null) { Name = name; Element = element; }
        }
    }

    public sealed class AggregateElement
    {
        public readonly string Name; public readonly AlgebraicType AlgebraicType;
        public AggregateElement(string name, AlgebraicType type) { Name = name; AlgebraicType = type; }
    }

    public readonly struct Bool : IReadWrite<bool>
    {
        public bool Read(BinaryReader reader) => reader.ReadByte() != 0;
        public void Write(BinaryWriter writer, bool value) => writer.Write((byte)(value ? 1 : 0));
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("Bool");
    }

    public readonly struct U32 : IReadWrite<uint>
    {
        public uint Read(BinaryReader reader) => reader.ReadUInt32();
        public void Write(BinaryWriter writer, uint value) => writer.Write(value);
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("U32");
    }

    public readonly struct U64 : IReadWrite<ulong>
    {
        public ulong Read(BinaryReader reader) => reader.ReadUInt64();
        public void Write(BinaryWriter writer, ulong value) => writer.Write(value);
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("U64");
    }

    public readonly struct I64 : IReadWrite<long>
    {
        public long Read(BinaryReader reader) => reader.ReadInt64();
        public void Write(BinaryWriter writer, long value) => writer.Write(value);
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("I64");
    }

    public readonly struct F32 : IReadWrite<float>
    {
        public float Read(BinaryReader reader) => reader.ReadSingle();
        public void Write(BinaryWriter writer, float value) => writer.Write(value);
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("F32");
    }

    /// <summary>u32 byte count, then UTF-8.</summary>
    public readonly struct String : IReadWrite<string>
    {
        public string Read(BinaryReader reader) => Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32()));
        public void Write(BinaryWriter writer, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            writer.Write((uint)bytes.Length);
            writer.Write(bytes);
        }
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("String");
    }

    /// <summary>A sum whose variants carry nothing: the variant's tag as one byte.</summary>
    public readonly struct Enum<T> : IReadWrite<T> where T : struct, System.Enum
    {
        public T Read(BinaryReader reader) => (T)System.Enum.ToObject(typeof(T), reader.ReadByte());
        public void Write(BinaryWriter writer, T value) => writer.Write(Convert.ToByte(value));
        /// <summary>
        /// Gives a bare Builtin named Sum with no variants, unlike SpacetimeDB's Enum serializer,
        /// which registers a sum type that lists each variant of T by name with a unit payload.
        /// </summary>
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("Sum");
    }

    /// <summary>An array: u32 count, then the elements.</summary>
    public readonly struct List<T, TRW> : IReadWrite<System.Collections.Generic.List<T>> where TRW : struct, IReadWrite<T>
    {
        static readonly TRW Element = new TRW();
        public System.Collections.Generic.List<T> Read(BinaryReader reader)
        {
            var count = reader.ReadUInt32();
            var list = new System.Collections.Generic.List<T>((int)count);
            for (uint i = 0; i < count; i++) list.Add(Element.Read(reader));
            return list;
        }
        public void Write(BinaryWriter writer, System.Collections.Generic.List<T> value)
        {
            writer.Write((uint)(value?.Count ?? 0));
            if (value != null) foreach (var v in value) Element.Write(writer, v);
        }
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("Array", Element.GetAlgebraicType(registrar));
    }

    /// <summary>An option: tag 0 and the value (some), or tag 1 alone (none, read as null).</summary>
    public readonly struct RefOption<T, TRW> : IReadWrite<T> where T : class where TRW : struct, IReadWrite<T>
    {
        static readonly TRW Inner = new TRW();
        public T Read(BinaryReader reader) => reader.ReadByte() == 0 ? Inner.Read(reader) : null;
        public void Write(BinaryWriter writer, T value)
        {
            writer.Write((byte)(value != null ? 0 : 1));
            if (value != null) Inner.Write(writer, value);
        }
        public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("Option", Inner.GetAlgebraicType(registrar));
    }

    public static class StringUtil
    {
        public static string GenericToString(object value) => value switch
        {
            null => "null",
            string s => "\"" + s + "\"",
            IEnumerable e => "[ " + string.Join(", ", e.Cast<object>().Select(GenericToString)) + " ]",
            _ => value.ToString(),
        };
    }
}

namespace SpacetimeDB
{
    using SpacetimeDB.BSATN;

    /// <summary>
    /// What the source generator writes for each [SpacetimeDB.Type] product: its fields read and written in
    /// declaration order, each by the serializer its nested BSATN struct holds as the static field NameRW.
    /// </summary>
    public static class StructuralFields
    {
        sealed class Field { public FieldInfo Info; public object RW; public MethodInfo Read, Write; }

        static readonly Dictionary<Type, Field[]> Layouts = new Dictionary<Type, Field[]>();

        static Field[] Layout(Type type)
        {
            lock (Layouts)
            {
                if (Layouts.TryGetValue(type, out var known)) return known;
                var bsatn = type.GetNestedType("BSATN", BindingFlags.Public | BindingFlags.NonPublic);
                var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).Select(f =>
                {
                    var rw = bsatn.GetField(f.Name + "RW", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
                    return new Field { Info = f, RW = rw, Read = rw.GetType().GetMethod("Read"), Write = rw.GetType().GetMethod("Write") };
                }).ToArray();
                return Layouts[type] = fields;
            }
        }

        public static void ReadFields(this IStructuralReadWrite value, BinaryReader reader)
        {
            foreach (var f in Layout(value.GetType())) f.Info.SetValue(value, f.Read.Invoke(f.RW, new object[] { reader }));
        }

        public static void WriteFields(this IStructuralReadWrite value, BinaryWriter writer)
        {
            foreach (var f in Layout(value.GetType())) f.Write.Invoke(f.RW, new[] { writer, f.Info.GetValue(value) });
        }
    }
}

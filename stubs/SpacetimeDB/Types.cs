// Stands in for SpacetimeDB's client SDK value types: identities, timestamps, wide integers, reducer status, column handles.
using System;
using System.IO;
using SpacetimeDB.BSATN;

namespace SpacetimeDB
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public sealed class TypeAttribute : Attribute { }

    public readonly record struct U128(ulong Lower, ulong Upper)
    {
        public readonly struct BSATN : IReadWrite<U128>
        {
            public U128 Read(BinaryReader reader) => new U128(reader.ReadUInt64(), reader.ReadUInt64());
            public void Write(BinaryWriter writer, U128 value) { writer.Write(value.Lower); writer.Write(value.Upper); }
            public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("U128");
        }
        public override string ToString() => $"{Upper:x16}{Lower:x16}";
    }

    public readonly record struct U256(U128 Lower, U128 Upper)
    {
        public readonly struct BSATN : IReadWrite<U256>
        {
            static readonly U128.BSATN Half = new U128.BSATN();
            public U256 Read(BinaryReader reader) => new U256(Half.Read(reader), Half.Read(reader));
            public void Write(BinaryWriter writer, U256 value) { Half.Write(writer, value.Lower); Half.Write(writer, value.Upper); }
            public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("U256");
        }
        public override string ToString() => Upper.ToString() + Lower;
    }

    /// <summary>Who a client is: 256 bits the server derives from its token.</summary>
    public readonly record struct Identity(U256 Value)
    {
        public static Identity From(byte[] hash32) => new Identity(new U256(
            new U128(BitConverter.ToUInt64(hash32, 0), BitConverter.ToUInt64(hash32, 8)),
            new U128(BitConverter.ToUInt64(hash32, 16), BitConverter.ToUInt64(hash32, 24))));
        public readonly struct BSATN : IReadWrite<Identity>
        {
            public Identity Read(BinaryReader reader) => new Identity(new U256.BSATN().Read(reader));
            public void Write(BinaryWriter writer, Identity value) => new U256.BSATN().Write(writer, value.Value);
            public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("Identity");
        }
        public override string ToString() => Value.ToString();
    }

    /// <summary>One connection of a client: 128 bits the server hands out.</summary>
    public readonly record struct ConnectionId(U128 Value)
    {
        public readonly struct BSATN : IReadWrite<ConnectionId>
        {
            public ConnectionId Read(BinaryReader reader) => new ConnectionId(new U128.BSATN().Read(reader));
            public void Write(BinaryWriter writer, ConnectionId value) => new U128.BSATN().Write(writer, value.Value);
            public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("ConnectionId");
        }
        public override string ToString() => Value.ToString();
    }

    /// <summary>A moment: microseconds since the Unix epoch (an i64 on the wire).</summary>
    public readonly record struct Timestamp(long MicrosecondsSinceUnixEpoch)
    {
        public static Timestamp FromDateTime(DateTime utc) =>
            new Timestamp((utc.ToUniversalTime() - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMicrosecond);
        public readonly struct BSATN : IReadWrite<Timestamp>
        {
            public Timestamp Read(BinaryReader reader) => new Timestamp(reader.ReadInt64());
            public void Write(BinaryWriter writer, Timestamp value) => writer.Write(value.MicrosecondsSinceUnixEpoch);
            public AlgebraicType GetAlgebraicType(ITypeRegistrar registrar) => new AlgebraicType.Builtin("Timestamp");
        }
        public override string ToString() => DateTime.UnixEpoch.AddTicks(MicrosecondsSinceUnixEpoch * TimeSpan.TicksPerMicrosecond).ToString("o");
    }

    /// <summary>A column of a table, by name, for typed queries.</summary>
    public sealed class Col<TRow, TValue>
    {
        public readonly string Table, Column;
        public Col(string table, string column) { Table = table; Column = column; }
    }

    /// <summary>How a reducer call ended.</summary>
    public abstract record Status
    {
        public sealed record Committed : Status;
        public sealed record Failed(string Message) : Status;
        public sealed record OutOfEnergy : Status;
    }

    /// <summary>A reducer call as the caller sent it, with how it ended.</summary>
    public sealed record ReducerEvent<R>(Status Status, R Reducer);

    public interface IReducerArgs : IStructuralReadWrite
    {
        string ReducerName { get; }
    }

    public interface IDbConnection
    {
        void InternalCallReducer<T>(T args) where T : IReducerArgs, new();
    }

    public interface IDbContext<Tables, Reducers, SubscriptionBuilder, Procedures> { }
}

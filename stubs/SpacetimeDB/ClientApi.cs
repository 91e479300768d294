// Stands in for SpacetimeDB's client-server protocol: length-prefixed BSATN messages over a TCP link.
using System;
using System.Collections.Generic;
using System.IO;
using SpacetimeDB.BSATN;

namespace SpacetimeDB.ClientApi
{
    /// <summary>Sent by a client. Connect{database, token option}; Subscribe{query id, queries}; CallReducer{request id, name, args}.</summary>
    public enum ClientMessage : byte { Connect, Subscribe, CallReducer }

    /// <summary>
    /// Sent by the server. IdentityToken{identity, token, connection id}; ConnectError{text};
    /// SubscribeApplied{query id, updates}; SubscriptionError{query id, text};
    /// TransactionUpdate{caller connection id, request id, status, updates}.
    /// </summary>
    public enum ServerMessage : byte { IdentityToken, ConnectError, SubscribeApplied, SubscriptionError, TransactionUpdate }

    /// <summary>The rows one transaction took out of and put into one table, each row as its BSATN bytes.</summary>
    public sealed class TableUpdate
    {
        public string Table = "";
        public List<byte[]> Deletes = new List<byte[]>(), Inserts = new List<byte[]>();
    }

    public static class Wire
    {
        public static readonly BSATN.String Text = new BSATN.String();
        public static readonly RefOption<string, BSATN.String> OptionalText = new RefOption<string, BSATN.String>();
        public static readonly List<string, BSATN.String> Texts = new List<string, BSATN.String>();

        /// <summary>One message: a u32 byte count, then the bytes.</summary>
        public static void WriteFrame(Stream stream, Action<BinaryWriter> body)
        {
            var buffer = new MemoryStream();
            using (var w = new BinaryWriter(buffer)) body(w);
            var bytes = buffer.ToArray();
            var frame = new byte[4 + bytes.Length];
            BitConverter.TryWriteBytes(frame, (uint)bytes.Length);
            bytes.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>The next message, or null once the other side has closed the link.</summary>
        public static byte[] ReadFrame(Stream stream)
        {
            var head = ReadExactly(stream, 4);
            return head == null ? null : ReadExactly(stream, (int)BitConverter.ToUInt32(head, 0)) ?? throw new EndOfStreamException();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var bytes = new byte[count];
            for (int at = 0; at < count;)
            {
                int n = stream.Read(bytes, at, count - at);
                if (n == 0) return at == 0 ? null : throw new EndOfStreamException();
                at += n;
            }
            return bytes;
        }

        public static byte[] Encode(IStructuralReadWrite row)
        {
            var buffer = new MemoryStream();
            using (var w = new BinaryWriter(buffer)) row.WriteFields(w);
            return buffer.ToArray();
        }

        /// <summary>A sum: tag 0 Committed, 1 Failed(text), 2 OutOfEnergy.</summary>
        public static void WriteStatus(BinaryWriter w, Status status)
        {
            w.Write((byte)(status is Status.Committed ? 0 : status is Status.Failed ? 1 : 2));
            if (status is Status.Failed failed) Text.Write(w, failed.Message);
        }

        public static Status ReadStatus(BinaryReader r) => r.ReadByte() switch
        {
            0 => new Status.Committed(),
            1 => new Status.Failed(Text.Read(r)),
            _ => new Status.OutOfEnergy(),
        };

        public static void WriteUpdates(BinaryWriter w, IReadOnlyCollection<TableUpdate> updates)
        {
            w.Write((uint)updates.Count);
            foreach (var u in updates)
            {
                Text.Write(w, u.Table);
                foreach (var rows in new[] { u.Deletes, u.Inserts })
                {
                    w.Write((uint)rows.Count);
                    foreach (var row in rows) { w.Write((uint)row.Length); w.Write(row); }
                }
            }
        }

        public static List<TableUpdate> ReadUpdates(BinaryReader r)
        {
            var updates = new List<TableUpdate>();
            for (uint n = r.ReadUInt32(); n > 0; n--)
            {
                var u = new TableUpdate { Table = Text.Read(r) };
                foreach (var rows in new[] { u.Deletes, u.Inserts })
                    for (uint k = r.ReadUInt32(); k > 0; k--) rows.Add(r.ReadBytes((int)r.ReadUInt32()));
                updates.Add(u);
            }
            return updates;
        }
    }
}

namespace SpacetimeDB.Types
{
    /// <summary>The namespace the generated bindings name by default; they bring their own types here.</summary>
    internal static class Namespace { }
}

namespace SpacetimeDB.Internal
{
    internal static class Namespace { }
}

namespace SpacetimeDB.Internal.ViewHandles
{
    internal static class Namespace { }
}

namespace SpacetimeDB.Internal.TableHandles
{
    internal static class Namespace { }
}

// Stands in for SpacetimeDB's client connection: builder, link, client-side tables, subscriptions and reducer calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SpacetimeDB.BSATN;
using SpacetimeDB.ClientApi;

namespace SpacetimeDB
{
    /// <summary>
    /// One link to a database. A background thread reads the server's messages; <see cref="FrameTick"/>
    /// applies them and runs every callback on the thread that calls it.
    /// </summary>
    public abstract class DbConnectionBase : IDbConnection
    {
        readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        readonly Dictionary<string, IRemoteTableHandle> _tables = new Dictionary<string, IRemoteTableHandle>();
        readonly Dictionary<uint, IReducerArgs> _calls = new Dictionary<uint, IReducerArgs>();
        readonly Dictionary<uint, (Action applied, Action<Exception> failed)> _subscriptions = new Dictionary<uint, (Action, Action<Exception>)>();
        readonly object _sendLock = new object();
        TcpClient _client;
        Stream _stream;
        uint _lastId;
        volatile bool _closed;
        bool _identified;
        ConnectionId _connectionId;
        Action<Exception> _connectError, _disconnected;

        /// <summary>True from the link's opening until it closes.</summary>
        public bool IsActive { get; private set; }

        /// <summary>The context handed to row callbacks.</summary>
        protected abstract object MakeEventContext();

        /// <summary>Hands a finished call of this client's, with its outcome, to the bindings' reducer events.</summary>
        protected abstract void Dispatch(Status status, IReducerArgs reducer);

        internal void Register(string table, IRemoteTableHandle handle) => _tables[table] = handle;

        internal void Start(string uri, string database, string token,
            Action<Identity, string> connected, Action<Exception> connectError, Action<Exception> disconnected)
        {
            _connectError = connectError;
            _disconnected = disconnected;
            var address = new Uri(uri);
            IsActive = true;
            new Thread(() =>
            {
                try
                {
                    // Opens a plain TCP socket to the URI's host and port and uses this stub's own
                    // length-framed messages, unlike SpacetimeDB's client SDK, which talks to the
                    // server over a WebSocket.
                    _client = new TcpClient();
                    _client.Connect(address.Host, address.Port);
                    _stream = _client.GetStream();
                    Send(w =>
                    {
                        w.Write((byte)ClientMessage.Connect);
                        Wire.Text.Write(w, database);
                        Wire.OptionalText.Write(w, token);
                    });
                }
                catch (Exception e)
                {
                    if (!_closed) _inbox.Enqueue(() => { IsActive = false; connectError(e); });
                    return;
                }
                try
                {
                    while (!_closed && Wire.ReadFrame(_stream) is byte[] frame)
                    {
                        var message = frame;
                        _inbox.Enqueue(() => Handle(message, connected));
                    }
                    if (!_closed) _inbox.Enqueue(() => Lost(new IOException("the server closed the connection")));
                }
                catch (Exception e) { if (!_closed) _inbox.Enqueue(() => Lost(e)); }
            }) { IsBackground = true, Name = "SpacetimeDB link" }.Start();
        }

        void Lost(Exception e)
        {
            if (!IsActive) return;
            IsActive = false;
            if (_identified) _disconnected(e); else _connectError(e);
        }

        void Handle(byte[] frame, Action<Identity, string> connected)
        {
            if (!IsActive) return;
            using var r = new BinaryReader(new MemoryStream(frame));
            switch ((ServerMessage)r.ReadByte())
            {
                case ServerMessage.IdentityToken:
                    var identity = new Identity.BSATN().Read(r);
                    var token = Wire.Text.Read(r);
                    _connectionId = new ConnectionId.BSATN().Read(r);
                    _identified = true;
                    connected(identity, token);
                    break;
                case ServerMessage.ConnectError:
                    var refusal = new Exception(Wire.Text.Read(r));
                    Close();
                    _connectError(refusal);
                    break;
                case ServerMessage.SubscribeApplied:
                {
                    var id = r.ReadUInt32();
                    Apply(Wire.ReadUpdates(r));
                    if (_subscriptions.Remove(id, out var s)) s.applied();
                    break;
                }
                case ServerMessage.SubscriptionError:
                {
                    var id = r.ReadUInt32();
                    var error = new Exception(Wire.Text.Read(r));
                    if (_subscriptions.Remove(id, out var s)) s.failed(error);
                    break;
                }
                case ServerMessage.TransactionUpdate:
                    var caller = new ConnectionId.BSATN().Read(r);
                    var request = r.ReadUInt32();
                    var status = Wire.ReadStatus(r);
                    Apply(Wire.ReadUpdates(r));
                    if (caller == _connectionId && _calls.Remove(request, out var reducer)) Dispatch(status, reducer);
                    break;
            }
        }

        void Apply(List<TableUpdate> updates)
        {
            object ctx = null;
            foreach (var u in updates)
                if (_tables.TryGetValue(u.Table, out var table)) table.Apply(ctx ??= MakeEventContext(), u.Deletes, u.Inserts);
        }

        void Send(Action<BinaryWriter> body)
        {
            lock (_sendLock)
            {
                if (_stream == null || _closed) throw new IOException("not connected");
                Wire.WriteFrame(_stream, body);
            }
        }

        /// <summary>Runs the callbacks of everything that arrived since the last call.</summary>
        public void FrameTick()
        {
            while (_inbox.TryDequeue(out var work)) work();
        }

        /// <summary>Closes the link; OnDisconnect follows on the next FrameTick.</summary>
        public void Disconnect()
        {
            if (!IsActive) return;
            Close();
            _inbox.Enqueue(() => { if (_identified) _disconnected(null); });
        }

        void Close()
        {
            _closed = true;
            IsActive = false;
            try { _client?.Close(); } catch (Exception) { }
        }

        void IDbConnection.InternalCallReducer<T>(T args)
        {
            var id = ++_lastId;
            _calls[id] = args;
            try
            {
                Send(w =>
                {
                    w.Write((byte)ClientMessage.CallReducer);
                    w.Write(id);
                    Wire.Text.Write(w, args.ReducerName);
                    args.WriteFields(w);
                });
            }
            catch { _calls.Remove(id); throw; }
        }

        internal void Subscribe(string[] queries, Action applied, Action<Exception> failed)
        {
            var id = ++_lastId;
            _subscriptions[id] = (applied, failed);
            Send(w =>
            {
                w.Write((byte)ClientMessage.Subscribe);
                w.Write(id);
                Wire.Texts.Write(w, new System.Collections.Generic.List<string>(queries));
            });
        }
    }

    public sealed class DbConnectionBuilder<DbConnection> where DbConnection : DbConnectionBase, new()
    {
        string _uri = "", _database = "", _token;
        Action<DbConnection, Identity, string> _onConnect;
        Action<Exception> _onConnectError;
        Action<DbConnection, Exception> _onDisconnect;

        public DbConnectionBuilder<DbConnection> WithUri(string uri) { _uri = uri; return this; }
        public DbConnectionBuilder<DbConnection> WithDatabaseName(string name) { _database = name; return this; }
        public DbConnectionBuilder<DbConnection> WithToken(string token) { _token = token; return this; }
        /// <summary>The stand-in server answers only once a transaction is applied, so every read is confirmed.</summary>
        public DbConnectionBuilder<DbConnection> WithConfirmedReads(bool confirmed) => this;
        public DbConnectionBuilder<DbConnection> OnConnect(Action<DbConnection, Identity, string> callback) { _onConnect += callback; return this; }
        public DbConnectionBuilder<DbConnection> OnConnectError(Action<Exception> callback) { _onConnectError += callback; return this; }
        public DbConnectionBuilder<DbConnection> OnDisconnect(Action<DbConnection, Exception> callback) { _onDisconnect += callback; return this; }

        /// <summary>Starts connecting; the callbacks run from FrameTick.</summary>
        public DbConnection Build()
        {
            var conn = new DbConnection();
            conn.Start(_uri, _database, _token,
                (identity, token) => _onConnect?.Invoke(conn, identity, token),
                e => _onConnectError?.Invoke(e),
                e => _onDisconnect?.Invoke(conn, e));
            return conn;
        }
    }

    public interface IRemoteTableHandle
    {
        void Apply(object ctx, List<byte[]> deletes, List<byte[]> inserts);
    }

    /// <summary>The client's copy of one table's subscribed rows.</summary>
    public class RemoteTableHandle<EventContext, Row> : IRemoteTableHandle where Row : class, IStructuralReadWrite, new()
    {
        readonly List<Row> _rows = new List<Row>();

        public RemoteTableHandle(DbConnectionBase conn, string table) => conn.Register(table, this);

        public event Action<EventContext, Row> OnInsert;
        public event Action<EventContext, Row> OnDelete;

        public IEnumerable<Row> Iter() => _rows.ToArray();

        void IRemoteTableHandle.Apply(object ctx, List<byte[]> deletes, List<byte[]> inserts)
        {
            foreach (var bytes in deletes)
            {
                var row = Decode(bytes);
                if (_rows.Remove(row)) OnDelete?.Invoke((EventContext)ctx, row);
            }
            foreach (var bytes in inserts)
            {
                var row = Decode(bytes);
                _rows.Add(row);
                OnInsert?.Invoke((EventContext)ctx, row);
            }
        }

        static Row Decode(byte[] bytes)
        {
            var row = new Row();
            row.ReadFields(new BinaryReader(new MemoryStream(bytes)));
            return row;
        }
    }

    public class SubscriptionBuilderBase<SubscriptionEventContext, ErrorContext>
    {
        readonly DbConnectionBase _conn;
        readonly Func<SubscriptionEventContext> _appliedContext;
        readonly Func<ErrorContext> _errorContext;
        Action<SubscriptionEventContext> _onApplied;
        Action<ErrorContext, Exception> _onError;

        protected SubscriptionBuilderBase(DbConnectionBase conn, Func<SubscriptionEventContext> appliedContext, Func<ErrorContext> errorContext)
        {
            _conn = conn; _appliedContext = appliedContext; _errorContext = errorContext;
        }

        public SubscriptionBuilderBase<SubscriptionEventContext, ErrorContext> OnApplied(Action<SubscriptionEventContext> callback) { _onApplied += callback; return this; }
        public SubscriptionBuilderBase<SubscriptionEventContext, ErrorContext> OnError(Action<ErrorContext, Exception> callback) { _onError += callback; return this; }

        /// <summary>Asks for the rows of the queries; OnApplied runs once the current rows are in the client's tables.</summary>
        public void Subscribe(string[] queries) =>
            _conn.Subscribe(queries, () => _onApplied?.Invoke(_appliedContext()), e => _onError?.Invoke(_errorContext(), e));
    }
}

// Stand-in for Nebula's WorkerQuery: a scatter/gather query to peer workers over worker messages, with replies and a timeout.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Nebula
{
    public sealed class WorkerQuery : IDisposable
    {
        readonly NebulaWorker _worker;
        readonly ushort _queryKind, _replyKind;
        readonly Action<string, ushort, NetworkReader, NetworkWriter> _onQuery;
        readonly Dictionary<uint, Pending> _pending = new Dictionary<uint, Pending>();
        uint _nextId;

        sealed class Pending
        {
            public int Outstanding;
            public float Deadline;
            public Action<string, ushort, NetworkReader> OnReply;
            public Action<bool> OnComplete;
        }

        /// <summary>Replies that never came, over the query's life.</summary>
        public int RepliesTimedOut { get; private set; }

        public WorkerQuery(NebulaWorker worker, ushort queryKind, ushort replyKind, Action<string, ushort, NetworkReader, NetworkWriter> onQuery)
        {
            _worker = worker;
            _queryKind = queryKind;
            _replyKind = replyKind;
            _onQuery = onQuery;
            worker.RegisterMessageHandler(queryKind, OnQuery);
            worker.RegisterMessageHandler(replyKind, OnReply);
        }

        /// <summary>Sends to every target; returns how many were reached. onComplete(true) once all answered
        /// (at once when none was reached), onComplete(false) at the timeout.</summary>
        public uint Send(IEnumerable<ushort> targets, Action<NetworkWriter> write, Action<string, ushort, NetworkReader> onReply,
            Action<bool> onComplete, float timeoutSeconds)
        {
            uint id = ++_nextId;
            Pending pending = new Pending { Deadline = Time.unscaledTime + timeoutSeconds, OnReply = onReply, OnComplete = onComplete };
            _pending[id] = pending;
            uint sent = 0;
            foreach (ushort target in targets)
                if (_worker.SendToWorker(target, _queryKind, w => { w.WriteUInt(id); write?.Invoke(w); }, Delivery.Reliable)) sent++;
            pending.Outstanding = (int)sent;
            if (sent == 0) Complete(id, true);
            return sent;
        }

        void OnQuery(string fromId, ushort fromIndex, NetworkReader reader)
        {
            uint id = reader.ReadUInt();
            NetworkWriter reply = new NetworkWriter(64);
            reply.WriteUInt(id);
            _onQuery?.Invoke(fromId, fromIndex, reader, reply);
            byte[] bytes = reply.ToArray();
            _worker.SendToWorker(fromIndex, _replyKind, w => w.WriteBytes(bytes, 0, bytes.Length), Delivery.Reliable);
        }

        void OnReply(string fromId, ushort fromIndex, NetworkReader reader)
        {
            uint id = reader.ReadUInt();
            if (!_pending.TryGetValue(id, out Pending pending)) return;   // late: already timed out
            pending.OnReply?.Invoke(fromId, fromIndex, reader);
            if (--pending.Outstanding <= 0) Complete(id, true);
        }

        void Complete(uint id, bool answered)
        {
            if (!_pending.TryGetValue(id, out Pending pending)) return;
            _pending.Remove(id);
            pending.OnComplete?.Invoke(answered);
        }

        /// <summary>Every frame: queries past their timeout complete unanswered.</summary>
        public void Update()
        {
            float now = Time.unscaledTime;
            foreach (KeyValuePair<uint, Pending> entry in new List<KeyValuePair<uint, Pending>>(_pending))
            {
                if (now <= entry.Value.Deadline) continue;
                RepliesTimedOut += entry.Value.Outstanding;
                Complete(entry.Key, false);
            }
        }

        public void Dispose()
        {
            _worker.UnregisterMessageHandler(_queryKind);
            _worker.UnregisterMessageHandler(_replyKind);
            _pending.Clear();
        }
    }
}

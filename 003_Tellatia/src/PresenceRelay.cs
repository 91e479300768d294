using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Which pawns other workers own near this worker's server-driven
    /// pawns, so an NPC's sight is judged against pawns it does not own.
    ///
    /// Every few ticks this worker sends the eyes of its own server-driven
    /// pawns, with the widest sight range among them, to every connected
    /// worker. Each one answers with its own pawns within that range, the
    /// nearest few per eye. Entries not refreshed within
    /// <see cref="StaleTicks"/> are dropped.
    /// </summary>
    public sealed class PresenceRelay : MonoBehaviour
    {
        public const ushort PresenceQueryKind = 3;
        public const ushort PresenceReplyKind = 4;

        /// <summary>
        /// Ask once per this many ticks, not every frame.
        ///
        /// Tick-gated rather than frame-gated: a higher frame rate must
        /// not ask more often.
        /// </summary>
        public const uint QueryEveryTicks = 15;

        /// <summary>
        /// At most this many pawns are reported per eye, the nearest
        /// first, so a crowd cannot stretch the reply to the whole pawn
        /// count.
        /// </summary>
        public const int MaxPerPoint = 8;

        /// <summary>
        /// How long a query waits for its replies before it stops
        /// waiting.
        /// </summary>
        public const float ReplyTimeoutSeconds = 0.5f;

        /// <summary>
        /// Entries not refreshed within this many ticks are dropped.
        /// </summary>
        public const uint StaleTicks = 120u; // two seconds at 60 Hz

        public static PresenceRelay Instance { get; private set; }

        /// <summary>What this worker knows of a pawn another worker owns,
        /// as last reported near one of its own pawns.</summary>
        public sealed class RemotePawn
        {
            public ulong NetId;
            public ulong InstanceId;
            /// <summary>Their display name only, not an identity.</summary>
            public string Name;
            /// <summary>Which worker answered, so that worker's next answer
            /// can drop the pawns it no longer reports.</summary>
            public ushort OwnerWorkerIndex;
            public Vector3 Position;
            /// <summary>Their motion, where the answer carried it.</summary>
            public Vector3 Velocity;
            /// <summary>The tick the <em>reading</em> side learned this,
            /// not the tick the answer was sent.</summary>
            public uint Tick;

            /// <summary>Where they are now, by their reported velocity,
            /// capped at 0.5 s so a dead entry does not project forever.</summary>
            public Vector3 PositionAt(uint tick)
            {
                // Tick is unsigned, so a reading tick earlier than Tick wraps to a huge gap; the
                // cap of 30 ticks (0.5 s at 60 Hz) holds either way.
                float seconds = Mathf.Min(tick - Tick, 30u) / 60f;
                return Position + Velocity * seconds;
            }
        }
        readonly Dictionary<ulong, Dictionary<ulong, RemotePawn>> _remote
            = new Dictionary<ulong, Dictionary<ulong, RemotePawn>>();

        /// <summary>
        /// Starts at uint.MaxValue so that tick 0's slot differs and the first Update asks.
        /// </summary>
        uint _lastSlot = uint.MaxValue;
        static readonly ProfileSection ProfPresence = NebulaProfiler.Section("presence");
        NebulaWorker _worker;
        WorkerQuery _query;
        readonly List<PlayerController> _asking = new List<PlayerController>();
        readonly List<ushort> _targets = new List<ushort>();
        readonly List<ulong> _scratchIds = new List<ulong>();
        readonly List<Point> _points = new List<Point>();
        readonly List<PlayerController> _table = new List<PlayerController>();
        readonly int[] _nearest = new int[MaxPerPoint];
        readonly float[] _nearestDist = new float[MaxPerPoint];
        struct Point { public ulong NpcNetId, InstanceId; public Vector3 Eye; }

        public int QueriesSent { get; private set; }
        public int QueriesAnswered { get; private set; }
        public int RepliesReceived { get; private set; }
        public int RepliesTimedOut => _query?.RepliesTimedOut ?? 0;
        public int RemotePawnsKnown { get; private set; }
        int _shiftFrame = -1;
        Vector3 _shiftDelta;

        /// <summary>
        /// Moves the cached remote-pawn positions with a floating-origin
        /// shift; the same shift reported twice in one frame is applied
        /// once.
        /// </summary>
        public void OnOriginShifted(Vector3 delta)
        {
            // Moving the positions twice would leave them off by the shift, so a repeat within the
            // same frame is skipped.
            if (_shiftFrame == Time.frameCount && _shiftDelta == delta) return;
            _shiftFrame = Time.frameCount;
            _shiftDelta = delta;
            foreach (Dictionary<ulong, RemotePawn> byPawn in _remote.Values)
                foreach (RemotePawn remote in byPawn.Values)
                    remote.Position += delta;
        }

        /// <summary>
        /// The remote pawns this worker knows to be near one NPC. Null
        /// when there are none (the common case), so a consumer costs
        /// nothing anywhere else.
        /// </summary>
        public Dictionary<ulong, RemotePawn>.ValueCollection RemoteCandidatesFor(ulong npcNetId, uint tick)
        {
            if (!_remote.TryGetValue(npcNetId, out Dictionary<ulong, RemotePawn> candidates) || candidates.Count == 0) return null;
            _scratchIds.Clear();
            foreach (KeyValuePair<ulong, RemotePawn> candidate in candidates)
                if (tick - candidate.Value.Tick > StaleTicks) _scratchIds.Add(candidate.Key);
            foreach (ulong staleId in _scratchIds) candidates.Remove(staleId);
            // Null rather than an empty collection, which callers must check.
            return candidates.Count > 0 ? candidates.Values : null;
        }

        void Awake() => Instance = this;
        void OnDestroy()
        {
            _query?.Dispose();
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            if (_worker == null)
            {
                _worker = NebulaBootstrap.Instance != null ? (NebulaWorker)NebulaBootstrap.Instance.Worker : null;
                if (_worker == null) return;
                // Created lazily because the worker may not exist yet when this component wakes.
                _query = new WorkerQuery(_worker, PresenceQueryKind, PresenceReplyKind, OnPresenceQuery);
            }

            // Pending replies and timeouts are serviced every frame, even when no new query is
            // due.
            _query.Update();

            // Example: at ticks 0 to 14 the slot is 0 and 15 starts slot 1, so one query per 15
            // ticks however many frames run.
            uint slot = _worker.CurrentTick / QueryEveryTicks;
            if (slot == _lastSlot) return;
            _lastSlot = slot;
            ProfPresence.Begin();
            try
            {
                Ask(_worker.CurrentTick);
            }
            finally
            {
                ProfPresence.End();
            }
        }

        // ---- asking --------------------------------------------------

        void Ask(uint tick)
        {
            // The eyes this worker asks for: its own living,
            // server-driven pawns.
            _asking.Clear();
            float range = 0f;
            List<PlayerController> pawns = PlayerController.All;
            for (int i = 0; i < pawns.Count; i++)
            {
                PlayerController pawn = pawns[i];
                if (pawn.HasAuthority && pawn.Identity.IsServerDriven && pawn.IsSpawned && !pawn.IsDead.Value)
                {
                    _asking.Add(pawn);
                    if (pawn.SightRange > range) range = pawn.SightRange;
                }
            }

            // A pawn that is gone must not linger as somebody's threat.
            _scratchIds.Clear();
            // NPC entries whose NPC is no longer one of our living server-driven pawns are removed
            // before counting.
            foreach (ulong known in _remote.Keys)
            {
                bool ours = false;
                for (int i = 0; i < _asking.Count && !ours; i++) ours = _asking[i].NetId == known;
                if (!ours) _scratchIds.Add(known);
            }
            foreach (ulong gone in _scratchIds) _remote.Remove(gone);

            int known2 = 0;
            foreach (KeyValuePair<ulong, Dictionary<ulong, RemotePawn>> point in _remote) known2 += point.Value.Count;
            RemotePawnsKnown = known2;

            if (_asking.Count == 0) return;

            _targets.Clear();
            foreach (ushort peer in _worker.ConnectedWorkerIndices) _targets.Add(peer);
            if (_targets.Count == 0) return;

            // The count is written as a ushort, so at most 65535 eyes are sent.
            int askCount = Mathf.Min(_asking.Count, ushort.MaxValue);
            // The single widest range goes to every peer, so pawns with shorter sight get
            // candidates past their own range.
            if (_query.Send(_targets, w =>
            {
                w.WriteFloat(range);
                w.WriteUShort((ushort)askCount);
                for (int i = 0; i < askCount; i++)
                {
                    w.WriteULong(_asking[i].NetId);
                    w.WriteULong(_asking[i].Identity.InstanceId);
                    w.WriteVector3(_asking[i].EyePosition);
                }
            }, OnPresenceReply, null, ReplyTimeoutSeconds) != 0) QueriesSent++;
        }

        // Grow-only scratch for the reply's pawn table.
        ulong[] _tableIds = Array.Empty<ulong>();
        ulong[] _tableScopes = Array.Empty<ulong>();
        Vector3[] _tablePos = Array.Empty<Vector3>();
        Vector3[] _tableVel = Array.Empty<Vector3>();
        string[] _tableNames = Array.Empty<string>();

        void OnPresenceReply(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r)
        {
            RepliesReceived++;
            uint tick = _worker.CurrentTick;

            // Read the whole pawn table first; the per-eye lists that
            // follow refer to it by index.
            int tableCount = r.ReadUShort();
            // The arrays only grow, so after a large reply, entries past tableCount keep old data
            // and are never read.
            EnsureTable(tableCount);
            for (int i = 0; i < tableCount; i++)
            {
                _tableIds[i] = r.ReadULong();
                _tableScopes[i] = r.ReadULong();
                _tablePos[i] = r.ReadVector3();
                _tableVel[i] = r.ReadVector3();
                _tableNames[i] = r.ReadString();
            }

            int pointCount = r.ReadUShort();
            for (int p = 0; p < pointCount; p++)
            {
                ulong npc = r.ReadULong();
                int indexCount = r.ReadByte();

                NetworkIdentity watcher = _worker.Find(npc);
                // The index bytes are still skipped so the reader stays aligned for the next eye.
                if (watcher == null || !watcher.HasAuthority || !watcher.IsServerDriven) { r.Skip(indexCount); continue; }

                if (!_remote.TryGetValue(npc, out Dictionary<ulong, RemotePawn> candidates))
                    _remote[npc] = candidates = new Dictionary<ulong, RemotePawn>();

                // The pawns this answering worker reported before;
                // whatever it does not restate is dropped below.
                _scratchIds.Clear();
                foreach (KeyValuePair<ulong, RemotePawn> prior in candidates)
                    if (prior.Value.OwnerWorkerIndex == fromWorkerIndex) _scratchIds.Add(prior.Key);
                for (int i = 0; i < indexCount; i++)
                {
                    int tableIndex = r.ReadByte();
                    // An index past this reply's table is ignored rather than reading old scratch
                    // data.
                    if (tableIndex >= tableCount) continue;
                    ulong remoteId = _tableIds[tableIndex];

                    // Whatever is restated is taken off the drop list; whatever remains was not
                    // reported again.
                    _scratchIds.Remove(remoteId);
                    if (!candidates.TryGetValue(remoteId, out RemotePawn pawn))
                        candidates[remoteId] = pawn = new RemotePawn { NetId = remoteId, OwnerWorkerIndex = fromWorkerIndex };
                    pawn.OwnerWorkerIndex = fromWorkerIndex;
                    pawn.InstanceId = _tableScopes[tableIndex];
                    pawn.Name = _tableNames[tableIndex];
                    pawn.Position = _tablePos[tableIndex];
                    pawn.Velocity = _tableVel[tableIndex];
                    // Stamped with this worker's tick, since ticks from different workers are not
                    // compared.
                    pawn.Tick = tick;
                }
                // Not restated by that worker: it lost its sight of them.
                foreach (ulong lost in _scratchIds) candidates.Remove(lost);
            }
        }

        void EnsureTable(int count)
        {
            if (_tableIds.Length >= count) return;
            _tableIds = new ulong[count];
            _tableScopes = new ulong[count];
            _tablePos = new Vector3[count];
            _tableVel = new Vector3[count];
            _tableNames = new string[count];
        }

        void OnPresenceQuery(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r, NetworkWriter reply)
        {
            QueriesAnswered++;
            ProfPresence.Begin();
            try
            {
                Answer(r, reply);
            }
            finally
            {
                ProfPresence.End();
            }
        }

        void Answer(NetworkReader r, NetworkWriter reply)
        {
            float range = r.ReadFloat();
            float rangeSq = range * range;

            int askCount = r.ReadUShort();
            _points.Clear();
            for (int p = 0; p < askCount; p++)
                _points.Add(new Point { NpcNetId = r.ReadULong(), InstanceId = r.ReadULong(), Eye = r.ReadVector3() });

            // Everything any of those eyes could see — a pawn seen by
            // none of them is not written at all.
            _table.Clear();
            List<PlayerController> pawns = PlayerController.All;
            // The table is capped at 255 pawns because each eye refers to it by a one-byte index.
            for (int i = 0; i < pawns.Count && _table.Count < byte.MaxValue; i++)
            {
                PlayerController pawn = pawns[i];
                if (!pawn.HasAuthority || !pawn.IsSpawned || pawn.IsDead.Value) continue;
                Vector3 pos = pawn.transform.position;
                for (int p = 0; p < _points.Count; p++)
                {
                    // Only pawns in the same instance as the eye count, whatever their distance.
                    if (pawn.Identity.InstanceId != _points[p].InstanceId) continue;
                    if ((pos - _points[p].Eye).sqrMagnitude > rangeSq) continue;
                    _table.Add(pawn);
                    break;
                }
            }

            reply.WriteUShort((ushort)_table.Count);
            for (int i = 0; i < _table.Count; i++)
            {
                PlayerController pawn = _table[i];
                reply.WriteULong(pawn.NetId);
                reply.WriteULong(pawn.Identity.InstanceId);
                reply.WriteVector3(pawn.transform.position);
                reply.WriteVector3(pawn.Identity.Motion.Velocity);
                reply.WriteString(pawn.PlayerName.Value);
            }

            // Now which table pawns are close enough to each eye — a
            // table index, not a NetId, because every one of them is in
            // the reader's structures too.
            reply.WriteUShort((ushort)_points.Count);
            for (int p = 0; p < _points.Count; p++)
            {
                Vector3 eye = _points[p].Eye;
                int nearest = 0;
                for (int i = 0; i < _table.Count; i++)
                {
                    if (_table[i].Identity.InstanceId != _points[p].InstanceId) continue;
                    float distSq = (_table[i].transform.position - eye).sqrMagnitude;
                    if (distSq > rangeSq) continue;

                    // An insertion sort into a fixed list: while the list is not full, insert at
                    // the end; once full, the farthest slot is the candidate.
                    int at = nearest < MaxPerPoint ? nearest : MaxPerPoint - 1;
                    // When full, a pawn no nearer than the current farthest is skipped.
                    if (nearest == MaxPerPoint && distSq >= _nearestDist[at]) continue;
                    while (at > 0 && _nearestDist[at - 1] > distSq)
                    {
                        _nearest[at] = _nearest[at - 1];
                        _nearestDist[at] = _nearestDist[at - 1];
                        at--;
                    }
                    _nearest[at] = i;
                    _nearestDist[at] = distSq;
                    // Example with MaxPerPoint 8: the ninth nearer pawn pushes out the farthest,
                    // and the count stays at 8.
                    if (nearest < MaxPerPoint) nearest++;
                }

                reply.WriteULong(_points[p].NpcNetId);
                reply.WriteByte((byte)nearest);
                for (int n = 0; n < nearest; n++) reply.WriteByte((byte)_nearest[n]);
            }
        }
    }
}

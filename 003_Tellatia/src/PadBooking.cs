using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Holds a pad for the player who pressed its button while their ship is called, so two players'
    /// ships are never sent to one pad. The holds (<see cref="PadReservations"/>) are kept by the worker
    /// that owns the pad's container: a press there is decided at once, one on another worker is
    /// relayed as message 3111 and answered with 3112 (3110 gives a hold back).
    /// </summary>
    public sealed class PadBooking : MonoBehaviour
    {
        public const ushort ReleaseKind = 3110;

        public const ushort ReserveKind = 3111;

        public const ushort ReserveReplyKind = 3112;

        public const float ReplyTimeoutSeconds = 8f;

        public static PadBooking Instance { get; private set; }

        private readonly PadReservations _holds = new PadReservations(() => Time.unscaledTime);

        private NebulaWorker _worker;

        /// <summary>Correlates relayed asks with their answers. Starts at 1 and only increases.</summary>
        private uint _nextId = 1;

        private readonly Dictionary<uint, Pending> _pending = new Dictionary<uint, Pending>();

        private readonly List<uint> _expired = new List<uint>();

        private float _nextSweep;

        private sealed class Pending
        {
            public System.Action<PadReservationDecision, string> Done;

            public float Deadline;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
        }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            if (_worker != null)
            {
                _worker.UnregisterMessageHandler(ReleaseKind);
                _worker.UnregisterMessageHandler(ReserveKind);
                _worker.UnregisterMessageHandler(ReserveReplyKind);
            }
        }

        private void Update()
        {
            // The worker may not exist on the first frames, so the handlers are registered once it does.
            if (_worker == null)
            {
                _worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
                if (_worker == null)
                {
                    return;
                }
                _worker.RegisterMessageHandler(ReleaseKind, OnReleaseMessage);
                _worker.RegisterMessageHandler(ReserveKind, OnReserveMessage);
                _worker.RegisterMessageHandler(ReserveReplyKind, OnReplyMessage);
            }
            // Once a second, holds on pads that have gone away are dropped.
            if (Time.unscaledTime >= _nextSweep)
            {
                _nextSweep = Time.unscaledTime + 1f;
                _holds.ReleaseWhere(padId => ShipPad.Find(padId) == null);
            }
            if (_pending.Count == 0)
            {
                return;
            }
            _expired.Clear();
            foreach (KeyValuePair<uint, Pending> item in _pending)
            {
                if (Time.unscaledTime >= item.Value.Deadline)
                {
                    _expired.Add(item.Key);
                }
            }
            foreach (uint expired in _expired)
            {
                Pending pending = _pending[expired];
                _pending.Remove(expired);
                pending.Done(PadReservationDecision.NoAnswer, "");
            }
        }

        /// <summary>
        /// Asks the pad's worker to hold <paramref name="pad"/> for <paramref name="owner"/>. A refusal
        /// comes with the nearest free pad for a small ship, or "".
        /// </summary>
        public void Reserve(ShipPad pad, string owner, System.Action<PadReservationDecision, string> done)
        {
            ushort ownerWorkerIndex = OwnerWorkerOf(pad);
            if (_worker == null || ownerWorkerIndex == 65535)
            {
                done(PadReservationDecision.NoAnswer, "");
                return;
            }
            if (ownerWorkerIndex == _worker.WorkerIndex)
            {
                done(Decide(pad.PadId, owner, out string free), free);
                return;
            }
            uint id = _nextId++;
            _pending[id] = new Pending
            {
                Done = done,
                Deadline = Time.unscaledTime + ReplyTimeoutSeconds
            };
            // If sending fails, the pending entry is removed here and done is called at once.
            if (!_worker.SendToWorker(ownerWorkerIndex, ReserveKind, delegate (NetworkWriter w)
            {
                w.WriteUInt(id);
                w.WriteString(pad.PadId);
                w.WriteString(owner ?? "");
            }, Delivery.Reliable) && _pending.Remove(id))
            {
                done(PadReservationDecision.NoAnswer, "");
            }
        }

        /// <summary>Gives <paramref name="owner"/>'s hold on <paramref name="pad"/> back to its worker.</summary>
        public void Release(ShipPad pad, string owner)
        {
            ushort ownerWorkerIndex = OwnerWorkerOf(pad);
            if (_worker == null || ownerWorkerIndex == 65535)
            {
                return;
            }
            if (ownerWorkerIndex == _worker.WorkerIndex)
            {
                _holds.Release(pad.PadId, owner);
                return;
            }
            _worker.SendToWorker(ownerWorkerIndex, ReleaseKind, delegate (NetworkWriter w)
            {
                w.WriteString(pad.PadId);
                w.WriteString(owner ?? "");
            }, Delivery.Reliable);
        }

        /// <summary>The id of the free pad nearest <paramref name="pad"/> that takes <paramref name="size"/>
        /// and is not held for someone else, or "".</summary>
        public string FreePadNear(ShipPad pad, string owner, ShipSize size)
        {
            ShipPad free = ShipPad.FindFree(pad, other => _holds.IsHeldByOther(other.PadId, owner), size);
            return free != null ? free.PadId : "";
        }

        /// <summary>65535 stands for a pad with no owning worker.</summary>
        private static ushort OwnerWorkerOf(ShipPad pad)
        {
            Container container = pad != null ? pad.Container : null;
            return container != null ? container.OwnerWorkerIndex : (ushort)65535;
        }

        /// <summary>The owning worker's answer: a hold for a clear pad nobody else holds.</summary>
        private PadReservationDecision Decide(string padId, string owner, out string free)
        {
            free = "";
            ShipPad pad = ShipPad.Find(padId);
            // Only the worker owning the pad's container keeps its holds.
            if (pad == null || pad.Container == null || !pad.Container.IsOwnedBy(_worker.WorkerId))
            {
                return PadReservationDecision.NotOwner;
            }
            PadReservationDecision decision = _holds.TryReserve(padId, owner, pad.IsClear);
            if (decision != PadReservationDecision.Granted)
            {
                free = FreePadNear(pad, owner, ShipSize.Small);
            }
            return decision;
        }

        private void OnReserveMessage(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r)
        {
            uint id = r.ReadUInt();
            string padId = r.ReadString();
            string owner = r.ReadString();
            PadReservationDecision decision = Decide(padId, owner, out string free);
            _worker.SendToWorker(fromWorkerIndex, ReserveReplyKind, delegate (NetworkWriter w)
            {
                w.WriteUInt(id);
                w.WriteByte((byte)decision);
                w.WriteString(free);
            }, Delivery.Reliable);
        }

        private void OnReplyMessage(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r)
        {
            uint id = r.ReadUInt();
            PadReservationDecision decision = (PadReservationDecision)r.ReadByte();
            string free = r.ReadString();
            if (!_pending.TryGetValue(id, out Pending pending))
            {
                NebulaLog.Info($"[pad] late booking answer from worker {fromWorkerIndex}: {decision}");
                return;
            }
            _pending.Remove(id);
            pending.Done(decision, free);
        }

        private void OnReleaseMessage(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r)
        {
            string padId = r.ReadString();
            string owner = r.ReadString();
            _holds.Release(padId, owner);
        }
    }
}

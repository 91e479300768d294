/*
 * Puts a stored or parked ship record back onto a pad, on the worker that owns the pad's
 * container. RestoreAtPad either handles the request locally or sends a RestoreKind message with a
 * fresh id to the owning worker and keeps the callback in _pending. The owning worker runs Handle
 * and answers with RestoreReplyKind, and OnReplyMessage matches the answer back by id. Update
 * registers both message handlers once a worker exists and times out pending requests. Handle
 * checks pad ownership and persistence, loads the record, picks an action through Classify and
 * Decide, writes the record at the pad's rest location, waits for the write, checks again, then
 * restores the entity.
 */
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    public sealed class ShipRecall : MonoBehaviour
    {
        /// <summary>
        /// Message id registered in Update for restore requests. RestoreReplyKind is the id for
        /// their answers.
        /// </summary>
        public const ushort RestoreKind = 3113;

        public const ushort RestoreReplyKind = 3114;

        /// <summary>
        /// Same length as the 8-second deadline stamped on each pending request in RestoreAtPad.
        /// </summary>
        public const float ReplyTimeoutSeconds = 8f;

        public static ShipRecall Instance { get; private set; }

        private NebulaWorker _worker;

        /// <summary>
        /// Starts at 1 and increases with each remote request. The id is echoed back so the reply
        /// finds its callback.
        /// </summary>
        private uint _nextId = 1;

        /// <summary>
        /// Remote requests waiting for a reply, keyed by id. Each entry is removed before its
        /// callback runs, so Done is called at most once: by the reply, the timeout or a failed
        /// send.
        /// </summary>
        private readonly Dictionary<uint, Pending> _pending = new Dictionary<uint, Pending>();

        /// <summary>
        /// Expired ids are collected first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<uint> _expired = new List<uint>();

        private sealed class Pending
        {
            public System.Action<PadRestoreOutcome, string> Done;

            public float Deadline;
        }

        /// <summary>
        /// Clears Instance at subsystem registration, so a component from an earlier play session
        /// does not stay referenced when Unity skips reloading the domain.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
        }

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Clears Instance only if it still points here. Unregisters both handlers only if Update
        /// had found a worker.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            if (_worker != null)
            {
                _worker.UnregisterMessageHandler(3113);
                _worker.UnregisterMessageHandler(3114);
            }
        }

        /// <summary>
        /// The handlers are registered on the first frame that finds a worker. Until then
        /// RestoreAtPad answers "the pad has no worker".
        /// </summary>
        private void Update()
        {
            if (_worker == null)
            {
                _worker = ((NebulaBootstrap.Instance != null) ? NebulaBootstrap.Instance.Worker : null);
                if (_worker == null)
                {
                    return;
                }
                _worker.RegisterMessageHandler(3113, OnRestoreMessage);
                _worker.RegisterMessageHandler(3114, OnReplyMessage);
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
                // A request past its deadline ends as Unavailable. A reply that arrives later only
                // gets logged by OnReplyMessage.
                pending.Done(PadRestoreOutcome.Unavailable, "the pad's worker did not answer in time");
            }
        }

        /// <summary>
        /// A failed read wins over any record. Stored is checked before the carrier. An empty
        /// CarrierKey means Parked, and any other value means Carried.
        /// </summary>
        public static ShipRecordState Classify(PersistedEntityRecord record, bool readFailed)
        {
            if (readFailed)
            {
                return ShipRecordState.Unreadable;
            }
            if (record == null)
            {
                return ShipRecordState.None;
            }
            if (ShipStorage.IsStored(record))
            {
                return ShipRecordState.Stored;
            }
            return string.IsNullOrEmpty(record.CarrierKey) ? ShipRecordState.Parked : ShipRecordState.Carried;
        }

        /// <summary>
        /// An answered request always uses the reply, whatever the record. Otherwise: no record
        /// spawns, Stored restores, Parked restores unless its container is leased, and Carried or
        /// Unreadable records are Unavailable.
        /// </summary>
        public static RecallAction Decide(EntityRequestStatus status, ShipRecordState record, bool containerLeased)
        {
            if (status == EntityRequestStatus.Answered)
            {
                return RecallAction.UseReply;
            }
            if (status == EntityRequestStatus.Unavailable)
            {
                return RecallAction.Unavailable;
            }
            switch (record)
            {
                case ShipRecordState.None:
                    return RecallAction.Spawn;
                case ShipRecordState.Stored:
                    return RecallAction.RestoreAtPad;
                case ShipRecordState.Parked:
                    if (containerLeased)
                    {
                        return RecallAction.Unavailable;
                    }
                    return RecallAction.RestoreAtPad;
                default:
                    return RecallAction.Unavailable;
            }
        }

        /// <summary>
        /// False for an empty id or a missing control plane. Otherwise true when the control plane
        /// finds a lease for the container.
        /// </summary>
        public static bool IsLeased(IControlPlane controlPlane, string containerId)
        {
            return !string.IsNullOrEmpty(containerId) && controlPlane != null && controlPlane.FindLease(containerId) != null;
        }

        public void RestoreAtPad(ShipPad pad, string key, string who, System.Action<PadRestoreOutcome, string> done)
        {
            Container container = pad != null ? pad.Container : null;
            // A pad without a container gets index 65535, which the next check refuses just like a
            // missing worker.
            ushort ownerWorkerIndex = (container != null) ? container.OwnerWorkerIndex : ((ushort)65535);
            if (_worker == null || ownerWorkerIndex == 65535)
            {
                done(PadRestoreOutcome.Unavailable, "the pad has no worker");
                return;
            }
            // When this worker owns the pad, Handle runs here and done receives its answer
            // directly, with no message and no deadline.
            if (ownerWorkerIndex == _worker.WorkerIndex)
            {
                Handle(pad.PadId, key, who, done);
                return;
            }
            uint id = _nextId++;
            _pending[id] = new Pending
            {
                Done = done,
                Deadline = Time.unscaledTime + 8f
            };
            // If the send fails, done is called only when the id was still pending. A request
            // already completed elsewhere is therefore not answered twice.
            if (!_worker.SendToWorker(ownerWorkerIndex, 3113, delegate (NetworkWriter w)
            {
                w.WriteUInt(id);
                w.WriteString(pad.PadId);
                w.WriteString(key);
                w.WriteString(who ?? "");
            }, Delivery.Reliable) && _pending.Remove(id))
            {
                done(PadRestoreOutcome.Unavailable, $"worker {ownerWorkerIndex} is not connected");
            }
        }

        private void OnReplyMessage(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r)
        {
            // Reads id, outcome byte and detail in the order OnRestoreMessage writes them.
            uint id = r.ReadUInt();
            PadRestoreOutcome outcome = (PadRestoreOutcome)r.ReadByte();
            string detail = r.ReadString();
            if (!_pending.TryGetValue(id, out Pending pending))
            {
                NebulaLog.Info($"[pad] late restore answer from worker {fromWorkerIndex}: {outcome} ({detail})");
            }
            else
            {
                _pending.Remove(id);
                pending.Done(outcome, detail);
            }
        }

        private void OnRestoreMessage(string fromWorkerId, ushort fromWorkerIndex, NetworkReader r)
        {
            // Reads fields in the order RestoreAtPad writes them. The answer goes back to the
            // sending worker with the same id. With no worker here, no answer is sent and the
            // requester times out.
            uint id = r.ReadUInt();
            string padId = r.ReadString();
            string key = r.ReadString();
            string who = r.ReadString();
            Handle(padId, key, who, delegate (PadRestoreOutcome outcome, string detail)
            {
                if (!(_worker == null))
                {
                    _worker.SendToWorker(fromWorkerIndex, 3114, delegate (NetworkWriter w)
                    {
                        w.WriteUInt(id);
                        w.WriteByte((byte)outcome);
                        w.WriteString(detail ?? "");
                    }, Delivery.Reliable);
                }
            });
        }

        private void Handle(string padId, string key, string who, System.Action<PadRestoreOutcome, string> reply)
        {
            // The pad is looked up again by id because this may be a different worker from the one
            // where the button was pressed.
            ShipPad pad = ShipPad.Find(padId);
            NebulaPersistence persistence = (_worker != null) ? _worker.Persistence : null;
            TellatiaGameMode mode = TellatiaGameMode.Instance;
            if (pad == null || pad.Container == null || !pad.Container.IsOwnedBy(_worker.WorkerId))
            {
                reply(PadRestoreOutcome.Unavailable, "this worker does not own the pad");
                return;
            }
            if (persistence == null || !persistence.IsConnected)
            {
                reply(PadRestoreOutcome.Unavailable, "no persistence store");
                return;
            }
            // The bool result is not checked. kind is whatever TryKindOf writes and only selects
            // the prefab.
            ShipOwnership.TryKindOf(key, out ShipKind kind);
            GameObject prefab = (mode != null) ? mode.PrefabFor(kind) : null;
            if (prefab == null)
            {
                reply(PadRestoreOutcome.Unavailable, "no ship prefab");
                return;
            }
            // A ship already live on this worker is not restored a second time.
            if (persistence.Find(key) != null)
            {
                reply(PadRestoreOutcome.Unavailable, "the ship is live here now");
                return;
            }
            persistence.Load(key, delegate (PersistedEntityRecord record)
            {
                // Read inside the load callback as the flag for whether that load failed.
                bool readFailed = PersistenceAnswer.Failed;
                ShipRecordState state = Classify(record, readFailed);
                bool containerLeased = state == ShipRecordState.Parked && IsLeased(_worker.ControlPlane, record.ContainerId);
                // NotFound is passed so that Decide skips the reply cases and decides from the
                // record alone.
                RecallAction action = Decide(EntityRequestStatus.NotFound, state, containerLeased);
                // Description used in replies and logs, such as "stored", "no record" or "parked
                // in <container> (leased)".
                string was = (record == null) ? "no record" : ((state != ShipRecordState.Parked) ? state.ToString().ToLowerInvariant() : ("parked in " + ((record.ContainerId.Length > 0) ? record.ContainerId : "no container") + (containerLeased ? " (leased)" : "")));
                switch (action)
                {
                    case RecallAction.Spawn:
                        reply(PadRestoreOutcome.NoRecord, "no record");
                        break;
                    case RecallAction.RestoreAtPad:
                        {
                            // Ownership is checked again because the load is asynchronous and the
                            // container may have changed owner meanwhile.
                            if (pad == null || !pad.Container.IsOwnedBy(_worker.WorkerId))
                            {
                                reply(PadRestoreOutcome.Unavailable, "the pad moved to another worker");
                                break;
                            }
                            // The record is moved to the pad's rest location and saved. The entity
                            // is restored only after the store reports the write.
                            PersistedEntityRecord placed = ShipStorage.PlaceAt(record, RestLocation(pad, prefab));
                            IPersistenceStore store = persistence.Store;
                            store.Save(placed);
                            store.WhenWritten(delegate
                            {
                                // After the write, the restore is called off in this order: the
                                // write failed, the ship became live here, the pad changed owner,
                                // or the pad is no longer clear. Only the pad being occupied gives
                                // Busy.
                                if (PersistenceAnswer.Failed)
                                {
                                    reply(PadRestoreOutcome.Unavailable, "the store did not confirm the move");
                                }
                                else if (persistence.Find(key) != null)
                                {
                                    reply(PadRestoreOutcome.Unavailable, "the ship came back here meanwhile");
                                }
                                else if (pad == null || !pad.Container.IsOwnedBy(_worker.WorkerId))
                                {
                                    reply(PadRestoreOutcome.Unavailable, "the pad moved to another worker");
                                }
                                else if (pad == null || !pad.IsClear)
                                {
                                    reply(PadRestoreOutcome.Busy, "a ship landed on the pad meanwhile");
                                }
                                else
                                {
                                    NetworkIdentity networkIdentity = persistence.Restore(placed);
                                    if (networkIdentity == null)
                                    {
                                        reply(PadRestoreOutcome.Unavailable, "restore failed");
                                    }
                                    else
                                    {
                                        NebulaLog.Info($"[pad] restored {networkIdentity.name} ({key}, was {was}) on pad '{padId}' for {who}, epoch {networkIdentity.Epoch}");
                                        reply(PadRestoreOutcome.Restored, "restored from " + was);
                                    }
                                }
                            });
                            break;
                        }
                    default:
                        reply(PadRestoreOutcome.Unavailable, "record " + was + ": try again");
                        break;
                }
            });
        }

        /// <summary>
        /// Keeps only the pad's yaw and lets ShipDirector.RestPosition find a resting spot for the
        /// prefab's ShipController in the pad's physics scene. The position and rotation are then
        /// turned into the container content root's local space.
        /// </summary>
        private static EntityLocation RestLocation(ShipPad pad, GameObject shipPrefab)
        {
            Quaternion quaternion = Quaternion.Euler(0f, pad.transform.eulerAngles.y, 0f);
            Vector3 position = ShipDirector.RestPosition(pad.gameObject.scene.GetPhysicsScene(), shipPrefab.GetComponent<ShipController>(), pad.transform.position, quaternion);
            Container container = pad.Container;
            Transform contentRoot = container.ContentRoot;
            return EntityLocation.Of(container, contentRoot.InverseTransformPoint(position), Quaternion.Inverse(contentRoot.rotation) * quaternion);
        }
    }
}

using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The crew backend, once per world.
    ///
    /// A crew is a shared save document: its own key, read and written only through here, so two
    /// crew members changing it at once serialise on one handler instead of overwriting each other.
    /// What lives outside that document ships do, they store the identity of the pilot they list,
    /// so when the crew changes every one of that crew's ships is told where to look.
    /// Whoever's client triggers a change tells the worker afterwards so those ships hear it even
    /// when their controller is out of scope; PlayerController re-asks on its own every so often,
    /// in case even that message lost the race.
    ///
    /// None of this goes through the economy server: a crew is persistence, not money.
    /// </summary>
    public sealed class CrewService : MonoBehaviour
    {
        /// <summary>Entity request ids of the crew messages between workers.</summary>
        public const ushort InviteRequest = 3104;
        /// <summary>
        /// Request ids are matched between workers by number alone, so these three must stay
        /// distinct from every other entity request id and must not change while older workers are
        /// running.
        /// </summary>
        public const ushort ChangedRequest = 3105;
        public const ushort ShipCrewRequest = 3106;

        public static CrewService Instance { get; private set; }

        /// <summary>
        /// Runs before scene load, so with domain reload disabled in the editor a destroyed
        /// instance from the previous play session isn't left behind as Instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Instance = null;

        static NebulaWorker Worker => NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;

        NebulaWorker _worker;
        bool _hooked;
        float _nextSoloCheck;

        void Awake() => Instance = this;

        /// <summary>
        /// The worker can appear after this component wakes, so it is looked up every frame until
        /// found and registered, and the handlers are hooked only once after that.
        /// </summary>
        void Update()
        {
            if (_worker == null)
                _worker = Worker;
            if (_worker == null || !_worker.IsRegistered)
                return;
            if (!_hooked)
                Hook();
            // The solo-crew check runs at most once a second of unscaled time, so it keeps going
            // while the game is paused or time-scaled, and only for players this worker has
            // authority over.
            if (Time.unscaledTime < _nextSoloCheck)
                return;
            _nextSoloCheck = Time.unscaledTime + 1f;
            foreach (PlayerController player in PlayerController.All)
                if (player != null && player.IsSpawned && player.HasAuthority)
                    player.CheckSoloCrew();
        }

        /// <summary>
        /// _hooked is set first, so a persistence store that turns up later never gets the restore
        /// hook, and the request handlers are never registered twice.
        /// </summary>
        void Hook()
        {
            _hooked = true;
            _worker.RegisterEntityRequestHandler(InviteRequest, OnInviteRequest);
            _worker.RegisterEntityRequestHandler(ChangedRequest, OnChangedRequest);
            _worker.RegisterEntityRequestHandler(ShipCrewRequest, OnShipCrewRequest);
            // A ship that re-registers comes back with its state empty; the hook fills its
            // crew in from the owner's record.
            if (_worker.Persistence != null)
            {
                _worker.Persistence.EntityRestored += OnEntityRestored;
            }
            else
            {
                NebulaLog.Warn("[crew] no persistence store: crews can't be saved on this worker");
            }
        }

        void OnDestroy()
        {
            // The handler is only removed when Hook actually added it, so a worker that was never
            // registered isn't touched.
            if (_hooked && _worker != null && _worker.Persistence != null)
            {
                _worker.Persistence.EntityRestored -= OnEntityRestored;
            }
            if (Instance == this)
                Instance = null;
        }

        // ----- worker to worker ---------------------------------------------

        // An invite is relayed to the target player's entity. They may be offline (answered
        // as not online), they may already have a crew (they stay in it), or they may be asked twice.
        static void OnInviteRequest(NetworkIdentity entity, ArraySegment<byte> payload,
            Action<byte[]> reply)
        {
            // An entity without a PlayerController is answered as not online, and the caller
            // always gets a one-byte reply it can cast back to CrewNotice.
            PlayerController player = entity != null ? entity.GetComponent<PlayerController>() : null;
            if (player == null)
            {
                reply(new[] { (byte)CrewNotice.InviteNotDelivered });
                return;
            }
            // The fields are read in the order SendInvite writes them: crew id, sender identity,
            // sender name.
            NetworkReader r = new NetworkReader(payload);
            string crewId = r.ReadString();
            string fromIdentity = r.ReadString();
            string fromName = r.ReadString();
            reply(new[] { (byte)player.ReceiveCrewInvite(crewId, fromIdentity, fromName) });
        }

        // "Your crew changed, read it again", sent by whatever worker changed the document.
        static void OnChangedRequest(NetworkIdentity entity, ArraySegment<byte> payload,
            Action<byte[]> reply)
        {
            PlayerController player = entity != null ? entity.GetComponent<PlayerController>() : null;
            if (player != null)
                player.RefreshCrew(PlayerController.CrewRefresh.Changed);
            // The reply is empty whether or not a player was found; the sender only looks at
            // whether the request timed out.
            reply(Array.Empty<byte>());
        }

        // "Your crew is X now", sent for every ship a pilot has when their crew changes.
        static void OnShipCrewRequest(NetworkIdentity entity, ArraySegment<byte> payload,
            Action<byte[]> reply)
        {
            ShipController ship = entity != null ? entity.GetComponent<ShipController>() : null;
            // Reply byte 1 means the ship took the crew, or already had it; 0 means this worker
            // couldn't set it.
            string crewId = new NetworkReader(payload).ReadString();
            bool changed = ship != null && SetShipCrew(ship, crewId);
            reply(new[] { (byte)(changed ? 1 : 0) });
        }

        /// <summary>
        /// Record a ship's crew. Only the pilot's own worker, the one hosting the ship, does it: that
        /// is the simulation.
        /// </summary>
        public static bool SetShipCrew(ShipController ship, string crewId)
        {
            // Only the authoritative copy writes, so worker copies without authority simply
            // decline and the hosting worker's answer is the one that counts.
            if (ship == null || !ship.IsSpawned || !ship.HasAuthority)
                return false;
            // Null is treated as "no crew", so that and the empty string compare equal and don't
            // cause a pointless write.
            if (crewId == null)
                crewId = "";
            // Returning true without writing keeps the networked value from being dirtied when
            // nothing changed.
            if (ship.CrewId.Value == crewId)
                return true;
            NebulaLog.Info($"[crew] {ship.name} is shared with crew '{crewId}' (was '{ship.CrewId.Value}')");
            ship.CrewId.Value = crewId;
            return true;
        }

        // A restored ship reads its owner's crew record (written by SyncShip); when that can't be
        // read it keeps the crew it was saved with.
        void OnEntityRestored(NetworkIdentity identity)
        {
            ShipController ship = identity != null ? identity.GetComponent<ShipController>() : null;
            if (ship == null || _worker == null || _worker.Persistence == null)
                return;
            string ownerIdentity = ship.OwnerIdentity.Value;
            // A ship with no recorded owner has no record to look up, so it keeps the crew from
            // its own save.
            if (string.IsNullOrEmpty(ownerIdentity))
                return;
            _worker.Persistence.Load(CrewDocs.OwnerCrewKey(ownerIdentity), record =>
            {
                // On a failed read the ship keeps the crew it was saved with rather than being
                // cleared.
                if (PersistenceAnswer.Failed)
                {
                    NebulaLog.Warn($"[crew] could not read the crew of {ship.name}'s owner; it keeps '{ship.CrewId.Value}'");
                    return;
                }
                SetShipCrew(ship, CrewDocs.ReadOwnerCrew(record));
            });
        }

        // ----- sync after a change done elsewhere ---------------------------

        /// <summary>
        /// Tell every ship a pilot owns what their crew is now. The shared document already says so,
        /// and PlayerController rereads it every so often, so a ship whose entity cannot be found here just
        /// catches up a few seconds later instead of failing outright.
        /// The caller is a message's own worker, often not the one hosting those ships; every
        /// hosting worker does the same write, so the worker that does hold it carries it out.
        /// </summary>
        public static void SyncShip(string ownerIdentity, string crewId)
        {
            NebulaWorker worker = Worker;
            if (worker == null || string.IsNullOrEmpty(ownerIdentity))
                return;
            // Like SetShipCrew, null means leaving the crew, so it is saved and sent as "".
            if (crewId == null)
                crewId = "";

            // The owner's record first, so every ship that restores from now on comes back
            // with the crew rather than the one it last saved; the requests below set the ships a
            // live worker hosts and live ships keep their own saves.
            IPersistenceStore chore = worker.Persistence?.Store;
            // This is written before the ship requests, so a ship that restores while the requests
            // are still in flight already reads the new crew.
            chore?.Save(CrewDocs.OwnerCrewRecord(ownerIdentity, crewId));

            NetworkWriter w = new NetworkWriter(32);
            w.WriteString(crewId);
            byte[] body = w.ToArray();
            foreach (string shipKey in ShipOwnership.ShipKeys(ownerIdentity))
                worker.RequestEntity(shipKey, ShipCrewRequest, body,
                    result =>
                    {
                        // A timeout is only logged: the owner record above already holds the crew,
                        // and the ship picks it up when it restores.
                        if (result.Status == EntityRequestStatus.TimedOut)
                            NebulaLog.Warn($"[crew] ship {shipKey} didn't answer the crew update; it reads the crew when it comes back");
                    }, 5f);
        }

        /// <summary>
        /// Tell whoever is online that their crew changed, so they don't have to wait for their own
        /// heartbeat. Offline players read it at login instead.
        /// </summary>
        public static void Notify(IEnumerable<string> identities)
        {
            NebulaWorker worker = Worker;
            if (worker == null)
                return;
            foreach (string identity in identities)
            {
                string key = CrewDocs.PlayerKey(identity);
                // Identities that give no player key are skipped, so no request ever goes to an
                // empty key.
                if (string.IsNullOrEmpty(key))
                    continue;
                worker.RequestEntity(key, ChangedRequest, Array.Empty<byte>(),
                    result =>
                    {
                        if (result.Status == EntityRequestStatus.TimedOut)
                            NebulaLog.Warn($"[crew] {key} didn't answer a crew change; they read it at login");
                    }, 5f);
            }
        }

        // ----- operations the four chores call ------------------------------

        /// <summary>Ask another player to join our crew.</summary>
        public static void SendInvite(string targetIdentity, string crewId,
            string fromIdentity, string fromName, Action<CrewNotice> done)
        {
            NebulaWorker worker = Worker;
            if (worker == null)
            {
                done(CrewNotice.Unavailable);
                return;
            }
            NetworkWriter w = new NetworkWriter(128);
            // Null strings are sent as "" so OnInviteRequest always finds three strings to read.
            w.WriteString(crewId ?? "");
            w.WriteString(fromIdentity ?? "");
            w.WriteString(fromName ?? "");
            worker.RequestEntity(CrewDocs.PlayerKey(targetIdentity), InviteRequest,
                w.ToArray(), result =>
                {
                    // Any status other than Ok, or an empty reply, is reported as InviteNotDelivered, so a
                    // timeout and an offline target look the same to the caller.
                    if (result.Status != EntityRequestStatus.Ok || result.Reply.Length == 0)
                    {
                        done(CrewNotice.InviteNotDelivered);
                        return;
                    }
                    done((CrewNotice)result.Reply[0]);
                }, 5f);
        }

        /// <summary>
        /// Read a crew for display. null with done(true): no worker, no database or nothing to
        /// read; fall back to whatever the controller already knows.
        /// null with done(false): the crew is definitely gone (disbanded elsewhere), so a
        /// stale copy must not be shown as if still real.
        /// </summary>
        public static void Load(string crewId, Action<CrewRoster, bool> done)
        {
            NebulaWorker worker = Worker;
            NebulaPersistence persistence = worker != null ? worker.Persistence : null;
            // Nothing is read when there is no connection or no id: done(null, true) tells the
            // caller to keep its cached roster.
            if (persistence == null || !persistence.IsConnected || string.IsNullOrEmpty(crewId))
            {
                done(null, true);
                return;
            }
            // The second argument is true only when the read failed, so a successful read that
            // finds no roster means the crew is gone.
            persistence.Load(CrewDocs.CrewKey(crewId),
                record => done(CrewDocs.ReadRoster(record), PersistenceAnswer.Failed));
        }

        /// <summary>Found a new crew with its first member already in it. One write.</summary>
        public static void Create(CrewRoster roster, Action<bool> done)
        {
            IPersistenceStore store = Worker != null && Worker.Persistence != null
                                       && Worker.Persistence.IsConnected
                ? Worker.Persistence.Store : null;
            if (store == null)
            {
                done(false);
                return;
            }
            store.Save(CrewDocs.RosterRecord(roster));
            // Done is called only after the write lands, so the caller never reports a crew that
            // wasn't stored.
            store.WhenWritten(() => done(!PersistenceAnswer.Failed));
        }

        /// <summary>
        /// Sent over the network as a byte; new values go at the end so existing ones keep their
        /// numbers.
        /// </summary>
        public enum ChangeStatus : byte { Done, Refused, NoCrew, Failed }

        /// <summary>
        /// Change a crew's roster. The only safe shape: re-read the crew right before
        /// writing, apply the change to that fresh copy, write it back, wait for the write, and
        /// re-read to check nobody wrote over it meanwhile. There is no common worker to own one
        /// crew, so this is the lock: it narrows the window to one write's round trip, and the
        /// callers survive the residual loss (every member rereads the document).
        ///
        /// change decides what the roster becomes (and keeps the controller in step); verify,
        /// when given, is asked of the re-read copy and reports trouble when it answers "no"
        /// (an invite whose recipient's crew changed while it was being sent).
        ///
        /// done(status, update, roster): roster is the confirmed document, or null when there
        /// is nothing to show (failure, no crew, refused).
        /// </summary>
        public static void Change(string crewId, Func<CrewRoster, CrewUpdate> change,
                                   Func<CrewRoster, bool> verify,
                                   Action<ChangeStatus, CrewUpdate, CrewRoster> done)
        {
            NebulaWorker worker = Worker;
            NebulaPersistence persistence = worker != null ? worker.Persistence : null;
            if (persistence == null || !persistence.IsConnected)
            {
                done(ChangeStatus.Failed, null, null);
                return;
            }
            string key = CrewDocs.CrewKey(crewId);
            persistence.Load(key, record =>
            {
                if (PersistenceAnswer.Failed)
                {
                    done(ChangeStatus.Failed, null, null);
                    return;
                }
                CrewRoster roster = CrewDocs.ReadRoster(record);
                if (roster == null)
                {
                    done(ChangeStatus.NoCrew, null, null);
                    return;
                }
                // change edits the roster in place, and that same object is what gets written
                // below.
                CrewUpdate update = change(roster);
                if (!update.Succeeded)
                {
                    done(ChangeStatus.Refused, update, roster);
                    return;
                }
                IPersistenceStore store = persistence.Store;
                // Delete wins over Save; when the update asks for neither, the re-read below still
                // runs as a check.
                if (update.Delete)
                    store.Delete(key);
                else if (update.Save)
                    store.Save(CrewDocs.RosterRecord(roster));
                store.WhenWritten(() =>
                {
                    if (PersistenceAnswer.Failed)
                    {
                        done(ChangeStatus.Failed, update, null);
                        return;
                    }
                    persistence.Load(key, again =>
                    {
                        if (PersistenceAnswer.Failed)
                        {
                            done(ChangeStatus.Failed, update, null);
                            return;
                        }
                        CrewRoster confirmed = CrewDocs.ReadRoster(again);
                        // With no verify the re-read copy is accepted as it stands, so a
                        // concurrent overwrite goes unnoticed.
                        if (verify != null && !verify(confirmed))
                        {
                            NebulaLog.Warn($"[crew] {key}: another change overwrote this one ({confirmed}); try again");
                            done(ChangeStatus.Failed, update, confirmed);
                            return;
                        }
                        NebulaLog.Info($"[crew] {key}: {update.Result}{(update.Delete ? " (ended)" : $" now {confirmed}")}");
                        // Members are notified, and removed members' ships are cleared, only once
                        // the write is confirmed, so nobody acts on a change that lost the race.
                        Notify(update.Notify);
                        foreach (string cleared in update.Cleared)
                            SyncShip(cleared, "");
                        if (update.Delete)
                            PlayerController.GiveEndedCrewContracts(crewId,
                                LastMember(roster, update));
                        done(ChangeStatus.Done, update, confirmed);
                    });
                });
            });
        }

        /// <summary>The one member every change deletes the crew over.</summary>
        public static string LastMember(CrewRoster rosterAfterChange, CrewUpdate update)
        {
            // A roster left with one member wins over a single removed member; when neither holds,
            // the result is "".
            if (rosterAfterChange != null && rosterAfterChange.Count == 1)
                return rosterAfterChange.Members[0].Identity;
            if (update != null && update.Cleared.Count == 1)
                return update.Cleared[0];
            return "";
        }

        /// <summary>
        /// Same root as the controllers: a static copy has to write where they read. Nobody
        /// reads the result back: this is a convenience upkeep write, and the periodic refresh reconciles from the
        /// roster the controllers themselves keep current.
        /// </summary>
        public static void SaveQuietly(CrewRoster roster)
        {
            IPersistenceStore store = Worker != null && Worker.Persistence != null
                ? Worker.Persistence.Store : null;
            // The write is not awaited or checked, and a missing roster or store is ignored.
            if (store != null && roster != null)
                store.Save(CrewDocs.RosterRecord(roster));
        }
    }
}

using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>A ship put away and brought back: the shipyard stores a ship and a player
    /// brings it out again to fly.
    ///
    /// <para><b>Stored</b>, in the persistence store, is a zero location under
    /// <see cref="StoredScopeKey"/>, a scope nothing loads, with the ship's record (and
    /// what it carries) otherwise kept as it was saved.</para>
    ///
    /// <para><b>Stow</b> takes a ship off its pad: seated pawns are stood up, the ship is
    /// despawned, and once the store confirms the final save the record is read back and
    /// saved again as stored, provided its epoch has not moved on.</para>
    ///
    /// <para><b>Recall</b> places a stored record back into the world with
    /// <see cref="PlaceAt"/>.</para>
    /// </summary>
    public static class ShipStorage
    {
        /// <summary>The scope key of stored ships: a scope no cell or player owns, so no
        /// worker loads the entities parked in it.</summary>
        public const string StoredScopeKey = "tellatia:stored";

        /// <summary>True when <paramref name="record"/> marks a stored ship (or any entity
        /// parked outside every network scope).</summary>
        public static bool IsStored(PersistedEntityRecord record)
        {
            // A null record is never stored.
            return record != null && record.ScopeKey == StoredScopeKey;
        }

        /// <summary>The storage record for a ship record: the same entity (key, prefab,
        /// cargo) at the stored pseudo-location, with no carrier and its velocity dropped.
        /// Does not touch the source.</summary>
        public static PersistedEntityRecord MarkStored(PersistedEntityRecord record)
        {
            if (record == null) return null;
            var stored = record.Clone();
            // The location zeroes position and rotation as well as moving the scope, so a recalled
            // ship needs a fresh location from PlaceAt.
            stored.Location = new EntityLocation(StoredScopeKey, "", Vector3.zero, Quaternion.identity);
            stored.CarrierKey = "";
            stored.Velocity = Vector3.zero;
            return stored;
        }

        /// <summary>A ship record back out into the world at <paramref name="location"/>:
        /// the same entity, with no carrier and at rest. Does not touch the source.</summary>
        public static PersistedEntityRecord PlaceAt(PersistedEntityRecord record, EntityLocation location)
        {
            if (record == null) return null;
            var placed = record.Clone();
            placed.Location = location;
            placed.CarrierKey = "";
            placed.Velocity = Vector3.zero;
            return placed;
        }

        /// <summary>
        /// Stow a ship: stand its seated pawns up, despawn the ship and, once the store
        /// confirms the final save, write the record back out as STORED.
        /// Host-only on a ship this worker holds; returns false (logging why) when any
        /// precondition fails. <paramref name="done"/> runs when the write is confirmed.
        /// </summary>
        public static bool Stow(ShipController ship, string why, Action<bool> done = null)
        {
            var worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            var identity = ship != null ? ship.Identity : null;
            // Only the worker with authority over a spawned ship may stow it; this returns false
            // without a log.
            if (worker == null || identity == null || !ship.HasAuthority || !ship.IsSpawned)
                return false;

            var persistence = worker.Persistence;
            PersistentEntity persistent = identity.Persistent;
            if (persistence == null || persistence.Store == null
                || persistent == null || string.IsNullOrEmpty(persistent.Key))
            {
                NebulaLog.Warn("[pad] cannot store " + identity.name + ": "
                    + (persistence == null ? "no persistence" : "not a persistent ship"));
                return false;
            }
            // Key and name are copied now because the identity is despawned before the callbacks
            // run.
            string key = persistent.Key;
            string name = identity.name;

            // Stand seated pawns up before the ship goes.
            StandUpSeated(ship);

            // The cargo count reported in the log.
            int carried = StowableCargo(identity);

            // The epoch the record must still carry when it is read back.
            uint epoch = identity.Epoch;

            // Despawning with the carrier policy triggers the final save that WhenWritten waits
            // for.
            worker.Despawn(identity, true, CargoPolicy.WithCarrier);
            NebulaLog.Info($"[pad] storing {name} ({key}, epoch {epoch}, {carried} cargo aboard): {why}");

            // Wait for the final save, then read the record back and save it again as
            // stored under the same epoch.
            var store = persistence.Store;
            // The read-back happens only after the final save is confirmed, so the stored record
            // carries the cargo as last saved.
            store.WhenWritten(() =>
            {
                // No confirmation of the final save: no read-back, no stored record.
                if (PersistenceAnswer.Failed)
                {
                    NebulaLog.Warn("[pad] storing " + key + ": the store did not confirm the "
                        + "final save; the ship stays where it was parked");
                    done?.Invoke(false);
                    return;
                }
                store.Load(key, record =>
                {
                    // A failed or absent read is never turned into a stored record.
                    if (PersistenceAnswer.Failed || record == null)
                    {
                        NebulaLog.Warn("[pad] storing " + key + ": could not read the record back;"
                            + " the ship stays where it was parked");
                        done?.Invoke(false);
                        return;
                    }
                    if (record.Epoch != epoch)
                    {
                        NebulaLog.Warn($"[pad] storing {key}: the record moved on"
                            + $" (epoch {record.Epoch}, expected {epoch}); leaving it");
                        done?.Invoke(false);
                        return;
                    }
                    store.Save(MarkStored(record));
                    NebulaLog.Info("[pad] " + name + " (" + key + ") is in storage");
                    // done reports the result of the stored write itself, not merely that the save
                    // was queued.
                    if (done != null) store.WhenWritten(() => done(!PersistenceAnswer.Failed));
                });
            });
            // True means the stow was started; the outcome arrives later through done.
            return true;
        }

        /// <summary>Stands up every seated pawn aboard the ship's interior that this
        /// worker has authority over.</summary>
        internal static void StandUpSeated(ShipController ship)
        {
            var interior = ship.Interior;
            if (interior == null) return;
            // The interior list is copied because standing a pawn up can change it during the
            // loop.
            foreach (var member in new List<NetworkIdentity>(interior.Entities))
            {
                var pawn = member != null ? member.GetComponent<PlayerController>() : null;
                if (pawn != null && pawn.HasAuthority && pawn.IsSeated) pawn.LeaveSeat();
            }
        }

        /// <summary>How many persistent, unowned, non-pawn members aboard the carrier this
        /// worker simulates (cargo at store time). Members simulated on another worker are
        /// logged instead of counted.</summary>
        public static int StowableCargo(NetworkIdentity carrier)
        {
            var members = carrier != null ? carrier.Carried : null;
            if (members == null) return 0;
            int count = 0;
            foreach (var member in members.Entities)
            {
                // The carrier itself, null entries and non-persistent members are never counted.
                if (member == null || member == carrier || member.Persistent == null) continue;
                // Anything owned by a client is not cargo.
                if (member.OwnerClientId != 0) continue;
                if (member.GetComponent<PlayerController>() != null) continue;
                if (!member.HasAuthority)
                {
                    NebulaLog.Warn("[pad] " + member.name + " aboard " + carrier.name
                        + " is simulated on another worker; it is set down instead of stored");
                }
                else count++;
            }
            return count;
        }
    }
}

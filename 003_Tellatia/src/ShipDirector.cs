using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Parks a ship on each pad that asks for one, once per pad, unless a ship for that pad already exists
    /// in the persistence store or the worker settings. Also answers other workers' recall, locate and stow
    /// requests for ships held here.
    /// </summary>
    public sealed class ShipDirector : MonoBehaviour
    {
        public const string SettingPrefix = "ship:";

        /// <summary>
        /// How long to wait for the mesh to become ready before parking ships anyway.
        /// </summary>
        public const float MeshReadyTimeoutSeconds = 10f;

        /// <summary>
        /// How often the director re-checks, in seconds.
        /// </summary>
        const float PassSeconds = 1f;

        const ushort ShipRecallMessage = 3101;
        const ushort ShipLocateMessage = 3102;
        const ushort ShipStowMessage = 3103;

        /// <summary>Recall reply for a ship that was stored so the asking pad can restore it.</summary>
        const byte StoredResult = 9;

        NebulaWorker _worker;
        float        _startedAt = -1f;
        float        _nextPass;
        bool         _hooked;

        /// <summary>Spawn requested (this process), or already present: a persisted ship counts.</summary>
        readonly HashSet<string> _spawned = new HashSet<string>();

        /// <summary>
        /// Pads whose persistence answer is known: a missing ship as well as a found one. A pad that is not
        /// in here might still have a ship, so it gets no spawn yet.
        /// </summary>
        readonly Dictionary<string, bool> _persisted = new Dictionary<string, bool>();

        void Update()
        {
            if (_worker == null)
            {
                _worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            }
            // Nothing runs until the worker is registered and has settings, because the settings
            // are read as a fallback store below.
            if (_worker == null || !_worker.IsRegistered || _worker.ControlPlane.Settings == null)
            {
                return;
            }

            if (!_hooked)
            {
                Hook();
            }
            if (_startedAt < 0f)
            {
                _startedAt = Time.unscaledTime;
            }
            // Wait for the mesh, but at most MeshReadyTimeoutSeconds.
            if (!_worker.MeshReady && Time.unscaledTime - _startedAt < MeshReadyTimeoutSeconds)
            {
                return;
            }
            if (Time.unscaledTime < _nextPass)
            {
                return;
            }
            // Scheduling the next pass before the game mode check means a missing prefab is also
            // retried only once a second.
            _nextPass = Time.unscaledTime + PassSeconds;

            TellatiaGameMode mode = TellatiaGameMode.Instance;
            if (mode == null || mode.ShipPrefab == null)
            {
                return;
            }

            foreach (ShipPad pad in ShipPad.All)
            {
                // A pad already in the set is never considered again in this process, so each pad
                // gets at most one spawn attempt that succeeds.
                if (pad == null || !pad.ParkShipOnStart || _spawned.Contains(pad.PadId))
                {
                    continue;
                }

                string padId = pad.PadId;
                string key = SettingPrefix + padId;
                NebulaPersistence store = _worker.Persistence;
                Container scope = pad.Container;

                // Nothing is spawned until the pad's container is owned by this worker and its content is loaded.
                if (scope == null || !scope.IsOwnedBy(_worker.WorkerId) || !NebulaWorld.IsContentLoaded(scope))
                {
                    // Dropping the cached answer means a pad whose container changes hands asks
                    // the store again once it is owned and loaded here.
                    _persisted.Remove(padId);
                    continue;
                }

                if (store != null && !store.IsConnected)
                {
                    // A store that is not connected cannot answer yet.
                    continue;
                }

                if (store != null && store.IsConnected)
                {
                    // A live ship under this key counts as present, so no load is needed and no
                    // duplicate is parked.
                    NetworkIdentity existing = store.Find(key);
                    if (existing != null)
                    {
                        _spawned.Add(padId);
                        continue;
                    }

                    // The load callback may run later; until it has set an entry for this pad, the
                    // pad is skipped and tried again on the next pass, once a second.
                    store.Load(key, record => { _persisted[padId] = record != null; });
                    if (!_persisted.TryGetValue(padId, out bool hasShip))
                    {
                        continue;
                    }
                    // A persisted ship counts as spawned even though this worker did not create
                    // it, so the pad never gets a second one.
                    if (hasShip)
                    {
                        _spawned.Add(padId);
                        NebulaLog.Info($"ship director: pad '{padId}' already has a persisted ship; not spawning one");
                        continue;
                    }
                }
                else if (store == null && _worker.ControlPlane.Settings.ContainsKey(key))
                {
                    // Server absent: the worker settings are the durable store, and the act of spawning is what
                    // writes this key.
                    _spawned.Add(padId);
                    continue;
                }

                NetworkIdentity ship = Spawn(mode.ShipPrefab,
                    pad.transform.position, pad.transform.rotation, scope, "Starhopper (" + padId + ")", key);
                if (ship == null)
                {
                    continue;
                }
                // Only a successful spawn marks the pad; a null result leaves it unmarked so the
                // next pass retries.
                _spawned.Add(padId);
                // Without a store nothing else writes the key.
                if (store == null)
                {
                    // The setting holds the ship's net id, and its presence alone is what blocks a
                    // respawn after a restart.
                    _worker.ControlPlane.SetSetting(key, ship.NetId.ToString());
                }
                NebulaLog.Info($"ship director: spawned {ship} on pad '{padId}' in {scope.ContainerId}");
            }
        }

        /// <summary>
        /// Instantiates a networked ship prefab upright and resting on the ground, sets its persistence key,
        /// owner and crew when given, and spawns it server driven in the container.
        /// </summary>
        public NetworkIdentity Spawn(GameObject prefab, Vector3 position, Quaternion rotation,
            Container container, string name, string persistenceKey = null, string ownerIdentity = null,
            string crewId = null)
        {
            if (!NetworkPrefabs.TryGetId(prefab, out ushort prefabId))
            {
                NebulaLog.Error($"ship prefab '{prefab.name}' is not in NebulaConfig.NetworkPrefabs");
                return null;
            }

            // Only the heading is kept, so a tilted pad still yields a level ship.
            Quaternion upright = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
            // Ground is sampled in the container's own physics scene, since a ship inside a
            // container rests on that scene's colliders.
            PhysicsScene physics = container != null
                ? container.gameObject.scene.GetPhysicsScene()
                : Physics.defaultPhysicsScene;
            NetworkIdentity ship = NetworkPrefabs.Instantiate(prefabId,
                RestPosition(physics, prefab.GetComponent<ShipController>(), position, upright), upright,
                container != null ? container.transform : null);
            if (ship == null)
            {
                return null;
            }

            ship.name = name;
            if (!string.IsNullOrEmpty(persistenceKey))
            {
                PersistentEntity persistent = ship.GetComponent<PersistentEntity>();
                if (persistent != null)
                {
                    persistent.Key = persistenceKey;
                }
            }
            if (!string.IsNullOrEmpty(ownerIdentity))
            {
                ship.GetComponent<ShipController>().OwnerIdentity.Value = ownerIdentity;
            }
            if (!string.IsNullOrEmpty(crewId))
            {
                ship.GetComponent<ShipController>().CrewId.Value = crewId;
            }
            _worker.SpawnServerDriven(ship, container);
            return ship;
        }

        /// <summary>
        /// The position at which a ship rests with its gear clearance above the highest ground found beneath
        /// its footprint.
        /// </summary>
        public static Vector3 RestPosition(PhysicsScene scene, ShipController ship, Vector3 position,
            Quaternion rotation)
        {
            // Without a ShipController on the prefab, a fixed clearance is used.
            float clearance = ship != null ? ship.GearClearance : 2.9f;
            Quaternion upright = Quaternion.Euler(0f, rotation.eulerAngles.y, 0f);
            float highest = float.MinValue;
            // The ship's footprint, or its origin alone when it has none.
            Vector3[] footprint = ship != null && ship.GroundFootprint != null && ship.GroundFootprint.Length > 0
                ? ship.GroundFootprint
                : new[] { Vector3.zero };
            foreach (Vector3 point in footprint)
            {
                // Each footprint point is offset in the horizontal plane only and probed from 40
                // units above the pad, with an 80 unit reach, so ground from 40 above to 40 below
                // is found.
                Vector3 sample = position + upright * new Vector3(point.x, 0f, point.z) + Vector3.up * 40f;
                Vector3 ground = TellatiaGameMode.SnapToGround(scene, sample, 80f, out bool found);
                // The highest hit wins, so on a slope the ship clears the tallest point under it;
                // with hits at 1.0 and 1.5 and clearance 2.9 the ship sits at 4.4.
                if (found && ground.y > highest)
                {
                    highest = ground.y;
                }
            }
            // No footprint point found ground, so the given height is used as the base.
            if (highest == float.MinValue)
            {
                // Nothing beneath: keep the position as given.
                highest = position.y;
            }
            return new Vector3(position.x, highest + clearance, position.z);
        }

        void Hook()
        {
            // Set before registering, so a failure partway does not register the handlers twice on
            // a later frame.
            _hooked = true;
            _worker.RegisterEntityRequestHandler(ShipRecallMessage, OnRecallRequest);
            _worker.RegisterEntityRequestHandler(ShipLocateMessage, OnLocateRequest);
            _worker.RegisterEntityRequestHandler(ShipStowMessage, OnStowRequest);
            // Ships restored under a legacy per-run key are scrapped as they arrive.
            if (_worker.Persistence != null)
            {
                _worker.Persistence.EntityRestored += OnEntityRestored;
            }
            else
            {
                NebulaLog.Warn("ship director: no persistence store, so pad buttons cannot find a player's ship on another worker");
            }
        }

        void OnDestroy()
        {
            // Unsubscribes only when the subscription was made, since Hook adds the handler only
            // when a store exists.
            if (_hooked && _worker != null && _worker.Persistence != null)
            {
                _worker.Persistence.EntityRestored -= OnEntityRestored;
            }
        }

        /// <summary>
        /// Another worker wants <c>who</c>'s ship summoned to <c>padId</c>. A ship in the pad's scope is
        /// recalled directly; one in another scope is stowed instead.
        /// </summary>
        void OnRecallRequest(NetworkIdentity entity, ArraySegment<byte> payload, Action<byte[]> reply)
        {
            ShipController ship = entity != null ? entity.GetComponent<ShipController>() : null;
            if (ship == null)
            {
                reply(new[] { (byte)PadResult.Unavailable });
                return;
            }

            var reader = new NetworkReader(payload);
            string padId = reader.ReadString();
            Vector3 position = reader.ReadVector3();
            float heading = reader.ReadFloat();
            string who = reader.ReadString();
            // Where the asker's pad is. A sender without a scope means the planet.
            string scope = reader.Remaining > 0 ? reader.ReadString() : SystemLayout.PlanetKey;

            // A ship in a different scope than the asking pad cannot be moved there directly.
            if (entity.ScopeKey != scope)
            {
                RecallFromAnotherScope(ship, padId, who, reply);
                return;
            }

            PadResult result = ship.RecallTo(position, heading, padId);
            NebulaLog.Info($"[pad] recall of {entity.name} for {who} on worker {_worker.WorkerIndex}: {result}");
            reply(new[] { (byte)result });
        }

        /// <summary>
        /// The ship is in another scope: unless it is crewed, powered, travelling or not ours to move, stow it
        /// so that the asking pad can restore it, and answer once the stow has finished.
        /// </summary>
        void RecallFromAnotherScope(ShipController ship, string padId, string who, Action<byte[]> reply)
        {
            Container scope = ship.Interior;
            int aboard = 0;
            if (scope != null)
            {
                foreach (NetworkIdentity rider in scope.Entities)
                {
                    if (rider != null && rider.GetComponent<PlayerController>() != null)
                    {
                        aboard++;
                    }
                }
            }

            // Checks run in order: authority first, then crew, then power or travel; only a ship
            // passing all of them is stowed.
            PadResult result = !ship.HasAuthority
                ? PadResult.Unavailable
                : aboard > 0
                    ? PadResult.CrewAboard
                    : ship.IsPowered || ship.IsTravelling
                        ? PadResult.InUse
                        : PadResult.Stored;
            if (result != PadResult.Stored)
            {
                NebulaLog.Info($"[pad] recall of {ship.name} from {ship.Identity.ScopeKey} to '{padId}' for {who}: {result} ({aboard} aboard)");
                reply(new[] { (byte)result });
                return;
            }

            string from = ship.Identity.ScopeKey;
            string name = ship.name;
            // A false return means the stow never started and the callback will not reply, so the
            // reply is sent here instead.
            if (!ShipStorage.Stow(ship, who + " recalled it from " + from + " to pad '" + padId + "'", stored =>
            {
                NebulaLog.Info($"[pad] recall of {name} ({from}) for {who}: {(stored ? "stored; the pad restores it" : "could not be stored")}");
                // The stored reply uses its own code so the asking pad knows to restore the ship
                // rather than wait for it.
                reply(new[] { stored ? StoredResult : (byte)PadResult.Unavailable });
            }))
            {
                reply(new[] { (byte)PadResult.Unavailable });
            }
        }

        /// <summary>The asker wants to know where this worker's ship is.</summary>
        void OnLocateRequest(NetworkIdentity entity, ArraySegment<byte> payload, Action<byte[]> reply)
        {
            // An empty reply signals there is no entity to locate.
            reply(entity != null ? ShipLocator.LiveReply(entity) : Array.Empty<byte>());
        }

        void OnStowRequest(NetworkIdentity entity, ArraySegment<byte> payload, Action<byte[]> reply)
        {
            ShipController ship = entity != null ? entity.GetComponent<ShipController>() : null;
            var reader = new NetworkReader(payload);
            string reason = reader.ReadString();
            // The reply is one byte: 1 when the stow started, 0 when the entity is not a ship or
            // the stow was refused.
            bool stored = ship != null && ShipStorage.Stow(ship, reason + " stored it");
            reply(new[] { stored ? (byte)1 : (byte)0 });
        }

        /// <summary>
        /// Scraps a restored ship whose persistence key is a legacy per-run key, without persisting it.
        /// </summary>
        void OnEntityRestored(NetworkIdentity identity)
        {
            if (identity == null || identity.Persistent == null || identity.GetComponent<ShipController>() == null)
            {
                return;
            }
            string key = identity.Persistent.Key;
            if (!ShipOwnership.IsLegacySessionKey(key))
            {
                return;
            }

            NebulaLog.Info($"[pad] scrapping {identity.name} ({key}): a ship saved under a Chunk 1 per-run key");
            // Despawned without persisting, so the legacy record is not written back.
            _worker.Despawn(identity, persist: false);
        }
    }
}

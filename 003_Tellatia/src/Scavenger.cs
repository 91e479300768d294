using System.Collections.Generic;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The hostile NPC of a camp or a dungeon run: a server-driven pawn (<see cref="PlayerController"/>)
    /// whose input is its <see cref="ScavBrain"/>'s. It knows its camp and spawn slot, guards its marker's
    /// spot within the leash, takes up the fights of its campmates, and tells the camp when it is hurt and
    /// when it falls. A fallen scavenger's body stays <see cref="CorpseSeconds"/>, then the slot is free for
    /// the camp to fill when it regroups.
    /// </summary>
    [RequireComponent(typeof(PlayerController))]
    public sealed class Scavenger : NetworkBehaviour
    {
        /// <summary>Every spawned scavenger on this process.</summary>
        public static readonly List<Scavenger> All = new List<Scavenger>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => All.Clear();

        [Header("Sight")]
        [Tooltip("Metres it sees a player at.")]
        public float SightRange = 60f;
        [Tooltip("The cone it sees in, degrees across (an alerted scavenger looks all round).")]
        public float FieldOfViewDegrees = 120f;
        [Tooltip("Seconds from seeing someone to its first shot (shorter for skilled ones).")]
        public float ReactionSeconds = 0.6f;

        [Header("Aim")]
        [Tooltip("Seconds its aim takes to settle on a new target.")]
        public float AimSettleSeconds = 1.5f;
        [Tooltip("Degrees its aim wanders when it first takes a target.")]
        public float AimSpreadDegrees = 4f;
        [Tooltip("What is left of the spread once the aim has settled (share of Aim Spread).")]
        [Range(0f, 1f)] public float AimFloor = 0.25f;
        [Tooltip("Degrees it turns per network tick.")]
        public float TurnDegreesPerTick = 6f;

        [Header("Fire")]
        [Tooltip("Shots per burst.")]
        [Min(1)] public int BurstShots = 3;
        [Tooltip("Seconds between bursts.")]
        public float BurstPauseSeconds = 1.2f;

        [Tooltip("Seconds a fallen scavenger's body stays before it is despawned.")]
        public float CorpseSeconds = 20f;

        /// <summary>The camp's location id, or the dungeon run's scope key. Set before the spawn.</summary>
        public NetworkVariable<string> CampId = new NetworkVariable<string>("");
        /// <summary>The spawn slot it stands for. Set before the spawn.</summary>
        public NetworkVariable<int> Slot = new NetworkVariable<int>(0);

        PlayerController _pawn;
        ScavBrain _brain;
        float _despawnAt = -1f;

        // The spawn it stands for, resolved from CampId and Slot (again when they change).
        string _resolvedCamp;
        int _resolvedSlot = -1;
        LocationBlocks.Spawn _spawn;
        DungeonRun _run;
        string _scope;

        public PlayerController Pawn => _pawn != null ? _pawn : (_pawn = GetComponent<PlayerController>());

        public ScavBrain Brain => _brain ??= new ScavBrain(this, (uint)NetId);

        public bool IsDead => Pawn != null && Pawn.IsDead.Value;

        /// <summary>Its marker's leash: it never chases further from home.</summary>
        public float LeashRadius => Spawn != null ? Spawn.LeashRadius : 45f;
        /// <summary>How far from its spot it strolls while calm.</summary>
        public float PatrolRadius => Spawn != null ? Spawn.PatrolRadius : 8f;

        LocationBlocks.Spawn Spawn
        {
            get
            {
                if (_resolvedCamp == CampId.Value && _resolvedSlot == Slot.Value) return _spawn;
                _resolvedCamp = CampId.Value;
                _resolvedSlot = Slot.Value;
                _spawn = null;
                _scope = null;
                if (Dungeons.TryParse(_resolvedCamp, out _run))
                {
                    _spawn = Dungeons.BlocksOf(_run).SpawnAt(_resolvedSlot);
                    return _spawn;
                }
                PlacedLocation location = Locations.Find(_resolvedCamp);
                if (location == null) return null;
                _scope = location.ScopeKey;
                _spawn = LocationBlocks.Of(location).SpawnAt(_resolvedSlot);
                return _spawn;
            }
        }

        // A spawn position (absolute on a planet, interior-local in a run) in this process's frame.
        Vector3 ToFrame(Vector3 position)
        {
            if (_run.IsValid)
            {
                Container interior = ContainerRegistry.FindById(_run.ContainerId);
                return interior != null ? DungeonDirector.FrameOf(interior, position) : position;
            }
            return SystemLayout.ToFrame(NebulaChunks.GridFor(_scope), position);
        }

        public override void OnNetworkSpawn()
        {
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnNetworkDespawn() => All.Remove(this);

        void OnDestroy() => All.Remove(this);

        public override void OnOriginShifted(Vector3 delta)
        {
            base.OnOriginShifted(delta);
            _brain?.OnOriginShifted(delta);
        }

        /// <summary>This tick's input: what the brain makes of where it stands, its home and its spot.
        /// Nothing while dead or with no spawn to guard.</summary>
        public GameInput NextInput(uint tick)
        {
            LocationBlocks.Spawn spawn = Spawn;
            if (spawn == null || IsDead) return default;
            return Brain.Next(transform.position, ToFrame(spawn.Home), ToFrame(spawn.Position), tick);
        }

        /// <summary>A campmate took up a fight: this one is alerted toward it too.</summary>
        public void AlertFromCampmate(ulong targetNetId, Vector3 at)
        {
            if (IsDead) return;
            Brain.Alert(targetNetId, at, NetworkTime.Tick);
        }

        /// <summary>The brain took a new target: the camp around it takes it up.</summary>
        public void OnEngaged(ulong targetNetId, Vector3 at)
        {
            LocationDirector.Instance?.AlertCamp(this, targetNetId, at);
        }

        /// <summary>Hit (on the authority): alerted toward the shot, and the camp remembers the attacker.</summary>
        public void OnHurt(ulong attackerNetId, Vector3 from)
        {
            Brain.Alert(attackerNetId, from, NetworkTime.Tick);
            LocationDirector.Instance?.OnScavengerHurt(this, attackerNetId, from);
        }

        /// <summary>Fallen (on the authority): the camp counts it and drops its loot; the body goes later.</summary>
        public void OnFell(ulong attackerNetId, string attackerName)
        {
            _despawnAt = Time.unscaledTime + CorpseSeconds;
            LocationDirector.Instance?.OnScavengerFell(this, attackerNetId, attackerName);
        }

        void Update()
        {
            if (_despawnAt < 0f || Time.unscaledTime < _despawnAt) return;
            _despawnAt = -1f;
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker != null && IsSpawned && HasAuthority && IsDead) worker.Despawn(Identity, false);
        }
    }
}

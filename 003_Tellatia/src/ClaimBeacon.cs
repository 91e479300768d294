/*
 * Marks a claim in the world with a networked beacon. Create instantiates the game mode's beacon
 * prefab and fills its persisted fields, and Spawn then hands it to the worker inside a container,
 * which ChunkAt can find for an absolute spot. OnNetworkSpawn adds it to the static All registry
 * and, on the authority, marks it for saving and upserts it into the owner's outpost directory.
 * Removal goes through RequestRemove, which despawns directly on the authority or sends an
 * authority RPC. All is kept in step by spawn, despawn and destroy, and Of and ForCollider read
 * from it.
 */
using System.Collections.Generic;
using Nebula;
using Nebula.World;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A colony claim's beacon: a networked marker carrying the claim's id, owner, centre and radius, all
    /// persisted. Only someone of the owning crew may pick it up; picking it up despawns it.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class ClaimBeacon : NetworkBehaviour
    {
        /// <summary>The live beacons in this world.</summary>
        public static readonly List<ClaimBeacon> All = new List<ClaimBeacon>();

        /// <summary>
        /// This is a static hook from a claim to a count; this class only clears it, in
        /// ResetStatics.
        /// </summary>
        public static System.Func<KnownClaim, int> PiecesInside;

        [Persist]
        public NetworkVariable<ulong> ClaimId = new NetworkVariable<ulong>(0ul);

        [Persist]
        public NetworkVariable<string> OwnerIdentity = new NetworkVariable<string>("");

        [Persist]
        public NetworkVariable<string> OwnerName = new NetworkVariable<string>("");

        [Persist]
        public NetworkVariable<Vector3> Center = new NetworkVariable<Vector3>(Vector3.zero);

        [Persist]
        public NetworkVariable<float> Radius = new NetworkVariable<float>(0f);

        /// <summary>
        /// Runs when subsystems register, so the static list and hook start empty for each play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            PiecesInside = null;
        }

        /// <summary>The claim's name, made from the owner's name.</summary>
        public string ClaimName { get { return ClaimRules.OutpostName(OwnerName.Value); } }

        /// <summary>The scope this beacon lives in, or empty.</summary>
        public string Scope
        {
            // Empty when the beacon has no identity or its identity has no scope key.
            get { return Identity != null ? Identity.ScopeKey ?? "" : ""; }
        }

        /// <summary>This beacon as a known colony claim.</summary>
        public KnownClaim Known
        {
            get
            {
                // The centre's height is dropped, because the claim is a circle at x and z only.
                return new KnownClaim(ClaimId.Value, ClaimKind.Outpost, OwnerIdentity.Value, ClaimName, Scope,
                    Center.Value.x, Center.Value.z, Radius.Value);
            }
        }

        public override void OnNetworkSpawn()
        {
            // The Contains check keeps a beacon listed once even if spawn is raised for it again.
            if (!All.Contains(this))
            {
                All.Add(this);
            }
            if (HasAuthority)
            {
                // Only the authority marks the beacon for saving and edits the owner's directory.
                GetComponent<PersistentEntity>()?.MarkDirty();
                // The owner's outpost directory lists this claim.
                if (!string.IsNullOrEmpty(OwnerIdentity.Value))
                {
                    OutpostEntry entry = new OutpostEntry
                    {
                        ClaimId = ClaimId.Value,
                        Scope = Scope,
                        Name = ClaimName,
                        Center = Center.Value
                    };
                    OutpostDirectory.Edit(OwnerIdentity.Value,
                        entries => OutpostDirectory.Upsert(entries, entry, true));
                }
            }
        }

        public override void OnNetworkDespawn()
        {
            // The beacon is removed both on despawn and on destroy, so All never keeps it after
            // either.
            All.Remove(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>The claim beacon under a collider (aim or touch), by walking up its hierarchy.</summary>
        public static ClaimBeacon ForCollider(Collider collider)
        {
            return collider == null ? null : collider.GetComponentInParent<ClaimBeacon>();
        }

        /// <summary>The live claim beacon with this claim id, or null.</summary>
        public static ClaimBeacon Of(ulong claimId)
        {
            foreach (ClaimBeacon beacon in All)
            {
                // Beacons that are not spawned are skipped, and the first spawned match is
                // returned.
                if (beacon != null && beacon.IsSpawned && beacon.ClaimId.Value == claimId)
                {
                    return beacon;
                }
            }
            return null;
        }

        public bool IsOwnedBy(PlayerController pawn)
        {
            // An empty owner never matches, not even a pawn whose CrewIdentity is also empty.
            return pawn != null && !string.IsNullOrEmpty(OwnerIdentity.Value) &&
                   OwnerIdentity.Value == pawn.CrewIdentity;
        }

        /// <summary>The beacon's interaction prompt for <paramref name="pawn"/>.</summary>
        public InteractionPrompt PromptFor(PlayerController pawn)
        {
            return IsOwnedBy(pawn)
                ? new InteractionPrompt("Player/Interact", "Pick up", "claim beacon", "")
                : new InteractionPrompt("Player/Interact", "", "", "Not your claim beacon");
        }

        /// <summary>Server side: spawns a claim beacon for <paramref name="claim"/> from the game mode's
        /// prefab. Returns null when the prefab is unavailable.</summary>
        public static ClaimBeacon Create(in ClaimSpec claim, string ownerIdentity, string ownerName,
            Vector3 position, Quaternion rotation)
        {
            TellatiaGameMode mode = TellatiaGameMode.Instance;
            GameObject prefab = mode != null ? mode.ClaimBeaconPrefab : null;
            // The prefab must be present, the extra prefabs ensured and the prefab registered with
            // an id before anything is instantiated.
            if (prefab == null || !TellatiaGameMode.EnsureExtraPrefabs() ||
                !NetworkPrefabs.TryGetId(prefab, out ushort prefabId))
            {
                NebulaLog.Warn("[claims] cannot make a claim beacon: " + (prefab == null
                    ? "no claim beacon prefab on TellatiaGameMode (Tellatia > Claims > Build Claim " +
                      "Assets)"
                    : prefab.name + " is not a network prefab"));
                return null;
            }
            NetworkIdentity networkIdentity = NetworkPrefabs.Instantiate(prefabId, position, rotation, null);
            if (networkIdentity == null)
            {
                return null;
            }
            // For example, claim id 255 names the object "Claim beacon 00000000000000ff".
            networkIdentity.name = string.Format("Claim beacon {0:x16}", claim.Id);
            ClaimBeacon beacon = networkIdentity.GetComponent<ClaimBeacon>();
            if (beacon == null)
            {
                // An instance without a ClaimBeacon component is destroyed at once, so no stray
                // object is left behind.
                Object.Destroy(networkIdentity.gameObject);
                return null;
            }
            // These values must be set before Spawn, because OnNetworkSpawn reads the id and owner
            // to build the directory entry.
            beacon.ClaimId.Value = claim.Id;
            beacon.OwnerIdentity.Value = ownerIdentity ?? "";
            beacon.OwnerName.Value = ownerName ?? "";
            // The claim's Y is kept in Center, although Known and the directory use only the
            // stored vector.
            beacon.Center.Value = new Vector3(claim.X, claim.Y, claim.Z);
            beacon.Radius.Value = claim.Radius;
            return beacon;
        }

        /// <summary>Server side: spawns this beacon into <paramref name="container"/>.</summary>
        public bool Spawn(Container container)
        {
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (worker == null || Identity == null || container == null)
            {
                return false;
            }
            // True means the beacon was handed to the worker; it does not confirm that the spawn
            // completed.
            worker.SpawnServerDriven(Identity, container);
            NebulaLog.Info(string.Format(
                "[claims] spawned {0} for {1} at {2} (absolute {3}, r {4:0.#} m) in {5}",
                name, ClaimName, transform.position, Center.Value, Radius.Value,
                container.ContainerId));
            return true;
        }

        /// <summary>Picks this beacon up: despawns it, relayed to the authority when needed.</summary>
        public void RequestRemove()
        {
            if (!IsSpawned)
            {
                return;
            }
            if (HasAuthority)
            {
                Remove();
            }
            else
            {
                // A non-authority asks the authority to remove the beacon; the authority's Remove
                // re-checks its own state.
                AuthorityRpc(RpcRemove);
            }
        }

        [AuthorityRpc]
        private void RpcRemove()
        {
            Remove();
        }

        private void Remove()
        {
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            // This re-check covers RPCs that arrive after the beacon has already despawned or lost
            // authority.
            if (worker == null || !IsSpawned || !HasAuthority)
            {
                return;
            }
            NebulaLog.Info(string.Format(
                "[claims] {0} ({1}) picked up: despawned and forgotten", name, ClaimName));
            worker.Despawn(Identity, false);
        }

        /// <summary>The chunk container of <paramref name="scope"/> holding <paramref name="absolute"/>, or null.</summary>
        public static Container ChunkAt(string scope, Vector3 absolute)
        {
            RuntimeGrid grid = NebulaChunks.GridFor(scope);
            if (grid == null)
            {
                return null;
            }
            // Converts the absolute spot to a chunk coordinate, then to that chunk's container id,
            // then to the registered container. Returns null when the scope has no grid.
            return ContainerRegistry.FindById(grid.ContainerIdOf(SystemLayout.CoordOfAbsolute(absolute)));
        }
    }
}

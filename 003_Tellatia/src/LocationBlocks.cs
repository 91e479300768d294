using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One location's assembled contents, in absolute coordinates: every spawn slot with
    /// its marker, its NPC and its standing place, every container, and the location's
    /// definition. Built from the prefab's markers through the placement's transform
    /// (PlacedLocation.PrefabToAbsolute) and cached per location.
    /// </summary>
    public sealed class LocationBlocks
    {
        /// <summary>An empty blocks set: no spawns, no containers, no definition.</summary>
        public static readonly LocationBlocks Empty = new(new List<Spawn>(),
            new List<Container>(), null);

        /// <summary>The location's spawns, in slot order.</summary>
        public readonly IReadOnlyList<Spawn> Spawns;

        /// <summary>The location's containers.</summary>
        public readonly IReadOnlyList<Container> Containers;

        /// <summary>
        /// The location's LocationDefinition, found at the prefab's root; null when the
        /// prefab has none.
        /// </summary>
        public readonly LocationDefinition Definition;

        LocationBlocks(List<Spawn> spawns, List<Container> containers,
            LocationDefinition definition)
        {
            Spawns = spawns;
            Containers = containers;
            Definition = definition;
        }

        /// <summary>True when the location has at least one spawn slot.</summary>
        public bool HasSpawns => Spawns.Count > 0;

        /// <summary>True when the location has nothing set: no NPCs, no containers.</summary>
        public bool IsEmpty => Spawns.Count == 0 && Containers.Count == 0;

        /// <summary>
        /// Minutes before a cleared location repopulates. The definition's
        /// RepopulateMinutes wins; else the longest of the spawn markers' values;
        /// 20 min is the fallback otherwise.
        /// </summary>
        public float RepopulateMinutes
        {
            get
            {
                // A definition value of 0 or less means unset and falls through to the markers.
                if (Definition != null && Definition.RepopulateMinutes > 0f)
                    return Definition.RepopulateMinutes;
                var minutes = 0f;
                foreach (var spawn in Spawns)
                    if (spawn.Marker != null) minutes = Mathf.Max(minutes,
                        spawn.Marker.RepopulateMinutes);
                // Example: markers at 10 and 30 give 30; no markers with a positive value give the
                // 20 fallback.
                return minutes > 0f ? minutes : 20f;
            }
        }

        /// <summary>
        /// The waiting time before a downed NPC at this spawn comes back: the
        /// definition's value wins, else the spawn marker's (5 min fallback).
        /// </summary>
        public float RegroupMinutesOf(Spawn spawn)
        {
            if (Definition != null && Definition.RegroupMinutes > 0f)
                return Definition.RegroupMinutes;
            // A null spawn, or one without a marker, gets the 5 min fallback.
            return spawn?.Marker != null ? spawn.Marker.RegroupMinutes : 5f;
        }

        /// <summary>
        /// The restock wait of this container once it has been raided: the
        /// definition's value wins, else the container marker's (20 min fallback).
        /// </summary>
        public float RestockMinutesOf(Container container)
        {
            if (Definition != null && Definition.RestockMinutes > 0f)
                return Definition.RestockMinutes;
            // A null container, or one without a marker, gets the 20 min fallback.
            return container?.Marker != null ? container.Marker.RestockMinutes : 20f;
        }

        /// <summary>The spawn in this slot, in absolute coordinates; null when out of range.</summary>
        public Spawn SpawnAt(int slot) =>
            slot >= 0 && slot < Spawns.Count ? Spawns[slot] : null;

        /// <summary>The container of this marker id, in absolute coordinates; null when there is none.</summary>
        public Container ContainerOf(string markerId)
        {
            // A linear scan returning the first match; with duplicate ids the later containers are
            // never found.
            foreach (var container in Containers)
                if (container.MarkerId == markerId) return container;
            return null;
        }

        /// <summary>
        /// The location's assembled blocks, resolved once per placement (cached on it):
        /// Empty when the prefab is missing, or it holds no spawn marker and no container.
        /// </summary>
        public static LocationBlocks Of(PlacedLocation location)
        {
            // A null placement gets Empty and nothing is cached; otherwise the first call stores
            // the result on the placement, so later changes to its prefab or transform are not
            // picked up.
            if (location == null) return Empty;
            var bundled = location;
            // Empty is cached like any other result, so a location with no markers is not resolved
            // again on every call.
            return bundled.Blocks ?? (bundled.Blocks =
                Resolve(location.Prefab, location.PrefabToAbsolute, location.Rotation, location.Id));
        }

        /// <summary>
        /// Assembles the blocks of a placed prefab: its markers are in the prefab's local
        /// space, mapped to absolute coordinates through `toAbsolute`, and their headings
        /// turned by the placement `rotation` after the prefab root's own rotation is taken
        /// out. A spawn marker without a group is skipped. Each spawn row carries its home
        /// point, the marker's position. `allMarkers` assembles every marker, ignoring its
        /// chance; otherwise `locationId` seeds the rolls.
        /// </summary>
        public static LocationBlocks Resolve(GameObject prefab,
            System.Func<Vector3, Vector3> toAbsolute, Quaternion rotation,
            string locationId = "", bool allMarkers = false)
        {
            if (prefab == null) return Empty;
            var root = prefab.transform;
            // Marker rotations are world rotations in the prefab; taking out the root's own
            // rotation first leaves only the marker's turn relative to the root, to which the
            // placement rotation is then applied.
            var rootInverse = Quaternion.Inverse(root.rotation);
            var spawns = new List<Spawn>();
            var containers = new List<Container>();
            var ids = new HashSet<string>();
            // Inactive children are included (true), so markers under pieces switched off in the
            // prefab still count; their presence is decided by the rolls below instead.
            foreach (var marker in prefab.GetComponentsInChildren<LocationMarker>(true))
            {
                var id = marker.MarkerId;
                // A duplicate id only warns and is still assembled, so two markers then share loot
                // seeds, saved state and ContainerOf lookups (the first match wins).
                if (!ids.Add(id))
                    NebulaLog.Warn($"[locations] {locationId}: marker id '{id}' is used twice" +
                        $" in {prefab.name}; give each marker its own id");
                // The duplicate check runs before the roll so a repeated id is reported even when
                // one of its markers is rolled out for this location.
                if (!allMarkers && !LocationVariation.IsKept(marker, root, locationId)) continue;
                if (marker is SpawnMarker spawn)
                {
                    if (spawn.Group == null)
                    {
                        NebulaLog.Warn($"[locations] {locationId}: spawn marker '{id}' has no spawn group");
                        continue;
                    }
                    // One entry per NPC in group order; a group whose counts are all zero yields
                    // no slots but still counts as a kept marker.
                    var entries = spawn.Group.Expand();
                    // Where the NPC's wander sphere centres, and where its leash begins.
                    var home = toAbsolute(root.InverseTransformPoint(
                        spawn.transform.position));
                    for (var i = 0; i < entries.Count; i++)
                    {
                        // The cap of 16 spans the whole location, not one marker: once reached,
                        // the break leaves this marker and each later spawn marker logs the
                        // warning again and adds nothing.
                        if (spawns.Count >= 16)
                        {
                            NebulaLog.Warn($"[locations] {locationId}: more than {16}" +
                                " NPCs; the rest are left out");
                            break;
                        }
                        var (position, direction) = SpawnMarker.SpotOf(spawn.transform,
                            i, entries.Count, spawn.SpreadRadius);
                        // Slot is the index in Spawns, so SpawnAt(slot) finds it; slots shift
                        // whenever a marker earlier in the hierarchy is rolled out or removed.
                        spawns.Add(new Spawn
                        {
                            Slot = spawns.Count,
                            Marker = spawn,
                            MarkerId = id,
                            Entry = entries[i],
                            Position = toAbsolute(root.InverseTransformPoint(position)),
                            Rotation = rotation * (rootInverse * direction),
                            Home = home
                        });
                    }
                }
                else if (marker is ContainerMarker container)
                {
                    containers.Add(new Container
                    {
                        Marker = container,
                        MarkerId = id,
                        Position = toAbsolute(root.InverseTransformPoint(
                            container.transform.position)),
                        Rotation = rotation * (rootInverse * container.transform.rotation)
                    });
                }
            }
            // A prefab whose markers are all rolled out or skipped returns the shared Empty, so
            // its definition is dropped and RepopulateMinutes falls back to 20.
            if (spawns.Count == 0 && containers.Count == 0) return Empty;
            // The location's definition sits at the prefab's root.
            return new LocationBlocks(spawns, containers,
                prefab.GetComponent<LocationDefinition>());
        }

        /// <summary>
        /// Every prefab the networked world must ship: the NPCs and containers of every
        /// location and every pool prefab, with all their markers kept, and those of the
        /// dungeon interiors the entrances lead into. Called at setup only.
        /// </summary>
        public static List<GameObject> NetworkPrefabs()
        {
            var list = new List<GameObject>();
            foreach (var location in Locations.All)
                Add(list, Resolve(location.Prefab, p => p, Quaternion.identity,
                    location.Id, true));
            foreach (var pool in Settlements.PoolPrefabs())
                Add(list, Resolve(pool, p => p, Quaternion.identity, pool.name, true));
            var sources = new List<GameObject>();
            foreach (var location in Locations.All)
                if (location.Prefab != null) sources.Add(location.Prefab);
            sources.AddRange(Settlements.PoolPrefabs());
            // Interiors are keyed by variant name, so an interior shared by several entrances is
            // resolved once.
            var seen = new HashSet<string>();
            foreach (var source in sources)
            {
                var entrance = source != null
                    ? source.GetComponentInChildren<DungeonEntrance>(true) : null;
                // Only the first DungeonEntrance found in each source is considered; a source
                // without one gives an empty variant and is skipped.
                var variant = entrance != null ? entrance.Variant : "";
                if (variant.Length != 0 && seen.Add(variant))
                    Add(list, Resolve(Dungeons.ContentOf(variant),
                        p => p, Quaternion.identity, variant, true));
            }
            return list;
        }

        static void Add(List<GameObject> list, LocationBlocks blocks)
        {
            // List.Contains keeps the result free of duplicates at a linear cost per add,
            // acceptable since this runs at setup only.
            foreach (var spawn in blocks.Spawns)
                if (spawn.Prefab != null && !list.Contains(spawn.Prefab))
                    list.Add(spawn.Prefab);
            foreach (var container in blocks.Containers)
                if (container.Prefab != null && !list.Contains(container.Prefab))
                    list.Add(container.Prefab);
        }

        /// <summary>An NPC slot: the NPC standing here, at an absolute position.</summary>
        public sealed class Spawn
        {
            public int Slot;
            public SpawnMarker Marker;
            /// <summary>The marker's id.</summary>
            public string MarkerId;
            public SpawnGroup.Entry Entry;
            /// <summary>The standing place, absolute.</summary>
            public Vector3 Position;
            public Quaternion Rotation;
            /// <summary>Where the NPC's wander sphere centres and its leash begins, absolute.</summary>
            public Vector3 Home;

            /// <summary>
            /// Without a marker the leash and patrol radii fall back to the marker's own defaults,
            /// 45 m and 8 m.
            /// </summary>
            public float LeashRadius => Marker != null ? Marker.LeashRadius : 45f;
            public float PatrolRadius => Marker != null ? Marker.PatrolRadius : 8f;
            public GameObject Prefab => Entry?.Prefab;
            public LootTable Drop => Entry?.Drop;
            public string DisplayName => string.IsNullOrEmpty(Entry?.DisplayName) ? "Scavenger" : Entry.DisplayName;
        }

        /// <summary>A container slot, at an absolute position.</summary>
        public sealed class Container
        {
            public ContainerMarker Marker;
            /// <summary>The marker's id.</summary>
            public string MarkerId;
            public Vector3 Position;
            public Quaternion Rotation;

            public GameObject Prefab => Marker != null ? Marker.Prefab : null;

            /// <summary>The loot table rolled when this container opens.</summary>
            public LootTable Loot => Marker != null ? Marker.Loot : null;
        }
    }
}

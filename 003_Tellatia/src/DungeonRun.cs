using System;
using Nebula;

namespace Tellatia
{
    // A run through an instanced dungeon: one party in the generated layout of one variant,
    // entered through one location. The scope key is the variant's template id, a slash, and the
    // key made from the location and the party.
    public readonly struct DungeonRun : IEquatable<DungeonRun>
    {
        // The hostable scope key.
        public readonly string ScopeKey;

        // The template's variant name, without the dungeon/ prefix.
        public readonly string Variant;

        // The entrance's location id; every run through one doorway shares it.
        public readonly string LocationId;

        // The party leg of the key.
        public readonly string Party;

        public DungeonRun(string variant, string locationId, string party)
        {
            // Null parts become empty strings, so the length checks in IsValid hold for every
            // field and the key never carries a null part.
            Variant = variant ?? "";
            LocationId = locationId ?? "";
            Party = party ?? "";
            // The scope key is built once here. Equality and hashing use only this key, so two
            // runs with the same variant, location and party are the same run.
            ScopeKey = Dungeons.TemplateIdOf(Variant) + "/" + Dungeons.KeyOf(LocationId, Party);
        }

        // Valid only when every part is set; default(DungeonRun) is not.
        public bool IsValid => !string.IsNullOrEmpty(ScopeKey) && Variant.Length > 0
                               && LocationId.Length > 0 && Party.Length > 0;

        // The template the run is built from.
        public string TemplateId => Dungeons.TemplateIdOf(Variant);

        // The key of the location and the party.
        public string Key => Dungeons.KeyOf(LocationId, Party);

        // This run's instance id, hashed from its scope key.
        public ulong InstanceId => NebulaWorker.InstanceKey(ScopeKey);

        // The interior container's runtime id.
        public string ContainerId => ContainerRegistry.RuntimeContainerId(NebulaWorker.InstanceKey(ScopeKey + "/interior"));

        public bool Equals(DungeonRun other) => ScopeKey == other.ScopeKey;
        public override bool Equals(object obj) => obj is DungeonRun other && Equals(other);
        /// <summary>
        /// default(DungeonRun) leaves ScopeKey null. This and ToString accept that, giving 0 and an
        /// empty string.
        /// </summary>
        public override int GetHashCode() => ScopeKey == null ? 0 : ScopeKey.GetHashCode();
        public override string ToString() => ScopeKey ?? "";
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>One outpost's record: everything needed about it is kept with it, so reading the directory never means
    /// opening the claim it points at.</summary>
    public struct OutpostEntry : IEquatable<OutpostEntry>
    {
        public ulong ClaimId;
        public string Scope;
        public string Name;
        public Vector3 Center;
        public bool HasRespawn;
        public Vector3 Respawn;
        public float RespawnYaw;
        /// <summary>The claim's owner's identity (filled in from the directory's identity on load); not written to the file.</summary>
        public string Owner;

        /// <summary>
        /// The landing pads placed at this outpost. A list, not fixed slots: how many a settlement wants is down to the size of it.
        /// The respawn point is kept separately.
        /// </summary>
        public List<Vector3> Pads;

        public int PadCount => Pads == null ? 0 : Pads.Count;

        /// <summary>
        /// Owner is left out, since it is never written; RespawnYaw compares approximately, every
        /// other float exactly, and pads in order.
        /// </summary>
        public bool Equals(OutpostEntry o)
        {
            return ClaimId == o.ClaimId && Scope == o.Scope && Name == o.Name && Center == o.Center
                && HasRespawn == o.HasRespawn && Respawn == o.Respawn && Mathf.Approximately(RespawnYaw, o.RespawnYaw) && SamePads(Pads, o.Pads);
        }

        private static bool SamePads(List<Vector3> a, List<Vector3> b)
        {
            // A null pad list and an empty one count as the same.
            int n = a == null ? 0 : a.Count;
            if (n != (b == null ? 0 : b.Count))
                return false;
            for (int i = 0; i < n; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        public override bool Equals(object obj) => obj is OutpostEntry o && Equals(o);

        /// <summary>
        /// Only ClaimId is hashed, which stays consistent with Equals because equal entries always
        /// share a claim id.
        /// </summary>
        public override int GetHashCode() => ClaimId.GetHashCode();

        public override string ToString()
            => $"'{Name}' ({ClaimId:x16}) on {Scope} at {Center}{(HasRespawn ? $", respawn at {Respawn}" : "")}";
    }

    /// <summary>
    /// The outposts one crew has founded, in one record under their identity (`outposts:{identity}`). This doesn't touch an
    /// instance or Unity's scene: all it needs is the list.
    /// </summary>
    public static class OutpostDirectory
    {
        public const string Prefix = "outposts:";
        /// <summary>
        /// Encode always writes this version; Decode reads it and every version back to 1.
        /// </summary>
        private const byte Version = 2;
        /// <summary>Two pads this close together are one.</summary>
        private const float SamePadDistance = 0.05f;

        /// <summary>`outposts:{identity}`. The empty string for no identity.</summary>
        public static string Key(string identity)
            => string.IsNullOrEmpty(identity) ? "" : Prefix + identity;

        public static byte[] Encode(IReadOnlyList<OutpostEntry> entries)
        {
            using (var mem = new MemoryStream())
            using (var writer = new BinaryWriter(mem, Encoding.UTF8))
            {
                // Layout: version byte, int32 count, then each entry's fields in exactly this
                // order; Decode has to read them in the same order. Strings carry a length prefix
                // and are UTF-8.
                writer.Write(Version);
                int n = entries == null ? 0 : entries.Count;
                writer.Write(n);
                for (int i = 0; i < n; i++)
                {
                    OutpostEntry e = entries[i];
                    writer.Write(e.ClaimId);
                    writer.Write(e.Scope ?? "");
                    writer.Write(e.Name ?? "");
                    writer.Write(e.Center.x);
                    writer.Write(e.Center.y);
                    writer.Write(e.Center.z);
                    writer.Write(e.HasRespawn);
                    // The respawn point is written even when HasRespawn is false, so every entry
                    // up to its pad count has a fixed size.
                    writer.Write(e.Respawn.x);
                    writer.Write(e.Respawn.y);
                    writer.Write(e.Respawn.z);
                    writer.Write(e.RespawnYaw);
                    writer.Write(e.PadCount);
                    for (int p = 0; p < e.PadCount; p++)
                    {
                        writer.Write(e.Pads[p].x);
                        writer.Write(e.Pads[p].y);
                        writer.Write(e.Pads[p].z);
                    }
                }
                return mem.ToArray();
            }
        }

        /// <summary>Decodes a directory file. Empty on nothing, a foreign version, or a torn file (which a crash mid-write can
        /// leave).</summary>
        public static List<OutpostEntry> Decode(byte[] bytes)
        {
            var entries = new List<OutpostEntry>();
            // Five bytes is the least a file can hold: the version byte and the int32 count.
            // Version 0 and anything newer read as empty.
            if (bytes == null || bytes.Length < 5 || bytes[0] < 1 || bytes[0] > Version)
                return entries;
            byte version = bytes[0]; // version 1 had no pad list
            try
            {
                using (var mem = new MemoryStream(bytes))
                using (var reader = new BinaryReader(mem, Encoding.UTF8))
                {
                    reader.ReadByte();
                    int n = reader.ReadInt32();
                    // At most 1000 entries are read; any beyond are dropped.
                    for (int i = 0; i < n && i < 1000; i++)
                    {
                        var e = new OutpostEntry
                        {
                            ClaimId = reader.ReadUInt64(),
                            Scope = reader.ReadString(),
                            Name = reader.ReadString(),
                            Center = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                            HasRespawn = reader.ReadBoolean(),
                            Respawn = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                            RespawnYaw = reader.ReadSingle(),
                        };
                        if (version >= 2)
                        {
                            int pads = reader.ReadInt32();
                            for (int p = 0; p < pads; p++) // a torn count runs off the end of the file and is caught below
                            {
                                // Pads stays null for an entry with no pads.
                                e.Pads ??= new List<Vector3>();
                                e.Pads.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                            }
                        }
                        entries.Add(e);
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // A torn file yields an empty list, never a partial one.
                entries.Clear();
            }
            return entries;
        }

        /// <summary>Adds the entry, or updates the one already there (same claim id). Whether anything changed is the answer, so a
        /// caller can skip a save that would write the same bytes.</summary>
        public static bool Upsert(List<OutpostEntry> entries, OutpostEntry entry, bool keepRespawn)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].ClaimId != entry.ClaimId)
                    continue;
                // An existing outpost keeps its own pads, whatever pads `entry` carries; a new one
                // keeps the pads given.
                entry.Pads = entries[i].Pads; // the pads already known are kept
                if (keepRespawn)
                {
                    entry.HasRespawn = entries[i].HasRespawn;
                    entry.Respawn = entries[i].Respawn;
                    entry.RespawnYaw = entries[i].RespawnYaw;
                }
                // Equals ignores Owner, so a change to the owner alone counts as no change.
                if (entries[i].Equals(entry))
                    return false;
                entries[i] = entry;
                return true;
            }
            entries.Add(entry);
            return true;
        }

        /// <summary>Remembers a landing pad for the outpost, adding the outpost when it isn't listed yet. True when the directory
        /// changed, so a caller can skip a write.</summary>
        public static bool AddPad(List<OutpostEntry> entries, OutpostEntry entry, Vector3 pad)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].ClaimId != entry.ClaimId)
                    continue;
                // The list indexer returns a copy of the struct, so the edited copy has to be
                // stored back.
                OutpostEntry e = entries[i];
                if (e.Pads != null)
                    foreach (Vector3 known in e.Pads)
                        if ((known - pad).sqrMagnitude <= SamePadDistance * SamePadDistance)
                            return false;
                // A fresh list rather than an in-place add: Upsert and earlier copies of the entry
                // may share the old one.
                e.Pads = e.Pads == null ? new List<Vector3> { pad } : new List<Vector3>(e.Pads) { pad };
                entries[i] = e;
                return true;
            }
            // A newly listed outpost starts with just this pad, whatever pads the entry carried.
            entry.Pads = new List<Vector3> { pad };
            entries.Add(entry);
            return true;
        }

        /// <summary>Forgets a landing pad. True when something was removed.</summary>
        public static bool RemovePad(List<OutpostEntry> entries, ulong claimId, Vector3 pad)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].ClaimId != claimId || entries[i].Pads == null)
                    continue;
                OutpostEntry e = entries[i];
                var kept = new List<Vector3>(e.Pads);
                // Every pad within 5 cm is removed, so two close pads both go.
                if (kept.RemoveAll(p => (p - pad).sqrMagnitude <= SamePadDistance * SamePadDistance) == 0)
                    return false;
                e.Pads = kept;
                entries[i] = e;
                return true;
            }
            return false;
        }

        /// <summary>Forgets the outpost. True when there was one to forget.</summary>
        public static bool Remove(List<OutpostEntry> entries, ulong claimId)
        {
            // Every entry with this claim id is removed.
            return entries.RemoveAll(e => e.ClaimId == claimId) > 0;
        }

        /// <summary>
        /// Where a respawn pick should land: an entry with a respawn point in this scope, nearest to `at`; failing that, any
        /// entry with a respawn point anywhere. False when none has one.
        /// </summary>
        public static bool PickRespawn(IReadOnlyList<OutpostEntry> entries, string scope, Vector3 at, out OutpostEntry pick)
        {
            pick = default;
            if (entries == null)
                return false;
            bool found = false;
            float bestD = float.MaxValue;
            foreach (OutpostEntry e in entries)
            {
                // Scope is compared exactly, case included; distances are squared, and ties keep
                // the earlier entry.
                if (!e.HasRespawn || e.Scope != scope)
                    continue;
                float d = (e.Respawn - at).sqrMagnitude;
                if (d >= bestD)
                    continue;
                pick = e;
                bestD = d;
                found = true;
            }
            if (found)
                return true;
            // The fallback takes the first entry in list order with a respawn point, not the
            // nearest.
            foreach (OutpostEntry e in entries)
            {
                if (!e.HasRespawn)
                    continue;
                pick = e;
                return true;
            }
            return false;
        }

        private static NebulaWorker Worker => NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;

        /// <summary>The directory under `identity`, or an empty one when there is nothing to read or the store couldn't answer.</summary>
        public static void Load(string identity, Action<List<OutpostEntry>, bool> done)
        {
            NebulaPersistence store = Worker != null ? Worker.Persistence : null;
            // These cases answer failed = true, so Edit never saves over a directory it could not
            // read.
            if (store == null || !store.IsConnected || string.IsNullOrEmpty(identity))
            {
                done(new List<OutpostEntry>(), true);
                return;
            }

            store.Load(Key(identity), record =>
            {
                bool failed = PersistenceAnswer.Failed;
                // A record that isn't a crew document reads as an empty directory.
                var entries = CrewDocs.IsDoc(record) ? Decode(record.State) : new List<OutpostEntry>();
                for (int i = 0; i < entries.Count; i++)
                {
                    OutpostEntry e = entries[i];
                    // Owner is not in the file, so it is filled in from the identity asked for.
                    e.Owner = identity;
                    entries[i] = e;
                }
                done(entries, failed);
            });
        }

        /// <summary>
        /// Edits the directory: reads it, then asks `change` to edit it and saves only when it says something changed.
        /// </summary>
        public static void Edit(string identity, Func<List<OutpostEntry>, bool> change)
        {
            Load(identity, (entries, failed) =>
            {
                // A failed read warns and stops rather than overwriting what is stored.
                if (failed)
                {
                    NebulaLog.Warn($"[outposts] could not read {Key(identity)}; not changed");
                    return;
                }
                // `change` edits the list in place and returns true only when there is something
                // to save.
                if (!change(entries))
                    return;
                NebulaPersistence store = Worker != null ? Worker.Persistence : null;
                IPersistenceStore backend = store != null ? store.Store : null;
                // With no backend the edit is dropped.
                if (backend == null)
                    return;
                backend.Save(CrewDocs.Record(Key(identity), Encode(entries)));
                NebulaLog.Info($"[outposts] {Key(identity)}: {entries.Count} outpost(s)");
            });
        }
    }
}

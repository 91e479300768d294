using System.Collections.Generic;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// What outpost pieces do beyond standing there: the ids of their function objects (pad, cargo
    /// grid, fabricator), who may use them (the claim's owner and crew), power, and the outpost
    /// directory's respawn point and pads, kept as pieces go up and come down.
    /// </summary>
    public static class StructureFunctions
    {
        /// <summary>How far round a point sections are gathered, as a section gathers them for its lamps.</summary>
        private const float NearRadius = 320f;

        /// <summary>Two respawn spots this close together are one.</summary>
        private const float SameSpotDistance = 0.5f;

        private static readonly List<KnownClaim> Claims = new List<KnownClaim>();
        private static readonly List<PlacedPiece> Placed = new List<PlacedPiece>();

        /// <summary>The id of a piece's function object: its section's key and its place stamp, so it
        /// stays the same while the piece stands, switched or not.</summary>
        public static string PieceKey(string sectionKey, in StructurePiece piece)
        {
            return sectionKey + "/" + (piece.Packed & 0xFFFFFFFFFFFFUL).ToString("x12");
        }

        /// <summary>The claim (settlement or beacon) holding a point, the nearest centre winning.</summary>
        public static bool ClaimAt(string scope, float x, float z, out KnownClaim claim)
        {
            ClaimTracker.Collect(Claims);
            int index = ClaimRules.IndexAt(Claims, scope ?? "", x, z);
            claim = index >= 0 ? Claims[index] : default;
            return index >= 0;
        }

        /// <summary>Why <paramref name="pawn"/> may not use an outpost piece at a point: "" when they may.
        /// Only a stranger to the claim holding it is refused; the claim's owner and crew, and anyone
        /// where no outpost claims the point, may use it.</summary>
        public static string OwnerRefusal(PlayerController pawn, string scope, Vector3 absolute)
        {
            if (pawn == null)
                return BuildText.NotYourOutpostText;
            if (!ClaimAt(scope, absolute.x, absolute.z, out KnownClaim claim))
                return "";
            var crew = new HashSet<string>();
            foreach (CrewRoster.SummaryMember member in pawn.CrewMembers)
                if (!string.IsNullOrEmpty(member.Identity))
                    crew.Add(member.Identity);
            return ClaimRules.RelationOf(claim, pawn.CrewIdentity, crew) == ClaimRelation.Stranger
                ? BuildText.NotYourOutpostText
                : "";
        }

        /// <summary>Whether a generator stands within <see cref="StructurePower.Radius"/> of a point.</summary>
        public static bool IsPowered(string scope, Vector3 absolute)
        {
            StructureSection.Collect(scope, Placed, absolute, NearRadius);
            return StructurePower.GeneratorNear(Placed, absolute);
        }

        /// <summary>Why a piece may not be taken down for what its function holds (a ship on its pad,
        /// crates on its grid); Done when nothing does.</summary>
        public static StructureResult TakeDownRefusal(string scope, Vector3Int chunk, in StructurePiece piece, BuildPieceDefinition def)
        {
            string key = PieceKey(StructurePieces.SectionKey(scope, chunk), piece);
            if (def != null && def.Has(BuildPieceFunction.LandingPad))
            {
                ShipPad pad = ShipPad.Find(key);
                if (pad != null && !pad.IsClear)
                    return StructureResult.ShipOnPad;
            }
            if (def != null && def.Has(BuildPieceFunction.CargoGrid))
            {
                CargoGrid grid = CargoGrid.Find(key);
                if (grid != null && grid.Contents().Count > 0)
                    return StructureResult.CratesOnGrid;
            }
            return StructureResult.Done;
        }

        /// <summary>Whether a respawn piece still stands for a respawn spot: null when no section near it
        /// is loaded here, so nobody can tell.</summary>
        public static bool? RespawnPointAt(string scope, Vector3 absolute)
        {
            bool loaded = false;
            foreach (StructureSection section in StructureSection.All)
            {
                if (section == null || !section.IsSpawned || section.Scope != scope)
                    continue;
                Vector3 at = StructurePieces.ToAbsolute(section.Chunk, section.Anchor.Value);
                loaded |= new Vector2(at.x - absolute.x, at.z - absolute.z).sqrMagnitude <= NearRadius * NearRadius;
            }
            if (!loaded)
                return null;
            StructureSection.Collect(scope, Placed, absolute, NearRadius);
            foreach (PlacedPiece p in Placed)
                if (p.Def != null && p.Def.Has(BuildPieceFunction.RespawnPoint)
                    && (RespawnSpot(p.Chunk, p.Piece, p.Def) - absolute).sqrMagnitude <= SameSpotDistance * SameSpotDistance)
                    return true;
            return false;
        }

        /// <summary>A piece went up: a respawn point or a landing pad is listed in the outpost directory of
        /// the claim it stands in.</summary>
        public static void OnPlaced(PlayerController pawn, string scope, Vector3Int chunk, StructurePiece piece, BuildPieceDefinition def)
        {
            if (!OutpostAt(scope, chunk, piece, def, out KnownClaim claim))
                return;
            if (def.Has(BuildPieceFunction.RespawnPoint))
            {
                Vector3 spot = RespawnSpot(chunk, piece, def);
                OutpostDirectory.Edit(claim.Owner, entries =>
                {
                    int i = entries.FindIndex(e => e.ClaimId == claim.Id);
                    OutpostEntry entry = i >= 0 ? entries[i] : EntryOf(claim);
                    entry.HasRespawn = true;
                    entry.Respawn = spot;
                    entry.RespawnYaw = piece.Rotation * 90f;
                    return OutpostDirectory.Upsert(entries, entry, false);
                });
            }
            if (def.Has(BuildPieceFunction.LandingPad))
            {
                Vector3 pad = PadSpot(chunk, piece, def);
                OutpostDirectory.Edit(claim.Owner, entries => OutpostDirectory.AddPad(entries, EntryOf(claim), pad));
            }
        }

        /// <summary>A piece came down: its respawn point or landing pad leaves the outpost directory.</summary>
        public static void OnRemoved(PlayerController pawn, string scope, Vector3Int chunk, StructurePiece piece, BuildPieceDefinition def)
        {
            if (!OutpostAt(scope, chunk, piece, def, out KnownClaim claim))
                return;
            if (def.Has(BuildPieceFunction.RespawnPoint))
            {
                Vector3 spot = RespawnSpot(chunk, piece, def);
                OutpostDirectory.Edit(claim.Owner, entries =>
                {
                    int i = entries.FindIndex(e => e.ClaimId == claim.Id);
                    if (i < 0 || !entries[i].HasRespawn || (entries[i].Respawn - spot).sqrMagnitude > SameSpotDistance * SameSpotDistance)
                        return false;
                    OutpostEntry entry = entries[i];
                    entry.HasRespawn = false;
                    entries[i] = entry;
                    return true;
                });
            }
            if (def.Has(BuildPieceFunction.LandingPad))
            {
                Vector3 pad = PadSpot(chunk, piece, def);
                OutpostDirectory.Edit(claim.Owner, entries => OutpostDirectory.RemovePad(entries, claim.Id, pad));
            }
        }

        /// <summary>The owned outpost claim a piece stands in, when the piece is one the directory lists.</summary>
        private static bool OutpostAt(string scope, Vector3Int chunk, in StructurePiece piece, BuildPieceDefinition def, out KnownClaim claim)
        {
            claim = default;
            if (def == null || !def.Has(BuildPieceFunction.RespawnPoint | BuildPieceFunction.LandingPad))
                return false;
            Vector3 at = StructurePieces.ToAbsolute(chunk, StructurePieces.Cells(piece, def).center);
            return ClaimAt(scope, at.x, at.z, out claim) && claim.Kind == ClaimKind.Outpost && claim.Owner.Length > 0;
        }

        private static OutpostEntry EntryOf(in KnownClaim claim)
        {
            return new OutpostEntry { ClaimId = claim.Id, Scope = claim.Scope, Name = claim.Name, Center = new Vector3(claim.X, 0f, claim.Z) };
        }

        /// <summary>Where a respawn piece puts a player: a metre in front of it, on its floor, in the middle
        /// of its width (as a fabricator's use spot).</summary>
        private static Vector3 RespawnSpot(Vector3Int chunk, in StructurePiece piece, BuildPieceDefinition def)
        {
            return StructurePieces.ToAbsolute(chunk, StructurePieces.PieceToChunk(piece).MultiplyPoint3x4(new Vector3(def.Cells.x * 0.5f, 0f, def.Cells.z + 1f)));
        }

        /// <summary>A landing pad piece's resting spot, absolute.</summary>
        private static Vector3 PadSpot(Vector3Int chunk, in StructurePiece piece, BuildPieceDefinition def)
        {
            return StructurePieces.ToAbsolute(chunk, StructurePieces.PieceToChunk(piece).MultiplyPoint3x4(def.PadOrigin));
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A piece already standing, with its cells worked out once.
    /// </summary>
    public readonly struct PlacedPiece
    {
        public readonly StructurePiece Piece;
        public readonly BuildPieceDefinition Def;
        public readonly Vector3Int Chunk;
        public readonly Bounds Cells;       // world space, for overlap tests
        public readonly StructureSection Section; // which section it lives on (null in pure-data tests)
        public readonly int Index;                // its index there, -1 when unknown

        /// <summary>Its origin build cell in absolute cells.</summary>
        public Vector3Int Origin => Vector3Int.RoundToInt(StructurePieces.ToAbsolute(Chunk, new Vector3(Piece.X, Piece.Y, Piece.Z)));

        public PlacedPiece(StructurePiece piece, BuildPieceDefinition def, Vector3Int chunk, StructureSection section = null, int index = -1)
        {
            Piece = piece;
            Def = def;
            Chunk = chunk;
            Section = section;
            Index = index;
            // The cells are worked out once, in the chunk's frame; only the centre is moved to
            // world space, the size is unchanged.
            Bounds local = StructurePieces.Cells(piece, def);
            Cells = new Bounds(StructurePieces.ToAbsolute(chunk, local.center), local.size);
        }
    }

    /// <summary>
    /// Deciding where a piece goes, and whether the player may put it there. Pure functions, so the prediction can run them on
    /// every tick of a rollback: nothing here touches Unity's physics world.
    ///
    /// Coordinates: a build cell is one metre, identified by its southwest-bottom-most corner, so a 1x1x1 piece at (x,y,z) spans
    /// [x,x+1] x [y,y+1] x [z,z+1]. A piece's *origin* is where that box starts.
    /// </summary>
    public static partial class BuildRules
    {
        /// <summary>How close a socket of the thing you're pointing at has to be to the point you're aiming at, before snapping kicks in.</summary>
        public const float SnapDistance = 2.5f;

        /// <summary>How close two overlapping faces may touch before they count as overlapping (1 cm). A floor and a wall sitting
        /// on it "touch" in this sense even on a true grid, so the test needs a little give.</summary>
        private const float Epsilon = 0.01f;

        /// <summary>The sockets a piece has when no asset gave any: one on every outward side plus the bottom, and for a surface
        /// the top. Surfaces longer than a cell also get top sockets near their edges.</summary>
        public static List<BuildSocket> DefaultSockets(Vector3Int cells, bool surface)
        {
            // Each size counts as at least one cell, so a zero or negative extent still yields a
            // one-metre socket layout.
            float sx = Mathf.Max(1, cells.x), sy = Mathf.Max(1, cells.y), sz = Mathf.Max(1, cells.z);
            var sockets = new List<BuildSocket>
            {
                new BuildSocket(new Vector3(sx * 0.5f, 0f, 0f), new Vector3Int(0, 0, -1)),
                new BuildSocket(new Vector3(sx * 0.5f, 0f, sz), new Vector3Int(0, 0, 1)),
                new BuildSocket(new Vector3(0f, 0f, sz * 0.5f), new Vector3Int(-1, 0, 0)),
                new BuildSocket(new Vector3(sx, 0f, sz * 0.5f), new Vector3Int(1, 0, 0)),
                new BuildSocket(new Vector3(sx * 0.5f, 0f, sz * 0.5f), new Vector3Int(0, -1, 0)),
            };
            if (surface)
            {
                sockets.Add(new BuildSocket(new Vector3(sx * 0.5f, sy, sz * 0.5f), new Vector3Int(0, 1, 0)));
                // Extra top sockets sit half a metre in from each end: a 3-deep surface gets top
                // sockets at z 0.5, 1.5 and 2.5.
                if (sz > 1)
                {
                    sockets.Add(new BuildSocket(new Vector3(sx * 0.5f, sy, 0.5f), new Vector3Int(0, 1, 0)));
                    sockets.Add(new BuildSocket(new Vector3(sx * 0.5f, sy, sz - 0.5f), new Vector3Int(0, 1, 0)));
                }
                if (sx > 1)
                {
                    sockets.Add(new BuildSocket(new Vector3(0.5f, sy, sz * 0.5f), new Vector3Int(0, 1, 0)));
                    sockets.Add(new BuildSocket(new Vector3(sx - 0.5f, sy, sz * 0.5f), new Vector3Int(0, 1, 0)));
                }
            }
            return sockets;
        }

        /// <summary>`normal` once a piece has been rotated `rotation` quarters (seen from above). Vertical normals don't turn.</summary>
        public static Vector3Int Turn(Vector3Int normal, byte rotation)
        {
            // Only the low two bits count, so rotation 5 turns like 1; rounding clears float
            // residue such as 0.9999 or -4e-8 back to exact unit components.
            Vector3 n = Quaternion.Euler(0f, (rotation & 3) * 90f, 0f) * normal;
            return new Vector3Int(Mathf.RoundToInt(n.x), Mathf.RoundToInt(n.y), Mathf.RoundToInt(n.z));
        }

        /// <summary>Where socket `s` of a piece sitting at `origin`, rotated `rotation`, lands in world space.</summary>
        public static Vector3 SocketAt(Vector3Int origin, byte rotation, BuildSocket s)
        {
            // Turns about the centre of the origin cell: the socket is moved back half a cell,
            // rotated, then moved onto origin + 0.5. A 1x1 piece therefore keeps its cell under
            // every rotation; with rotation 1, a socket at (0.5, 0, 0) facing -z lands at (0, 0,
            // 0.5) facing -x.
            Vector3 local = new Vector3(origin.x + 0.5f, origin.y, origin.z + 0.5f);
            Matrix4x4 m = Matrix4x4.TRS(local, Quaternion.Euler(0f, (rotation & 3) * 90f, 0f), Vector3.one)
                        * Matrix4x4.Translate(new Vector3(-0.5f, 0f, -0.5f));
            return m.MultiplyPoint3x4(s.Position);
        }

        public static Bounds CellsAt(Vector3Int origin, byte rotation, BuildPieceDefinition def)
        {
            Bounds local = StructurePieces.Cells(new StructurePiece(def != null ? def.Type : (byte)1, 0, 0, 0, rotation, 0), def);
            local.center += new Vector3(origin.x, origin.y, origin.z);
            return local;
        }

        /// <summary>
        /// Where a new piece would sit if it were to snap to `target`'s socket nearest to `aim`. The new piece is lined up with
        /// one of its own sockets on that point, with that socket's normal turned *into* the target's, so things meet face to
        /// face rather than roughly near.
        /// </summary>
        public static bool TrySnap(in PlacedPiece target, Vector3 aim, BuildPieceDefinition def, byte rotation, IReadOnlyList<PlacedPiece> placed, out Vector3Int origin)
        {
            origin = default;
            if (def == null || target.Def == null)
                return false;

            // Only sockets within SnapDistance count; each accepted match narrows the limit to its
            // own distance, and an equally distant later match replaces it.
            float best = SnapDistance;
            bool found = false;
            Vector3Int targetOrigin = target.Origin;
            foreach (BuildSocket ts in target.Def.Sockets)
            {
                Vector3 spot = SocketAt(targetOrigin, target.Piece.Rotation, ts);
                float dist = Vector3.Distance(spot, aim);
                if (dist > best)
                    continue;
                Vector3Int outward = Turn(ts.Normal, target.Piece.Rotation);
                // The new piece's socket, turned with the piece, has to point back into the target's.
                foreach (BuildSocket ns in def.Sockets)
                {
                    // Only a socket that, once turned, faces exactly opposite the target's socket
                    // can meet it.
                    if (Turn(ns.Normal, rotation) != -outward)
                        continue;
                    Vector3 ownLocal = SocketAt(Vector3Int.zero, rotation, ns);
                    // The origin that puts this socket on the target's: a target socket at (3, 1,
                    // 2.5) and an own socket at (0.5, 0, 0.5) give origin (2.5, 1, 2), which is
                    // then rounded.
                    Vector3 shift = spot - ownLocal;
                    Vector3Int newOrigin = new Vector3Int(Mathf.RoundToInt(shift.x), Mathf.RoundToInt(shift.y), Mathf.RoundToInt(shift.z));
                    // A round trip through floats can't all be exact on a true grid, and one ulp over a `== 1` looks exactly like
                    // an arbitrary position, so the result is checked against the only positions that are real.
                    if (Mathf.Abs(shift.x - newOrigin.x) > Epsilon || Mathf.Abs(shift.y - newOrigin.y) > Epsilon
                        || Mathf.Abs(shift.z - newOrigin.z) > Epsilon)
                        continue;
                    // An overlapping fit is skipped rather than failing the snap, so another
                    // socket pair can still win.
                    if (FirstOverlap(placed, CellsAt(newOrigin, rotation, def)) >= 0)
                        continue;
                    best = dist;
                    origin = newOrigin;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Where to put the origin of a piece aimed at `aimCell` when nothing is snapped: its bottom cell lands on the aimed cell.
        /// </summary>
        public static Vector3Int GridOrigin(Vector3Int aimCell, BuildPieceDefinition def, byte rotation)
        {
            Bounds local = CellsAt(Vector3Int.zero, rotation, def);
            // The centre's x and z are floored to pick the cell above the aim: cells spanning x 0
            // to 3 have centre 1.5, so the middle column lands on the aimed cell.
            Vector3Int bottomCell = new Vector3Int(Mathf.FloorToInt(local.center.x), Mathf.RoundToInt(local.min.y), Mathf.FloorToInt(local.center.z));
            return aimCell - bottomCell;
        }

        /// <summary>True when two boxes share more than a face. A wall sitting exactly on a floor does not overlap it.</summary>
        public static bool Overlaps(Bounds a, Bounds b)
        {
            // Strict comparisons less Epsilon: boxes that only share a face, or intrude by 1 cm or
            // less, do not overlap.
            return a.min.x < b.max.x - Epsilon && b.min.x < a.max.x - Epsilon
                && a.min.y < b.max.y - Epsilon && b.min.y < a.max.y - Epsilon
                && a.min.z < b.max.z - Epsilon && b.min.z < a.max.z - Epsilon;
        }

        /// <summary>
        /// Index of the first standing piece that overlaps `cells`, or -1 when none does or
        /// `placed` is null.
        /// </summary>
        public static int FirstOverlap(IReadOnlyList<PlacedPiece> placed, Bounds cells)
        {
            if (placed == null)
                return -1;
            for (int i = 0; i < placed.Count; i++)
                if (Overlaps(placed[i].Cells, cells))
                    return i;
            return -1;
        }

        /// <summary>
        /// The footprints overlap by more than Epsilon in x and z; height is ignored.
        /// </summary>
        private static bool Beside(Bounds a, Bounds b)
        {
            return a.min.x < b.max.x - Epsilon && b.min.x < a.max.x - Epsilon
                && a.min.z < b.max.z - Epsilon && b.min.z < a.max.z - Epsilon;
        }

        /// <summary>
        /// Whether a piece whose cells are `cells` has something to stand on, in the context of `placed`.
        ///
        /// Resting on another piece is always fine. Standing on the ground is fine if the ground under its centre is within
        /// `def.GroundGap` below its bottom, and the ground at its corners and centre is no higher than `def.GroundBury` above it:
        /// a piece may be set a little into a slope rather than on exactly its surface.
        /// </summary>
        public static BuildCheck CheckSupport(BuildPieceDefinition def, Bounds cells, IReadOnlyList<PlacedPiece> placed, Func<float, float, float> groundHeight)
        {
            // Occupancy is tested first, so a piece that overlaps another reports Occupied even
            // where it would be supported.
            if (FirstOverlap(placed, cells) >= 0)
                return BuildCheck.Occupied;
            // Resting on a piece skips every ground probe.
            if (OnFloor(placed, cells))
                return BuildCheck.Ok;
            if (groundHeight == null || def == null)
                return BuildCheck.NoSupport;

            // The corners are probed a little way in rather than on the very edge.
            float low = cells.min.y;
            Vector3 o = cells.min, m = cells.max;
            float inset = 0.1f;
            // Probe order: (min x, min z), (max x, min z), (min x, max z), (max x, max z).
            float[] cx = { o.x + inset, m.x - inset, o.x + inset, m.x - inset };
            float[] cz = { o.z + inset, o.z + inset, m.z - inset, m.z - inset };
            for (int i = 0; i < cx.Length; i++)
                if (groundHeight(cx[i], cz[i]) > low + def.GroundBury)
                    return BuildCheck.Buried;
            if (groundHeight(cells.center.x, cells.center.z) > low + def.GroundBury)
                return BuildCheck.Buried;
            // Only the centre has to have ground close under it: that is what carries the piece.
            if (groundHeight(cells.center.x, cells.center.z) < low - def.GroundGap)
                return BuildCheck.NoSupport;
            return BuildCheck.Ok;
        }
    }
}

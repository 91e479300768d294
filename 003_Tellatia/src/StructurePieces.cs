using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The sums of a section's pieces: where a piece stands in its chunk, the boxes it takes, and its
    /// pieces as the bytes the section stores.
    ///
    /// Chunk-local means metres from the chunk's corner (x and z) and the absolute height (y): a planet
    /// grid is planar, so a chunk's corner is at chunk x <see cref="SystemLayout.CellSize"/> in x and z.
    /// A piece turns in quarters about the centre of its origin cell, as the build ghost and the sockets
    /// do (<see cref="BuildRules.SocketAt"/>).
    /// </summary>
    public static class StructurePieces
    {
        /// <summary>Bytes one piece takes in a section's piece list.</summary>
        private const int PieceBytes = 8;

        /// <summary>The persistence key of a section: "section:&lt;scope&gt;:&lt;x&gt;:&lt;z&gt;"
        /// (read back by PlayerController.TryParseSectionKey).</summary>
        public static string SectionKey(string scope, Vector3Int chunk)
        {
            return "section:" + (scope ?? "") + ":" + chunk.x + ":" + chunk.z;
        }

        /// <summary>The pieces as bytes, eight a piece (<see cref="StructurePiece.Packed"/>, low byte first).</summary>
        public static byte[] Encode(IEnumerable<StructurePiece> pieces)
        {
            var bytes = new List<byte>();
            foreach (StructurePiece piece in pieces)
            {
                ulong packed = piece.Packed;
                for (int i = 0; i < PieceBytes; i++)
                    bytes.Add((byte)(packed >> (8 * i)));
            }
            return bytes.ToArray();
        }

        /// <summary>Refills <paramref name="into"/> from <see cref="Encode"/>'s bytes; null reads as no
        /// pieces, and a torn last piece is dropped.</summary>
        public static void Decode(byte[] bytes, List<StructurePiece> into)
        {
            into.Clear();
            if (bytes == null)
                return;
            for (int at = 0; at + PieceBytes <= bytes.Length; at += PieceBytes)
            {
                ulong packed = 0;
                for (int i = 0; i < PieceBytes; i++)
                    packed |= (ulong)bytes[at + i] << (8 * i);
                into.Add(StructurePiece.Unpack(packed));
            }
        }

        /// <summary>Chunk-local -> absolute position.</summary>
        public static Vector3 ToAbsolute(Vector3Int chunk, Vector3 local)
        {
            return new Vector3(chunk.x * SystemLayout.CellSize + local.x, local.y, chunk.z * SystemLayout.CellSize + local.z);
        }

        /// <summary>The chunk and the piece whose origin cell holds <paramref name="absolute"/> (the build
        /// ghost sends its origin cell's floor centre). False when the height is out of a piece's range.</summary>
        public static bool FromAbsolute(Vector3 absolute, byte type, byte rotation, out Vector3Int chunk, out StructurePiece piece)
        {
            chunk = SystemLayout.CoordOfAbsolute(absolute);
            piece = default;
            int x = Mathf.FloorToInt(absolute.x) - chunk.x * (int)SystemLayout.CellSize;
            int z = Mathf.FloorToInt(absolute.z) - chunk.z * (int)SystemLayout.CellSize;
            int y = Mathf.RoundToInt(absolute.y);
            if (x < 0 || x > 255 || z < 0 || z > 255 || y < short.MinValue || y > short.MaxValue)
                return false;
            piece = new StructurePiece(type, (byte)x, (short)y, (byte)z, rotation, 0);
            return true;
        }

        /// <summary>The piece's pose in its chunk: to its origin cell's centre, turned, and back half a
        /// cell, so its footprint's min corner lands on the origin cell.</summary>
        public static Matrix4x4 PieceToChunk(in StructurePiece piece)
        {
            return Matrix4x4.TRS(new Vector3(piece.X + 0.5f, piece.Y, piece.Z + 0.5f), Quaternion.Euler(0f, piece.Rotation * 90f, 0f), Vector3.one)
                   * Matrix4x4.Translate(new Vector3(-0.5f, 0f, -0.5f));
        }

        /// <summary>The cells a piece takes, chunk-local (one cell when there is no definition).</summary>
        public static Bounds Cells(in StructurePiece piece, BuildPieceDefinition def)
        {
            Vector3Int cells = def != null ? def.Cells : Vector3Int.one;
            Vector3 size = new Vector3(cells.x, cells.y, cells.z);
            return ToChunk(piece, new Bounds(size * 0.5f, size));
        }

        /// <summary>The piece's collider box, chunk-local (its cells when there is no definition).</summary>
        public static Bounds Collider(in StructurePiece piece, BuildPieceDefinition def)
        {
            return def != null ? ToChunk(piece, def.ColliderBox) : Cells(piece, def);
        }

        /// <summary>A box in the piece's footprint space, chunk-local. Quarter turns keep a box square to
        /// the axes, so its two corners are turned exactly rather than through a matrix.</summary>
        public static Bounds ToChunk(in StructurePiece piece, Bounds footprint)
        {
            Vector3 a = FootprintToChunk(piece, footprint.min);
            Vector3 b = FootprintToChunk(piece, footprint.max);
            Bounds box = new Bounds();
            box.SetMinMax(Vector3.Min(a, b), Vector3.Max(a, b));
            return box;
        }

        private static Vector3 FootprintToChunk(in StructurePiece piece, Vector3 p)
        {
            // About the origin cell's centre: a quarter turn takes (x, z) to (z, -x), as
            // Quaternion.Euler(0, 90, 0) does.
            float x = p.x - 0.5f, z = p.z - 0.5f;
            switch (piece.Rotation & 3)
            {
                case 1: (x, z) = (z, -x); break;
                case 2: (x, z) = (-x, -z); break;
                case 3: (x, z) = (-z, x); break;
            }
            return new Vector3(piece.X + 0.5f + x, piece.Y + p.y, piece.Z + 0.5f + z);
        }

        /// <summary>Index of the first piece whose cells overlap <paramref name="piece"/>'s, or -1.</summary>
        public static int FirstOverlap(IReadOnlyList<StructurePiece> pieces, in StructurePiece piece, BuildPieceCatalog catalog)
        {
            Bounds cells = Cells(piece, catalog.Find(piece.Type));
            for (int i = 0; i < pieces.Count; i++)
                if (BuildRules.Overlaps(Cells(pieces[i], catalog.Find(pieces[i].Type)), cells))
                    return i;
            return -1;
        }

        /// <summary>Index of the first piece holding a chunk-local point (its cells or its collider, grown
        /// by <paramref name="epsilon"/>), or -1.</summary>
        public static int PieceAt(IReadOnlyList<StructurePiece> pieces, Vector3 local, BuildPieceCatalog catalog, float epsilon = 0f)
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                BuildPieceDefinition def = catalog.Find(pieces[i].Type);
                Bounds box = Cells(pieces[i], def);
                box.Encapsulate(Collider(pieces[i], def));
                box.Expand(epsilon * 2f);
                if (box.Contains(local))
                    return i;
            }
            return -1;
        }

        /// <summary>The box round every piece's cells, chunk-local. False when there are no pieces.</summary>
        public static bool BoundsOf(IReadOnlyList<StructurePiece> pieces, BuildPieceCatalog catalog, out Bounds bounds)
        {
            bounds = default;
            for (int i = 0; i < pieces.Count; i++)
            {
                Bounds cells = Cells(pieces[i], catalog.Find(pieces[i].Type));
                if (i == 0) bounds = cells;
                else bounds.Encapsulate(cells);
            }
            return pieces.Count > 0;
        }

        /// <summary>The section's pivot: the centreline of its first piece (the middle of that piece's
        /// cells, at their floor), chunk-local; zero with no pieces.</summary>
        public static Vector3 AnchorOf(IEnumerable<StructurePiece> pieces, BuildPieceCatalog catalog)
        {
            foreach (StructurePiece first in pieces)
            {
                Bounds cells = Cells(first, catalog.Find(first.Type));
                return new Vector3(cells.center.x, cells.min.y, cells.center.z);
            }
            return Vector3.zero;
        }
    }
}

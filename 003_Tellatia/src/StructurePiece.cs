using System;

namespace Tellatia
{
    /// <summary>
    /// One placed piece of a structure section, as the section stores it: its type, its origin
    /// cell in the chunk (x and z 0-255 from the chunk's corner, y the height in metres), its
    /// quarter turns and its state bits.
    ///
    /// <see cref="Packed"/> is the whole piece in one ulong: the low 48 bits are its place stamp
    /// (type, cell, turns), which never changes while the piece stands and so identifies it; the
    /// top 16 hold the state, which switching changes.
    /// </summary>
    public readonly struct StructurePiece : IEquatable<StructurePiece>
    {
        public readonly byte Type;
        public readonly byte X;
        public readonly short Y;
        public readonly byte Z;

        /// <summary>Quarter turns about the vertical, seen from above (0-3).</summary>
        public readonly byte Rotation;

        /// <summary>The <see cref="BuildPieceState"/> bits.</summary>
        public readonly byte State;

        public StructurePiece(byte type, byte x, short y, byte z, byte rotation, byte state)
        {
            Type = type;
            X = x;
            Y = y;
            Z = z;
            // Only the low two bits turn a piece, so only they are kept.
            Rotation = (byte)(rotation & 3);
            State = state;
        }

        /// <summary>Type in bits 0-7, x 8-15, z 16-23, y 24-39, turns 40-41; the state in 48-55.</summary>
        public ulong Packed =>
            Type | (ulong)X << 8 | (ulong)Z << 16 | (ulong)(ushort)Y << 24 | (ulong)Rotation << 40
            | (ulong)State << 48;

        public static StructurePiece Unpack(ulong packed)
        {
            return new StructurePiece((byte)packed, (byte)(packed >> 8), (short)(ushort)(packed >> 24),
                (byte)(packed >> 16), (byte)(packed >> 40), (byte)(packed >> 48));
        }

        public bool Has(BuildPieceState state) => (State & (byte)state) != 0;

        /// <summary>The same piece with other state bits.</summary>
        public StructurePiece WithState(byte state) => new StructurePiece(Type, X, Y, Z, Rotation, state);

        public bool Equals(StructurePiece other) => Packed == other.Packed;

        public override bool Equals(object obj) => obj is StructurePiece other && Equals(other);

        public override int GetHashCode() => Packed.GetHashCode();

        public override string ToString() => $"type {Type} at ({X}, {Y}, {Z}) turned {Rotation}, state {State}";
    }
}

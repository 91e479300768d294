using System;

namespace Tellatia.Economy
{
    /// <summary>One claim to make, on this scope.</summary>
    /// <param name="Id">Zero and the keeper mints one for its own kind.</param>
    /// <param name="Scope">Empty on the keeper's scope.</param>
    /// <param name="Owner">None where title is not exercised.</param>
    public readonly struct ClaimSpec
    {
        public readonly ulong Id;
        public readonly ClaimKind Kind;
        public readonly PlayerKey Owner;
        public readonly string Name;
        public readonly string Scope;
        /// <summary>
        /// Y is kept but never used. Overlap and containment work on X and Z only, so height plays
        /// no part.
        /// </summary>
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float Radius;

        public ClaimSpec(ulong id, ClaimKind kind, PlayerKey owner, string name, string scope, float x, float y, float z, float radius)
        {
            Id = id;
            Kind = kind;
            Owner = owner;
            Name = name ?? "";
            Scope = scope ?? "";
            X = x;
            Y = y;
            Z = z;
            Radius = radius;
        }

        /// <summary>Whether a circle at the given place would overlap this one.</summary>
        public bool Overlaps(float x, float z, float radius)
        {
            // This is the same sum the keeper answers with, so a client can test a spot before
            // asking.
            return ClaimGeometry.Overlaps(X, Z, Radius, x, z, radius);
        }

        public override string ToString()
        {
            // The id shows as sixteen hex digits and the coordinates to one decimal, with Y left
            // out.
            return string.Format("{0} {1:x16} '{2}' of {3} on {4} at ({5:0.#}, {6:0.#}) r {7:0.#}",
                Kind, Id, Name, Owner, Scope, X, Z, Radius);
        }
    }

    /// <summary>The sums the keeper answers with, kept here so the game and its tests need no backend to do them.</summary>
    public static class ClaimGeometry
    {
        /// <summary>Whether two circles would overlap, counting touching as not overlapping.</summary>
        public static bool Overlaps(float ax, float az, float ar, float bx, float bz, float br)
        {
            // The differences are taken in float and then widened, and squaring in double keeps
            // large coordinates from overflowing float.
            var dx = (double)(ax - bx);
            var dz = (double)(az - bz);
            var reach = (double)ar + br;
            // The test is strict: r 3 at (0,0) and r 2 at (5,0) give 25 < 25, false, so touching
            // circles do not overlap.
            return dx * dx + dz * dz < reach * reach;
        }

        /// <summary>Whether the point lies in the circle, counting its edge as in.</summary>
        public static bool Contains(float cx, float cz, float cr, float x, float z)
        {
            var dx = (double)(cx - x);
            var dz = (double)(cz - z);
            // The edge counts: (3,4) against r 5 at the origin gives 25 <= 25, true.
            return dx * dx + dz * dz <= (double)cr * cr;
        }
    }
}

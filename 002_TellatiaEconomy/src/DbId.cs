/*
 * Two small value keys used across the economy: a 64-bit container handle where zero means none,
 * and a player key wrapping a string where null and empty both mean none. Both compare by value,
 * so either can key a dictionary or set, and both print short forms for logs.
 */
using System;

namespace Tellatia.Economy
{
    /// <summary>Server-minted 64-bit handle for a container.</summary>
    public readonly struct ContainerId : IEquatable<ContainerId>
    {
        /// <summary>The way you say "none".</summary>
        public static readonly ContainerId None = new ContainerId(0);

        public readonly ulong Value;
        public ContainerId(ulong value) { Value = value; }

        public bool IsNone { get { return Value == 0; } }

        public bool Equals(ContainerId other) { return Value == other.Value; }
        public override bool Equals(object obj) { return obj is ContainerId && Equals((ContainerId)obj); }
        public override int GetHashCode() { return Value.GetHashCode(); }
        public static bool operator ==(ContainerId a, ContainerId b) { return a.Value == b.Value; }
        public static bool operator !=(ContainerId a, ContainerId b) { return a.Value != b.Value; }
        public override string ToString() { return string.Format("#{0:x16}", Value); }
    }
    
    /// <summary>Who owns a <see cref="ContainerKind.PlayerInventory"/>.</summary>
    public readonly struct PlayerKey : IEquatable<PlayerKey>
    {
        public readonly string Value;
        /// <summary>
        /// Null is stored as empty, and Equals and GetHashCode also treat a null Value as empty, so
        /// default(PlayerKey) and new PlayerKey(null) are both none and equal to each other.
        /// </summary>
        public PlayerKey(string value) { Value = value ?? ""; }
        
        public bool IsNone { get { return string.IsNullOrEmpty(Value); } }

        public bool Equals(PlayerKey other) { return (Value ?? "") == (other.Value ?? ""); }
        public override bool Equals(object obj) { return obj is PlayerKey && Equals((PlayerKey)obj); }
        public override int GetHashCode() { return (Value ?? "").GetHashCode(); }
        /// <summary>
        /// Only the first 12 characters are printed, so a 20-character key shows its first 12.
        /// </summary>
        public override string ToString() { return IsNone ? "(none)" : (Value.Length > 12 ? Value.Substring(0, 12) : Value); }
    }
}

/*
 * Types a backend answers with: a container's spec, a mutation's result and a container's contents
 * as read. EconomyResult pairs an error code with a message, and neither Fail nor Parse ever
 * yields None, so a failure cannot read as Ok. Parse reads the wire form "Code: message".
 */
using System;
using System.Collections.Generic;

namespace Tellatia.Economy
{
    /// <summary>What a container may hold, and whose it is.</summary>
    /// <param name="Owner">Only for personal bags.</param>
    public readonly struct ContainerSpec
    {
        public readonly ContainerKind Kind;
        public readonly PlayerKey Owner;
        public readonly ulong VolumeCapacity;
        public readonly ulong DataCapacity;

        public ContainerSpec(ContainerKind kind, PlayerKey owner, ulong volumeCapacity, ulong dataCapacity)
        {
            Kind = kind;
            Owner = owner;
            VolumeCapacity = volumeCapacity;
            DataCapacity = dataCapacity;
        }
    }

    /// <summary>The answer from a mutation.</summary>
    public readonly struct EconomyResult
    {
        public readonly EconomyError Error;
        public readonly string Message;
        private EconomyResult(EconomyError error, string message) { Error = error; Message = message ?? ""; }

        public bool Ok { get { return Error == EconomyError.None; } }

        public static readonly EconomyResult Success = new EconomyResult(EconomyError.None, "");

        /// <summary>Degrades <see cref="EconomyError.None"/> to <see cref="EconomyError.Internal"/>.</summary>
        public static EconomyResult Fail(EconomyError error, string message)
        {
            // For example, Fail(EconomyError.None, "x") gives "Internal: x".
            if (error == EconomyError.None) error = EconomyError.Internal;
            return new EconomyResult(error, message);
        }

        public override string ToString() { return Ok ? "ok" : Error + ": " + Message; }

        /// <summary>The on-wire text form.</summary>
        public static EconomyResult Parse(string text)
        {
            text = text ?? "";
            int sep = text.IndexOf(':');
            EconomyError error;
            // sep > 0 needs a non-empty code before the first colon, so "Internal: boom" gives
            // Internal with "boom". A leading colon, an unknown code or a None code falls back to
            // Internal, with the whole text as the message.
            if (sep > 0 && Enum.TryParse(text.Substring(0, sep).Trim(), out error) && error != EconomyError.None)
                return new EconomyResult(error, text.Substring(sep + 1).Trim());
            return new EconomyResult(EconomyError.Internal, text);
        }
    }

    /// <summary>One container as it stood at the snapshot.</summary>
    public sealed class ContainerSnapshot
    {
        public ContainerId Id;
        public ContainerKind Kind;
        public PlayerKey Owner;
        public ulong VolumeCapacity;
        public ulong DataCapacity;
        public ulong UsedVolume;
        public ulong UsedData;
        public IReadOnlyList<ItemAmount> Items = Array.Empty<ItemAmount>();

        /// <summary>How many of one stack there are.</summary>
        public uint Count(string itemId, string metadata = "")
        {
            foreach (var a in Items)
                if (a.ItemId == itemId && a.Metadata == (metadata ?? "")) return a.Quantity;
            return 0;
        }

        public override string ToString()
        {
            // The doubled braces print literal braces around the joined stacks.
            return string.Format("{0} {1} [{2}/{3}] {{{4}}}", Kind, Id, UsedVolume, VolumeCapacity,
                string.Join(", ", Items));
        }
    }
}

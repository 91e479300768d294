/*
 * Derives the entity keys an owner's ships go by from a 48-bit hash of the owner string plus a
 * per-kind tag. It also recognises those keys, and an older key form, when it meets them
 * elsewhere. It holds the request codes used with the mesh worker and a session map of claimed
 * keys, which is cleared at subsystem registration. Ownership checks compare a ship's replicated
 * owner identity with an owner string, which OwnerOf derives from a pawn.
 */
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Who owns which ship: the entity keys a ship goes by, derived from its owner and kind, and the
    /// keys claimed this session.
    /// </summary>
    public static class ShipOwnership
    {
        /// <summary>Ship entity keys claimed this session, per owner and kind tag.</summary>
        public static readonly Dictionary<string, string> Claims =
            new Dictionary<string, string>();

        /// <summary>The request code for recalling a ship.</summary>
        public const ushort RecallRequest = 3101;

        /// <summary>
        /// The request code for the host's account of one ship: which scope its entity lives in, and where.
        /// </summary>
        public const ushort LocateRequest = 3102;

        /// <summary>The request code for putting a ship away.</summary>
        public const ushort StowRequest = 3103;

        /// <summary>Clears this session's claims.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, before scenes load, so claims do not carry into a
            // new play session when the domain is not reloaded.
            Claims.Clear();
        }

        /// <summary>The prefix of every keyed-ship entity key.</summary>
        public const string KeyPrefix = "ship:";

        /// <summary>Hex digits of the owner hash in a key (48 bits).</summary>
        public const int OwnerHashDigits = 12;
        /// <summary>
        /// Length of the leading hex field in the older key form checked by IsLegacySessionKey.
        /// </summary>
        public const int LegacySessionDigits = 8;

        /// <summary>The entity key this owner's original ship goes by.</summary>
        public static string ShipKey(string owner)
        {
            return ShipKey(owner, ShipKind.Starhopper);
        }

        /// <summary>The entity key this owner's ship of a kind goes by.</summary>
        public static string ShipKey(string owner, ShipKind kind)
        {
            // An empty owner gives an empty key, which LocateKey answers as Unknown.
            if (string.IsNullOrEmpty(owner))
            {
                return "";
            }

            string tag = ShipKinds.KeyTag(kind);
            // Keeps the low 48 bits and writes them as 12 zero-padded lowercase hex digits. The
            // untagged form is 17 characters long, and ship:minerva: plus digits is 25.
            string digits = (ScopeKeys.Hash(owner) & 0xFFFFFFFFFFFFUL).ToString("x12");
            return string.IsNullOrEmpty(tag) ? KeyPrefix + digits : KeyPrefix + tag + ":" + digits;
        }

        /// <summary>
        /// Every entity key one owner's ships may go by, one per kind.
        /// </summary>
        public static IEnumerable<string> ShipKeys(string owner)
        {
            if (string.IsNullOrEmpty(owner))
            {
                yield break;
            }

            foreach (ShipKind kind in ShipKinds.All)
            {
                yield return ShipKey(owner, kind);
            }
        }

        /// <summary>Whether an entity key is one of this build's keyed-ship keys.</summary>
        public static bool IsOwnerShipKey(string key)
        {
            // One decision, not a second: the test asks the kind parser, so the two can never disagree.
            return TryKindOf(key, out _);
        }

        /// <summary>Which kind a key names, answered from the key alone; false for anything else.</summary>
        public static bool TryKindOf(string key, out ShipKind kind)
        {
            kind = ShipKind.Starhopper;
            if (key == null || !key.StartsWith(KeyPrefix, System.StringComparison.Ordinal))
            {
                return false;
            }

            // An untagged key is exactly the prefix plus 12 hex digits and names Starhopper, the
            // initial value of kind.
            int at = KeyPrefix.Length;
            if (key.Length == at + OwnerHashDigits)
            {
                return IsHex(key, at, OwnerHashDigits);
            }

            // A tagged kind must match exactly: tag, colon, 12 hex digits and nothing more. The
            // empty-tag kind is skipped here because the untagged form was already tested.
            foreach (ShipKind candidate in ShipKinds.All)
            {
                string tag = ShipKinds.KeyTag(candidate);
                if (string.IsNullOrEmpty(tag) ||
                    key.Length != at + tag.Length + 1 + OwnerHashDigits ||
                    string.CompareOrdinal(key, at, tag, 0, tag.Length) != 0 ||
                    key[at + tag.Length] != ':' ||
                    !IsHex(key, at + tag.Length + 1, OwnerHashDigits))
                {
                    continue;
                }

                kind = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Whether an entity key is in the older form: the prefix, eight hex digits, a colon, then the
        /// owner hash digits.
        /// </summary>
        public static bool IsLegacySessionKey(string key)
        {
            // The older form is 26 characters (5 + 8 + 1 + 12), a length neither current form has,
            // so TryKindOf never accepts it.
            int at = KeyPrefix.Length;
            if (key == null || key.Length != at + LegacySessionDigits + 1 + OwnerHashDigits)
            {
                return false;
            }

            if (!key.StartsWith(KeyPrefix, System.StringComparison.Ordinal) || key[at + LegacySessionDigits] != ':')
            {
                return false;
            }

            return IsHex(key, at, LegacySessionDigits) &&
                   IsHex(key, at + LegacySessionDigits + 1, OwnerHashDigits);
        }

        private static bool IsHex(string s, int start, int count)
        {
            // Callers check the length first, so the range always lies inside the string. Both
            // cases of a to f pass, although ShipKey writes lowercase.
            for (int i = start; i < start + count; i++)
            {
                char c = s[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Record that an owner's ship of a kind goes by this entity key, for this session.
        /// </summary>
        public static void Claim(string owner, ShipKind kind, string key)
        {
            if (string.IsNullOrEmpty(owner) || string.IsNullOrEmpty(key))
            {
                return;
            }

            // A later claim for the same owner and kind replaces an earlier one. The map key is
            // owner, slash, then the kind tag, so an untagged kind gives the owner followed by a
            // bare slash.
            Claims[owner + "/" + ShipKinds.KeyTag(kind)] = key;
        }

        /// <summary>True if the ship is that owner's.</summary>
        public static bool IsOwnedBy(ShipController ship, string owner)
        {
            // An empty owner never matches, even a ship whose owner identity is empty.
            return ship != null && !string.IsNullOrEmpty(owner) && ship.OwnerIdentity.Value == owner;
        }

        /// <summary>True if the ship is that owner's and of the kind.</summary>
        public static bool IsOwnedBy(ShipController ship, string owner, ShipKind kind)
        {
            return IsOwnedBy(ship, owner) && ship.Kind == kind;
        }

        /// <summary>
        /// A pawn's owner identity: the owner identity its network identity carries, else its player name.
        /// </summary>
        public static string OwnerOf(PlayerController pawn)
        {
            if (pawn == null || pawn.Identity == null)
            {
                return "";
            }

            string identity = pawn.Identity.OwnerIdentity;
            // The fallback is prefixed with name:, so pawns that share a player name and have no
            // identity map to the same owner.
            return string.IsNullOrEmpty(identity) ? "name:" + pawn.PlayerName.Value : identity;
        }
    }
}

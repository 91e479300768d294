using System;
using System.Collections.Generic;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A vendor stand in a town: trade range and the sell pad. Trading code looks the vendor up here by
    /// id and measures against it.
    ///
    /// Where the stand is, where a trader stands, and what the pad is: the vendor's own transform is the
    /// stand, <see cref="TradeSpot"/> is the middle of the counter a player stands on, and the pad is its
    /// <see cref="SellPad"/> with a flat box size.
    /// </summary>
    public sealed class Vendor : MonoBehaviour
    {
        /// <summary>Every enabled vendor in the scene, for the id lookups below.</summary>
        public static readonly List<Vendor> All = new List<Vendor>();

        [Tooltip("Names this vendor in the trade RPCs. Unique per town.")]
        public string VendorId = "town";

        [Tooltip("Where a trading player stands: the middle of the counter, on the floor. Trade range is measured from it.")]
        public Transform TradeSpot;

        [Tooltip("How far from the trade spot (metres, from the player's eyes) a player may trade. The worker allows TradeSlack more.")]
        public float TradeRange = 6f;

        [Tooltip("The sell pad: its position is the centre of the marked square on the floor, its axes the square's.")]
        public Transform SellPad;

        [Tooltip("Half the sell pad's size on the floor (x, z), in metres. A crate whose centre is over it is on the pad.")]
        public Vector2 SellPadHalfSize = new Vector2(2f, 2f);

        [Tooltip("How high above the pad a crate's centre may be and still count (stacked crates), in metres.")]
        public float SellPadHeight = 4.5f;

        /// <summary>The extra range the server allows a trading player beyond <see cref="TradeRange"/>.</summary>
        public const float TradeSlack = 1.5f;

        /// <summary>
        /// Vendors register only while enabled, so Find never returns a disabled one.
        /// </summary>
        void OnEnable() => All.Add(this);

        void OnDisable() => All.Remove(this);

        /// <summary>The vendor with this id, or null when there is no such vendor.</summary>
        public static Vendor Find(string id)
        {
            // This is a linear search and the first match wins. If two enabled vendors share an
            // id, the one enabled first is returned.
            foreach (Vendor vendor in All)
            {
                // This also skips destroyed entries, which compare equal to null in Unity.
                if (vendor != null && vendor.VendorId == id)
                    return vendor;
            }

            return null;
        }

        /// <summary>
        /// Without a TradeSpot, range is measured from the vendor's own transform.
        /// </summary>
        Transform Spot => TradeSpot != null ? TradeSpot : transform;

        /// <summary>How far a trading player's eyes are from the trade spot, in the player's scope.
        /// Infinity when there is no player, it has no identity, or it is in another scene.</summary>
        public float DistanceFrom(PlayerController pawn)
        {
            // A player in another scene is never in range, even at matching coordinates.
            if (pawn == null || pawn.Identity == null || pawn.gameObject.scene != gameObject.scene)
                return float.PositiveInfinity;

            // The eye position goes through ToScope before the distance is taken. The spot's world
            // position is used as it is.
            return Vector3.Distance(pawn.Identity.ToScope(pawn.EyePosition), Spot.position);
        }

        /// <summary>Whether a trading player stands inside range, plus an optional slack.</summary>
        public bool InTradeRange(PlayerController pawn, float slack = 0f) =>
            DistanceFrom(pawn) <= TradeRange + slack;

        /// <summary>Whether a crate stands on the sell pad: not held, in this scene, and its position
        /// over the pad.</summary>
        public bool IsOnPad(Crate crate)
        {
            if (crate == null || SellPad == null || crate.IsHeld || crate.gameObject.scene != gameObject.scene)
                return false;

            NetworkIdentity identity = crate.Identity;
            // A crate without an identity is tested at its raw transform position.
            Vector3 point = identity != null ? identity.ToScope(crate.transform.position) : crate.transform.position;
            return IsOverPad(point);
        }

        /// <summary>Whether a point is inside the pad's box: within its half-extents on its own axes and
        /// between just below its floor and <see cref="SellPadHeight"/> above it.</summary>
        public bool IsOverPad(Vector3 point)
        {
            if (SellPad == null)
                return false;

            // The offset is rotated into the pad's own axes, so a turned pad still tests its own
            // square.
            Vector3 local = Quaternion.Inverse(SellPad.rotation) * (point - SellPad.position);
            // With half size (2, 2) and height 4.5, a point 1.9 m along the pad's x and 3 m up
            // counts, and one at 2.1 m along x does not. Points up to 0.25 m below the floor still
            // count.
            return Mathf.Abs(local.x) <= SellPadHalfSize.x
                && Mathf.Abs(local.z) <= SellPadHalfSize.y
                && local.y >= -0.25f
                && local.y <= SellPadHeight;
        }

        /// <summary>Every spawned crate with items on the pad right now, into the buffer the caller owns
        /// (or a new one), nearest the pad's centre first.</summary>
        public List<Crate> CratesOnPad(List<Crate> into = null)
        {
            // The caller's buffer is emptied first, so whatever it held before is lost.
            into = into ?? new List<Crate>();
            into.Clear();

            foreach (Crate crate in Crate.All)
            {
                // Crates that are not spawned or have no item storage are never offered.
                if (crate == null || !crate.IsSpawned || crate.Items == null)
                    continue;

                if (IsOnPad(crate))
                    into.Add(crate);
            }

            // Nearest the pad's centre first.
            if (SellPad != null)
            {
                Vector3 centre = SellPad.position;
                // Distances use world positions. Equal distances come back in no set order.
                into.Sort((a, b) =>
                {
                    Vector3 da = a.transform.position - centre;
                    Vector3 db = b.transform.position - centre;
                    return da.sqrMagnitude.CompareTo(db.sqrMagnitude);
                });
            }

            return into;
        }

        void OnDrawGizmosSelected()
        {
            if (SellPad != null)
            {
                Gizmos.color = new Color(1f, 0.8f, 0.3f, 0.8f);
                // The box is raised half its height along the pad's up axis, so it spans from the
                // floor to SellPadHeight. The 0.25 m below the floor is not drawn.
                Gizmos.matrix = Matrix4x4.TRS(
                    SellPad.position + SellPad.up * (SellPadHeight * 0.5f),
                    SellPad.rotation,
                    Vector3.one);
                Gizmos.DrawWireCube(Vector3.zero, new Vector3(SellPadHalfSize.x * 2f, SellPadHeight, SellPadHalfSize.y * 2f));
            }

            // Reset so the range sphere is drawn in world space and not in the pad's frame.
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.5f);
            Gizmos.DrawWireSphere(Spot.position, TradeRange);
        }
    }

    public enum VendorOfferKind : byte { Blueprint, Item }

    /// <summary>
    /// Starts at 1; zero is no action.
    /// </summary>
    public enum VendorAction : byte { Sell = 1, Buy = 2 }

    public enum VendorRefusal : byte
    {
        /// <summary>
        /// None is zero and means the trade was not refused.
        /// </summary>
        None, NotSellable, NothingToSell, NotEnoughItems, NotForSale, NotEnoughCredits,
        OutOfReach, NotOnPad, NoSource, NoSpace, NoDataSpace, Unavailable,
    }
}

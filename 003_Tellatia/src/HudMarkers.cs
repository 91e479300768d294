using System;
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>One labelled point on the compass ribbon.</summary>
    public readonly struct HudMarker
    {
        /// <summary>Stable key; publishing again under it replaces the point.</summary>
        public readonly string Id;

        public readonly HudMarkerKind Kind;

        /// <summary>The space the point's coordinates belong to.</summary>
        public readonly string Scope;

        /// <summary>World coordinates. Only the x/z plane is used, as the compass is flat.</summary>
        public readonly Vector3 Absolute;

        public readonly string Label;

        public HudMarker(string id, HudMarkerKind kind, string scope, Vector3 absolute, string label)
        {
            // Null strings are stored as empty, so Id, Scope and Label are never null.
            Id = id ?? "";
            Kind = kind;
            Scope = scope ?? "";
            Absolute = absolute;
            Label = label ?? "";
        }

        public override string ToString() => $"{Kind} '{Id}' in {Scope} at {Absolute}: {Label}";
    }

    /// <summary>Client-local markers drawn on the compass ribbon.</summary>
    /// <remarks>
    /// Several screens publish points of interest, and the compass would otherwise
    /// need a dependency on each of them. They put markers here instead, keyed by a
    /// stable id, and the compass reads the list. There is no server state and
    /// nothing to replicate.
    /// </remarks>
    public static class HudMarkers
    {
        /// <summary>
        /// Kept in insertion order and searched linearly. Replacing a marker keeps its slot, so the
        /// compass order stays stable.
        /// </summary>
        private static readonly List<HudMarker> s_Markers = new List<HudMarker>();

        /// <summary>
        /// Runs before scene load so the list and revision do not carry over between play sessions
        /// when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_Markers.Clear();
            Revision = 0;
        }

        public static IReadOnlyList<HudMarker> All => s_Markers;

        /// <summary>Bumps on every change, so the compass can skip redrawing a settled list.</summary>
        public static int Revision { get; private set; }

        /// <summary>Publish a marker, replacing any earlier one with the same id.</summary>
        public static void Set(string id, HudMarkerKind kind, string scope, Vector3 absolute,
            string label = "")
        {
            // An empty id could never be found or cleared again, so it is rejected outright.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("A compass marker needs an id", nameof(id));

            var marker = new HudMarker(id, kind, scope, absolute, label);
            int at = IndexOf(id);
            if (at >= 0) s_Markers[at] = marker;
            else s_Markers.Add(marker);
            // Bumps even when the new marker equals the old one, which is why callers compare with
            // TryGet first.
            Revision++;
        }

        /// <summary>Withdraw one marker. Returns whether there was one.</summary>
        public static bool Clear(string id)
        {
            // A null id never matches, because stored ids are never null, so this returns false.
            int at = IndexOf(id);
            if (at < 0) return false;
            s_Markers.RemoveAt(at);
            Revision++;
            return true;
        }

        /// <summary>
        /// Withdraw every marker of one kind. Returns how many were removed.
        /// </summary>
        public static int ClearKind(HudMarkerKind kind)
        {
            int removed = s_Markers.RemoveAll(m => m.Kind == kind);
            // An unchanged list leaves Revision alone, so the compass does not redraw.
            if (removed > 0) Revision++;
            return removed;
        }

        public static bool TryGet(string id, out HudMarker marker)
        {
            int at = IndexOf(id);
            // On a miss the marker is default, with null strings rather than the empty ones the
            // constructor gives.
            marker = at < 0 ? default : s_Markers[at];
            return at >= 0;
        }

        /// <summary>The pin modifier a kind is drawn in, or <c>null</c> for none.</summary>
        public static string Modifier(HudMarkerKind kind) => kind switch
        {
            HudMarkerKind.Contract => "contract",
            HudMarkerKind.Outpost => "outpost",
            _ => null,
        };

        private static int IndexOf(string id)
        {
            for (int i = 0; i < s_Markers.Count; i++)
                if (s_Markers[i].Id == id) return i;
            return -1;
        }
    }
}

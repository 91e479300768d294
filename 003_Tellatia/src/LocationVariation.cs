using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Chance-driven variation across a location's instances: every marker and every piece
    /// of optional content may carry a chance below 1, and whether it is there in a given
    /// location is a roll of its id against the chance, from a plain hash of the location's
    /// id: the same on the server and every client. The roll is seeded by the id, so
    /// reordering Locations.All changes no location, and adding a PlacedLocation changes
    /// only the new one.
    /// </summary>
    public static class LocationVariation
    {
        /// <summary>True when the named piece is there for this roll (chance 1: always).</summary>
        public static bool IsPresent(string locationId, string partId, float chance)
        {
            // The bounds checks mean chance 1 and 0 take no hash, so certain pieces are decided
            // without the ids.
            if (chance >= 1f) return true;
            if (chance <= 0f) return false;
            // The "optional/" prefix keeps these seeds apart from loot seeds of a marker with the
            // same id, and generation 0 keeps the outcome fixed for the location's life.
            var rng = new LootRandom(LootSeed.Of(locationId ?? "", "optional/" + partId, 0L));
            return rng.NextDouble() < chance;
        }

        /// <summary>True when every OptionalContent on the transform and its ancestors, up to the root, rolls in.</summary>
        public static bool IsKept(Transform t, Transform root, string locationId)
        {
            for (var u = t; u != null; u = u.parent)
            {
                var piece = u.GetComponent<OptionalContent>();
                if (piece != null && !IsPresent(locationId, piece.ContentId, piece.Chance))
                    return false;
                // Stopping at the root ignores pieces above the prefab; a transform outside the
                // root's hierarchy walks all the way up to the scene root.
                if (u == root) break;
            }
            return true;
        }

        /// <summary>True when the marker rolls, and so do the optional pieces holding it.</summary>
        public static bool IsKept(LocationMarker marker, Transform root, string locationId)
        {
            return marker != null &&
                IsPresent(locationId, marker.MarkerId, marker.Chance) &&
                IsKept(marker.transform, root, locationId);
        }

        /// <summary>Deactivates the optional pieces whose roll failed for this location; returns how many.</summary>
        public static int Apply(GameObject instance, string locationId)
        {
            if (instance == null) return 0;
            var removed = 0;
            // Inactive pieces are included (true) so the outcome matches IsKept, which reads
            // hierarchy regardless of active state.
            foreach (var piece in instance.GetComponentsInChildren<OptionalContent>(true))
                if (!IsPresent(locationId, piece.ContentId, piece.Chance))
                {
                    // Pieces are only deactivated, never reactivated, so applying to an instance
                    // twice gives the same result.
                    piece.gameObject.SetActive(false);
                    removed++;
                }
            return removed;
        }
    }
}

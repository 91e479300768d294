using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A set place inside a location prefab: the location's NPCs and containers are found
    /// where the prefab holds markers, not declared per location in code. A marker is a
    /// child of the location's root with a transform at the exact place. Its id is the
    /// place's identity within the location.
    ///
    /// A marker may carry a chance below 1, and then it is rolled for every location that
    /// uses its prefab, from the location's id, the same on every role.
    /// </summary>
    public abstract class LocationMarker : MonoBehaviour
    {
        /// <summary>Stable id within the location.</summary>
        [Tooltip("Stable id within the location (lower case, dashes): it names the marker's" +
            " saved state, its container's contents and its loot rolls. Empty: the" +
            " object's name. Never change it once shipped.")]
        public string Id = "";

        /// <summary>How likely the marker is to be there in a given location.</summary>
        [Tooltip("How likely the marker is to be there in a given location (HVR-57):" +
            " 1 always; less, and each location that uses the prefab rolls it from its" +
            " id, the same on every role. A pool variant uses it so two settlements" +
            " built from it differ.")]
        [Range(0f, 1f)]
        public float Chance = 1f;

        /// <summary>True when the marker is below certainty: a roll decides, per location.</summary>
        public bool IsOptional => Chance < 1f;

        /// <summary>The effective id: the Id field, else the object's name.</summary>
        public string MarkerId
        {
            // Note the fallback is the raw object name, while Reset writes a lower-cased, dashed
            // form into Id; an Id cleared later falls back to the name as typed.
            get => string.IsNullOrEmpty(Id) ? name : Id;
        }

        /// <summary>
        /// Unity calls Reset when the component is added or reset in the editor; it fills Id only
        /// when it is empty.
        /// </summary>
        protected virtual void Reset()
        {
            if (string.IsNullOrEmpty(Id)) Id = name.ToLowerInvariant().Replace(' ', '-');
        }
    }
}

using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// A set piece of a location that not every location has: a ruin on a waterfront, a
    /// shed missing from one camp. One child object with this component holds the whole
    /// piece; whether a location gets it is a roll of its id against this chance
    /// (LocationVariation). A marker inside a piece that is rolled out is dropped with it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class OptionalContent : MonoBehaviour
    {
        /// <summary>Stable id within the location (as a marker's): it names the piece's roll.</summary>
        [Tooltip("Stable id within the location (lower case, dashes): what its roll is" +
            " seeded by. Empty: the object's name. Changing it re-rolls it everywhere.")]
        public string Id = "";

        /// <summary>How likely it is to be there in a given location.</summary>
        [Tooltip("How likely it is to be there in a given location.")]
        [Range(0f, 1f)]
        public float Chance = 0.5f;

        /// <summary>The effective id: the Id field, else the object's name.</summary>
        public string ContentId => string.IsNullOrEmpty(Id) ? name : Id;
    }
}

using UnityEngine;

namespace Tellatia
{
    // Marks where a location places a loot container: its prefab, its loot table, its name, and when it opens and
    // restocks. Places nothing itself; draws a gizmo in the editor.
    [DisallowMultipleComponent]
    public sealed class ContainerMarker : LocationMarker
    {
        [Tooltip("The container: a network prefab with a ScavCache and an ItemContainer (ScavCache.prefab). " +
                 "Empty: the game mode's scav cache.")]
        public GameObject Prefab;
        [Tooltip("What it's stocked with.")]
        public LootTable Loot;
        [Tooltip("What players call it, in natural case (CONTENT_GUIDE.md): 'Supply crate'. Empty: 'Scav cache'.")]
        public string DisplayName = "";
        [Tooltip("Locked until the location is cleared, and stocked then (a scav camp's cache). Off, or in a location " +
                 "with no NPCs: open, and restocked every Restock Minutes.")]
        public bool OpensWhenCleared = true;
        /// <summary>
        /// [Min] clamps only values set in the inspector. A value set from code reaches the game
        /// unclamped.
        /// </summary>
        [Tooltip("An open container is restocked this long after it was last stocked.")]
        [Min(0.1f)] public float RestockMinutes = 20f;

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.95f, 0.8f, 0.2f, 0.8f);
            // Saved and restored so gizmos drawn after this one are not drawn in this marker's
            // space.
            Matrix4x4 saved = Gizmos.matrix;
            // Drawn in the marker's space, so the box follows its position, rotation and scale.
            Gizmos.matrix = transform.localToWorldMatrix;
            // A crate-ish box plus a front arrow: forward is the direction players come from.
            Gizmos.DrawWireCube(new Vector3(0f, 1.05f, 0f), new Vector3(1.2f, 2.1f, 1.2f));
            // The arrow runs along local +Z, the marker's forward.
            Gizmos.DrawLine(new Vector3(0f, 1.05f, 0f), new Vector3(0f, 1.05f, 1.2f));
            Gizmos.matrix = saved;
        }
    }
}

using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    // The inside of a generated location: its lights are on only while the local player is in
    // this run's instance.
    [DisallowMultipleComponent]
    public sealed class DungeonInterior : MonoBehaviour
    {
        [Tooltip("What players call it: a bunker or a cave.")]
        public DungeonStyle Style;

        [Tooltip("The look inside (sky, fog, sun, ambient light and grade), painted while the local player is in a run of it. A PlanetBiome under Resources.")]
        public PlanetBiome Biome;

        [Tooltip("Rooms in the baked layout, for logs.")]
        public int Rooms;

        private Light[] _lights;
        private ulong _instance;
        private bool _resolved;
        /// <summary>
        /// Starts true, so the first update with nobody inside turns the lights off.
        /// </summary>
        private bool _lit = true;

        // A headless server draws nothing, so the presentation is stripped there.
        private void Awake()
        {
            // A host that is both server and client keeps its presentation.
            if (NebulaRuntime.IsServer && !NebulaRuntime.IsClient) LocationContent.StripPresentation(gameObject);
        }

        private void Update()
        {
            if (!NebulaRuntime.IsClient) return;

            // Resolved once. Lights added after that, inactive ones included, are not tracked.
            if (!_resolved)
            {
                Container container = GetComponentInParent<Container>();
                // Retried every frame until a parent container exists.
                if (container == null) return; // nothing to key on yet
                _instance = container.InstanceId;
                _lights = GetComponentsInChildren<Light>(true);
                _resolved = true;
            }

            var client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            NetworkIdentity player = client != null ? client.LocalPlayer : null;
            // An instance id of 0 never lights the interior.
            bool lit = player != null && _instance != 0 && player.InstanceId == _instance;
            if (lit != _lit)
            {
                _lit = lit;
                // Lights destroyed since they were gathered are skipped.
                foreach (Light light in _lights) if (light != null) light.enabled = lit;
            }
        }
    }
}

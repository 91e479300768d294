using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    // One zone's marking, built when a planet's chunk is born: every landing zone whose ground falls in the chunk gets
    // a holder facing the zone's heading, the composite's marker, and a ring of beacons with lamps and light shafts.
    public static class LandingZoneDressing
    {
        // The lamp above a beacon, as a fraction of the beacon's own height.
        private const float LampHeight = 1.02f;

        private static Mesh _lampMesh;
        private static Mesh _beamMesh;

        public static void Build(in ChunkContext chunk)
        {
            // This planet's chunk dresses only the zones whose ground lies in it.
            PlanetRef planet = SystemLayout.PlanetOf(chunk.ScopeKey);
            // A scope key that names no planet dresses nothing.
            if (!planet.IsValid) return;
            PlanetBiome biome = SystemLayout.Biome(planet);
            if (biome == null) return;
            ZoneDressing dressing = biome.Zones;
            Vector3 cell = chunk.Grid.CellSize;
            // The centre of this chunk's cell at height zero, used to turn absolute zone ground
            // into a position under chunk.Root. Coord x 2, z -1 with a 64-unit cell gives (160, 0,
            // -32).
            Vector3 centre = new Vector3((chunk.Coord.x + 0.5f) * cell.x, 0f, (chunk.Coord.z + 0.5f) * cell.z);
            foreach (LandingZone zone in SystemLayout.ZonesOf(planet))
            {
                // Each zone is dressed by exactly one chunk, the one its ground falls in, so
                // neighbouring chunks never duplicate it.
                if (SystemLayout.CoordOfAbsolute(SystemLayout.ZoneGround(zone)) != chunk.Coord) continue;
                Transform holder = new GameObject($"landing zone {zone.Id}").transform;
                // Parented with local values kept; the next line sets the placement in the root's
                // space.
                holder.SetParent(chunk.Root, false);
                holder.SetLocalPositionAndRotation(SystemLayout.ZoneGround(zone) - centre,
                    Quaternion.Euler(0f, zone.Heading, 0f));
                // The marker is built on every host, renderers stripped when headless. Beacons are
                // only built where something renders.
                if (dressing.Marker != null && zone.Marker) BuildMarker(holder, dressing, chunk.IsHeadless);
                if (!chunk.IsHeadless && dressing.Beacon != null && dressing.BeaconCount > 0)
                    BuildBeacons(holder, dressing);
            }
        }

        // The composite's marker at its authored scale. The headless host keeps the placement but drops its renderers.
        private static void BuildMarker(Transform root, in ZoneDressing dressing, bool headless)
        {
            GameObject marker = Object.Instantiate(dressing.Marker, root, false);
            marker.name = "marker";
            // Prefab-local: the marker sits on the root's facing.
            marker.transform.localPosition = Vector3.zero;
            marker.transform.localRotation = Quaternion.identity;
            // A zero or negative scale falls back to 1.
            marker.transform.localScale = Vector3.one * (dressing.MarkerScale > 0f ? dressing.MarkerScale : 1f);
            if (!headless) return;
            // Only renderers go, so transforms and colliders stay in place for the headless host.
            // Object.Destroy takes effect at the end of the frame.
            foreach (Renderer renderer in marker.GetComponentsInChildren<Renderer>(true)) Object.Destroy(renderer);
        }

        private static void BuildBeacons(Transform root, in ZoneDressing dressing)
        {
            // One ZoneBeacons per zone pulses the shared copies for all of its beacons at once.
            ZoneBeacons beacons = new GameObject("beacons").AddComponent<ZoneBeacons>();
            beacons.transform.SetParent(root, false);
            Material lamp = null;
            if (dressing.Lamp != null)
            {
                // The kit's material by value: the copy is pulsed per frame (ZoneBeacons) without mutating the shared
                // asset.
                lamp = new Material(dressing.Lamp) { name = dressing.Lamp.name + " (zone)" };
                lamp.EnableKeyword("_EMISSION");   // emission is gated on the keyword
            }
            Material beam = null;
            // A shaft needs a positive height; without one no beam material is made and no shafts
            // are built.
            if (dressing.Beam != null && dressing.BeamHeight > 0f)
                beam = new Material(dressing.Beam) { name = dressing.Beam.name + " (zone)" };
            // The component now holds the copies and destroys them in OnDestroy.
            beacons.Configure(lamp, beam, dressing.LampColor, dressing.BlinkPeriod);
            float scale = dressing.BeaconScale > 0f ? dressing.BeaconScale : 1f;
            Mesh lampMesh = null;
            for (int i = 0; i < dressing.BeaconCount; i++)
            {
                // The beacons evenly round the marker.
                float turn = i * 360f / dressing.BeaconCount;
                // Evenly spaced: four beacons stand at 0, 90, 180 and 270 degrees.
                Vector3 direction = Quaternion.Euler(0f, turn, 0f) * Vector3.forward;
                GameObject beacon = Object.Instantiate(dressing.Beacon, beacons.transform, false);
                beacon.name = $"beacon {i + 1}";
                // Facing the plaza they frame.
                beacon.transform.SetLocalPositionAndRotation(direction * dressing.BeaconRadius,
                    Quaternion.LookRotation(-direction));
                beacon.transform.localScale = Vector3.one * scale;
                // Beacons are visual only: every collider in the copy is removed, inactive ones
                // included.
                foreach (Collider stray in beacon.GetComponentsInChildren<Collider>(true)) Object.Destroy(stray);
                if (beam != null)
                {
                    // The shaft: the shared tapered tube, stretched to the beam's width and height.
                    GameObject shaft = new GameObject("beam");
                    // Parented to the beacons holder, not the beacon, so the beacon's scale never
                    // stretches the shaft.
                    shaft.transform.SetParent(beacons.transform, false);
                    shaft.transform.localPosition = direction * dressing.BeaconRadius;
                    shaft.transform.localScale = new Vector3(dressing.BeamWidth, dressing.BeamHeight,
                        dressing.BeamWidth);
                    // Every shaft of every zone shares this one mesh; only the material and the
                    // scale differ.
                    shaft.AddComponent<MeshFilter>().sharedMesh = BeamMesh();
                    MeshRenderer beamRenderer = shaft.AddComponent<MeshRenderer>();
                    beamRenderer.sharedMaterial = beam;
                    beamRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    beamRenderer.receiveShadows = false;
                }
                if (lamp == null) continue;
                // The lamp is found from the beacon's own renderer bounds so any beacon prefab works: centred over the
                // beacon at LampHeight of its height.
                Bounds bounds = default;
                bool any = true;
                // Renderer bounds are world space, so the lamp's position is set in world space
                // below.
                foreach (Renderer part in beacon.GetComponentsInChildren<Renderer>(true))
                {
                    if (any) { bounds = part.bounds; any = false; continue; }
                    bounds.Encapsulate(part.bounds);
                }
                GameObject bulb = new GameObject("lamp");
                bulb.transform.SetParent(beacon.transform, false);
                bulb.transform.position = new Vector3(bounds.center.x,
                    bounds.min.y + bounds.size.y * LampHeight, bounds.center.z);
                // A local scale, so it is multiplied by the beacon's own scale.
                bulb.transform.localScale = Vector3.one * 0.55f;
                // Built lazily, only once a lamp is actually needed.
                if (lampMesh == null) lampMesh = LampMesh();
                bulb.AddComponent<MeshFilter>().sharedMesh = lampMesh;
                MeshRenderer glow = bulb.AddComponent<MeshRenderer>();
                glow.sharedMaterial = lamp;
                glow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Runs before the first scene loads, even with domain reload off, so meshes from an
        /// earlier play session are not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _lampMesh = null;
            _beamMesh = null;
        }

        // The beam's mesh: an open tube tapering to 60% of its base radius at the top, double-sided, its vertex alpha
        // fading out with height. Built once per process.
        private static Mesh BeamMesh()
        {
            if (_beamMesh != null) return _beamMesh;
            // (4 + 1) × (12 + 1) = 65 vertices. The seam column is duplicated so the last sector
            // closes onto the first.
            const int sectors = 12, divisions = 4;
            var vertices = new Vector3[(divisions + 1) * (sectors + 1)];
            var colors = new Color[vertices.Length];
            for (int ring = 0; ring <= divisions; ring++)
            {
                for (int sector = 0; sector <= sectors; sector++)
                {
                    float angle = sector * Mathf.PI * 2f / sectors;
                    float height = ring / (float)divisions;
                    // Radius 0.5 at the base, a diameter of 1, so BeamWidth maps straight to world
                    // width. It narrows to 0.3 at the top.
                    float radius = 0.5f * (1f - 0.4f * height);
                    vertices[ring * (sectors + 1) + sector] = new Vector3(Mathf.Cos(angle) * radius, height,
                        Mathf.Sin(angle) * radius);
                    // Alpha (1 - h)²: 1 at the base, 0.5625 a quarter of the way up, 0 at the top.
                    colors[ring * (sectors + 1) + sector] = new Color(1f, 1f, 1f,
                        (1f - height) * (1f - height));
                }
            }
            // 12 indices per quad: two triangles facing out and the same two facing in. 4 × 12 ×
            // 12 = 576.
            var triangles = new int[divisions * sectors * 12];
            int n = 0;
            for (int ring = 0; ring < divisions; ring++)
            {
                for (int sector = 0; sector < sectors; sector++)
                {
                    int low = ring * (sectors + 1) + sector, high = low + sectors + 1;
                    triangles[n++] = low; triangles[n++] = high; triangles[n++] = low + 1;
                    triangles[n++] = low + 1; triangles[n++] = high; triangles[n++] = high + 1;
                    // The same two triangles wound the other way, so the tube shows from inside as
                    // well.
                    triangles[n++] = low; triangles[n++] = low + 1; triangles[n++] = high;
                    triangles[n++] = low + 1; triangles[n++] = high + 1; triangles[n++] = high;
                }
            }
            _beamMesh = new Mesh
            {
                name = "zone beam", vertices = vertices, colors = colors, triangles = triangles
            };
            _beamMesh.RecalculateBounds();
            return _beamMesh;
        }

        // The lamp's mesh: the sphere primitive's, taken once per process.
        private static Mesh LampMesh()
        {
            if (_lampMesh != null) return _lampMesh;
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _lampMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
            // Destroying the temporary object leaves the primitive's shared mesh in place for
            // reuse.
            Object.Destroy(sphere);
            return _lampMesh;
        }
    }

    // A zone's beacon glow: pulses the zone's lamp and beam materials with a smoothed triangle wave over the blink
    // period.
    public sealed class ZoneBeacons : MonoBehaviour
    {
        private Material _lamp;
        private Material _beam;
        private Color _color;
        private float _period;

        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        public void Configure(Material lamp, Material beam, Color color, float period)
        {
            _lamp = lamp;
            _beam = beam;
            _color = color;
            // A period of 0.1 s or less falls back to 2 s, which also keeps the division below
            // from going by zero.
            _period = period > 0.1f ? period : 2f;
            // Runs once right away so the materials hold a pulse value before the first frame.
            Update();
        }

        private void Update()
        {
            if (_lamp == null && _beam == null) return;
            // A triangle wave over the period, stretched and offset so it saturates at both ends, eased through
            // smoothstep.
            float phase = (float)(Time.timeAsDouble / _period % 1d);
            // |2p - 1| runs 1 → 0 → 1. Scaled to -0.3..1.3 and clamped by SmoothStep, the glow
            // holds at 0 around mid-period and at 1 near its ends. Phase 0.5 gives 0, phase 0
            // gives 1.
            float glow = Mathf.SmoothStep(0f, 1f, Mathf.Abs(phase * 2f - 1f) * 1.6f - 0.3f);
            // Emission never drops below 0.08 of the colour, so the quiet end still glows.
            float l = Mathf.Lerp(0.08f, 1f, glow);
            // An HDR colour is brought into 0..1 for the base colour; emission keeps the full
            // value. (4, 2, 0) becomes (1, 0.5, 0).
            Color colour = _color.maxColorComponent > 1f ? _color / _color.maxColorComponent : _color;
            if (_lamp != null)
            {
                _lamp.SetColor(EmissionColor, _color * l);
                // At no glow the lamp's surface sits at a fixed dark brown, not black.
                _lamp.SetColor(BaseColor, Color.Lerp(new Color(0.12f, 0.10f, 0.08f), colour, glow));
            }
            if (_beam != null)
            {
                // A faint fraction of the colour: the lamp is where the light reads, the beam only carries it up.
                _beam.SetColor(BaseColor, _color * Mathf.Lerp(0.025f, 0.1f, glow));
            }
        }

        private void OnDestroy()
        {
            // The per-zone material copies.
            if (_lamp != null) Object.Destroy(_lamp);
            // The copies were made for this zone alone, so they go with it; the shared assets are
            // untouched.
            if (_beam != null) Object.Destroy(_beam);
        }
    }
}

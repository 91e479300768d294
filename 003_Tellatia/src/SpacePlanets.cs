using UnityEngine;
using UnityEngine.Rendering;
using Nebula;
using Nebula.World;

namespace Tellatia
{
    /// <summary>
    /// Draws each planet of the system the local player is in as a lit sphere at its
    /// position in the system's grid.
    ///
    /// One shared unit sphere mesh scaled per planet. The renderers use a custom-provided
    /// light probe, set per renderer by a MaterialPropertyBlock carrying the scene's
    /// ambient probe at <see cref="AmbientShare"/>. The tint is
    /// <see cref="PlanetVariation.SphereColor"/> when the planet has a variation,
    /// otherwise the biome's SphereColor (gray without one). Hidden outside a system.
    /// </summary>
    public sealed class SpacePlanets : MonoBehaviour
    {
        [Tooltip("Material of the spheres (Assets/Tellatia/Materials/PlanetSphere.mat), tinted per planet from its biome.")]
        public Material SphereMaterial;

        const int Segments = 96;
        const int Rings = 48;
        const float AmbientShare = 0.3f;
        /// <summary>
        /// Looked up once; the per-planet tint in Build writes this property through each
        /// renderer's MaterialPropertyBlock, so the material itself is never changed or copied.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        GameObject _root;
        GalaxySystem _system; // system currently drawn
        PlanetRef[] _planets;
        Transform[] _spheres;
        MeshRenderer[] _renderers;
        Mesh _mesh;
        MaterialPropertyBlock _block;
        /// <summary>
        /// One-element array because CopySHCoefficientArraysFrom takes an array; reused every frame
        /// so LateUpdate allocates nothing.
        /// </summary>
        readonly SphericalHarmonicsL2[] _sh = new SphericalHarmonicsL2[1];

        /// <summary>True while the planet spheres are drawn — the local player is inside a system.</summary>
        public bool Showing => _root != null && _root.activeSelf;

        void LateUpdate()
        {
            NebulaClient client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            NetworkIdentity self = client != null ? client.LocalPlayer : null;   // my own entity
            GalaxySystem system = self != null ? Galaxy.SpaceOf(self.ScopeKey) : null;
            // The live grid of that system; null outside a system.
            RuntimeGrid grid = system != null ? NebulaChunks.GridFor(system.SpaceKey) : null;

            // A null grid covers every case: no client, no local player, no system for its scope
            // key, or no live grid for the system.
            if (grid == null) // toggle only when the state changes
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }

            // (Re)build when entering a different system than the one drawn.
            if (_root == null || _system != system) Build(system);

            // Ambient only, scaled down to AmbientShare.
            var sh = RenderSettings.ambientProbe * AmbientShare;
            // Scaling the probe multiplies every coefficient, so a share of 0.3 leaves the spheres
            // at 30% of the scene's ambient.
            _sh[0] = sh;

            // Every frame: planet marker → frame position, and the ambient into each block.
            for (int i = 0; i < _spheres.Length; i++)
            {
                _spheres[i].position = SystemLayout.ToFrame(grid, SystemLayout.MarkerAbsolute(_planets[i]));
                // Read the renderer's own block first so the tint set in Build survives; only the
                // SH coefficients are replaced.
                _renderers[i].GetPropertyBlock(_block);
                _block.CopySHCoefficientArraysFrom(_sh);
                _renderers[i].SetPropertyBlock(_block);
            }

            // Shown only after the positions and ambient are set, so the spheres never appear for
            // a frame at stale places.
            if (!_root.activeSelf) _root.SetActive(true);
        }

        void Build(GalaxySystem system)
        {
            // A rebuild replaces the whole hierarchy; destroying the old root also removes its
            // children, so no planet of the previous system remains.
            if (_root != null) Destroy(_root);

            _system = system;
            _root = new GameObject("Space planets");

            _block ??= new MaterialPropertyBlock();

            // The mesh does not depend on the system, so it is built once and shared by every
            // planet of every system.
            if (_mesh == null) _mesh = BuildSphereMesh(Segments, Rings);

            _planets = new PlanetRef[system.Planets.Count];
            for (int i = 0; i < _planets.Length; i++) _planets[i] = system.Planets[i].Ref;

            _spheres = new Transform[_planets.Length];
            _renderers = new MeshRenderer[_spheres.Length];
            for (int i = 0; i < _spheres.Length; i++)
            {
                GameObject go = new GameObject("planet " + _planets[i].Name);
                go.transform.SetParent(_root.transform, false);
                // The mesh spans -0.5..0.5, so the scale is the diameter.
                go.transform.localScale = Vector3.one * 1800f;

                go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = SphereMaterial; // tint set per renderer below
                // No shadows and no reflection probes for the spheres.
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Custom-provided probe: the ambient is set per renderer in LateUpdate.
                r.lightProbeUsage = LightProbeUsage.CustomProvided;

                // Tint: the planet's variation color, else its biome's, else gray.
                PlanetBiome biome = SystemLayout.Biome(_planets[i]);
                // The block is shared by all renderers, so clear it before each planet or the
                // previous planet's values would carry over.
                _block.Clear();
                PlanetVariation variation = SystemLayout.VariationOf(_planets[i]);
                _block.SetColor(BaseColorId, variation != null ? variation.SphereColor : (biome != null ? biome.SphereColor : Color.gray));
                r.SetPropertyBlock(_block);

                _spheres[i] = go.transform;
                _renderers[i] = r;
            }

            // The spheres are still built without a material, so the warning is given at every
            // rebuild rather than stopping it.
            if (SphereMaterial == null)
                NebulaLog.Warn("[planet] SpacePlanets has no SphereMaterial (run Tellatia > Build World); the planets draw with the default material");
        }

        /// <summary>Unit sphere (diameter 1, positions, normals and uvs) scaled per
        /// planet by the transform.</summary>
        static Mesh BuildSphereMesh(int segments, int rings)
        {
            // One more column than segments: the seam vertices at u = 0 and u = 1 share a position
            // but get different uvs, so the texture wraps without a jump.
            int stride = segments + 1;
            // Rings + 1 rows cover both poles; with 96 segments and 48 rings that is 97 × 49 =
            // 4753 vertices, well under the 65535 limit of 16-bit indices.
            var vertices = new Vector3[stride * (rings + 1)];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];

            for (int ri = 0; ri <= rings; ri++)
            {
                float v = (float)ri / rings;              // latitude 0..1, pole to pole
                float phi = v * Mathf.PI;
                float y = Mathf.Cos(phi), r = Mathf.Sin(phi);
                for (int si = 0; si <= segments; si++)
                {
                    float u = (float)si / segments;       // longitude 0..1 over the full circle
                    float theta = u * Mathf.PI * 2f;
                    var p = new Vector3(r * Mathf.Cos(theta), y, r * Mathf.Sin(theta));

                    int i = ri * stride + si;
                    vertices[i] = p * 0.5f;               // diameter 1 (radius 0.5)
                    normals[i] = p;                       // unit sphere surface: position == normal
                    uvs[i] = new Vector2(u, 1f - v);
                }
            }

            // Two triangles per quad: 96 × 48 × 6 = 27648 indices.
            var triangles = new int[segments * rings * 6];
            int t = 0;
            for (int ri = 0; ri < rings; ri++)
                for (int si = 0; si < segments; si++)
                {
                    // a and b lie on ring ri, c and d on the next ring toward the other pole; at
                    // the poles one triangle of each quad collapses to zero area.
                    int a = ri * stride + si;
                    int b = a + 1;
                    int c = a + stride;
                    int d = c + 1;
                    // This winding makes the outside faces the front faces, so back-face culling
                    // hides the inside.
                    triangles[t++] = a; triangles[t++] = b; triangles[t++] = c;
                    triangles[t++] = b; triangles[t++] = d; triangles[t++] = c;
                }

            var mesh = new Mesh
            {
                name = "planet sphere",
                vertices = vertices,
                normals = normals,
                uv = uvs,
                triangles = triangles,
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        void OnDestroy()
        {
            if (_root != null) Destroy(_root);     // also destroys the sphere renderers
            // The mesh is created in code and not owned by any renderer, so it has to be destroyed
            // here or it would leak.
            if (_mesh != null) Destroy(_mesh);
        }
    }
}

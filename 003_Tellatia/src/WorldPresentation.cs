using Nebula;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Tellatia
{
    /// <summary>
    /// Paints the screen for the place the local player is in: the biome's sky, fog and light, and
    /// its post-processing volume. A dungeon's biome wins over the system layout's.
    ///
    /// The skybox and far clip the scene authored at load are the fallback look: a place without a
    /// biome keeps the current look.
    /// </summary>
    public sealed class WorldPresentation : MonoBehaviour
    {
        const float LookPriority = 10f;

        // Shader globals: the sun's direction, and how dark the shade side is.
        static readonly int SunDirectionId = Shader.PropertyToID("_HoloSunDirection");
        static readonly int ShadeDarkenId = Shader.PropertyToID("_HoloShadeDarken");

        // A procedural sky's tint properties (gradient sky and ground, and the sun disc),
        // recolored by the planet's variation (see VariedSky below).
        static readonly int ZenithId = Shader.PropertyToID("_ZenithColor");
        static readonly int HorizonId = Shader.PropertyToID("_HorizonColor");
        static readonly int GroundId = Shader.PropertyToID("_GroundColor");
        static readonly int SkySunId = Shader.PropertyToID("_SunColor");

        string _scope;
        bool _captured;
        Material _sceneSkybox;
        float _sceneFarClip;
        Camera _camera;
        Camera _preparedCamera;
        Light _sun;
        Volume _look;

        /// <summary>The scope the current look was painted for.</summary>
        public string PaintedScope => _scope ?? "";

        void Update()
        {
            // Camera.main can change or vanish after scene loads; each new instance is prepared
            // once.
            var cam = Camera.main;
            if (cam != _preparedCamera && cam != null) PrepareCamera(cam);

            var client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            var player = client != null ? client.LocalPlayer : null;
            if (player == null) return;

            string scope = player.ScopeKey ?? "";
            // Paints again only when the scope or camera changes, not every frame.
            if (scope == _scope && cam == _camera) return;

            // Capture runs before the first paint so the fallback is the scene's own look, not a
            // biome's.
            Capture(cam);

            _scope = scope;
            _camera = cam;
            PlanetBiome dungeonBiome = Dungeons.BiomeOf(scope);
            // A dungeon biome takes no planet variation; the variation belongs to the system
            // layout's biome.
            Paint(dungeonBiome != null ? dungeonBiome : SystemLayout.BiomeOf(scope),
                dungeonBiome != null ? null : SystemLayout.VariationOf(scope));
        }

        /// <summary>
        /// The camera asks for post-processing and anti-aliasing, once per camera instance.
        /// </summary>
        void PrepareCamera(Camera cam)
        {
            _preparedCamera = cam;

            var data = cam.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            // WebGL gets FXAA, other platforms SMAA.
            data.antialiasing = Application.platform == RuntimePlatform.WebGLPlayer
                ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            data.antialiasingQuality = AntialiasingQuality.High;
        }

        /// <summary>
        /// The fallback look, taken once from the loaded scene: its skybox, the camera's far clip, and
        /// the first active directional light as the sun.
        /// </summary>
        void Capture(Camera cam)
        {
            if (_captured || cam == null) return;
            _captured = true;

            _sceneSkybox = RenderSettings.skybox;
            _sceneFarClip = cam.farClipPlane;

            // Only the first active directional light becomes the sun; inactive lights are
            // skipped.
            foreach (var light in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
            {
                if (light.type != LightType.Directional) continue;
                _sun = light;
                break;
            }
        }

        /// <summary>
        /// Dresses the camera and renders for <paramref name="biome"/> (null: keep the current look).
        /// </summary>
        void Paint(PlanetBiome biome, PlanetVariation variation)
        {
            if (biome == null)
            {
                NebulaLog.Info($"[planet] no biome for '{_scope}': keeping the current look");
                return;
            }

            // The volume is made once and reused, parented to this object so it goes with it.
            if (_look == null)
            {
                var host = new GameObject("Place look");
                host.transform.SetParent(transform, false);
                _look = host.AddComponent<Volume>();
                _look.isGlobal = true;
                _look.priority = LookPriority;
            }

            Apply(biome, variation, _camera, _sun, _look, _sceneSkybox, _sceneFarClip);
            NebulaLog.Info($"[planet] painting '{_scope}' with the {biome.name} biome"
                + (variation == null ? "" : " (varied)"));
        }

        /// <summary>
        /// Applies <paramref name="biome"/> to the screen: <paramref name="camera"/>'s clear and far plane,
        /// the fog, <paramref name="sun"/>'s light, the ambient light, and <paramref name="look"/>'s
        /// post-processing volume. A null biome sky falls back to <paramref name="fallbackSkybox"/>;
        /// <paramref name="fallbackFarClip"/> stands when the biome sets no far clip (0).
        /// </summary>
        public static void Apply(PlanetBiome biome, Camera camera, Light sun, Volume look,
            Material fallbackSkybox, float fallbackFarClip) =>
            Apply(biome, null, camera, sun, look, fallbackSkybox, fallbackFarClip);

        public static void Apply(PlanetBiome biome, PlanetVariation variation, Camera camera, Light sun, Volume look,
            Material fallbackSkybox, float fallbackFarClip)
        {
            Material skybox = biome.Skybox != null ? biome.Skybox : fallbackSkybox;
            // The variation only recolors a biome's own sky; a fallback sky is left as authored.
            if (variation != null && biome.Skybox != null) skybox = VariedSky(biome.Skybox, variation);
            Color skyColor = variation != null ? variation.SkyColor : biome.SkyColor;
            Color fogColor = variation != null ? variation.FogColor : biome.FogColor;
            float fogDensity = variation != null ? variation.FogDensity : biome.FogDensity;
            Color sunColor = variation != null ? variation.SunColor : biome.SunColor;
            Vector2 sunAngles = variation != null ? variation.SunAngles : biome.SunAngles;

            RenderSettings.skybox = skybox;
            if (camera != null)
            {
                camera.clearFlags = skybox != null ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
                camera.backgroundColor = skyColor;
                camera.farClipPlane = biome.CameraFarClip > 0f ? biome.CameraFarClip : fallbackFarClip;
            }

            // A density of 0 or less turns fog off, with its settings still written.
            RenderSettings.fog = fogDensity > 0f;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogDensity = fogDensity;

            if (sun != null)
            {
                sun.color = sunColor;
                sun.intensity = biome.SunIntensity;
                sun.shadowStrength = biome.ShadowStrength;
                // The 180° turn on the yaw sets the light's facing from the biome's sun angles.
                sun.transform.rotation = Quaternion.Euler(sunAngles.x, sunAngles.y + 180f, 0f);
                RenderSettings.sun = sun;
            }

            // The direction towards the sun, with w = 1; zero when there is no sun.
            Shader.SetGlobalVector(SunDirectionId, sun != null
                ? (Vector4)(-sun.transform.forward) + new Vector4(0f, 0f, 0f, 1f) : Vector4.zero);

            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = variation != null ? variation.AmbientSky : biome.AmbientSky;
            RenderSettings.ambientEquatorColor = variation != null ? variation.AmbientEquator : biome.AmbientEquator;
            RenderSettings.ambientGroundColor = variation != null ? variation.AmbientGround : biome.AmbientGround;
            RenderSettings.reflectionIntensity = biome.ReflectionIntensity;

            Shader.SetGlobalFloat(ShadeDarkenId, biome.ShadeDarken);

            if (look != null)
            {
                look.sharedProfile = biome.Look;
                // A biome without a look profile disables the volume instead of keeping the
                // previous one.
                look.enabled = biome.Look != null;
            }
        }

        // One private copy of the shared procedural sky material, recolored per planet, so the shared
        // asset is never mutated at runtime.
        static Material _variedSky;

        /// <summary>
        /// <paramref name="sky"/>'s gradient and sun tints recolored by <paramref name="variation"/>.
        /// When the copy is missing or of a different shader, it is rebuilt from the source; the
        /// source's properties are then copied onto it before the tints change.
        /// </summary>
        static Material VariedSky(Material sky, PlanetVariation variation)
        {
            // One copy serves every planet, so it is rebuilt only when the source shader changes.
            if (_variedSky == null || _variedSky.shader != sky.shader)
            {
                if (_variedSky != null)
                {
                    // Destroy is deferred and needs play mode; in the editor the copy is destroyed
                    // at once.
                    if (Application.isPlaying) Object.Destroy(_variedSky);
                    else Object.DestroyImmediate(_variedSky);
                }
                _variedSky = new Material(sky) { name = "Varied sky", hideFlags = HideFlags.DontSave };
            }
            // Copying every time resets the tints before recoloring, so a previous planet's hue is
            // never left behind.
            _variedSky.CopyPropertiesFromMaterial(sky);

            // Each tint is read optional: a sky of another shader keeps its own colors.
            int[] tints = { ZenithId, HorizonId, GroundId };
            foreach (int tint in tints)
            {
                if (sky.HasColor(tint)) _variedSky.SetColor(tint, PlanetVariation.TurnHue(sky.GetColor(tint), variation.Hue));
            }
            if (sky.HasColor(SkySunId))
                _variedSky.SetColor(SkySunId, PlanetVariation.StarLit(sky.GetColor(SkySunId), variation.StarColor, variation.StarTint));
            return _variedSky;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Nebula;
using Nebula.World;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Tellatia
{
    /// <summary>
    /// One pulse, reduced: the outcome, how much is taken, and the state the
    /// node ends the pulse in. <see cref="Take"/> only means something when
    /// the outcome is <see cref="MineOutcome.Yield"/>.
    /// </summary>
    public readonly struct MinePlan
    {
        public readonly MineOutcome Outcome;
        public readonly int Take;
        public readonly ObjectState Next;

        public MinePlan(MineOutcome outcome, int take, ObjectState next)
        {
            Outcome = outcome;
            Take = take;
            Next = next;
        }

        public override string ToString()
        {
            if (Outcome != MineOutcome.Yield) return Outcome.ToString();
            return $"take {Take}, then {Next}";
        }
    }

    /// <summary>
    /// Rules and texts for mining resource nodes.
    /// </summary>
    public static class Mining
    {
        public const float Range = 20f;

        public const int UnitsPerSecond = 4;

        /// <summary>
        /// Units per pulse, never below 1. For example, 4 / 4 rounds to 1. Math.Round goes to even,
        /// so 2 / 4 = 0.5 rounds to 0 and 1 / 4 = 0.25 rounds to 0; the floor lifts both back to 1.
        /// </summary>
        public static int UnitsPerPulse => Math.Max(1,
            (int)Math.Round(UnitsPerSecond / 4d));

        public const float PulseSeconds = 0.25f;

        public const float WriteTimeoutSeconds = 2f;

        /// <summary>Scale and shade of a depleted node.</summary>
        public const float DepletedScale = 0.65f;
        public const float DepletedShade = 0.35f;

        public const string MineVerb = "Mine";
        public const string HarvestVerb = "Harvest";

        public const string MinedTitle = "Mined";
        public const string HarvestedTitle = "Harvested";

        /// <summary>The running total: resource name and count.</summary>
        public const string TallyFormat = "{0}: {1}";

        public const string DepletedFormat = "Depleted. Grows back in {0} min";
        public const string DepletedText = "Depleted";

        public const string InventoryFullTitle = "Inventory full";

        /// <summary>Plants are harvested, everything else is mined.</summary>
        public static string VerbFor(ResourceNodeKind kind) =>
            kind == ResourceNodeKind.Plant ? HarvestVerb : MineVerb;

        public static string TitleFor(ResourceNodeKind kind) =>
            kind == ResourceNodeKind.Plant ? HarvestedTitle : MinedTitle;

        /// <summary>
        /// What a node holds — the stored state while it is live, else the
        /// node's own yield.
        /// </summary>
        public static int Remaining(ObjectState? state, int @yield, long nowUnixMs)
        {
            // A live state is capped at the yield, and a negative yield counts as 0, so the cast
            // back to int cannot overflow. A null or lapsed state reads as a full node: yield 30
            // with an expired state of 5 gives 30.
            return state is ObjectState s && s.IsLiveAt(nowUnixMs)
                ? (int)Math.Min((uint)Math.Max(0, @yield), s.Value)
                : @yield;
        }

        /// <summary>
        /// What a pulse asks for: as much of <paramref name="want"/> as the
        /// backpack has <paramref name="fit"/> of room for and the node still
        /// has, and the state it leaves behind, expiring after
        /// <paramref name="regrowMs"/>.
        /// </summary>
        /// <remarks>
        /// An empty node is reported before a full backpack.
        /// </remarks>
        public static MinePlan Plan(ObjectState? seen, int @yield, int want, int fit,
                                    long nowUnixMs, long regrowMs)
        {
            int remaining = Remaining(seen, @yield, nowUnixMs);
            // This is checked before the backpack, so a depleted node never reports Full. Neither
            // refusal carries a next state.
            if (remaining <= 0) return new MinePlan(MineOutcome.Depleted, 0, default);
            if (fit <= 0)       return new MinePlan(MineOutcome.InventoryFull,     0, default);

            int take = Math.Min(Math.Min(want, fit), remaining);
            // A want of zero or less lands here and reads as Full.
            if (take <= 0)      return new MinePlan(MineOutcome.InventoryFull,     0, default);

            // The stored count is what is left after the take. It expires at least 1 ms after now,
            // even when regrowMs is zero or negative. For example, remaining 10, want 4 and fit 3
            // give a take of 3 and a state of 7 expiring at now + regrowMs.
            return new MinePlan(MineOutcome.Yield, take, new ObjectState(
                (uint)(remaining - take), nowUnixMs + Math.Max(1, regrowMs)));
        }

        /// <summary>
        /// Minutes until the state expires — rounded up, so nothing ever
        /// reads as "grows back in 0". Zero once the state has lapsed or
        /// does not expire.
        /// </summary>
        public static int MinutesUntil(ObjectState state, long nowUnixMs)
        {
            // A state that never expires, or has already lapsed, has no countdown to show.
            if (!state.Expires || state.ExpiresAtUnixMs <= nowUnixMs) return 0;
            // Ceiling division: 61 000 ms left gives (61 000 + 59 999) / 60 000 = 2 minutes, and 1
            // ms left gives 1.
            return (int)Math.Max(1, (state.ExpiresAtUnixMs - nowUnixMs + 59_999) / 60_000);
        }

        /// <summary>
        /// What a dig that found the node depleted says: how long until
        /// there is anything to take.
        /// </summary>
        public static string DepletedRefusal(ObjectState state, long nowUnixMs)
        {
            int minutes = MinutesUntil(state, nowUnixMs);
            // Zero minutes means there is no regrow time to show, so the count is left out rather
            // than shown as 0.
            return minutes <= 0
                ? DepletedText
                : string.Format(CultureInfo.InvariantCulture, DepletedFormat, minutes);
        }

        /// <summary>
        /// The tally line, formatted with the invariant culture.
        /// </summary>
        public static string Tally(string resourceName, int count) =>
            string.Format(CultureInfo.InvariantCulture, TallyFormat, resourceName, count);
    }

    /// <summary>
    /// The drawn form of the mining laser: a flickering beam from the muzzle
    /// to whatever the ray strikes, a glow and a light where it lands, sparks
    /// flung off the surface normal and drifting dust, with a hum at the
    /// muzzle and a sizzle at the strike.
    /// </summary>
    public sealed class MiningLaserView : MonoBehaviour
    {
        /// <summary>
        /// Channels above 1 make these HDR colours.
        /// </summary>
        public static readonly Color BeamColor = new(2.4f, 0.9f, 0.25f, 0.9f);
        public static readonly Color SparkColor = new(2.2f, 1.2f, 0.4f, 1f);
        public static readonly Color DustColor = new(0.55f, 0.5f, 0.45f, 0.55f);

        [Tooltip("Material for the beam and the glow (an unlit URP material; the shot tracer's). Empty = a plain unlit material made at runtime.")]
        public Material BeamMaterial;

        private const float Width = 0.04f;
        private const float GlowSize = 0.22f;
        private const float WhineVolume = 0.3f;
        private const float SizzleVolume = 0.45f;

        private const float MuzzleSize = 0.07f;

        private const float LightRange = 4f;
        private const float LightIntensity = 2.5f;

        /// <summary>Seconds between puffs of dust.</summary>
        private const float DustEvery = 0.09f;

        private readonly Dictionary<PlayerController, Beam> _beams = new();
        private readonly List<PlayerController> _gone = new();
        /// <summary>
        /// One two-point buffer is shared by all beams. SetPositions copies it, so reusing it every
        /// frame allocates nothing.
        /// </summary>
        private readonly Vector3[] _points = new Vector3[2];

        private Material _runtimeMaterial;
        private Material _sparkMaterial;
        private Mesh _glowMesh;
        private MaterialPropertyBlock _block;

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// The first point is the muzzle. The beam is half width there and full width at the
        /// strike, 0.02 to 0.04 before flicker.
        /// </summary>
        private static readonly AnimationCurve WidthCurve = new(
            new Keyframe(0f, 0.5f), new Keyframe(1f, 1f));

        private sealed class Beam
        {
            public GameObject Root;
            public LineRenderer Line;
            public Transform Glow;
            public Transform Muzzle;
            public Light Light;
            public ParticleSystem Sparks;
            public AudioSource Whine;
            public AudioSource Sizzle;
            public Vector3 From;
            public bool Seen;
            /// <summary>
            /// Records whether the firing pawn belongs to the local player, for the stop cue after
            /// the pawn is gone.
            /// </summary>
            public bool Own;
            public float NextDust;
        }

        private void Start()
        {
            // A dedicated host has nothing to draw a beam on.
            if (!NebulaRuntime.IsClient)
            {
                // While disabled, LateUpdate never runs and the property block is never made.
                enabled = false;
                return;
            }

            _block = new MaterialPropertyBlock();
        }

        private void OnDestroy()
        {
            foreach (Beam beam in _beams.Values)
            {
                if (beam.Root != null) Object.Destroy(beam.Root);
            }

            _beams.Clear();

            if (_runtimeMaterial != null) Object.Destroy(_runtimeMaterial);
            if (_sparkMaterial != null) Object.Destroy(_sparkMaterial);
        }

        private void LateUpdate()
        {
            // Mark and sweep: every beam starts unseen, firing pawns mark theirs, and the rest are
            // torn down below.
            foreach (Beam beam in _beams.Values) beam.Seen = false;

            foreach (PlayerController pawn in PlayerController.All)
            {
                // A destroyed, despawned or idle pawn leaves its beam unseen, so the sweep removes
                // it.
                if (pawn == null || !pawn.IsSpawned || !pawn.IsMiningLaserFiring)
                    continue;

                if (!_beams.TryGetValue(pawn, out Beam beam))
                    _beams[pawn] = beam = Create(pawn);

                beam.Seen = true;
                Draw(beam, pawn);
            }

            _gone.Clear();
            foreach (KeyValuePair<PlayerController, Beam> pair in _beams)
            {
                if (pair.Value.Seen)
                    continue;
                // The stop cue plays at the last drawn muzzle position, since the pawn may no
                // longer exist.
                GameAudio.Play(GameAudio.MiningStop, pair.Value.From,
                               pair.Value.Own, 0.35f, 2f, 30f, 1f);

                if (pair.Value.Root != null) Object.Destroy(pair.Value.Root);
                // Removal waits until the loop ends, because a Dictionary cannot change while it
                // is enumerated.
                _gone.Add(pair.Key);
            }

            foreach (PlayerController pawn in _gone)
                _beams.Remove(pawn);
        }

        private Beam Create(PlayerController pawn)
        {
            GameObject go = new($"Mining laser ({pawn.PlayerName.Value})");
            go.transform.SetParent(transform, false);

            Beam beam = new()
            {
                Root = go,
                Own = pawn.IsOwner
            };

            // --- Tube build ------------------------------------------------
            beam.Line = go.AddComponent<LineRenderer>();
            beam.Line.sharedMaterial = Material();
            beam.Line.positionCount = _points.Length;
            beam.Line.widthMultiplier = Width;
            beam.Line.widthCurve = WidthCurve;
            // Round the silhouette's ends so the line never reads as a hard cap.
            beam.Line.numCapVertices = 2;
            beam.Line.shadowCastingMode = ShadowCastingMode.Off;
            beam.Line.receiveShadows = false;
            beam.Line.useWorldSpace = true;
            Tint(beam.Line, BeamColor);

            // --- Glow: a sphere bloom at the strike ------------------------
            GameObject glow = new("glow");
            glow.transform.SetParent(go.transform, false);
            glow.AddComponent<MeshFilter>().sharedMesh = GlowMesh();
            MeshRenderer glowRenderer = glow.AddComponent<MeshRenderer>();
            glowRenderer.sharedMaterial = Material();
            glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
            glowRenderer.receiveShadows = false;
            Tint(glowRenderer, BeamColor);
            beam.Glow = glow.transform;

            // --- Sparks: the contact particles, flung off the cut face ------
            beam.Sparks = CreateSparks(go.transform);

            // --- Muzzle: the same bloom, fixed at the muzzle ---------------
            GameObject muzzle = new("muzzle");
            muzzle.transform.SetParent(go.transform, false);
            muzzle.AddComponent<MeshFilter>().sharedMesh = GlowMesh();
            MeshRenderer muzzleRenderer = muzzle.AddComponent<MeshRenderer>();
            muzzleRenderer.sharedMaterial = Material();
            muzzleRenderer.shadowCastingMode = ShadowCastingMode.Off;
            muzzleRenderer.receiveShadows = false;
            Tint(muzzleRenderer, BeamColor);
            beam.Muzzle = muzzle.transform;

            // The hot spot's light rides on the glow.
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = LightRange;
            light.intensity = LightIntensity;
            light.shadows = LightShadows.None;
            beam.Light = light;

            GameObject hum = new("hum");
            hum.transform.SetParent(go.transform, false);
            beam.Whine = GameAudio.AddSource(hum, GameAudio.MiningHum, WhineVolume,
                                             !pawn.IsOwner, 2f, 35f, true);
            if (beam.Whine != null)
                beam.Whine.Play();

            // The sizzle starts at a random point of its loop.
            GameObject sizzle = new("sizzle");
            sizzle.transform.SetParent(go.transform, false);
            beam.Sizzle = GameAudio.AddSource(
                sizzle, GameAudio.MiningSizzle, SizzleVolume, true, 1.5f, 25f, true);
            if (beam.Sizzle != null)
            {
                // The sizzle starts at a random point so several beams do not sizzle in phase.
                // Random.Range with ints excludes the upper bound, so the offset stays inside the
                // clip.
                beam.Sizzle.timeSamples = UnityEngine.Random.Range(0, beam.Sizzle.clip.samples);
                beam.Sizzle.Play();
            }

            GameAudio.Play(GameAudio.MiningStart,
                           pawn.TractorMuzzle(pawn.IsOwner ? pawn.ViewPitch : pawn.AimPitch.Value),
                           pawn.IsOwner, 0.4f, 2f, 30f, 1f);

            return beam;
        }

        private ParticleSystem CreateSparks(Transform parent)
        {
            GameObject go = new("sparks");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A freshly added particle system plays by default. Stopping and clearing it keeps it
            // idle until Draw plays it at a strike.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            main.startColor = SparkColor;
            main.gravityModifier = 1.4f;
            // In world space, sparks already flung stay where they are when the beam moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 55 a second, each living at most 0.4 s, about 22 sparks are alive at once, well
            // under this cap.
            main.maxParticles = 80;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 55f;

            // A cone that Draw aims along the surface normal, so the sparks
            // fly off the surface.
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 55f;
            shape.radius = 0.03f;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = SparkMaterial();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretched along their velocity, streaks rather than dots.
            renderer.lengthScale = 2.5f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return ps;
        }

        /// <summary>
        /// Point the beam from the muzzle at what the ray strikes, flicker its
        /// width, glow and light, aim the sparks and puff dust. Called every
        /// frame for each firing pawn.
        /// </summary>
        private void Draw(Beam beam, PlayerController pawn)
        {
            float pitch = pawn.IsOwner ? pawn.ViewPitch : pawn.AimPitch.Value;

            Vector3 eye = pawn.EyePosition;
            Vector3 aim = pawn.transform.rotation *
                          Quaternion.Euler(pitch, 0f, 0f) * Vector3.forward;

            Vector3 from = pawn.TractorMuzzle(pitch);

            // The ray starts at the eye and follows the aim, while the beam is drawn from the
            // muzzle. A pawn without an Identity counts as a miss.
            RaycastHit hit = default;
            bool struck = pawn.Identity != null &&
                          pawn.Identity.PhysicsScene.Raycast(eye, aim, out hit, Mining.Range,
                              PlayerController.LevelMask, QueryTriggerInteraction.Ignore);
            // A miss ends the beam at full range along the aim.
            Vector3 to = struck ? hit.point : eye + aim * Mining.Range;

            _points[0] = from;
            _points[1] = to;
            beam.From = from;
            beam.Line.SetPositions(_points);

            // A per-pawn noise seed, so two beams do not flicker in step.
            float seed = (pawn.NetId % 1000ul) * 0.37f;
            // The flicker scales width, glow and light between 0.85 and 1.15. PerlinNoise can
            // stray slightly outside 0 to 1, hence the clamp. The modulo keeps the noise input
            // below 1000 as Time.time grows.
            float flicker = 0.85f + 0.3f * Mathf.Clamp01(
                Mathf.PerlinNoise(Time.time * 23f % 1000f, seed));

            beam.Line.widthMultiplier = Width * flicker;

            beam.Muzzle.position = from;
            beam.Muzzle.localScale = Vector3.one * (MuzzleSize * flicker);

            // No strike within range: the glow goes dark.
            beam.Glow.gameObject.SetActive(struck);
            if (struck)
            {
                // The glow is lifted off the surface along the normal so the sphere does not sink
                // into it.
                beam.Glow.position = to + hit.normal * 0.03f;
                beam.Glow.localScale = Vector3.one * (GlowSize * flicker);
                beam.Light.intensity = LightIntensity * flicker;

                Transform sparks = beam.Sparks.transform;
                sparks.position = to + hit.normal * 0.02f;
                sparks.rotation = Quaternion.LookRotation(hit.normal);
                // Play is called only when stopped, so emission is not restarted every frame.
                if (!beam.Sparks.isEmitting)
                    beam.Sparks.Play();

                // One puff every DustEvery seconds, whatever the frame rate.
                if (Time.time >= beam.NextDust)
                {
                    beam.NextDust = Time.time + DustEvery;
                    GameFx.Emit(GameFx.Style.Dust, to + hit.normal * 0.1f, 1, DustColor, 0.35f, 1.1f,
                                hit.normal * 0.9f + Vector3.up * 0.4f, 0.3f, 0f);
                }
            }
            else if (beam.Sparks.isEmitting)
            {
                // StopEmitting without clearing lets sparks already in flight finish.
                beam.Sparks.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            }

            if (beam.Whine != null)
                beam.Whine.transform.position = from;

            if (beam.Sizzle != null)
            {
                beam.Sizzle.transform.position = to;
                // On a miss the sizzle is muted rather than stopped, so its loop keeps running.
                // Its volume is scaled by GameAudio.Volume.
                beam.Sizzle.volume = struck ? GameAudio.Volume * SizzleVolume : 0f;
            }
        }

        private void Tint(Renderer renderer, Color color)
        {
            // The block is cleared first so no value from the previous renderer carries over. It
            // sets _BaseColor for URP shaders and _Color for the Unlit/Color fallback, while all
            // renderers keep one shared material.
            _block.Clear();
            _block.SetColor(BaseColorId, color);
            _block.SetColor(ColorId, color);
            renderer.SetPropertyBlock(_block);
        }

        /// <summary>The beam material: the assigned one, else a plain unlit one made at runtime.</summary>
        private Material Material()
        {
            if (BeamMaterial != null)
                return BeamMaterial;

            if (_runtimeMaterial == null)
            {
                // This is made once and cached. OnDestroy destroys only this runtime material,
                // never the assigned one.
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ??
                                Shader.Find("Unlit/Color");
                _runtimeMaterial = new Material(shader);
            }

            return _runtimeMaterial;
        }

        /// <summary>The spark material.</summary>
        private Material SparkMaterial()
        {
            if (_sparkMaterial != null)
                return _sparkMaterial;

            // Particle shader for the sparks; fall back to the beam material
            // when absent.
            Shader particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (particleShader == null)
                return Material();

            _sparkMaterial = new Material(particleShader) { name = "Mining sparks" };
            // The base is white so each particle's start colour gives the spark its tint.
            if (_sparkMaterial.HasProperty(BaseColorId))
                _sparkMaterial.SetColor(BaseColorId, Color.white);

            return _sparkMaterial;
        }

        private Mesh GlowMesh()
        {
            if (_glowMesh != null)
                return _glowMesh;

            // A unit sphere, scaled per frame.
            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's mesh is a shared built-in asset, so it outlives the temporary sphere
            // destroyed below.
            _glowMesh = sphere.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(sphere);

            return _glowMesh;
        }
    }

    public enum ResourceNodeKind : byte { Rock, Crystal, Plant }

    /// <summary>
    /// Starts at 1, so zero marks an unset outcome.
    /// </summary>
    public enum MineOutcome : byte { Yield = 1, Depleted = 2, InventoryFull = 3 }
}

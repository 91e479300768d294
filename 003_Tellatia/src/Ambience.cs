/*
 * Each frame Update finds the local player's pawn and scope, works out whether it is on a planet,
 * in space or aboard a ship, and how close it stands to a settlement. From these it sets a target
 * level for each of four looping audio beds, then eases every bed toward its target and starts or
 * stops its source. Animal calls are one-shot sounds placed around the camera on a randomised
 * schedule. Weather particle systems are created the first time a biome needs them, then switched
 * on or off and moved above the camera each frame.
 */
using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    // Ambient sound beds and weather particles for the local player: wind by biome, a drone near
    // towns and in space, occasional animal calls, and snow, ash or sand around the camera.
    public sealed class Ambience : MonoBehaviour
    {
        /// <summary>
        /// Level units per unscaled second, so a bed takes about 2.9 seconds (1 / 0.35) to go from
        /// silent to its full level.
        /// </summary>
        const float FadeRate = 0.35f;
        const float WindSoftLevel = 0.32f;
        const float WindHarshLevel = 0.42f;
        const float TownDroneLevel = 0.3f;
        const float SpaceDroneLevel = 0.18f;
        /// <summary>
        /// Factor applied to every bed while the player is aboard a ship.
        /// </summary>
        const float Muffled = 0.35f;

        NebulaClient _client;
        /// <summary>
        /// Compared with Time.time, so the call schedule follows scaled game time, unlike the town
        /// check and the fades.
        /// </summary>
        float _nextCall;
        float _nextTownCheck;
        /// <summary>
        /// Cached settlement closeness from 0 to 1. Only UpdateTown refreshes it, at most four
        /// times a second.
        /// </summary>
        float _town;
        ParticleSystem _snow;
        ParticleSystem _ash;
        ParticleSystem _embers;
        ParticleSystem _sand;
        /// <summary>
        /// Holds only the beds whose source was created. SetTarget and the fade loop simply skip a
        /// missing bed.
        /// </summary>
        readonly Dictionary<Bed, Loop> _beds = new Dictionary<Bed, Loop>();
        /// <summary>
        /// Reused buffer handed to ClaimTracker.Collect, so a town check does not allocate a new
        /// list.
        /// </summary>
        readonly List<KnownClaim> _claims = new List<KnownClaim>();

        void Start()
        {
            // A disabled component never receives Update, so nothing else in this class runs on a
            // server or without audio.
            if (!NebulaRuntime.IsClient || !GameAudio.Available)
            {
                enabled = false;
                return;
            }
            GameFxLibrary library = GameFx.Library;
            Add(Bed.WindSoft, GameAudio.WindSoft, WindSoftLevel, 1f);
            Add(Bed.WindHarsh, GameAudio.WindHarsh, WindHarshLevel, 1f);
            Add(Bed.TownDrone, library != null ? library.Drone : null, TownDroneLevel, 1f);
            // Both drones share one clip. The space drone plays at 0.7 pitch and a lower full
            // level.
            Add(Bed.SpaceDrone, library != null ? library.Drone : null, SpaceDroneLevel, 0.7f);
            // The first animal call comes no sooner than four seconds after start.
            _nextCall = Time.time + 4f;
        }

        void Add(Bed bed, AudioClip clip, float full, float pitch)
        {
            AudioSource source = GameAudio.AddSource(gameObject, clip, 0f, false, 2f, 40f, true);
            if (source == null) return;
            source.pitch = pitch;
            // Sources begin silent. Update decides when they play.
            source.volume = 0f;
            _beds[bed] = new Loop { Source = source, Full = full };
        }

        void OnDestroy()
        {
            foreach (Loop loop in _beds.Values)
                if (loop.Source != null) Destroy(loop.Source);
            foreach (ParticleSystem system in new[] { _snow, _ash, _embers, _sand })
                if (system != null) Destroy(system.gameObject);
        }

        void Update()
        {
            // Retried every frame for as long as no client has been found.
            if (_client == null)
                _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            NetworkIdentity identity = _client != null ? _client.LocalPlayer : null;
            PlayerController pawn = identity != null ? identity.GetComponent<PlayerController>() : null;
            // Falls back to an empty scope key when there is no pawn, so the layout lookups below
            // always receive a non-null string.
            string scope = pawn != null && pawn.Identity != null ? pawn.Identity.ScopeKey ?? "" : "";
            PlanetRef planet = SystemLayout.PlanetOf(scope);
            bool space = SystemLayout.IsSpace(scope);
            bool inside = pawn != null && pawn.ShipAboard() != null;

            // Zeroing the closeness off-planet stops a stale town value from carrying into space.
            if (planet.IsValid && pawn != null) UpdateTown(pawn, scope);
            else _town = 0f;

            float muffle = inside ? Muffled : 1f;
            float town = planet.IsValid ? _town : 0f;
            PlanetBiome biome = planet.IsValid ? SystemLayout.Biome(planet) : null;
            BiomeWind wind = biome != null ? biome.Wind : BiomeWind.Soft;

            // Worked example: soft-wind biome, town 1, outdoors gives 1 × (1 − 0.5) = 0.5. Aboard
            // a ship the same spot gives 0.35 × 0.5 = 0.175 of the bed's full 0.32.
            SetTarget(Bed.WindSoft, planet.IsValid && wind == BiomeWind.Soft ? muffle * (1f - 0.5f * town) : 0f);
            // Harsh wind is damped less by towns. At town 1 it keeps 60%.
            SetTarget(Bed.WindHarsh, planet.IsValid && wind == BiomeWind.Harsh ? muffle * (1f - 0.4f * town) : 0f);
            SetTarget(Bed.TownDrone, town * muffle);
            bool dungeon = Dungeons.IsRun(scope);
            // Cases are checked in order: space gives 1, a dungeon run gives 0.45, and a windless
            // planet gives 0.7 × (1 − town). At town 0.5 that is 0.35. Any other place gives 0.
            // None of these cases is muffled.
            SetTarget(Bed.SpaceDrone, space ? 1f : dungeon ? 0.45f : planet.IsValid && wind == BiomeWind.None ? 0.7f * (1f - town) : 0f);

            // Unscaled delta time keeps fades moving even when the time scale is zero.
            float fade = Time.unscaledDeltaTime * FadeRate;
            foreach (Loop loop in _beds.Values)
            {
                // At 60 fps each frame moves the level by about 0.0058 toward its target.
                loop.Level = Mathf.MoveTowards(loop.Level, loop.Target, fade);
                float volume = GameAudio.Volume * loop.Full * loop.Level;
                // A bed that is effectively silent, including when GameAudio.Volume is 0, is
                // stopped rather than left playing at zero volume.
                if (volume <= 0.0001f)
                {
                    if (loop.Source.isPlaying) loop.Source.Stop();
                }
                else
                {
                    if (!loop.Source.isPlaying)
                    {
                        // Starting at a random sample means a restarted bed does not always begin
                        // from the clip's start. Mathf.Max keeps the exclusive upper bound at
                        // least 1 for clips with one sample or none.
                        loop.Source.timeSamples = Random.Range(0, Mathf.Max(1, loop.Source.clip.samples - 1));
                        loop.Source.Play();
                    }
                    loop.Source.volume = volume;
                }
            }

            // Calls need a pawn and a biome, and they are never played while aboard.
            if (pawn != null && biome != null && !inside) Calls(biome.Calls, town);
            // Runs even without a biome, so that any running weather is stopped.
            Weather(biome, inside);
        }

        void SetTarget(Bed bed, float target)
        {
            if (_beds.TryGetValue(bed, out Loop loop)) loop.Target = target;
        }

        // How far inside a town the player stands, from 0 outside to 1 well within; checked four
        // times a second.
        void UpdateTown(PlayerController pawn, string scope)
        {
            // Uses unscaled time, so checks continue while the game's time scale is changed.
            if (Time.unscaledTime < _nextTownCheck) return;
            _nextTownCheck = Time.unscaledTime + 0.25f;
            ClaimTracker.Collect(_claims);
            // Converts the pawn position through its scope and the chunk grid into the absolute
            // coordinates that claim X and Z are compared against.
            Vector3 position = SystemLayout.ToAbsolute(NebulaChunks.GridFor(scope), pawn.Identity.ToScope(pawn.transform.position));
            float best = 0f;
            foreach (KnownClaim claim in _claims)
            {
                // Only settlement claims in the player's own scope count.
                if (claim.Kind != ClaimKind.Settlement || claim.Scope != scope) continue;
                float dx = position.x - claim.X;
                float dz = position.z - claim.Z;
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                // Closeness is 1 within 60% of the radius and falls linearly to 0 over a further
                // 40% of the radius plus 40 metres. Example with radius 100: a distance of 60
                // gives 1, 100 gives 1 − 40/80 = 0.5, and 140 or more gives 0.
                float closeness = 1f - Mathf.Clamp01((distance - claim.Radius * 0.6f) / (claim.Radius * 0.4f + 40f));
                // Takes the maximum, so overlapping settlements do not add up past 1.
                best = Mathf.Max(best, closeness);
            }
            _town = best;
        }

        void Calls(BiomeCalls calls, float town)
        {
            if (calls == BiomeCalls.None || Time.time < _nextCall) return;
            Camera cam = Camera.main;
            // Without a camera the timer is not advanced, so the call is retried on the next
            // frame.
            if (cam == null) return;
            bool birds = calls == BiomeCalls.Birds;
            // The next slot is booked before the town test, so calls suppressed in a town still
            // keep their cadence. Birds come every 3–9 s and groans every 7–16 s.
            _nextCall = Time.time + (birds ? Random.Range(3f, 9f) : Random.Range(7f, 16f));
            if (town > 0.7f) return;
            Vector2 direction = Random.insideUnitCircle.normalized;
            float distance = birds ? Random.Range(10f, 28f) : Random.Range(25f, 50f);
            // Birds are placed 10–28 m out and 2–8 m up. Groans are placed 25–50 m out and 0–4 m
            // up, both around the camera.
            Vector3 at = cam.transform.position + new Vector3(direction.x, 0f, direction.y) * distance + Vector3.up * (birds ? Random.Range(2f, 8f) : Random.Range(0f, 4f));
            if (birds)
            {
                // The integer overload of Random.Range excludes its upper bound, so the bird index
                // is 0, 1 or 2.
                GameAudio.PlayAt(GameAudio.Bird(Random.Range(0, 3)), at, 0.22f, 6f, 60f, Random.Range(0.9f, 1.15f));
                return;
            }
            GameAudio.PlayAt(GameAudio.Groan, at, 0.35f, 15f, 120f, Random.Range(0.8f, 1.1f));
        }

        void Weather(PlanetBiome biome, bool inside)
        {
            Camera cam = Camera.main;
            // Being aboard a ship or having no biome forces no weather, which stops every system
            // that is running.
            BiomeWeather weather = biome == null || inside ? BiomeWeather.None : biome.Weather;
            float amount = biome != null ? biome.WeatherAmount : 1f;
            bool snow = weather == BiomeWeather.Snow;
            bool ash = weather == BiomeWeather.Ash;
            bool sand = weather == BiomeWeather.Sand;
            // Systems are created lazily and kept. One that failed to create stays null and is
            // tried again on later frames.
            if (snow && _snow == null) _snow = CreateSnow();
            if (ash && _ash == null)
            {
                _ash = CreateAsh();
                // Embers exist only as the companion of ash and are driven by the same flag.
                _embers = CreateEmbers();
            }
            if (sand && _sand == null) _sand = CreateSand();
            // Rates scale with the biome's weather amount. An amount of 0.5 gives 80 snow
            // particles per second.
            Run(_snow, snow, cam, 160f * amount);
            Run(_ash, ash, cam, 110f * amount);
            Run(_embers, ash, cam, 6f * amount);
            Run(_sand, sand, cam, 220f * amount);
        }

        static void Run(ParticleSystem system, bool on, Camera cam, float rate)
        {
            // A system that was never created has nothing to start or stop.
            if (system == null) return;
            if (on)
            {
                // Unity's module structs are handles, so writing through the copy changes the
                // system itself.
                var emission = system.emission;
                emission.rateOverTime = rate;
            }
            // Keeps the emission box centred 8 m above the camera, so weather surrounds the view
            // wherever it goes.
            if (on && cam != null) system.transform.position = cam.transform.position + Vector3.up * 8f;
            if (on && !system.isEmitting)
            {
                system.Play();
                return;
            }
            // StopEmitting lets particles already alive finish their lifetime instead of vanishing
            // at once.
            if (!on && system.isEmitting) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        ParticleSystem Area(string name, Material material, float rate, int max)
        {
            // The system is created under this object's transform. OnDestroy also destroys each
            // one explicitly.
            ParticleSystem system = GameFx.CreateSystem(name, transform, material, max);
            if (system == null) return null;
            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 44 × 6 × 44 m box that Run places above the camera.
            shape.scale = new Vector3(44f, 6f, 44f);
            var emission = system.emission;
            emission.rateOverTime = rate;
            var main = system.main;
            // With zero start speed, all motion comes from velocity over lifetime and noise.
            main.startSpeed = 0f;
            return system;
        }

        ParticleSystem CreateSnow()
        {
            ParticleSystem system = Area("Snow", GameFx.Soft, 160f, 1600);
            if (system == null) return null;
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 10f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.11f);
            main.startColor = new Color(1f, 1f, 1f, 0.85f);
            // Gravity is off, so the 0.9–1.6 m/s downward velocity alone sets how fast the snow
            // falls.
            main.gravityModifier = 0f;
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
            velocity.y = new ParticleSystem.MinMaxCurve(-1.6f, -0.9f);
            velocity.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.3f;
            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = GameFx.Fade(Color.white, Color.white, 0.1f, 0.85f);
            return system;
        }

        ParticleSystem CreateAsh()
        {
            ParticleSystem system = Area("Ash", GameFx.Soft, 110f, 1200);
            if (system == null) return null;
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            // Start colour is chosen between these two colours, dark grey to warm grey.
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.25f, 0.22f, 0.2f, 0.8f), new Color(0.45f, 0.38f, 0.33f, 0.7f));
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            velocity.y = new ParticleSystem.MinMaxCurve(-0.7f, -0.2f);
            velocity.z = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.8f;
            noise.frequency = 0.5f;
            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = GameFx.Fade(Color.white, Color.white, 0.1f, 0.8f);
            return system;
        }

        ParticleSystem CreateSand()
        {
            ParticleSystem system = Area("Sand", GameFx.Soft, 220f, 1600);
            if (system == null) return null;
            var shape = system.shape;
            // Overrides the 6 m box height set by Area with a thinner 4 m layer.
            shape.scale = new Vector3(44f, 4f, 44f);
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.86f, 0.66f, 0.42f, 0.75f), new Color(0.95f, 0.8f, 0.56f, 0.6f));
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            // Sand drifts 6–10 m/s along x, so over its 2.5–4 s life a grain travels 15–40 m, up
            // to about the width of the box.
            velocity.x = new ParticleSystem.MinMaxCurve(6f, 10f);
            velocity.y = new ParticleSystem.MinMaxCurve(-0.9f, -0.3f);
            velocity.z = new ParticleSystem.MinMaxCurve(1f, 2.5f);
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.6f;
            noise.frequency = 0.7f;
            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = GameFx.Fade(Color.white, Color.white, 0.1f, 0.8f);
            return system;
        }

        ParticleSystem CreateEmbers()
        {
            // Uses the additive material, with a low rate and a cap of 120 particles.
            ParticleSystem system = Area("Embers", GameFx.Additive, 6f, 120);
            if (system == null) return null;
            var main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.06f);
            // The red channel is above 1, so each ember is brighter than the material alone would
            // draw it.
            main.startColor = new Color(2f, 0.7f, 0.2f, 1f);
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            // Unlike ash, embers can drift slightly upward, by as much as 0.5 m/s.
            velocity.y = new ParticleSystem.MinMaxCurve(-0.2f, 0.5f);
            velocity.z = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 1f;
            noise.frequency = 0.6f;
            var color = system.colorOverLifetime;
            color.enabled = true;
            color.color = GameFx.Fade(Color.white, new Color(1f, 0.3f, 0.1f), 0.2f, 0.6f);
            return system;
        }

        /// <summary>
        /// A reference type, so changing a Loop taken from _beds.Values inside the fade loop
        /// updates the stored entry. Level and Target range from 0 to 1 and scale Full.
        /// </summary>
        sealed class Loop
        {
            public AudioSource Source;
            public float Level;
            public float Target;
            public float Full;
        }

        enum Bed
        {
            WindSoft = 0,
            WindHarsh = 1,
            TownDrone = 2,
            SpaceDrone = 3,
        }
    }
}

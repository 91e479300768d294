/*
 * Tracks every spawned ShipController in the scene and turns changes in its state into sounds and
 * particle effects. Ships are found by a scene search every half second and get a per-ship record,
 * which is dropped once the ship is destroyed or despawned. Each LateUpdate, Tick compares the
 * ship's power, landing, gear, ramp, travel phase, scope and position with the values stored on
 * the previous frame, and fires an effect only when one of them changes. Prime seeds those values
 * on first sight, takes the ramp and gear clips so they play from here, and measures the hull that
 * re-entry flames are placed against. Ships hidden during warp have their disabled renderers and
 * lights recorded so they can be restored on show, on removal or on destroy.
 */
using System;
using System.Collections.Generic;
using Nebula;
using QFSW.QC;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Everything a ship does to its surroundings, for every ship in the scene.
    ///
    /// Jump departures and arrivals get a chime and, seen from outside, a flash; the
    /// hyperspace loop builds up through a jump's charge; engine start and stop, landing gear
    /// and the boarding ramp are heard from outside the hull; landings and lift-offs raise
    /// dust; re-entry burns; and other ships in warp are hidden.
    ///
    /// One behaviour for every ship, own or someone else's.  Client-only.
    /// </summary>
    public sealed class ShipEffects : MonoBehaviour
    {
        /// <summary>
        /// Per-ship state kept between frames: the last-seen values that edges are detected
        /// against, the clips and sources taken from the ship, and the flame objects, which are
        /// built on first use.
        /// </summary>
        private sealed class Fx
        {
            public ShipController Ship;
            /// <summary>The primer has run.</summary>
            public bool Seen, Primed;
            /// <summary>
            /// Last-frame values of the ship's flags; a transition is detected when the live value
            /// differs from these.
            /// </summary>
            public bool Powered, Landed, Gear, Ramp;
            public TravelPhase Phase;
            public string Scope;
            public Vector3 Position;
            /// <summary>
            /// Whether the local player was aboard on the last frame; Route uses it to choose
            /// between flat and positional engine sound.
            /// </summary>
            public bool Aboard;
            /// <summary>
            /// Null when the ship has no such controller under EngineSounds, in which case the
            /// hyperspace loop is skipped.
            /// </summary>
            public VattalusEngineSoundController Hyperspace;
            public AudioClip RampOpen, RampClose;
            /// <summary>
            /// Hull extent in ship-local space, used to place the flames and size their glow.
            /// </summary>
            public Bounds Hull;
            /// <summary>
            /// Fractional dust particles carried between frames: for example 0.4 carried plus 0.9
            /// earned gives 1.3, so one mote is emitted and 0.3 is kept.
            /// </summary>
            public float DustDebt;
            public GameObject FlamesRoot;
            public ParticleSystem Flames, Smoke;
            public Light Glow;
            public AudioSource Roar;
            /// <summary>
            /// Time.time until which re-entry flames stay lit after the phase itself has ended.
            /// </summary>
            public float FlamesUntil;
            /// <summary>
            /// Eased flame intensity from 0 to 1, scaling emission, glow and roar volume.
            /// </summary>
            public float FlameLevel;
            public bool Hidden;
            /// <summary>
            /// Each engine source with its original spatialBlend, so Route can put it back when the
            /// player leaves the ship.
            /// </summary>
            public readonly List<(AudioSource Source, float Blend)> Engines = new List<(AudioSource, float)>();
            public readonly List<(Transform Door, AudioClip Open, AudioClip Close)> Legs = new List<(Transform, AudioClip, AudioClip)>();
            /// <summary>
            /// Only what this class switched off, so showing the ship restores these and nothing
            /// else.
            /// </summary>
            public readonly List<Renderer> HiddenRenderers = new List<Renderer>();
            public readonly List<Light> HiddenLights = new List<Light>();
        }

        /// <summary>
        /// Ships are removed only in LateUpdate, after the iteration that finds them gone.
        /// </summary>
        private readonly Dictionary<ShipController, Fx> _ships = new Dictionary<ShipController, Fx>();
        /// <summary>
        /// Reused each frame to collect dead entries, since the dictionary cannot change while it
        /// is being enumerated.
        /// </summary>
        private readonly List<ShipController> _gone = new List<ShipController>();
        /// <summary>
        /// Unscaled time of the next scene search.
        /// </summary>
        private float _nextFind;
        /// <summary>
        /// Looked up on each frame until a client exists, then cached.
        /// </summary>
        private NebulaClient _client;

        // -- Tunables --

        private const float FindEverySeconds = 0.5f;
        /// <summary>
        /// Used as the far distance of the re-entry roar.
        /// </summary>
        private const float ArrivedDistance = 500f;
        private const float FlamesTailSeconds = 3.5f;
        /// <summary>
        /// Altitude above which no dust is blown; dust strength falls linearly to zero at this
        /// height.
        /// </summary>
        private const float DustHeight = 14f;
        /// <summary>
        /// Dust motes per second at zero altitude.
        /// </summary>
        private const float DustPerSecond = 55f;

        /// <summary>Input for the hyperspace loop while a ship is warping.</summary>
        public const float WarpDroneLevel = 0.3f;

        public static readonly Color JumpColor = new Color(0.55f, 0.8f, 1f);
        public static readonly Color FlameLight = new Color(1.0f, 0.5f, 0.15f);

        private void Start()
        {
            // Disabling the component stops LateUpdate, so nothing runs on a non-client or without
            // GameFx.
            if (!NebulaRuntime.IsClient || !GameFx.Available) enabled = false;
        }

        /// <summary>
        /// Tears down flames and shows any hidden ship again, so no ship is left invisible when
        /// this component goes away.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Fx fx in _ships.Values)
            {
                if (fx.FlamesRoot != null) Destroy(fx.FlamesRoot);
                SetHidden(fx, false);
            }
            _ships.Clear();
        }

        private void LateUpdate()
        {
            // The scene search is throttled to every 0.5 s of unscaled time, so it still runs
            // while the time scale is zero.
            if (Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + FindEverySeconds;
                foreach (ShipController ship in FindObjectsByType<ShipController>(FindObjectsSortMode.None))
                {
                    // New ships get a bare record; priming happens on their first Tick.
                    if (ship != null && ship.IsSpawned && !_ships.ContainsKey(ship))
                        _ships[ship] = new Fx { Ship = ship };
                }
            }

            if (_client == null) _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            PlayerController player = _client != null && _client.LocalPlayer != null
                ? _client.LocalPlayer.GetComponent<PlayerController>() : null;
            // Null when there is no local player, so every ship is then treated as seen from
            // outside.
            ShipController aboard = player != null ? player.ShipAboard() : null;

            _gone.Clear();
            foreach (KeyValuePair<ShipController, Fx> pair in _ships)
            {
                ShipController ship = pair.Key;
                // A null key here is a destroyed ship; it is removed after the loop.
                if (ship == null || !ship.IsSpawned) { _gone.Add(ship); continue; }
                Tick(pair.Value, ship == aboard);
            }
            foreach (ShipController ship in _gone)
            {
                // The same cleanup as OnDestroy, for a single ship.
                if (_ships.TryGetValue(ship, out Fx fx))
                {
                    if (fx.FlamesRoot != null) Destroy(fx.FlamesRoot);
                    SetHidden(fx, false);
                }
                _ships.Remove(ship);
            }
        }

        private void Tick(Fx fx, bool aboard)
        {
            ShipController ship = fx.Ship;

            // The first frame on a ship primes the edge state before anything else happens —
            // otherwise a ship that arrives already powered reads as 'started' and fires its
            // transitions out of nothing.
            if (!fx.Primed) Prime(fx, aboard);

            // Boarding or leaving switches engine and roar sources between flat and positional
            // sound.
            if (aboard != fx.Aboard) { fx.Aboard = aboard; Route(fx); }

            Vector3 position = ship.transform.position;
            // A missing identity or scope becomes an empty string, so the comparison with the
            // stored scope stays stable.
            string scope = ship.Identity != null ? ship.Identity.ScopeKey ?? "" : "";
            TravelPhase phase = ship.TravelPhase;

            // A change of scope or a large jump in position since the last frame means the
            // ship was moved somewhere else.
            bool displaced = scope != fx.Scope || (position - fx.Position).sqrMagnitude > 500f * 500f;

            if (displaced)
            {
                // Either the last or the current phase is checked, because the phase may already
                // have moved on by the frame the move is seen.
                if (fx.Phase == TravelPhase.Jumping || phase == TravelPhase.Jumping) JumpArrived(fx, aboard);
                else if (fx.Phase == TravelPhase.ReEntering || phase == TravelPhase.ReEntering) ReEntryArrived(fx, aboard);
            }

            // A departure is not played on a displaced frame, which is handled as an arrival.
            // Charging to Jumping departs, Warping to Jumping does not, and anything to Warping
            // does.
            if (phase != fx.Phase)
            {
                // One departure per jump: a jump straight out of warp does not stage a second.
                if ((phase == TravelPhase.Warping || (phase == TravelPhase.Jumping && fx.Phase != TravelPhase.Warping)) && !displaced)
                    JumpDeparted(fx, aboard);
                fx.Phase = phase;
            }

            // Other ships in warp are hidden; the one we are aboard never is.
            SetHidden(fx, !aboard && InWarp(ship));

            bool powered = ship.IsPowered;
            if (powered != fx.Powered)
            {
                fx.Powered = powered;
                AudioClip clip = powered ? GameAudio.EngineStart : GameAudio.EngineStop;
                // The aboard flag is passed through, so the sound can play differently inside the
                // hull.
                GameAudio.Play(clip, position, aboard, 0.55f, 8f, 120f, 1f);
            }

            bool landed = ship.Landed.Value;
            // A landing change on a displaced frame plays nothing, but the else branch still
            // records it so it does not fire on the next frame.
            if (landed != fx.Landed && !displaced)
            {
                fx.Landed = landed;
                if (TryGround(ship, out Vector3 ground, out PlanetRef planet))
                {
                    // A touchdown raises 45 motes at up to 9 speed, a lift-off 30 at up to 6, and
                    // only where TryGround finds ground.
                    DustBurst(ground, planet, landed ? 45 : 30, landed ? 9f : 6f);
                    if (landed) GameAudio.Play(GameAudio.Touchdown, ground, aboard, 0.7f, 6f, 90f, 1f);
                }
            }
            else fx.Landed = landed;

            // The landing gear, heard at each leg.
            bool gear = ship.GearDown.Value;
            // The gear value is recorded even when displaced; only the sound is suppressed.
            if (gear != fx.Gear)
            {
                fx.Gear = gear;
                if (!displaced)
                {
                    // Each leg plays its own original clip at its own door.
                    foreach ((Transform door, AudioClip open, AudioClip close) in fx.Legs)
                        GameAudio.PlayAt(gear ? open : close, door.position, 0.6f, 3f, 35f, 1f);
                }
            }

            // The boarding ramp.
            bool ramp = ship.Ramp != null && ship.Ramp.Active.Value;
            if (ramp != fx.Ramp)
            {
                fx.Ramp = ramp;
                // The stored clips come from Prime; they are null when the ramp had no door
                // interactable.
                if (!displaced && ship.Ramp != null)
                    GameAudio.PlayAt(ramp ? fx.RampOpen : fx.RampClose, ship.Ramp.transform.position, 0.9f, 3f, 40f, 1f);
            }

            // The hyperspace loop: builds up through a jump's charge, full while jumping,
            // a drone while warping.
            if (fx.Hyperspace != null)
            {
                // Only a charge for a jump or system jump builds up the loop.
                bool charging = phase == TravelPhase.Charging &&
                    (ship.PendingTravelAction == TravelAction.Jump || ship.PendingTravelAction == TravelAction.SystemJump);
                // The loop rises from 0 to 1 over the last 3 seconds of charge: with 1.5 s left, 1
                // - 0.5 = 0.5; with 5 s left the clamp gives 1, so the level is 0.
                float level = charging ? 1f - Mathf.Clamp01(ship.ChargeSecondsLeft / 3f)
                            : phase == TravelPhase.Jumping ? 1f
                            : phase == TravelPhase.Warping ? WarpDroneLevel : 0f;
                fx.Hyperspace.SetInput(level);
            }

            // Dust is blown only while powered and not landed; BlowDust then checks the altitude.
            if (powered && !landed) BlowDust(fx);

            // Flames burn through re-entry and for the tail set by ReEntryArrived or Prime.
            UpdateFlames(fx, phase == TravelPhase.ReEntering || Time.time < fx.FlamesUntil, aboard);

            // Stored last, so the next frame's displacement and edge checks compare against this
            // frame.
            fx.Scope = scope;
            fx.Position = position;
        }

        /// <summary>First frame on a ship: record its baseline, take over its door and gear
        /// sounds, collect its engine sources and hull bounds, and restage a jump arrival or
        /// re-entry that was already under way.</summary>
        private void Prime(Fx fx, bool aboard)
        {
            ShipController ship = fx.Ship;
            // The baseline below mirrors what Tick reads, so the first Tick finds no edges.
            fx.Primed = true;
            fx.Aboard = aboard;
            fx.Powered = ship.IsPowered;
            fx.Landed = ship.Landed.Value;
            fx.Gear = ship.GearDown.Value;
            fx.Ramp = ship.Ramp != null && ship.Ramp.Active.Value;
            fx.Phase = ship.TravelPhase;
            fx.Scope = ship.Identity != null ? ship.Identity.ScopeKey ?? "" : "";
            fx.Position = ship.transform.position;

            // Mute the stock ramp and gear sounds so these are the only voice; their clips
            // are kept and played from here.
            VattalusInteractable door = ship.Ramp != null ? ship.Ramp.Vattalus : null;
            if (door != null)
            {
                // Nulling the interactable's clips after copying them keeps a single voice for the
                // ramp.
                fx.RampOpen = door.activateAudioClip;
                fx.RampClose = door.deactivateAudioClip;
                door.activateAudioClip = null;
                door.deactivateAudioClip = null;
            }
            foreach (VattalusInteractable leg in ship.LandingGear)
            {
                // Null legs are skipped, so the list holds only live transforms.
                if (leg == null) continue;
                fx.Legs.Add((leg.transform, leg.activateAudioClip, leg.deactivateAudioClip));
                leg.activateAudioClip = null;
                leg.deactivateAudioClip = null;
            }

            // Looked up by child name; without it the ship has no engine routing and no hyperspace
            // loop.
            Transform engines = ship.transform.Find("EngineSounds");
            if (engines != null)
            {
                // Inactive children are included, and each original blend is recorded before Route
                // overwrites it.
                foreach (AudioSource source in engines.GetComponentsInChildren<AudioSource>(true))
                    fx.Engines.Add((source, source.spatialBlend));
                Transform hyperspace = engines.Find("HyperspaceSoundController");
                if (hyperspace != null) fx.Hyperspace = hyperspace.GetComponent<VattalusEngineSoundController>();
            }

            // Fallback hull box centred on the ship, kept if no active mesh renderer is found.
            fx.Hull = new Bounds(Vector3.zero, new Vector3(8f, 4f, 14f));
            bool boundsSet = false;
            foreach (MeshRenderer mesh in ship.GetComponentsInChildren<MeshRenderer>(true))
            {
                // An inactive renderer reports empty bounds at the world origin, so it is skipped.
                if (!mesh.gameObject.activeInHierarchy) continue;
                Bounds b = mesh.bounds;
                // Visits the eight corners of the world-space box: bit 0 picks x, bit 1 y, bit 2
                // z, so corner 5 (binary 101) is max x, min y, max z. Each corner is moved into
                // ship-local space.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 world = new Vector3(
                        (corner & 1) == 0 ? b.min.x : b.max.x,
                        (corner & 2) == 0 ? b.min.y : b.max.y,
                        (corner & 4) == 0 ? b.min.z : b.max.z);
                    Vector3 local = ship.transform.InverseTransformPoint(world);
                    // The first corner replaces the fallback instead of merging with it.
                    if (!boundsSet) { fx.Hull = new Bounds(local, Vector3.zero); boundsSet = true; }
                    else fx.Hull.Encapsulate(local);
                }
            }

            // Applied once here so the engine sources are right from the first frame.
            Route(fx);

            // A ship first seen mid-jump gets its arrival, unless the jump is a system jump in
            // flight; a ship first seen re-entering gets the flame tail.
            if (fx.Phase == TravelPhase.Jumping && !InWarp(ship)) JumpArrived(fx, aboard);
            else if (fx.Phase == TravelPhase.ReEntering) fx.FlamesUntil = Time.time + FlamesTailSeconds;
        }

        /// <summary>
        /// Aboard, the sources are made flat (spatialBlend 0) so they are heard at full level
        /// inside the hull; outside they get their original blend back. Sources without a mixer
        /// group are sent to Sfx.
        /// </summary>
        private static void Route(Fx fx)
        {
            foreach ((AudioSource source, float blend) in fx.Engines)
            {
                if (source == null) continue;
                if (source.outputAudioMixerGroup == null) source.outputAudioMixerGroup = GameAudio.Sfx;
                source.spatialBlend = fx.Aboard ? 0f : blend;
                source.dopplerLevel = 0f;
            }
            if (fx.Roar != null) fx.Roar.spatialBlend = fx.Aboard ? 0f : 1f;
        }

        /// <summary>A jump has begun: the chime, and from outside a flash.</summary>
        private static void JumpDeparted(Fx fx, bool aboard)
        {
            // The library may be missing, in which case a null clip is passed to Play.
            GameFxLibrary lib = GameFx.Library;
            ShipController ship = fx.Ship;
            GameAudio.Play(lib != null ? lib.HyperspaceIn : null, ship.transform.position, aboard, 0.7f, 15f, 600f, 1f);
            if (!aboard) Flash(ship, +1f);
        }

        /// <summary>A jump has ended: the chime, and from outside a flash.</summary>
        private static void JumpArrived(Fx fx, bool aboard)
        {
            GameFxLibrary lib = GameFx.Library;
            GameAudio.Play(lib != null ? lib.HyperspaceOut : null, fx.Ship.transform.position, aboard, 0.75f, 15f, 600f, 1f);
            if (!aboard) Flash(fx.Ship, -1f);
        }

        /// <summary>
        /// A direction of +1 starts the motes 10 units behind the ship, flung forward at 140; -1
        /// starts them 10 units ahead, flung backwards.
        /// </summary>
        private static void Flash(ShipController ship, float direction)
        {
            Vector3 position = ship.transform.position;
            Vector3 forward = ship.transform.forward;
            GameFx.Flash(position, JumpColor, 120f, 8f, 0.9f, 40f);

            // A glow, and motes flung along the direction of travel.
            GameFx.Emit(GameFx.Style.Glow, position, 1, new Color(0.8f, 0.9f, 1.4f, 0.9f), 18f, 0.5f, default, 0f, 0f);
            GameFx.Emit(GameFx.Style.Motes, position - forward * direction * 10f, 80,
                new Color(0.6f, 0.9f, 2.2f, 1f), 0.6f, 0.7f, forward * direction * 140f, 10f, 6f);
        }

        private static bool InWarp(ShipController ship)
        {
            // Warping, or a system jump in flight.
            return ship.TravelPhase == TravelPhase.Warping
                || (ship.TravelPhase == TravelPhase.Jumping && ship.PendingTravelAction == TravelAction.SystemJump);
        }

        /// <summary>
        /// Hides a ship and the entities inside it, or shows them again.
        /// </summary>
        /// <remarks>
        /// Only renderers and lights that were enabled are switched off and remembered, so
        /// showing the ship again restores exactly those and leaves anything that was already
        /// off alone.
        /// </remarks>
        private static void SetHidden(Fx fx, bool hide)
        {
            // Called on each frame for each ship, so repeated calls with the same value return
            // here at once.
            if (hide == fx.Hidden) return;
            fx.Hidden = hide;

            if (!hide)
            {
                foreach (Renderer renderer in fx.HiddenRenderers)
                    if (renderer != null) renderer.enabled = true;
                foreach (Light light in fx.HiddenLights)
                    if (light != null) light.enabled = true;
                fx.HiddenRenderers.Clear();
                fx.HiddenLights.Clear();
                return;
            }

            ShipController ship = fx.Ship;
            // On the hide path a destroyed ship has nothing to hide.
            if (ship == null) return;

            // The hull, then everything inside the ship's interior.
            Hide(fx, ship.transform);
            Container cabin = ship.Interior;
            if (cabin != null)
            {
                // The ship's own identity is skipped, since its hull was hidden just above.
                foreach (NetworkIdentity entity in cabin.Entities)
                    if (entity != null && entity != ship.Identity) Hide(fx, entity.transform);
            }
        }

        private static void Hide(Fx fx, Transform root)
        {
            // Without includeInactive, only components on active objects are found and switched
            // off.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled) continue;
                renderer.enabled = false;
                fx.HiddenRenderers.Add(renderer);
            }
            foreach (Light light in root.GetComponentsInChildren<Light>())
            {
                if (!light.enabled) continue;
                light.enabled = false;
                fx.HiddenLights.Add(light);
            }
        }

        private static void ReEntryArrived(Fx fx, bool aboard)
        {
            // The flame tail lasts 3.5 s from now and runs on into the next phase.
            fx.FlamesUntil = Time.time + FlamesTailSeconds;
            GameAudio.Play(GameAudio.ReEntryBoom, fx.Ship.transform.position, aboard, 0.8f, 20f, 800f, 1f);
        }

        // -- Re-entry flames --

        private void UpdateFlames(Fx fx, bool on, bool aboard)
        {
            // The level rises to full in 1 s and falls to zero over 1.5 s; at 60 fps that is +1/60
            // or -1/90 per frame.
            fx.FlameLevel = Mathf.MoveTowards(fx.FlameLevel, on ? 1f : 0f, Time.deltaTime / (on ? 1f : 1.5f));

            // Emission stops at once, but live particles are left to finish; the root is
            // deactivated on a later frame, once both systems are empty.
            if (fx.FlameLevel <= 0f)
            {
                if (fx.FlamesRoot != null && fx.FlamesRoot.activeSelf)
                {
                    fx.Flames.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    fx.Smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    if (fx.Roar != null) fx.Roar.Stop();
                    fx.Glow.enabled = false;
                    if (fx.Flames.particleCount == 0 && fx.Smoke.particleCount == 0) fx.FlamesRoot.SetActive(false);
                }
                return;
            }

            // Flame objects are built on first use and then reused.
            if (fx.FlamesRoot == null) CreateFlames(fx);
            if (!fx.FlamesRoot.activeSelf) fx.FlamesRoot.SetActive(true);

            // Restarts the systems after they were stopped at zero level.
            if (!fx.Flames.isEmitting) { fx.Flames.Play(); fx.Smoke.Play(); }

            float level = fx.FlameLevel;
            ParticleSystem.EmissionModule emission = fx.Flames.emission;
            // For example, 420 flame particles per second at full level and 210 at half.
            emission.rateOverTime = 420f * level;
            ParticleSystem.EmissionModule smoke = fx.Smoke.emission;
            smoke.rateOverTime = 70f * level;

            fx.Glow.enabled = true;
            // Perlin noise keeps the glow flickering between 80% and 100% of 7 times the level.
            fx.Glow.intensity = 7f * level * (0.8f + 0.2f * Mathf.PerlinNoise(Time.time * 9f, 0.3f));
            if (fx.Roar != null)
            {
                if (!fx.Roar.isPlaying) fx.Roar.Play();
                fx.Roar.volume = GameAudio.Volume * 0.85f * level;
            }
        }

        private void CreateFlames(Fx fx)
        {
            ShipController ship = fx.Ship;
            Bounds hull = fx.Hull;

            // A child of the ship, under the hull and biased towards the nose.
            GameObject root = new GameObject("Re-entry flames");
            root.transform.SetParent(ship.transform, false);
            // Placed in ship-local space: centred across the hull, 0.5 above its bottom, and a
            // quarter of its half-length towards the front.
            root.transform.localPosition = new Vector3(hull.center.x, hull.min.y + 0.5f, hull.center.z + hull.extents.z * 0.25f);
            fx.FlamesRoot = root;

            fx.Flames = GameFx.CreateSystem("flames", root.transform, GameFx.Additive, 1500);
            ParticleSystem.MainModule main = fx.Flames.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.85f, 0.55f, 0.9f), new Color(1f, 0.55f, 0.2f, 0.8f));
            Shape(fx.Flames, hull, 1.1f);
            ParticleSystem.VelocityOverLifetimeModule blow = fx.Flames.velocityOverLifetime;
            blow.enabled = true;
            // Velocity is in world space, so flames stream upwards whatever the ship's attitude.
            blow.space = ParticleSystemSimulationSpace.World;
            blow.x = new ParticleSystem.MinMaxCurve(-2f, 2f);
            blow.y = new ParticleSystem.MinMaxCurve(22f, 34f);
            blow.z = new ParticleSystem.MinMaxCurve(-2f, 2f);
            ParticleSystem.ColorOverLifetimeModule cool = fx.Flames.colorOverLifetime;
            cool.enabled = true;
            cool.color = GameFx.Fade(new Color(1f, 0.95f, 0.8f), new Color(0.9f, 0.2f, 0.05f), 0.05f, 0.45f);
            ParticleSystem.SizeOverLifetimeModule grow = fx.Flames.sizeOverLifetime;
            grow.enabled = true;
            grow.size = GameFx.Grow(0.7f, 1.8f);

            fx.Smoke = GameFx.CreateSystem("smoke", root.transform, GameFx.Soft, 400);
            main = fx.Smoke.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(0.22f, 0.2f, 0.19f, 0.45f);
            Shape(fx.Smoke, hull, 1.3f);
            blow = fx.Smoke.velocityOverLifetime;
            blow.enabled = true;
            blow.space = ParticleSystemSimulationSpace.World;
            blow.x = new ParticleSystem.MinMaxCurve(-3f, 3f);
            blow.y = new ParticleSystem.MinMaxCurve(14f, 22f);
            blow.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            cool = fx.Smoke.colorOverLifetime;
            cool.enabled = true;
            cool.color = GameFx.Fade(Color.white, Color.white, 0.1f, 0.4f);
            grow = fx.Smoke.sizeOverLifetime;
            grow.enabled = true;
            grow.size = GameFx.Grow(0.6f, 2.2f);

            // Underglow, so the hull below reads as burning.
            GameObject glow = new GameObject("underglow");
            glow.transform.SetParent(root.transform, false);
            glow.transform.localPosition = Vector3.down * 2f;
            fx.Glow = glow.AddComponent<Light>();
            fx.Glow.type = LightType.Point;
            fx.Glow.color = FlameLight;
            // At least 25, or 1.5 times the hull diagonal on a larger hull.
            fx.Glow.range = Mathf.Max(25f, hull.size.magnitude * 1.5f);
            fx.Glow.shadows = LightShadows.None;
            fx.Glow.enabled = false;

            // Positional unless the player is aboard; Route flips this later when the player
            // boards or leaves.
            fx.Roar = GameAudio.AddSource(root, GameAudio.ReEntryRoar, 0f, !fx.Aboard, 15f, ArrivedDistance, true);
        }

        private static void Shape(ParticleSystem system, Bounds hull, float spread)
        {
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The emission box is the hull width times the spread, 1 unit tall, and three quarters
            // of the hull length times the spread.
            shape.scale = new Vector3(hull.size.x * spread, 1f, hull.size.z * 0.75f * spread);
        }

        // -- Dust --

        /// <summary>Dust blown outward from the ground while a powered ship hovers low; the
        /// lower it is, the more and the stronger.</summary>
        private static void BlowDust(Fx fx)
        {
            float altitude = fx.Ship.Altitude;
            // Out of range the carried debt is dropped, so returning low does not release a stored
            // burst.
            if (altitude < 0f || altitude > DustHeight) { fx.DustDebt = 0f; return; }

            if (!TryGround(fx.Ship, out Vector3 ground, out PlanetRef planet)) return;

            // Linear in height: at altitude 7, strength is 0.5, giving 27.5 motes per second.
            float strength = 1f - altitude / DustHeight;
            fx.DustDebt += Time.deltaTime * DustPerSecond * strength;
            int count = (int)fx.DustDebt;
            if (count <= 0) return;
            // The whole part is emitted and the fraction carried to the next frame.
            fx.DustDebt -= count;

            Color color = DustColorOf(planet);
            // Alpha scales from 40% at the dust height to 100% at the ground.
            color.a *= 0.4f + 0.6f * strength;
            for (int i = 0; i < count; i++)
            {
                Vector2 radial = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 outward = new Vector3(radial.x, 0f, radial.y);
                // Outward speed of 7 to 13 is scaled by 0.5 plus the strength, so motes are up to
                // 1.5 times faster near the ground.
                GameFx.Emit(GameFx.Style.Dust, ground + outward * UnityEngine.Random.Range(1.5f, 4f) + Vector3.up * 0.4f,
                    1, color, UnityEngine.Random.Range(1.4f, 2.8f), 1.6f, outward * UnityEngine.Random.Range(7f, 13f) * (0.5f + strength) + Vector3.up * 0.6f, 1f, 0f);
            }
        }

        /// <summary>A ring of dust at a touchdown or a lift-off.</summary>
        private static void DustBurst(Vector3 ground, PlanetRef planet, int count, float speed)
        {
            Color color = DustColorOf(planet);
            for (int i = 0; i < count; i++)
            {
                Vector2 radial = UnityEngine.Random.insideUnitCircle.normalized;
                Vector3 outward = new Vector3(radial.x, 0f, radial.y);
                GameFx.Emit(GameFx.Style.Dust, ground + outward * UnityEngine.Random.Range(1f, 4f) + Vector3.up * 0.3f,
                    1, color, UnityEngine.Random.Range(1.5f, 3f), 2f,
                    outward * UnityEngine.Random.Range(speed * 0.6f, speed) + Vector3.up * UnityEngine.Random.Range(0.3f, 1.5f), 1f, 0f);
            }
        }

        /// <summary>The ground under a ship: its position less its altitude and the clearance
        /// of its gear or belly.  False away from a planet, where there is nothing to raise dust.</summary>
        private static bool TryGround(ShipController ship, out Vector3 ground, out PlanetRef planet)
        {
            ground = default;
            // Only a scope that maps to a valid planet has ground.
            planet = ship.Identity != null ? SystemLayout.PlanetOf(ship.Identity.ScopeKey) : PlanetRef.None;
            if (!planet.IsValid) return false;

            float altitude = ship.Altitude;
            // A negative altitude yields no ground, matching the early return in BlowDust.
            if (altitude < 0f) return false;

            // The clearance depends on whether the gear is down, so the ground point sits under
            // the gear or under the belly.
            float clearance = ship.GearDown.Value ? ship.GearClearance : ship.BellyClearance;
            ground = ship.transform.position - Vector3.up * (altitude + clearance);
            return true;
        }

        private static Color DustColorOf(PlanetRef planet)
        {
            PlanetBiome biome = SystemLayout.Biome(planet);
            // A pale fallback colour when the planet has no biome.
            return biome != null ? biome.DustColor : new Color(0.92f, 0.94f, 0.98f, 0.55f);
        }
    }
}

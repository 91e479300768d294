using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Floating health bars over the other players' heads (doc/COMBAT.md "the main thing").
    ///
    /// Every player spawns at 100 and drops as they take damage, drawn as a small bar
    /// facing the local camera. Occlusion is tested in the pawn's own physics scene,
    /// where the geometry around its body lives.
    ///
    /// Anti-wallhack: the local player's own body is excluded (you can see it — your gun is
    /// there — but a bar floating above it is information the screen already has); the bars
    /// are only ever drawn for OTHER players, and `MaxDistance` keeps a bar from announcing
    /// someone on the far side of the world.
    ///
    /// The health itself is a `SyncVar` (`PlayerController.Health`, mirrored every tick), so
    /// a worker that never simulates that pawn locally still shows its bar.
    /// </summary>
    public sealed class HealthBars
    {
        /// <summary>Pawns farther than this don't get a bar at all, even if visible.</summary>
        public float MaxDistance = 60f;

        /// <summary>
        /// Crewmates get a much longer bar. Health is hard to keep track
        /// of and the crew is your job — one of your crew wandering off should not silently
        /// stop being shown.
        /// </summary>
        public float CrewMaxDistance = 150f;

        /// <summary>Inside this distance a bar is drawn at full size; beyond it the bar shrinks.</summary>
        public float FullSizeDistance = 10f;

        /// <summary>The smallest a distant (ordinary) bar gets, so it never becomes invisible.</summary>
        public float MinScale = 0.6f;

        /// <summary>Crewmates' bars shrink less — they're the most important ones on screen.</summary>
        public float CrewMinScale = 0.85f;

        /// <summary>
        /// How fast the visible value chases a change, in HP per second. Health never
        /// reads as one bar snapping to another — a hit visibly drains, a heal visibly
        /// fills. Raised from 150: at 150 a 40-point hit cost 0.26 s of bar, which reads
        /// as a stutter since the server's value lands all at once and only then plays
        /// "smoothly". 220 keeps the drain visible while following the real value.
        /// </summary>
        public float TickSpeed = 220f;

        /// <summary>
        /// Seconds a hit holds the bar before the white "hit" layer starts to close —
        /// short: the white layer is a flash of what you lost, not a lag.
        /// </summary>
        public float TrailDelay = 0.35f;

        /// <summary>
        /// How fast the white layer closes, in HP per second. Deliberately slow — that's
        /// the whole point of the trail: you see that something got hit and roughly how
        /// much, even if you looked away.
        /// </summary>
        public float TrailSpeed = 110f;

        /// <summary>Height above the pivot the bar floats at (the player is a ~2 m capsule).</summary>
        public float HeadOffset = 2.3f;

        /// <summary>How long a bar stays fully visible after a hit, so the hit is noticeable.</summary>
        public float HitFlashSeconds = 0.1f;

        /// <summary>Per-pawn animation state — tracked here rather than on the pawn, because a hit's response is a presentation concern.</summary>
        private sealed class State
        {
            /// <summary>
            /// Health as currently displayed; it drops toward the target at TickSpeed and jumps
            /// straight up on a heal.
            /// </summary>
            public float Shown;
            public float Trail;
            /// <summary>
            /// Starts at full health so the first reading can be compared against it. Track
            /// overwrites it with the real value when it creates the entry.
            /// </summary>
            public float LastTarget = 100f;
            /// <summary>
            /// Far enough in the past that a new entry never starts with HitFlash set or the trail
            /// on hold.
            /// </summary>
            public float LastHitTime = -10f;
            /// <summary>
            /// Time of the last Track call. It is the dt source for easing and the age used to
            /// evict stale entries.
            /// </summary>
            public float LastSeen;
        }

        /// <summary>What to draw for one pawn this frame.</summary>
        public struct Bar
        {
            public PlayerController Pawn;
            public Vector2 ScreenPosition;   // y measured from the top of the screen
            public float Scale;              // 0..1, shrinks with distance
            public float Alpha;
            /// <summary>What the bar IS showing — eases toward actual health.</summary>
            public float Fill;
            /// <summary>The white trail behind the fill — holds after a hit, then catches up.</summary>
            public float Trail;
            public bool HitFlash;
            public string Name;
            public bool Crewmate;
            public bool Hostile;
            /// <summary>Debug: the simulation worker's colour, for seeing who owns a pawn.</summary>
            public Color WorkerTint;
        }

        private readonly Dictionary<PlayerController, State> _states = new Dictionary<PlayerController, State>();
        private readonly List<PlayerController> _stale = new List<PlayerController>();
        private readonly List<Bar> _visible = new List<Bar>();

        /// <summary>Drawn this frame. Empty when there is nobody to show.</summary>
        public IReadOnlyList<Bar> Visible => _visible;

        /// <summary>Recompute which bars are up. Call once a frame, after poses settle.</summary>
        public void Update(PlayerController local, Camera camera)
        {
            _visible.Clear();
            if (camera == null)
                return;

            float now = Time.time;
            Vector3 camPos = camera.transform.position;
            List<PlayerController> pawns = PlayerController.All;
            for (int i = 0; i < pawns.Count; i++)
            {
                PlayerController pc = pawns[i];
                if (pc == null || pc == local || !pc.IsSpawned)
                    continue;

                // Track runs before the dead check, so a dead pawn still refreshes LastSeen. Its
                // entry then survives the 5 s cleanup and its bar resumes smoothly on respawn.
                State state = Track(pc, now);
                if (pc.IsDead.Value)
                    continue;

                // Puppets lerp their body at 12/s and authorities snap at teleports — read the
                // transform, not the identity's pose history, which would stutter along with them.
                Vector3 headPos = pc.transform.position + Vector3.up * HeadOffset;
                float distance = Vector3.Distance(camPos, headPos);
                // Crewmates get the long range and shrink less — they're the player's own
                // people. Everyone else, scavengers included, stays close, because health bars
                // over strangers make a PvP ship into information soup and remove the crew/enemy contrast.
                bool scav = pc.IsScav;
                // Scavengers are never crew. Without a local player nobody counts as crew, so
                // everyone gets the short range and the normal shrink.
                bool crew = !scav && local != null && ShipAccess.IsCrewmate(local.CrewId.Value, pc.CrewId.Value);
                float maxDistance = crew ? CrewMaxDistance : MaxDistance;
                if (distance > maxDistance)
                    continue;

                // Project first; only a pawn in front of the camera gets the occlusion ray.
                Vector3 screen = camera.WorldToScreenPoint(headPos);
                // A non-positive z means the point is behind the camera. Projecting it would put a
                // mirrored bar on screen.
                if (screen.z <= 0f)
                    continue;   // behind the camera; can happen during camera cuts
                // Crew are occluded like everyone else.
                if (Occluded(pc.gameObject.scene.GetPhysicsScene(), camPos, headPos))
                    continue;

                // Debug only: tint the bar with the colour of the worker simulating the pawn.
                Color workerTint = PlayerVisuals.DebugWorkerColors
                    ? Color.Lerp(NebulaDebugOverlay.ColorForWorker(pc.Identity.OwnerWorkerIndex),
                        Color.white, 0.55f)
                    : Color.white;

                // Alpha fades over the last 12 m before the cutoff. With MaxDistance 60, a pawn at
                // 54 m gets 0.5 and one at 48 m or closer gets 1.
                _visible.Add(new Bar
                {
                    Pawn = pc,
                    ScreenPosition = new Vector2(screen.x, Screen.height - screen.y),
                    Scale = ScaleAt(distance, crew),
                    Alpha = Mathf.Clamp01((maxDistance - distance) / 12f),
                    Fill = Mathf.Clamp01(state.Shown / 100f),
                    Trail = Mathf.Clamp01(state.Trail / 100f),
                    HitFlash = now - state.LastHitTime < HitFlashSeconds,
                    Name = pc.PlayerName.Value,
                    Crewmate = crew,
                    Hostile = scav,
                    WorkerTint = workerTint,
                });
            }

            // Forget pawns that despawned (or whose identity was destroyed outright) — the
            // dictionary would otherwise grow for the whole session.
            _stale.Clear();
            // Collecting keys first and removing them afterwards avoids changing the dictionary
            // while it is being enumerated.
            foreach (var kv in _states)
                if (kv.Key == null || now - kv.Value.LastSeen > 5f)
                    _stale.Add(kv.Key);
            foreach (var pc in _stale)
                _states.Remove(pc);
        }

        /// <summary>1 up close, ordinary bars down to <see cref="MinScale"/> far away; crew never shrink below <see cref="CrewMinScale"/>.</summary>
        public float ScaleAt(float distance, bool crewmate)
        {
            // Scale is FullSizeDistance / distance. With 10 m, a bar at 20 m gets 0.5, which
            // clamps to 0.6 (ordinary) or 0.85 (crew). The 0.01 floor keeps the division finite at
            // zero distance.
            return Mathf.Clamp(FullSizeDistance / Mathf.Max(0.01f, distance), crewmate ? CrewMinScale : MinScale, 1f);
        }

        /// <summary>
        /// Fill eases toward actual health; White catches up after a hit. Heals raise both, so
        /// there's never a trail of your own recovery — the white tail is damage information.
        /// </summary>
        private State Track(PlayerController pc, float now)
        {
            if (!_states.TryGetValue(pc, out State state))
            {
                // A new entry starts at the current health, so a pawn first seen already wounded
                // shows no drain and no trail.
                state = new State { Shown = pc.Health.Value, Trail = pc.Health.Value, LastTarget = pc.Health.Value, LastSeen = now };
                _states[pc] = state;
            }

            // On the first call dt is 0, because LastSeen was just set to now.
            float dt = now - state.LastSeen;
            state.LastSeen = now;
            float target = pc.IsDead.Value ? 0f : pc.Health.Value;
            // Any drop larger than 0.01 counts as a hit. It restarts both the flash and the trail
            // hold.
            if (target < state.LastTarget - 0.01f)
                state.LastHitTime = now;
            state.LastTarget = target;

            if (target > state.Shown)
            {
                state.Shown = target;
                state.Trail = target;   // no trail for healing
            }
            else
            {
                // Easing at 220 HP/s drains a 40-point hit in about 0.18 s.
                state.Shown = Mathf.MoveTowards(state.Shown, target, TickSpeed * dt);
            }

            // After TrailDelay the trail closes toward Shown at 110 HP/s. A 40-point hit is fully
            // gone about 0.35 + 0.36 s after it lands.
            if (now - state.LastHitTime > TrailDelay)
                state.Trail = Mathf.MoveTowards(state.Trail, state.Shown, TrailSpeed * dt);
            return state;
        }

        /// <summary>Reused raycast buffer for the occlusion test.</summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[8];

        /// <summary>
        /// Ray-vs-level between two points in `scene`. Triggers, colliders on rigidbodies
        /// and pawn colliders are ignored; anything else blocks the view.
        /// </summary>
        private static bool Occluded(PhysicsScene scene, Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.01f)
                return false;

            // The ray stops at the head point. Only up to 8 hits are read, so extra colliders past
            // the eighth are never tested.
            int n = scene.Raycast(from, delta / distance, Hits, distance, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i].collider;
                // Anything on a rigidbody is skipped as well as pawns, so moving props never hide
                // a bar.
                if (c.attachedRigidbody != null || c.GetComponentInParent<PlayerController>() != null)
                    continue;   // a pawn — someone else standing between us isn't level cover
                return true;
            }
            return false;
        }
    }
}

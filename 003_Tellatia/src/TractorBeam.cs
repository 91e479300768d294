using System;
using Nebula;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tellatia
{
    /// <summary>
    /// A release in full: the crate, who let go, why, and, where there is one, the pose the
    /// crate will be put down at.
    /// </summary>
    public readonly struct TractorRelease
    {
        /// <summary>
        /// All of the fields are fixed at construction. Holder may be null when the holder is gone.
        /// </summary>
        public readonly Crate Crate;
        public readonly PlayerController Holder;
        public readonly TractorReleaseReason Reason;
        public readonly bool HasTarget;
        public readonly Vector3 TargetPosition;
        public readonly Quaternion TargetRotation;

        /// <summary>The crate's yaw at the target, in yaw steps.</summary>
        public readonly int YawSteps;

        public TractorRelease(Crate crate, PlayerController holder, TractorReleaseReason reason,
            bool hasTarget, Vector3 targetPosition, Quaternion targetRotation)
        {
            Crate = crate;
            Holder = holder;
            Reason = reason;
            HasTarget = hasTarget;
            TargetPosition = targetPosition;
            TargetRotation = targetRotation;
            // YawSteps is always derived from TargetRotation, even when HasTarget is false. In
            // that case it describes whatever rotation was passed in.
            YawSteps = Crate.YawStepsOf(targetRotation.eulerAngles.y);
        }
    }

    /// <summary>
    /// The crate tractor beam's shared rules and maths: the held distance (clamp, scroll and hold
    /// steps, byte encoding), the hold point and rotation, the position and yaw spring steps, and
    /// the ray test against a crate's oriented box. Server and owning client run the same numbers.
    /// </summary>
    public static class TractorBeam
    {
        /// <summary>
        /// This is the grab reach. Aiming may exceed it by RangeSlack, so a grab can land up to 14
        /// m away.
        /// </summary>
        public const float Range = 12f;

        /// <summary>Extra aiming tolerance around <see cref="Range"/>.</summary>
        public const float RangeSlack = 2f;

        /// <summary>Closest the held crate sits along the aim.</summary>
        public const float MinDistance = 2f;

        /// <summary>Farthest the held crate sits along the aim.</summary>
        public const float MaxDistance = 8f;

        /// <summary>
        /// This is larger than Range plus RangeSlack (14 m), so a crate grabbed at the edge of
        /// reach does not break loose straight away.
        /// </summary>
        public const float BreakDistance = 15f;

        /// <summary>Metres per scroll notch.</summary>
        public const float ScrollStep = 0.5f;

        /// <summary>Metres per second the distance changes while a distance key is held.</summary>
        public const float DistanceRate = 3f;

        /// <summary>Spring frequency toward the carry point.</summary>
        public const float SpringFrequency = 7f;

        /// <summary>Cap on the carry spring's acceleration.</summary>
        public const float MaxAcceleration = 45f;

        /// <summary>Cap on the carried crate's speed.</summary>
        public const float MaxSpeed = 12f;

        /// <summary>Spring frequency for the held crate's yaw.</summary>
        public const float AngularFrequency = 8f;

        /// <summary>Cap on the yaw spring's angular acceleration.</summary>
        public const float MaxAngularAcceleration = 60f;

        /// <summary>
        /// This speed cap applies when a crate is dropped.
        /// </summary>
        public const float MaxDropSpeed = 5f;

        /// <summary>
        /// Duration is in seconds.
        /// </summary>
        public const float ConfirmSeconds = 1.5f;

        /// <summary>
        /// Duration is in seconds. The reason a release can carry is HolderGone.
        /// </summary>
        public const float LostHolderSeconds = 1f;

        /// <summary>The held distance's clamp between <see cref="MinDistance"/> and <see cref="MaxDistance"/>.</summary>
        public static float ClampDistance(float distance) => Mathf.Clamp(distance, MinDistance, MaxDistance);

        /// <summary>A held distance after a scroll of up to four notches either way.</summary>
        public static float DistanceAfterScroll(float distance, float notches)
            => ClampDistance(distance + Mathf.Clamp(notches, -4f, 4f) * ScrollStep);

        /// <summary>A held distance after a frame with a distance key held along <paramref name="axis"/>.</summary>
        public static float DistanceAfterHold(float distance, float axis, float deltaTime)
            => ClampDistance(distance + Mathf.Clamp(axis, -1f, 1f) * DistanceRate * deltaTime);

        /// <summary>
        /// The held distance is packed into 0–240 over 2–8 m, so one step is 0.025 m. For example,
        /// 5 m gives (3 / 6) × 240 = 120.
        /// </summary>
        public static byte EncodeDistance(float distance)
            => (byte)Mathf.RoundToInt((ClampDistance(distance) - MinDistance) / (MaxDistance - MinDistance) * 240f);

        /// <summary>
        /// Byte values above 240 decode as 240, so a corrupt byte cannot place the crate beyond
        /// MaxDistance.
        /// </summary>
        public static float DecodeDistance(byte value)
            => MinDistance + Mathf.Min(value, (byte)240) / 240f * (MaxDistance - MinDistance);

        /// <summary>The held crate's pitch rounded to half a degree.</summary>
        public static float QuantizePitch(float pitch) => Mathf.Round(pitch * 2f) * 0.5f;

        /// <summary>The crate's carry point before the spring: straight along the aim from the eye at the held distance.</summary>
        public static Vector3 HoldPoint(Vector3 eye, Vector3 aim, float distance)
            => eye + aim.normalized * ClampDistance(distance);

        /// <summary>
        /// The crate's rotation while held: the holder's flat facing plus quarter turns of
        /// <paramref name="yawSteps"/>; pitch never reaches the crate.
        /// </summary>
        public static Quaternion HoldRotation(Vector3 holderForward, int yawSteps)
        {
            // The aim is flattened to the horizontal plane, so looking up or down never tilts the
            // crate. If the aim is straight up or down, the body yaw falls back to 0.
            holderForward.y = 0f;
            float body = holderForward.sqrMagnitude > 1e-8f
                ? Mathf.Atan2(holderForward.x, holderForward.z) * Mathf.Rad2Deg
                : 0f;
            return Quaternion.Euler(0f, body + Crate.NormalizeYawSteps(yawSteps) * 90f, 0f);
        }

        /// <summary>
        /// One spring step: the acceleration that carries a point at <paramref name="offset"/>
        /// from its target with <paramref name="relativeVelocity"/> toward rest, capped at
        /// <paramref name="maxAcceleration"/>.
        /// </summary>
        public static Vector3 SpringAcceleration(Vector3 offset, Vector3 relativeVelocity,
            float omega, float maxAcceleration)
            => Vector3.ClampMagnitude(omega * omega * offset - 2f * omega * relativeVelocity, maxAcceleration);

        /// <summary>
        /// The rotation spring's step: the angular acceleration that carries
        /// <paramref name="current"/> toward <paramref name="target"/> along the shortest arc,
        /// damped by <paramref name="angularVelocity"/> and capped at <paramref name="maxAcceleration"/>.
        /// </summary>
        public static Vector3 AngularSpringAcceleration(Quaternion current, Quaternion target,
            Vector3 angularVelocity, float omega, float maxAcceleration)
        {
            // This is the rotation from current to target. Flipping it to w ≥ 0 picks the shorter
            // of the two arcs that the quaternion represents.
            Quaternion delta = target * Quaternion.Inverse(current);
            if (delta.w < 0f) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
            delta.ToAngleAxis(out float angleDegrees, out Vector3 axis);
            // ToAngleAxis returns a degenerate axis for the identity rotation. Such cases, and
            // near-zero angles, give zero error, so the spring only damps.
            Vector3 error = float.IsInfinity(axis.x) || float.IsNaN(axis.x) || angleDegrees < 0.0001f
                ? Vector3.zero
                : axis.normalized * (angleDegrees * Mathf.Deg2Rad);
            // This is a critically damped spring: the gain is ω² and the damping is 2ω. Because
            // the result is capped, a large error turns at a constant rate instead of snapping.
            return Vector3.ClampMagnitude(omega * omega * error - 2f * omega * angularVelocity, maxAcceleration);
        }

        /// <summary>Velocity cap with a per-call max.</summary>
        public static Vector3 ClampSpeed(Vector3 velocity, float max) => Vector3.ClampMagnitude(velocity, max);

        /// <summary>
        /// Slab test of a ray against a box in its own orientation: the ray is taken into the
        /// box's frame; <paramref name="t"/> is the entry distance, searched up to
        /// <paramref name="maxT"/>.
        /// </summary>
        public static bool RayHitsBox(Vector3 origin, Vector3 direction, Vector3 center,
            Quaternion rotation, Vector3 halfExtents, float maxT, out float t)
        {
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 local = inverse * (origin - center);
            Vector3 localDirection = inverse * direction;
            // tMin starts at 0, so a ray whose origin is inside the box reports t = 0 rather than
            // a negative distance.
            float tMin = 0f;
            float tMax = maxT;
            for (int axis = 0; axis < 3; axis++)
            {
                float oC = local[axis];
                float dC = localDirection[axis];
                float half = halfExtents[axis];
                // The near-zero divisor is treated as parallel to avoid dividing by zero. In that
                // case only the origin's position decides whether this slab can hit.
                if (Mathf.Abs(dC) < 1e-8f)
                {
                    if (oC < -half || oC > half) { t = maxT; return false; } // parallel to this slab and outside it
                    continue;
                }
                float t1 = (-half - oC) / dC;
                float t2 = (half - oC) / dC;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = Mathf.Max(tMin, t1);
                tMax = Mathf.Min(tMax, t2);
                // When the slab intervals no longer overlap, the ray misses. Misses report t =
                // maxT, so callers can still use t as a "farthest" value.
                if (tMin > tMax) { t = maxT; return false; }
            }
            t = tMin;
            return true;
        }

        /// <summary>Raised when a local hold ends.</summary>
        public static event Action<PlayerController, Crate> LocalHoldEnded;

        /// <summary>Hook consulted with each release.</summary>
        public static Func<TractorRelease, bool> ReleaseOverride;

        /// <summary>Raised with the local hold's spring output: holder, crate, position and rotation.</summary>
        public static event Action<PlayerController, Crate, Vector3, Quaternion> LocalHoldUpdated;

        /// <summary>
        /// Statics are cleared when the subsystems register, so handlers from an earlier play
        /// session do not carry over when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ReleaseOverride = null;
            LocalHoldUpdated = null;
            LocalHoldEnded = null;
        }

        /// <summary>Publishes the local hold's spring output.</summary>
        internal static void RaiseLocalHold(PlayerController holder, Crate crate, Vector3 position, Quaternion rotation)
            => LocalHoldUpdated?.Invoke(holder, crate, position, rotation);

        /// <summary>
        /// Raised when a local hold ends, with the holder and the crate it let go.
        /// </summary>
        internal static void RaiseLocalHoldEnded(PlayerController holder, Crate crate)
            => LocalHoldEnded?.Invoke(holder, crate);
    }

    /// <summary>
    /// The tractor beam's visual and audio for every pawn holding a crate: a rippling unlit line
    /// from the pawn's tractor muzzle to the crate, a looping hum (local for the own pawn, placed
    /// in the world for others), drifting motes and a soft halo around the crate.
    /// </summary>
    public sealed class TractorBeamView : MonoBehaviour
    {
        /// <summary>
        /// The components above 1 are meant for HDR bloom. The values are copied into each beam's
        /// property block.
        /// </summary>
        public static readonly Color BeamColor = new Color(0.35f, 1.1f, 2.4f, 0.85f);
        public static readonly Color MoteColor = new Color(0.5f, 1.3f, 2.6f, 0.9f);
        /// <summary>
        /// Points is the number of vertices along the beam. Keep it at 2 or more, because Draw
        /// divides by Points − 1.
        /// </summary>
        private const int Points = 14;
        private const float Width = 0.06f;
        private const float RippleAmplitude = 0.035f;
        private const float RippleSpeed = 9f;
        private const float HumVolume = 0.35f;
        /// <summary>Motes per second along the beam, accumulated as whole motes.</summary>
        private const float MotesPerSecond = 45f;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly AnimationCurve WidthCurve = new AnimationCurve(
            new Keyframe(0f, 0.35f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.7f));

        /// <summary>Material for the beam (an unlit URP material; the shot tracer's). Empty = a plain unlit material made at runtime.</summary>
        [Tooltip("Material for the beam (an unlit URP material; the shot tracer's). Empty = a plain unlit material made at runtime.")]
        public Material BeamMaterial;
        /// <summary>
        /// This is the state for one pawn's beam. Seen is set again every frame, and beams that are
        /// not re-seen are torn down.
        /// </summary>
        private sealed class Beam
        {
            public LineRenderer Line;
            public AudioSource Hum;
            /// <summary>Muzzle position of the last drawn frame.</summary>
            public Vector3 From;
            /// <summary>Fractional mote credit carried between frames.</summary>
            public float Motes;
            public float NextHalo;
            public bool Seen;
            public bool Own;
        }

        /// <summary>
        /// Beams are keyed by pawn, so each pawn has at most one beam.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<PlayerController, Beam> _beams =
            new System.Collections.Generic.Dictionary<PlayerController, Beam>();
        private readonly System.Collections.Generic.List<PlayerController> _gone =
            new System.Collections.Generic.List<PlayerController>();
        private readonly Vector3[] _points = new Vector3[Points];
        private Material _runtimeMaterial;
        private MaterialPropertyBlock _block;

        private void Start()
        {
            if (!NebulaRuntime.IsClient) { enabled = false; return; }
            _block = new MaterialPropertyBlock();
        }

        private void OnDestroy()
        {
            // Destroying the line's GameObject also removes its hum AudioSource, which lives on
            // the same object.
            foreach (var beam in _beams.Values) Destroy(beam.Line != null ? beam.Line.gameObject : null);
            _beams.Clear();
            if (_runtimeMaterial != null) Destroy(_runtimeMaterial);
        }

        private void LateUpdate()
        {
            var client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            if (client == null) return;
            // This is a mark-and-sweep. Each beam that is still held gets marked below, and any
            // beam left unmarked is removed after the loop.
            foreach (var beam in _beams.Values) beam.Seen = false;
            foreach (var pawn in PlayerController.All)
            {
                if (pawn == null || !pawn.IsSpawned || pawn.IsIncapacitated) continue;
                ulong crateNetId = pawn.TractorCrateNetId;
                // A crate net id of 0 means the pawn is not holding anything.
                if (crateNetId == 0) continue;
                var p = client.Find(crateNetId);
                var crate = p != null ? p.GetComponent<Crate>() : null;
                // If the crate is not replicated to this client yet, no beam is drawn. The beam
                // then ends up as gone, and the release sound plays.
                if (crate == null) continue;
                if (!_beams.TryGetValue(pawn, out var beam)) _beams[pawn] = beam = Create(pawn);
                beam.Seen = true;
                Draw(beam, pawn, crate);
            }
            _gone.Clear();
            foreach (var kv in _beams)
            {
                if (kv.Value.Seen) continue;
                // The hum stops together with the line, because both are on the same GameObject.
                if (kv.Value.Line != null) Destroy(kv.Value.Line.gameObject);
                // The release sound plays locally for the own pawn, at the last muzzle position for others.
                if (kv.Value.Own) GameAudio.TractorRelease();
                else GameAudio.TractorReleaseAt(kv.Value.From);
                _gone.Add(kv.Key);
            }
            // Keys are removed after the loop, because removing from the dictionary while
            // enumerating it would throw.
            foreach (var k in _gone) _beams.Remove(k);
        }

        private Beam Create(PlayerController pawn)
        {
            var go = new GameObject("Tractor beam (" + pawn.PlayerName.Value + ")");
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = Material();
            line.positionCount = Points;
            line.widthMultiplier = Width;
            line.widthCurve = WidthCurve;
            line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.useWorldSpace = true;
            _block.Clear();
            _block.SetColor(BaseColorId, BeamColor);
            _block.SetColor(ColorId, BeamColor);
            line.SetPropertyBlock(_block);
            var beam = new Beam { Line = line, Own = pawn.IsOwner };
            var humClip = GameAudio.TractorHum();
            if (humClip != null)
            {
                var source = go.AddComponent<AudioSource>();
                source.clip = humClip;
                source.loop = true; // loops for the whole hold
                source.playOnAwake = false;
                source.volume = GameAudio.Volume * HumVolume;
                // The own pawn hears a flat 2D hum. Other pawns' hums are fully 3D, fading from 2
                // m out to 30 m.
                source.spatialBlend = pawn.IsOwner ? 0f : 1f;
                source.minDistance = 2f;
                source.maxDistance = 30f;
                source.Play();
                beam.Hum = source;
            }
            // The grab sound: local for the own pawn, at the muzzle for others.
            if (pawn.IsOwner) GameAudio.TractorGrab();
            else GameAudio.TractorGrabAt(pawn.TractorMuzzle(pawn.AimPitch.Value));
            return beam;
        }

        private void Draw(Beam beam, PlayerController pawn, Crate crate)
        {
            // The own pawn uses its local view pitch so its beam has no lag. Other pawns use the
            // replicated aim pitch.
            float pitch = pawn.IsOwner ? pawn.ViewPitch : pawn.AimPitch.Value;
            Vector3 start = pawn.TractorMuzzle(pitch);
            Vector3 end = crate.transform.position;
            Vector3 chord = end - start;
            // This is the axis across the beam. If the beam is vertical, the cross product is near
            // zero and the axis falls back to world right.
            Vector3 across = Vector3.Cross(chord, Vector3.up);
            across = across.sqrMagnitude > 1e-6f ? across.normalized : Vector3.right;
            Vector3 lift = Vector3.Cross(across, chord.normalized);
            float phase = Time.time * RippleSpeed;
            for (int i = 0; i < Points; i++)
            {
                float t = i / (float)(Points - 1);
                float amp = Mathf.Sin(t * Mathf.PI); // pinned at both ends, swelling mid-span
                Vector3 ripple = (across * Mathf.Sin(phase + t * 11f) + lift * Mathf.Cos(phase * 0.8f + t * 7f))
                                 * (RippleAmplitude * amp);
                _points[i] = start + chord * t + ripple;
            }
            beam.Line.SetPositions(_points);
            beam.From = start;
            if (beam.Hum != null) beam.Hum.transform.position = start;
            // Mote credit accumulates fractionally. At 45 per second and 60 fps, each frame adds
            // 0.75 and on average about 3 frames out of 4 emit one.
            beam.Motes += Time.deltaTime * MotesPerSecond;
            int drift = (int)beam.Motes;
            beam.Motes -= drift;
            float span = chord.magnitude;
            // For very short beams no motes are emitted, and their credit is still spent.
            if (drift > 0 && span > 0.1f)
            {
                // Motes drift from the crate toward the muzzle.
                Vector3 upstream = -chord / span;
                Vector3 side = crate.Extents;
                // Motes around the crate spread to 35 % of the half-extents' length.
                float spread = side.magnitude * 0.35f;
                for (int i = 0; i < drift; i++)
                {
                    Vector3 offset = Vector3.Lerp(end, start, UnityEngine.Random.Range(0f, 0.85f))
                                     + UnityEngine.Random.insideUnitSphere * 0.05f;
                    // Some motes start around the crate instead of along the beam.
                    if (UnityEngine.Random.value < 0.4f) offset = end + UnityEngine.Random.onUnitSphere * spread;
                    GameFx.Emit(GameFx.Style.Motes, offset,
                        1, MoteColor, UnityEngine.Random.Range(0.03f, 0.07f), 0.45f,
                        upstream * UnityEngine.Random.Range(2f, 5f), 0.15f, 0f);
                }
            }
            // A soft cyan halo around the held crate, renewed every 0.12 s.
            if (Time.time >= beam.NextHalo)
            {
                beam.NextHalo = Time.time + 0.12f;
                GameFx.Emit(GameFx.Style.Glow, end, 1,
                    new Color(0.3f, 0.7f, 1.6f, 0.18f), crate.Extents.magnitude * 1.1f, 0.35f, default, 0f, 0f);
            }
        }

        private Material Material()
        {
            if (BeamMaterial != null) return BeamMaterial;
            // The runtime material is built once and shared by every beam that has no BeamMaterial
            // assigned.
            if (_runtimeMaterial == null)
            {
                var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
                _runtimeMaterial = new Material(shader);
            }
            return _runtimeMaterial;
        }
    }
}

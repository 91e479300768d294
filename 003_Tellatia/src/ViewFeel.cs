using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The numbers that make the first-person view feel alive: footstep bob, the sprint's wider view,
    /// the landing and the hit. The formulae that use them live in <see cref="ViewFeel"/>. Units are
    /// documented on each setting: 1 unit = 1 m, degrees, Hz.
    /// </summary>
    [System.Serializable]
    public sealed class ViewFeelSettings
    {
        [Tooltip("Turns off the bob, the sprint's wider view and the jolts, for players who find view motion uncomfortable.")]
        public bool ReduceMotion;

        [Header("View bob")]
        [Tooltip("How far the view dips on each step at walking speed, metres.")]
        public float BobHeight = 0.03f;
        [Tooltip("How far the view sways side to side over a pair of steps at walking speed, metres.")]
        public float BobSway = 0.02f;
        [Tooltip("How far the view nods down on each step at walking speed, degrees.")]
        public float BobPitchDegrees = 0.2f;
        [Tooltip("How far the view rolls with each step at walking speed, degrees.")]
        public float BobRollDegrees = 0.3f;
        [Tooltip("Steps per second at walking speed.")]
        public float WalkStepsPerSecond = 1.8f;
        [Tooltip("Steps per second at sprinting speed.")]
        public float SprintStepsPerSecond = 2.3f;
        [Tooltip("The bob at full sprint, as a multiple of the walking bob.")]
        public float SprintBobScale = 1.7f;
        [Tooltip("How quickly the bob fades in and out when you start, stop, leave the ground or land, seconds.")]
        public float BobFadeSeconds = 0.15f;
        [Tooltip("Smoothing on the measured ground speed, seconds (the pawn moves in ticks; this keeps the bob even).")]
        public float SpeedSmoothingSeconds = 0.08f;

        [Header("Step smoothing")]
        [Tooltip("How quickly the view catches up with the body after a step up or down (a kerb, a pad's edge, a rock), seconds. 0 follows the body exactly.")]
        public float StepSmoothSeconds = 0.1f;
        [Tooltip("The view never trails the body's eye height by more than this, metres. Keeps the eyes inside the capsule, clear of the level.")]
        public float StepMaxLag = 0.35f;
        [Tooltip("Climbing or descending no steeper than this is walking on a slope, and the view follows it exactly; only the rest of a change in height counts as a step, degrees.")]
        public float StepSlopeDegrees = 25f;
        [Tooltip("A change in height bigger than this in one frame is a teleport or a correction, never smoothed, metres.")]
        public float StepMaxRise = 0.6f;

        [Header("Sprint view")]
        [Tooltip("Degrees added to the camera's own field of view at full sprint, moving forward.")]
        public float SprintFovDegrees = 6f;
        [Tooltip("Spring frequency of the field of view easing in and out, Hz (critically damped).")]
        public float FovFrequency = 2f;

        [Header("Landing jolt")]
        [Tooltip("Landing slower than this (m/s, straight down) gives no jolt. A jetpack glide touches down at 2.5.")]
        public float LandingMinImpact = 2f;
        [Tooltip("Landing at this speed or faster (m/s) gives the full jolt.")]
        public float LandingMaxImpact = 14f;
        [Tooltip("Downward kick of the view at the threshold / at full impact, m/s (the springs turn it into a dip).")]
        public Vector2 LandingDip = new Vector2(0.6f, 3f);
        [Tooltip("Nod-down kick of the view at the threshold / at full impact, degrees per second.")]
        public Vector2 LandingNod = new Vector2(25f, 110f);
        [Tooltip("Shortest time in the air that counts as a landing, seconds (ignores one-tick hops on bumpy ground).")]
        public float LandingMinAirSeconds = 0.08f;

        [Header("Hit jolt")]
        [Tooltip("Damage that gives a jolt of scale 1 (one rifle bolt).")]
        public float HitReferenceDamage = 25f;
        [Tooltip("Smallest and largest jolt scale, whatever the damage.")]
        public Vector2 HitScaleRange = new Vector2(0.4f, 1.8f);
        [Tooltip("Kick of the view away from the shot per unit of scale, degrees per second: x pitch, y yaw, z roll.")]
        public Vector3 HitKick = new Vector3(80f, 50f, 65f);
        [Tooltip("Shove of the view away from the shot per unit of scale, m/s.")]
        public float HitShove = 0.6f;

        [Header("Springs")]
        [Tooltip("Frequency of the position spring the jolts ride on, Hz.")]
        public float PositionFrequency = 2.4f;
        [Tooltip("Damping ratio of the position spring: 1 settles without overshoot, lower bounces back past rest.")]
        public float PositionDamping = 0.65f;
        [Tooltip("Frequency of the rotation spring the jolts ride on, Hz.")]
        public float RotationFrequency = 3f;
        [Tooltip("Damping ratio of the rotation spring.")]
        public float RotationDamping = 0.55f;
        [Tooltip("The jolts never move the view further than this, metres.")]
        public float MaxJoltOffset = 0.15f;
        [Tooltip("The jolts never turn the view further than this, degrees.")]
        public float MaxJoltDegrees = 6f;
    }

    /// <summary>
    /// The pure formulae behind <see cref="ViewFeelSettings"/>: the bob curves, the sprint blend, the
    /// springs the jolts ride on, the step smoothing. No Unity scene, no network, no clock.
    /// </summary>
    public static class ViewFeel
    {
        /// <summary>Largest time step one spring integration works through at once, seconds. A frame
        /// hitch hands over a long step; one explicit Euler step that big would blow up.</summary>
        public const float MaxSpringStep = 0.004166667f; // 1/240 s

        // ---- The spring ------------------------------------------------------------

        /// <summary>Semi-implicit Euler integration of damped harmonic motion toward <paramref name="target"/>
        /// (PURE): <c>velocity += (−ω²(value − target) − 2·damping·ω·velocity)·dt</c>, then the position by
        /// the updated velocity. Frame-rate independent: <paramref name="dt"/> is sliced into steps
        /// no bigger than <see cref="MaxSpringStep"/>.</summary>
        public static void StepSpring(ref float value, ref float velocity, float target, float frequency, float damping, float dt)
        {
            if (dt <= 0f) return;
            // The frequency is floored at 0.01 Hz so ω never reaches zero; the damping is floored
            // at 0 so it never pumps energy in.
            var w = 2f * Mathf.PI * Mathf.Max(0.01f, frequency);
            var k = w * w;
            var c = 2f * Mathf.Max(0f, damping) * w;
            // A 0.1 s hitch runs as 24 steps of about 0.0042 s each; a normal 60 fps frame runs as
            // 4.
            var steps = Mathf.Max(1, Mathf.CeilToInt(dt / MaxSpringStep));
            var h = dt / steps;
            for (var i = 0; i < steps; i++)
            {
                // The velocity is updated first and the position then uses the new velocity; this
                // order is what keeps the step semi-implicit and stable.
                velocity += (-k * (value - target) - c * velocity) * h;
                value += velocity * h;
            }
        }

        /// <summary>Three independent scalar springs, one per axis (PURE): the direction of a push
        /// survives the smoothing.</summary>
        public static void StepSpring(ref Vector3 value, ref Vector3 velocity, Vector3 target, float frequency, float damping, float dt)
        {
            StepSpring(ref value.x, ref velocity.x, target.x, frequency, damping, dt);
            StepSpring(ref value.y, ref velocity.y, target.y, frequency, damping, dt);
            StepSpring(ref value.z, ref velocity.z, target.z, frequency, damping, dt);
        }

        /// <summary>Exponential approach from <paramref name="current"/> to <paramref name="target"/>
        /// with a <paramref name="seconds"/> time constant (PURE, frame-rate independent: 63% of the way
        /// in one constant). Zero constants mean immediate.</summary>
        public static float Approach(float current, float target, float seconds, float dt)
        {
            if (seconds <= 0f) return target;
            // For dt equal to seconds, about 63% of the gap is closed; the same total is closed
            // whether in one frame or split across several.
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-dt / seconds));
        }

        // ---- Step smoothing --------------------------------------------------------

        /// <summary>How much of this frame's rise counts as a <b>step</b> (PURE): what the view may catch
        /// up with gently. A rise no steeper over <paramref name="run"/> than
        /// <see cref="ViewFeelSettings.StepSlopeDegrees"/> is walking on a slope and is followed exactly;
        /// only the remainder (a kerb, a lip, a pad's edge) is a step.</summary>
        public static float StepPart(float rise, float run, ViewFeelSettings s)
        {
            // The slope is clamped below 90° so tan stays finite. At 25°, a 1 m run allows about
            // 0.47 m of rise, and only the excess counts as a step.
            var allowed = Mathf.Max(0f, run) * Mathf.Tan(Mathf.Clamp(s.StepSlopeDegrees, 0f, 89f) * Mathf.Deg2Rad);
            // Keeps the sign of the rise: a 0.6 m rise with 0.47 m allowed gives 0.13; a descent
            // gives a negative part.
            return rise - Mathf.Clamp(rise, -allowed, allowed);
        }

        /// <summary>The eye-height lag the view is still owed (PURE, one frame): on the ground, take
        /// this frame's step (<see cref="StepPart"/>) into the lag unless the rise is bigger than
        /// <see cref="ViewFeelSettings.StepMaxRise"/> (a teleport or a correction), bound it, and ease
        /// what is owed to zero.</summary>
        public static float StepLag(float lag, float rise, float run, bool onGround, ViewFeelSettings s, float dt)
        {
            // Subtracting leaves the view behind the body: a rise puts the view below the eye,
            // which then eases back up.
            if (onGround && Mathf.Abs(rise) <= s.StepMaxRise) lag -= StepPart(rise, run, s);
            var max = Mathf.Max(0f, s.StepMaxLag);
            // The clamp is applied before easing, so the view never trails by more than
            // StepMaxLag, even on a single large step.
            lag = Mathf.Clamp(lag, -max, max);
            return Approach(lag, 0f, s.StepSmoothSeconds, dt);
        }

        // ---- Bob and sprint --------------------------------------------------------

        /// <summary>How much of sprint the pawn is making (PURE): 1 at <paramref name="sprintSpeed"/>
        /// ground speed, 0 at <paramref name="walkSpeed"/> or below, linear between.</summary>
        public static float SprintBlend(float speed, float walkSpeed, float sprintSpeed)
        {
            // Degenerate speeds with sprint at or below walk give a hard switch, which avoids
            // dividing by zero.
            if (sprintSpeed <= walkSpeed) return speed > walkSpeed ? 1f : 0f;
            return Mathf.Clamp01((speed - walkSpeed) / (sprintSpeed - walkSpeed));
        }

        /// <summary>The bob's amplitude for a <paramref name="speed"/> on the ground (PURE): zero when
        /// standing still, full at walking speed, and up to <see cref="ViewFeelSettings.SprintBobScale"/>
        /// times that at sprinting speed or above.</summary>
        public static float BobAmplitude(float speed, float walkSpeed, float sprintSpeed, ViewFeelSettings s)
        {
            if (speed <= 0f || walkSpeed <= 0f) return 0f;
            // Ramps linearly up to walking speed; for example, half of walking speed gives half
            // the bob.
            var moving = Mathf.Clamp01(speed / walkSpeed);
            return moving * Mathf.Lerp(1f, s.SprintBobScale, SprintBlend(speed, walkSpeed, sprintSpeed));
        }

        /// <summary>Steps per second at a <paramref name="speed"/> (PURE): the walking cadence at
        /// walking speed, the sprinting cadence at sprinting speed or above, blended between; scaled
        /// down below walking speed so a creep steps slowly instead of buzzing.</summary>
        public static float StepsPerSecond(float speed, float walkSpeed, float sprintSpeed, ViewFeelSettings s)
        {
            var cadence = Mathf.Lerp(s.WalkStepsPerSecond, s.SprintStepsPerSecond, SprintBlend(speed, walkSpeed, sprintSpeed));
            // At a standstill the cadence is 60% of walking; for example, 1.8 × 0.6 = 1.08 steps
            // per second.
            return cadence * Mathf.Lerp(0.6f, 1f, walkSpeed > 0f ? Mathf.Clamp01(speed / walkSpeed) : 1f);
        }

        /// <summary>The bob at a phase and amplitude (PURE). The dip rides a double frequency — one
        /// down per step — (<c>= (1 − cos 2φ)/2</c>); the sway follows the single-step sine. Pitch nods
        /// down by the dip, the roll swings one way and back over the two steps. Zero amplitude gives
        /// no bob.</summary>
        public static void Bob(float phase, float amplitude, ViewFeelSettings s,
            out Vector3 offset, out float pitch, out float roll)
        {
            // One full phase turn of 2π gives two dips and one sway cycle, so the phase advances
            // by π per step.
            var dip = (1f - Mathf.Cos(2f * phase)) * 0.5f;
            var sway = Mathf.Sin(phase);
            offset = new Vector3(sway * s.BobSway, -dip * s.BobHeight, 0f) * amplitude;
            pitch = dip * s.BobPitchDegrees * amplitude;
            // The roll is opposite to the sway, so the head leans away from the side the view
            // shifts toward.
            roll = -sway * s.BobRollDegrees * amplitude;
        }

        // ---- Landing ---------------------------------------------------------------

        /// <summary>How hard a touchdown hit, normalised (PURE): 0 below
        /// <see cref="ViewFeelSettings.LandingMinImpact"/>, 1 at
        /// <see cref="ViewFeelSettings.LandingMaxImpact"/> and beyond, linear between.
        /// <paramref name="impactSpeed"/> is the downward speed before the collider stops the pawn.</summary>
        public static float LandingStrength(float impactSpeed, ViewFeelSettings s)
        {
            if (impactSpeed < s.LandingMinImpact) return 0f;
            // A max at or below the min makes any landing at the threshold or above a full jolt,
            // and avoids dividing by zero.
            if (s.LandingMaxImpact <= s.LandingMinImpact) return 1f;
            return Mathf.Clamp01((impactSpeed - s.LandingMinImpact) / (s.LandingMaxImpact - s.LandingMinImpact));
        }

        /// <summary>The landing's kick (PURE): <c>(dip, nod)</c> applied to the position and rotation
        /// springs, downward m/s and nod-down degrees per second. <c>false</c> below the threshold:
        /// walking off a pad or a ledge is not a landing and gives nothing.</summary>
        public static bool LandingKick(float impactSpeed, ViewFeelSettings s, out float dip, out float nod)
        {
            dip = nod = 0f;
            // Exactly at the minimum impact counts, and it gives the threshold kick from the x
            // values, not zero.
            if (impactSpeed < s.LandingMinImpact) return false;
            var t = LandingStrength(impactSpeed, s);
            dip = Mathf.Lerp(s.LandingDip.x, s.LandingDip.y, t);
            nod = Mathf.Lerp(s.LandingNod.x, s.LandingNod.y, t);
            return true;
        }

        // ---- Hit -------------------------------------------------------------------

        /// <summary>How big a shot's jolt is (PURE): the damage over
        /// <see cref="ViewFeelSettings.HitReferenceDamage"/>, clamped to the range; no damage gives no
        /// jolt.</summary>
        public static float HitScale(float damage, ViewFeelSettings s)
        {
            if (damage <= 0f) return 0f;
            // A non-positive reference damage treats every hit as scale 1, clamped to the range;
            // for example, 50 damage at a reference of 25 gives scale 2, clamped to 1.8.
            return Mathf.Clamp(s.HitReferenceDamage > 0f ? damage / s.HitReferenceDamage : 1f,
                s.HitScaleRange.x, s.HitScaleRange.y);
        }

        /// <summary>A shot's kick, in the pawn's <b>local</b> frame (PURE): pitch upward (negative in
        /// Unity's convention) by <c>HitKick.x · scale · (0.35 + 0.65·max(−push.z, 0))</c> degrees per
        /// second, yaw by <c>push.x · HitKick.y</c> and roll by <c>−push.x · HitKick.z</c>; and the
        /// shove, the horizontal part of <c>push</c> by <c>HitShove · scale</c>. A zero push jolts
        /// straight back.</summary>
        public static void HitKick(Vector3 push, float scale, ViewFeelSettings s, out Vector3 angular, out Vector3 shove)
        {
            // A near-zero push becomes straight back before normalising, which avoids normalising
            // a zero vector.
            if (push.sqrMagnitude < 1e-6f) push = new Vector3(0f, 0f, -1f);
            push.Normalize();
            // Upward pitch, read through Unity's opposite pitch sign.
            var dip = -(0.35f + 0.65f * Mathf.Max(-push.z, 0f));
            angular = new Vector3(dip * s.HitKick.x, push.x * s.HitKick.y, -push.x * s.HitKick.z) * scale;
            // The vertical part of the push is dropped after normalising, so the shove is shorter
            // for a steep push.
            shove = new Vector3(push.x, 0f, push.z) * (s.HitShove * scale);
        }
    }

    /// <summary>
    /// One body the scavenger sight can mark: the local pawn or a remote one seen through the
    /// presence relay — id, name, velocity and a position at a tick.
    /// </summary>
    internal sealed class ScavTarget
    {
        public readonly PlayerController Local;         // his own pawn, or null for a remote
        public readonly PresenceRelay.RemotePawn Remote; // a remote pawn, or null
        private readonly bool _isLocal;
        private ScavTarget(PlayerController local, PresenceRelay.RemotePawn remote)
        { Local = local; Remote = remote; _isLocal = local != null; }
        public static ScavTarget Of(PlayerController local) => new ScavTarget(local, null);
        public static ScavTarget Of(PresenceRelay.RemotePawn remote) => new ScavTarget(null, remote);

        /// <summary>True for a remote pawn.</summary>
        public bool IsRemote => !_isLocal;
        /// <summary>The pawn's network id.</summary>
        public ulong NetId => _isLocal ? Local.NetId : Remote.NetId;
        public string Name => _isLocal ? Local.PlayerName.Value : Remote.Name;
        public Vector3 Velocity => _isLocal ? Local.Identity.Motion.Velocity : Remote.Velocity;
        /// <summary>Where he is at a tick: the local pawn's own transform, or the remote's position at
        /// that tick.</summary>
        public Vector3 PositionAt(uint tick) => _isLocal ? Local.transform.position : Remote.PositionAt(tick);
        /// <summary>A remote is always alive here; the local pawn only while spawned, not
        /// incapacitated and not seated.</summary>
        public bool IsAlive => _isLocal
            ? Local != null && Local.IsSpawned && !Local.IsIncapacitated && !Local.IsSeated
            : true;
        /// <summary>False when a remote's last publish is more than 30 ticks old. His own body is
        /// never stale.</summary>
        public bool IsFresh(uint tick) => _isLocal || tick - Remote.Tick <= 30u;
    }
}

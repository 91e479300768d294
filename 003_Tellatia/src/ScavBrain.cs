using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The per-tick decision-maker for one hostile Scavenger. A small state machine over
    /// the pawn's own sensor:
    ///
    ///     GUARD   no target. Hold the spawn spot inside the leash: stroll a short
    ///             way off, hold, look around, amble back
    ///     AGGRO   something seen in the cone. Turn onto it (rate-limited), fire
    ///             the held weapon in bursts, close in or strafe, never step
    ///             outside the leash
    ///
    /// Being shot puts the brain into a timed alert: perception widens its cone, scans
    /// without waiting for the next scan phase, and the guard walks toward the shot.
    ///
    /// Reactions, aim and turn rate are derived from a "skill" in [0, 1] hashed off the
    /// phase, so the group does not act in lockstep.
    /// </summary>
    public sealed class ScavBrain
    {
        /// <summary>Aim at torso height above the target's position.</summary>
        public const float ChestHeight = 1.2f;

        // Tuning the owner does not choose per camp.
        private const float ArriveDistance = 1.2f;
        /// <summary>A stroll that has not moved StuckDistance in this long counts as a
        /// strike; two strikes drop the goal.</summary>
        private const uint StuckCheckTicks = 90;
        private const float StuckDistance = 0.5f;
        /// <summary>Perception is amortised: every fifteenth tick per entity, staggered
        /// by phase, so the group does not scan in lockstep.</summary>
        private const uint PerceiveEveryTicks = 15;
        /// <summary>Forget the target after ~4 s unseen. Long enough to round a corner, short
        /// enough that cover works.</summary>
        private const uint LoseSightTicks = 240;
        /// <summary>Being shot leaves ~5 s of alert: wider search, extra scans, and a walk
        /// toward where the shot came from.</summary>
        private const uint AlertTicks = 300;
        /// <summary>Strafe inside this ring, else straight advance.</summary>
        private const float StrafeDistance = 18f;

        private readonly Scavenger _owner;
        private readonly System.Random _rng;

        private float _yaw;

        // GUARD state.
        private Vector3 _goal;
        private bool _hasGoal;
        private uint _nextStrollTick;
        private Vector3 _progressPos;
        private uint _progressTick;
        private int _stuckStrikes;
        private float _glanceYaw;
        private bool _glancing;

        // AGGRO state.
        private ScavTarget _enemy;
        private uint _acquiredTick;
        private uint _lastSeenTick;
        private uint _lastPerceiveTick;
        private ulong _alertNetId;
        private uint _alertUntilTick;
        private Vector3 _alertFrom;
        private int _burstLeft;
        private uint _nextShotTick;
        private byte _fireSeq;
        private int _strafeDir;
        private uint _strafeUntilTick;

        // Derived once from the phase: fixed for the run, different per scav.
        private float _skill = 0.5f; // [0, 1]
        private float _noisePhase;
        private uint _phase;

        internal ScavTarget Enemy => _enemy;
        public byte FireSeq => _fireSeq;
        public bool IsFighting => _enemy != null;

        public ScavBrain(Scavenger owner, uint phase)
        {
            _owner = owner;
            // Seeding mixes the phase with the process tick count, so strafe and stroll rolls
            // differ between runs, while skill and noise phase below depend on the phase alone.
            _rng = new System.Random(unchecked((int)phase * unchecked((int)0x9E3779B1)) ^ System.Environment.TickCount);
            _phase = phase;
            var h = phase * 0x9E3779B1u;
            // Bits 8..23 of the phase hash scaled to [0, 1]: 0xFFFF gives 1, 0 gives 0.
            _skill = ((h >> 8) & 0xFFFFu) / 65535f;
            // The low byte sets where the aim-error wobble starts, from 0 to about 2π.
            _noisePhase = ((h & 0xFFu) / 255f) * 6.2832f;
        }

        /// <summary>
        /// Stored world positions must shift with the origin, or goals and alert points would point
        /// at the old frame.
        /// </summary>
        public void OnOriginShifted(Vector3 delta)
        {
            _goal += delta;
            _progressPos += delta;
            _alertFrom += delta;
        }

        public void Reset(float yaw)
        {
            _yaw = yaw;
            _hasGoal = false;
            _stuckStrikes = 0;
            _enemy = null;
            _burstLeft = 0;
        }

        public void Alert(ulong attackerNetId, Vector3 from, uint tick)
        {
            _alertNetId = attackerNetId;
            _alertFrom = from;
            _alertUntilTick = tick + AlertTicks;
        }

        /// <summary>
        /// One tick of input: perceive, then fight if there is a target, else guard.
        /// </summary>
        public GameInput Next(Vector3 position, Vector3 home, Vector3 spot, uint tick)
        {
            Perceive(position, tick);
            var input = _enemy != null ? Engage(position, home, tick) : Guard(position, home, spot, tick);
            input.FireSeq = _fireSeq;
            input.Tool = 0;
            return input;
        }

        private void Perceive(Vector3 position, uint tick)
        {
            if (_enemy != null && !_enemy.IsAlive) _enemy = null;
            var alerted = tick < _alertUntilTick;
            // A fresh hit with no target forces a scan at most every fifth tick instead of waiting
            // for the phase slot.
            var becauseHit = alerted && _enemy == null && tick - _lastPerceiveTick > 4;
            if ((tick + _phase) % PerceiveEveryTicks == 0 || becauseHit)
            {
                _lastPerceiveTick = tick;

                var pawn = _owner.Pawn;
                var eye = position + Vector3.up * pawn.EyeHeight;
                var forward = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                var found = pawn.FindVisibleEnemy(eye, forward, _owner.SightRange, _owner.FieldOfViewDegrees,
                    alerted ? _alertNetId : 0UL, alerted || _enemy != null, tick);
                if (found != null)
                {
                    if (_enemy == null || found.NetId != _enemy.NetId)
                    {
                        _enemy = found;
                        _acquiredTick = tick;
                        _burstLeft = 0;
                        // The one who shot us gets half the reaction time; anyone else
                        // pays the full reaction.
                        _nextShotTick = tick + (alerted && found.NetId == _alertNetId ? ReactionTicks / 2 : ReactionTicks);
                        _owner.OnEngaged(found.NetId, found.PositionAt(tick));
                    }
                    else
                    {
                        _enemy = found; // same target, fresh reading
                    }
                    _lastSeenTick = tick;
                }
            }

            // Runs every tick, not only on scan ticks, so the target is dropped exactly
            // LoseSightTicks after the last sighting.
            if (_enemy != null && tick - _lastSeenTick > LoseSightTicks) _enemy = null;
        }

        /// <summary>
        /// Low skill reacts at 1.5× ReactionSeconds and high skill at 0.7×, converted to 60 Hz
        /// ticks.
        /// </summary>
        private uint ReactionTicks => (uint)Mathf.RoundToInt(Mathf.Lerp(_owner.ReactionSeconds * 1.5f, _owner.ReactionSeconds * 0.7f, _skill) * 60f);

        private GameInput Engage(Vector3 position, Vector3 home, uint tick)
        {
            var pawn = _owner.Pawn;
            var eye = position + Vector3.up * pawn.EyeHeight;
            var targetPos = _enemy.PositionAt(tick) + Vector3.up * ChestHeight;
            var toTarget = targetPos - eye;
            var distance = toTarget.magnitude;
            // Firing needs a sighting within one scan period and a fresh target reading, so a lost
            // target is chased but not shot at.
            var freshEye = tick - _lastSeenTick <= PerceiveEveryTicks && _enemy.IsFresh(tick);

            // 1. TURN toward the target.
            var wantYaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
            var flat = new Vector2(toTarget.x, toTarget.z).magnitude;
            // Negated because a target above the eye needs negative pitch in this input's
            // convention.
            var wantPitch = -Mathf.Atan2(toTarget.y, flat) * Mathf.Rad2Deg;

            // 2. AIM ERROR: narrows from a wide spread down to AimFloor over
            // AimSettleSeconds, and grows with the target's crossing speed.
            var settle = Mathf.Clamp01((tick - _acquiredTick) / (_owner.AimSettleSeconds * 60f));
            // Example: spread 4° and AimFloor 0.25 with skill 0 starts at 5.6° and settles to 1°.
            var spread = Mathf.Lerp(_owner.AimSpreadDegrees * Mathf.Lerp(1.4f, 0.8f, _skill), _owner.AimSpreadDegrees * _owner.AimFloor, settle);
            // Only velocity across the line of sight adds error; the max guards the divide when
            // the target sits at the eye.
            var crossing = Vector3.ProjectOnPlane(_enemy.Velocity, toTarget / Mathf.Max(distance, 0.01f)).magnitude;
            var errorNow = spread * (1f + crossing * 0.15f);
            var t = tick * 0.11f + _noisePhase;
            var errYaw = errorNow * Mathf.Sin(t) * Mathf.Cos(t * 0.37f);
            var errPitch = errorNow * 0.5f * Mathf.Sin(t * 0.71f + 1.3f);

            // 3. SLEW LIMIT on yaw, personal per shooter.
            var turn = Mathf.Lerp(_owner.TurnDegreesPerTick * 0.7f, _owner.TurnDegreesPerTick * 1.3f, _skill);
            _yaw = Mathf.MoveTowardsAngle(_yaw, wantYaw + errYaw, turn);

            var input = new GameInput { Yaw = _yaw, Pitch = Mathf.Clamp(wantPitch + errPitch, -80f, 80f) };
            // Measured against the true bearing, not the noisy one, so aim error alone cannot hold
            // back fire once the turn has caught up.
            var aimed = Mathf.Abs(Mathf.DeltaAngle(_yaw, wantYaw)) < 6f;

            // 4. FIRE, in controlled bursts, with honest cadence.
            if (freshEye && aimed && distance <= pawn.Range && tick >= _nextShotTick)
            {
                // A new burst starts only after the previous one is used up; at least one shot
                // even if BurstShots is zero or negative.
                if (_burstLeft <= 0) _burstLeft = Mathf.Max(1, _owner.BurstShots);
                input.Buttons |= PlayerController.Buttons.Primary;
                _fireSeq++;
                _burstLeft--;
                // One tick beyond the weapon's interval so the shot never lands before the pawn
                // can fire again.
                _nextShotTick = tick + (uint)Mathf.CeilToInt(pawn.FireIntervalSeconds * 60f) + 1;
                if (_burstLeft == 0)
                    _nextShotTick = tick + (uint)Mathf.RoundToInt(_owner.BurstPauseSeconds * Mathf.Lerp(1.4f, 0.8f, _skill) * 60f);
            }

            // 5. MOVE: head back when outside the leash, close in when far or unseen,
            // strafe inside StrafeDistance. If the strafe would leave the leash, hold
            // ground instead.
            var fromHome = Flat(position - home);
            Vector3 dir;
            // Outside the leash, returning home overrides both chase and strafe.
            if (fromHome.sqrMagnitude > _owner.LeashRadius * _owner.LeashRadius)
            {
                dir = -fromHome.normalized;
            }
            else if (!freshEye || distance > StrafeDistance)
            {
                var step = Flat(toTarget);
                dir = step.normalized;
            }
            else
            {
                if (tick >= _strafeUntilTick)
                {
                    var roll = _rng.Next(3);
                    // Each roll is equally likely to be left, none or right, held for 30 to 74
                    // ticks.
                    _strafeDir = roll == 1 ? -1 : roll == 0 ? 0 : 1;
                    _strafeUntilTick = tick + (uint)_rng.Next(30, 75);
                }
                var right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
                dir = right * _strafeDir;
                // Probes 2 m ahead along the strafe; if that leaves the leash the scav holds
                // ground.
                var check = Flat(position + dir * 2f - home);
                if (check.sqrMagnitude > _owner.LeashRadius * _owner.LeashRadius) dir = Vector3.zero;
            }
            input.Move = MoveToward(dir);

            // The stroll's progress bookkeeping is meaningless in a fight.
            _progressTick = tick;
            _progressPos = position;
            _hasGoal = false;
            _glancing = false;
            return input;
        }

        /// <summary>
        /// GUARD. Ambles slowly toward a point never more than PatrolRadius from spot;
        /// between strolls holds still while the yaw now and then glances around. During
        /// an alert it turns toward where the shot came from and steps toward it, as long
        /// as that stays inside the leash.
        /// </summary>
        private GameInput Guard(Vector3 position, Vector3 home, Vector3 spot, uint tick)
        {
            var input = new GameInput { Pitch = 0f };
            var alerted = tick < _alertUntilTick;
            const float ScanRate = 8f;   // deg/tick while alerted
            const float AmbleRate = 3f;

            // Pick the next stroll point: area-uniform draw inside PatrolRadius around the spot.
            if (!_hasGoal && tick >= _nextStrollTick)
            {
                // The square root keeps points uniform over the disc area rather than bunched at
                // the centre.
                var r = _owner.PatrolRadius * Mathf.Sqrt((float)_rng.NextDouble());
                var a = (float)(_rng.NextDouble() * System.Math.PI * 2.0);
                _goal = spot + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                _hasGoal = true;
                _glancing = false;
                _progressTick = tick;
                _progressPos = position;
            }

            var wantYaw = _yaw;
            if (_hasGoal)
            {
                var to = Flat(_goal - position);
                if (to.sqrMagnitude < ArriveDistance * ArriveDistance)
                {
                    _hasGoal = false;
                    // Holds for 240 to 719 ticks, about 4 to 12 s, before the next stroll.
                    _nextStrollTick = tick + (uint)_rng.Next(240, 720);
                }
                else
                {
                    wantYaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                    input.Move = new Vector2(0f, 0.45f);
                }
            }
            else if ((tick + _phase) % 180 == 0)
            {
                // Idle glance every 180 ticks, staggered by phase, up to 70° either way.
                _glanceYaw = _yaw + _rng.Next(-70, 71);
                _glancing = true;
            }
            // The glance target is held across ticks so the amble rate can carry the whole turn.
            if (_glancing && !_hasGoal) wantYaw = _glanceYaw;

            // Alerted (shot): face where the shot came from and step toward it, unless
            // that step would leave the leash.
            if (alerted)
            {
                var away = Flat(_alertFrom - position);
                if (away.sqrMagnitude > 1f) wantYaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
                // True means the 2 m step toward the shot would leave the leash, so the scav
                // stands and only turns.
                var step = Flat(position + away.normalized * 2f - home).sqrMagnitude > _owner.LeashRadius * _owner.LeashRadius;
                input.Move = step ? Vector2.zero : new Vector2(0f, 1f);
                // Dropping the stroll goal keeps the scav from resuming a stale stroll when the
                // alert ends.
                _hasGoal = false;
                _glancing = false;
            }

            var rate = alerted ? ScanRate : AmbleRate;
            input.Yaw = _yaw = Mathf.MoveTowardsAngle(_yaw, wantYaw, rate);
            // Do not walk while still turning.
            if (input.Move.sqrMagnitude > 0f && Mathf.Abs(Mathf.DeltaAngle(_yaw, wantYaw)) > 45f) input.Move = Vector2.zero;

            // Walked into a rail and not getting anywhere: press interact, and after two
            // strikes forget this point.
            if (input.Move.sqrMagnitude > 0f && tick - _progressTick >= StuckCheckTicks)
            {
                if ((position - _progressPos).sqrMagnitude < StuckDistance * StuckDistance)
                {
                    _stuckStrikes++;
                    input.Buttons |= PlayerController.Buttons.Interact;
                    // After two strikes the point is dropped and a new stroll can start about 1 s
                    // later.
                    if (_stuckStrikes >= 2) { _stuckStrikes = 0; _hasGoal = false; _nextStrollTick = tick + 60; }
                }
                else _stuckStrikes = 0;
                // The check window restarts either way, so strikes are counted once per
                // StuckCheckTicks.
                _progressPos = position;
                _progressTick = tick;
            }
            return input;
        }

        /// <summary>Project a world direction onto the Scavenger's ground frame: W ≡ +z.</summary>
        private Vector2 MoveToward(Vector3 dir)
        {
            if (dir.sqrMagnitude < 0.0001f) return Vector2.zero;
            var desired = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            var rel = (desired - _yaw) * Mathf.Deg2Rad;
            // The returned x is strafe and y is forward, relative to the current yaw; a direction
            // straight ahead gives (0, 1).
            return new Vector2(Mathf.Sin(rel), Mathf.Cos(rel));
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}

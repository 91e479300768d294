using UnityEngine;

namespace Tellatia
{
    /// <summary>The pure rules of the downed state: the revive hold's progress,
    /// its reach, and regeneration after a quiet period.</summary>
    public static class DownedRules
    {
        /// <summary>A revived pawn comes back at this fraction of its maximum.</summary>
        public const float ReviveHealthFraction = 0.4f;

        /// <summary>The hold that restores a downed pawn.</summary>
        public const float ReviveSeconds = 3f;

        /// <summary>How close the reviver's body must be to its target.</summary>
        public const float ReviveRange = 3.5f;

        /// <summary>The give-up hold, in seconds.</summary>
        public const float GiveUpHoldSeconds = 2.5f;

        /// <summary>How long after the last damage before regeneration resumes.</summary>
        public const float RegenDelaySeconds = 5f;

        /// <summary>Regeneration's rate, per second, after the quiet.</summary>
        public const float RegenPerSecond = 20f;

        /// <summary>0..1 of the hold elapsed.</summary>
        public static float ReviveProgress(float elapsedSeconds)
        {
            // For example 1.5 seconds held gives 0.5; past three seconds it stays at 1.
            return Mathf.Clamp01(elapsedSeconds / ReviveSeconds);
        }

        /// <summary>May a revive hold continue: the reviver is up and on foot, the
        /// target is down and someone else, and the two are within reach.</summary>
        public static bool CanRevive(bool reviverIncapacitated, bool reviverSeated, bool targetDown,
            bool targetIsSelf, float distance)
        {
            // The range test is inclusive: exactly 3.5 m still counts.
            return !reviverIncapacitated && !reviverSeated && targetDown && !targetIsSelf
                   && distance <= ReviveRange;
        }

        /// <summary>One regeneration step; returns the resulting health, capped at max.
        /// Incapacitated, full, or not yet quiet leave health unchanged.</summary>
        public static float Regenerate(float health, float max, float sinceDamage, float dt, bool incapacitated)
        {
            // Regeneration waits for five quiet seconds and never acts while incapacitated or
            // full.
            if (incapacitated || health >= max || sinceDamage < RegenDelaySeconds) return health;
            // For example at 50 of 100 with dt 0.1, health rises to 52; the cap stops overshoot.
            return Mathf.Min(max, health + RegenPerSecond * dt);
        }

        /// <summary>The health a revived pawn comes back with.</summary>
        public static float RevivedHealth(float max) => max * ReviveHealthFraction;
    }
}

/*
 * Turns a build question into a BuildVerdict delivered through a callback. A pawn is first
 * expanded into the identities it builds as, and a bounds footprint is reduced to a centre and a
 * horizontal radius. The overloads then chain from pawn to builder list to explicit store, each
 * adding one step. Requests that cannot involve a claim are refused at once through the same
 * callback; all others go to the store's CheckBuild, and the store's result is mapped by
 * BuildVerdict.Of when its Then continuation runs.
 */
using System.Collections.Generic;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The answer to "can this player build in this scope at this absolute spot".
    /// </summary>
    public readonly struct BuildVerdict
    {
        /// <summary>The placement goes through.</summary>
        public static readonly BuildVerdict Yes = new BuildVerdict(BuildRefusal.None, "");

        /// <summary>
        /// BuildRefusal.None is the only value that counts as allowed; any other value is the
        /// reason for refusing.
        /// </summary>
        public readonly BuildRefusal Refusal;

        /// <summary>The claim the verdict is about, when there is one.</summary>
        public readonly string ClaimName;

        public BuildVerdict(BuildRefusal refusal, string claimName)
        {
            Refusal = refusal;
            // A null claim name is stored as empty, so Text and ToString can read its Length
            // without a null check.
            ClaimName = claimName ?? "";
        }

        public bool Allowed => Refusal == BuildRefusal.None;

        /// <summary>The prompt sentence for a refusal.</summary>
        public string Text => ClaimText.BuildRefusal(Refusal, ClaimName);

        /// <summary>The verdict an economy check's result maps to.</summary>
        public static BuildVerdict Of(EconomyResult result)
        {
            switch (result.Error)
            {
                case EconomyError.None:
                    return Yes;
                case EconomyError.NotPermitted:
                    // Only the NotPermitted case carries a name: the economy result's Message
                    // becomes ClaimName for the refusal text.
                    return new BuildVerdict(BuildRefusal.NotPermitted, result.Message);
                case EconomyError.NoClaim:
                    return new BuildVerdict(BuildRefusal.NoClaim, "");
                default:
                    // Any other economy error is reported as Unavailable rather than as a claim
                    // refusal.
                    return new BuildVerdict(BuildRefusal.Unavailable, "");
            }
        }

        public override string ToString()
        {
            // For example, NotPermitted with claim name "North" prints "NotPermitted (North)", and
            // an empty name prints just the enum name.
            return Allowed
                ? "allowed"
                : Refusal + (ClaimName.Length > 0 ? " (" + ClaimName + ")" : "");
        }
    }

    /// <summary>
    /// Who may build where: decided by the economy store's build check for the given scope, spot and
    /// builders. Scopes that are not a planet answer <see cref="BuildRefusal.NoClaim"/>.
    /// </summary>
    public static class BuildPermission
    {
        /// <summary>The identities a pawn builds as: their own crew identity first, then the other members
        /// of their crew.</summary>
        public static List<PlayerKey> Builders(PlayerController builder)
        {
            List<PlayerKey> builders = new List<PlayerKey>();
            if (builder == null)
            {
                return builders;
            }
            // The pawn's own identity goes first, and crew members equal to it are skipped so the
            // list has no duplicate of it. An empty own identity is left out, but crew members are
            // still listed.
            string own = builder.CrewIdentity;
            if (!string.IsNullOrEmpty(own))
            {
                builders.Add(new PlayerKey(own));
            }
            if (builder.InCrew)
            {
                foreach (CrewRoster.SummaryMember member in builder.CrewMembers)
                {
                    if (!string.IsNullOrEmpty(member.Identity) && member.Identity != own)
                    {
                        builders.Add(new PlayerKey(member.Identity));
                    }
                }
            }
            return builders;
        }

        /// <summary>May <paramref name="builder"/> build in <paramref name="scope"/> with footprint
        /// <paramref name="absoluteBounds"/>? The bounds' horizontal half-diagonal sizes the spot.</summary>
        public static void CanBuild(PlayerController builder, string scope, Bounds absoluteBounds,
            System.Action<BuildVerdict> done)
        {
            Vector3 extents = absoluteBounds.extents;
            // Only x and z count, so the radius reaches the footprint's corners in plan. For
            // example, extents (3, 10, 4) give a radius of 5 and ignore the height.
            CanBuild(builder, scope, absoluteBounds.center, new Vector2(extents.x, extents.z).magnitude, done);
        }

        /// <summary>May <paramref name="builder"/> build in <paramref name="scope"/> at
        /// <paramref name="absolutePosition"/> with a spot of <paramref name="radius"/>? <paramref name="done"/> may
        /// be null.</summary>
        public static void CanBuild(PlayerController builder, string scope, Vector3 absolutePosition, float radius,
            System.Action<BuildVerdict> done)
        {
            if (builder == null)
            {
                // No pawn to ask about: the verdict is unavailable.
                done?.Invoke(new BuildVerdict(BuildRefusal.Unavailable, ""));
                return;
            }
            // A pawn with no identity and no crew yields an empty list, which the final overload
            // refuses as NoClaim.
            CanBuild(Builders(builder), scope, absolutePosition, radius, done);
        }

        /// <summary>The builders-overload against the economy service's store. <paramref name="done"/>
        /// may be null.</summary>
        public static void CanBuild(IReadOnlyList<PlayerKey> builders, string scope, Vector3 absolutePosition,
            float radius, System.Action<BuildVerdict> done)
        {
            CanBuild(EconomyService.Store, builders, scope, absolutePosition, radius, done);
        }

        /// <summary>The builders-overload against an explicit store.</summary>
        public static void CanBuild(IEconomyStore store, IReadOnlyList<PlayerKey> builders, string scope,
            Vector3 absolutePosition, float radius, System.Action<BuildVerdict> done)
        {
            // An empty builder list, an empty scope or a non-planet scope is refused locally,
            // without asking the store.
            if (builders == null || builders.Count == 0 || string.IsNullOrEmpty(scope) ||
                !SystemLayout.IsAnyPlanet(scope))
            {
                done?.Invoke(new BuildVerdict(BuildRefusal.NoClaim, ""));
                return;
            }
            // Only the horizontal x and z of the position are sent, and a negative radius is
            // clamped to 0 before the check.
            store.CheckBuild(scope, absolutePosition.x, absolutePosition.z, Mathf.Max(0f, radius), builders)
                .Then(r => done?.Invoke(BuildVerdict.Of(r)));
        }
    }
}

/*
 * Ties a Vattalus interactable to one replicated open flag. The authority flips the flag through
 * an RPC, and every peer's change handler then drives the part. Update snaps or re-forces the
 * whole link group into the flag's value after spawn or a scope change. Static helpers find which
 * ShipInteractable owns a hit collider or part, gather the parts that move together, and push a
 * group into a state with the conform rule suspended. Prompts and the authority apply the same
 * rule: a closed ramp stays shut while its ship is in a space scope.
 */
using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Makes a Vattalus interactable part of a ship (door, ramp, hatch) networked: its open state is one
    /// replicated variable, and every part linked to it moves with it.
    /// </summary>
    [RequireComponent(typeof(VattalusInteractable))]
    public sealed class ShipInteractable : NetworkBehaviour
    {
        /// <summary>How close a pawn must be to use it, in metres.</summary>
        [Tooltip("How close a pawn must be to use it, in metres.")]
        public float Reach = 3.5f;

        /// <summary>Whether the part is active (open), replicated from the authority.</summary>
        public NetworkVariable<bool> Active = new NetworkVariable<bool>(false);

        /// <summary>
        /// Filled on first use by the Vattalus property. Unity's overloaded null check makes a
        /// destroyed component count as null, so it is looked up again.
        /// </summary>
        private VattalusInteractable _vattalus;

        /// <summary>The Vattalus part this marks.</summary>
        public VattalusInteractable Vattalus =>
            _vattalus != null ? _vattalus : _vattalus = GetComponent<VattalusInteractable>();

        /// <summary>The part's prompt: its activate or deactivate text.</summary>
        public InteractionPrompt Prompt
        {
            get
            {
                // Built anew on every read, so the text follows the current replicated value: the
                // deactivate text while open, the activate text while closed.
                return new InteractionPrompt("Player/Interact",
                    Active.Value ? Vattalus.deactivateText : Vattalus.activateText);
            }
        }

        /// <summary>The prompt as a pawn sees it: refused when not its ship, or when the ramp would open in space.</summary>
        public InteractionPrompt PromptFor(PlayerController pawn)
        {
            // Refusals keep the action, verb and target of the normal prompt and add a reason as
            // the fourth argument. The ownership check comes first, so a pawn that may not use the
            // ship sees that reason even for a ramp in space.
            InteractionPrompt open = Prompt;
            if (!ShipAccess.CanUse(Ship, pawn))
            {
                return new InteractionPrompt(open.Action, open.Verb, open.Target, "Not your ship");
            }

            if (OpeningRefusedInSpace)
            {
                return new InteractionPrompt(open.Action, open.Verb, open.Target,
                    "Can't open the ramp in space.");
            }

            return open;
        }

        /// <summary>
        /// The ramp does not open while its ship is in space; it can always be closed.
        /// </summary>
        public bool OpeningRefusedInSpace
        {
            get
            {
                // Only the closed-to-open move is refused. When Active is true the expression is
                // false, so closing is never blocked. A part that is not the ship's ramp, or a
                // ship with no identity, is never refused.
                return !Active.Value && IsRamp && Ship != null && Ship.Identity != null &&
                       TravelRules.IsSpace(Ship.Identity.ScopeKey);
            }
        }

        /// <summary>True on the one member that is the ship's ramp.</summary>
        public bool IsRamp => Ship != null && Ship.Ramp == this;

        /// <summary>
        /// Filled like _vattalus, found by searching up from this object.
        /// </summary>
        private ShipController _ship;

        /// <summary>The ship this part belongs to.</summary>
        public ShipController Ship => _ship != null ? _ship :
            _ship = GetComponentInParent<ShipController>();

        /// <summary>
        /// Marks the group for a one-time snap on the next spawned Update and subscribes to later
        /// changes. A part that arrives with the flag already set is therefore put into that state
        /// without toggling. The handler is removed again on despawn.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            _snap = true;
            Active.OnValueChanged += OnActiveChanged;
        }

        public override void OnNetworkDespawn()
        {
            Active.OnValueChanged -= OnActiveChanged;
        }

        /// <summary>
        /// Move the part toward the new state when the replicated variable changes.
        /// </summary>
        private void OnActiveChanged(bool was, bool now)
        {
            // Every peer, the authority included, reacts here rather than in RpcToggle, so the
            // motion follows the replicated value. Only this part is driven here, with a second
            // argument of false, unlike the group helpers, which pass true.
            if (Vattalus != null)
            {
                Vattalus.InteractForceToState(now, false);
            }
        }

        /// <summary>
        /// _snap requests the one-time group snap and _scope is the last identity scope seen.
        /// _forceAt and _forceAgainAt are unscaled times of pending group forces, where -1 means
        /// none.
        /// </summary>
        private bool _snap;
        private string _scope;
        private float _forceAt = -1f;
        private float _forceAgainAt = -1f;

        private void Update()
        {
            // When the identity moves to another scope, force the group into its state now and once more a
            // second later.
            if (IsSpawned && Identity.ScopeKey != _scope)
            {
                // The first scope seen after spawn only records the key; only a later change
                // schedules forces. Example: if the scope changes at t=10, forces run on the first
                // frames at or after t=10 and t=11.
                if (_scope != null)
                {
                    _forceAt = Time.unscaledTime;
                    _forceAgainAt = Time.unscaledTime + 1f;
                }
                _scope = Identity.ScopeKey;
            }

            if (IsSpawned && _forceAt >= 0f && Time.unscaledTime >= _forceAt && Vattalus != null)
            {
                // Shifts the second pending time into place, so this branch runs twice and stops
                // once _forceAt becomes -1.
                _forceAt = _forceAgainAt;
                _forceAgainAt = -1f;
                ForceGroup(LinkGroup(Vattalus), Active.Value);
            }

            // Runs after the force step, so on a frame with both a pending snap and a pending
            // force, the group is forced and then snapped.
            if (!_snap || !IsSpawned)
            {
                return;
            }

            _snap = false;
            if (Vattalus != null)
            {
                // Every member of the group, not just this part.
                SnapGroup(LinkGroup(Vattalus), Active.Value);
            }
        }

        /// <summary>
        /// The ShipInteractable on <paramref name="part"/>, else on the first member of its link group that has one.
        /// </summary>
        public static ShipInteractable For(VattalusInteractable part)
        {
            // A null part gives null, which lets ForCollider pass through levels that have no
            // Vattalus part.
            if (part == null)
            {
                return null;
            }

            ShipInteractable direct = part.GetComponent<ShipInteractable>();
            if (direct != null)
            {
                return direct;
            }

            // Reached when the part is only linked to the networked one, so any member of its
            // group resolves to the same ShipInteractable. The first member in LinkGroup order
            // wins; that first member is start itself, which was already checked.
            foreach (VattalusInteractable member in LinkGroup(part))
            {
                ShipInteractable found = member.GetComponent<ShipInteractable>();
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The ShipInteractable for <paramref name="hit"/>: the nearest Vattalus part up its hierarchy that has one.
        /// </summary>
        public static ShipInteractable ForCollider(Component hit)
        {
            // Walks from the hit transform up to the root and stops at the first level whose part
            // resolves. A null hit yields null.
            for (Transform t = hit != null ? hit.transform : null; t != null; t = t.parent)
            {
                ShipInteractable part = For(t.GetComponent<VattalusInteractable>());
                if (part != null)
                {
                    return part;
                }
            }

            return null;
        }

        /// <summary>
        /// Everything that moves as one with <paramref name="start"/>: Vattalus's links, and outside play mode
        /// also every part under the root that links back to a member. A seat stands alone, and a group with no
        /// conforming member is only <paramref name="start"/>.
        /// </summary>
        public static List<VattalusInteractable> LinkGroup(VattalusInteractable start)
        {
            // The result is never null; it is empty only for a null start.
            List<VattalusInteractable> group = new List<VattalusInteractable>();
            if (start == null)
            {
                return group;
            }

            group.Add(start);
            // Seats never gather links, so a seat's group is just itself.
            if (start.isSeat)
            {
                return group;
            }

            // Outside play mode, the reverse links are found by sweeping the whole root.
            VattalusInteractable[] all = Application.isPlaying
                ? null
                : start.transform.root.GetComponentsInChildren<VattalusInteractable>(true);
            // Conform starts from start's own flag and becomes true if any joined member has the
            // flag set.
            bool conform = start.conformLinked;
            // A breadth-first walk over a list that grows as Join appends, so links of links are
            // followed. Join's duplicate check ends the walk on cycles. In play mode only forward
            // links are followed, because all is null.
            for (int i = 0; i < group.Count; i++)
            {
                VattalusInteractable vi = group[i];
                if (vi.linkedInteractables != null)
                {
                    foreach (VattalusInteractable n in vi.linkedInteractables)
                    {
                        Join(group, n, ref conform);
                    }
                }

                if (all != null)
                {
                    foreach (VattalusInteractable o in all)
                    {
                        // Reverse link: a part elsewhere under the root that lists this member
                        // also joins, including parts on inactive objects.
                        if (o.linkedInteractables != null && o.linkedInteractables.Contains(vi))
                        {
                            Join(group, o, ref conform);
                        }
                    }
                }
            }

            // Example: A links B and neither has conformLinked set, so the group collapses to [A].
            // If B had the flag set, [A, B] would be kept.
            if (!conform)
            {
                group.Clear();
                group.Add(start);
            }

            return group;
        }

        /// <summary>
        /// Skips null, seats and members already present. A joined part's conform flag is OR-ed
        /// into the group's flag.
        /// </summary>
        private static void Join(List<VattalusInteractable> group, VattalusInteractable n, ref bool conform)
        {
            // Seats never join a group.
            if (n == null || n.isSeat || group.Contains(n))
            {
                return;
            }

            group.Add(n);
            conform |= n.conformLinked;
        }

        /// <summary>
        /// Force a group into <paramref name="state"/> with Vattalus's conform rule off for the duration,
        /// moving each part away from the state and back so it moves even when it already believes it is there.
        /// </summary>
        public static void ForceGroup(List<VattalusInteractable> group, bool state)
        {
            // Saves each flag by index so the finally block restores exactly what was there, even
            // if a state change throws.
            bool[] conforms = new bool[group.Count];
            for (int i = 0; i < group.Count; i++)
            {
                conforms[i] = group[i].conformLinked;
                group[i].conformLinked = false;
            }

            try
            {
                foreach (VattalusInteractable part in group)
                {
                    if (part == null)
                    {
                        continue;
                    }
                    // Driving to the opposite state first means a part already at the target state
                    // still receives a change back to it.
                    part.InteractForceToState(!state, true);
                    part.InteractForceToState(state, true);
                }
            }
            finally
            {
                for (int i = 0; i < group.Count; i++)
                {
                    group[i].conformLinked = conforms[i];
                }
            }
        }

        /// <summary>
        /// Put a group straight into <paramref name="state"/> with no toggling, with Vattalus's conform rule
        /// off for the duration.
        /// </summary>
        public static void SnapGroup(List<VattalusInteractable> group, bool state)
        {
            // Uses the same save-and-restore of conform flags as ForceGroup, but here each part is
            // set once, straight to the target state.
            bool[] conforms = new bool[group.Count];
            for (int i = 0; i < group.Count; i++)
            {
                conforms[i] = group[i].conformLinked;
                group[i].conformLinked = false;
            }

            try
            {
                foreach (VattalusInteractable part in group)
                {
                    part.InteractForceToState(state, true);
                }
            }
            finally
            {
                for (int i = 0; i < group.Count; i++)
                {
                    group[i].conformLinked = conforms[i];
                }
            }
        }

        /// <summary>
        /// The point nearest to <paramref name="point"/> on the bounds of the group's enabled, solid colliders,
        /// or this part's position when that is nearer.
        /// </summary>
        public Vector3 NearestPointTo(Vector3 point)
        {
            // The part's own position is the starting candidate, so the result is never farther
            // from the point than that position.
            Vector3 nearest = transform.position;
            float nearestSqr = (nearest - point).sqrMagnitude;
            List<VattalusInteractable> group = Vattalus != null
                ? LinkGroup(Vattalus)
                : new List<VattalusInteractable>();
            foreach (VattalusInteractable member in group)
            {
                if (member == null)
                {
                    continue;
                }

                // The search includes inactive children; the filter below then drops disabled,
                // trigger and inactive colliders.
                foreach (Collider collider in member.GetComponentsInChildren<Collider>(true))
                {
                    if (collider == null || collider.isTrigger || !collider.enabled ||
                        !collider.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // Uses the axis-aligned world bounds, not the collider's shape, so on rotated
                    // or concave parts the point can lie off the surface. A point inside the
                    // bounds returns itself at distance zero.
                    Vector3 closest = collider.bounds.ClosestPoint(point);
                    float sqr = (closest - point).sqrMagnitude;
                    if (sqr < nearestSqr)
                    {
                        nearest = closest;
                        nearestSqr = sqr;
                    }
                }
            }

            return nearest;
        }

        /// <summary>Ask the authority to flip the part's state.</summary>
        public void Toggle()
        {
            // Runs on the authority. Nothing changes locally until the new value replicates back
            // and fires OnActiveChanged.
            AuthorityRpc(new Action(RpcToggle));
        }

        [AuthorityRpc]
        private void RpcToggle()
        {
            if (!HasAuthority)
            {
                return;
            }

            // Repeats the space rule on the authority, so the rule holds whatever prompt the
            // caller saw.
            if (OpeningRefusedInSpace)
            {
                NebulaLog.Info("[travel] " + name + ": the ramp stays shut in space");
                return;
            }

            Active.Value = !Active.Value;
        }
    }
}

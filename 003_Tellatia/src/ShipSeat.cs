using System.Collections.Generic;
using Tellatia.Economy;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>A place in a ship where a pawn can sit down: a cockpit seat, a passenger
    /// couch. The seat sits on a <see cref="VattalusInteractable"/>, whose state follows
    /// whether the seat is occupied, and pressing interact sits the pawn down in it.
    ///
    /// <para><b>What sitting does.</b> On the pawn, <see cref="PlayerController.SeatShipNetId"/>
    /// and <see cref="PlayerController.SeatIndex"/> record the seat. On this seat,
    /// <see cref="OccupantNetId"/> records who is in it. A pilot seat also hands the
    /// ship's helm to the pawn.</para>
    ///
    /// <para><b>Whose pawn sits.</b> Only a pawn allowed to use the ship may sit down in
    /// it; a refused pawn is told so on its HUD.</para>
    /// </summary>
    public sealed class ShipSeat : NetworkBehaviour
    {
        [Tooltip("How close a pawn must be to sit down, in metres.")]
        public float Reach = 3f;

        [Tooltip("Sitting here flies the ship.")]
        public bool IsPilotSeat;

        [Tooltip("Where the occupant's eyes go (from the Vattalus seat's camera anchor).")]
        public Transform CameraAnchor;

        [Tooltip("Where a pawn stands after leaving the seat. Empty: one metre behind the seat.")]
        public Transform ExitPoint;

        [Tooltip("The verb the HUD shows for this seat, in natural case.")]
        public string Label = "Sit";

        /// <summary>Who is in the seat: the occupant's NetId, or 0 for empty.</summary>
        public NetworkVariable<ulong> OccupantNetId = new NetworkVariable<ulong>();

        private ShipController _ship;
        private VattalusInteractable _vattalus;
        private bool _snap;
        private string _scope;
        private float _resnapAt = -1f;
        private float _resnapAgainAt = -1f;
        private const float ResnapAgainSeconds = 1f;

        /// <summary>
        /// The parent ShipController is looked up once and cached; a seat with no ship above it
        /// falls back to its own identity and the hull root elsewhere.
        /// </summary>
        public ShipController Ship => _ship != null ? _ship : (_ship = GetComponentInParent<ShipController>());
        public bool IsOccupied => OccupantNetId.Value != 0;

        public InteractionPrompt Prompt => IsOccupied
            ? InteractionPrompt.None
            : new InteractionPrompt("Player/Interact", Label, "", "");

        /// <summary>Whether <paramref name="pawn"/> could sit down here.</summary>
        public InteractionPrompt PromptFor(PlayerController pawn)
        {
            if (IsOccupied) return InteractionPrompt.None;
            return ShipAccess.CanUse(Ship, pawn)
                ? Prompt
                : new InteractionPrompt("Player/Interact", Label, "", "Not your ship");
        }

        /// <summary>Where a pawn stands, in the hull's frame, given its body's eye
        /// height: the anchor is eye-level, so the body hangs from it.</summary>
        public Vector3 PawnAnchorLocal(float eyeHeight)
        {
            var hull = Ship != null ? (Transform)Ship.transform : transform.root;
            var eye = CameraAnchor != null ? CameraAnchor.position : transform.position + Vector3.up * 0.6f;
            // The anchor marks the eyes, so the body origin hangs eyeHeight below it: an anchor
            // 1.6 m up with eyeHeight 1.6 puts the pawn's feet at 0 in the hull frame.
            return hull.InverseTransformPoint(eye) - Vector3.up * eyeHeight;
        }

        /// <summary>The yaw that puts the pawn's eyes along the anchor's own view, in
        /// the hull's frame.</summary>
        public float FacingYawLocal
        {
            get
            {
                var hull = Ship != null ? (Transform)Ship.transform : transform.root;
                var forward = CameraAnchor != null ? CameraAnchor.forward : transform.forward;
                var local = hull.InverseTransformDirection(forward);
                // Only the heading counts; flattening the view drops any pitch of the anchor
                // before the yaw is taken.
                local.y = 0f;
                // A view pointing almost straight up or down has no usable heading, so the yaw
                // falls back to 0 rather than an unstable Atan2 result.
                return local.sqrMagnitude <= 1e-4f
                    ? 0f
                    : Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            }
        }

        /// <summary>Where a pawn that gets up appears: the exit point if one is set,
        /// else behind the seat, lowered from the anchor's height.</summary>
        public Vector3 ExitWorldPosition
        {
            get
            {
                if (ExitPoint != null) return ExitPoint.position;
                var hull = Ship != null ? (Transform)Ship.transform : transform.root;
                // The backward direction is flattened in the hull frame so a tilted anchor still
                // puts the exit on the deck, not above or below it.
                var back = hull.InverseTransformDirection(CameraAnchor != null ? -CameraAnchor.forward : -transform.forward);
                back.y = 0f;
                var local = hull.InverseTransformPoint(CameraAnchor != null ? CameraAnchor.position : transform.position);
                // From the eye point, 1.2 m back and 1.2 m down; with a zero-length back (anchor
                // facing straight up) only the drop applies.
                return hull.TransformPoint(local + back.normalized * 1.2f - Vector3.up * 1.2f);
            }
        }

        public override void OnNetworkSpawn()
        {
            _vattalus = GetComponent<VattalusInteractable>();
            // Unsubscribed in OnNetworkDespawn, so a respawned seat never holds two handlers.
            OccupantNetId.OnValueChanged += OnOccupantChanged;
            // Show the occupancy the seat already had when it spawned, on the next Update.
            _snap = true;
        }

        // Re-enabling the seat, or moving it to another scope, re-applies the seat's pose:
        // once right away and, after a scope change, once more a second later.
        private void OnEnable()
        {
            // _scope is null until the first spawned Update, so enabling before then schedules
            // nothing.
            if (_scope != null) _resnapAt = Time.unscaledTime;
        }

        private void Update()
        {
            // Only a change after the first recorded scope schedules a re-pose; the first
            // assignment just records it.
            if (IsSpawned && Identity.ScopeKey != _scope)
            {
                if (_scope != null)
                {
                    // The scope changed: re-pose now and once more a second later.
                    _resnapAt = Time.unscaledTime;
                    _resnapAgainAt = Time.unscaledTime + ResnapAgainSeconds;
                }
                _scope = Identity.ScopeKey;
            }

            if (IsSpawned && _resnapAt >= 0f && Time.unscaledTime >= _resnapAt)
            {
                // The second re-pose, if one is pending, becomes the next target; otherwise
                // _resnapAt drops to -1 and nothing more runs.
                _resnapAt = _resnapAgainAt;
                _resnapAgainAt = -1f;
                ForcePose();
            }

            if (!_snap || !IsSpawned) return;
            _snap = false;
            // Put the seat and its linked parts in the occupancy state.
            if (_vattalus == null) return;
            if (_vattalus.linkedInteractables != null)
            {
                foreach (var linked in _vattalus.linkedInteractables)
                {
                    // A linked part follows the seat when either it or the seat asks for
                    // conforming.
                    if (linked != null && (linked.conformLinked || _vattalus.conformLinked))
                        linked.InteractForceToState(IsOccupied, true);
                }
            }
            _vattalus.InteractForceToState(IsOccupied, true);
        }

        private void ForcePose()
        {
            if (_vattalus == null) return;
            // The seat comes first, and duplicates are filtered out so each part is forced once.
            var poses = new List<VattalusInteractable> { _vattalus };
            if (_vattalus.linkedInteractables != null)
            {
                foreach (var linked in _vattalus.linkedInteractables)
                {
                    if (linked != null && (linked.conformLinked || _vattalus.conformLinked)
                        && !poses.Contains(linked)) poses.Add(linked);
                }
            }
            ShipInteractable.ForceGroup(poses, IsOccupied);
        }

        public override void OnNetworkDespawn()
        {
            OccupantNetId.OnValueChanged -= OnOccupantChanged;
        }

        private void OnOccupantChanged(ulong was, ulong now)
        {
            // Change callbacks animate (false), unlike the instant snap applied at spawn.
            if (_vattalus != null) _vattalus.InteractForceToState(now != 0, false);
        }

        /// <summary>The LOCAL action when we press interact at this seat: sit down.
        /// True when a request was sent.</summary>
        public bool TrySit(PlayerController pawn)
        {
            // Only the pawn's own authority may sit it down, since the pawn's seat variables are
            // written directly below.
            if (!IsSpawned || pawn == null || !pawn.HasAuthority || IsOccupied) return false;
            if (!ShipAccess.CanUse(Ship, pawn))
            {
                pawn.NotifyShipRefused(Ship);
                return false;
            }
            // Close enough: the seat's anchor, brought into the pawn's scope.
            var seatAt = pawn.Identity.FromScope(CameraAnchor != null ? CameraAnchor.position : transform.position);
            // Squared distances avoid a square root; Reach 3 means anything farther than 9 in
            // squared metres is refused.
            if ((pawn.EyePosition - seatAt).sqrMagnitude > Reach * Reach) return false;

            // The seat is named by its ship's NetId plus this behaviour's index; without a ship
            // the seat's own NetId stands in.
            pawn.SeatShipNetId.Value = Ship != null ? Ship.NetId : Identity.NetId;
            pawn.SeatIndex.Value = BehaviourIndex;
            // Occupancy is written by the seat's authority, so it travels by RPC rather than being
            // set here.
            AuthorityRpc<ulong>(RpcOccupy, pawn.NetId);
            // A pilot seat hands the helm to the pawn.
            if (IsPilotSeat && Ship != null) Ship.SetPilot(pawn.NetId);
            return true;
        }

        /// <summary>Stands <paramref name="pawn"/> up out of this seat: the seat is
        /// cleared, and a pilot seat leaves the helm unmanned.</summary>
        public void Stand(PlayerController pawn)
        {
            if (!IsSpawned || pawn == null) return;
            AuthorityRpc<ulong>(RpcVacate, pawn.NetId);
            if (IsPilotSeat && Ship != null) Ship.SetPilot(0); // the helm is unmanned
        }

        [AuthorityRpc]
        private void RpcOccupy(ulong pawnNetId)
        {
            if (!HasAuthority) return;
            // A second sitter overwrites the first; the clash is only logged.
            if (OccupantNetId.Value != 0 && OccupantNetId.Value != pawnNetId)
                NebulaLog.Warn($"{name}: {pawnNetId} sat down on top of {OccupantNetId.Value}");
            OccupantNetId.Value = pawnNetId;
        }

        [AuthorityRpc]
        private void RpcVacate(ulong pawnNetId)
        {
            // Only the recorded occupant can vacate, so a late stand-up from someone else never
            // clears a new sitter.
            if (!HasAuthority || OccupantNetId.Value != pawnNetId) return;
            OccupantNetId.Value = 0;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = IsPilotSeat ? Color.cyan : Color.green;
            var eye = CameraAnchor != null ? CameraAnchor.position : transform.position;
            Gizmos.DrawWireSphere(eye, 0.15f);
            Gizmos.DrawLine(eye, ExitWorldPosition);
        }
    }
}

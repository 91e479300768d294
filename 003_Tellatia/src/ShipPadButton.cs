/*
 * Lets a player call their ship to the pad this button is linked to. Press first runs local
 * checks: the Refusal hook, whether the pad fits the ship kind, ships already on the pad, the
 * per-owner cooldown, and whether the game mode, prefab, director and booking exist. It then asks
 * PadBooking to reserve the pad. On a grant, CallShip sends an entity request for the ship's key,
 * and the answer decides whether to use the reply, restore the ship through ShipRecall, or spawn a
 * first ship in SpawnFirstShip. Any outcome other than a recalled, restored or spawned ship
 * releases the reservation. Every path after the first null check ends in Finish. PromptFor and
 * PickRefusal build interface text from the same pad checks.
 */
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    public sealed class ShipPadButton : MonoBehaviour
    {
        [Tooltip("The pad this button calls ships to.")]
        public ShipPad Pad;

        [Tooltip("How close a pawn's eyes must be to press it, in metres (the worker allows twice this, for latency).")]
        public float Reach = 3.5f;

        [Tooltip("Seconds between one player's presses, so a double tap never stacks two ships.")]
        public float CooldownSeconds = 3f;

        /// <summary>
        /// Registry of enabled buttons: OnEnable adds a button and OnDisable removes it. Find scans
        /// it in order.
        /// </summary>
        public static readonly List<ShipPadButton> All = new List<ShipPadButton>();

        /// <summary>
        /// Optional hook. A non-empty string it returns makes Press stop with Unavailable before
        /// any pad check.
        /// </summary>
        public System.Func<PlayerController, string> Refusal;

        /// <summary>
        /// The {0} is filled with a pad id by BusyText.
        /// </summary>
        public const string BusyFreePadText = "Pad busy. Pad {0} is free";

        public const string AllPadsBusyText = "All pads busy";

        public const string AlreadyHereText = "Ship on pad";

        public const string TooSmallText = "Too big for this pad";

        /// <summary>
        /// Timeout passed to the entity request in CallShip.
        /// </summary>
        public const float RecallReplySeconds = 8f;

        /// <summary>
        /// Maps an owner to the unscaled time of their next allowed press. With CooldownSeconds 3,
        /// a stamp at t=10 stores 13, so a press at 12.5 gets Cooldown. It is stamped only after
        /// every local check passes, so a press refused earlier never starts the cooldown.
        /// </summary>
        private readonly Dictionary<string, float> _readyAt = new Dictionary<string, float>();

        /// <summary>
        /// Reused scratch list, filled by Pad.ShipsOnPad right before each use. Its contents
        /// reflect only the most recent fill.
        /// </summary>
        private readonly List<ShipController> _onPad = new List<ShipController>();

        private void OnEnable()
        {
            All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Skips destroyed buttons and buttons without a pad. Returns the first button whose pad id
        /// matches, or null.
        /// </summary>
        public static ShipPadButton Find(string padId)
        {
            foreach (ShipPadButton button in All)
            {
                if (button != null && button.Pad != null && button.Pad.PadId == padId)
                {
                    return button;
                }
            }
            return null;
        }

        /// <summary>
        /// A null or empty id gives "All pads busy". "B2" gives "Pad busy. Pad B2 is free".
        /// </summary>
        public static string BusyText(string freePadId)
        {
            return string.IsNullOrEmpty(freePadId) ? AllPadsBusyText : string.Format(BusyFreePadText, freePadId);
        }

        /// <summary>
        /// Uses the same action and labels as the allowed prompt in PromptFor and differs only in
        /// the last argument.
        /// </summary>
        public static InteractionPrompt Refused(string refusal)
        {
            return new InteractionPrompt("Player/Interact", "Call", "ship", refusal);
        }

        public InteractionPrompt PromptFor(string owner)
        {
            if (Pad == null)
            {
                return InteractionPrompt.None;
            }
            // Uses the kind-independent ownership check. Any ship not owned by this owner makes
            // the prompt a refusal that suggests a free pad for a small ship.
            Pad.ShipsOnPad(_onPad);
            foreach (ShipController ship in _onPad)
            {
                if (!ShipOwnership.IsOwnedBy(ship, owner))
                {
                    return Refused(BusyText(ShipPad.FindFree(Pad, null, ShipSize.Small)?.PadId));
                }
            }
            return new InteractionPrompt("Player/Interact", "Call", "ship", "");
        }

        /// <summary>
        /// Check order: missing pad, then pad size, then ships on the pad. Both branches inside the
        /// loop return, so only the first ship found decides between "Ship on pad" and the busy
        /// text. An empty pad yields "".
        /// </summary>
        public string PickRefusal(string owner, ShipKind kind)
        {
            if (Pad == null)
            {
                return AllPadsBusyText;
            }
            if (!Pad.Takes(kind))
            {
                return TooSmallText;
            }
            Pad.ShipsOnPad(_onPad);
            foreach (ShipController ship in _onPad)
            {
                if (ShipOwnership.IsOwnedBy(ship, owner, kind))
                {
                    return AlreadyHereText;
                }
                return BusyText(ShipPad.FindFree(Pad, null, ShipKinds.Size(kind))?.PadId);
            }
            return "";
        }

        /// <summary>
        /// Point 1.4 m in front of the button along its forward axis. It is drawn as a gizmo
        /// sphere.
        /// </summary>
        public Vector3 StandPosition => transform.position + transform.forward * 1.4f;

        /// <summary>
        /// Returns without calling Finish when the pawn, the worker or the pad is missing, so the
        /// pawn gets no result then.
        /// </summary>
        public void Press(PlayerController pawn, ShipKind kind = ShipKind.Starhopper)
        {
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            if (pawn == null || worker == null || Pad == null)
            {
                return;
            }
            string owner = ShipOwnership.OwnerOf(pawn);
            PadBooking booking = PadBooking.Instance;
            string refusal = Refusal != null ? Refusal(pawn) : "";
            if (!string.IsNullOrEmpty(refusal))
            {
                Finish(pawn, PadResult.Unavailable, "not theirs to use: " + refusal);
                return;
            }
            ShipSize size = ShipKinds.Size(kind);
            if (!Pad.Takes(kind))
            {
                // The suggested free pad comes from the booking and is sized for this kind, so it
                // can take the ship.
                Finish(pawn, PadResult.TooSmall, "a " + ShipKinds.DisplayName(kind) + " does not fit pad '" + Pad.PadId + "'", booking != null ? booking.FreePadNear(Pad, owner, size) : "");
                return;
            }
            Pad.ShipsOnPad(_onPad);
            // Any foreign ship makes the press Busy, even if the player's own ship is also on the
            // pad. The own-ship case is checked only after this loop finds none.
            foreach (ShipController onPad in _onPad)
            {
                if (!ShipOwnership.IsOwnedBy(onPad, owner, kind))
                {
                    Finish(pawn, PadResult.Busy, onPad.name + " (owner " + Short(onPad.OwnerIdentity.Value) + ") is on the pad", booking != null ? booking.FreePadNear(Pad, owner, size) : "");
                    return;
                }
            }
            if (_onPad.Count > 0)
            {
                Finish(pawn, PadResult.AlreadyHere, "their " + _onPad[0].name + " is already on the pad");
                return;
            }
            // This check comes after the pad checks, so a pawn told Busy or TooSmall can press
            // again at once.
            if (_readyAt.TryGetValue(owner, out float readyAt) && Time.unscaledTime < readyAt)
            {
                Finish(pawn, PadResult.Cooldown, "pressed again within the cooldown");
                return;
            }
            TellatiaGameMode mode = TellatiaGameMode.Instance;
            ShipDirector director = mode != null ? mode.GetComponent<ShipDirector>() : null;
            string key = ShipOwnership.ShipKey(owner, kind);
            GameObject prefab = mode != null ? mode.PrefabFor(kind) : null;
            // An empty ship key also stops the call here, before any cooldown or reservation.
            if (mode == null || prefab == null || director == null || booking == null || string.IsNullOrEmpty(key))
            {
                Finish(pawn, PadResult.Unavailable, "no ship prefab, director or pad booking yet");
                return;
            }
            // Stamped before the reservation callback runs, so a second press while the
            // reservation is pending gets Cooldown.
            _readyAt[owner] = Time.unscaledTime + CooldownSeconds;
            booking.Reserve(Pad, owner, delegate (PadReservationDecision decision, string freePad)
            {
                switch (decision)
                {
                    case PadReservationDecision.Granted:
                        CallShip(pawn, worker, director, prefab, booking, owner, key, kind);
                        break;
                    case PadReservationDecision.ReservedByOther:
                    case PadReservationDecision.Occupied:
                        {
                            // For small ships the pad suggested by the booking's answer is used as
                            // is. Larger sizes query again for a free pad that takes that size.
                            string text = size == ShipSize.Small ? freePad : booking.FreePadNear(Pad, owner, size);
                            Finish(pawn, PadResult.Busy, $"the pad's worker refused: {decision}", text);
                            break;
                        }
                    default:
                        Finish(pawn, PadResult.Unavailable, $"the pad's worker could not reserve it: {decision}");
                        break;
                }
            });
        }

        /// <summary>
        /// Payload order is pad id, pad position in absolute SystemLayout.Grid space, pad yaw,
        /// player name, then the container's scope key or the planet key. The request goes to the
        /// ship's key with kind 3101 and waits up to RecallReplySeconds.
        /// </summary>
        private void CallShip(PlayerController pawn, NebulaWorker worker, ShipDirector director, GameObject shipPrefab, PadBooking booking, string owner, string key, ShipKind kind)
        {
            string who = pawn != null ? pawn.PlayerName.Value : "?";
            Vector3 padAbsolute = SystemLayout.ToAbsolute(SystemLayout.Grid, Pad.transform.position);
            NetworkWriter w = new NetworkWriter(64);
            w.WriteString(Pad.PadId);
            w.WriteVector3(padAbsolute);
            w.WriteFloat(Pad.transform.eulerAngles.y);
            w.WriteString(who);
            w.WriteString(Pad.Container != null ? Pad.Container.ScopeKey : SystemLayout.PlanetKey);
            NebulaLog.Info("[pad] " + who + " pressed '" + Pad.PadId + "': looking for ship " + key);
            worker.RequestEntity(key, 3101, w.ToArray(), delegate (EntityRequestResult r)
            {
                // An answered reply counts as stored only when its first byte is 9. Such a reply
                // goes to the restore branch below instead of being used directly.
                bool stored = r.Status == EntityRequestStatus.Answered && r.Reply.Length != 0 && r.Reply[0] == 9;
                // Any other answered reply is cast to PadResult from its first byte. An empty
                // reply uses code 7. Only Recalled keeps the reservation.
                if (r.Status == EntityRequestStatus.Answered && !stored)
                {
                    int code;
                    if (r.Reply.Length == 0)
                    {
                        code = 7;
                    }
                    else
                    {
                        code = r.Reply[0];
                    }
                    PadResult result = (PadResult)code;
                    if (result != PadResult.Recalled)
                    {
                        booking.Release(Pad, owner);
                    }
                    Finish(pawn, result, (result == PadResult.Recalled) ? ("ship " + key + " recalled") : $"ship {key} answered {result}");
                }
                else if (r.Status == EntityRequestStatus.Unavailable)
                {
                    booking.Release(Pad, owner);
                    Finish(pawn, PadResult.Unavailable, "ship " + key + " did not answer");
                }
                else
                {
                    // Reached when the request was neither answered nor unavailable, or when the
                    // answer marked the ship stored.
                    ShipRecall recall = ShipRecall.Instance;
                    if (recall == null)
                    {
                        booking.Release(Pad, owner);
                        Finish(pawn, PadResult.Unavailable, "no ship recall on this worker");
                    }
                    else
                    {
                        if (stored)
                        {
                            NebulaLog.Info("[pad] ship " + key + " was on another planet or in space and is stored; restoring it on '" + Pad.PadId + "'");
                        }
                        recall.RestoreAtPad(Pad, key, who, delegate (PadRestoreOutcome outcome, string detail)
                        {
                            switch (outcome)
                            {
                                case PadRestoreOutcome.Restored:
                                    Finish(pawn, PadResult.Recalled, "ship " + key + " " + detail);
                                    break;
                                case PadRestoreOutcome.NoRecord:
                                    // A stored answer with no record ends as Unavailable. Without
                                    // that answer, NoRecord means the owner has no ship yet, so a
                                    // first one is spawned.
                                    if (stored)
                                    {
                                        booking.Release(Pad, owner);
                                        Finish(pawn, PadResult.Unavailable, "ship " + key + " was stored but has no record");
                                    }
                                    else
                                    {
                                        SpawnFirstShip(pawn, director, shipPrefab, booking, owner, key, kind, who, padAbsolute);
                                    }
                                    break;
                                case PadRestoreOutcome.Busy:
                                    booking.Release(Pad, owner);
                                    // After a restore reports Busy, the suggested free pad is
                                    // sized for this kind.
                                    Finish(pawn, PadResult.Busy, detail, booking.FreePadNear(Pad, owner, ShipKinds.Size(kind)));
                                    break;
                                default:
                                    booking.Release(Pad, owner);
                                    Finish(pawn, PadResult.Unavailable, "ship " + key + ": " + detail);
                                    break;
                            }
                        });
                    }
                }
            }, RecallReplySeconds);
        }

        /// <summary>
        /// Lists the pad again because time has passed during the entity request and restore. A
        /// ship that landed meanwhile makes the call Busy instead of spawning into it.
        /// </summary>
        private void SpawnFirstShip(PlayerController pawn, ShipDirector director, GameObject shipPrefab, PadBooking booking, string owner, string key, ShipKind kind, string who, Vector3 padAbsolute)
        {
            Pad.ShipsOnPad(_onPad);
            if (_onPad.Count > 0)
            {
                booking.Release(Pad, owner);
                Finish(pawn, PadResult.Busy, _onPad[0].name + " landed on the pad meanwhile", booking.FreePadNear(Pad, owner, ShipKinds.Size(kind)));
                return;
            }
            // Spawns at the pad's own position and rotation, inside its container, named "<kind
            // name> (<player>)" and carrying the key, owner and crew id. A null result means the
            // spawn failed.
            NetworkIdentity networkIdentity = director.Spawn(shipPrefab, Pad.transform.position, Pad.transform.rotation, Pad.Container, ShipKinds.DisplayName(kind) + " (" + who + ")", key, owner, pawn != null ? pawn.CrewId.Value : "");
            if (networkIdentity == null)
            {
                booking.Release(Pad, owner);
                Finish(pawn, PadResult.Unavailable, "spawn failed");
            }
            else
            {
                // Binds the key to this owner and kind. The reservation is kept because the pad is
                // now in use.
                ShipOwnership.Claim(owner, kind, key);
                Finish(pawn, PadResult.Spawned, $"spawned {networkIdentity.name} ({key}) at absolute {padAbsolute}");
            }
        }

        /// <summary>
        /// Logs one line and forwards the result to the pawn. The free-pad suffix is added only for
        /// Busy: Busy with "" logs ", no pad is free" and Busy with "B2" logs ", pad B2 is free".
        /// </summary>
        private void Finish(PlayerController pawn, PadResult result, string detail, string freePad = "")
        {
            string padId = Pad != null ? Pad.PadId : "?";
            string freeText = (result == PadResult.Busy) ? (", " + (string.IsNullOrEmpty(freePad) ? "no pad is free" : ("pad " + freePad + " is free"))) : "";
            NebulaLog.Info($"[pad] '{padId}' {(pawn != null ? pawn.PlayerName.Value : "?")}: {result} ({detail}{freeText})");
            if (pawn != null)
            {
                pawn.NotifyPadResult(padId, result, freePad);
            }
        }

        /// <summary>
        /// Empty gives "nobody". Ten characters or fewer are returned whole. "abcdefghijkl" becomes
        /// "abcdefghij…".
        /// </summary>
        private static string Short(string identity)
        {
            if (string.IsNullOrEmpty(identity))
            {
                return "nobody";
            }
            return (identity.Length <= 10) ? identity : (identity.Substring(0, 10) + "…");
        }

        /// <summary>
        /// In the editor, draws a line from the selected button to its pad and a small sphere at
        /// StandPosition.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (Pad == null)
            {
                return;
            }
            Gizmos.color = new Color(0.2f, 1f, 0.4f, 0.8f);
            Gizmos.DrawLine(transform.position, Pad.transform.position);
            Gizmos.DrawWireSphere(StandPosition, 0.3f);
        }
    }
}

/*
 * Adds the multi-bot scripts: four pad bots and a late bot that test pad allocation, a crew owner,
 * crewmate and outsider that test who may take a pilot seat, a relog run that parks a ship far out
 * and finds it again, pad clearing, a contract and vendor run, and a two-player Minerva flight.
 * Bots in separate processes coordinate only through flag files: Signal creates a file named after
 * the flag in SyncDir, and WaitSignal polls for it and leaves the outcome in the shared _signalled
 * field. Server answers come through static PlayerController events, filtered to this bot's pawn
 * and kept in fields such as _refusals and _lastRefusedShip. Most waits poll Unity's unscaled
 * clock against a deadline. A failure here is a logged FAIL line followed by the script stopping,
 * not a SmokeReport step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    public sealed partial class TellatiaBot
    {
        /// <summary>
        /// Hooks the seat-refusal and crew events. Start calls this and OnDestroy calls
        /// UnsubscribeChunk2, so the two lists must name the same handlers or a handler outlives
        /// the bot on a static event.
        /// </summary>
        void SubscribeChunk2()
        {
            PlayerController.ShipAccessRefused += OnShipRefused;
            PlayerController.CrewInvited += OnCrewInvited;
            PlayerController.CrewNoticeReceived += OnCrewNotice;
        }

        /// <summary>
        /// Mirror of SubscribeChunk2; each -= has to match a += there.
        /// </summary>
        void UnsubscribeChunk2()
        {
            PlayerController.ShipAccessRefused -= OnShipRefused;
            PlayerController.CrewInvited -= OnCrewInvited;
            PlayerController.CrewNoticeReceived -= OnCrewNotice;
        }

        /// <summary>
        /// The event is static and fires for every PlayerController on this client, hence the pawn
        /// filter. TryPilotSeat never reads a refusal directly: it snapshots _refusals and takes
        /// any increase as the answer to its own ask, and this is the only place the counter
        /// changes.
        /// </summary>
        void OnShipRefused(PlayerController pawn, string ship)
        {
            if (pawn != _pawn) return;
            _refusals++;
            _lastRefusedShip = ship ?? "";
        }

        void OnCrewInvited(PlayerController pawn, string from)
        {
            // Only logged; CrewMate watches HasPendingCrewInvite rather than this event to know an
            // invite came.
            if (pawn == _pawn) Log("crew invite from " + from);
        }

        void OnCrewNotice(PlayerController pawn, CrewNotice notice, string name)
        {
            // The name is appended only when one came with the notice: with name crewB the line
            // ends in the notice followed by " (crewB)", and with an empty or null name nothing is
            // added.
            if (pawn == _pawn) Log($"crew notice: {notice}{(string.IsNullOrEmpty(name) ? "" : " (" + name + ")")}");
        }

        /// <summary>
        /// The ship pads: each of four bots calls a ship to its own pad and checks it is alone there; pad 4's bot
        /// then stores its ship once the late bot has pressed on the full pads.
        /// </summary>
        IEnumerator Pads()
        {
            // Each of the four pad bots runs this with its own PadId; the button has to be loaded
            // on this client before anything else happens.
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(button);
            // Raised once this bot stands at its button. The loop below holds every pad bot until
            // all four have raised theirs, so the four presses are sent at about the same time
            // rather than one pad after another.
            Signal("pads.ready." + PadId);
            for (var p = 1; p <= 4; p++)
            {
                // Each bot also waits on its own flag, which already exists and returns at once. A
                // timeout on any of the four pads ends this bot's run, with up to 120 s allowed
                // per pad.
                yield return WaitSignal("pads.ready." + p, 120f);
                if (!_signalled) { Log($"FAIL the bot of pad {p} never got to its button"); yield break; }
            }
            button = FindButton();
            yield return Press(button, "press on pad " + PadId);
            // Press leaves _lastResult null when no answer comes within 10 s, which Answer prints
            // as "nothing"; anything other than Spawned stops this bot.
            if (_lastResult != PadResult.Spawned) { Log("FAIL the press on pad " + PadId + " answered " + Answer() + ", not Spawned"); yield break; }
            // Polls every 0.5 s for up to 20 s. Both conditions must hold: a ship owned by this
            // pawn that exists but is not yet held by the pad keeps the loop going.
            var until = Time.unscaledTime + 20f;
            ShipController ship;
            while ((ship = OwnShip()) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship never appeared on pad " + PadId); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            // The count below is taken 2 s after this bot's own ship arrived, so it includes any
            // other ship that reached the same pad within that time.
            yield return new WaitForSeconds(2f);
            var onPad = new List<ShipController>();
            // ShipsOnPad fills the given list with the ships the pad reports; a count other than
            // one, or this ship missing from it, fails the pad.
            button.Pad.ShipsOnPad(onPad);
            Log($"pad {PadId} holds {onPad.Count} ship(s), mine {(button.Pad.Holds(ship) ? "among them" : "not among them")}: {Where(ship.Identity)}");
            if (onPad.Count != 1 || !button.Pad.Holds(ship)) { Log($"FAIL pad {PadId} should hold my ship alone"); yield break; }
            Log($"my ship is alone on pad {PadId}");
            // PadLate waits for this flag from all four pads before its first press.
            Signal("pads.onpad." + PadId);

            // Only pad 4's bot goes on. The others end here with their ships left standing, which
            // keeps pads 1 to 3 occupied for PadLate's presses.
            if (PadId != "4") yield break;
            // Wait for the late bot's press on the full pads, then store the ship to free pad 4.
            yield return WaitSignal("pads.late.allbusy", 180f);
            if (!_signalled) { Log("FAIL the late bot never reported its first press"); yield break; }
            Log("storing my ship to free pad 4");
            // Storing is seen as OwnShip returning null, meaning no spawned ship owned by this
            // pawn is left on this client, polled every 0.5 s for up to 20 s.
            _pawn.RequestScrapShip();
            until = Time.unscaledTime + 20f;
            while (OwnShip() != null)
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship was never stored"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            // IsClear is only logged; the flag below is raised whatever it says.
            Log($"pad 4 is clear: {button.Pad.IsClear}");
            // PadLate's second press waits on this flag.
            Signal("pads.4.stored");
        }

        /// <summary>
        /// The late bot: waits for every pad to hold a ship, presses pad 1 while all are full, presses again once
        /// pad 4 is freed, and goes to pad 4 if the refusal names it.
        /// </summary>
        IEnumerator PadLate()
        {
            // Every pad bot's onpad flag must exist before anything happens here. With up to 240 s
            // per flag, this wait can run to 960 s, 16 minutes, before the first press.
            for (var p = 1; p <= 4; p++)
            {
                yield return WaitSignal("pads.onpad." + p, 240f);
                if (!_signalled) { Log($"FAIL pad {p} never got its ship"); yield break; }
            }
            // Pad 1 is pressed both times. Only the second answer is checked, and it has to be
            // Busy naming pad 4 before the bot moves to pad 4.
            var first = ShipPadButton.Find("1");
            if (first == null) { Log("FAIL no button for pad 1 loaded"); yield break; }
            yield return GoToButton(first);
            yield return new WaitForSeconds(2f);
            var onPad = new List<ShipController>();
            // Logs what each pad holds as seen from this client; a pad whose button is not loaded
            // here is reported and skipped, not failed.
            foreach (var p in new[] { "1", "2", "3", "4" })
            {
                var buttonOfPad = ShipPadButton.Find(p);
                if (buttonOfPad == null) { Log($"pad {p}: not loaded here"); continue; }
                buttonOfPad.Pad.ShipsOnPad(onPad);
                Log($"pad {p} holds {onPad.Count} ship(s): {string.Join(", ", onPad.ConvertAll(s => s.name))}");
            }
            // This answer is not checked. The flag goes up right after whatever came back, which
            // lets pad 4's bot store its ship.
            yield return Press(ShipPadButton.Find("1"), "press on full pads");
            Signal("pads.late.allbusy");
            yield return WaitSignal("pads.4.stored", 120f);
            if (!_signalled) { Log("FAIL pad 4 was never freed"); yield break; }
            // Pad 4's bot already waited 1 s after seeing its ship gone before raising the stored
            // flag, so the second press comes at least 4.5 s after that.
            yield return new WaitForSeconds(3.5f);
            yield return Press(ShipPadButton.Find("1"), "press with pad 4 free");
            // _lastFreePad comes from the same pad answer as _lastResult, and Press clears both
            // first. Any other answer ends the script quietly, with no FAIL line.
            if (_lastResult != PadResult.Busy || _lastFreePad != "4") yield break;
            var four = ShipPadButton.Find("4");
            if (four == null) { Log("FAIL no button for pad 4 loaded"); yield break; }
            yield return GoToButton(four);
            // Pressed at pad 4 through a fresh lookup. The ship must then be found owned by this
            // pawn and held by pad 4 within 20 s.
            yield return Press(ShipPadButton.Find("4"), "press on the free pad");
            var until = Time.unscaledTime + 20f;
            ShipController ship;
            while ((ship = OwnShip()) == null || !four.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship never appeared on pad 4"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"my ship is on pad 4: {Where(ship.Identity)}");
        }

        /// <summary>The owner's half of the crew smoke: calls a ship, waits for crewB to be refused at its seat, then invites crewB and waits for a crew of two.</summary>
        IEnumerator CrewOwner()
        {
            // Same call-and-wait as the pad scripts, on this bot's PadId. CrewMate only looks on
            // pad 1 through OthersShipOnPad("1"), so the owner has to run with pad 1.
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(button);
            yield return Press(button, "call ship");
            if (_lastResult != PadResult.Spawned) { Log("FAIL the press answered " + Answer() + ", not Spawned"); yield break; }
            var until = Time.unscaledTime + 20f;
            ShipController ship = null;
            while ((ship = OwnShip()) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship never appeared on the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"my ship is on the pad: {ship.name}");
            // CrewMate starts nothing until this flag exists, waiting up to 120 s.
            Signal("crew.ship");

            // crewB tries the seat first, while still outside the crew.
            yield return WaitSignal("crew.b.refused", 120f);
            if (!_signalled) { Log("FAIL crewB never tried the pilot seat"); yield break; }
            Log("inviting crewB");
            // The invite names the player crewB. CrewMate proceeds only when its own pawn sees a
            // pending invite, so the crewmate bot has to be that player.
            _pawn.RequestCrewInviteByName("crewB");
            until = Time.unscaledTime + 60f;
            // Done when this pawn's own crew lists two members, which needs the accept to have
            // gone through. Polled every 0.5 s for up to 60 s, and a timeout logs the crew id and
            // count.
            while (_pawn.CrewMembers.Count < 2)
            {
                if (Time.unscaledTime > until) { Log($"FAIL no crew of two 60 s after the invite (crew '{_pawn.CrewId.Value}', {_pawn.CrewMembers.Count} member(s))"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"crew {_pawn.CrewId.Value}: {Members(_pawn)}");
            // CrewMate waits for this before trying the seat as a crewmate.
            Signal("crew.a.crew");
        }

        /// <summary>The crewmate's half: refused at the owner's seat, accepts the invite, flies a short hop from that seat and lands, then leaves the crew and tries the seat again.</summary>
        IEnumerator CrewMate()
        {
            yield return WaitSignal("crew.ship", 120f);
            if (!_signalled) { Log("FAIL crewA's ship never came"); yield break; }
            // Takes the first ship on pad 1 that this pawn's owner does not own, so any other
            // player's ship standing there would be chosen.
            var ship = OthersShipOnPad("1");
            if (ship == null) { Log("FAIL no one else's ship on pad 1"); yield break; }
            // Expected to be refused. Only sitting counts as a failure; a refusal and no reaction
            // at all both let the script go on.
            yield return TryPilotSeat(ship, "before joining the crew");
            if (_pawn.IsPiloting) { Log("FAIL sat in someone else's pilot seat outside their crew"); yield break; }
            Signal("crew.b.refused");

            // Polls the pending invite every 0.25 s for up to 60 s. The invite is only sent after
            // CrewOwner sees crew.b.refused, which was raised just above.
            var until = Time.unscaledTime + 60f;
            while (!_pawn.HasPendingCrewInvite)
            {
                if (Time.unscaledTime > until) { Log("FAIL no crew invite came"); yield break; }
                yield return new WaitForSeconds(0.25f);
            }
            Log($"accepting the invite from {_pawn.PendingCrewInviteFrom}");
            _pawn.RequestCrewAccept();
            until = Time.unscaledTime + 30f;
            // Both membership and a count of two are required, so joining a crew that does not yet
            // list both players keeps the wait going.
            while (!_pawn.InCrew || _pawn.CrewMembers.Count < 2)
            {
                if (Time.unscaledTime > until) { Log($"FAIL not in a crew of two 30 s after accepting (crew '{_pawn.CrewId.Value}', {_pawn.CrewMembers.Count} member(s))"); yield break; }
                yield return new WaitForSeconds(0.25f);
            }
            Log($"crew {_pawn.CrewId.Value}: {Members(_pawn)}");
            yield return WaitSignal("crew.a.crew", 60f);
            if (!_signalled) { Log("FAIL crewA never saw the crew of two"); yield break; }
            // Gives the ship's own CrewId up to 15 s to match this pawn's crew. A timeout here
            // does not fail; the seat attempt below decides. A destroyed ship object compares
            // equal to null under Unity's == operator, which the next line catches.
            until = Time.unscaledTime + 15f;
            while (ship != null && ship.CrewId.Value != _pawn.CrewId.Value && Time.unscaledTime < until) yield return new WaitForSeconds(0.25f);
            if (ship == null) { Log("FAIL crewA's ship left this client's view"); yield break; }
            Log($"the ship's crew is '{ship.CrewId.Value}', mine '{_pawn.CrewId.Value}'");
            yield return TryPilotSeat(ship, "as a crewmate");
            if (!_pawn.IsPiloting) { Log("FAIL a crewmate could not sit in the owner's pilot seat"); yield break; }
            Log($"piloting {ship.name} as a crewmate");
            // Altitude before lift-off, logged against the altitude after 3 s of full lift.
            var ground = ship.Altitude;
            // Fly holds the input for the full 3 s and returns when it expires; Landed still being
            // true afterwards fails the hop.
            yield return Fly(ship, new ShipController.PilotInput { Lift = 1f }, 3f);
            if (ship == null || ship.Landed.Value) { Log("FAIL still landed after 3 s of full lift"); yield break; }
            var top = ship.Altitude;
            Log($"hop: lifted off, altitude {ground:0.0} -> {top:0.0} m");
            // Level off, then come straight back down.
            yield return Fly(ship, new ShipController.PilotInput(), 2f);
            until = Time.unscaledTime + 40f;
            // Full down lift, renewed every 0.1 s with a 0.5 s window, so if this coroutine stops
            // the ship gets no input within half a second. Setting FlightOverrideUntil to -1
            // afterwards, a time already past, ends the override at once. The descent is capped at
            // 40 s.
            _pawn.FlightOverride = new ShipController.PilotInput { Lift = -1f };
            while (ship != null && !ship.Landed.Value && Time.unscaledTime < until)
            {
                _pawn.FlightOverrideUntil = Time.unscaledTime + 0.5f;
                yield return new WaitForSeconds(0.1f);
            }
            _pawn.FlightOverrideUntil = -1f;
            if (ship == null || !ship.Landed.Value) { Log("FAIL the hop never landed"); yield break; }
            Log($"crewmate flew the owner's ship: up to {top:0.0} m and landed again, {Where(ship.Identity)}");
            // Asks to stand and waits up to 10 s. Staying seated after that is not checked, and a
            // fixed 1 s pause comes before the flag.
            _pawn.RequestStand();
            until = Time.unscaledTime + 10f;
            while (_pawn.IsSeated && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            yield return new WaitForSeconds(1f);
            Signal("crew.b.flew");

            // CrewMate stays in the crew until Outsider has made its own attempt, and Outsider in
            // turn waits for crew.b.flew.
            yield return WaitSignal("crew.c.refused", 120f);
            if (!_signalled) { Log("FAIL the outsider never tried"); yield break; }
            Log("leaving the crew");
            // Leaving is confirmed by InCrew going false, polled every 0.25 s for up to 20 s.
            _pawn.RequestCrewLeave();
            until = Time.unscaledTime + 20f;
            while (_pawn.InCrew)
            {
                if (Time.unscaledTime > until) { Log("FAIL still in the crew 20 s after leaving"); yield break; }
                yield return new WaitForSeconds(0.25f);
            }
            Log("left the crew");
            yield return new WaitForSeconds(1f);
            if (ship == null) { Log("FAIL crewA's ship left this client's view"); yield break; }
            // The outcome is only logged, not checked; the script ends here whatever happens at
            // the seat.
            yield return TryPilotSeat(ship, "after leaving the crew");
        }

        /// <summary>Not in that ship's crew: warps to its pilot seat, asks to sit, and the refusal names the ship.</summary>
        IEnumerator Outsider()
        {
            yield return WaitSignal("crew.b.flew", 240f);
            if (!_signalled) { Log("FAIL crewB never flew"); yield break; }
            ShipController ship = null;
            // FindObjectsSortMode.None gives no order. With several foreign ships spawned, the one
            // tried is whichever comes first, judged against this pawn's owner key from
            // ShipOwnership.
            foreach (var s in UnityEngine.Object.FindObjectsByType<ShipController>(FindObjectsSortMode.None))
                if (s.IsSpawned && !ShipOwnership.IsOwnedBy(s, ShipOwnership.OwnerOf(_pawn))) { ship = s; break; }
            if (ship == null) { Log("FAIL no ship to try"); yield break; }
            yield return TryPilotSeat(ship, "as an outsider");
            // Raised after the attempt whatever its outcome; CrewMate waits on it before leaving
            // the crew.
            Signal("crew.c.refused");
        }

        /// <summary>Warps the pawn to the seat's exit spot, asks to sit, and says what came of it.</summary>
        IEnumerator TryPilotSeat(ShipController ship, string when)
        {
            // A null ship, or a ship without a pilot seat, ends the attempt with a log line and no
            // warp.
            var seat = ship != null ? ship.PilotSeat : null;
            if (seat == null) { Log($"pilot seat {when}: the ship has no pilot seat"); yield break; }
            // Warps 0.1 m above the seat's exit spot, converted to absolute coordinates, then
            // waits 1.5 s for the move before interacting.
            _pawn.RequestWarp(Absolute(seat.ExitWorldPosition) + Vector3.up * 0.1f);
            yield return new WaitForSeconds(1.5f);
            // Snapshot of the refusal counter: any increase after the interact is taken as the
            // answer to this attempt.
            var before = _refusals;
            _pawn.RequestInteract(seat);
            // Polls every 0.2 s and stops at the first of: seated, a new refusal, or 8 s. If a
            // seat and a refusal both come, the log below reports the seat.
            var until = Time.unscaledTime + 8f;
            while (!_pawn.IsPiloting && _refusals == before && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            if (_pawn.IsPiloting) Log($"pilot seat {when}: seated");
            else if (_refusals > before) Log($"pilot seat {when}: refused (Not your ship, {_lastRefusedShip})");
            else Log($"pilot seat {when}: nothing happened ({Where(_pawn.Identity)})");
        }

        /// <summary>
        /// Calls a ship, flies it far from town and lands, walks off and logs out; back in, asks where the ship is,
        /// recalls it to pad 2, stores it and recalls it from storage.
        /// </summary>
        IEnumerator Relog()
        {
            // Owner key before logging out, compared after the relog to show whether the same
            // identity came back.
            var me = ShipOwnership.OwnerOf(_pawn);
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(button);
            yield return Press(button, "call ship");
            if (_lastResult != PadResult.Spawned) { Log("FAIL the press answered " + Answer() + ", not Spawned"); yield break; }
            var until = Time.unscaledTime + 20f;
            ShipController ship = null;
            while ((ship = OwnShip()) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship never appeared on the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            yield return TryPilotSeat(ship, "of my own ship");
            if (!_pawn.IsPiloting) { Log("FAIL could not sit in my own pilot seat"); yield break; }
            // Climbs for 3 s, then holds full throttle, renewing the override every 0.1 s, until
            // the ship is AwayFromTownMetres from the town centre on the ground plane, the seat is
            // lost, or 45 s pass.
            yield return Fly(ship, new ShipController.PilotInput { Lift = 1f }, 3f);
            until = Time.unscaledTime + 45f;
            _pawn.FlightOverride = new ShipController.PilotInput { Throttle = 1f };
            while (ship != null && _pawn.IsPiloting && FlatFromTown(ship) < AwayFromTownMetres && Time.unscaledTime < until)
            {
                _pawn.FlightOverrideUntil = Time.unscaledTime + 0.5f;
                yield return new WaitForSeconds(0.1f);
            }
            // Reaching 45 s short of the distance does not fail; the landing below happens
            // wherever the ship is.
            if (ship == null || !_pawn.IsPiloting) { Log("FAIL lost the ship or the seat in flight"); yield break; }
            // 4 s with no input before the descent, which renews full down lift every 0.1 s for up
            // to 60 s until Landed.
            yield return Fly(ship, new ShipController.PilotInput(), 4f);
            until = Time.unscaledTime + 60f;
            _pawn.FlightOverride = new ShipController.PilotInput { Lift = -1f };
            while (ship != null && !ship.Landed.Value && Time.unscaledTime < until)
            {
                _pawn.FlightOverrideUntil = Time.unscaledTime + 0.5f;
                yield return new WaitForSeconds(0.1f);
            }
            _pawn.FlightOverrideUntil = -1f;
            if (ship == null || !ship.Landed.Value) { Log("FAIL did not land away from town: " + (ship != null ? Where(ship.Identity) : "gone")); yield break; }
            yield return new WaitForSeconds(2f);
            // ring is the larger of the x and z chunk gaps from the town's chunk. For example, a
            // ship in chunk (5, 0, 1) with the town at (2, 0, 0) is ring 3, logged as beyond the
            // lease ring since 3 > 2.
            var chunk = Chunk(ship.Identity);
            var ring = Mathf.Max(Mathf.Abs(chunk.x - SystemLayout.TownChunk.x), Mathf.Abs(chunk.z - SystemLayout.TownChunk.z));
            Log($"landed {FlatFromTown(ship):0} m from the town centre, chunk {chunk} (town {SystemLayout.TownChunk}), beyond the town's lease ring {ring > 2}");
            _pawn.RequestStand();
            until = Time.unscaledTime + 10f;
            while (_pawn.IsSeated && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            // Ship position in absolute coordinates. walkOff is 18 m along the ship's right
            // vector, with y set from the terrain height there plus 1.5 m so the warp lands above
            // ground.
            var shipAbs = Absolute(ship.Identity.ToScope(ship.transform.position));
            var walkOff = shipAbs + ship.transform.right * 18f;
            walkOff.y = SystemLayout.Height(ship.Identity.ScopeKey, walkOff.x, walkOff.z) + 1.5f;
            _pawn.RequestWarp(walkOff);
            yield return new WaitForSeconds(3f);
            // Read again after the 3 s pause, so the logged parked spot is where the ship sits
            // once the pawn has gone. This value is also what the located position is measured
            // against after the relog.
            shipAbs = Absolute(ship.Identity.ToScope(ship.transform.position));
            Log($"walked off: me {Where(_pawn.Identity)}, ship parked at absolute ({shipAbs.x:0.00}, {shipAbs.y:0.00}, {shipAbs.z:0.00})");
            Log("ship parked in container " + ContainerOf(ship.Identity));

            // Needs _pawn, so it runs before the disconnect below.
            yield return Locate("before logging out");
            var away = 70f;
            // Logged out at least this long, from tellatia-relog-seconds; if that does not parse,
            // TryParse leaves zero.
            float.TryParse(CommandLine.Get("tellatia-relog-seconds", "70"), NumberStyles.Float, CultureInfo.InvariantCulture, out away);
            // Where the pawn stood before disconnecting; compared below with where it resumed.
            var leftAt = Absolute(_pawn.Identity.ToScope(_pawn.transform.position));
            var client = NebulaBootstrap.Instance.Client;
            Log($"logging out for at least {away:0} s");
            var loggedOut = Time.unscaledTime;
            // _pawn is cleared right after Disconnect so the reconnect loop below can tell when a
            // new pawn has spawned. Until then, every pawn-filtered handler matches nothing.
            client.Disconnect();
            _pawn = null;
            yield return new WaitForSeconds(away);
            // After the minimum time away, waits up to 240 s more for the relog.retired flag,
            // which this script never raises itself; its absence only changes the log line.
            yield return WaitSignal("relog.retired", 240f);
            Log($"logging back in after {Time.unscaledTime - loggedOut:0} s{(_signalled ? "" : " (the ship's chunk was not seen to retire)")}");
            client.Connect();
            // Polls the client's local player every 0.5 s for up to 90 s and takes its
            // PlayerController once it is spawned.
            until = Time.unscaledTime + 90f;
            while (_pawn == null)
            {
                var identity = client.LocalPlayer;
                if (identity != null && identity.IsSpawned) _pawn = identity.GetComponent<PlayerController>();
                if (Time.unscaledTime > until) { Log("FAIL never spawned again after logging back in"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);
            // Equal owner keys show the server handed back the same identity.
            Log($"back in: {Where(_pawn.Identity)}, same identity {ShipOwnership.OwnerOf(_pawn) == me}");
            var now = Absolute(_pawn.Identity.ToScope(_pawn.transform.position));
            // Horizontal distance only. For example, leaving at (100, 20, 40) and resuming at
            // (103, 21, 44) gives 5.00 m.
            Log($"resumed {new Vector2(now.x - leftAt.x, now.z - leftAt.z).magnitude:0.00} m from where I logged out");
            yield return Locate("after logging back in");
            // Locate has just refreshed LastShipLocation; HasPosition decides whether a distance
            // to the parked spot can be given.
            var location = _pawn.LastShipLocation;
            if (location.HasPosition)
                Log($"whereship after relog: {location.Whereabouts}, {Vector3.Distance(location.Absolute, shipAbs):0.00} m from where it was left");
            else
                Log($"whereship after relog: {location.Whereabouts}, no position");
            // _buttonStand still holds the absolute stand spot GoToButton recorded before the
            // logout, so this takes the pawn back toward the pads before pad 2's button is looked
            // for.
            if (_buttonStand.HasValue) _pawn.RequestWarp(_buttonStand.Value);
            // Up to 20 s for pad 2's button to load on this client, polled every 0.5 s.
            until = Time.unscaledTime + 20f;
            while (ShipPadButton.Find("2") == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.5f);
            var second = ShipPadButton.Find("2");
            if (second == null) { Log("FAIL no button for pad 2 loaded"); yield break; }
            yield return GoToButton(second);
            // The recall is asked for while the ship still stands where it landed. WaitOwnShipOn
            // only logs on a timeout, and the script carries on.
            yield return Press(ShipPadButton.Find("2"), "recall to pad 2");
            yield return WaitOwnShipOn("2", "recalled");
            Log("storing my ship");
            // Stored is judged the same way as in Pads: OwnShip finding nothing within 20 s.
            _pawn.RequestScrapShip();
            until = Time.unscaledTime + 20f;
            while (OwnShip() != null)
            {
                if (Time.unscaledTime > until) { Log("FAIL my ship was never stored"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(1f);
            yield return Locate("after storing");
            Log($"whereship after storing: {_pawn.LastShipLocation.Whereabouts}");
            // 3.5 s after storing and locating, the same button is pressed again to bring the ship
            // out of storage.
            yield return new WaitForSeconds(3.5f);
            yield return Press(ShipPadButton.Find("2"), "recall from storage");
            yield return WaitOwnShipOn("2", "recalled from storage");
        }

        /// <summary>Asks where the pawn's ship is, up to three times until the answer is not unknown, and logs it.</summary>
        IEnumerator Locate(string when)
        {
            // Each attempt asks, then polls every 0.2 s for up to 8 s until LastShipLocationAt is
            // at or after the time of the ask, which marks the answer as fresh. A fresh answer
            // other than Unknown ends the loop. Unknown waits 2 s and asks again; no answer asks
            // again at once. For example, Unknown then Stored logs two lines and stops on the
            // second attempt, while three unanswered attempts take about 24 s.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var asked = Time.unscaledTime;
                _pawn.RequestShipLocation();
                var until = Time.unscaledTime + 8f;
                while (_pawn.LastShipLocationAt < asked && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
                if (_pawn.LastShipLocationAt < asked)
                {
                    Log($"whereship {when}: no answer");
                }
                else
                {
                    Log($"whereship {when}: {_pawn.LastShipLocation}");
                    if (_pawn.LastShipLocation.Whereabouts != ShipWhereabouts.Unknown) yield break;
                    yield return new WaitForSeconds(2f);
                }
            }
        }

        /// <summary>Waits for the pawn's own ship to be on the given pad.</summary>
        IEnumerator WaitOwnShipOn(string padId, string what)
        {
            // The button may not be loaded yet. A null one keeps the loop going and is looked up
            // again every 0.5 s. Up to 25 s in all, and a timeout only logs a FAIL line, so the
            // caller carries on.
            var button = ShipPadButton.Find(padId);
            ShipController ship = null;
            var until = Time.unscaledTime + 25f;
            while (button == null || (ship = OwnShip()) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log($"FAIL my {what} ship never showed up on pad {padId}"); yield break; }
                if (button == null) button = ShipPadButton.Find(padId);
                yield return new WaitForSeconds(0.5f);
            }
            Log($"my {what} ship is on pad {padId}: {Where(ship.Identity)}");
        }

        /// <summary>
        /// Ground-plane distance from SystemLayout.TownCenter in absolute coordinates, height
        /// ignored. A ship 450 m along x and 600 m along z from the centre is 750 m out, which is
        /// exactly AwayFromTownMetres.
        /// </summary>
        static float FlatFromTown(ShipController ship)
        {
            var at = Absolute(ship.Identity.ToScope(ship.transform.position));
            var town = SystemLayout.TownCenter;
            return new Vector2(at.x - town.x, at.z - town.z).magnitude;
        }

        /// <summary>
        /// Calls a ship, leaves it on the pad and goes away, then asks where it is until pad clearing has stored it.
        /// </summary>
        IEnumerator PadClear()
        {
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(button);
            yield return Press(button, "call ship");
            if (_lastResult != PadResult.Spawned) { Log("FAIL the press answered " + Answer() + ", not Spawned"); yield break; }
            yield return WaitOwnShipOn(PadId, "new");
            // 250 m out from the town centre, on the ground.
            var away = SystemLayout.TownCenter + new Vector3(0, 0, 250f);
            // Height is read from the planet's height field by SystemLayout.PlanetKey, plus 1.5 m,
            // so the warp lands above the surface.
            away.y = SystemLayout.Height(SystemLayout.PlanetKey, away.x, away.z) + 1.5f;
            _pawn.RequestWarp(away);
            yield return new WaitForSeconds(3f);
            Log($"left the ship on the pad and went away: {Where(_pawn.Identity)}");
            var start = Time.unscaledTime;
            // Polls every 10 s, plus however long Locate takes, for up to 180 s of elapsed time,
            // ending as soon as an answer is Stored.
            while (Time.unscaledTime - start < 180f)
            {
                yield return new WaitForSeconds(10f);
                yield return Locate($"{Time.unscaledTime - start:0} s after leaving");
                if (_pawn.LastShipLocation.Whereabouts == ShipWhereabouts.Stored)
                {
                    Log($"pad clearing stored my ship within {Time.unscaledTime - start:0} s");
                    yield break;
                }
            }
            Log("FAIL pad clearing never stored my ship");
        }

        /// <summary>
        /// Formats the last pad answer for FAIL lines. Null, meaning no answer since the last Press
        /// cleared it, prints "nothing".
        /// </summary>
        string Answer()
        {
            return _lastResult.HasValue ? _lastResult.ToString() : "nothing";
        }

        /// <summary>A ship on the pad that someone else owns.</summary>
        ShipController OthersShipOnPad(string padId)
        {
            // Null when the pad's button is not loaded here or every ship on it belongs to this
            // pawn's owner; otherwise the first foreign one in the list.
            var button = ShipPadButton.Find(padId);
            if (button == null) return null;
            var onPad = new List<ShipController>();
            button.Pad.ShipsOnPad(onPad);
            var me = ShipOwnership.OwnerOf(_pawn);
            return onPad.Find(s => !ShipOwnership.IsOwnedBy(s, me));
        }

        /// <summary>
        /// Lists names in the order CrewMembers yields them, e.g. "2 member(s): crewA, crewB".
        /// </summary>
        static string Members(PlayerController pawn)
        {
            var names = new List<string>();
            foreach (var member in pawn.CrewMembers) names.Add(member.Name);
            return $"{names.Count} member(s): {string.Join(", ", names)}";
        }

        /// <summary>
        /// The directory the bots sync through: the folder the result file is written to, named on the command
        /// line by tellatia-bot-out, or the temporary cache without one.
        /// </summary>
        static string SyncDir
        {
            // Read on every call. Every bot that should see another's flags needs tellatia-bot-out
            // in the same folder; a bot without it uses its own temporary cache path.
            get { return !string.IsNullOrEmpty(_outFile) ? Path.GetDirectoryName(Path.GetFullPath(_outFile)) : Application.temporaryCachePath; }
        }

        static void Signal(string flag)
        {
            // The file holds a timestamp that nothing here reads; WaitSignal only tests that the
            // file exists. Nothing in this class deletes flag files, so a flag already in the
            // folder counts as raised.
            try { File.WriteAllText(Path.Combine(SyncDir, flag + ".flag"), DateTime.Now.ToString("o")); }
            catch (Exception e) { NebulaLog.Warn($"bot: cannot raise flag {flag}: {e.Message}"); }
            Log("signal " + flag);
        }

        /// <summary>
        /// Result of the most recent WaitSignal, shared by all scripts: true when the flag file
        /// existed at the end of the wait. Any later wait overwrites it, so each caller checks it
        /// straight after its own wait.
        /// </summary>
        bool _signalled;

        /// <summary>Waits for a flag file in the shared directory, or the timeout.</summary>
        IEnumerator WaitSignal(string flag, float timeout)
        {
            var path = Path.Combine(SyncDir, flag + ".flag");
            var until = Time.unscaledTime + timeout;
            while (!File.Exists(path) && Time.unscaledTime < until) yield return new WaitForSeconds(0.25f);
            // Tested once more after the loop, so a flag that appears right at the deadline still
            // counts.
            _signalled = File.Exists(path);
            if (!_signalled) Log($"timed out after {timeout:0} s waiting for {flag}");
        }

        /// <summary>
        /// Last job board listing, contract answer and vendor answer for this pawn, filled by the
        /// handlers Contract subscribes. Contract nulls each one before a request so that an older
        /// answer is not read as the new one.
        /// </summary>
        JobBoardListing _listing;
        ContractResult _contractResult;
        VendorResult _vendorResult;

        /// <summary>
        /// Accepts the first delivery contract at the town's board, has a crate put on the delivery pad and filled with the
        /// goods, delivers and checks the payment on this client's own wallet, then buys the cheapest blueprint from
        /// the town's vendor.
        /// </summary>
        IEnumerator Contract()
        {
            // These handlers write straight into the three fields above, filtered to this pawn
            // like the named handlers.
            PlayerController.JobBoardListingReceived += (p, l) => { if (p == _pawn) _listing = l; };
            PlayerController.ContractResultReceived += (p, r) => { if (p == _pawn) _contractResult = r; };
            PlayerController.VendorResultReceived += (p, r) => { if (p == _pawn) _vendorResult = r; };
            if (_pawn.Wallet == null || _pawn.Contracts == null) { Log("FAIL no wallet or contracts on my pawn"); yield break; }
            // Waits up to 20 s for the wallet and the contract list to be known, then goes on
            // either way.
            var until = Time.unscaledTime + 20f;
            while ((!_pawn.Wallet.Known || !_pawn.Contracts.Known) && Time.unscaledTime < until) yield return new WaitForSeconds(0.25f);

            until = Time.unscaledTime + 20f;
            JobBoard board;
            // The assignment inside the condition keeps the last lookup, so board is non-null
            // exactly when the loop ended on a find.
            while ((board = JobBoard.Find("town")) == null && Time.unscaledTime < until)
                yield return new WaitForSeconds(0.5f);
            if (board == null) { Log("FAIL no job board 'town' in my scene"); yield break; }
            // Warped 1 m above the board's use spot, then up to 15 s for InReach with no extra
            // margin.
            _pawn.RequestWarp(Absolute(board.UseSpot.position) + Vector3.up * 1f);
            until = Time.unscaledTime + 15f;
            while (!board.InReach(_pawn, 0f) && Time.unscaledTime < until) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(1f);
            // Ask for the listing until it comes back with offers.
            until = Time.unscaledTime + 30f;
            while ((_listing == null || _listing.Offers.Count == 0) && Time.unscaledTime < until)
            {
                _pawn.RequestJobBoard(board.BoardId);
                yield return new WaitForSeconds(2f);
            }
            if (_listing == null || _listing.Offers.Count == 0) { Log("FAIL the job board listed no offers"); yield break; }
            Log($"job board: {_listing.Offers.Count} offers");
            // A delivery offer if the listing has one, otherwise simply the first offer.
            var offer = _listing.Offers.Find(o => o.Kind == Tellatia.Economy.ContractKind.Delivery) ?? _listing.Offers[0];
            // Credits before accepting; payment is judged later as at least this plus the offer's
            // reward.
            var creditsBefore = _pawn.Wallet.Credits;
            _contractResult = null;
            _pawn.RequestContractAccept(board.BoardId, offer.Id);
            until = Time.unscaledTime + 15f;
            while (_contractResult == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            Log($"accept: {(_contractResult != null ? (_contractResult.Ok ? "ok" : _contractResult.Refusal.ToString()) : "no answer")} ({offer})");
            // An unanswered or refused accept ends the script after the log line, with no FAIL.
            if (_contractResult == null || !_contractResult.Ok) yield break;
            until = Time.unscaledTime + 10f;
            while (_pawn.Contracts.Find(offer.Id) == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            Log($"active after accept: {_pawn.Contracts.Find(offer.Id) != null}");

            // Stand off the delivery pad, facing it, and have a crate put there.
            var pad = board.DeliveryPad.position;
            // Stands 2.5 m toward -z of the pad and 1 m up, then faces a point 1 m above the pad
            // centre before asking for an eight-size crate.
            var away = pad + new Vector3(0, 1f, -2.5f);
            _pawn.RequestWarp(Absolute(away));
            yield return new WaitForSeconds(2f);
            yield return Face(pad + Vector3.up * 1f);
            // CratesOnPad(null) is polled every 0.25 s for up to 15 s, and the first crate it
            // lists is used.
            _pawn.RequestCrate(CrateSize.Eight);
            Crate crate = null;
            until = Time.unscaledTime + 15f;
            while (crate == null && Time.unscaledTime < until)
            {
                var crates = board.CratesOnPad(null);
                if (crates.Count > 0) crate = crates[0];
                yield return new WaitForSeconds(0.25f);
            }
            Log($"crate on the delivery pad: {crate != null}");
            if (crate == null) yield break;
            yield return new WaitForSeconds(1f);
            // Fills the nearest container with the offer's item and quantity. _listing is nulled
            // next, so only a listing fetched after the give counts, and it is re-requested every
            // 1 s until OnPad for that item reaches the quantity or 30 s pass.
            _pawn.RequestGiveNearestContainer(offer.ItemId, offer.Quantity);
            until = Time.unscaledTime + 30f;
            _listing = null;
            while ((_listing == null || _listing.OnPad(offer.ItemId) < offer.Quantity) && Time.unscaledTime < until)
            {
                _pawn.RequestJobBoard(board.BoardId);
                yield return new WaitForSeconds(1f);
            }
            var onPad = _listing != null ? _listing.OnPad(offer.ItemId) : 0;
            Log($"on the pad: {onPad} {offer.ItemId} (needs {offer.Quantity})");
            _contractResult = null;
            // The delivery is reported but not judged: Ok, the delivered and completed counts and
            // the per-payee credits are all logged as they came.
            _pawn.RequestContractDelivery(board.BoardId, offer.Id);
            until = Time.unscaledTime + 15f;
            while (_contractResult == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            if (_contractResult == null) { Log("deliver: no answer"); yield break; }
            Log($"deliver: {(_contractResult.Ok ? "ok" : _contractResult.Refusal.ToString())}, delivered {_contractResult.Delivered}, " +
                $"completed {_contractResult.Completed}, {_contractResult.CreditsEach} each to {_contractResult.Payees}");
            until = Time.unscaledTime + 10f;
            // Waits up to 10 s for both payment and the contract leaving the active list. For
            // example, 500 credits before and a reward of 250 needs at least 750.
            while ((_pawn.Wallet.Credits < creditsBefore + offer.RewardCredits || _pawn.Contracts.Find(offer.Id) != null)
                   && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            Log($"paid {_pawn.Wallet.Credits - creditsBefore} of {offer.RewardCredits} credits, still active {_pawn.Contracts.Find(offer.Id) != null}");

            var vendor = Vendor.Find("town");
            VendorCatalog.Offer cheapest = null;
            // Cheapest blueprint that has an item. The strict < keeps the first of several at the
            // same price.
            foreach (var entry in VendorCatalog.Default.Offers)
                if (entry != null && entry.Item != null && entry.Kind == VendorOfferKind.Blueprint &&
                    (cheapest == null || entry.Price < cheapest.Price)) cheapest = entry;
            if (vendor == null || cheapest == null) { Log("FAIL no vendor or nothing to buy"); yield break; }
            _pawn.RequestWarp(Absolute(vendor.TradeSpot.position) + Vector3.up * 1f);
            until = Time.unscaledTime + 15f;
            while (!vendor.InTradeRange(_pawn, 0f) && Time.unscaledTime < until) yield return new WaitForSeconds(0.25f);
            yield return new WaitForSeconds(1f);
            _vendorResult = null;
            // Bought by item id once in trade range; the result and whether the wallet now knows
            // the blueprint are only logged.
            _pawn.RequestVendorPurchase(vendor.VendorId, cheapest.ItemId);
            until = Time.unscaledTime + 15f;
            while (_vendorResult == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            yield return new WaitForSeconds(1f);
            Log($"buy blueprint: {(_vendorResult != null ? (_vendorResult.Ok ? "ok" : _vendorResult.Refusal.ToString()) : "no answer")}, knows it {_pawn.Wallet.Knows(cheapest.ItemId)}");
            Log("contract done");
        }

        /// <summary>
        /// The multicrew pilot: calls a Minerva to the pad, waits for another player to board it, then climbs, makes
        /// a straight run and a turn and hovers, logging speed and how many others are aboard.
        /// </summary>
        IEnumerator MinervaPilot()
        {
            // Pad 1 is moved to pad 2. MinervaCrew does the same and searches its own PadId's pad,
            // so both halves end up on the same pad only if their pad arguments agree.
            if (PadId == "1") PadId = "2";
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            yield return GoToButton(button);
            // Press is not used because it always asks for a Starhopper. The Minerva request and
            // its wait are written out here instead, with _lastResult cleared by hand first.
            _lastResult = null;
            // PickRefusal is only logged, as what the button would say to this owner for a
            // Minerva.
            var offered = button.PickRefusal(ShipOwnership.OwnerOf(_pawn), ShipKind.Minerva);
            Log($"minerva: picker says '{offered}' for the Minerva");
            _pawn.RequestPressPadButton(button.Pad.PadId, ShipKind.Minerva);
            // The answer wait reuses MulticrewFlightSeconds. The answer is logged but not
            // required; only the ship reaching the pad within 30 s is.
            var until = Time.unscaledTime + MulticrewFlightSeconds;
            while (_lastResult == null && Time.unscaledTime < until) yield return new WaitForSeconds(0.2f);
            Log($"minerva: call Minerva: {(_lastResult != null ? _lastResult.ToString() : "no answer")}");
            until = Time.unscaledTime + 30f;
            ShipController ship;
            // OwnShip(kind) matches ownership and kind together, so another ship this pawn owns
            // does not end the wait.
            while ((ship = OwnShip(ShipKind.Minerva)) == null || !button.Pad.Holds(ship))
            {
                if (Time.unscaledTime > until) { Log("FAIL my Minerva never appeared on the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"minerva: my {ship.name} is on the pad: {Where(ship.Identity)}");
            // Wait for another player to board before taking off.
            until = Time.unscaledTime + 120f;
            while (OthersAboard(ship) == 0 && Time.unscaledTime < until) yield return new WaitForSeconds(0.5f);
            // Up to 120 s for at least one other player inside the ship. The count is logged and
            // the flight goes ahead with or without company.
            Log($"minerva: {OthersAboard(ship)} other player(s) aboard");

            var seat = ship.PilotSeat;
            if (seat == null) { Log("FAIL the Minerva has no pilot seat"); yield break; }
            _pawn.RequestWarp(Absolute(seat.ExitWorldPosition) + Vector3.up * 0.1f);
            yield return new WaitForSeconds(1.5f);
            // RequestSit is sent from the seat's exit spot without aiming at the seat, unlike
            // UsePart; IsPiloting must come within 10 s.
            _pawn.RequestSit();
            until = Time.unscaledTime + 10f;
            while (!_pawn.IsPiloting)
            {
                if (Time.unscaledTime > until) { Log($"FAIL could not sit in the Minerva's pilot seat ({Where(_pawn.Identity)})"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"minerva: piloting {ship.name}");
            yield return new WaitForSeconds(3f);

            yield return Fly(ship, new ShipController.PilotInput { Lift = 1f }, 4f);
            Log($"minerva: climbed: {Where(ship.Identity)}");
            // A full-throttle run for MulticrewFlightSeconds, then a 4 s half-throttle yawing turn
            // and 6 s with no input. MinervaCrew's walk ends once the ship's speed falls under 0.5
            // m/s after it has passed 5 m/s.
            yield return Fly(ship, new ShipController.PilotInput { Throttle = 1f }, MulticrewFlightSeconds);
            Log($"minerva: after the run: speed {ship.Speed:0.0} m/s, {Where(ship.Identity)}");
            yield return Fly(ship, new ShipController.PilotInput { Throttle = 0.5f, Yaw = 1f }, 4f);
            yield return Fly(ship, new ShipController.PilotInput(), 6f);
            Log($"minerva: flight over, hovering: speed {ship.Speed:0.0} m/s, {OthersAboard(ship)} other player(s) aboard");
        }

        /// <summary>
        /// The multicrew checker: boards someone else's Minerva on the pad and walks between the two lounge spots
        /// while it flies, checking it stays aboard and inside the walkable box until the ship has flown and stopped.
        /// </summary>
        IEnumerator MinervaCrew()
        {
            if (PadId == "1") PadId = "2";
            var button = FindButton();
            if (button == null) { Log($"FAIL no button for pad {PadId} loaded"); yield break; }
            var me = ShipOwnership.OwnerOf(_pawn);
            var until = Time.unscaledTime + 180f;
            var onPad = new List<ShipController>();
            ShipController ship = null;
            while (true)
            {
                button.Pad.ShipsOnPad(onPad);
                // First Minerva on the pad that someone else owns, polled every 0.5 s for up to
                // 180 s.
                ship = onPad.Find(s => s.Kind == ShipKind.Minerva && !ShipOwnership.IsOwnedBy(s, me));
                if (ship != null) break;
                if (Time.unscaledTime > until) { Log("FAIL multicrew: nobody's Minerva came to the pad"); yield break; }
                yield return new WaitForSeconds(0.5f);
            }
            Log($"multicrew: {ship.name} is on the pad");
            // Warps to LoungeA plus 0.3 m up, placed through the ship's current position and
            // rotation, then waits up to 10 s for Aboard to find the ship in the pawn's container
            // chain.
            _pawn.RequestWarp(Absolute(ShipToScope(ship, LoungeA + Vector3.up * 0.3f)));
            until = Time.unscaledTime + 10f;
            while (!Aboard(ship))
            {
                if (Time.unscaledTime > until) { Log($"FAIL multicrew: never got aboard ({Where(_pawn.Identity)})"); yield break; }
                yield return new WaitForSeconds(0.25f);
            }
            Log($"multicrew: aboard at ship-local {PawnLocal(ship)}");
            // Walk state. travelled sums the flat distance between 0.5 s samples, topSpeed keeps
            // the highest sampled speed, moved records whether any sample passed 5 m/s, and
            // toThere picks which lounge spot is the target.
            var interior = SmokeReport.MinervaInterior;
            var travelled = 0f;
            var topSpeed = 0f;
            until = Time.unscaledTime + 150f;
            var moved = false;
            var toThere = true;
            var last = PawnLocal(ship);
            var lastAt = Time.unscaledTime;
            while (Time.unscaledTime < until)
            {
                if (ship == null) { Log("FAIL multicrew: the ship vanished from this client"); yield break; }
                var target = toThere ? LoungeB : LoungeA;
                var here = PawnLocal(ship);
                // The target flips when the pawn is within 0.4 m of it on the ground plane, so the
                // walk shuttles between two spots 3 m apart. A pass needs at least 5 m, about two
                // legs.
                if (SmokeReport.FlatDistance(here, target) < 0.4f) toThere = !toThere;
                // Yaw is aimed at the target at the pawn's own ship-local height. A forward walk
                // of 0.6 is renewed every frame with a 0.25 s window.
                _pawn.WalkOverrideYaw = SmokeReport.YawTowards(_pawn.Identity.ToScope(_pawn.transform.position), ShipToScope(ship, new Vector3(target.x, here.y, target.z)));
                _pawn.WalkOverride = new Vector2(0, 0.6f);
                _pawn.WalkOverrideUntil = Time.unscaledTime + 0.25f;
                // The checks below run at most every 0.5 s, while the steering above runs every
                // frame.
                if (Time.unscaledTime >= lastAt)
                {
                    lastAt = Time.unscaledTime + 0.5f;
                    var speed = ship.Speed;
                    topSpeed = Mathf.Max(topSpeed, speed);
                    if (speed > 5f) moved = true;
                    if (!Aboard(ship))
                    {
                        _pawn.WalkOverride = Vector2.zero;
                        _pawn.WalkOverrideUntil = -1f;
                        Log($"FAIL multicrew: left the ship's interior at {speed:0.0} m/s: {Where(_pawn.Identity)}, ship {Where(ship.Identity)}");
                        yield break;
                    }
                    if (!interior.Contains(here))
                    {
                        _pawn.WalkOverride = Vector2.zero;
                        _pawn.WalkOverrideUntil = -1f;
                        Log($"FAIL multicrew: outside the Minerva's walkable box at ship-local {here} ({speed:0.0} m/s)");
                        yield break;
                    }
                    travelled += SmokeReport.FlatDistance(here, last);
                    last = here;
                    // Ends the walk once the ship has flown and then slowed below 0.5 m/s;
                    // otherwise the 150 s deadline ends it.
                    if (moved && speed < 0.5f) break;
                }
                yield return null;
            }
            // Clears the walk override on the normal way out; the two failures inside the loop
            // clear it themselves before stopping.
            _pawn.WalkOverride = Vector2.zero;
            _pawn.WalkOverrideUntil = -1f;
            if (!moved) { Log($"FAIL multicrew: the ship never flew (top speed {topSpeed:0.0} m/s)"); yield break; }
            if (travelled < 5f) { Log($"FAIL multicrew: walked only {travelled:0.0} m aboard in flight"); yield break; }
            Log($"multicrew PASS walked {travelled:0.0} m on the deck, ship top speed {topSpeed:0.0} m/s, still aboard at ship-local {PawnLocal(ship)}");
        }

        /// <summary>The two ship-local spots the Minerva checker walks between.</summary>
        public static readonly Vector3 LoungeA = new Vector3(-2f, 0.75f, 3.5f), LoungeB = new Vector3(-2f, 0.75f, 6.5f);

        /// <summary>Whether the pawn is inside that ship's interior: some ancestor of its container is that ship's carrier.</summary>
        bool Aboard(ShipController ship)
        {
            // The pawn's own container is checked first, then each parent in turn, so nesting at
            // any depth counts. A null ship or pawn is never aboard.
            if (ship == null || _pawn == null) return false;
            for (var node = _pawn.Identity.Container; node != null; node = node.Parent)
                if (node.IsDynamic && node.Carrier == ship.Identity) return true;
            return false;
        }

        /// <summary>How many other players are inside that ship.</summary>
        int OthersAboard(ShipController ship)
        {
            // Counts each other player at most once, using the same container walk as Aboard;
            // players with no identity are skipped.
            var count = 0;
            foreach (var player in UnityEngine.Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None))
            {
                if (player == _pawn || player.Identity == null) continue;
                for (var node = player.Identity.Container; node != null; node = node.Parent)
                {
                    if (node.IsDynamic && node.Carrier == ship.Identity) { count++; break; }
                }
            }
            return count;
        }

        /// <summary>
        /// Like OwnShip() but the kind must match too. FindObjectsSortMode.None leaves the pick
        /// among several matches in no set order.
        /// </summary>
        ShipController OwnShip(ShipKind kind)
        {
            var me = ShipOwnership.OwnerOf(_pawn);
            foreach (var s in UnityEngine.Object.FindObjectsByType<ShipController>(FindObjectsSortMode.None))
                if (s.IsSpawned && ShipOwnership.IsOwnedBy(s, me, kind)) return s;
            return null;
        }
    }
}

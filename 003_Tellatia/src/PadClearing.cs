using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Tows a holoship off a pad after it has been left on it for too long.
    /// <para>
    /// A parked ship that nobody has touched for the time limit (ten minutes by default)
    /// is cleared so the pad can be used again.
    /// </para>
    /// <para>
    /// It reuses <see cref="ShipStorage.Stow"/>, the generic "put a ship away" primitive.
    /// </para>
    /// </summary>
    public sealed class PadClearing : MonoBehaviour
    {
        /// <summary>
        /// The control plane setting that holds the time limit, in seconds.
        /// </summary>
        public const string PadClearSecondsSetting = "tellatia.padClearSeconds";

        /// <summary>Ten minutes, used when the setting is missing or invalid.</summary>
        public const float DefaultPadClearSeconds = 600f;

        /// <summary>How often the idle clock is tested, in seconds.</summary>
        public const float SweepSeconds = 15f;

        /// <summary>
        /// A ship with its owner or a crewmate still on foot near it is never cleared,
        /// however long it has been there.
        /// </summary>
        public const float NearbyMetres = 100f;

        /// <summary>
        /// True only when the ship has an owner, is not powered, has nobody aboard and has
        /// neither its owner nor a crewmate nearby.
        /// </summary>
        public static bool IsLeftAlone(bool owned, bool piloted, int pawnsAboard, bool ownerOrCrewNearby)
        {
            // Every condition must hold; a single owner, pilot, passenger or nearby claimant keeps
            // the ship parked, and an unowned ship is never cleared.
            return owned && !piloted && pawnsAboard == 0 && !ownerOrCrewNearby;
        }

        /// <summary>
        /// Parses the time limit, with the default for anything that is not a positive
        /// number. A typo in the placed control plane must not disable tidying
        /// ("0" would, were it not guarded).
        /// </summary>
        public static float ParseLimit(string setting)
        {
            // Zero, negatives, NaN and unparsable text all fall back to the default; the invariant
            // culture keeps "600.5" from being misread on comma-decimal locales.
            return float.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)
                && seconds > 0f
                ? seconds
                : DefaultPadClearSeconds;
        }

        /// <summary>When each idle candidate's clock started, keyed by ship network id.</summary>
        public readonly PadIdleTracker Idle = new PadIdleTracker(() => Time.unscaledTime);

        private Nebula.NebulaWorker _worker;
        private float _nextSweep;
        private readonly List<ShipController> _onPad = new List<ShipController>();
        private readonly HashSet<ulong> _seen = new HashSet<ulong>();

        private void Update()
        {
            if (_worker == null)
            {
                // Re-resolved each frame until found, so a bootstrap that appears after this
                // component still gets picked up.
                _worker = Nebula.NebulaBootstrap.Instance != null
                    ? Nebula.NebulaBootstrap.Instance.Worker
                    : null;
            }

            // Nothing is timed until the worker can read settings, so idle clocks only start once
            // the control plane is reachable.
            if (_worker == null || !_worker.IsRegistered || _worker.ControlPlane == null)
            {
                return;
            }

            if (Time.unscaledTime < _nextSweep)
            {
                return;
            }

            // Scheduled from now rather than from the previous due time, so a stalled frame delays
            // later sweeps instead of firing several at once.
            _nextSweep = Time.unscaledTime + SweepSeconds;
            Sweep();
        }

        private void Sweep()
        {
            // Read on every sweep, so a changed limit applies to running clocks at the next sweep,
            // 15 s later at most.
            float limit = ParseLimit(_worker.ControlPlane.GetSetting(PadClearSecondsSetting, null));
            // Rebuilt each sweep; only ships seen on this worker's pads keep their clocks
            // afterwards.
            _seen.Clear();

            foreach (ShipPad pad in ShipPad.All)
            {
                if (pad == null || pad.Container == null)
                {
                    continue;
                }

                // Own pads only.
                if (!pad.Container.IsOwnedBy(_worker.WorkerId) || !pad.ClearIdleShips)
                {
                    continue;
                }

                pad.ShipsOnPad(_onPad);
                foreach (ShipController ship in _onPad)
                {
                    // Ships this worker has no authority over are skipped and left out of the seen
                    // set, so any clock they had is dropped.
                    if (ship == null || !ship.HasAuthority || ship.Identity == null)
                    {
                        continue;
                    }

                    ulong shipId = ship.Identity.NetId;
                    _seen.Add(shipId);

                    bool owned = !string.IsNullOrEmpty(ship.OwnerIdentity.Value);
                    bool idle = IsLeftAlone(owned, ship.IsPowered, PawnsAboard(ship), OwnerOrCrewNearby(ship));

                    // With the 15 s sweep a ship is stowed between the limit and the limit plus
                    // one sweep after its first idle verdict; at 600 s, within 600 to 615 s.
                    if (Idle.Observe(shipId, idle, limit))
                    {
                        // Forgotten before stowing, so a ship that is still listed on the pad at
                        // the next sweep starts a fresh clock rather than being stowed again at
                        // once.
                        Idle.Forget(shipId);
                        Nebula.NebulaLog.Info(
                            $"[pad] clearing '{pad.PadId}': {ship.name} was left alone for over {limit:0} s");
                        ShipStorage.Stow(ship, $"left alone on pad '{pad.PadId}' for over {limit:0} s", null);
                    }
                }
            }

            // Runs after every pad, so a ship that moved between two of this worker's pads keeps
            // its clock.
            Idle.RetainOnly(_seen);
        }

        /// <summary>Live players in this ship's interior, or seated in it.</summary>
        private static int PawnsAboard(ShipController ship)
        {
            Nebula.Container interior = ship.Interior;
            int count = 0;
            foreach (PlayerController player in PlayerController.All)
            {
                if (player == null || !player.IsSpawned)
                {
                    continue;
                }

                // A player counts when they are inside the interior or seated in this ship, so one
                // player both inside and seated is counted twice; only zero versus nonzero
                // matters.
                bool inside = interior != null
                    && player.Identity != null
                    && player.Identity.Container == interior;
                if (inside || player.SeatShipNetId.Value == ship.NetId)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// True when anyone still has a claim on the ship and is standing next to it.
        /// The owner disembarks on foot too, so being off the ship is not abandonment.
        /// </summary>
        private static bool OwnerOrCrewNearby(ShipController ship)
        {
            string owner = ship.OwnerIdentity.Value;
            // Both positions are turned into scope space and compared only within the same scope
            // key, so players in another scope never count as near, whatever their raw
            // coordinates.
            Vector3 anchor = ship.Identity.ToScope(ship.transform.position);
            string scope = ship.Identity.ScopeKey;
            // Squared so the test needs no square root; 100 m gives 10000.
            float limitSqr = NearbyMetres * NearbyMetres;

            foreach (PlayerController player in PlayerController.All)
            {
                if (player == null || !player.IsSpawned || player.Identity == null)
                {
                    continue;
                }

                if (player.Identity.ScopeKey != scope)
                {
                    continue;
                }

                // An owner match alone is enough; crew access is checked only for other players.
                bool claims = ShipOwnership.OwnerOf(player) == owner
                    || ShipAccess.IsCrewmate(ship, player);
                if (!claims)
                {
                    continue;
                }

                Vector3 at = player.Identity.ToScope(player.transform.position);
                if ((at - anchor).sqrMagnitude <= limitSqr)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

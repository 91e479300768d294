using System;
using System.Collections.Generic;
using System.Globalization;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>Everything the star map can point at. Captured on open
    /// (the map stays usable by a spectator, so the live pawn/ship are
    /// optional) and keyed so a re-capture that changed nothing says so.</summary>
    public sealed class StarMapContext
    {
        /// <summary>
        /// Null only until a capture runs; Home and FromPawn both set it to the home system, or to
        /// the pawn's own one when that resolves.
        /// </summary>
        public GalaxySystem System;
        public PlanetRef Planet;            // never escalated: blank means orbit
        /// <summary>Absolute position on that planet, for the course line and
        /// the place card. Meaningless off-planet.</summary>
        public bool HasPosition;
        public Vector2 Position;
        public Destination Course;
        public readonly List<MapTarget> Contracts = new List<MapTarget>();
        public readonly List<MapTarget> Outposts = new List<MapTarget>();
        /// <summary>Full content signature, for caches above this context.</summary>
        public string Key = "";
        /// <summary>The same signature without the quantised position, for
        /// consumers that only care about what is shown, not where the pawn
        /// stands on the planet.</summary>
        public string PlaceKey = "";
        /// <summary>
        /// -1 never equals a published outposts version, so the first capture always fills
        /// Outposts.
        /// </summary>
        int _outpostsVersion = -1;
        /// <summary>
        /// int.MinValue is also what UpdateKey stores for "no position", so a context with no
        /// position matches the initial cache on that axis.
        /// </summary>
        int _px = int.MinValue, _pz = int.MinValue, _outpostsCount = -1;
        ShipController _ownShip;
        float _nextShipScan;
        int _contractsHash;
        string _keySystem, _keyPlanet;
        Destination _keyCourse;

        /// <summary>Home, where a cold start or a spectator opens the map.</summary>
        public static StarMapContext Home()
        {
            var home = new StarMapContext { System = Galaxy.Home };
            home.UpdateKey();
            return home;
        }

        /// <summary>Fill a <see cref="StarMapContext"/> from a live pawn,
        /// reusing its lists. A spectator passes null.</summary>
        public static void FromPawn(PlayerController pawn, StarMapContext into)
        {
            into.System = Galaxy.Home;
            into.Planet = PlanetRef.None;
            into.HasPosition = false;
            into.Course = Destination.None;
            if (pawn == null || pawn.Identity == null)
            {
                into.UpdateKey();
                return;
            }
            var scope = pawn.Identity.ScopeKey;

            // An unresolved scope leaves the home system set above rather than clearing it.
            var system = SystemLayout.SystemOf(scope);
            if (system != null)
            {
                into.System = system;
            }

            // Strictly the pawn's own scope: never escalated by proximity.
            into.Planet = SystemLayout.PlanetOf(scope);
            if (into.Planet.IsValid)
            {
                var grid = Nebula.World.NebulaChunks.GridFor(scope);
                // The pawn's transform is converted into its scope first, then placed on the
                // planet's grid, so Position is in absolute planet coordinates.
                Vector3 world = SystemLayout.ToAbsolute(grid, pawn.Identity.ToScope(pawn.transform.position));
                into.Position = new Vector2(world.x, world.z);
                into.HasPosition = true;
            }

            // Aboard a ship it is that ship; on foot the own ship is looked up
            // at most once a second, or again when the remembered one has gone
            // inactive.
            ShipController ship = pawn.ShipAboard();
            if (ship == null)
            {
                // The second condition lets a destroyed or disabled ship be replaced before the
                // one-second timer runs out.
                if (Time.unscaledTime >= into._nextShipScan
                    || (into._ownShip != null && !into._ownShip.isActiveAndEnabled))
                {
                    // Unscaled time keeps the rescan going while the game is paused or slowed.
                    into._nextShipScan = Time.unscaledTime + 1f;
                    into._ownShip = Hud.FindOwnShip(pawn);
                }
                ship = into._ownShip;
            }
            if (ship != null)
            {
                into.Course = ship.Course;
            }

            var accepted = pawn.Contracts != null ? pawn.Contracts.Active : null;
            int nContracts = 0;
            if (accepted != null)
            {
                // One pin per scav camp contract whose camp is known; pins that
                // are already in place are kept, so a re-capture that changed
                // nothing does not rebuild the list.
                for (int c = 0; c < accepted.Count; c++)
                {
                    var info = accepted[c];
                    if (info == null || info.Kind != ContractKind.ClearCamp)
                    {
                        continue;
                    }
                    var camp = SystemLayout.FindCampById(info.Target);
                    if (camp == null)
                    {
                        continue;
                    }
                    // Pins are matched by position and id, so a reorder of the same contracts
                    // rebuilds from the first mismatch onward.
                    if (nContracts < into.Contracts.Count && into.Contracts[nContracts].Id == camp.Id)
                    {
                        nContracts++;
                        continue;
                    }
                    if (nContracts < into.Contracts.Count)
                    {
                        // Everything from the first mismatch on is dropped and re-added, which
                        // keeps pin order equal to contract order.
                        into.Contracts.RemoveRange(nContracts, into.Contracts.Count - nContracts);
                    }
                    into.Contracts.Add(new MapTarget(camp.Planet, camp.Position,
                        string.Format(CultureInfo.InvariantCulture, "Scav camp near {0}", camp.ZoneName), camp.Id, camp.ZoneId));
                    nContracts++;
                }
            }
            // Trims pins left over from contracts that were dropped or whose camp can no longer be
            // found; with no contract list this empties Contracts.
            if (nContracts < into.Contracts.Count)
            {
                into.Contracts.RemoveRange(nContracts, into.Contracts.Count - nContracts);
            }

            // Outposts are rebuilt only when the shared version changes, not on every capture.
            if (into._outpostsVersion != PlayerController.KnownOutpostsVersion)
            {
                into._outpostsVersion = PlayerController.KnownOutpostsVersion;
                into.Outposts.Clear();
                foreach (var outpost in PlayerController.KnownOutposts)
                {
                    var planet = PlanetRef.Of(outpost.Scope);
                    if (planet.IsValid)
                    {
                        into.Outposts.Add(new MapTarget(planet,
                            new Vector2(outpost.Center.x, outpost.Center.z), outpost.Name,
                            "outpost:" + outpost.ClaimId.ToString("x16", CultureInfo.InvariantCulture), ""));
                    }
                }
            }
            into.UpdateKey();
        }

        /// <summary>Position is quantised to 10 units: far finer than a planet
        /// map, and it keeps a drifting spawn from recalculating the same path
        /// every frame. Contract targets ride along as a hash of their ids.</summary>
        public void UpdateKey()
        {
            // E.g. x = 1234 gives 123 and x = 1236 gives 124; int.MinValue marks "no position" and
            // no rounded coordinate of that size is expected.
            int px = HasPosition ? Mathf.RoundToInt(Position.x / 10f) : int.MinValue;
            int pz = HasPosition ? Mathf.RoundToInt(Position.y / 10f) : int.MinValue;
            // Seeding with the count makes lists of different lengths hash differently even when
            // the ids collide.
            int count = Contracts.Count;
            foreach (var c in Contracts)
            {
                count = unchecked(count * 31 + StringComparer.Ordinal.GetHashCode(c.Id));
            }

            // Skip the rebuild, and its allocations, when nothing the key
            // covers has changed.
            string system = System != null ? System.SpaceKey : "";
            // An empty Key means no key has been built yet, so the first call always builds one.
            if (Key.Length > 0
                && px == _px && pz == _pz && count == _contractsHash
                && Outposts.Count == _outpostsCount && system == _keySystem
                && Planet.Key == _keyPlanet && Course == _keyCourse)
            {
                return;
            }
            _px = px; _pz = pz; _contractsHash = count;
            _outpostsCount = Outposts.Count;
            _keySystem = system; _keyPlanet = Planet.Key; _keyCourse = Course;

            // PlaceKey includes the outposts version, so a new outpost list changes it even when
            // the count stays the same.
            PlaceKey = string.Join("|",
                system, Planet.Key ?? "", HasPosition ? "p" : "", Course.Encode(),
                count.ToString(CultureInfo.InvariantCulture), Outposts.Count.ToString(CultureInfo.InvariantCulture),
                _outpostsVersion.ToString(CultureInfo.InvariantCulture));
            // Key is PlaceKey plus the two position cells, so two contexts with equal PlaceKey
            // differ only in where the pawn stands.
            Key = PlaceKey + "|" + px.ToString(CultureInfo.InvariantCulture) + "|" + pz.ToString(CultureInfo.InvariantCulture);
        }
    }
}

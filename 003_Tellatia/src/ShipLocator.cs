/*
 * Answers where a ship is by asking the host, through the mesh worker, for the live entity under
 * the ship's key, and falls back to the persisted record when there is none. Every answer arrives
 * through a callback, which runs before the call returns when no worker exists. LocateAny chains
 * single lookups one kind at a time and ranks the remaining answers with Pick. LiveReply is the
 * host side of the exchange, and its write order must match the reader in LocateKey.
 */
using System;
using System.Collections.Generic;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>Where a ship is right now, or where a parked one is.</summary>
    public enum ShipWhereabouts : byte
    {
        /// <summary>No record of it at all.</summary>
        None = 0,

        /// <summary>Flying, or out running around: live now.</summary>
        Live = 1,

        /// <summary>Where it was left, recorded: a player can be sent there.</summary>
        Parked = 2,

        /// <summary>Put away into storage: not at any place until recalled.</summary>
        Stored = 3,

        /// <summary>Nothing could be learned about it.</summary>
        Unknown = 4
    }

    /// <summary>One answer about where a ship is.</summary>
    public readonly struct ShipLocation
    {
        /// <summary>
        /// HasPosition tells whether Absolute was measured. When it is false, Absolute is the zero
        /// vector and ScopeKey may be empty.
        /// </summary>
        public readonly ShipWhereabouts Whereabouts;
        public readonly string ScopeKey;
        public readonly Vector3 Absolute;
        public readonly bool HasPosition;

        public ShipLocation(ShipWhereabouts whereabouts, string scopeKey = "", Vector3 absolute = default,
            bool hasPosition = false)
        {
            Whereabouts = whereabouts;
            // Null scope keys become empty, so readers never see null.
            ScopeKey = scopeKey ?? "";
            Absolute = absolute;
            HasPosition = hasPosition;
        }

        public override string ToString()
        {
            // Example: Parked at (1, 2, 3) in scope s prints Parked at absolute (1.0, 2.0, 3.0) in
            // 's'. Without a position, only the state name prints.
            return Whereabouts + (HasPosition
                ? string.Format(" at absolute ({0:0.0}, {1:0.0}, {2:0.0}) in '{3}'",
                    Absolute.x, Absolute.y, Absolute.z, ScopeKey)
                : "");
        }
    }

    /// <summary>
    /// Where a ship is: the host's answer about its live entity first, else the persisted record
    /// (parked, stored, or none).
    /// </summary>
    public static class ShipLocator
    {
        /// <summary>How long to wait on the host's answer before settling for the record.</summary>
        public const float TimeoutSeconds = 3f;

        /// <summary>Finds <paramref name="owner"/>'s original ship.</summary>
        public static void Locate(string owner, Action<ShipLocation> done)
        {
            LocateKey(ShipOwnership.ShipKey(owner), done);
        }

        /// <summary>Finds one of <paramref name="owner"/>'s ships, of a kind.</summary>
        public static void Locate(string owner, ShipKind kind, Action<ShipLocation> done)
        {
            LocateKey(ShipOwnership.ShipKey(owner, kind), done);
        }

        /// <summary>
        /// Asks after each of <paramref name="owner"/>'s ships in kind order: the first live or parked one,
        /// else the best of the other answers.
        /// </summary>
        public static void LocateAny(string owner, Action<ShipLocation> done)
        {
            RecallAsk(owner, 0, new List<ShipLocation>(), done);
        }

        /// <summary>
        /// The best of several answers: live first, then parked, then stored, then unknown; none when
        /// nothing matched.
        /// </summary>
        public static ShipLocation Pick(IReadOnlyList<ShipLocation> answers)
        {
            // Scans state by state, so within a state the first answer in list order wins. None
            // has no slot, so a list of only None answers gives a fresh None.
            ShipWhereabouts[] order =
            {
                ShipWhereabouts.Live, ShipWhereabouts.Parked, ShipWhereabouts.Stored, ShipWhereabouts.Unknown
            };
            foreach (ShipWhereabouts state in order)
            {
                foreach (ShipLocation found in answers)
                {
                    if (found.Whereabouts == state)
                    {
                        return found;
                    }
                }
            }

            return new ShipLocation(ShipWhereabouts.None);
        }

        private static void RecallAsk(string owner, int i, List<ShipLocation> answers,
            Action<ShipLocation> done)
        {
            // Each Locate continues the chain from inside its callback, so the asks run one after
            // another in All order, never in parallel.
            if (i >= ShipKinds.All.Count)
            {
                done(Pick(answers));
                return;
            }

            Locate(owner, ShipKinds.All[i], found =>
            {
                // Stops at the first live or parked ship. Example: if Starhopper answers Stored
                // and Minerva answers None, Pick returns the Stored answer.
                if (found.Whereabouts == ShipWhereabouts.Live || found.Whereabouts == ShipWhereabouts.Parked)
                {
                    done(found);
                    return;
                }

                answers.Add(found);
                RecallAsk(owner, i + 1, answers, done);
            });
        }

        /// <summary>
        /// Where the ship under the key is: the host's answer first, then the persisted record when the
        /// host has no live entity for it.
        /// </summary>
        public static void LocateKey(string key, Action<ShipLocation> done)
        {
            NebulaWorker worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
            // An empty key, as ShipKey gives for an empty owner, or a missing worker answers
            // Unknown at once, before this method returns.
            if (worker == null || string.IsNullOrEmpty(key))
            {
                done(new ShipLocation(ShipWhereabouts.Unknown));
                return;
            }

            worker.RequestEntity(key, ShipOwnership.LocateRequest, Array.Empty<byte>(), result =>
            {
                if (result.Status == EntityRequestStatus.Ok)
                {
                    // Reads the scope key and then the vector, the same order LiveReply writes
                    // them.
                    NetworkReader reader = new NetworkReader(result.Reply);
                    string scopeKey = reader.ReadString();
                    Vector3 absolute = reader.ReadVector3();
                    done(new ShipLocation(ShipWhereabouts.Live, scopeKey, absolute, true));
                    return;
                }

                // Busy, or no persistence to consult, gives Unknown. Any other status that is not
                // Ok falls through to the saved record.
                if (result.Status == EntityRequestStatus.Busy || worker.Persistence == null)
                {
                    done(new ShipLocation(ShipWhereabouts.Unknown));
                    return;
                }

                worker.Persistence.Load(key, record =>
                {
                    // A failed load answers Unknown rather than None, so a read error is never
                    // taken for a missing ship.
                    if (PersistenceAnswer.Failed)
                    {
                        done(new ShipLocation(ShipWhereabouts.Unknown));
                        return;
                    }

                    if (record == null)
                    {
                        done(new ShipLocation(ShipWhereabouts.None));
                        return;
                    }

                    if (ShipStorage.IsStored(record))
                    {
                        done(new ShipLocation(ShipWhereabouts.Stored));
                        return;
                    }

                    // A parked answer can still lack a position; HasPosition carries the result of
                    // the measurement.
                    bool measured = TryRecordAbsolute(record, out Vector3 absolute);
                    done(new ShipLocation(ShipWhereabouts.Parked, record.ScopeKey, absolute, measured));
                });
            }, TimeoutSeconds);
        }

        /// <summary>The host's answer to a locate ask: the ship's scope key and absolute position.</summary>
        public static byte[] LiveReply(NetworkIdentity ship)
        {
            NetworkWriter writer = new NetworkWriter(64);
            // Converts the world position into the ship's scope space, then into the absolute
            // frame of that scope's grid.
            RuntimeGrid grid = NebulaChunks.GridFor(ship.ScopeKey);
            writer.WriteString(ship.ScopeKey);
            writer.WriteVector3(
                SystemLayout.ToAbsolute(grid, ship.ToScope(ship.transform.position)));
            return writer.ToArray();
        }

        /// <summary>
        /// The absolute coordinate of a persisted record: read off the container it sits in when that is
        /// loaded, else off its grid cell's centre. False when neither can tell, or when the record is
        /// carried by something else.
        /// </summary>
        public static bool TryRecordAbsolute(PersistedEntityRecord record, out Vector3 absolute)
        {
            absolute = default;
            // A record carried by something else, or one with no container, has no position of its
            // own.
            if (record == null || !string.IsNullOrEmpty(record.CarrierKey) || string.IsNullOrEmpty(record.ContainerId))
            {
                return false;
            }

            RuntimeGrid grid = SystemLayout.GridOrLayout(record.ScopeKey);
            Container live = ContainerRegistry.FindById(record.ContainerId);
            if (live != null)
            {
                // For a loaded container, its content root's transform maps the record's local
                // position, picking up the container's rotation.
                absolute = SystemLayout.ToAbsolute(grid, live.ContentRoot.TransformPoint(record.LocalPosition));
                return true;
            }

            // For an unloaded container, the runtime id is parsed and looked up in the grid to
            // find its cell. The local position is then added without any rotation.
            if (grid != null && ContainerRegistry.TryParseRuntimeId(record.ContainerId, out ulong id) &&
                grid.TryCoordOf(id, out Vector3Int coord))
            {
                absolute = CellCentreAbsolute(grid.CellSize, grid.Planar, coord) + record.LocalPosition;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The absolute coordinate a cell's container stands at: each axis's cell centre, and for a planar
        /// grid a height of zero.
        /// </summary>
        public static Vector3 CellCentreAbsolute(Vector3 cellSize, bool planar, Vector3Int coord)
        {
            // Example: cell size (100, 50, 100) and coord (2, 1, -1) give (250, 75, -50) when not
            // planar, and (250, 0, -50) when planar.
            return new Vector3(
                (coord.x + 0.5f) * cellSize.x,
                planar ? 0f : (coord.y + 0.5f) * cellSize.y,
                (coord.z + 0.5f) * cellSize.z);
        }
    }
}

using System;
using System.Collections.Generic;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The registry of contract kinds. Registration happens in scripts' static constructors,
    /// so nothing needs a monobehaviour to wire it up the way SystemContent does: a kind
    /// exists or it doesn't, and a headless profile registers exactly what runs there.
    /// </summary>
    public static class ContractObjectives
    {
        /// <summary>
        /// The two built-in kinds are there from the start; Register can replace them, because a
        /// later registration overwrites the same kind.
        /// </summary>
        static readonly Dictionary<ContractKind, IContractObjective> ByKind = new()
        {
            { ContractKind.Delivery, new DeliveryObjective() },
            { ContractKind.ClearCamp, new ClearCampObjective() },
        };

        /// <summary>Registers another kind; its script's static constructor is the right caller.</summary>
        public static void Register(IContractObjective objective)
        {
            if (objective != null)
                ByKind[objective.Kind] = objective;
        }

        public static IContractObjective For(ContractKind kind) =>
            ByKind.TryGetValue(kind, out IContractObjective objective) ? objective : null;

        /// <summary>
        /// An unregistered kind still gets its kind name as a title, but empty text and zero
        /// progress everywhere else.
        /// </summary>
        public static string Title(ContractInfo contract) =>
            contract == null ? "" : For(contract.Kind)?.Title(contract) ?? ContractText.KindName(contract.Kind);

        public static string Objective(ContractInfo contract) =>
            contract == null ? "" : For(contract.Kind)?.Objective(contract) ?? "";

        public static string ProgressText(ContractInfo contract) =>
            contract == null ? "" : For(contract.Kind)?.ProgressText(contract) ?? "";

        public static float Fraction(ContractInfo contract) =>
            contract == null ? 0f : For(contract.Kind)?.Fraction(contract) ?? 0f;

        public static bool TurnsInAtBoard(ContractInfo contract) =>
            contract != null && (For(contract.Kind)?.TurnsInAtBoard ?? false);
    }

    /// <summary>Bring X of an item to a board's delivery pad.</summary>
    public sealed class DeliveryObjective : IContractObjective
    {
        public ContractKind Kind => ContractKind.Delivery;
        public bool TurnsInAtBoard => true;

        public string Title(ContractInfo c) => ContractText.DeliveryTitle(c.ItemId, c.Quantity);

        public string Objective(ContractInfo c) => ContractText.DeliveryObjective(c.ItemId, c.Quantity);
        public string ProgressText(ContractInfo c) => ContractText.Progress(c.ItemId, c.Progress, c.Quantity);
        /// <summary>
        /// A zero quantity gives 0 rather than a division by zero; over-delivery is capped at 1.
        /// </summary>
        public float Fraction(ContractInfo c) =>
            c.Quantity > 0 ? Mathf.Clamp01((float)c.Progress / c.Quantity) : 0f;

        /// <summary>
        /// The delivery board's pad, in the viewer's scope; they're both on the same star
        /// system grid, so that's the only pose this can be. Absolute: the pad's position is turned
        /// from its scope's grid into galaxy coordinates for the map marker.
        /// </summary>
        public bool TryGetTarget(ContractInfo c, PlayerController viewer,
            out string scope, out Vector3 absolute)
        {
            JobBoard board = JobBoard.Find(c.Target);
            // Only a board in the same scene as the viewer is used, because its pad position is
            // turned into galaxy coordinates through the viewer's scope grid.
            if (board == null || board.DeliveryPad == null || viewer == null || viewer.Identity == null ||
                board.gameObject.scene != viewer.gameObject.scene)
            {
                scope = "";
                absolute = default;
                return false;
            }
            scope = viewer.Identity.ScopeKey ?? "";
            if (scope.Length == 0)
            {
                absolute = default;
                return false;
            }
            absolute = SystemLayout.ToAbsolute(Nebula.World.NebulaChunks.GridFor(scope),
                board.DeliveryPad.position);
            return true;
        }

        /// <summary>
        /// The crates on a board's pad that hold itemId, for the HUD's take-from list.
        /// Empty when none do.
        /// </summary>
        public static List<DeliverySource> Sources(JobBoard board, string itemId)
        {
            var result = new List<DeliverySource>();
            if (board == null || string.IsNullOrEmpty(itemId))
                return result;

            foreach (Crate crate in board.CratesOnPad(null))
            {
                ItemStorage contents = crate.Contents;
                // Only the crate's first container is used; a crate without one is skipped.
                ContainerId id = crate.Items != null ? crate.Items.ContainerIdOf(0) : ContainerId.None;
                if (contents == null || id.IsNone)
                    continue;
                int stocked = contents.Count(itemId, "");
                if (stocked > 0)
                    result.Add(new DeliverySource(id, stocked));
            }
            return result;
        }
    }
}

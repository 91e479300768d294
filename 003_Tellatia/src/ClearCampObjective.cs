using System;
using Tellatia.Economy;

namespace Tellatia
{
    /// <summary>
    /// Fly out and fight. Clearing a scav camp pays on its own — no trip back to the board.
    /// This object only reads the contract's progress.
    /// </summary>
    public sealed class ClearCampObjective : IContractObjective
    {
        public ContractKind Kind { get { return ContractKind.ClearCamp; } }
        public bool TurnsInAtBoard { get { return false; } }

        public string Title(ContractInfo c) { return ContractText.ClearCampTitle(SystemLayout.FindCampById(c.Target)); }
        public string Objective(ContractInfo c) { return ContractText.ClearCampObjective(SystemLayout.FindCampById(c.Target)); }

        public string ProgressText(ContractInfo c)
        {
            // A quantity of 0 still asks for one clear, so progress 0 reads open and 1 reads done;
            // the text flips only once the count is reached, with nothing shown in between.
            return c.Progress >= Math.Max(1, c.Quantity) ? ContractText.ClearCampDone : ContractText.ClearCampOpen;
        }

        /// <summary>
        /// All or nothing, matching the line above: the bar never shows a partial camp.
        /// </summary>
        public float Fraction(ContractInfo c) { return c.Progress >= Math.Max(1, c.Quantity) ? 1f : 0f; }

        public bool TryGetTarget(ContractInfo c, PlayerController viewer, out string scope, out UnityEngine.Vector3 absolute)
        {
            ScavCampSite camp = SystemLayout.FindCampById(c.Target);
            // Scope and position are both empty when the camp id no longer resolves, and the false
            // return tells the caller not to use them.
            scope = camp != null ? camp.Planet.Key ?? "" : "";
            absolute = camp != null ? SystemLayout.CampGround(camp) : default(UnityEngine.Vector3);
            return camp != null;
        }
    }
}

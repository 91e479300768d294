using System;
using System.Collections.Generic;

namespace Tellatia.Economy
{
    /// <summary>What a contract asks for and pays.</summary>
    public readonly struct ContractTerms
    {
        public readonly ContractKind Kind;
        /// <summary>Empty when the keeper decides what qualifies.</summary>
        public readonly string ItemId;
        public readonly uint Quantity;
        public readonly long RewardCredits;
        /// <summary>Empty when none.</summary>
        public readonly string RewardBlueprint;
        public readonly string Target;

        public ContractTerms(ContractKind kind, string itemId, uint quantity, long rewardCredits,
            string rewardBlueprint, string target)
        {
            Kind = kind;
            // Nulls become empty so ToString and comparisons need no null checks.
            ItemId = itemId ?? "";
            Quantity = quantity;
            RewardCredits = rewardCredits;
            RewardBlueprint = rewardBlueprint ?? "";
            Target = target ?? "";
        }

        public override string ToString()
        {
            return string.Format("{0} {1} x {2} at {3} for {4}{5}", Kind, Quantity, ItemId, Target, RewardCredits,
                RewardBlueprint.Length > 0 ? " + " + RewardBlueprint : "");
        }
    }

    /// <summary>One offer as it stood at the snapshot.</summary>
    public sealed class ContractOfferSnapshot
    {
        public ulong Id;
        public string BoardId = "";
        /// <summary>
        /// Set this through the ContractTerms constructor before calling ToString. Default terms
        /// hold null strings, and RewardBlueprint.Length is read.
        /// </summary>
        public ContractTerms Terms;

        /// <summary>UTC.</summary>
        public DateTime ExpiresAtUtc;

        public override string ToString() { return string.Format("offer {0} on {1}: {2}", Id, BoardId, Terms); }
    }

    /// <summary>One contract as it stood at the snapshot.</summary>
    public sealed class ContractSnapshot
    {
        public ulong Id;
        public string BoardId = "";
        public ContractOwner Owner;
        public ContractTerms Terms;
        /// <summary>
        /// Nothing shown stops Progress from exceeding Terms.Quantity.
        /// </summary>
        public uint Progress;
        public PlayerKey AcceptedBy;

        /// <summary>
        /// This clamps at zero instead of wrapping the uint. With 10 asked and 12 delivered it
        /// gives 0, not 4294967294.
        /// </summary>
        public uint Remaining { get { return Terms.Quantity > Progress ? Terms.Quantity - Progress : 0; } }

        public override string ToString()
        {
            return string.Format("contract {0} of {1}: {2}, {3}/{4}", Id, Owner, Terms, Progress, Terms.Quantity);
        }
    }

    /// <summary>One hand-in.</summary>
    public readonly struct ContractDelivery
    {
        public readonly ContainerId From;
        public readonly uint Quantity;
        /// <summary>
        /// A zero quantity or a None container is stored as given.
        /// </summary>
        public ContractDelivery(ContainerId from, uint quantity) { From = from; Quantity = quantity; }
        public override string ToString() { return string.Format("{0} from {1}", Quantity, From); }
    }

    /// <summary>What a camp shed in, by a keeper's word.</summary>
    /// <param name="Owner">Empty when it is not being tendered for one.</param>
    /// <param name="Payees">Who is paid; for a crew, empty is the whole.</param>
    /// <param name="BlueprintInto">None when not tendered.</param>
    public readonly struct CampCredit
    {
        public readonly ContractOwner Owner;
        public readonly IReadOnlyList<PlayerKey> Payees;
        public readonly ContainerId BlueprintInto;

        public CampCredit(ContractOwner owner, IReadOnlyList<PlayerKey> payees, ContainerId blueprintInto)
        {
            Owner = owner;
            // Null payees become an empty list, so ToString's Count and callers' loops need no
            // null check.
            Payees = payees ?? Array.Empty<PlayerKey>();
            BlueprintInto = blueprintInto;
        }

        public override string ToString() { return string.Format("{0} paying {1}", Owner, Payees.Count); }
    }
}

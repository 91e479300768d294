using System.Collections.Generic;

namespace Tellatia
{
    /// <summary>
    /// A player the clear of a camp counts for: who they are, the crew they serve in (empty on their own) and
    /// that crew's members, as <see cref="ScavCampRules.Credits"/> turns them into who is paid.
    /// </summary>
    public sealed class CampWitness
    {
        /// <summary>The player's identity (<see cref="PlayerController.CrewIdentity"/>), also their wallet's key.</summary>
        public readonly string Identity;
        public readonly string CrewId;
        public readonly List<string> CrewMembers;

        public CampWitness(string identity, string crewId, List<string> crewMembers)
        {
            Identity = identity ?? "";
            CrewId = crewId ?? "";
            CrewMembers = crewMembers ?? new List<string>();
        }
    }
}

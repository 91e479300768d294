using System.Collections.Generic;
using Tellatia.Economy;

namespace Tellatia
{
    public sealed partial class PlayerWallet
    {
        /// <summary>
        /// The router says a player's blueprints changed: for this owner, the mirrored list takes the
        /// view's set, sorted by id so every copy lists them alike. An unchanged set marks nothing
        /// dirty and raises nothing.
        /// </summary>
        void OnBlueprints(PlayerKey player)
        {
            if (!player.Equals(_owner))
                return;

            var known = new List<string>(EconomyService.View.BlueprintsOf(_owner));
            known.Sort(string.CompareOrdinal);
            if (known.Count == _blueprints.Count && known.TrueForAll(id => _blueprints.Contains(id)))
                return;

            _blueprints.Clear();
            _blueprints.AddRange(known);
            Dirty();
        }
    }
}

/*
 * Declares three small contracts: dwell lookup and selection of a tab, a held-submit flag, and a
 * sound name.
 */
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    public interface IDragDwellHost
    {
        bool TryGetDwellTab(VisualElement element, out int index);
        int dwellSelectedIndex { get; }
        void SelectByDwell(int index);
    }

    public interface IHoldInput
    {
        bool isSubmitHeld { get; }
    }

    public interface IUISoundSource
    {
        string sound { get; }
    }
}

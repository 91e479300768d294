using UnityEngine;

namespace Tellatia.UI
{
    /// <summary>
    /// The per-project wiring for `Motion/UISound`: which :cs:`Tellatia.UI.UISoundBank`
    /// the package plays through. A game asset at :cs:`Tellatia.UI.UISound.SettingsResource`
    /// in Resources; the bank itself stays a plain, shareable ScriptableObject
    /// (:cs:`Tellatia.UI.UISoundBank`) that any project can reference from its own
    /// settings.
    /// </summary>
    public class UISoundSettings : ScriptableObject
    {
        public UISoundBank bank;
    }
}

namespace Tellatia.UI
{
    /// <summary>
    /// The vocabulary. What an interaction *is*, never what it sounds like: the sound
    /// behind a name is a decision recorded as data, so the art direction can change it
    /// without every caller changing.
    ///
    /// Naming a sound outside this set is legal - a bank entry's `eventName` is a free
    /// string - but it is unreviewable, which is why every event the package itself
    /// fires is declared here rather than written as a literal.
    /// </summary>
    public static class UISoundEvent
    {
        public const string Focus = "focus";
        public const string Hover = "hover";
        public const string Press = "press";
        public const string PressPrimary = "press_primary";
        public const string Back = "back";
        public const string Tab = "tab";
        public const string ToggleOn = "toggle_on";
        public const string ToggleOff = "toggle_off";

        /// <summary>Throttled by the call site - a drag would otherwise machine-gun.</summary>
        public const string SliderTick = "slider_tick";

        public const string PanelOpen = "panel_open";
        public const string PanelClose = "panel_close";
        public const string ModalOpen = "modal_open";
        public const string ModalClose = "modal_close";
        public const string Error = "error";
        public const string ItemAdded = "item_added";
        public const string Toast = "toast";

        public const string HoldLoop = "hold_loop";
        public const string HoldComplete = "hold_complete";
        public const string HoldCompleteDestructive = "hold_complete_destructive";
        public const string HoldCancel = "hold_cancel";
        public const string HoldRequired = "hold_required";

        public const string DragPickup = "drag_pickup";
        public const string DragDrop = "drag_drop";
        public const string DragInvalid = "drag_invalid";

        /// <summary>HUD-countdown warning, e.g. a build overlapping combat.</summary>
        public const string HudWarning = "hud_warning";

        /// <summary>Per-second HUD countdown tick (construction start countdown).</summary>
        public const string CountdownTick = "countdown_tick";

        /// <summary>
        /// Used by Resolve as the override meaning "play nothing"; a bank entry under this name is
        /// never reached through an override.
        /// </summary>
        public const string None = "none";

        /// <summary>Every declared event, <see cref="None"/> excluded.</summary>
        public static readonly string[] All =
        {
            Focus, Hover, Press, PressPrimary, Back, Tab, ToggleOn, ToggleOff,
            SliderTick,
            PanelOpen, PanelClose, ModalOpen, ModalClose, Error, ItemAdded, Toast,
            HoldLoop, HoldComplete, HoldCompleteDestructive, HoldCancel, HoldRequired,
            DragPickup, DragDrop, DragInvalid,
            HudWarning,
            CountdownTick,
        };
    }
}

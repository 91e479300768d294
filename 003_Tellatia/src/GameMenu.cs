using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One menu screen at a time. <see cref="BlocksGameplay"/> tells gameplay
    /// whether a screen is up (or closed this very frame).
    /// </summary>
    public static class GameMenu
    {
        /// <summary>
        /// The screen currently holding the single menu slot, or null.
        /// </summary>
        static object _owner;

        // The frame a screen last closed: the key that closed it is still down
        // that frame, so gameplay stays blocked for it too.
        static int _closedFrame = -1;

        public static bool Available { get; internal set; }

        public static bool IsOpen => _owner != null;
        public static object Owner => _owner;
        /// <summary>
        /// Also true on the closing frame, so the key that closed a menu does not act in gameplay
        /// too.
        /// </summary>
        public static bool BlocksGameplay => IsOpen || _closedFrame == Time.frameCount;

        /// <summary>
        /// Static fields persist across play sessions when domain reload is off; this resets them
        /// at startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _owner = null;
            Available = false;
            _closedFrame = -1;
        }

        internal static bool TryOpen(object menu)
        {
            // Reopening by the current owner succeeds; any other caller is refused while the slot
            // is held.
            if (menu == null || (_owner != null && _owner != menu)) return false;
            _owner = menu;
            return true;
        }

        internal static void Close(object menu)
        {
            // Only the owner can close the slot; calls from anyone else are ignored.
            if (menu == null || _owner != menu) return;
            _owner = null;
            _closedFrame = Time.frameCount;
        }

    }

    public static class GameQuit
    {
        public static void Quit() => Application.Quit();
    }
}

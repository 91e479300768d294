using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>
    /// The sign-in links: opening them in the browser and copying the user code.
    /// </summary>
    public static class BrowserLink
    {
        /// <summary>Whether a link needs a click of the player's own to open. It doesn't.</summary>
        public static bool NeedsClickToOpen => false;

        /// <summary>
        /// Opens a URL through Unity's own link handling.
        /// </summary>
        public static bool Open(string url)
        {
            // A null or empty URL is never handed to Application.OpenURL.
            if (string.IsNullOrEmpty(url)) return false;
            // True means the open was asked for without an exception. Whether a browser really
            // appeared is not known here.
            try { Application.OpenURL(url); return true; }
            catch (Exception e) { Debug.LogWarning($"[tellatia] couldn't open the browser: {e.Message}"); return false; }
        }

        /// <summary>Copies the text to the clipboard.</summary>
        public static bool Copy(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // An empty string is refused, so an empty user code never overwrites what the player
            // already has on the clipboard.
            GUIUtility.systemCopyBuffer = text;
            return true;
        }

        public static void OpenOnPress(VisualElement button, Func<string> url) => Arm(button, url, isCopy: false);

        public static void CopyOnPress(VisualElement button, Func<string> text) => Arm(button, text, isCopy: true);

        static void Arm(VisualElement button, Func<string> value, bool isCopy) { }
    }

}

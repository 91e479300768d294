/*
 * Finds every open UI document after the first scene loads and after each later scene load, and
 * appends one shared list of OS-font fallback assets to each panel's text settings. The list is
 * built lazily on the first successful Apply and then reused for every text settings. s_Applied
 * records which text settings were already handled, so repeated scene loads skip them. RemoveAll
 * strips the runtime fonts and null entries from those settings and clears the record, so a later
 * Apply adds the same fonts back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    ///     Adds runtime-built fallback fonts, made from installed OS font families, to the text
    ///     settings of open UI documents so glyphs missing from the primary font still render.
    /// </summary>
    public static class UIFontFallback
    {
        const int SamplingPointSize = 64;
        const string NameSuffix = " (runtime fallback)";

        // Tried in order; only families installed on this machine are used.
        static readonly string[] s_Families =
        {
            "Segoe UI",
            "Segoe UI Symbol",
            "Arial",
            "Helvetica Neue",
            "Roboto",
            "Noto Sans",
            "DejaVu Sans",
        };

        static readonly HashSet<TextSettings> s_Applied = new HashSet<TextSettings>();
        /// <summary>
        /// Stays null until the first Apply that reaches valid text settings; once built, it is
        /// kept even if empty, so families are never probed again.
        /// </summary>
        static List<FontAsset> s_Fonts;

        /// <summary>
        /// Returns an empty array before the fonts are built, so callers never see null.
        /// </summary>
        public static IReadOnlyList<FontAsset> fonts => s_Fonts ?? (IReadOnlyList<FontAsset>)new FontAsset[0];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Initialize()
        {
            ApplyToOpenDocuments();
            // Removing the handler before adding it keeps a repeated Initialize from subscribing
            // twice.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        static void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene,
                                  UnityEngine.SceneManagement.LoadSceneMode mode)
            => ApplyToOpenDocuments();

        public static void ApplyToOpenDocuments()
        {
            foreach (var document in UnityEngine.Object.FindObjectsByType<UIDocument>(
                         FindObjectsSortMode.None))
                Apply(document.panelSettings);
        }

        public static void Apply(PanelSettings panelSettings)
        {
            var textSettings = panelSettings != null ? panelSettings.textSettings : null;
            // A missing panel settings or text settings is skipped, and each text settings is
            // processed only once until RemoveAll clears the record.
            if (textSettings == null || s_Applied.Contains(textSettings)) return;

            s_Fonts ??= CreateFonts();

            var fallbacks = textSettings.fallbackFontAssets;
            if (fallbacks == null)
            {
                fallbacks = new List<FontAsset>();
                textSettings.fallbackFontAssets = fallbacks;
            }

            // Destroyed Unity objects compare equal to null, so this also drops fonts that no
            // longer exist.
            fallbacks.RemoveAll(f => f == null);
            foreach (var font in s_Fonts)
                if (!fallbacks.Contains(font)) fallbacks.Add(font);

            s_Applied.Add(textSettings);
        }

        public static void RemoveAll()
        {
            foreach (var settings in s_Applied)
            {
                if (settings != null && settings.fallbackFontAssets != null)
                    settings.fallbackFontAssets.RemoveAll(f => f == null || IsRuntimeFallback(f));
            }
            s_Applied.Clear();
        }

        /// <summary>
        /// Both marks must match, so an authored font whose name merely ends with the suffix is
        /// kept unless it is also DontSave.
        /// </summary>
        static bool IsRuntimeFallback(FontAsset font)
            => (font.hideFlags & HideFlags.DontSave) == HideFlags.DontSave
            && font.name.EndsWith(NameSuffix);

        static List<FontAsset> CreateFonts()
        {
            var fonts = new List<FontAsset>();
            // If runtime fallback assets are already loaded, they are returned as they are and no
            // new ones are created.
            foreach (var existing in Resources.FindObjectsOfTypeAll<FontAsset>())
                if (existing != null && IsRuntimeFallback(existing)) fonts.Add(existing);
            if (fonts.Count > 0) return fonts;

            var available = new List<FontAsset>();
            var installed = new HashSet<string>(Font.GetOSInstalledFontNames());
            foreach (var family in s_Families)
            {
                if (!installed.Contains(family)) continue;
                FontAsset font = null;
                // A family that throws or yields null is skipped, so the list may hold fewer fonts
                // than families, or none.
                try { font = FontAsset.CreateFontAsset(family, "Regular", SamplingPointSize); }
                catch (System.Exception) { /* family can't be materialised; try the next */ }
                if (font == null) continue;
                font.name = family + NameSuffix;
                // DontSave together with the name suffix is exactly what IsRuntimeFallback tests
                // when fonts are later reused or removed.
                font.hideFlags = HideFlags.DontSave;
                available.Add(font);
            }
            return available;
        }
    }
}

using System;
using System.IO;
using Tellatia.UI.Gallery;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.Host
{
    /// <summary>
    /// What Unity's scene would hold, made in code: the objects are built inactive, their fields filled, then
    /// activated (Awake reads the fields), between the start-up hooks that run before and after a scene loads.
    /// </summary>
    public static partial class SceneBuilder
    {
        /// <summary>The UI gallery: a UIDocument with the gallery's view and a UIGalleryController.</summary>
        public static UIGalleryController OpenGallery()
        {
            UIGalleryController controller = null;
            Load(() =>
            {
                var go = Document("UIGallery", Settings(), "UI/UIGallery.uxml");
                controller = go.AddComponent<UIGalleryController>();
                go.SetActive(true);
            });
            return controller;
        }

        static void Load(Action build)
        {
            EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.SubsystemRegistration);
            EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.BeforeSplashScreen);
            EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.BeforeSceneLoad);
            build();
            EngineLoop.RunStartupHooks(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>The panel settings the views share, with the UI library's theme and the text settings a scene's panel
        /// settings hold (where UIFontFallback adds the installed fonts).</summary>
        static PanelSettings Settings()
        {
            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.themeStyleSheet = ThemeStyleSheet.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "Theme/Tellatia.uss"));
            settings.textSettings = ScriptableObject.CreateInstance<PanelTextSettings>();
            return settings;
        }

        /// <summary>An inactive object with a UIDocument showing the view at `view` (beside the program).</summary>
        static GameObject Document(string name, PanelSettings settings, string view)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var document = go.AddComponent<UIDocument>();
            document.panelSettings = settings;
            document.visualTreeAsset = VisualTreeAsset.LoadFromFile(Path.Combine(AppContext.BaseDirectory, view));
            return go;
        }
    }
}

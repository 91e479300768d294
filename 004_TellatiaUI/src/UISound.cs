using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    /// <summary>
    /// The public sound facade. Everything plays through here.
    ///
    /// It is a no-op until a bank is configured (an asset the game assigns), so the
    /// package carries no placeholder audio.
    ///
    /// UI Toolkit documents get hooks attached automatically (`UISoundHooks.Attach`);
    /// a view that is not a UI Toolkit document plays an entry of the bank by name
    /// directly.
    /// </summary>
    public static class UISound
    {
        /// <summary>
        /// Fires for every request with the decision. Lets a surface react without
        /// playing audio; it cannot change the outcome.
        /// </summary>
        public static event Action<string, bool> requested;

        /// <summary>
        /// Where the serialized form of a sound lives: a `UISoundSettings` asset in
        /// Resources, referencing the bank. The bank itself stays a shareable asset
        /// anywhere; the settings object is the per-project wiring.
        ///
        /// A game without the asset plays nothing until it assigns a bank
        /// (:cs:`Tellatia.UI.UISound.bank`).
        /// </summary>
        public const string SettingsResource = "UISoundSettings";

        /// <summary>
        /// How many one-shots can be audible at once. When full, the oldest is stolen
        /// rather than the new one dropped - a dropped click is audible, a stolen one
        /// is not.
        /// </summary>
        const int PoolSize = 12;

        /// <summary>
        /// Set by the getter or setter below; a set bank is never replaced by the settings asset,
        /// and the asset is loaded at most once.
        /// </summary>
        static UISoundBank s_Bank;
        static bool s_Loaded;
        static UISoundPlayer s_Player;
        static bool s_Muted;

        /// <summary>
        /// Keyed by event name: the last accepted play time for the cooldown, and the last clip
        /// picked for anti-repeat.
        /// </summary>
        static readonly Dictionary<string, double> s_LastPlayed = new Dictionary<string, double>();
        static readonly Dictionary<string, AudioClip> s_LastClip = new Dictionary<string, AudioClip>();

        /// <summary>
        /// The bank. When nothing is assigned, it is taken once from the
        /// `UISoundSettings` asset in Resources; without that asset it stays null.
        /// Assigning a bank resets the cooldown and anti-repeat state.
        /// </summary>
        public static UISoundBank bank
        {
            get
            {
                if (!s_Loaded)
                {
                    s_Loaded = true;
                    var settings = Resources.Load<UISoundSettings>(SettingsResource);
                    // A bank assigned before the first read wins over the settings asset.
                    if (settings != null && s_Bank == null)
                        s_Bank = settings.bank;
                }
                return s_Bank;
            }
            set
            {
                s_Bank = value;
                // Marks loading as done, so assigning null keeps the bank null instead of
                // reloading it from Resources.
                s_Loaded = true;
                ResetState();
            }
        }

        static float s_Volume = 1f;

        /// <summary>0..1, applied to the UI mixer group's exposed parameter in dB.</summary>
        public static float volume
        {
            get => s_Volume;
            set
            {
                s_Volume = Mathf.Clamp01(value);
                ApplyVolume();
            }
        }

        /// <summary>Silences playback without changing the saved volume.</summary>
        public static bool muted
        {
            get => s_Muted;
            set
            {
                s_Muted = value;
                ApplyVolume();
            }
        }

        /// <summary>
        /// Injected so the cooldown and pooling logic can be tested without an AudioMixer.
        /// Unscaled time, because it paces the interface and the interface does not
        /// change on pause.
        /// </summary>
        public static Func<double> clock = () => Time.realtimeSinceStartupAsDouble;

        public static void ResetState()
        {
            s_LastPlayed.Clear();
            s_LastClip.Clear();
        }

        /// <summary>
        /// Plays one shot by event name. Returns whether a clip actually sounded, for
        /// callers that want to know. Unknown events, muted banks and over-cooldown
        /// repeats play nothing.
        /// </summary>
        public static bool Play(string eventName, float pitchScale = 1f)
        {
            var entry = Gate(eventName);
            // Muting is checked after Gate, so a muted request still reports its decision but
            // leaves no cooldown timestamp.
            bool sounded = entry != null && !s_Muted;

            // The cooldown is stamped before a clip or voice is found, so a request with only null
            // clips still starts the cooldown.
            if (sounded)
                s_LastPlayed[eventName] = clock();
            requested?.Invoke(eventName, sounded);
            if (!sounded)
                return false;

            var clip = PickClip(eventName, entry);
            if (clip == null)
                return false;

            var player = Player();
            if (player == null)
                return true; // editor-mode validation: the decision stands without a voice

            // The caller's pitch scale multiplies the random pitch: a variance of 0.03 and a scale
            // of 1.5 gives 1.455 to 1.545.
            player.PlayOneShot(eventName, entry, clip,
                Pitch(entry) * pitchScale, Gain(entry));
            return true;
        }

        /// <summary>
        /// Plays the event a UI Toolkit element resolves to - see
        /// <see cref="Resolve"/>.
        /// </summary>
        public static bool PlayFor(VisualElement element, string defaultEvent, float pitchScale = 1f)
        {
            var eventName = Resolve(element, defaultEvent);
            return eventName != null && Play(eventName, pitchScale);
        }

        /// <summary>
        /// A looping sound (a hold buildup). Stop it by stopping the returned handle -
        /// forgetting would loop forever. Null if nothing played.
        /// </summary>
        public static UISoundLoop PlayLoop(string eventName, float pitchScale = 1f)
        {
            var entry = Gate(eventName);
            bool sounded = entry != null && !s_Muted;

            if (sounded)
                s_LastPlayed[eventName] = clock();
            requested?.Invoke(eventName, sounded);
            if (!sounded)
                return null;

            var clip = PickClip(eventName, entry);
            var player = Player();
            if (clip == null || player == null)
                return null;

            // Base pitch and scale stay separate so SetPitch can rescale the loop later from the
            // unscaled base.
            return player.PlayLoop(eventName, clip, Pitch(entry), pitchScale, Gain(entry));
        }

        /// <summary>
        /// What one element sounds as - its own <see cref="IUISoundSource"/> override,
        /// else the caller's default.
        ///
        /// Returns null when it is off: the silent class on the element or an ancestor,
        /// or the source sets `none`.
        /// </summary>
        public static string Resolve(VisualElement element, string defaultEvent)
        {
            // The walk uses the hierarchy parent, so a silent class on a template container also
            // silences the elements inside it.
            for (var current = element; current != null; current = current.hierarchy.parent)
            {
                // Silenced on this element or any ancestor.
                if (current.ClassListContains("hv-sound--off"))
                    return null;

                // Only the element itself may override; an ancestor's IUISoundSource is ignored,
                // though its silent class still applies.
                if (current == element && current is IUISoundSource source && !string.IsNullOrEmpty(source.sound))
                    return source.sound == "none" ? null : source.sound;
            }
            return defaultEvent;
        }

        static UISoundBank.Entry Gate(string eventName)
        {
            var bank = UISound.bank;
            if (bank == null || string.IsNullOrEmpty(eventName))
                return null;

            var entry = bank.Find(eventName);
            if (entry == null || !entry.enabled || entry.clips == null || entry.clips.Length == 0)
                return null;

            // The timestamp comes from the same injectable clock, so tests can move time forward
            // without waiting.
            if (s_LastPlayed.TryGetValue(eventName, out var last) && clock() - last < entry.cooldown)
                return null;

            return entry;
        }

        static AudioClip PickClip(string eventName, UISoundBank.Entry entry)
        {
            var clips = entry.clips;
            int usable = 0;
            foreach (var clip in clips)
                if (clip != null)
                    usable++;
            if (usable == 0)
                return null;

            s_LastClip.TryGetValue(eventName, out var last);

            // Never the same clip twice running. Retry rather than filtering into a
            // temporary array - this runs on every press.
            AudioClip picked = null;
            // At most four random tries. If all four hit a null or the last clip, the last
            // non-null clip may be returned anyway.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                picked = clips[UnityEngine.Random.Range(0, clips.Length)];
                // With a single usable clip, repeating it is allowed, or the loop could never
                // accept it.
                if (picked != null && (usable == 1 || picked != last))
                    break;
            }
            // Only reached when every try landed on a null slot; the scan takes the first real
            // clip, and usable > 0 guarantees one exists.
            if (picked == null)
            {
                foreach (var clip in clips)
                    if (clip != null)
                    {
                        picked = clip;
                        break;
                    }
            }

            s_LastClip[eventName] = picked;
            return picked;
        }

        /// <summary>
        /// Symmetric spread: a variance of 0.03 gives a pitch between 0.97 and 1.03.
        /// </summary>
        static float Pitch(UISoundBank.Entry entry) =>
            1f + UnityEngine.Random.Range(-entry.pitchVariance, entry.pitchVariance);

        static float Gain(UISoundBank.Entry entry)
        {
            float db = entry.volumeDb + UnityEngine.Random.Range(-entry.volumeVarianceDb, entry.volumeVarianceDb);
            // dB to linear gain: -6 dB gives about 0.5, and 0 dB gives 1.
            return Mathf.Pow(10f, db / 20f);
        }

        static UISoundPlayer Player()
        {
            // Edit mode (EditMode tests, the bank inspector's preview) has no runtime to
            // host a pool: the decision still runs, just nothing sounds.
            if (!Application.isPlaying)
                return null;

            if (s_Player == null)
            {
                var go = new GameObject("UISound") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_Player = go.AddComponent<UISoundPlayer>();
                // The output group is taken once, at pool creation; a bank assigned later does not
                // re-route voices already made.
                s_Player.Initialize(PoolSize, bank != null ? bank.output : null);
                // A volume or mute set before the first play is applied now that the player
                // exists.
                ApplyVolume();
            }
            return s_Player;
        }

        static void ApplyVolume()
        {
            if (!Application.isPlaying)
                return;

            var bank = UISound.bank;
            if (bank == null || bank.output == null || bank.output.audioMixer == null)
                return;

            // -80 dB, not 0: the floor is the one value every mixer agrees means silence.
            float db = s_Muted || s_Volume <= 0.0001f ? -80f : 20f * Mathf.Log10(s_Volume);
            bank.output.audioMixer.SetFloat(bank.volumeParameter, db);
        }

        // --- Auto-attach -------------------------------------------------------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AttachToDocuments()
        {
            AttachHooksToOpenDocuments();
            // A new screen (boot, a lobby, a loaded menu) gets hooks as it is built,
            // without the game having to ask.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) =>
                AttachHooksToOpenDocuments();
        }

        /// <summary>
        /// Hooks every active UIDocument in the loaded scenes. Idempotent, so a screen
        /// loaded later can call it again.
        /// </summary>
        public static void AttachHooksToOpenDocuments()
        {
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (doc.rootVisualElement == null)
                    continue;
                // Attach marks the root with a class, so calling this again on a root that already
                // has hooks does nothing.
                UISoundHooks.Attach(doc.rootVisualElement);
            }
        }
    }
}

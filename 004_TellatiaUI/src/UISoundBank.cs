using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Tellatia.UI
{
    /// <summary>
    /// The mapping from an interaction (an event name, see :cs:`Tellatia.UI.UISoundEvent`)
    /// to audio. Pure data and optional: the package is complete without one - until a
    /// bank is assigned, nothing plays - so it carries no placeholder clips.
    ///
    /// The game owns the clips; a bank entry only points at them and says how they
    /// behave (level, random pitch, anti-repeat).
    /// </summary>
    [CreateAssetMenu(menuName = "Tellatia/UI Sound Bank", fileName = "UISoundBank")]
    public class UISoundBank : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            [Tooltip("Event name, e.g. press. See UISoundEvent.")]
            public string eventName;

            [Tooltip("Level in dB relative to the UI bus. Clips are pre-levelled, so this sets the mix.")]
            [Range(-40f, 6f)] public float volumeDb;

            [Tooltip("Off: the event is silent (e.g. hover).")]
            public bool enabled = true;

            [Tooltip("One is chosen at random, never the same one twice in a row.")]
            public AudioClip[] clips = Array.Empty<AudioClip>();

            [Tooltip("Random pitch spread, e.g. 0.04 = ±4%.")]
            [Range(0f, 0.3f)] public float pitchVariance = 0.03f;

            [Tooltip("Random level spread in dB, e.g. 1.5 = ±1.5 dB.")]
            [Range(0f, 6f)] public float volumeVarianceDb = 1f;

            [Tooltip("Repeats sooner than this (seconds, unscaled) are dropped.")]
            [Range(0f, 0.5f)] public float cooldown = 0.04f;

            [Tooltip("Most copies of this event that can sound at once; the oldest is cut.")]
            [Range(1, 8)] public int maxVoices = 2;
        }

        [Tooltip("Mixer group every UI sound plays through (Main.mixer › UI).")]
        public AudioMixerGroup output;

        [Tooltip("Exposed mixer parameter for the UI volume, in dB.")]
        public string volumeParameter = "UIVolume";

        public List<Entry> entries = new List<Entry>();

        Dictionary<string, Entry> m_Lookup;

        public Entry Find(string eventName)
        {
            if (string.IsNullOrEmpty(eventName))
                return null;
            // The cache is rebuilt whenever the entry count changes. An edit that keeps the count
            // relies on OnValidate to clear it.
            if (m_Lookup == null || m_Lookup.Count != entries.Count)
            {
                m_Lookup = new Dictionary<string, Entry>();
                foreach (var entry in entries)
                    if (entry != null && !string.IsNullOrEmpty(entry.eventName))
                        m_Lookup[entry.eventName] = entry;
            }
            return m_Lookup.TryGetValue(eventName, out var found) ? found : null;
        }

        void OnValidate() => m_Lookup = null;
    }
}

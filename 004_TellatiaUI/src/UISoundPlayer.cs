using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Tellatia.UI
{
    /// <summary>
    /// Voice pooling. A fixed set of <c>AudioSource</c>s living on the mixer group's
    /// output, two-dimensional by construction.
    ///
    /// Steals the OLDEST voice rather than dropping the request: a lost click is
    /// audible, a stolen one is not. The per-event voice cap sits in front of this.
    /// </summary>
    public class UISoundPlayer : MonoBehaviour
    {
        /// <summary>
        /// Where the source settings live, once - both the pool and anything else the
        /// package puts audio on.
        /// </summary>
        public static void ConfigureSource(AudioSource source, AudioMixerGroup output)
        {
            source.playOnAwake = false;
            // 2D: the UI has no position, and it must be audible wherever the camera is
            // looking.
            source.spatialBlend = 0f;
            source.ignoreListenerPause = true;  // pause menus play UI audio while paused
            source.ignoreListenerVolume = false;
            source.bypassReverbZones = true;
            source.dopplerLevel = 0f;
            source.priority = 32;
            source.outputAudioMixerGroup = output;
        }

        sealed class Voice
        {
            public AudioSource source;
            public string eventName;
            public double startedAt;
            public float fadeFrom;
            public double fadeStart;
            public float fadeSeconds = -1f;
            public UISoundLoop loop;
        }

        readonly List<Voice> m_Voices = new List<Voice>();

        public void Initialize(int size, AudioMixerGroup output)
        {
            for (int i = 0; i < size; i++)
            {
                var source = gameObject.AddComponent<AudioSource>();
                ConfigureSource(source, output);
                m_Voices.Add(new Voice { source = source });
            }
        }

        /// <summary>Acquires a voice for a one-shot.</summary>
        public void PlayOneShot(string eventName, UISoundBank.Entry entry, AudioClip clip, float pitch, float gain)
        {
            // The per-event cap is checked first, then a free voice is taken, then the oldest
            // voice in the whole pool is stolen.
            var voice = Acquire(eventName, entry.maxVoices);
            voice.source.loop = false;
            voice.source.clip = clip;
            voice.source.pitch = pitch;
            voice.source.volume = gain;
            voice.source.Play();
        }

        /// <summary>A looping voice, handed back as a handle so it is always stoppable.</summary>
        public UISoundLoop PlayLoop(string eventName, AudioClip clip, float basePitch, float pitchScale, float gain)
        {
            // A cap of 1 means a new loop of the same event cuts the previous one; Acquire takes
            // the source from that handle, so it no longer reaches the voice.
            var voice = Acquire(eventName, 1);
            voice.source.loop = true;
            voice.source.clip = clip;
            voice.source.pitch = basePitch * pitchScale;
            voice.source.volume = gain;
            voice.source.Play();
            return voice.loop = new UISoundLoop { source = voice.source, baseGain = gain, basePitch = basePitch, player = this };
        }

        public void FadeOut(AudioSource source, float seconds)
        {
            foreach (var voice in m_Voices)
            {
                if (voice.source != source)
                    continue;
                // Zero or less stops immediately; Update never divides by a zero-length fade.
                if (seconds <= 0f)
                {
                    voice.source.Stop();
                    voice.eventName = null;
                    voice.fadeSeconds = -1f;
                }
                else
                {
                    voice.fadeFrom = voice.source.volume;
                    voice.fadeStart = Time.realtimeSinceStartupAsDouble;
                    voice.fadeSeconds = seconds;
                }
                // A source that is not in the pool is ignored.
                return;
            }
        }

        Voice Acquire(string eventName, int maxVoices)
        {
            int count = 0;
            Voice oldest = null;
            foreach (var voice in m_Voices)
            {
                // A finished voice keeps its event name, so the check on isPlaying keeps it from
                // counting against the cap.
                if (voice.eventName != eventName || !voice.source.isPlaying)
                    continue;
                count++;
                if (oldest == null || voice.startedAt < oldest.startedAt)
                    oldest = voice;
            }

            Voice chosen = null;
            // A cap below 1 is treated as 1.
            if (count >= Mathf.Max(1, maxVoices))
                chosen = oldest;

            if (chosen == null)
            {
                foreach (var voice in m_Voices)
                    if (!voice.source.isPlaying)
                    {
                        chosen = voice;
                        break;
                    }
            }

            if (chosen == null)
            {
                foreach (var voice in m_Voices)
                    if (chosen == null || voice.startedAt < chosen.startedAt)
                        chosen = voice;
            }

            // Stopping first and clearing the fade keeps a fade in progress from silencing the new
            // sound.
            chosen.source.Stop();
            // A loop's handle loses a stolen voice, so it can't stop, fade or retune the new sound.
            if (chosen.loop != null) chosen.loop.source = null;
            chosen.loop = null;
            chosen.eventName = eventName;
            chosen.startedAt = Time.realtimeSinceStartupAsDouble;
            chosen.fadeSeconds = -1f;
            return chosen;
        }

        void Update()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            foreach (var voice in m_Voices)
            {
                if (voice.fadeSeconds < 0f)
                    continue;
                float t = Mathf.Clamp01((float)((now - voice.fadeStart) / voice.fadeSeconds));
                voice.source.volume = voice.fadeFrom * (1f - t);
                // The voice is stopped and untagged when the fade completes, so Acquire sees it as
                // free.
                if (t >= 1f)
                {
                    voice.source.Stop();
                    voice.eventName = null;
                    voice.fadeSeconds = -1f;
                }
            }
        }
    }
}

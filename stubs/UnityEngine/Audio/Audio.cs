// Stand-in for Unity's AudioClip, AudioSource and AudioListener: they hold their values and play nothing;
// a playing source counts as playing until its clip's length has passed (unless it loops). A clip loaded from a .wav
// in Resources has that file's length.
using System;
using System.Buffers.Binary;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        internal float[] m_Data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream flag is ignored here; in Unity it makes a clip whose data is streamed in
        /// while it plays.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };

        /// <summary>Stand-in only: a clip file as Resources loads it. A PCM .wav gives its channels, rate and length
        /// (from its "fmt " and "data" chunks); the samples are not read, the clip stays silent.</summary>
        internal static AudioClip Load(string path)
        {
            var clip = new AudioClip();
            var data = System.IO.File.ReadAllBytes(path);
            if (data.Length < 12 || System.Text.Encoding.ASCII.GetString(data, 8, 4) != "WAVE") return clip;
            int blockAlign = 0;
            for (int at = 12, size; at + 8 <= data.Length; at += 8 + size + (size & 1))
            {
                var id = System.Text.Encoding.ASCII.GetString(data, at, 4);
                size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));
                if (id == "fmt ")
                {
                    clip.channels = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 10));
                    clip.frequency = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 12));
                    blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at + 20));
                }
                else if (id == "data" && blockAlign > 0) clip.samples = Math.Min(size, data.Length - at - 8) / blockAlign;
            }
            clip.m_Data = new float[clip.samples * clip.channels];
            return clip;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_Data, offsetSamples * channels, Math.Min(data.Length, m_Data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        double m_StartedAt = -1;
        bool m_Paused;
        float m_PausedTime;

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float spread;
        public float dopplerLevel = 1f;
        public int priority = 128;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public bool ignoreListenerPause, ignoreListenerVolume, bypassReverbZones;
        public AudioMixerGroup outputAudioMixerGroup;

        float Elapsed => m_Paused ? m_PausedTime : (float)(Time.unscaledTimeAsDouble - m_StartedAt) * Mathf.Abs(pitch);

        public bool isPlaying => m_StartedAt >= 0 && !m_Paused && (loop || clip == null || Elapsed < clip.length);
        public float time
        {
            get => m_StartedAt < 0 ? 0f : clip != null && clip.length > 0f ? Elapsed % clip.length : Elapsed;
            set { if (m_StartedAt >= 0) m_StartedAt = Time.unscaledTimeAsDouble - value / Mathf.Max(0.0001f, Mathf.Abs(pitch)); }
        }
        public int timeSamples
        {
            get => clip == null ? 0 : (int)(time * clip.frequency);
            set { if (clip != null) time = (float)value / clip.frequency; }
        }

        public void Play() { m_StartedAt = Time.unscaledTimeAsDouble; m_Paused = false; }
        /// <summary>
        /// The delay is ignored and playback starts at once; Unity's overload holds playback back
        /// by that many samples at 44100 Hz.
        /// </summary>
        public void Play(ulong delay) => Play();
        /// <summary>
        /// Empty here, so isPlaying, time and clip stay as they were; Unity plays the given clip
        /// once alongside the source's own clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { m_StartedAt = -1; m_Paused = false; }
        public void Pause() { if (isPlaying) { m_PausedTime = Elapsed; m_Paused = true; } }
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }
}

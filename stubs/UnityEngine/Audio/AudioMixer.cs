// Stand-in for Unity's audio mixer assets: exposed parameters hold their values.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> m_Values = new Dictionary<string, float>();

        public bool SetFloat(string name, float value) { m_Values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => m_Values.TryGetValue(name, out value);
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new AudioMixerGroup[0];

        /// <summary>Stand-in only: the mixer's name and its exposed parameters' values, e.g. "UI (UIVolume -6)".</summary>
        public override string ToString()
            => $"{name} ({string.Join(", ", System.Linq.Enumerable.Select(m_Values, v => $"{v.Key} {v.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}"))})";
    }

    public class AudioMixerGroup : Object
    {
        AudioMixer m_Mixer;
        public AudioMixer audioMixer { get => m_Mixer ??= new AudioMixer { name = name }; set => m_Mixer = value; }
    }
}

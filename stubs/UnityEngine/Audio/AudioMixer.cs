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
    }

    public class AudioMixerGroup : Object
    {
        AudioMixer m_Mixer;
        public AudioMixer audioMixer { get => m_Mixer ??= new AudioMixer { name = name }; set => m_Mixer = value; }
    }
}

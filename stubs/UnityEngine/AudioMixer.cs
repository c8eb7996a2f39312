// Stand-in for the Unity engine: audio mixers, silent (not Unity itself; see README).
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>A mixer that keeps its exposed parameter values.</summary>
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> parameters = new Dictionary<string, float>();

        /// <summary>Sets an exposed parameter; every name counts as exposed.</summary>
        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }
    }

    public class AudioMixerGroup : Object
    {
    }
}

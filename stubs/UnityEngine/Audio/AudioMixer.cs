// Stand-in for Unity's engine: an audio mixer holding its exposed parameters.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        internal readonly Dictionary<string, float> m_Parameters = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            m_Parameters[name] = value;
            return true;
        }
    }
}

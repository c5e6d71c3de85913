// Stand-in for Unity's engine: Animator, a data holder of the parameters scripts set (nothing is animated).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Animator : Behaviour
    {
        internal readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();

        public void SetInteger(string name, int value) => m_Parameters[name] = value;
        public void SetBool(string name, bool value) => m_Parameters[name] = value;
    }
}

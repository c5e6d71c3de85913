using System;
using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// The bones of a body rig in a fixed order, the same on the soldier and on its ragdoll: a hit on the soldier's
    /// bone i (getID) pushes the ragdoll's bone i when the soldier dies.
    /// </summary>
    public class RigAssembly : MonoBehaviour
    {
        public Transform[] joints;

        /// <summary>Index of the joint that is t or holds it; -1 if t is on none.</summary>
        public int getID(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                int id = Array.IndexOf(joints, t);
                if (id >= 0)
                    return id;
            }
            return -1;
        }
    }
}

/*
 * Trigger volume that marks the PlayerEntity on an overlapping collider's root object as inside an
 * underwater tunnel on every physics step, and clears the mark on exit; colliders whose root has
 * no PlayerEntity are ignored.
 */
using UnityEngine;

namespace Zalritor
{
    public class UnderwaterTunnelZone : MonoBehaviour
    {
        private void OnTriggerStay(Collider other)
        {
            var pEnt = other.transform.root.GetComponent<PlayerEntity>();
            if (!pEnt) return;

            pEnt.insideUnderwaterTunnel = true;
        }

        private void OnTriggerExit(Collider other)
        {
            var pEnt = other.transform.root.GetComponent<PlayerEntity>();
            if (!pEnt) return;

            pEnt.insideUnderwaterTunnel = false;
        }
    }
}

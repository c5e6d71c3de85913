using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor
{
    /// <summary>
    /// The client soldier's mouse look: Mouse X turns the body, Mouse Y tilts the camera holder (clamped).
    /// reset() levels the view again, as after a respawn.
    /// </summary>
    public class mgPlayer3rdPersonMouseLook : MonoBehaviour
    {
        public float sensitivityX = 2f;
        public float sensitivityY = 2f;
        public float minPitch = -80f;
        public float maxPitch = 80f;
        private mgSoldier soldier;
        private float pitch;

        private void Awake()
        {
            soldier = GetComponent<mgSoldier>();
        }

        private void Update()
        {
            Player p = soldier.player;
            if (p == null || !p.isClient || p.isInCar || p.cFreezeMode > 0 || !soldier.isAlive || GameplayInputGate.IsBlockedForCurrentGame)
                return;
            soldier.tf.Rotate(0f, Input.GetAxis("Mouse X") * sensitivityX, 0f);
            pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * sensitivityY, minPitch, maxPitch);
            soldier.camHolderTF.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        public void reset()
        {
            pitch = 0f;
            soldier.camHolderTF.localRotation = Quaternion.identity;
        }
    }
}

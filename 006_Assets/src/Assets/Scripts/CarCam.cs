using System;
using UnityEngine;

namespace Zalritor
{
    /// <summary>
    /// The chase camera of a vehicle (on the vehicle): the main camera follows behind and above it, sits
    /// in the cockpit in cockpit view, and narrows its field of view while aiming.
    /// </summary>
    public class CarCam : MonoBehaviour
    {
        public static CarCam s;

        public Vector3 offset = new Vector3(0, 6, -14);
        public float followRate = 5;
        public float nearClip = 0.3f, panningNearClip = 1f;
        public float aimedFOV = 40;
        [NonSerialized] public bool inited, viewModeCockpit, viewModeAimed;

        Camera cam;
        Transform tf;
        float origFOV = 60;

        public void init()
        {
            tf = transform;
            cam = Camera.main;
            if (cam) origFOV = cam.fieldOfView;
            inited = true;
        }

        public void startCam()
        {
            if (!inited) init();
            enabled = true;
            moveCamToCar();
        }

        /// <summary>Puts the camera straight behind the vehicle (after a respawn or a new round).</summary>
        public void moveCamToCar()
        {
            if (!inited) init();
            s = this;
            if (!cam) return;
            cam.transform.position = followPos();
            cam.transform.LookAt(tf.position + tf.up * 2);
        }

        public void restoreFOV()
        {
            if (cam) cam.fieldOfView = origFOV;
        }

        Vector3 followPos()
        {
            return tf.position + tf.rotation * offset;
        }

        void LateUpdate()
        {
            if (!inited || !cam || s != this || cam.transform.parent != null) return;   // a soldier's head carries the camera
            mgCar car = GetComponent<mgCar>();
            if (viewModeCockpit && car != null && car.cockpit != null)
            {
                cam.transform.position = car.cockpit.position;
                cam.transform.rotation = car.cockpit.rotation;
            }
            else
            {
                cam.transform.position = Vector3.Lerp(cam.transform.position, followPos(), Mathf.Clamp01(Time.deltaTime * followRate));
                cam.transform.LookAt(tf.position + tf.up * 2);
            }
            cam.fieldOfView = viewModeAimed ? aimedFOV : origFOV;
            cam.nearClipPlane = viewModeCockpit || viewModeAimed ? panningNearClip : nearClip;
        }

        void OnDestroy()
        {
            if (s == this) s = null;
        }
    }
}

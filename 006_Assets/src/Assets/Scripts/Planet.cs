/*
 * Each registered rigidbody has its own gravity switched off. Every physics step it is then
 * accelerated toward the planet's centre by a constant gravity, whatever its distance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalritor
{
    /// <summary>A planet's gravity: the bodies added to it fall towards its centre instead of down.</summary>
    public class Planet : MonoBehaviour
    {
        public float radius = 1000;
        public float gravity = 9.81f;
        [System.NonSerialized] public Transform tf;

        readonly List<Rigidbody> bodies = new List<Rigidbody>();

        void Awake()
        {
            tf = transform;
        }

        public void addRigidbody(Rigidbody rb)
        {
            // Duplicates are ignored so a body is never pulled twice per step.
            if (rb == null || bodies.Contains(rb)) return;
            rb.useGravity = false;
            bodies.Add(rb);
        }

        void FixedUpdate()
        {
            // Destroyed bodies compare equal to null and are pruned before forces apply.
            bodies.RemoveAll(rb => rb == null);
            foreach (Rigidbody rb in bodies)
                rb.AddForce((tf.position - rb.position).normalized * gravity, ForceMode.Acceleration);
        }
    }
}

// Stand-in for Unity's engine: the physics step run after FixedUpdate — wheels push their bodies, bodies
// integrate, then overlapping collider bounds raise the trigger and collision messages (no solver).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        private static Dictionary<(Collider, Collider), bool> s_Contacts = new Dictionary<(Collider, Collider), bool>();

        /// <summary>Names a project layer (Unity keeps them in the project's tag manager).</summary>
        public static void NameLayer(int layer, string name) => LayerMask.s_Names[layer] = name;

        static partial void SimulatePhysics(float fixedDeltaTime)
        {
            foreach (WheelCollider wheel in FindObjects(typeof(WheelCollider), false).Cast<WheelCollider>().ToList()) wheel.Step();
            foreach (Rigidbody body in FindObjects(typeof(Rigidbody), false).Cast<Rigidbody>().ToList()) body.Step(fixedDeltaTime);
            RaiseContacts();
        }

        private static void RaiseContacts()
        {
            List<Collider> colliders = Physics.Colliders(~0, QueryTriggerInteraction.UseGlobal).ToList();
            var bounds = colliders.Select(c => c.bounds).ToList();
            var bodies = colliders.Select(c => c.attachedRigidbody).ToList();
            var now = new Dictionary<(Collider, Collider), bool>();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    Rigidbody ra = bodies[i], rb = bodies[j];
                    // Pairs are not filtered by layer here, unlike Unity, which skips colliders
                    // whose layers its layer collision matrix keeps apart; only the pairs in
                    // Physics.s_Ignored are left out.
                    if (!bounds[i].Intersects(bounds[j]) || ra == rb || Physics.s_Ignored.Contains((a, b))) continue;
                    bool trigger = a.isTrigger || b.isTrigger;
                    bool dynamic = ra != null && !ra.isKinematic || rb != null && !rb.isKinematic;
                    if (trigger || dynamic) now[a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a)] = trigger;
                }
            Dictionary<(Collider, Collider), bool> before = s_Contacts;
            s_Contacts = now;
            foreach (var pair in now)
                Contact(pair.Key.Item1, pair.Key.Item2, pair.Value, before.ContainsKey(pair.Key) ? "Stay" : "Enter");
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key) && pair.Key.Item1.IsLive && pair.Key.Item2.IsLive)
                    Contact(pair.Key.Item1, pair.Key.Item2, pair.Value, "Exit");
        }

        private static void Contact(Collider a, Collider b, bool trigger, string phase)
        {
            Send(a, b, trigger, phase);
            Send(b, a, trigger, phase);
        }

        /// <summary>Sends the message to the scripts of the collider's object and of its body's object.</summary>
        private static void Send(Collider self, Collider other, bool trigger, string phase)
        {
            object arg = other;
            if (!trigger)
            {
                Rigidbody mine = self.attachedRigidbody, theirs = other.attachedRigidbody;
                arg = new Collision
                {
                    m_Other = other,
                    relativeVelocity = (mine != null ? mine.linearVelocity : Vector3.zero) - (theirs != null ? theirs.linearVelocity : Vector3.zero),
                };
            }
            string message = (trigger ? "OnTrigger" : "OnCollision") + phase;
            Messages.Send(self.gameObject, message, arg);
            Rigidbody body = self.attachedRigidbody;
            if (body != null && body.gameObject != self.gameObject) Messages.Send(body.gameObject, message, arg);
        }

        static partial void ResetPhysics()
        {
            s_Contacts.Clear();
            Physics.s_Ignored.Clear();
            Physics.gravity = Physics.DefaultGravity;
            LayerMask.ResetNames();
        }
    }
}

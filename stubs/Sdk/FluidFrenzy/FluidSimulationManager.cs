// Stands in for FluidFrenzy's FluidSimulationManager (FluidFrenzy 1.2.12, not on any registry): samples the
// active simulations. Each is a flat body of fluid (see FluidSimulation), so a sample is its surface and depth.
using System.Collections.Generic;
using UnityEngine;

namespace FluidFrenzy
{
    public static class FluidSimulationManager
    {
        internal static readonly List<FluidSimulation> s_Simulations = new List<FluidSimulation>();

        /// <summary>The fluid at a world position: heightData.x the surface height in world space, heightData.y the
        /// fluid depth. False where no active simulation covers the position.</summary>
        public static bool GetHeight(Vector3 worldPos, out Vector2 heightData)
        {
            foreach (FluidSimulation simulation in s_Simulations)
            {
                if (!simulation || !simulation.Covers(worldPos)) continue;
                heightData = new Vector2(simulation.transform.position.y + simulation.initialFluidHeight, simulation.initialFluidHeight);
                return true;
            }
            heightData = Vector2.zero;
            return false;
        }

        /// <summary>Buoyancy of a body whose centre lies <paramref name="depth"/> under the surface and that is
        /// <paramref name="height"/> tall: it floats with its centre at the surface, and the fluid damps its motion.
        /// Returns whether any of it is under the surface.</summary>
        internal static bool Float(Rigidbody body, float depth, float height)
        {
            float submerged = Mathf.Clamp01(depth / Mathf.Max(height, 0.01f) + 0.5f);
            if (submerged <= 0f) return false;
            if (body)
            {
                body.AddForce(-Physics.gravity * (2f * submerged), ForceMode.Acceleration);
                body.AddForce(-body.linearVelocity * submerged, ForceMode.Acceleration);
                body.AddTorque(-body.angularVelocity * submerged, ForceMode.Acceleration);
            }
            return true;
        }
    }
}

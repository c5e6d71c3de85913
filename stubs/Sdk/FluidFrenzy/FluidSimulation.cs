// Stands in for FluidFrenzy's fluid simulation component (FluidFrenzy 1.2.12, an Asset Store package no registry
// serves). Nothing is simulated: a simulation is a flat body of fluid over its area (dimension, centred on its
// transform) whose surface lies initialFluidHeight above the transform, what FluidSimulationManager answers from.
using UnityEngine;

namespace FluidFrenzy
{
    public class FluidSimulation : MonoBehaviour
    {
        /// <summary>World-space size of the simulated area: x along world X, y along world Z.</summary>
        public Vector2 dimension = new Vector2(100f, 100f);

        /// <summary>Fluid depth over the simulation's base (its transform's height) when the simulation starts.</summary>
        public float initialFluidHeight;

        private void OnEnable() => FluidSimulationManager.s_Simulations.Add(this);

        private void OnDisable() => FluidSimulationManager.s_Simulations.Remove(this);

        internal bool Covers(Vector3 worldPos)
        {
            Vector3 p = transform.position;
            return Mathf.Abs(worldPos.x - p.x) <= dimension.x * 0.5f && Mathf.Abs(worldPos.z - p.z) <= dimension.y * 0.5f;
        }
    }
}

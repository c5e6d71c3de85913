// Stands in for FluidFrenzy's FluidModifierVolume (FluidFrenzy 1.2.12, not on any registry): while enabled it
// adds fluid (source), pushes the velocity field (flow) and displaces the surface (force) around its transform.
// Nothing is simulated here: it holds the settings its owner writes, which is what the simulation would apply.
using System;
using UnityEngine;

namespace FluidFrenzy
{
    public class FluidModifierVolume : MonoBehaviour
    {
        [Serializable]
        public class SourceSettings
        {
            public Vector2 size;
            public float strength;
            public float falloff;
        }

        /// <summary>Flow and force settings; direction is in world XZ (x along X, y along Z).</summary>
        [Serializable]
        public class DirectionalSettings
        {
            public Vector2 direction;
            public Vector2 size;
            public float strength;
            public float falloff;
        }

        public SourceSettings sourceSettings = new SourceSettings();
        public DirectionalSettings flowSettings = new DirectionalSettings();
        public DirectionalSettings forceSettings = new DirectionalSettings();
    }
}

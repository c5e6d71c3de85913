// Stands in for FluidFrenzy's TerrainModifier (FluidFrenzy 1.2.12, not on any registry): while enabled it adds
// terrain material around its transform. Nothing is simulated here: it holds the settings its owner writes.
using System;
using UnityEngine;

namespace FluidFrenzy
{
    public class TerrainModifier : MonoBehaviour
    {
        [Serializable]
        public class Settings
        {
            public Vector2 size;
            public float strength;
            public float exponent;
        }

        public Settings settings = new Settings();
    }
}

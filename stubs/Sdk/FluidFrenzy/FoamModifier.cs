// Stands in for FluidFrenzy's FoamModifier (FluidFrenzy 1.2.12, not on any registry): while enabled it adds foam
// to the foam layer around its transform. Nothing is simulated here: it holds the settings its owner writes.
using System;
using UnityEngine;

namespace FluidFrenzy
{
    public class FoamModifier : MonoBehaviour
    {
        [Serializable]
        public class Settings
        {
            public Vector2 size;
            public float strength;
            public float exponent;
        }

        public Settings foamSettings = new Settings();
    }
}

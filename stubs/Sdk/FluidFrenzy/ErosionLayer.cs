// Stands in for FluidFrenzy's ErosionLayer (FluidFrenzy 1.2.12, not on any registry), the simulation's terrain
// layer. No heightmap is kept: each area a height texture was stamped onto keeps the highest stamp it got, as
// MaxTerrain's max(terrain, texture * height * blend) leaves it.
using System.Collections.Generic;
using UnityEngine;

namespace FluidFrenzy
{
    public class ErosionLayer : MonoBehaviour
    {
        public struct TerrainStamp
        {
            public Vector3 center;
            public Vector2 size;
            public Texture2D heightTexture;
            public int layer;
            /// <summary>The peak height the texture reaches (height * blend of the highest stamp).</summary>
            public float height;
        }

        private readonly List<TerrainStamp> m_Stamps = new List<TerrainStamp>();

        public IReadOnlyList<TerrainStamp> stamps => m_Stamps;

        /// <summary>Raises terrain layer <paramref name="layer"/> over the area to at least texture * height * blend.</summary>
        public void MaxTerrain(Vector3 center, Vector2 size, Texture2D heightTexture, float height, int layer, float blend)
        {
            float peak = height * blend;
            int i = m_Stamps.FindIndex(s => s.center == center && s.size == size && s.heightTexture == heightTexture && s.layer == layer);
            if (i < 0) m_Stamps.Add(new TerrainStamp { center = center, size = size, heightTexture = heightTexture, layer = layer, height = peak });
            else if (peak > m_Stamps[i].height) m_Stamps[i] = new TerrainStamp { center = center, size = size, heightTexture = heightTexture, layer = layer, height = peak };
        }
    }
}

// Stand-in for Unity's engine: Terrain, a component holding its TerrainData and draw settings (nothing is drawn).
using System.Linq;

namespace UnityEngine
{
    public partial class Terrain : Behaviour
    {
        /// <summary>The active terrains of the loaded scenes.</summary>
        public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>().Where(t => t.isActiveAndEnabled).ToArray();

        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public bool drawInstanced { get; set; }
        public bool drawTreesAndFoliage { get; set; } = true;
    }
}

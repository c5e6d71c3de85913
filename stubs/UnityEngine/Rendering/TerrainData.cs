// Stand-in for Unity's engine: TerrainData, the asset of a terrain (its texture layers).
namespace UnityEngine
{
    public partial class TerrainData : Object
    {
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
    }
}

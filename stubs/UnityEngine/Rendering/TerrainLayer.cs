// Stand-in for Unity's engine: TerrainLayer, one texture layer of a terrain (an asset).
namespace UnityEngine
{
    public partial class TerrainLayer : Object
    {
    }
}

// Stand-in for Unity's engine: the terrain members the spawn code and the graphics settings use —
// the active terrain, its size, its detail density, and its height under a point (the stand-in's
// terrains have no heightmap: they are flat at the terrain's own height).
namespace UnityEngine
{
    public partial class Terrain
    {
        /// <summary>The first active terrain of the loaded scenes, or null.</summary>
        public static Terrain activeTerrain => activeTerrains.Length > 0 ? activeTerrains[0] : null;

        public float detailObjectDensity { get; set; } = 1f;

        /// <summary>The terrain's height at the position, relative to the terrain's own height.</summary>
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }

    public partial class TerrainData
    {
        /// <summary>Width, height and length of the terrain in world units.</summary>
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
    }
}

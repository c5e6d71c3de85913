// Stand-in for Unity's engine: MeshRenderer, draws (would draw) the mesh of its MeshFilter.
namespace UnityEngine
{
    public partial class MeshRenderer : Renderer
    {
    }
}

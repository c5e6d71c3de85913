// Stand-in for Unity's engine: SkinnedMeshRenderer, a renderer of a skinned (bone-deformed) mesh; holds data only.
namespace UnityEngine
{
    public partial class SkinnedMeshRenderer : Renderer
    {
    }
}

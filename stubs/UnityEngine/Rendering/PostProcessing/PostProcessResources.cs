// Stand-in for Unity's Post Processing Stack v2 package: PostProcessResources, the asset of its shaders and textures.
namespace UnityEngine.Rendering.PostProcessing
{
    public partial class PostProcessResources : ScriptableObject
    {
    }
}

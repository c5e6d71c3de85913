// Stand-in for Unity's URP package: the pipeline's active asset (none unless the host sets one).
namespace UnityEngine.Rendering.Universal
{
    public sealed partial class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset { get; internal set; }
    }
}

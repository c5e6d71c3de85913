// Stand-in for Unity's URP package: the pipeline asset's settings and its renderer data list (data only).
namespace UnityEngine.Rendering.Universal
{
    public partial class UniversalRenderPipelineAsset : ScriptableObject
    {
        // Private in URP too; read by reflection.
        private ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[1];

        public bool supportsHDR { get; set; } = true;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsCameraOpaqueTexture { get; set; }
        public float renderScale { get; set; } = 1f;
    }
}

// Stand-in for Unity's engine: what a shader program reads (see ShaderProgram).
namespace UnityEngine.StandIn
{
    /// <summary>A fragment program's inputs: its texel, its material, the global shader properties and the depth
    /// buffer of the camera being rendered.</summary>
    public readonly struct ShaderInput
    {
        private readonly Camera m_Camera;

        internal ShaderInput(Vector2 uv, Material material, Camera camera)
        {
            this.uv = uv;
            this.material = material;
            m_Camera = camera;
        }

        /// <summary>The texel's centre, 0..1 across the target.</summary>
        public Vector2 uv { get; }
        public Material material { get; }

        public Vector4 GetGlobalVector(string name) => Shader.s_GlobalVectors.TryGetValue(Shader.PropertyToID(name), out Vector4 v) ? v : default;

        /// <summary>The camera depth texture at a screen pixel (0 outside a camera's render).</summary>
        public float SampleCameraDepth(Vector2 screenPixel) => m_Camera ? m_Camera.DeviceDepthAt(screenPixel) : 0f;
    }
}

// Stand-in for Unity's engine: RenderTexture, a texture the GPU renders into; here its texels in memory as float
// RGBA, written by CommandBuffer.Blit and read back by AsyncGPUReadback.
namespace UnityEngine
{
    public partial class RenderTexture : Texture
    {
        internal readonly int m_Width, m_Height;
        internal Vector4[] m_Texels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
        }

        /// <summary>Allocates the texels (Unity creates them on first use, too).</summary>
        public bool Create()
        {
            m_Texels ??= new Vector4[m_Width * m_Height];
            return true;
        }
    }
}

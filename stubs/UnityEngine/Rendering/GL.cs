// Stand-in for Unity's engine: GL, the low-level graphics API. Its GPU is like Unity's Direct3D/Vulkan/Metal ones:
// clip-space depth 0..1, reversed (1 at the near plane, 0 at the far plane), and Y flipped when rendering into a texture.
namespace UnityEngine
{
    public static partial class GL
    {
        /// <summary>The projection matrix as the GPU uses it, from Unity's OpenGL-style camera projection.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            Matrix4x4 m = proj;
            m.m20 = 0.5f * (proj.m30 - proj.m20);
            m.m21 = 0.5f * (proj.m31 - proj.m21);
            m.m22 = 0.5f * (proj.m32 - proj.m22);
            m.m23 = 0.5f * (proj.m33 - proj.m23);
            if (renderIntoTexture)
            {
                m.m10 = -m.m10; m.m11 = -m.m11; m.m12 = -m.m12; m.m13 = -m.m13;
            }
            return m;
        }
    }
}

// Stand-in for Unity's engine: the camera's depth buffer, which shader programs sample (see ShaderInput).
namespace UnityEngine
{
    public partial class Camera
    {
        /// <summary>The depth buffer's value at a screen pixel, with the GPU's convention (GL.GetGPUProjectionMatrix): the
        /// nearest collider the pixel's ray hits (colliders stand for the drawn geometry), 0 (the far plane) where it hits none.</summary>
        internal float DeviceDepthAt(Vector2 pixel)
        {
            if (!Physics.Raycast(ScreenPointToRay(pixel), out RaycastHit hit, farClipPlane, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return 0f;
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(hit.point);
            Vector4 clip = GL.GetGPUProjectionMatrix(projectionMatrix, false) * new Vector4(view.x, view.y, view.z, 1f);
            return clip.z / clip.w;
        }
    }
}

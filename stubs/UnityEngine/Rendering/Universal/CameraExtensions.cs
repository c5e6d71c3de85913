// Stand-in for Unity's engine (URP): a camera's URP data, added to a camera that lacks it, as URP does.
namespace UnityEngine.Rendering.Universal
{
    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}

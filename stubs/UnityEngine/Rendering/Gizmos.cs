// Stand-in for Unity's engine: Gizmos, the editor's scene-view drawing. There is no editor: nothing is drawn.
namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawFrustum(Vector3 center, float fov, float maxRange, float minRange, float aspect) { }
    }
}

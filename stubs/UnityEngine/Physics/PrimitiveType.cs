// Stand-in for Unity's engine: PrimitiveType and GameObject.CreatePrimitive (the primitive's collider; the
// mesh and renderer parts belong to the rendering stand-in).
namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Quad = 5 }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().m_MeshBounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0f)); break;
            }
            AddPrimitiveMesh(go, type);
            return go;
        }

        static partial void AddPrimitiveMesh(GameObject go, PrimitiveType type);
    }
}

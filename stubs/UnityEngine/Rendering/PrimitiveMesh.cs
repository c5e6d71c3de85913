// Stand-in for Unity's engine: the mesh and renderer parts of GameObject.CreatePrimitive (the built-in quad:
// 1x1 facing -z; the built-in sphere: radius 0.5), drawn with the default material.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        private static Mesh s_Quad, s_Sphere;
        private static Material s_DefaultMaterial;

        static partial void AddPrimitiveMesh(GameObject go, PrimitiveType type)
        {
            // Any PrimitiveType other than Quad gets the shared sphere mesh in this stub, unlike
            // Unity, which builds its own mesh for the cube, capsule, cylinder and plane.
            go.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Quad ? s_Quad ??= Quad() : s_Sphere ??= Sphere();
            // This default material is made with no shader, whereas Unity's Default-Material comes
            // with a shader.
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial ??= new Material((Shader)null) { name = "Default-Material" };
        }

        private static Mesh Quad() => new Mesh
        {
            name = "Quad",
            vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) },
            normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) },
            triangles = new[] { 0, 3, 1, 3, 0, 2 },
        };

        private static Mesh Sphere()
        {
            const int rings = 16, segments = 24;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            for (int r = 0; r <= rings; r++)
                for (int s = 0; s <= segments; s++)
                {
                    double theta = Math.PI * r / rings, phi = 2 * Math.PI * s / segments;
                    vertices.Add(new Vector3((float)(Math.Sin(theta) * Math.Cos(phi)), (float)Math.Cos(theta), (float)(Math.Sin(theta) * Math.Sin(phi))) * 0.5f);
                    uvs.Add(new Vector2((float)s / segments, 1f - (float)r / rings));
                }
            var triangles = new List<int>();
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int a = r * (segments + 1) + s, b = a + segments + 1;
                    triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            var normals = vertices.ConvertAll(v => v.normalized);
            return new Mesh { name = "Sphere", vertices = vertices.ToArray(), normals = normals.ToArray(), uv = uvs.ToArray(), triangles = triangles.ToArray() };
        }
    }
}

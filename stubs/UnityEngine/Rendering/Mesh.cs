// Stand-in for Unity's engine: Mesh. Holds vertices, normals, uvs and triangle submeshes. A readable mesh gives
// its arrays to the CPU; every mesh gives its GPU buffers (stream 0: position, normal, uv0 interleaved, as Unity
// lays them out; indices in indexFormat). An imported mesh without Read/Write is not readable (the host says so
// through UnityEngine.StandIn.MeshImport).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private List<int[]> m_SubMeshes = new List<int[]>();
        internal bool m_Readable = true;

        public bool isReadable => m_Readable;
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount => m_SubMeshes.Count;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget { get; set; } = GraphicsBuffer.Target.Index;

        public Vector3[] vertices
        {
            get => Read(m_Vertices, "vertices");
            set => m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector3[] normals
        {
            get => Read(m_Normals, "normals");
            set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
        }

        public Vector2[] uv
        {
            get => Read(m_Uv, "uv");
            set => m_Uv = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone();
        }

        /// <summary>All submeshes' triangles in order; setting them makes one submesh.</summary>
        public int[] triangles
        {
            get => Read(m_SubMeshes.SelectMany(s => s).ToArray(), "triangles");
            set
            {
                int[] indices = value ?? Array.Empty<int>();
                if (indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
                if (indices.Any(i => i < 0 || i >= m_Vertices.Length)) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
                m_SubMeshes = new List<int[]> { (int[])indices.Clone() };
            }
        }

        public uint GetIndexCount(int submesh) => (uint)SubMesh(submesh).Length;

        public bool HasVertexAttribute(VertexAttribute attr) => GetVertexAttributeOffset(attr) >= 0;

        public int GetVertexAttributeStream(VertexAttribute attr) => HasVertexAttribute(attr) ? 0 : -1;

        /// <summary>Byte offset of an attribute inside a vertex of stream 0, or -1 when the mesh lacks it.</summary>
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            // Normals or uvs whose length differs from the vertex count are stored by their
            // setters without the out-of-bounds error that Unity logs for such arrays, and here
            // they count as absent, so they get no offset, add nothing to the stride and are left
            // out of the vertex buffer.
            bool hasNormals = m_Normals.Length > 0 && m_Normals.Length == m_Vertices.Length;
            bool hasUv = m_Uv.Length > 0 && m_Uv.Length == m_Vertices.Length;
            switch (attr)
            {
                case VertexAttribute.Position: return m_Vertices.Length > 0 ? 0 : -1;
                case VertexAttribute.Normal: return hasNormals ? 12 : -1;
                case VertexAttribute.TexCoord0: return hasUv ? (hasNormals ? 24 : 12) : -1;
                default: return -1;
            }
        }

        /// <summary>Every attribute of a mesh here is stored as 32-bit floats.</summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;

        public int GetVertexBufferStride(int stream)
        {
            if (stream != 0 || m_Vertices.Length == 0) return 0;
            return 12 + (HasVertexAttribute(VertexAttribute.Normal) ? 12 : 0) + (HasVertexAttribute(VertexAttribute.TexCoord0) ? 8 : 0);
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || m_Vertices.Length == 0) throw new ArgumentOutOfRangeException(nameof(index), "Mesh '" + name + "' has no vertex stream " + index + ".");
            int stride = GetVertexBufferStride(0), normal = GetVertexAttributeOffset(VertexAttribute.Normal), uv = GetVertexAttributeOffset(VertexAttribute.TexCoord0);
            var bytes = new byte[stride * m_Vertices.Length];
            for (int v = 0; v < m_Vertices.Length; v++)
            {
                int at = v * stride;
                Put(bytes, at, m_Vertices[v].x, m_Vertices[v].y, m_Vertices[v].z);
                if (normal >= 0) Put(bytes, at + normal, m_Normals[v].x, m_Normals[v].y, m_Normals[v].z);
                if (uv >= 0) Put(bytes, at + uv, m_Uv[v].x, m_Uv[v].y);
            }
            return new GraphicsBuffer(bytes);
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int[] indices = m_SubMeshes.SelectMany(s => s).ToArray();
            int size = indexFormat == IndexFormat.UInt32 ? 4 : 2;
            var bytes = new byte[indices.Length * size];
            for (int i = 0; i < indices.Length; i++)
                if (size == 4) BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 4, 4), indices[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 2, 2), (ushort)indices[i]);
            return new GraphicsBuffer(bytes);
        }

        private static void Put(byte[] bytes, int at, params float[] values)
        {
            for (int i = 0; i < values.Length; i++) BitConverter.TryWriteBytes(new Span<byte>(bytes, at + i * 4, 4), values[i]);
        }

        private int[] SubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return m_SubMeshes[submesh];
        }

        private T[] Read<T>(T[] data, string what)
        {
            if (m_Readable) return (T[])data.Clone();
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return Array.Empty<T>();
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>The host's side of mesh import settings.</summary>
    public static class MeshImport
    {
        /// <summary>Read/Write off: the mesh lives on the GPU only, as an imported model without Read/Write enabled.</summary>
        public static void SetReadable(Mesh mesh, bool readable) => mesh.m_Readable = readable;
    }
}

using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace Brarivia.RendererBridge
{
    [Serializable]
    public sealed class BridgeMeshPayload
    {
        public const int MaxGpuVertices = 250000;

        [JsonProperty(PropertyName = "version")]
        public int Version = 1;
        [JsonProperty(PropertyName = "positions")]
        public List<double> Positions = new List<double>();
        [JsonProperty(PropertyName = "indices")]
        public List<int> Indices = new List<int>();
        [JsonProperty(PropertyName = "normals")]
        public List<double> Normals;
        [JsonProperty(PropertyName = "uvs")]
        public List<double> Uvs;
        [JsonProperty(PropertyName = "submeshes")]
        public List<BridgeSubmeshPayload> Submeshes = new List<BridgeSubmeshPayload>();

        public static byte[] Encode(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException("mesh");
            if (mesh.isReadable) return EncodeReadable(mesh);
            byte[] bytes;
            if (TryEncodeGpu(mesh, out bytes)) return bytes;
            throw new InvalidOperationException("Mesh '" + mesh.name + "' is not readable.");
        }

        private static byte[] EncodeReadable(Mesh mesh)
        {
            var payload = new BridgeMeshPayload();
            foreach (var vertex in mesh.vertices)
            {
                payload.Positions.Add(vertex.x);
                payload.Positions.Add(vertex.y);
                payload.Positions.Add(vertex.z);
            }
            payload.Indices.AddRange(mesh.triangles);
            if (mesh.normals != null && mesh.normals.Length == mesh.vertexCount)
            {
                payload.Normals = new List<double>(mesh.vertexCount * 3);
                foreach (var normal in mesh.normals) { payload.Normals.Add(normal.x); payload.Normals.Add(normal.y); payload.Normals.Add(normal.z); }
            }
            if (mesh.uv != null && mesh.uv.Length == mesh.vertexCount)
            {
                payload.Uvs = new List<double>(mesh.vertexCount * 2);
                foreach (var uv in mesh.uv) { payload.Uvs.Add(uv.x); payload.Uvs.Add(uv.y); }
            }
            FillSubmeshes(payload, mesh);
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload, Formatting.None));
        }

        private static bool TryEncodeGpu(Mesh mesh, out byte[] bytes)
        {
            bytes = null;
            if (mesh.vertexCount < 3 || mesh.vertexCount > MaxGpuVertices) return false;
            if (!mesh.HasVertexAttribute(VertexAttribute.Position)) return false;
            GraphicsBuffer vertexBuffer = null;
            GraphicsBuffer indexBuffer = null;
            try
            {
                mesh.vertexBufferTarget |= GraphicsBuffer.Target.Vertex | GraphicsBuffer.Target.Raw;
                mesh.indexBufferTarget |= GraphicsBuffer.Target.Index | GraphicsBuffer.Target.Raw;
                var stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
                vertexBuffer = mesh.GetVertexBuffer(stream);
                indexBuffer = mesh.GetIndexBuffer();
                if (vertexBuffer == null || indexBuffer == null) return false;
                var stride = mesh.GetVertexBufferStride(stream);
                var offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
                if (stride < 12 || offset < 0) return false;
                if (mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32) return false;
                var vertices = new byte[stride * mesh.vertexCount];
                vertexBuffer.GetData(vertices);
                var indexBytesPerValue = mesh.indexFormat == IndexFormat.UInt32 ? 4 : 2;
                var indexCount = 0;
                for (var submesh = 0; submesh < mesh.subMeshCount; submesh++) indexCount += (int)mesh.GetIndexCount(submesh);
                if (indexCount < 3) return false;
                var indices = new byte[Math.Max(indexCount * indexBytesPerValue, 4)];
                indexBuffer.GetData(indices);
                var payload = new BridgeMeshPayload();
                payload.Positions = new List<double>(mesh.vertexCount * 3);
                for (var vertex = 0; vertex < mesh.vertexCount; vertex++)
                {
                    var cursor = vertex * stride + offset;
                    payload.Positions.Add(BitConverter.ToSingle(vertices, cursor));
                    payload.Positions.Add(BitConverter.ToSingle(vertices, cursor + 4));
                    payload.Positions.Add(BitConverter.ToSingle(vertices, cursor + 8));
                }
                payload.Indices = new List<int>(indexCount);
                for (var index = 0; index < indexCount; index++)
                    payload.Indices.Add(indexBytesPerValue == 4
                        ? BitConverter.ToInt32(indices, index * 4)
                        : BitConverter.ToUInt16(indices, index * 2));
                var normals = new List<double>();
                TryCopyAttribute(mesh, VertexAttribute.Normal, 3, normals);
                payload.Normals = normals.Count == 0 ? null : normals;
                var uvs = new List<double>();
                TryCopyAttribute(mesh, VertexAttribute.TexCoord0, 2, uvs);
                payload.Uvs = uvs.Count == 0 ? null : uvs;
                FillSubmeshes(payload, mesh);
                bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload, Formatting.None));
                return bytes.Length > 0;
            }
            catch { return false; }
            finally { vertexBuffer?.Dispose(); indexBuffer?.Dispose(); }
        }

        private static void TryCopyAttribute(Mesh mesh, VertexAttribute attribute, int floats, List<double> dest)
        {
            if (!mesh.HasVertexAttribute(attribute)) return;
            GraphicsBuffer buffer = null;
            try
            {
                var stream = mesh.GetVertexAttributeStream(attribute);
                var stride = mesh.GetVertexBufferStride(stream);
                var offset = mesh.GetVertexAttributeOffset(attribute);
                if (stride < floats * 4 || offset < 0) return;
                if (mesh.GetVertexAttributeFormat(attribute) != VertexAttributeFormat.Float32) return;
                buffer = mesh.GetVertexBuffer(stream);
                if (buffer == null) return;
                var bytes = new byte[stride * mesh.vertexCount];
                buffer.GetData(bytes);
                for (var vertex = 0; vertex < mesh.vertexCount; vertex++)
                {
                    var cursor = vertex * stride + offset;
                    for (var value = 0; value < floats; value++)
                        dest.Add(BitConverter.ToSingle(bytes, cursor + value * 4));
                }
            }
            catch { dest.Clear(); }
            finally { buffer?.Dispose(); }
        }

        private static void FillSubmeshes(BridgeMeshPayload payload, Mesh mesh)
        {
            var start = 0;
            for (var submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                var count = (int)mesh.GetIndexCount(submesh);
                payload.Submeshes.Add(new BridgeSubmeshPayload { IndexStart = start, IndexCount = count, MaterialSlot = submesh });
                start += count;
            }
            if (payload.Submeshes.Count == 0)
                payload.Submeshes.Add(new BridgeSubmeshPayload { IndexStart = 0, IndexCount = payload.Indices.Count, MaterialSlot = 0 });
        }
    }

    [Serializable]
    public sealed class BridgeSubmeshPayload
    {
        [JsonProperty(PropertyName = "indexStart")]
        public int IndexStart;
        [JsonProperty(PropertyName = "indexCount")]
        public int IndexCount;
        [JsonProperty(PropertyName = "materialSlot")]
        public int MaterialSlot;
    }
}

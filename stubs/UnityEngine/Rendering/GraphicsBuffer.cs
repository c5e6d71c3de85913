// Stand-in for Unity's engine: GraphicsBuffer, a GPU buffer. Here it holds the bytes in memory; a mesh hands out
// its vertex and index buffers as copies of its data laid out as the GPU would hold them.
using System;

namespace UnityEngine
{
    public partial class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, Raw = 32 }

        private byte[] m_Data;

        internal GraphicsBuffer(byte[] data) { m_Data = data; }

        /// <summary>Copies the buffer's bytes into <paramref name="data"/> (as many as both hold).</summary>
        public void GetData(Array data)
        {
            if (m_Data == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            Buffer.BlockCopy(m_Data, 0, data, 0, Math.Min(m_Data.Length, Buffer.ByteLength(data)));
        }

        public void Dispose() => m_Data = null;
    }
}

// Stand-in for Unity's engine: ComputeBuffer, a GPU buffer; here its bytes in memory (read back by AsyncGPUReadback).
using System;

namespace UnityEngine
{
    public partial class ComputeBuffer : IDisposable
    {
        internal byte[] m_Data;

        public ComputeBuffer(int count, int stride)
        {
            // A zero count or stride gives an empty buffer here, unlike Unity, which throws an
            // ArgumentException for either.
            m_Data = new byte[count * stride];
        }

        public void Dispose() => m_Data = null;
    }
}

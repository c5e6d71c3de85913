// Stand-in for Unity's engine: AsyncGPUReadbackRequest, GPU data read back to the CPU. A request completes, and its
// callback runs, once the frame's cameras have rendered (the engine calls CompleteAll).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        private static readonly List<(AsyncGPUReadbackRequest Request, Action<AsyncGPUReadbackRequest> Callback)> s_Pending =
            new List<(AsyncGPUReadbackRequest, Action<AsyncGPUReadbackRequest>)>();

        private byte[] m_Data;

        public bool hasError => m_Data == null;

        /// <summary>The data read back, as elements of <typeparamref name="T"/>.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new NativeArray<T>(MemoryMarshal.Cast<byte, T>(m_Data ?? throw new InvalidOperationException("The readback failed.")).ToArray());

        internal static void Enqueue(byte[] data, Action<AsyncGPUReadbackRequest> callback)
            => s_Pending.Add((new AsyncGPUReadbackRequest { m_Data = data }, callback));

        internal static void CompleteAll()
        {
            var done = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (var (request, callback) in done)
            {
                try { callback?.Invoke(request); }
                catch (Exception ex) { Engine.ReportException(ex); }
            }
        }

        internal static void Clear() => s_Pending.Clear();
    }
}

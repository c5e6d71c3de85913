// Stand-in for Unity's engine: Unity.Collections.NativeArray, an array in unmanaged memory; here a managed array.
using System;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_Buffer;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            m_Buffer = new T[length];
        }

        internal NativeArray(T[] buffer) { m_Buffer = buffer; }

        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get => Buffer[index];
            set => Buffer[index] = value;
        }

        /// <summary>Copies every element into <paramref name="array"/>, which must have the same length.</summary>
        public void CopyTo(NativeArray<T> array)
        {
            if (Buffer.Length != array.Buffer.Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(m_Buffer, array.m_Buffer, m_Buffer.Length);
        }

        public void Dispose()
        {
            if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            m_Buffer = null;
        }

        private T[] Buffer => m_Buffer ?? throw new ObjectDisposedException("The NativeArray has been deallocated.");
    }
}

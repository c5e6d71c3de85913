// Stand-in for Unity's engine: Unity.Collections.NativeArrayOptions (a managed array always starts cleared).
namespace Unity.Collections
{
    /// <summary>
    /// Unity also defines UninitializedMemory, which this stub lacks.
    /// </summary>
    public enum NativeArrayOptions { ClearMemory = 1 }
}

// Stand-in for Unity's engine: Unity.Collections.Allocator, the lifetime of a native allocation.
namespace Unity.Collections
{
    /// <summary>
    /// Only Persistent is defined, while Unity's enum also has Temp and TempJob.
    /// </summary>
    public enum Allocator { Persistent = 4 }
}

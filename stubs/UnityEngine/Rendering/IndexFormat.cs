// Stand-in for Unity's engine: the size of a mesh's index values.
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

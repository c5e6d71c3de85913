// Stand-in for Unity's engine: the Update phase of the player loop (see UnityEngine.LowLevel.PlayerLoop).
namespace UnityEngine.PlayerLoop
{
    public struct Update { }
}

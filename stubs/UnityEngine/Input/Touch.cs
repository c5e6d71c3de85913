// Stand-in for Unity's engine: Touch (one finger on the screen; the host or a test sets them through InputState).
namespace UnityEngine
{
    /// <summary>
    /// Only position here; Unity's Touch also has fingerId, phase and deltaPosition.
    /// </summary>
    public struct Touch
    {
        public Vector2 position { get; set; }
    }
}

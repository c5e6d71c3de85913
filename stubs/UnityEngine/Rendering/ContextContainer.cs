// Stand-in for Unity's engine: ContextContainer, the per-frame data URP hands its render passes (none is read here).
namespace UnityEngine.Rendering
{
    public class ContextContainer
    {
    }
}

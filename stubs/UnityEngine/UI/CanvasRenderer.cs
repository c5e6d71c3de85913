// Stand-in for Unity's engine: CanvasRenderer, the component that draws a UI graphic (here it only marks one).
namespace UnityEngine
{
    public sealed partial class CanvasRenderer : Component { }
}

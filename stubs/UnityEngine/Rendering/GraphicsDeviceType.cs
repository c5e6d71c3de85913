// Stand-in for Unity's engine: the graphics API kinds SystemInfo.graphicsDeviceType reports (the stand-in has none: Null).
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, WebGPU = 25 }
}

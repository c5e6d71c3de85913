// Stand-in for Unity's engine: RenderTextureFormat (the stand-in keeps every render texture as float RGBA).
namespace UnityEngine
{
    public enum RenderTextureFormat { ARGBFloat = 11 }
}

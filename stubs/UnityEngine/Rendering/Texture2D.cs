// Stand-in for Unity's engine: Texture2D, a 2D image asset the host registers (no pixels are kept).
namespace UnityEngine
{
    public partial class Texture2D : Texture
    {
    }
}

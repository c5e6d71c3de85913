// Stand-in for Unity's engine: Texture, an image asset the host registers (no pixels are kept).
namespace UnityEngine
{
    public partial class Texture : Object
    {
    }
}

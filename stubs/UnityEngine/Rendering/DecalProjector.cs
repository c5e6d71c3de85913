// Stand-in for Unity's URP package: DecalProjector, projects its material onto what it covers (data only).
namespace UnityEngine.Rendering.Universal
{
    public partial class DecalProjector : MonoBehaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);
    }
}

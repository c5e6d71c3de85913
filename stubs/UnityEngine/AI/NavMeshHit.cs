// Stand-in for Unity's engine: the result of NavMesh.SamplePosition.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }
}

// Stand-in for Unity's engine: a calculated NavMesh path (its corners and how far it reaches).
namespace UnityEngine.AI
{
    public sealed class NavMeshPath
    {
        private Vector3[] m_Corners = new Vector3[0];

        /// <summary>A copy of the path's corners, start first.</summary>
        public Vector3[] corners => (Vector3[])m_Corners.Clone();

        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(NavMeshPathStatus newStatus, params Vector3[] newCorners)
        {
            status = newStatus;
            m_Corners = newCorners;
        }
    }
}

// Stand-in for Unity's engine: NavMeshAgent, which walks its transform along a straight NavMesh path to its destination.
namespace UnityEngine.AI
{
    public partial class NavMeshAgent : Behaviour
    {
        private readonly NavMeshPath m_Path = new NavMeshPath();
        private int m_Corner;

        public float speed { get; set; } = 3.5f;
        public Vector3 destination { get; private set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            m_Corner = 1;
            return NavMesh.CalculatePath(transform.position, target, NavMesh.AllAreas, m_Path);
        }

        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, 1f, NavMesh.AllAreas)) return false;
            transform.position = hit.position;
            m_Path.Set(NavMeshPathStatus.PathInvalid);
            return true;
        }

        internal void Step()
        {
            Vector3[] corners = m_Path.corners;
            if (m_Corner >= corners.Length) return;
            Vector3 to = corners[m_Corner] - transform.position;
            float step = speed * Time.deltaTime;
            if (to.magnitude <= step)
            {
                transform.position = corners[m_Corner++];
                return;
            }
            transform.position += to.normalized * step;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            // The agent turns at once to face its horizontal heading, unlike Unity, whose agent
            // turns gradually at its angularSpeed.
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }
    }
}

// Stand-in for Unity's engine: the baked NavMesh of the loaded scene. The host bakes it while it builds a scene:
// each area is a box an agent may stand in (a flat ground is a box of zero height); paths between areas are straight.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        private static readonly List<(SceneData Scene, Bounds Area)> s_NavMeshAreas = new List<(SceneData, Bounds)>();

        /// <summary>Bakes walkable areas into the scene being built (or the active scene); they go when it unloads.</summary>
        public static void BakeNavMesh(params Bounds[] areas)
        {
            SceneData scene = s_BuildingScene ?? s_ActiveScene;
            s_NavMeshAreas.RemoveAll(a => a.Scene != scene);
            foreach (Bounds area in areas) s_NavMeshAreas.Add((scene, area));
        }

        /// <summary>After the scripts' Update, each enabled agent walks its path (an agent is a Behaviour, not a script).</summary>
        static partial void UpdateNavMeshAgents()
        {
            foreach (AI.NavMeshAgent agent in FindObjects(typeof(AI.NavMeshAgent), false).Cast<AI.NavMeshAgent>().ToList())
                if (agent.isActiveAndEnabled) agent.Step();
        }

        internal static IEnumerable<Bounds> NavMeshAreas => s_NavMeshAreas.Where(a => a.Scene == s_ActiveScene).Select(a => a.Area);
    }
}

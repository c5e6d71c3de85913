// Stand-in for Unity's engine: the player window gaining or losing the focus, as the host (or a test) reports it.
namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>The game window gains or loses the focus: every awake script on an active object gets OnApplicationFocus(focused), as in Unity.</summary>
        public static void SetApplicationFocus(bool focused)
        {
            foreach (MonoBehaviour mb in s_Behaviours.ToArray())
            {
                if (!mb.m_Awoken || mb.m_Destroyed || !mb.gameObject.activeInHierarchy) continue;
                System.Reflection.MethodInfo m = Messages.FindMethod(mb.GetType(), "OnApplicationFocus", 1);
                if (m != null) Messages.Run(mb, m, new object[] { focused });
            }
        }
    }
}

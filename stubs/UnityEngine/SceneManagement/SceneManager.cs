// Stand-in for Unity's engine: scenes, built by the builders the host registered for each name.
using System.Linq;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }

        public string name => m_Data?.Name;
        public int buildIndex => m_Data?.BuildIndex ?? -1;
        public string path => m_Data == null || m_Data.BuildIndex < 0 ? "" : SceneUtility.PathOf(m_Data.Name);
        public bool IsValid() => m_Data != null;
        public GameObject[] GetRootGameObjects()
        {
            SceneData data = m_Data;
            return Engine.RootObjects().Where(g => g.m_Scene == data).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => m_Data?.GetHashCode() ?? 0;
    }

    public static partial class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCountInBuildSettings => Engine.SceneCount;
        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);

        /// <summary>
        /// Only a scene's registered name is matched here, not its path, which Unity's LoadScene
        /// also accepts.
        /// </summary>
        public static void LoadScene(string sceneName) => Engine.RequestSceneLoad(Engine.SceneIndex(sceneName), sceneName);
        public static void LoadScene(int sceneBuildIndex) => Engine.RequestSceneLoad(sceneBuildIndex, "#" + sceneBuildIndex);

        internal static void RaiseActiveSceneChanged(Scene from, Scene to) => activeSceneChanged?.Invoke(from, to);
        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        internal static void ClearHandlers()
        {
            sceneLoaded = null;
            activeSceneChanged = null;
        }
    }
}

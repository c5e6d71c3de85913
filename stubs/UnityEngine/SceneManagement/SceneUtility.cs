// Stand-in for Unity's engine: SceneUtility, the build settings' scene paths. The host's scenes have no files:
// a scene's path is made from its name ("Assets/<name>.unity").
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public static class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex)
            => buildIndex >= 0 && buildIndex < Engine.SceneNames.Count ? PathOf(Engine.SceneNames[buildIndex]) : "";

        public static int GetBuildIndexByScenePath(string scenePath)
        {
            for (int i = 0; i < Engine.SceneNames.Count; i++)
                if (PathOf(Engine.SceneNames[i]) == scenePath) return i;
            return -1;
        }

        internal static string PathOf(string sceneName) => "Assets/" + sceneName + ".unity";
    }
}

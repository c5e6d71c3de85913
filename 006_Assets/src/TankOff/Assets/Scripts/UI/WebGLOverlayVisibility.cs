using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor.UI
{
    /// <summary>
    /// WebGL overlay visibility — tells the jslib layer whether the
    /// React overlay should be visible or hidden for the active scene,
    /// using <see cref="ReactUiSystem.IsOverlaySuppressed"/>.
    ///
    /// The actual show/hide is implemented in BrariviaUI.jslib
    /// (BrariviaUI_SetOverlayVisible); other platforms use a no-op.
    /// </summary>
    public static class WebGLOverlayVisibility
    {
#if UNITY_WEBGL && !UNITY_EDITOR
        // Entry point declared in BrariviaUI.jslib
        [DllImport("__Internal", EntryPoint = "BrariviaUI_SetOverlayVisible")]
        private static extern void BrariviaUI_SetOverlayVisible(int visible);
#else
        private static void BrariviaUI_SetOverlayVisible(int visible)
        {
        }
#endif

        // -------------------------------------------------------------------------
        // Auto-apply after the first scene load and on every active scene change
        // -------------------------------------------------------------------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AfterSceneLoad()
        {
            Apply(SceneManager.GetActiveScene().name);
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private static void OnActiveSceneChanged(Scene from, Scene to)
        {
            Apply(to.name);
        }

        /// <summary>Shared visibility rule for any scene name.</summary>
        public static void Apply(string sceneName)
        {
            int visible = ReactUiSystem.IsOverlaySuppressed(sceneName) ? 0 : 1;
            BrariviaUI_SetOverlayVisible(visible);
        }

        /// <summary>Hide the overlay entirely (e.g. during battle).</summary>
        public static void Hide()
        {
            BrariviaUI_SetOverlayVisible(0);
        }
    }
}

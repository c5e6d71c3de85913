/*
 * Hooks a keyboard-capture step before the first scene loads, after it loads and on every
 * active-scene change. ApplyNow is empty, so none of these calls changes anything.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor.UI
{
    /// <summary>
    /// WebGL keyboard policy: the React overlay does not capture keyboard
    /// input; Unity handles keys normally.
    /// </summary>
    public static class WebGLKeyboardCapturePolicy
    {
        public const bool CaptureAllKeyboardInput = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ApplyBeforeSceneLoad()
        {
            ApplyNow();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void ApplyAfterSceneLoad()
        {
            ApplyNow();
            // Removing before adding keeps at most one subscription of this handler if the method
            // runs again.
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
        }

        private static void OnActiveSceneChanged(Scene from, Scene to)
        {
            ApplyNow();
        }

        public static void ApplyNow()
        {
            // Intentionally no-op.
        }
    }
}

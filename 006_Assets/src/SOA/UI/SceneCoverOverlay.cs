using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Zalritor.UI
{
    /// <summary>
    /// A full-screen black cover over everything (legacy canvases and the overlay page alike) that fades in
    /// before a scene switch — the lobby's join / create / quick-join, the garage's GO — so the switch is never
    /// seen half-built. It survives the switch and fades out once the next scene has loaded, or after a short
    /// hold when the covered action did not switch scenes (a refused join).
    /// </summary>
    public static class SceneCoverOverlay
    {
        private const float FadeSeconds = 0.25f;
        private const float HoldSeconds = 1.5f;

        private static Cover _cover;

        public static void Begin()
        {
            if (_cover == null)
            {
                var go = new GameObject("SceneCoverOverlay");
                UnityEngine.Object.DontDestroyOnLoad(go);
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = short.MaxValue;
                go.AddComponent<Image>().color = new Color(0f, 0f, 0f, 1f);
                _cover = go.AddComponent<Cover>();
            }
            _cover.FadeIn();
        }

        /// <summary>Yields until the cover is fully opaque.</summary>
        public static IEnumerator WaitUntilCovered()
        {
            while (_cover != null && !_cover.Covered)
                yield return null;
        }

        /// <summary>Covers the screen, then runs <paramref name="action"/>.</summary>
        public static IEnumerator RunThen(Action action)
        {
            Begin();
            yield return WaitUntilCovered();
            Cover cover = _cover;
            action?.Invoke();
            if (cover != null) cover.RevealAfter(HoldSeconds);
        }

        private class Cover : MonoBehaviour
        {
            private CanvasGroup _group;
            private float _target;
            private float _revealAt = -1f;

            public bool Covered => _group.alpha >= 1f;

            private void Awake()
            {
                _group = gameObject.AddComponent<CanvasGroup>();
                _group.alpha = 0f;
                SceneManager.sceneLoaded += OnSceneLoaded;
            }

            private void OnDestroy()
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }

            public void FadeIn()
            {
                _target = 1f;
                _revealAt = -1f;
                _group.blocksRaycasts = true;
            }

            public void RevealAfter(float seconds)
            {
                if (_target > 0f) _revealAt = Time.unscaledTime + seconds;
            }

            private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                _target = 0f;
                _revealAt = -1f;
            }

            private void Update()
            {
                if (_revealAt >= 0f && Time.unscaledTime >= _revealAt)
                {
                    _target = 0f;
                    _revealAt = -1f;
                }
                float step = Time.unscaledDeltaTime / FadeSeconds;
                _group.alpha = _target > _group.alpha
                    ? Mathf.Min(_target, _group.alpha + step)
                    : Mathf.Max(_target, _group.alpha - step);
                if (_target <= 0f && _group.alpha <= 0f)
                {
                    _group.blocksRaycasts = false;
                    Destroy(gameObject);
                }
            }
        }
    }
}

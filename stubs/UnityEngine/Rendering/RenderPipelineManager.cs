// Stand-in for Unity's engine: RenderPipelineManager under the Universal Render Pipeline. At the end of each frame
// (after LateUpdate) every enabled camera renders: beginCameraRendering is raised for it, then its URP renderer runs
// the passes enqueued for it; then the frame's GPU readbacks complete. Nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Rendering.Universal;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public static partial class RenderPipelineManager
    {
        /// <summary>The camera being rendered (whose depth a shader program samples).</summary>
        internal static Camera s_Camera;

        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void RenderCameras()
        {
            // Cameras render here in the order they are found, not sorted by depth as URP does.
            foreach (Camera camera in Engine.FindObjects(typeof(Camera), false).Cast<Camera>().Where(c => c.isActiveAndEnabled).ToList())
            {
                if (!camera) continue;
                s_Camera = camera;
                try
                {
                    try { beginCameraRendering?.Invoke(new ScriptableRenderContext(), camera); }
                    catch (Exception ex) { Engine.ReportException(ex); }
                    if (camera && camera.TryGetComponent(out UniversalAdditionalCameraData data)) data.scriptableRenderer.Render();
                }
                finally { s_Camera = null; }
            }
            AsyncGPUReadbackRequest.CompleteAll();
        }

        internal static void Reset()
        {
            beginCameraRendering = null;
            AsyncGPUReadbackRequest.Clear();
        }
    }
}

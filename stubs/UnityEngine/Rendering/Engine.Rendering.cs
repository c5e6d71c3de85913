// Stand-in for Unity's engine: the player loop's rendering steps — the Update phase's custom callbacks before the
// scripts' Update, the cameras' render after LateUpdate — and their reset between tests.
using UnityEngine.Rendering;

namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        static partial void PlayerLoopUpdate() => LowLevel.PlayerLoop.Run(typeof(UnityEngine.PlayerLoop.Update));
        static partial void RenderFrame() => RenderPipelineManager.RenderCameras();
        static partial void ResetRendering()
        {
            RenderPipelineManager.Reset();
            LowLevel.PlayerLoop.Reset();
            Shader.s_GlobalVectors.Clear();
        }
    }
}

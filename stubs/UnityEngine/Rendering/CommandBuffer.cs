// Stand-in for Unity's engine: CommandBuffer, a list of rendering commands run when a render context or the render
// graph executes it. Blit runs the material's shader program (see UnityEngine.StandIn.ShaderProgram) for each texel
// of the target; readbacks complete after the frame's cameras have rendered. The compute commands have nothing to
// run on (the stand-in has no GPU and its compute shaders no kernels).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.StandIn;

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer
    {
        private readonly List<Action> m_Commands = new List<Action>();

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) { }
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }

        public void SetGlobalVector(int nameID, Vector4 value) => m_Commands.Add(() => Shader.s_GlobalVectors[nameID] = value);

        /// <summary>Renders <paramref name="mat"/>'s shader into every texel of <paramref name="dest"/>.</summary>
        public void Blit(Texture source, RenderTexture dest, Material mat) => m_Commands.Add(() =>
        {
            ShaderProgram program = mat?.shader?.m_Program;
            if (program == null) return;
            dest.Create();
            for (int y = 0; y < dest.m_Height; y++)
                for (int x = 0; x < dest.m_Width; x++)
                    dest.m_Texels[y * dest.m_Width + x] = program(new ShaderInput(
                        new Vector2((x + 0.5f) / dest.m_Width, (y + 0.5f) / dest.m_Height), mat, RenderPipelineManager.s_Camera));
        });

        public void RequestAsyncReadback(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
            => m_Commands.Add(() => AsyncGPUReadbackRequest.Enqueue(src.m_Data.AsSpan(offset, size).ToArray(), callback));

        public void RequestAsyncReadback(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback)
            => m_Commands.Add(() =>
            {
                var rt = (RenderTexture)src;
                rt.Create();
                AsyncGPUReadbackRequest.Enqueue(MemoryMarshal.AsBytes(rt.m_Texels.AsSpan()).ToArray(), callback);
            });

        internal void Execute()
        {
            foreach (Action command in m_Commands) command();
        }

        internal void Clear() => m_Commands.Clear();
    }
}

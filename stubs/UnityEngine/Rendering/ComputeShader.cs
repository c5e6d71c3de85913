// Stand-in for Unity's engine: ComputeShader, a GPU program asset. The stand-in has no GPU
// (SystemInfo.supportsComputeShaders is false), so its compute shaders carry no kernels.
using System;

namespace UnityEngine
{
    public partial class ComputeShader : Object
    {
        /// <summary>Unity throws for a kernel the shader does not have; these have none.</summary>
        public int FindKernel(string name) => throw new ArgumentException("Kernel '" + name + "' not found.");
    }
}

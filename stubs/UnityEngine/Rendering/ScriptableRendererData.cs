// Stand-in for Unity's URP package: a renderer's data asset and its renderer features.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public abstract partial class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures { get; } = new List<ScriptableRendererFeature>();
    }
}

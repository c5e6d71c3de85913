// Stand-in for Unity's engine: LayerMask and the layer names (Unity's built-in ones; the host names the
// project's own layers through Engine.NameLayer).
using System.Collections.Generic;

namespace UnityEngine
{
    public struct LayerMask
    {
        internal static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();

        static LayerMask() => ResetNames();

        internal static void ResetNames()
        {
            s_Names.Clear();
            s_Names[0] = "Default";
            s_Names[1] = "TransparentFX";
            s_Names[2] = "Ignore Raycast";
            s_Names[4] = "Water";
            s_Names[5] = "UI";
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        /// <summary>The layer index of a name, or -1.</summary>
        public static int NameToLayer(string layerName)
        {
            foreach (var pair in s_Names) if (pair.Value == layerName) return pair.Key;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}

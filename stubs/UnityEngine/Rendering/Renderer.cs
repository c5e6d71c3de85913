// Stand-in for Unity's engine: Renderer, a data holder for what would be drawn: its materials and switches.
// As in Unity, `material`/`materials` hand out this renderer's own copies of the shared materials on first use.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private bool[] m_Instanced = Array.Empty<bool>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set => SetSlot0(value, false);
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => SetAll(value, false);
        }

        public Material material
        {
            get
            {
                if (m_Materials.Length == 0 || m_Materials[0] == null) return null;
                Instance(0);
                return m_Materials[0];
            }
            set => SetSlot0(value, true);
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Instance(i);
                return (Material[])m_Materials.Clone();
            }
            set => SetAll(value, true);
        }

        private void Instance(int slot)
        {
            if (m_Instanced[slot] || m_Materials[slot] == null) return;
            m_Materials[slot] = new Material(m_Materials[slot]) { name = m_Materials[slot].name + " (Instance)" };
            m_Instanced[slot] = true;
        }

        private void SetSlot0(Material value, bool instanced)
        {
            if (m_Materials.Length == 0) SetAll(new[] { value }, instanced);
            else { m_Materials[0] = value; m_Instanced[0] = instanced; }
        }

        private void SetAll(Material[] value, bool instanced)
        {
            m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
            m_Instanced = new bool[m_Materials.Length];
            for (int i = 0; i < m_Instanced.Length; i++) m_Instanced[i] = instanced;
        }
    }
}

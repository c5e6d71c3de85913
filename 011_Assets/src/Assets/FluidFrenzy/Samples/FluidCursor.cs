/*
 * Keeps a cursor object a fixed height above Mouse3D.position and, while the right mouse button is
 * held, turns on whichever fluid modifier, terrain modifier and sphere effect sit on the same
 * object. It feeds them the strength, size and falloff last passed to SetParameters. Start
 * switches those components off so nothing acts until the button is held. The last nonzero mouse
 * delta gives the direction for the force and flow settings, so the push keeps its heading after
 * the mouse stops.
 */
using UnityEngine;

namespace FluidFrenzy.Samples
{
    public class FluidCursor : MonoBehaviour
    {
        private FluidModifierVolume m_fluidModifier;
        private TerrainModifier m_terrainModifier;
        private SphereEffectController m_effect;

        public float cursorHeight = 15.0f;
        /// <summary>
        /// Latest nonzero Mouse3D.delta. It stays zero until the mouse first moves, and while it is
        /// zero the force and flow settings are left unchanged.
        /// </summary>
        private Vector3 m_mouseDelta3D = Vector3.zero;

        private float m_strength;
        private float m_size;
        private float m_falloff;

        /// <summary>
        /// The values are only stored here and reach the components on the next Update.
        /// </summary>
        public void SetParameters(float strenght, float size, float falloff)
        {
            m_strength = strenght;
            m_size     = size;
            m_falloff  = falloff;
        }
        
        void Start()
        {
            // TryGetComponent leaves the field null when the component is absent, and the checks
            // in Update rely on that to skip it.
            if (TryGetComponent<FluidModifierVolume>(out m_fluidModifier))
            {
                m_fluidModifier.enabled = false;
            }
            if (TryGetComponent<TerrainModifier>(out m_terrainModifier))
            {
                m_terrainModifier.enabled = false;
            }
            if (TryGetComponent<SphereEffectController>(out m_effect))
            {
                m_effect.enabled = false;
            }
        }

        void OnEnable()
        {
            // Snaps to the mouse when the object is activated, so a newly selected cursor starts
            // under the pointer.
            transform.position = Mouse3D.position + (Vector3.up * this.cursorHeight);
        }

        void Update()
        {
            transform.position = Mouse3D.position + (Vector3.up * this.cursorHeight);

            // Button 1 is the right mouse button. This reads the held state every frame, not just
            // the press.
            var mouseDown = Input.GetMouseButton(1);

            if (Mouse3D.delta != Vector3.zero)
            {
                m_mouseDelta3D = Mouse3D.delta;
            }

            if (m_fluidModifier)
            {
                m_fluidModifier.enabled = mouseDown;
                m_fluidModifier.sourceSettings.strength  = m_strength;
                m_fluidModifier.sourceSettings.falloff   = m_falloff;
                m_fluidModifier.sourceSettings.size      = Vector2.one * m_size;

                if (m_mouseDelta3D != Vector3.zero)
                {
                    // Force sim
                    m_fluidModifier.forceSettings.direction = (new Vector2(m_mouseDelta3D.x, m_mouseDelta3D.z)).normalized;
                    m_fluidModifier.forceSettings.size      = Vector2.one * m_size;
                    // Force is scaled by 50 and flow by 10. For example, strength 10 gives force
                    // 500 and flow 100. The direction is the XZ part of the delta, normalised, so
                    // a delta of (3,0,4) becomes (0.6,0.8).
                    m_fluidModifier.forceSettings.strength = m_strength * 50.0f;
                    m_fluidModifier.forceSettings.falloff   = m_falloff;

                    // Flow sim
                    m_fluidModifier.flowSettings.direction = (new Vector2(m_mouseDelta3D.x, m_mouseDelta3D.z)).normalized;
                    m_fluidModifier.flowSettings.size      = Vector2.one * m_size;
                    m_fluidModifier.flowSettings.strength  = m_strength * 10.0f;
                    m_fluidModifier.flowSettings.falloff   = m_falloff;
                }
            }

            if (m_terrainModifier)
            {
                m_terrainModifier.enabled = mouseDown;
                m_terrainModifier.settings.strength = m_strength;
                // The terrain modifier takes the shared falloff as its exponent.
                m_terrainModifier.settings.exponent = m_falloff;
                m_terrainModifier.settings.size     = Vector2.one * m_size;
            }

            if (m_effect)
            {
                m_effect.enabled = mouseDown;
                // The emitter is toggled as well as the component itself, following the button
                // each frame.
                m_effect.EnableEmitter(mouseDown);
            }
        }
    }
}

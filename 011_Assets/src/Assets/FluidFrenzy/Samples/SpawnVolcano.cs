/*
 * Raises a volcano in the erosion terrain over time, then starts its lava and smoke. Each
 * FixedUpdate passes the volcano texture, height, size and a progress clamped to 0 to 1 to
 * MaxTerrain.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Rendering;

namespace FluidFrenzy.Samples
{
    public class SpawnVolcano : MonoBehaviour
    {
        [SerializeField]
        private Texture2D   volcano;

        [SerializeField] 
        private ErosionLayer erosionSim;

        [SerializeField] 
        private ParticleSystem smoke;

        [SerializeField]
        private FluidModifierVolume lavaSource;

        public float volcanoHeight = 75.0f;
        public float volcanoSize = 150.0f;
        public float spawnSpeed = 0.1f;

        private float m_progress = 0.0f;

        private bool m_finished = false;

        void FixedUpdate()
        {
            erosionSim.MaxTerrain(transform.position, Vector2.one * volcanoSize, volcano, volcanoHeight, 0, Mathf.Clamp01(m_progress));
            // Progress grows by fixedDeltaTime times spawnSpeed. With spawnSpeed 0.1 it passes 1
            // after about 10 seconds.
            m_progress += Time.fixedDeltaTime * spawnSpeed;
            // Once progress is above 1, the lava source is enabled and the smoke is shown.
            m_finished = m_progress > 1.0f;
            lavaSource.enabled = m_finished;
            smoke.gameObject.SetActive(m_finished);
        }
    }
}

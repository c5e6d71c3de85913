/*
 * Owns seven FluidCursor objects and pushes the shared strength, size and falloff to every one of
 * them each frame. The Enable methods first deactivate every listed cursor's GameObject and then
 * activate the chosen one, so after such a call only that cursor stays active. Keys 1 to 5 select
 * water, lava, rock, grass and sand. Flow and wave can only be reached through their public
 * methods. The list is filled in Start, so DisableCursors deactivates nothing before Start has
 * run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FluidFrenzy.Samples
{
    public class FluidCursorController : MonoBehaviour
    {
        public FluidCursor waterCursor;
        public FluidCursor lavaCursor;
        public FluidCursor rockCursor;
        public FluidCursor grassCursor;
        public FluidCursor sandCursor;
        public FluidCursor flowCursor;
        public FluidCursor waveCursor;

        public float strength = 10.0f;
        public float size     = 10.0f;
        public float falloff  = 1.0f;

        /// <summary>
        /// Filled once in Start, in the order the fields are declared.
        /// </summary>
        private List<FluidCursor> m_cursors = new List<FluidCursor>();

        void Start()
        {
            m_cursors.Add(waterCursor);
            m_cursors.Add(lavaCursor);
            m_cursors.Add(rockCursor);
            m_cursors.Add(grassCursor);
            m_cursors.Add(sandCursor);
            m_cursors.Add(flowCursor);
            m_cursors.Add(waveCursor);
        }

        void Update()
        {
            // Update the parameters for all the cursors:
            foreach (var cursor in m_cursors)
            {
                // Runs before the key checks, so the parameters still reach the cursors on frames
                // that return early.
                cursor.SetParameters(strength, size, falloff);
            }

            // change the cursor with key presses.
            if (Input.GetKey(KeyCode.Alpha1))
            {
                // GetKey repeats the switch on every frame the key is held. Lower numbers win when
                // several keys are held: holding 1 and 3 selects water, because return skips the
                // later checks.
                EnableWaterCursor();
                return;
            }

            if (Input.GetKey(KeyCode.Alpha2))
            {
                EnableLavaCursor();
                return;
            }

            if (Input.GetKey(KeyCode.Alpha3))
            {
                EnableRockCursor();
                return;
            }

            if (Input.GetKey(KeyCode.Alpha4))
            {
                EnableGrassCursor();
                return;
            }

            if (Input.GetKey(KeyCode.Alpha5))
            {
                EnableSandCursor();
            }
        }

        public void SetStrength(float strength)
        {
            // Takes effect on the next Update, when the value is pushed to all cursors.
            this.strength = strength;
        }

        public void SetSize(float size)
        {
            // Like strength, this reaches the cursors on the next Update.
            this.size = size;
        }

        public void EnableFlowCursor()
        {
            // Deactivating first means calling this for an already active cursor re-runs its
            // OnEnable, which moves it back under the mouse.
            DisableCursors();
            flowCursor.gameObject.SetActive(true);
        }

        public void EnableWaveCursor()
        {
            DisableCursors();
            waveCursor.gameObject.SetActive(true);
        }

        public void EnableSandCursor()
        {
            DisableCursors();
            sandCursor.gameObject.SetActive(true);
        }

        public void EnableGrassCursor()
        {
            DisableCursors();
            grassCursor.gameObject.SetActive(true);
        }

        public void EnableRockCursor()
        {
            DisableCursors();
            rockCursor.gameObject.SetActive(true);
        }

        public void EnableLavaCursor()
        {
            DisableCursors();
            lavaCursor.gameObject.SetActive(true);
        }

        public void EnableWaterCursor()
        {
            DisableCursors();
            waterCursor.gameObject.SetActive(true);
        }

        /// <summary>
        /// Deactivating the GameObject stops its modifier components from running, whatever enabled
        /// state the cursor last gave them.
        /// </summary>
        private void DisableCursors()
        {
            foreach (var cursor in m_cursors)
            {
                cursor.gameObject.SetActive(false);
            }
        }
    }
}

/*
 * Configures a sample scene from serialized settings. Awake activates the boat that matches
 * compute shader support. Start moves the CameraManager to this object, enables the chosen start
 * camera and instantiates any post volumes, then fills the scene, input mode and camera dropdowns
 * and wires them and the toolbar buttons to AppController, CameraManager and the boats. If no
 * CameraManager instance exists, Start returns before any of this setup. Update lets number keys
 * select the input mode dropdown entry.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using System.Collections.Generic;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// This component sets up the scene which is configurable.
    /// </summary>
    public class SceneSetup : MonoBehaviour
    {
        [Serializable]
        class CameraDesc
        {
            public string name;
            public Type type;
        };

        /// <summary>
        /// Camera assets to set the initial camera to.
        /// </summary>
        public enum CameraType
        {
            Fly,
            SmoothThirdPerson,
            RTS
        };

        public CameraType startCamera;
        public GameObject postVolume;
        public GameObject urpPostVolume;

        [SerializeField] List<AppController.InputDesc> m_simulationInputs;
        [SerializeField] Dropdown m_inputModeDropdown;
        [SerializeField] AppController m_appController;
        [SerializeField] Button m_driveBoatButton;
        [SerializeField] Bounds m_sceneBounds;
        [SerializeField] Dropdown m_cameraDropdown;
        [SerializeField] Dropdown m_sceneDropdown;
        [SerializeField] Button m_toolbarDriveBoatButton;
        [SerializeField] Button m_toolbarResetBoatButton;
        [SerializeField] PlayerBoatLite m_playerBoatLite;
        [SerializeField] PlayerBoat m_playerBoat;

        /// <summary>
        /// Called on scene awake event.
        /// </summary>
        private void Awake()
        {
            if ( m_playerBoatLite )
            {
                // Compute support activates PlayerBoat and its absence activates PlayerBoatLite,
                // so only one of the two is active.
                m_playerBoatLite.gameObject.SetActive(!SystemInfo.supportsComputeShaders);
            }

            if (m_playerBoat)
            {
                m_playerBoat.gameObject.SetActive(SystemInfo.supportsComputeShaders);
            }
        }

        /// <summary>
        /// Called on scene start event.
        /// </summary>
        private void Start()
        {
            if (!CameraManager.Instance)
                return;

            CameraManager.Instance.SetBounds(m_sceneBounds);
            CameraManager.Instance.transform.position = transform.position;
            CameraManager.Instance.transform.rotation = transform.rotation;

            switch (startCamera)
            {
                case CameraType.Fly:
                    {
                        CameraManager.Instance.EnableFlyCam();
                    }
                    break;

                case CameraType.SmoothThirdPerson:
                    {
                        CameraManager.Instance.EnableSmoothThirdPersonCamera();
                    }
                    break;

                case CameraType.RTS:
                    {
                        CameraManager.Instance.EnableRTSCam();
                    }
                    break;
            }

            #region Post Volume Setup
            // Instantiate the post volume if one is setup
            if (postVolume)
            {
                // Instantiated as a child of this object, then renamed to the prefab name, which
                // drops the "(Clone)" suffix Unity adds.
                var go = Instantiate(postVolume, transform);
                go.name = postVolume.name;
            }

            if ( urpPostVolume )
            {
                var cameraData = CameraManager.Instance.GetComponent<Camera>().GetUniversalAdditionalCameraData();

                // Post-processing must be on for the instantiated URP volume to have an effect.
                cameraData.renderPostProcessing = true;

                var go = Instantiate(urpPostVolume, transform);
                go.name = urpPostVolume.name;
            }
            #endregion

            #region Scene Dropdown Setup
            if (m_sceneDropdown)
            {
                m_sceneDropdown.ClearOptions();

                // Options are added in build index order, so a dropdown index equals a build
                // index, which the selection below relies on.
                for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
                {
                    string scenePath = SceneUtility.GetScenePathByBuildIndex(i);
                    string sceneName = System.IO.Path.GetFileNameWithoutExtension(scenePath);
                    m_sceneDropdown.options.Add(new Dropdown.OptionData(sceneName));
                }

                // The index argument is ignored; OnSceneChanged reads the dropdown's current value
                // instead.
                m_sceneDropdown.onValueChanged.AddListener( ( int i ) =>
                {
                    OnSceneChanged(m_sceneDropdown);
                } );

                int activeSceneIndex = SceneUtility.GetBuildIndexByScenePath(SceneManager.GetActiveScene().path);

                // Setting the value without notify keeps the initial selection from triggering a
                // scene load.
                m_sceneDropdown.SetValueWithoutNotify(activeSceneIndex);
                m_sceneDropdown.RefreshShownValue();
            }
            #endregion

            #region Input Mode Dropdown Setup
            if (m_inputModeDropdown)
            {
                m_inputModeDropdown.ClearOptions();

                for (int i = 0; i < m_simulationInputs.Count; ++i)
                {
                    m_inputModeDropdown.options.Add(new Dropdown.OptionData(m_simulationInputs[i].name));

                    if (m_simulationInputs[i].toolbarButton)
                    {
                        m_simulationInputs[i].toolbarButton.interactable = true;
                        // Copying into a local gives each listener its own entry, because a for
                        // loop's i is shared across all of its iterations.
                        var lambda = m_simulationInputs[i];
                        m_simulationInputs[i].toolbarButton.onClick.AddListener(() => { m_appController.SetInputMode(lambda); });
                    }
                }

                // Setup input mode dropdown UI element if one exists
                m_inputModeDropdown.RefreshShownValue();

                m_inputModeDropdown.onValueChanged.AddListener(OnInputModeChanged);

                // Applies the first input mode right away, so m_simulationInputs must have at
                // least one entry here.
                OnInputModeChanged(0);
            }
            #endregion

            #region Camera Mode Dropdown Setup
            if (m_cameraDropdown)
            {
                m_cameraDropdown.ClearOptions();

                Type[] cameras = CameraManager.Instance.GetCameraCycle();
                foreach (var c in cameras)
                {
                    // Strips "Camera" and "Cam" from the full type name, splits on dots and takes
                    // the third part. For example, "A.B.OrbitCamera" becomes "Orbit". Type names
                    // with fewer than three dot-separated parts would throw here.
                    string cameraName = c.ToString().Replace("Camera", "").Replace("Cam", "").Split('.')[2];
                    m_cameraDropdown.options.Add(new Dropdown.OptionData(cameraName));
                };

                // currentCameraId is used as a dropdown index, so it has to follow the order of
                // GetCameraCycle.
                m_cameraDropdown.SetValueWithoutNotify(CameraManager.Instance.currentCameraId);
                m_cameraDropdown.RefreshShownValue();

                m_cameraDropdown.onValueChanged.AddListener(OnCameraModeChanged);
            }
            #endregion

            if (m_driveBoatButton)
            {
                m_driveBoatButton.gameObject.SetActive(true);
            }

            if (m_toolbarDriveBoatButton)
            {
                // Interactable when either boat reference is assigned, whether or not Awake left
                // it active.
                m_toolbarDriveBoatButton.interactable = (m_playerBoatLite || m_playerBoat);
            }

            if (m_toolbarResetBoatButton)
            {
                m_toolbarResetBoatButton.interactable = (m_playerBoatLite || m_playerBoat);

                m_toolbarResetBoatButton.onClick.AddListener(() =>
                {
                    m_playerBoatLite?.ResetBoat();
                    m_playerBoat?.ResetBoat();
                });
            }
        }

        private void Update()
        {
            if (!m_inputModeDropdown)
                return;

            // At least eight indices are scanned, more if the dropdown has more options.
            // KeyCode.Alpha1 + i maps index 0 to the 1 key, index 1 to the 2 key, and so on.
            int availableSceneCount = Math.Max(m_inputModeDropdown.options.Count, 8);
            for (int i = 0; i < availableSceneCount; ++i)
            {
                if (Input.GetKey(KeyCode.Alpha1 + i))
                {
                    m_inputModeDropdown.value = i;
                }
            }
        }

        void OnInputModeChanged(int index)
        {
            m_appController.SetInputMode(m_simulationInputs[index]);
        }

        void OnSceneChanged(Dropdown dropdown)
        {
            // Loads by the option text, which is the scene file name without its extension.
            m_appController.LoadScene(dropdown.options[dropdown.value].text);
        }

        void OnCameraModeChanged(int index)
        {
            var cameras = CameraManager.Instance.GetCameraCycle();

            // The dropdown index is used directly as an index into the camera cycle, in the same
            // order it was listed in Start.
            CameraManager.Instance.EnableCamera(cameras[index]);
        }
    }
}

using System;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// CameraManager class to store global camera settings and control which camera is active.
    /// </summary>
    public class CameraManager : MonoBehaviour
    {
        private Camera m_mainCamera;
        private GameObject m_cameraContactPoint;

        private GameObject m_target;
        private Component m_currentCamera;
        private PlanarReflection m_planarReflections;

        [SerializeField]
        private PostProcessResources m_postProcessResources;

        private static Type[] s_cameraCycle = new Type[]{typeof(FlyCam), typeof(OffsetCam), typeof(ThirdPersonCam), 
            typeof(SmoothThirdPersonCam), typeof(OrbitCamera), typeof(RTSCam)};
        private static Type[] s_cameraNoTargetCycle = new Type[] { typeof(FlyCam), typeof(OrbitCamera), typeof(RTSCam) };
        private int m_cameraCycleId = 0;

        private Bounds m_bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(1000, 200, 1000));

        /// <summary>
        /// Gets the camera cycle array depending on if the target exists or not.
        /// </summary>
        public Type[] GetCameraCycle()
        {
            if (!m_target)
            {
                return s_cameraNoTargetCycle;
            }

            return s_cameraCycle;
        }

        /// <summary>
        /// Gets the current tracked target GameObject.
        /// </summary>
        public GameObject target { get { return m_target; } private set { } }
        /// <summary>
        /// Gets the current camera ID.
        /// </summary>
        public int currentCameraId { get { return m_cameraCycleId; } }

        private static CameraManager m_Instance = null;
        /// <summary>
        /// Gets the CameraManager instance.
        /// </summary>
        public static CameraManager Instance
        {
            get
            {
                if (m_Instance == null)
                    m_Instance = FindAnyObjectByType<CameraManager>();
                return m_Instance;
            }
            private set { }
        }

        void Awake()
        {
            // Get main camera component
            m_mainCamera = gameObject.GetComponent<Camera>();

            // Initiate post process and add it to the main camera
            PostProcessLayer postProcessLayer = gameObject.AddComponent<PostProcessLayer>();
            postProcessLayer.Init(m_postProcessResources);
            postProcessLayer.volumeTrigger = this.transform;
            postProcessLayer.volumeLayer = (LayerMask)LayerMask.GetMask("Default");
            postProcessLayer.antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;

            // Instantiate the contact point object to resolve fluid surface height
            m_cameraContactPoint = new GameObject("Contact Point");
            m_cameraContactPoint.transform.SetParent(transform, false);

            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            GameObject[] rootObjects = scene.GetRootGameObjects();
            foreach (var item in rootObjects)
            {
                PlanarReflection planarReflectionTest = item.GetComponentInChildren<PlanarReflection>();
                if (planarReflectionTest)
                {
                    m_planarReflections = planarReflectionTest;
                }

                if (item.TryGetComponent(out PlayerBoatLite playerBoat))
                {
                    if (playerBoat.isActiveAndEnabled)
                        m_target = playerBoat.gameObject;
                }

                if (item.TryGetComponent(out PlayerBoat playerBoat1))
                {
                    if (playerBoat1.isActiveAndEnabled)
                        m_target = playerBoat1.gameObject;
                }
            }

            if (m_planarReflections)
            {
                if ((m_currentCamera is FlyCam) || (m_currentCamera is OrbitCamera) || (m_currentCamera is RTSCam))
                {
                    m_planarReflections.heightSampleTransform = m_cameraContactPoint;
                }
                else
                {
                    m_planarReflections.heightSampleTransform = m_target;
                }
            }
        }

        void Update()
        {
            // Clamp the position to the bounds.
            transform.position = Vector3.Min(m_bounds.max, Vector3.Max(m_bounds.min, transform.position));

            // Update contact point height's to the surface fluid
            Vector2 height;
            if (FluidSimulationManager.GetHeight(transform.position, out height))
            {
                Vector3 camPosition = transform.position;
                camPosition.y = height.x;
                m_cameraContactPoint.transform.position = camPosition;
            }

            // Cam Cycle
            if (Input.GetKeyDown(KeyCode.LeftBracket))
            {
                m_cameraCycleId = (m_cameraCycleId - 1 + GetCameraCycle().Length) % GetCameraCycle().Length;
                DisableControllers();
                EnableController(GetCameraCycle()[m_cameraCycleId]);
            }
            else if (Input.GetKeyUp(KeyCode.RightBracket))
            {
                m_cameraCycleId = (m_cameraCycleId + 1) % GetCameraCycle().Length;

                DisableControllers();
                EnableController(GetCameraCycle()[m_cameraCycleId]);
            }

            // Free camera    
            if (Input.GetKeyDown(KeyCode.F1))
            {
                DisableControllers();
                EnableController(typeof(FlyCam));
                if (m_planarReflections)
                {
                    m_planarReflections.heightSampleTransform = m_cameraContactPoint;
                }
            }
            // Offset target cam    
            else if (Input.GetKeyDown(KeyCode.F2) && m_target)
            {
                DisableControllers();
                EnableController(typeof(OffsetCam));
                if (m_planarReflections)
                {
                    m_planarReflections.heightSampleTransform = m_target;
                }
            }
            // Third person camera    
            else if (Input.GetKeyDown(KeyCode.F3) && m_target)
            {
                DisableControllers();
                EnableController(typeof(ThirdPersonCam));
                if (m_planarReflections)
                {
                    m_planarReflections.heightSampleTransform = m_target;
                }
            }
            // Third person smooth camera    
            else if (Input.GetKeyDown(KeyCode.F4) && m_target)
            {
                DisableControllers();
                EnableController(typeof(SmoothThirdPersonCam));
                if (m_planarReflections)
                {
                    m_planarReflections.heightSampleTransform = m_target;
                }
            }
            // Orbit Camera    
            else if (Input.GetKeyDown(KeyCode.F5))
            {
            
                DisableControllers();
                EnableController(typeof(OrbitCamera));
                if (m_planarReflections)
                {
                    m_planarReflections.heightSampleTransform = m_cameraContactPoint;
                }
            }
            // RTS Camera    
            else if (Input.GetKeyDown(KeyCode.F6))
            {
            
                DisableControllers();
                EnableController(typeof(RTSCam));
                if (m_planarReflections)
                {
                    m_planarReflections.heightSampleTransform = m_cameraContactPoint;
                }
            }
        }

        /// <summary>
        /// Sets the bounds so the camera knows where it is allowed to be positioned at.
        /// </summary>
        /// <param name="bounds">The central bounds of the world.</param>
        public void SetBounds(Bounds bounds)
        {
            m_bounds = bounds;
        }

        /// <summary>
        /// A function to retrive the camera's viewport size of a bounding box.
        /// </summary>
        /// <param name="bounds">The bounding box that want to know the size of in the viewport.</param>
        /// <returns>The bounding box in the camera in viewport space.</returns>
        public Vector2 ScreenSpaceBoundsSize(Bounds bounds)
        {
            Vector3 a = m_mainCamera.WorldToViewportPoint(bounds.min);
            Vector3 b = m_mainCamera.WorldToViewportPoint(bounds.max);
            return new Vector2(b.x - a.x, b.y - a.y);
        }

        /// <summary>
        /// Enables the FlyCam for its perspective. It has its own controls.
        /// </summary>
        public void EnableFlyCam()
        {
            DisableControllers();
            EnableController(typeof(FlyCam));
        }

        /// <summary>
        /// Enables the RTS Cam for its perspective. It has its own controls.
        /// </summary>
        public void EnableRTSCam()
        {
            DisableControllers();
            EnableController(typeof(RTSCam));
            if (m_planarReflections)
            {
                m_planarReflections.heightSampleTransform = m_cameraContactPoint;
            }
        }

        /// <summary>
        /// Enables the Orbit Cam for its perspective. It has its own controls.
        /// </summary>
        public void EnableOrbitCamera()
        {
            DisableControllers();
            EnableController(typeof(OrbitCamera));
        }

        /// <summary>
        /// Enables the Oofset Cam for its perspective. It has its own controls.
        /// </summary>
        public void EnableOffsetCamera()
        {
            DisableControllers();
            EnableController(typeof(OffsetCam));
        }

        /// <summary>
        /// Enables the Third Person Cam for its perspective. It has its own controls.
        /// </summary>
        public void EnableThirdPersonCamera()
        {
            DisableControllers();
            EnableController(typeof(ThirdPersonCam));
        }

        /// <summary>
        /// Enables the Smooth Third Person Cam for its perspective. It has its own controls.
        /// </summary>
        public void EnableSmoothThirdPersonCamera()
        {
            DisableControllers();
            EnableController(typeof(SmoothThirdPersonCam));
        }

        /// <summary>
        /// Enables a specified camera type.
        /// </summary>
        /// <param name="type"> The type of camera to enable. </param>
        public void EnableCamera(Type type)
        {
            DisableControllers();
            EnableController(type);
        }

        private void EnableController(Type type)
        {
            MonoBehaviour monoBehaviour = GetComponent(type) as MonoBehaviour;
            monoBehaviour.enabled = true;
            m_currentCamera = monoBehaviour;
            m_cameraCycleId = Array.IndexOf(GetCameraCycle(), type);
        }

        private void DisableControllers()
        {
            CameraController[] controllers = GetComponents<CameraController>();
            for (int i = 0; i < controllers.Length; i++)
            {
                if (controllers[i] != (UnityEngine.Object)this)
                {
                    controllers[i].enabled = false;
                }
            }
        }

        private void OnDrawGizmos()
        {
            if (m_mainCamera)
            {
                Gizmos.matrix = transform.localToWorldMatrix;
                Gizmos.DrawFrustum(transform.position, m_mainCamera.fieldOfView, m_mainCamera.nearClipPlane, 
                    m_mainCamera.farClipPlane, m_mainCamera.aspect);
            }
        }
    }
}

using UnityEngine;

namespace FluidFrenzy.Samples
{
    /// <summary>
    /// FlyCam class that allows for flying in rts style control.
    /// </summary>
    public class FlyCam : CameraController
    {
        public float mainSpeed = 100.0f; //regular speed
        public float shiftAdd = 250.0f; //multiplied by how long shift is held.  Basically running
        public float maxShift = 1000.0f; //Maximum speed when holdin gshift
        public float camSens = 0.25f; //How sensitive it with mouse
        public bool rotateOnlyIfMousedown = true; // Rotate camera only if the mouse is down
        public bool movementStaysFlat = true; // Draging the screen doesn't zoom in towards the objects

        private Vector3 lastMouse = new Vector3(255, 255, 255); // kind of in the middle of the screen, rather than at the top (play)
        private float totalRun = 1.0f;
        private Vector3 rotationAngles;

        private void OnEnable()
        {
            rotationAngles = transform.eulerAngles;
        }

        void Update()
        {
            if (!UIVirtualInput.virtualInput)
            {
                if (Input.GetMouseButtonDown(0))
                {
                    lastMouse = Input.mousePosition;
                }

                if (!rotateOnlyIfMousedown || (rotateOnlyIfMousedown && Input.GetMouseButton(0)))
                {
                    lastMouse = Input.mousePosition - lastMouse;
                    lastMouse = new Vector3(-lastMouse.y * camSens, lastMouse.x * camSens, 0);
                    lastMouse = new Vector3(rotationAngles.x + lastMouse.x, rotationAngles.y + lastMouse.y, 0);
                    rotationAngles = lastMouse;
                    lastMouse = Input.mousePosition;
                }
            }

            //Mouse  camera angle done.  

            //Keyboard commands
            Vector3 rotationP = GetBaseRotation() * Time.deltaTime * 100.0f;
            rotationAngles = new Vector3(rotationAngles.x + rotationP.x, rotationAngles.y + rotationP.y, 0);

            rotationAngles.x = Mathf.Clamp(rotationAngles.x, -90, 90);
            transform.rotation = Quaternion.Euler(rotationAngles);

            Vector3 p = GetBaseInput();
            if (Input.GetKey(KeyCode.LeftShift))
            {
                totalRun += Time.deltaTime;
                p = p * totalRun * shiftAdd;
                p.x = Mathf.Clamp(p.x, -maxShift, maxShift);
                p.y = Mathf.Clamp(p.y, -maxShift, maxShift);
                p.z = Mathf.Clamp(p.z, -maxShift, maxShift);
            }
            else
            {
                totalRun = Mathf.Clamp(totalRun * 0.5f, 1f, 1000f);
                p = p * mainSpeed;
            }

            p = p * Time.deltaTime;
            Vector3 newPosition = transform.position;
            //If player wants to move on X and Z axis only (Q and E still move up and down)
            if (Input.GetKey(KeyCode.Space) || (movementStaysFlat && (!rotateOnlyIfMousedown || !Input.GetMouseButton(0))))
            {
                transform.Translate(p);
                newPosition.x = transform.position.x;
                newPosition.y += p.y;
                newPosition.z = transform.position.z;
                transform.position = newPosition;
            }
            else
            {
                transform.Translate(p);
            }           
        }

        // UTILITY |+++++++++++++++++++++++++++++++++++++||
        private Vector3 GetBaseInput()
        { //returns the basic values, if it's 0 than it's not active.
            Vector3 p_Velocity = new Vector3();
            if (Input.GetKey(KeyCode.W))
            {
                p_Velocity += new Vector3(0, 0, 1);
            }
            if (Input.GetKey(KeyCode.S))
            {
                p_Velocity += new Vector3(0, 0, -1);
            }
            if (Input.GetKey(KeyCode.A))
            {
                p_Velocity += new Vector3(-1, 0, 0);
            }
            if (Input.GetKey(KeyCode.D))
            {
                p_Velocity += new Vector3(1, 0, 0);
            }
            if (Input.GetKey(KeyCode.Q))
            {
                p_Velocity += new Vector3(0, -1, 0);
            }
            if (Input.GetKey(KeyCode.E))
            {
                p_Velocity += new Vector3(0, 1, 0);
            }

            p_Velocity += Vector3.right * UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).x;
            p_Velocity += Vector3.forward * UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Left).y;

            return p_Velocity;
        }

        private Vector3 GetBaseRotation()
        {
            //returns the basic values, if it's 0 than it's not active.
            Vector3 p_Velocity = new Vector3();
            if (Input.GetKey(KeyCode.UpArrow))
            {
                p_Velocity += new Vector3(1, 0, 0);
            }
            if (Input.GetKey(KeyCode.DownArrow))
            {
                p_Velocity += new Vector3(-1, 0, 0);
            }
            if (Input.GetKey(KeyCode.LeftArrow))
            {
                p_Velocity += new Vector3(0, -1, 0);
            }
            if (Input.GetKey(KeyCode.RightArrow))
            {
                p_Velocity += new Vector3(0, 1, 0);
            }

            p_Velocity.x += -UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Right).y;
            p_Velocity.y += UIVirtualInput.GetJoystickAxis(UIVirtualJoystick.JoystickId.Right).x;

            return p_Velocity;
        }
    }
}

/*
 * Splits work between Update, which on the client samples keys into the input fields, and
 * FixedUpdate, which turns those fields into rigidbody velocity for any soldier that is not a bot,
 * in a car, kinematic or dead. Each physics step first finds and snaps to the ground, then sets
 * horizontal speed only while grounded, so momentum carries through the air.
 */
using System;
using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor
{
    /// <summary>
    /// Moves a soldier on foot. The client's inputs come from the keys (WASD/arrows, Shift sprint, Space jump,
    /// C crouch); a remote soldier's are streamed in by mgNetPlayer; bots walk with their NavMeshAgent instead.
    /// It keeps the body standing on the ground under it, stepping up stairs no higher than stepHeight.
    /// </summary>
    public class SoldierController : MonoBehaviour
    {
        public CapsuleCollider bodyCol;
        public float walkSpeed = 4f;
        public float sprintSpeed = 8f;
        public float crouchSpeedCoef = 0.5f;
        public float jumpSpeed = 5f;
        public float stepHeight = 0.4f;
        public float groundSnapDist = 0.1f;

        /// <summary>
        /// Capsule height as authored, recorded at Awake.
        /// </summary>
        [NonSerialized] public float capsuleColStartHeight;
        [NonSerialized] public float inputVertical;
        [NonSerialized] public float inputSideways;
        [NonSerialized] public bool inputIsSprinting;
        [NonSerialized] public bool inputIsJumping;
        [NonSerialized] public bool inputIsCrouching;

        public bool isGrounded { get; private set; }
        public bool curJumping { get; private set; }
        /// <summary>The step the soldier is climbing this physics step (null on level ground).</summary>
        public Collider onStairCol { get; private set; }

        private mgSoldier soldier;
        private Rigidbody rb;
        private Transform tf;

        private void Awake()
        {
            tf = transform;
            rb = GetComponent<Rigidbody>();
            soldier = GetComponent<mgSoldier>();
            if (!bodyCol)
                bodyCol = GetComponent<CapsuleCollider>();
            capsuleColStartHeight = bodyCol.height;
        }

        private void Update()
        {
            Player p = soldier.player;
            if (p == null || !p.isClient)
                return;
            // Any key counts as activity, even while movement is blocked.
            if (Input.anyKey)
                p.timeOfLastActivity = Time.time;
            // When blocked, every input reads as zero or false, so a grounded soldier stops
            // instead of keeping the last keys.
            bool blocked = p.isInCar || p.cFreezeMode > 0 || !soldier.isAlive || GameplayInputGate.IsBlockedForCurrentGame;
            inputVertical = blocked ? 0f : Input.GetAxisRaw("Vertical");
            inputSideways = blocked ? 0f : Input.GetAxisRaw("Horizontal");
            inputIsSprinting = !blocked && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            inputIsJumping = !blocked && Input.GetKey(KeyCode.Space);
            inputIsCrouching = !blocked && Input.GetKey(KeyCode.C);
        }

        private void FixedUpdate()
        {
            Player p = soldier.player;
            if (p == null || p.isBot || p.isInCar || rb.isKinematic || !soldier.isAlive)
                return;

            Vector3 vel = rb.linearVelocity;
            findGround(ref vel);

            Vector3 move = tf.forward * inputVertical + tf.right * inputSideways;
            // Diagonals are capped: forward plus right has length about 1.41 and is scaled back to
            // 1, while analog input below 1 keeps its size.
            if (move.sqrMagnitude > 1f)
                move.Normalize();
            // Crouch wins over sprint: with the defaults sprint is 8, walk 4, and crouching from
            // either gives 2.
            float speed = inputIsSprinting && !inputIsCrouching ? sprintSpeed : walkSpeed;
            if (inputIsCrouching)
                speed *= crouchSpeedCoef;
            if (isGrounded)
            {
                vel.x = move.x * speed;
                vel.z = move.z * speed;
                // Jump sets the step's upward speed and marks the soldier airborne; findGround
                // then skips snapping while it still rises.
                if (inputIsJumping && !curJumping)
                {
                    vel.y = jumpSpeed;
                    curJumping = true;
                    isGrounded = false;
                }
            }
            rb.linearVelocity = vel;
        }

        /// <summary>Stand on the highest ground within stepHeight above the feet and groundSnapDist below them.</summary>
        private void findGround(ref Vector3 vel)
        {
            isGrounded = false;
            onStairCol = null;
            if (curJumping && vel.y > 0f)
                return;
            // The ray starts stepHeight above the feet and runs stepHeight + groundSnapDist, 0.5
            // with the defaults, reaching 0.1 below the feet.
            Vector3 origin = tf.position + Vector3.up * stepHeight;
            RaycastHit ground = default(RaycastHit);
            foreach (RaycastHit h in Physics.RaycastAll(new Ray(origin, Vector3.down), stepHeight + groundSnapDist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // The nearest hit is the highest surface; hits on the soldier's own hierarchy are
                // skipped.
                if (h.collider.transform.root != tf.root && (ground.collider == null || h.distance < ground.distance))
                    ground = h;
            }
            if (ground.collider == null)
                return;
            isGrounded = true;
            curJumping = false;
            // Ground more than 0.01 above the feet counts as a step being climbed.
            if (ground.point.y > tf.position.y + 0.01f)
                onStairCol = ground.collider;
            tf.position = new Vector3(tf.position.x, ground.point.y, tf.position.z);
            // Downward speed is dropped after snapping so gravity does not push into the floor;
            // upward speed is kept.
            if (vel.y < 0f)
                vel.y = 0f;
        }
    }
}

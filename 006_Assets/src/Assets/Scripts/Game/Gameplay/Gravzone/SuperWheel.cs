using UnityEngine;

namespace Zalritor {
/// <summary>
/// A wheel that feels the ground with a ray of its own (mgTank counts it when it rides on rays, Skidsmoke dusts
/// from it): isGrounded when the ground is within reach, onGround when that ground is dirt (layer "Ground", off
/// the road), and dirtForce, how fast the tyre scrubs sideways over that dirt.
/// </summary>
public class SuperWheel : MonoBehaviour {
    public float radius = 0.5f;
    public float suspensionDist = 0.3f;

    [HideInInspector] public bool isGrounded;
    [HideInInspector] public bool onGround;
    [HideInInspector] public float dirtForce;

    Transform tf;
    Rigidbody rb;

    void Awake() {
        tf = transform;
        rb = GetComponentInParent<Rigidbody>();
        WheelCollider wheelCol = GetComponent<WheelCollider>();
        if (wheelCol) {
            radius = wheelCol.radius;
        }
    }

    void FixedUpdate() {
        isGrounded = false;
        onGround = false;
        dirtForce = 0f;
        RaycastHit ground = default(RaycastHit);
        foreach (RaycastHit h in Physics.RaycastAll(new Ray(tf.position, -tf.up), radius + suspensionDist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) {
            if (h.collider.GetComponentInParent<Rigidbody>() != rb && (ground.collider == null || h.distance < ground.distance)) {
                ground = h;
            }
        }
        if (ground.collider == null) {
            return;
        }
        isGrounded = true;
        onGround = ground.collider.gameObject.layer == LayerMask.NameToLayer("Ground");
        if (onGround && rb) {
            dirtForce = Mathf.Abs(Vector3.Dot(rb.GetPointVelocity(ground.point), tf.right));
        }
    }
}
}

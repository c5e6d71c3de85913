/*
 * Call SetTarget, then call Tick on each update and read DesiredSteer, DesiredThrottle and
 * HasPath. Tick checks once whether the tank can reach the mesh, and rebuilds the path when the
 * repath interval passes, the target moves far or no corners remain. It then skips corners already
 * reached, converts the bearing to the current corner into steer, and lowers throttle by the
 * larger of the current heading error and the sharpness of the next bend. When Tick returns false,
 * steer and throttle keep their last values.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Zalritor {

  /// <summary>
  /// Decision layer: turns "go to this transform" into corner-by-corner
  /// world waypoints, exposed as a desired steer and throttle.
  /// Lives on the tank ROOT object.
  ///
  /// Cost model: SamplePosition 2x + CalculatePath once per repath interval
  /// — never per frame per bot in steady state.
  /// </summary>
  public class NavMeshPathFollower : MonoBehaviour, IBotSteerProvider {

    #region Tuning
    [Header("Tuning (decision-layer only — not physics)")]
    [Tooltip("How hard to steer per unit of heading error. Mirrors the steerCoef scale BotBrain uses.")]
    public float steerCoef = 10f;
    [Tooltip("Throttle drops by this * |headingError| approaching sharp corners.")]
    public float slowOnTurnsCoef = 1.2f;
    [Range(0.1f, 1f)]
    public float minThrottleOnTurns = 0.25f;
    [Tooltip("Distance to a corner before we advance to the next one.")]
    public float cornerArriveRadius = 6f;
    [Tooltip("Seconds between path recomputations.")]
    public float repathInterval = 0.4f;
    [Tooltip("Recompute early if the target moved more than this since the last path.")]
    public float targetMoveRepathDist = 8f;
    [Tooltip("How far the tank may be off the mesh and still snap onto it.")]
    public float sampleMaxDistance = 12f;
    #endregion

    public bool dbMode;

    private Transform target;
    private Transform tf;
    private NavMeshPath path;
    private Vector3[] corners = new Vector3[0];
    private int cornerIndex;
    /// <summary>
    /// Starts far in the past so the first Tick always counts the interval as elapsed.
    /// </summary>
    private float timeOfLastPath = -999f;
    private Vector3 lastPathTargetPos;
    private bool navMeshChecked;
    private bool navMeshAvailable;

    public float DesiredSteer { get; private set; }
    public float DesiredThrottle { get; private set; }
    public bool HasPath { get; private set; }

    private void Awake() {
      // Uses the root transform so distances and heading come from the whole tank, whichever child
      // this component sits on.
      tf = transform.root;
      path = new NavMeshPath();
      HasPath = false;
      DesiredThrottle = 1f;
    }

    public void SetTarget(Transform t) {
      target = t;
    }

    public bool Tick() {
      // Cleared first so every early return leaves HasPath false.
      HasPath = false;
      if (tf == null || target == null) {
        return false;
      }

      // Only probe the mesh once: a scene without a NavMesh never gets a path
      if (!navMeshChecked) {
        navMeshChecked = true;
        NavMeshHit hit;
        // Cached for the life of the component; if the tank starts more than sampleMaxDistance off
        // the mesh, Tick never tries again.
        navMeshAvailable = NavMesh.SamplePosition(tf.position, out hit, sampleMaxDistance, NavMesh.AllAreas);
      }
      if (!navMeshAvailable) {
        return false;
      }

      bool intervalElapsed = Time.time - timeOfLastPath > repathInterval;
      // Compares squared lengths: with the default of 8, the target must move more than 64 square
      // units.
      bool targetMoved = (target.position - lastPathTargetPos).sqrMagnitude > targetMoveRepathDist * targetMoveRepathDist;
      // While corners is empty, this recomputes on every Tick, not once per interval.
      if (intervalElapsed || corners.Length == 0 || targetMoved) {
        Recompute();
      }
      if (corners == null || corners.Length == 0) {
        return false;
      }

      // Advance past corners we've already reached (never past the last one)
      while (cornerIndex < corners.Length - 1 && PlanarDistance(tf.position, corners[cornerIndex]) < cornerArriveRadius) {
        cornerIndex++;
      }

      Vector3 waypoint = corners[Mathf.Clamp(cornerIndex, 0, corners.Length - 1)];
      Vector3 localWaypoint = tf.InverseTransformPoint(waypoint);
      // Atan2 gives the signed angle from the tank's forward axis, and dividing by PI maps it to
      // -1..1. A waypoint straight to the right (x=1, z=0) gives 0.5, and with steerCoef 10 the
      // steer is 5.
      float headingError = Mathf.Atan2(localWaypoint.x, localWaypoint.z) / Mathf.PI; // -1..1
      DesiredSteer = headingError * steerCoef;

      float turnAmount = Mathf.Max(Mathf.Abs(headingError), LookaheadCornerSharpness());
      // With headingError 0.5 and a straight next leg, throttle is 1 - 0.5*1.2 = 0.4. An error of
      // 0.8 gives 0.04, which is clamped up to minThrottleOnTurns (0.25).
      DesiredThrottle = Mathf.Clamp(1f - turnAmount * slowOnTurnsCoef, minThrottleOnTurns, 1f);
      HasPath = true;

      if (dbMode && corners.Length > 1) {
        for (int i = 0; i < corners.Length - 1; i++) {
          Debug.DrawLine(corners[i], corners[i + 1], Color.cyan, repathInterval);
        }
      }
      return true;
    }

    private void Recompute() {
      timeOfLastPath = Time.time;
      lastPathTargetPos = target.position;

      NavMeshHit fromHit;
      // Both ends are snapped onto the mesh first. If either lies farther than sampleMaxDistance
      // away, the corners are cleared and Tick returns false.
      if (!NavMesh.SamplePosition(tf.position, out fromHit, sampleMaxDistance, NavMesh.AllAreas)) {
        corners = new Vector3[0];
        return;
      }
      NavMeshHit toHit;
      if (!NavMesh.SamplePosition(target.position, out toHit, sampleMaxDistance, NavMesh.AllAreas)) {
        corners = new Vector3[0];
        return;
      }

      // Partial paths are accepted. Only an invalid or empty result clears the corners, and a new
      // path restarts at the first corner.
      if (NavMesh.CalculatePath(fromHit.position, toHit.position, NavMesh.AllAreas, path)
          && path.status != NavMeshPathStatus.PathInvalid
          && path.corners.Length != 0) {
        corners = path.corners;
        cornerIndex = 0;
        return;
      }
      corners = new Vector3[0];
    }

    /// <summary>
    /// 0 for a straight continuation, up to 1 for a full reversal at the next corner.
    /// </summary>
    private float LookaheadCornerSharpness() {
      int i = cornerIndex;
      // Sharpness needs three corners starting at cornerIndex; with fewer, the next bend counts as
      // straight.
      if (corners.Length < i + 3) {
        return 0f;
      }
      Vector3 legA = (corners[i + 1] - corners[i]).normalized;
      Vector3 legB = (corners[i + 2] - corners[i + 1]).normalized;
      float dot = Vector3.Dot(legA, legB);
      // Maps the dot product to 0..1: dot 1 gives 0, a right angle (dot 0) gives 0.5, and a
      // reversal (dot -1) gives 1.
      return Mathf.Clamp01((1f - dot) * 0.5f);
    }

    private static float PlanarDistance(Vector3 a, Vector3 b) {
      a.y = 0f;
      b.y = 0f;
      return Vector3.Distance(a, b);
    }
  }

}

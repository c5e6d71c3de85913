/*
 * Every checkRate seconds, activates the listed objects and enables the listed components while
 * the main camera is within MaxDist, and turns them off beyond it. A dead PlayerEntity on the same
 * object freezes them in their last state.
 */
using UnityEngine;
using Zalritor;

public class DisableDist : global::ExposableMonobehaviour {

  public GameObject[] objs;
  public MonoBehaviour[] components;
  [SerializeField][HideInInspector] private float maxDist;
  public float checkRate = 1; // Should be at least 1 sec for systems that generate transparent objects that cast a shadow and are big

  private float maxDistSqr;
  private Transform tf;
  private Transform camTF;
  private PlayerEntity pentity;
  private bool hasPentity;

  [ExposeProperty]
  public float MaxDist {
    get {
      return maxDist;
    }
    set {
      maxDist = value;
      // Keeps the cached square in step, so slowUpdate can compare squared distances without a
      // square root.
      maxDistSqr = MaxDist * MaxDist;
    }
  }

  private void Start() {
    tf = transform;
    camTF = Camera.main.transform;
    maxDistSqr = MaxDist * MaxDist;
    pentity = GetComponent<PlayerEntity>();
    hasPentity = pentity != null;
    if (checkRate > 0) {
      // A checkRate of 0 or less runs the check only once.
      InvokeRepeating("slowUpdate", 0, checkRate);
    } else {
      slowUpdate();
    }
  }

  private void slowUpdate() {
    if (hasPentity && !pentity.isAlive) {
      return;
    }
    bool inRange = (tf.position - camTF.position).sqrMagnitude <= maxDistSqr;
    for (int i = 0; i < objs.Length; i++) {
      objs[i].SetActive(inRange);
    }
    for (int i = 0; i < components.Length; i++) {
      components[i].enabled = inRange;
    }
  }

}

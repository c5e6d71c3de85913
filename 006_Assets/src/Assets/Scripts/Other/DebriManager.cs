/*
 * Pre-creates a fixed pool of physics debris chunks at Start. Each spawnDebri call reuses the next
 * chunk in turn, so the oldest debris is overwritten once the pool wraps. FixedUpdate pushes every
 * awake chunk with extra downward acceleration. When skidChunksEnabled is false the pool is never
 * built, and spawns and extra gravity do nothing.
 */
using UnityEngine;
using Zalritor;

public class DebriManager : MonoBehaviour {

  public static DebriManager s;

  public bool skidChunksEnabled = true;
  public int totalSkidChunks = 64;
  public GameObject skidChunkPrefab;
  public float xtraGrav = 8;
  public float drag;

  private Vector3 gravityDir = Vector3.down;
  private float physicsGravMag;
  private GameObject[] skidChunks;
  private Rigidbody[] rbs;
  private int cSkidChunk;
  private Transform worldTF;

  private void Awake() {
    s = this;
  }

  private void Start() {
    if (!skidChunksEnabled) {
      return;
    }
    physicsGravMag = Physics.gravity.magnitude;
    Transform parentTF = new GameObject("SkidChunks").transform;
    skidChunks = new GameObject[totalSkidChunks];
    rbs = new Rigidbody[totalSkidChunks];
    for (int i = 0; i < skidChunks.Length; i++) {
      skidChunks[i] = Instantiate(skidChunkPrefab);
      skidChunks[i].transform.parent = parentTF;
      // Each chunk is parked at a different depth (9999, 10000, ...) so the parked chunks don't
      // overlap.
      skidChunks[i].transform.position = Vector3.down * (i + 9999f); // Park far below the world
      Rigidbody rb = skidChunks[i].GetComponent<Rigidbody>();
      rb.linearDamping = drag;
      rbs[i] = rb;
      // Sleeping chunks are skipped by FixedUpdate until a spawn moves them.
      rb.Sleep();
    }
  }

  private void FixedUpdate() {
    if (xtraGrav > 0 && rbs != null) {
      // Extra acceleration is xtraGrav times the physics gravity magnitude: 8 × 9.81 gives about
      // 78.5 added to normal gravity.
      Vector3 xtraForce = gravityDir * xtraGrav * physicsGravMag;
      for (int i = 0; i < rbs.Length; i++) {
        if (!rbs[i].IsSleeping()) {
          rbs[i].AddForce(xtraForce, ForceMode.Acceleration);
        }
      }
    }
  }

  public void spawnDebri(Vector3 pos, float sc, Vector3 vel) {
    sc *= 0.2f;
    if (!skidChunksEnabled || skidChunks == null || skidChunks.Length == 0) {
      return;
    }
    // The size is first cut to a fifth, then randomised up to double: an input of 5 becomes 1,
    // then somewhere from 1 to 2.
    sc += Random.value * sc;
    if (GameData.s) {
      sc *= GameData.s.settings.worldScaleCoef;
    }
    if (cSkidChunk >= skidChunks.Length) {
      cSkidChunk = 0;
    }
    skidChunks[cSkidChunk].transform.position = pos;
    skidChunks[cSkidChunk].transform.localScale = new Vector3(sc, sc, sc);
    Rigidbody rb = skidChunks[cSkidChunk].GetComponent<Rigidbody>();
    // Velocity and mass both scale with the final size.
    rb.linearVelocity = vel * sc;
    rb.mass = sc;
    if (Framerate.s) {
      // Skip collisions for debris when the framerate is struggling
      if (Framerate.s.fpsAvg < 50f) {
        rb.detectCollisions = false;
      } else {
        rb.detectCollisions = true;
      }
    }
    cSkidChunk++;
  }
}

using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using Zalritor;

/// <summary>
/// The map's graphics load (on the GameManager object): after the match has started it measures the
/// frame rate and, when it is low, shortens the shadows, thins the terrain details and turns the
/// reflection probes off; then it tells the graphics panel, which lets the player change these.
/// </summary>
public class Optimizer : MonoBehaviour {
  public static Optimizer s;

  public UnityEvent OnOptimizerStarted = new UnityEvent();
  public float[] shadowDistances = { 0, 20, 40, 80, 150, 300 };
  public Terrain t;
  public float maxDetailObjectDensity = 1;
  public GameObject advancedWater, simpleWater;
  public float measureSecs = 3;
  public float lowFps = 30;

  void Awake() {
    s = this;
    if (!t) t = Terrain.activeTerrain;
  }

  public IEnumerator LateStartOptimizer() {
    yield return new WaitForSeconds(measureSecs);
    bool low = Framerate.s != null && Framerate.s.fpsAvg < lowFps;
    QualitySettings.shadowDistance = shadowDistances[low ? 2 : 4];
    if (t) t.detailObjectDensity = low ? maxDetailObjectDensity * 0.5f : maxDetailObjectDensity;
    enableRefProbes(!low);
    OnOptimizerStarted.Invoke();
  }

  public void enableRefProbes(bool enable) {
    foreach (ReflectionProbe probe in FindObjectsOfType<ReflectionProbe>()) probe.enabled = enable;
  }
}

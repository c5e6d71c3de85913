using System.Collections;
using UnityEngine;

namespace Zalritor
{
  /// <summary>
  /// Set a specified timescale while the gameobject is activated.  Restore the original
  /// timescale when deactivated.
  /// </summary>
  public class TimeScale : MonoBehaviour
  {
    public float scaleWhileEnabled = 1f;

    float origScale;

    void Awake()
    {
      origScale = Time.timeScale;
    }

    void OnEnable()
    {
      StartCoroutine(OnEndOfFirstFrame());
    }

    IEnumerator OnEndOfFirstFrame()
    {
      yield return new WaitForEndOfFrame();
      Time.timeScale = scaleWhileEnabled;
    }

    void OnDisable()
    {
      Time.timeScale = origScale;
    }
  }
}

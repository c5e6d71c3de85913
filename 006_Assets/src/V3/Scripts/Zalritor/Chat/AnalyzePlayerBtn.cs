/*
 * Button that runs HackOff.analyze on an assigned player. A click runs it once, while
 * toggleAnalysis switches a coroutine that repeats it every updateInterval seconds and changes the
 * label to match.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor
{
  public class AnalyzePlayerBtn : MonoBehaviour
  {
    Button btn;
    Player player;

    float updateInterval = 5f;

    Coroutine analysisRoutine;
    bool isAnalyzing;


    void Awake ()
    {
      btn = GetComponent<UnityEngine.UI.Button>();

      btn.onClick.AddListener(analyzePlayer);
    }

    /// <summary>
    /// Must be called before any click, because analyzePlayer reads player directly.
    /// </summary>
    public void assignPlayer (Player otherPlayer)
    {
      player = otherPlayer;
    }

    void analyzePlayer()
    {
      player.GetComponent<HackOff>().analyze();
    }
    
    void toggleAnalysis()
    {
      isAnalyzing = !isAnalyzing;

      // The old loop is stopped before a new one starts, so at most one loop runs at a time.
      if (analysisRoutine != null) StopCoroutine(analysisRoutine);
      btn.GetComponentInChildren<Text>().text = isAnalyzing ? "(Analyzing)" : "ANALYZE";
      if (isAnalyzing) analysisRoutine = StartCoroutine(doAnalyzePlayer());
    }

    IEnumerator doAnalyzePlayer ()
    {
      while (isAnalyzing)
      {
        player.GetComponent<HackOff>().analyze();
        yield return new WaitForSeconds(updateInterval);
      }
    }
  }
}

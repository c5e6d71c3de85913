using UnityEngine;

namespace Zalritor
{
  /// <summary>
  /// One racer's results (GameManagerRace keeps one per car, keyed by the owner's actor ID, and sorts them by rank
  /// into the finish list). 999 is the rank of a car that has not finished.
  /// </summary>
  public class CarInfo : MonoBehaviour
  {
    public int actorID;
    public int killsWon;
    public int rankWon = 999;
    public double rankWonElapsedTime;
    public int xpEarned;
    public int curXP;
    public int curLevel;
    public string nickname;
    public bool isBot;
    public bool isClient;
  }
}

using System.Collections.Generic;
using UnityEngine;
using Zalritor;

/// <summary>
/// A finish area: the race's finish line (GameManagerRace places it at the start of the path) and a winning base's
/// fireworks. finish() lights its fireworks (its child objects), reset() puts them out.
/// In a race it also follows every racing car along the path (curPathNum, cPathsMetCurLap, goalPathNum) and counts
/// a lap when a car drives into it having passed every point of the path; a car past the last lap has finished:
/// the client's car reports it through its NetCar (rankWon), a bot's car is ranked where the bots run (rankWonBot).
/// </summary>
public class FinishBox : MonoBehaviour
{
  public float pathPointRadius = 30f;   // how near a car must come to a path point to pass it

  readonly HashSet<mgCar> finishedCars = new HashSet<mgCar>();

  public void finish()
  {
    foreach (Transform child in transform)
      child.gameObject.SetActive(true);
  }

  public void reset()
  {
    foreach (Transform child in transform)
      child.gameObject.SetActive(false);
    finishedCars.Clear();
  }

  bool isRacing
  {
    get { return GameManagerRace.s != null && Game.s.gameState == GameState.Racing && Paths.s != null && Paths.s.points.Count > 0; }
  }

  void FixedUpdate()
  {
    if (!isRacing)
      return;
    List<Point> points = Paths.s.points;
    foreach (Player player in Game.s.getAllPlayers())
    {
      mgCar car = player.drivingCar;
      if (!car)
        continue;
      int next = (car.curPathNum + 1) % points.Count;
      if ((car.tf.position - points[next].position).sqrMagnitude <= pathPointRadius * pathPointRadius)
      {
        car.curPathNum = next;
        car.cPathsMetCurLap++;
      }
      car.goalPathNum = (car.curPathNum + 1) % points.Count;
    }
  }

  void OnTriggerEnter(Collider col)
  {
    if (!isRacing)
      return;
    mgCar car = col.GetComponentInParent<mgCar>();
    if (!car || !car.hasPlayer || finishedCars.Contains(car) || car.cPathsMetCurLap < Paths.s.points.Count - 1)
      return;
    car.cPathsMetCurLap = 0;
    car.curLap++;
    if (car.curLap <= GameManagerRace.s.totalLaps)
      return;

    finishedCars.Add(car);
    NetCar netCar = car.GetComponent<NetCar>();
    if (!netCar)
      netCar = car.player.GetComponent<NetCar>();
    if (car.player.isClient)
      netCar.rankWon();
    else if (car.player.isBot && (Game.isSinglePlayer || PhotonNetwork.isMasterClient))
      netCar.rankWonBot(car.player.photonID);
  }
}

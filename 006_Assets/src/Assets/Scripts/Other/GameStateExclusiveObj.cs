using System.Collections.Generic;
using UnityEngine;
using Zalritor;

/// <summary>
/// Enables the object when the game's current state or the netstatus matches.
/// </summary>
public class GameStateExclusiveObj : MonoBehaviour {

  public GameObject exclusiveObj;
  [SerializeField]
  List<GameState> includeStates = new List<GameState>();
  [SerializeField]
  List<GameState> excludeStates = new List<GameState>();

  [SerializeField]
  [Space(20)]
  List<NetStatus> includeNetStatus = new List<NetStatus>();
  [SerializeField]
  List<NetStatus> excludeNetStatus = new List<NetStatus>();

  private void Awake() {
    if (exclusiveObj == null) {
      exclusiveObj = gameObject;
    }
    Game.OnGameStateChanged += gameStateChanged;
    NetworkStatus.onStatusChange += netStatusChanged;
  }

  private void gameStateChanged(GameState newState) {
    bool state = true;
    if (includeStates.Count > 0 && !includeStates.Contains(newState)) {
      // Disable if new state isn't in the includeStates collection
      state = false;
    } else if (excludeStates.Contains(newState)) {
      // Disable if new state is in the excludedStates collection
      state = false;
    }
    exclusiveObj.SetActive(state);
  }

  private void netStatusChanged(NetStatus newNetStatus) {
    if (exclusiveObj == null) {
      print("NULL: " + exclusiveObj);
      return;
    }
    if (excludeNetStatus.Contains(newNetStatus)) {
      exclusiveObj.SetActive(false);
    }
    if (includeNetStatus.Contains(newNetStatus)) {
      exclusiveObj.SetActive(true);
    }
  }

  private void OnDestroy() {
    Game.OnGameStateChanged -= gameStateChanged;
    NetworkStatus.onStatusChange -= netStatusChanged;
  }
}

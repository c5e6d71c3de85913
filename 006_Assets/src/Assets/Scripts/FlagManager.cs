/*
 * Keeps one shared instance that tracks the blue and red flags and a list of candidate flag spawn
 * positions, read once in Awake from the children of the scene object named by
 * flagSpawnsParentName. Start subscribes to the game-start event. When the game starts, any spawn
 * indices stored in the network room are copied in. The flags are then moved to those spawns and
 * attached to their bases in capture-the-flag mode, or deactivated in any other mode.
 * GetFlagPosNum chooses a spawn index for a team, and dropAllFlags forwards a drop to both flags.
 * flagBlue and flagRed are not serialized, so they must be assigned before the game starts.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Zalritor {

  public class FlagManager : MonoBehaviour {

    public static FlagManager s;
    [System.NonSerialized] public Flag flagBlue;
    [System.NonSerialized] public Flag flagRed;
    private List<Vector3> spawns = new List<Vector3>();
    /// <summary>
    /// -1 means no spawn chosen; HandleGameStarted then leaves the flag where it is.
    /// </summary>
    [System.NonSerialized] public int curPosNumRed = -1; // Only used for ai
    [System.NonSerialized] public int curPosNumBlue = -1; // Only used for ai
    public string flagSpawnsParentName = "FlagSpawns";

    private Transform flagSpawnsTF;
    private bool hasMultiSpawns;

    private void Awake() {
      s = this;
      // Preload FlagSpawns in List `spawns`
      flagSpawnsTF = GameObject.Find(flagSpawnsParentName)?.transform;
      // If no spawn parent is found, spawns stays empty and the flags keep their scene-placed
      // positions.
      hasMultiSpawns = flagSpawnsTF != null;
      if (hasMultiSpawns) {
        foreach (GameObject posGO in flagSpawnsTF.GetAllChildren()) {
          spawns.Add(posGO.transform.position);
        }
      }
    }

    private void Start() {
      GameManager.s.OnGameStarted.AddListener(HandleGameStarted);
    }

    public Flag getFlagNamed(string name) {
      if (name == flagBlue.teamNameTxt) {
        return flagBlue;
      } else if (name == flagRed.teamNameTxt) {
        return flagRed;
      } else {
        return null;
      }
    }

    private void HandleGameStarted() {
      print(this + " HandleGameStarted");
      // Both room properties are unboxed as int, so they must have been stored as int values.
      if (Game.isMultiplayer && PhotonNetwork.room.CustomProperties["flagPosNum_red"] != null) {
        curPosNumRed = (int)PhotonNetwork.room.CustomProperties["flagPosNum_red"];
        curPosNumBlue = (int)PhotonNetwork.room.CustomProperties["flagPosNum_blue"];
      }
      if (Game.arenaMode == ArenaMode.CaptureTheFlag) {
        // A flag moves only when spawn positions exist and its index has been set (0 or more).
        // updateStartPos runs after any move, so it sees the chosen spawn position.
        if (hasMultiSpawns && curPosNumRed >= 0) flagRed.tf.position = spawns[curPosNumRed]; // the room's chosen flag spawns
        if (hasMultiSpawns && curPosNumBlue >= 0) flagBlue.tf.position = spawns[curPosNumBlue];
        flagRed.updateStartPos();
        flagBlue.updateStartPos();
        flagRed.attachToBase("Start()");
        flagBlue.attachToBase("Start()");
      } else {
        flagRed.gameObject.SetActive(false);
        flagBlue.gameObject.SetActive(false);
      }
    }

    /// <summary>
    /// Provides FlagPosNum for a specific teamName
    /// </summary>
    public int GetFlagPosNum(TeamName teamName) {
      if (!Game.s.hasClient) { // Let's Process First Cases (SandboxMode/No Rnd Connected) -Avoids Rnd Photon Connection Allocation-
        if (teamName == TeamName.Red) {
          // Stores whatever rndExclude returns for the 0..spawns.Count range, so later calls pass
          // the previously chosen index back in.
          curPosNumRed = curPosNumRed.rndExclude(0, spawns.Count);
          return curPosNumRed;
        } else if (teamName == TeamName.Blue) {
          curPosNumBlue = curPosNumBlue.rndExclude(0, spawns.Count);
          return curPosNumBlue;
        } else {
          return 0; // Defaults to First Spawn (GREEN: SandboxMode)
        }
      } else { // Find the best spawn with multiplayer connection enabled
        Dictionary<int, float> distDict = new Dictionary<int, float>();
        List<PlayerEntity> activePlayers = Game.s.client.getTeammates();
        // The local player's entity is added to the teammate list so its distance also counts.
        activePlayers.Add(Game.s.client.curEntity);
        for (int i = 0; i < spawns.Count; i++) {
          Vector3 curSpawn = spawns[i];
          float summDistsToPlayers = 0;
          foreach (PlayerEntity activePlayer in activePlayers) {
            // Null entities, entities without a transform and dead players add nothing, so a
            // spawn's sum covers only living players.
            if (activePlayer && activePlayer.tf != null && activePlayer.isAlive) {
              float distance = Vector3.Distance(curSpawn, activePlayer.tf.position);
              summDistsToPlayers += distance;
            }
          }
          distDict.Add(i, summDistsToPlayers);
        }
        // Picks the spawn whose summed distance is largest. On a tie, the right-hand pair wins.
        // For example, sums {0:10, 1:30, 2:30} give index 2 when enumerated in that order.
        return distDict.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
      }
    }

    public void dropAllFlags(string cause) {
      flagBlue.drop("dropAllFlags: " + cause);
      flagRed.drop("dropAllFlags: " + cause);
    }
  }
}

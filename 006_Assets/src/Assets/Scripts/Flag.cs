using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
  /// <summary>
  /// Pure CTF gate logic, unit-testable without Photon or Unity scene state.
  /// </summary>
  public static class FlagCaptureGuard {

    public static bool IsActiveFlagState(GameState state) {
      return state == GameState.Battle;
    }

    public static bool ShouldAttemptTriggerGrab(PlayMode playMode, bool isAlive, bool canGrabFlag, string colliderName, string enemyTeamName) {
      if (playMode != PlayMode.Arena) return false;
      if (!isAlive || !canGrabFlag) return false;
      if (string.IsNullOrEmpty(colliderName) || string.IsNullOrEmpty(enemyTeamName)) return false;
      // E.g. enemy team "red" matches only a collider named "flag-red".
      return colliderName == "flag-" + enemyTeamName;
    }

    public static bool CanGrabFlag(GameState state, PlayerEntity entity, Flag flag) {
      if (!IsActiveFlagState(state)) return false;
      if (entity == null || entity.player == null || flag == null) return false;
      if (!entity.isAlive || entity.flagAttached != null) return false;
      if (flag.isAttachedToPentity || !flag.attachedToBase) return false;
      return flag.teamNameTxt == entity.player.enemyTeamName;
    }

    public static bool CanScoreFlag(GameState state, PlayerEntity entity, Flag flag) {
      if (!IsActiveFlagState(state)) return false;
      if (entity == null || entity.player == null || flag == null) return false;
      // Both links must agree: the entity holds this flag and the flag names this entity as owner.
      return entity.flagAttached == flag && flag.ownerPentity == entity;
    }

    public static bool RoomAllowsFlagGrab(string roomOwnerPhotonId, Player grabPlayer) {
      // A room with no owner id allows any grab.
      if (string.IsNullOrEmpty(roomOwnerPhotonId)) return true;
      return RoomOwnerMatches(roomOwnerPhotonId, grabPlayer);
    }

    public static bool RoomOwnerMatches(string roomOwnerPhotonId, Player player) {
      if (player == null) return false;
      int ownerId;
      // An owner id that is not a number never matches any player.
      if (!int.TryParse(roomOwnerPhotonId, out ownerId)) return false;
      return ownerId == player.photonID;
    }
  }

  public class Flag : MonoBehaviour {

    public TeamName teamName;
    [HideInInspector] public string teamNameTxt;
    private GameObject homeBase; // Find who is the parent (homeBase) teamName, this will be the equivalent of the basePos
    private int deliverTimout = 200; // Time (in seconds) a player has to deliver the flag back to it's basePos
    public GameObject icon; // Icon representing the flag on the map
    [HideInInspector] public PlayerEntity ownerPentity;
    [HideInInspector] public Transform tf;
    private Game g;
    private Transform startTrans; // Flag's initial local transform (initial position)
    public float grabScaleCoef = 0.5f;
    private bool hideTrailWhileGrabbed = true;
    [HideInInspector] public bool attachedToBase;

    [SerializeField] private MeshRenderer clothRenderer;
    private Material clothMaterial;
    private GameObject trailFX;
    private float cUpForGrabs;
    private Collider grabCol;
    private Camera cam;

    public bool isAttachedToPentity {
      get {
        return ownerPentity != null;
      }
    }

    private void Awake() {
      g = Game.s;
      cam = Camera.main;
      tf = transform;

      // Lowercase so it matches enemyTeamName and the "carryFlag-" and "flag-" names, e.g. Blue
      // becomes "blue".
      teamNameTxt = teamName.ToString().ToLower();
      grabCol = GetComponent<Collider>();
      clothMaterial = clothRenderer.material;
      startTrans = tf.Copy();

      if (tf.Find("Trail") != null) {
        trailFX = tf.Find("Trail").gameObject;
      }

      homeBase = tf.root.gameObject;

      // Register FlagManager instance registry
      if (teamName == TeamName.Blue) {
        FlagManager.s.flagBlue = this;
      } else if (teamName == TeamName.Red) {
        FlagManager.s.flagRed = this;
      }
    }

    public void updateStartPos() {
      // Later returns to base go to this pose.
      startTrans.position = tf.position;
      startTrans.rotation = tf.rotation;
    }

    private void FixedUpdate() {
      if (ownerPentity != null) {
        if (!grabCol.enabled) { // Collider is true at the moment in which the flag has been dropped
          // Sums fixed steps, so with deliverTimout 200 and a 0.02 s step the flag returns after
          // about 10000 steps.
          cUpForGrabs += Time.fixedDeltaTime;
          if (cUpForGrabs > deliverTimout) {
            // Let's return the flag because it has reached it's timeout to be delevered
            if (g.hasClient && ownerPentity.player.enemyTeamName == g.client.enemyTeamName) { // Inform only if owner is enemy
              g.inform(ownerPentity.player.enemyTeamName + " Flag has Returned To Base!");
            }
            if (ownerPentity.player.isClient) {
              // The message shows 2 seconds after the flag has already returned.
              Invoke("informDeliverTimeout", 2);
            }
            drop("Deliver Timeout");
          }
        }
      }
    }

    private void informDeliverTimeout() {
      g.inform("You failed to deliver the Flag within " + deliverTimout + " seconds!");
    }

    private void LateUpdate() {
      if (Game.arenaMode != ArenaMode.CaptureTheFlag) { return; }

      if (ownerPentity) {
        tf.position = ownerPentity.tf.position; // Allow flag follow the owner while it is attached
        tf.rotation = ownerPentity.tf.rotation;
        // Translate runs in local space after the rotation is copied, so flagPos is an offset
        // relative to the owner's facing.
        tf.Translate(ownerPentity.flagPos); // Bring flag to a more comfortable place for other players to see
        if (ownerPentity.player.isClient && CarCam.s.viewModeCockpit) {
          tf.Translate(0, 10, 0);
        }
      }
    }

    /// <summary>
    /// Attaches Flag to Entity
    /// </summary>
    /// <param name="pentity">Player Entity</param>
    public void attachTo(PlayerEntity pentity, string cause) {
      db.log(teamNameTxt + " FLAG: attachTo: " + pentity.player.nickname + "  CAUSE: " + cause);
      if (isAttachedToPentity) {
        // Let's remove from previous owner
        if (ownerPentity == pentity) { // From the same player
          db.log("OOPS! Already attached to: " + pentity.player.nickname);
          return;
        } else {
          // drop sends the flag to its base and sets attachedToBase, which the assignments below
          // undo for the new owner.
          drop("Flag>AttachTo(): Replacing Current Owner: " + ownerPentity.player.nickname + " CAUSE: " + cause);
        }
      }
      string msgTxt = pentity.player.nickname + " grabbed " + teamNameTxt + " flag!";
      g.inform(msgTxt, 1);

      ownerPentity = pentity;
      attachedToBase = false;
      // Restarts the delivery timer counted in FixedUpdate for the new owner.
      cUpForGrabs = 0;
      // A disabled collider marks the flag as carried; FixedUpdate counts time only while it stays
      // disabled, and attachToBase turns it back on.
      grabCol.enabled = false;
      pentity.flagAttached = this;

      // Scale is relative to the start scale, e.g. 0.5 halves it.
      tf.localScale = startTrans.localScale * grabScaleCoef;

      if (pentity.player.isClient) {
        if (pentity.player.soldier) { // if Soldier
          cam.transform.Find("carryFlag-" + teamNameTxt).gameObject.SetActive(true);
        } else {
          // Only alpha changes; the cloth keeps its colour.
          clothMaterial.color = new Color(clothMaterial.color.r, clothMaterial.color.g, clothMaterial.color.b, 0.2f);
        }
        if (hideTrailWhileGrabbed && trailFX != null) { // Disables local FX because the flag will be green anyway
          trailFX.SetActive(false);
        }
      } else {
        clothMaterial.color = new Color(clothMaterial.color.r, clothMaterial.color.g, clothMaterial.color.b, 0.2f);
        if (hideTrailWhileGrabbed && trailFX != null) { // Enables trailFX because it will be red/blue not green
          trailFX.SetActive(true);
        }
      }
      icon.SetActive(!pentity.player.isClient); // shows the soldier a bigger flag, not the red/blue icon

      if (ownerPentity.player.isClient) {
        if (ownerPentity.player.soldier) { // if Soldier
          cam.transform.Find("carryFlag-" + teamNameTxt).gameObject.SetActive(true);
        }
        if (Game.isMultiplayer) {
          ownerPentity.player.netPlayer.grabFlag(teamNameTxt);
        }
      }
    }

    /// <summary>
    /// Attaches Flag to Base
    /// </summary>
    public void attachToBase(string cause) {
      db.log(teamNameTxt + " FLAG AttachToBase: " + homeBase.name + " CAUSE: " + cause);

      if (isAttachedToPentity) {
        drop("Dropping from player and Attaching to Base because: " + cause);
      }

      icon.SetActive(true);
      if (hideTrailWhileGrabbed && trailFX != null) { // Let's enable trail FX because we are green
        trailFX.SetActive(true);
      }
      clothMaterial.color = new Color(clothMaterial.color.r, clothMaterial.color.g, clothMaterial.color.b, 1f);
      attachedToBase = true;
      tf.position = startTrans.position;
      tf.rotation = startTrans.rotation;
      tf.localScale = Vector3.one;
      GetComponent<Collider>().enabled = true;
    }

    /// <summary>
    /// Drops Flag from owner and Attach it to Base
    /// </summary>
    public void drop(string cause) {
      // Sends the flag home even when it has no owner, so calling drop on a flag at its base only
      // re-applies the at-base state.
      db.log(teamName + "Flag Drop from owner: " + ownerPentity?.player?.nickname + "  CAUSE: " + cause);
      if (ownerPentity != null) { // There's an owner? Let's remove this Flag from "him"
        ownerPentity.flagAttached = null;
        ownerPentity.prevFlagDroppedTime = Time.time;
        if (ownerPentity.player.isClient) {
          if (ownerPentity.player.soldier) { // if Soldier
            cam.transform.Find("carryFlag-" + teamNameTxt).gameObject.SetActive(false);
          }
          if (Game.isMultiplayer) {
            ownerPentity.player.netPlayer.dropFlag(teamNameTxt);
          }
        }
        // Must be cleared before the attachToBase call below: attachToBase calls drop again while
        // an owner is set, so keeping the owner here would recurse without end.
        ownerPentity = null;
      }
      attachToBase("AttachToBase: " + cause);
    }
  }
}

using System;
using System.Collections;
using UnityEngine;
using Zalritor;

namespace Zalritor {
[RequireComponent(typeof(AudioSource))]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(SphereCollider))]
public class SoccarBall : MonoBehaviour {
	/// <summary>
	/// Assigned in Awake, so the last ball to wake is the one other scripts reach.
	/// </summary>
	public static SoccarBall s;	// singleton
	public Transform tf {get; private set;}
	public SphereCollider col {get; private set;}

	Vector3 updatePos = Vector3.zero;
	public float scoreTimeDur=5;
	public GameObject[] explodePrefabs;
	public AudioClip[] bounceSounds;
	AudioSource asrc;
	public Vector3 hitGoalPos {get; private set;}
	public Vector3 futureBouncePos {get; private set;}
	public float goalZ = 209;
	public float lerpRate=1;

	float hitGoalTime;	// time of last goal hit

	public Player lastTouchedBy {get; set;}
	Player lastTouchedByRed;	// keep track for client games 'who is  touching the ball' for goal cause
	Player lastTouchedByBlue;

	public Rigidbody rb {get; private set;}

	Vector3 startPos;
	bool lastTouchedByBot;
	public bool inGoalMode{get; private set;}
	public event Action onGoal=()=>{};
	public event Action onNextRound=()=>{};

	bool invokingResetGoalRound;

	int cRound;

    void Awake() {
		s = this;
		asrc = GetComponent<AudioSource>();
		rb = GetComponent<Rigidbody>();
		tf = transform;
		col = GetComponent<SphereCollider>();
		// Captured once; lockBall and resetGoalRound always return the ball here.
		startPos = tf.position;
    }

	// called on goal area trigger enter.  (provided because of display-on-mobile mouse issues)
	public void hitClosestGoal() {
		// The z >= 0 half, including z = 0, counts as the Blue goal, matching the +goalZ check in
		// FixedUpdate.
		if (tf.position.z >= 0) {
			hitGoal(TeamName.Blue);
		} else {
			hitGoal(TeamName.Red);
		}
	}

	// called from other scripts where game state is known
	public void hitGoal(TeamName goalColor, Vector3? goalPos=null) {
		print("hitGoal: " + goalColor.ToString());
		print("Game.s.gameState=" + Game.s.gameState.ToString());
		if (Game.s.gameState==GameState.Results) return;

		print("inGoalMode=" + inGoalMode.ToString());
		// inGoalMode stays true until resetGoalRound, so only one goal is scored per round.
		if (inGoalMode) return;

		goalPos = goalPos ?? tf.position;	// set if arg not set to transform pos, for trigger hits

		hitGoalPos = goalPos.Value;
		inGoalMode = true;
		startInvokeResetGoalRound();
		onGoal();
		hitGoalTime = Time.time;
		print("EXPLODE!  hitGoal: " + goalColor.ToString());
		// The explosion spawns at the ball's goal position before lockBall moves it back to
		// startPos.
		Instantiate(explodePrefabs[0], tf.position, Quaternion.identity);

		if (Game.isSinglePlayer) {
			Game.s.startGameState(GameState.GoalWon);
		} else {
			Player p;

			// fix should ball keep track of team for this, it should be available on all games.
			// assume ball in red goal
			if (goalColor==TeamName.Red) {
				p = lastTouchedByBlue;
			} else {
				p = lastTouchedByRed;
			}

			if (p && p.isBot) {	// BOT WON
				BotManager.s.goalWon(p.curEntity);	// the victorious bot still alive?
			} else if (BotManager.s.isActive && p==null) {		// include pragmatic scenario; nobody was last to touch, but it was the host, so it must be our goal. (can the host really 'own goals'?)
				Game.s.addTeamGoal(Game.s.client.teamNameEnum);
			} else if (p==null || p && !p.isClient) {	// CLIENT LOST (assume client in side of field where ball hit)
				if (lastTouchedBy && lastTouchedBy.isClient) {	// we need to remote rpc to teammates and clear up goal display delay
					Game.s.client.netPlayer.goalLose();
				}
			} else if (p && p.isClient) {		// CLIENT WON
				Game.s.client.netPlayer.goalWon();
			}
		}

		lockBall();
	}

	void lockBall() {
		rb.velocity = Vector3.zero;
		tf.position = startPos;
		rb.position = tf.position;
		rb.isKinematic = true;
	}

	// move to game state manager
	public void startInvokeResetGoalRound() {
		if (!invokingResetGoalRound) {
			invokingResetGoalRound=true;
			print("invokingResetGoalRound in: " + scoreTimeDur.ToString() + " secs");
			// Invoked by method name, so renaming resetGoalRound would silently stop rounds from
			// resetting. The flag allows only one pending call.
			Invoke("resetGoalRound", scoreTimeDur);
		} else {
			print("Already invokingResetGoalRound");
		}
	}

	public void resetGoalRound() {
		cRound++;
		print("SoccarBall: resetGoalRound! "+cRound.ToString());

		invokingResetGoalRound = false;
	    inGoalMode=false;
		rb.isKinematic = false;
	    tf.position = startPos;

	    rb.velocity = Vector3.zero;
	    rb.angularVelocity = Vector3.zero;
		lastTouchedBy=null;

		lastTouchedByBlue=null;
		lastTouchedByRed=null;

		if (Game.s.hasClient) {
			Game.s.client.drivingCar.beginNextSoccarRound();	// in development, assumes nonactive car has nonactive weapons etc
			foreach(Player bot in BotManager.s.bots) {
				bot.drivingCar.beginNextSoccarRound();
			}
		}

		print("Game.s.otherPlayers.Count = " + Game.s.otherPlayers.Count.ToString());
		// since room creators get reset, but don't get goal first time through; server is client in headless mode.
		if (cRound > 1 || Game.isSinglePlayer || (PhotonNetwork.room != null && PhotonNetwork.room.PlayerCount == 1)) {
			GameManager.s.startCountdownToNextCarRound();
		}

		onNextRound();
	}

	void OnCollisionExit(Collision collision){
		if (BotManager.s.isActive) {
			predictBall(5);
		}

		Rigidbody rb = collision.rigidbody;

		// Relative speed is divided by 100 and clamped, so speeds under 20 play no sound. With 5
		// clips, speed 60 gives index round(4*0.6)=2 at volume 0.6.
		float bounceAmt = Mathf.Clamp01(collision.relativeVelocity.magnitude / 100);

		if (bounceAmt >= 0.2f) {
			int idx = Mathf.RoundToInt((bounceSounds.Length-1) * bounceAmt);
			asrc.PlayOneShot(bounceSounds[idx], bounceAmt);
		}

		// bind to player entity
		Player player = null;
		if (rb != null) {
			player = rb.GetComponent<PlayerEntity>().player;
			if (player.isClient) {
				lastTouchedBy = player;
				reportClientTouch();
			} else if (player.isBot) {
				reportBotTouch(player);
			}
		}
	}

	public void reportBotTouch(Player bot) {
		assignToucher(bot);
	}

	// server only, clients still get ball velocity from RPC
	public void clientBulletHit() {
		reportClientTouch();
	}

	float timeOfClientTouchReport = 0;
	public void reportClientTouch() {

		timeOfClientTouchReport = Time.time;
		assignToucher(Game.s.client);
		if (Game.isMultiplayer) {
			Game.s.client.netPlayer.touchBall(rb.velocity, rb.angularVelocity, rb.position);		// send remote to all clients
		}
	}

	public void assignToucher(Player touchedBy) {
		lastTouchedBy = touchedBy;

		if (touchedBy.teamNameEnum==TeamName.Red) {
			lastTouchedByRed = touchedBy;
		} else if (touchedBy.teamNameEnum==TeamName.Blue) {
			lastTouchedByBlue = touchedBy;
		}

		// assign updates master client
		// get room prop setting from everybody, so when we become master they will have current setting in hand.
			lastTouchedByBot = lastTouchedBy.isBot;
			if (PhotonNetwork.isMasterClient && ((Hashtable)PhotonNetwork.room.CustomProperties)["SoccarBallToucher"]!=null) {
				GameManager.s.setMyRoomProp("SoccarBallToucher", touchedBy.photonID);	// do once - or it will loop over itself.
			}
	}

	// bounce needs more work (need all colliders).  this is to predict for bots, presently only.
	Vector3 predictBall(float projectTime, int skipFrames=4) {
		// in case you miss a surface, raycast instead of overlap spheres each step size.

		float stepSize = Time.fixedDeltaTime * skipFrames;	// overstep could cause object to pass through

		// With fixedDeltaTime 0.02 and skipFrames 4 the step is 0.08; projectTime 4 gives 50
		// steps.
		if (projectTime < stepSize/2) {
			db.p("projectTime is not greater than stepSize/2 : " + ((stepSize/2).ToString()));
			return rb.position;
		}

		int cFrames = Mathf.RoundToInt(projectTime/stepSize);	// number of frames to project

		Vector3 pos = rb.position;
		Vector3 initPos = pos;

		Vector3 vel = rb.velocity;
		float drag = rb.drag;
		float timeSum=0;
		for (int i=0;i < cFrames; i++) {

			vel += Physics.gravity * stepSize;		// Add gravity to the velocity
    		// First-order drag per step, applied after gravity.
    		vel *= ( 1f - stepSize*drag);			// Reduce velocity for drag
    		pos += vel * stepSize;

			if (pos.y < col.radius) {	// u-g
				pos = pos.newY(col.radius);
			}

			// spherecast - col is radius/sphere; hitBall just verifying
			RaycastHit hitBall;
			float dist = (initPos - pos).magnitude;
			Ray ray = new Ray(initPos, (pos-initPos).normalized);
			// Sweeps only from the previous step's end. It stops at the first surface, recording
			// the contact as futureBouncePos, and returns the step endpoint rather than the
			// contact point.
			if (Physics.SphereCast(ray, col.radius, out hitBall, dist, 1<<LayerMask.NameToLayer("Ground") | 1<<LayerMask.NameToLayer("Default")) ) {
				vel = Vector3.Reflect(vel, hitBall.normal);
				futureBouncePos = hitBall.point;
				break;
			}

			timeSum += stepSize;
			initPos = pos;
		}

		return pos;
	}

	void stayAboveGround() {
		if (rb.position.y < col.radius) {	// catch under ground
			rb.position = rb.position.newY(col.radius);
		}
	}

	// sync first time after client is in driver's seat.
	public void updatePhysics(Vector3 vel, Vector3 angVel, Vector3 pos, float latency) {
		if (Game.s.gameState == GameState.Battle) {
			rb.isKinematic=false;
		} else {
			lockBall();	// important to lock the ball.
			return;
		}

		// more control when not master; masterControlsTouch in mind
		if (Time.time - timeOfClientTouchReport < 1) {
			updatePos=Vector3.zero;
			return;
		}
		rb.velocity = vel;
		rb.angularVelocity = angVel;
		updatePos=pos;
	}

	int cFixedUpdate;
    void FixedUpdate() {
		if (Game.s.gameState == GameState.Battle) {
			rb.isKinematic=false;
		} else {
			lockBall();	// important to lock the ball.
			return;
		}

		cFixedUpdate++;

		// update position from remote root
		if (updatePos != Vector3.zero) {	// check instead of bool - if bool set, it's values have passed
			// Beyond 100 units it snaps; otherwise each step closes lerpRate*fixedDeltaTime of the
			// gap, e.g. 2% with rate 1 and a 0.02 step.
			if ( (updatePos - rb.position).magnitude > 100.0f) {	// if v distant, jump straight to the remote position
				db.p("forcing pos");
				rb.position = updatePos;
			} else {
				rb.position = Vector3.Lerp(rb.position, updatePos, lerpRate*Time.fixedDeltaTime);
			}
		}

		// Room properties are checked only every 10th fixed step.
		if (!lastTouchedByBot && cFixedUpdate % 10 == 0 && PhotonNetwork.room != null && ((Hashtable)PhotonNetwork.room.CustomProperties)["SoccarBallToucher"]!=null) { // check network
			int toucherPhotonID = (int)((Hashtable)PhotonNetwork.room.CustomProperties)["SoccarBallToucher"];	// will remote hold touching perm.
			if (toucherPhotonID != 0) {
				// When this client holds the toucher id, it drops the remote target and broadcasts
				// its own ball state instead.
				if (toucherPhotonID == Game.s.client.photonID) {	// master assigned
					updatePos = Vector3.zero;
					Game.s.client.netPlayer.photonView.RPC("RPCUpdateBallAccordingToMasterToucher", PhotonTargets.Others, rb.velocity, rb.angularVelocity, rb.position);	//.  all clients parse this
				} else {
					Player toucher = Game.s.getPlayerWithPhotonID(toucherPhotonID);
					if (toucher == null) {
						db.p("toucherPhotonID doesn't exist:" + toucherPhotonID.ToString());
					} else {
						if (lastTouchedBy != toucher) {
							assignToucher(toucher);		// if master, may be able to skip
						}
					}
				}
			}
		}


		stayAboveGround();

		if (cFixedUpdate % 8 == 0) {
			RaycastHit hitBall;
			Vector3 ppos = Vector3.up;		// pivot pos; for larger view
			Vector3 dir = tf.position - ppos;
			if ( Physics.Raycast(ppos, tf.position, out hitBall, dir.magnitude, 1<<LayerMask.NameToLayer("Ground")) ) {
				tf.position = hitBall.point + (ppos - tf.position).normalized * col.radius;
				db.p("Out of bounds!  Hit: " + hitBall.collider.gameObject.name);
			}
		}
		if (tf.position.z <= -goalZ) {
			// Goals caused by other humans' touches are left to their own machines; this client
			// scores only with no toucher, a bot or itself.
			if (lastTouchedBy == null || lastTouchedBy.isBot || lastTouchedBy.isClient) {	// record goal from client of action
				hitGoal(TeamName.Red);
			}
		} else if (tf.position.z >= goalZ) {
			if (lastTouchedBy == null || lastTouchedBy.isBot || lastTouchedBy.isClient) {
				hitGoal(TeamName.Blue);
			}
		}
	}

}	// SoccarBall

} //Zalritor

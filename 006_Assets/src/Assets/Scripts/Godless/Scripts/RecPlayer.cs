/*
 * Debug display for a player's network states. addState appends each state to a list while
 * recording is on. It then prints position, speed, angular speed, aim point and driving inputs to
 * the debug log, and draws a line from the gun's fire point to the aim point.
 */
using UnityEngine;
using System.Collections.Generic;
using Zalritor;

namespace Zalritor {
	[RequireComponent (typeof (Zalritor.Player))]
	public class RecPlayer: MonoBehaviour {
		Player player;
		List<Zalritor.State> states = new List<Zalritor.State>();
		int prevFrame;
		bool isRecording;
		void Awake () {
			player = GetComponent<Player>();
		}
		public void addState (Zalritor.State state) {
			if (isRecording) {
				states.Add(state);
			}
			// The admin console is cleared only for the first state of a new game frame, so states
			// arriving in the same frame stay listed together.
			if (Game.s.cFrame != prevFrame) {
				Admin.s.clearConsole();
				prevFrame = Game.s.cFrame;
			}
			Vector3 stPos = state.pos.ToVector3();
			Vector3 stTarPos = state.aimPos.ToVector3();
			Vector3 stVel = state.vel.ToVector3();
			db.log("==========="+player.nickname+"==============");
			db.log("time: "+state.time);
			db.log("pos: "+stPos);
			db.log("vel: "+stVel.magnitude);
			db.log("angVel: "+state.angVel.ToVector3().magnitude);
			db.log("aimPos: "+stTarPos);
			db.lineFollow(player.photonID, player.curEntity.gun.firePoint.position, stTarPos, 0.1f);
			db.log("throttle: "+state.throttle);
			db.log("engineThrottle: "+state.engineThrottle);
			db.log("steer: "+state.steer);
			db.log("turboActive: "+state.turboActive);
		}
	}
}

using System;
using UnityEngine;

namespace Zalritor
{
	/// <summary>A serializable x/y/z triple (what a recorded State keeps of a Vector3).</summary>
	[Serializable]
	public struct SVector3
	{
		public float x, y, z;

		public SVector3(Vector3 v) { x = v.x; y = v.y; z = v.z; }

		public Vector3 ToVector3() { return new Vector3(x, y, z); }
	}

	/// <summary>One recorded network state of a player (mgNetPlayer streams it, RecPlayer keeps it).</summary>
	[Serializable]
	public struct State
	{
		public int time;
		/// <summary>
		/// rot is a plain triple, so a rotation is stored as three numbers, never as a four-part
		/// quaternion.
		/// </summary>
		public SVector3 pos, rot, vel, angVel, aimPos;
		public float throttle, engineThrottle, steer;
		public bool turboActive;
	}
}

/*
 * Photon network behaviour that declares only an empty public constructor, with no state or logic
 * of its own.
 */
using UnityEngine;

namespace Zalritor {
	public class mgNetBall : Photon.PhotonMonoBehaviour {
		public mgNetBall() {
		}
	}
}

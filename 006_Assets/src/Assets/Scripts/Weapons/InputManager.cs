using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor {
	/// <summary>The local player's fire and aim input (mouse), and the keyboard steering sensitivity.</summary>
	public class InputManager : MonoBehaviour {
		public static InputManager s;

		public float keyboardSteerSensitivity = 1;

		void Awake() {
			s = this;
		}

		public bool GetShooting() {
			return !GameplayInputGate.IsBlockedForCurrentGame && Input.GetMouseButton(0);
		}

		/// <summary>Where the player aims, in screen pixels.</summary>
		public Vector3 GetAimPos() {
			return Input.mousePosition;
		}
	}
}

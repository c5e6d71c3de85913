/*
 * Shows the controls overlay as a modal while onboarding asks for it. The overlay is dismissed
 * when the countdown starts or when the player presses W, A, S, D, Shift, Escape or the left mouse
 * button. Dismissing marks the controls as seen and starts a shrink animation. When the shrink
 * ends, the modal scope is closed and the object is deactivated.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zalritor;
using Zalritor.UI;
using Zalritor.UI.Modal;
using Zalritor.Core.Keys;

namespace Zalritor
{
	public class InstructionsPanel : MonoBehaviour
	{
		/// <summary>
		/// Doubles as state and scale: Dismiss sets it to 1, and Update lowers it by twice
		/// deltaTime, so the shrink lasts about half a second.
		/// </summary>
		private float scaleOut = 0; // 0 - do not scale
									// > 0 -- fading out

		private RectTransform rectTF; // our transform used for scaling
		private UiModalScope instructionsModalScope;

		void Start()
		{
			rectTF = GetComponent<RectTransform>();
		}

		void OnEnable()
		{
			if (!OnboardingState.ShouldShowControlsOverlay)
			{
				// Deactivating here also runs OnDisable, which returns early because no scope is
				// open yet.
				gameObject.SetActive(false);
				return;
			}

			scaleOut = 0;
			if (rectTF)
				rectTF.localScale = Vector3.one;
			OpenInstructionsModal();
		}

		void OnDisable()
		{
			CloseInstructionsModal();
		}


		void Update()
		{
			if (scaleOut == 0)
			{
				// look for close conditions
				if (Game.s.gameState == GameState.Countdown
					|| Input.GetKeyDown(KeyCode.W)
					|| Input.GetKeyDown(KeyCode.S)
					|| Input.GetKeyDown(KeyCode.A)
					|| Input.GetKeyDown(KeyCode.D)
					|| Input.GetKeyDown(KeyCode.LeftShift)
					|| Input.GetMouseButtonDown(0)
					|| Input.GetKeyDown(KeyCode.Escape)
					)
				{
					Dismiss();
				}
			}
			else
			{
				// Fade out
				scaleOut -= Time.deltaTime * 2;
				if (scaleOut > 0)
				{
					rectTF.localScale = new Vector3(scaleOut, scaleOut, scaleOut);
				}
				else
				{
					// The scope is closed first and then set to null. Because of that, the
					// OnDisable triggered by SetActive(false) finds nothing left to close.
					CloseInstructionsModal();
					gameObject.SetActive(false);
				}
			}
		}

		private void Dismiss()
		{
			OnboardingState.MarkControlsSeen();
			scaleOut = 1; // Trigger for fade-out
		}

		private void OpenInstructionsModal()
		{
			if (instructionsModalScope != null && !instructionsModalScope.IsClosed)
				return;

			instructionsModalScope = UiModalScope.Open(
				gameObject,
				UiModalScope.FindUnderlyingCanvasGroups(gameObject),
				null,
				true);
		}

		private void CloseInstructionsModal()
		{
			if (instructionsModalScope == null)
				return;

			// The reference is kept when Close fails and the scope is still open, so a later call
			// can try again.
			if (instructionsModalScope.Close() || instructionsModalScope.IsClosed)
				instructionsModalScope = null;
		}
	}
}

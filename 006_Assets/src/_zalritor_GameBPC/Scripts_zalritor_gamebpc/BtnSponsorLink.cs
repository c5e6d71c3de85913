/*
 * Opens the sponsor site in a browser when this mesh button is released, swapping textures and
 * tints on hover. In Awake, a non-empty sponsor setting replaces the default host, and on that
 * path the button is destroyed in any level numbered above Game.offsetLevelNum.
 */
using UnityEngine;

using Zalritor;

namespace Zalritor
{
	class BtnSponsorLink : MonoBehaviour
	{
		private Game g;
		public Texture btnTexture;
		public Texture btnTextureOV;
		public string levelToLoad;
		public AudioClip soundhover;
		public AudioClip beep;
		public bool QuitButton = false;
		private string parentSiteURL = "zalritorgames.example";

		private bool isEnabled = true;
		public float br = 0.5f;

		void Awake()
		{
			Game.s.setCursor(true);

			if (GameData.s.settings.sponsor.Length > 0)
			{
				parentSiteURL = GameData.s.settings.sponsor;

				if (Application.loadedLevel > Game.offsetLevelNum)
					Destroy(gameObject);
			}
		}

		void Start()
		{
			if (btnTexture)
			{
				GetComponent<Renderer>().material.mainTexture = btnTexture;
			}
			g = Game.s;

			// without a hover texture the button is dimmed until the mouse is over it
			if (!btnTextureOV && GetComponent<Renderer>() != null)
				GetComponent<Renderer>().material.color = new Color(br, br, br);

		}

		void OnMouseEnter()
		{
			if (!isEnabled) return;

			if (soundhover != null)
			{
				GetComponent<AudioSource>().PlayOneShot(soundhover);
			}

			if (btnTextureOV)
			{
				GetComponent<Renderer>().material.mainTexture = btnTextureOV;
			}
			else
			{
				GetComponent<Renderer>().material.color = new Color(1, 1, 1);   // Solid White
			}
		}

		void OnMouseExit()
		{
			if (btnTexture)
			{
				GetComponent<Renderer>().material.mainTexture = btnTexture;
			}
			// Dims on exit even when a hover texture is assigned. After the first hover, the
			// normal texture therefore shows tinted by br.
			GetComponent<Renderer>().material.color = new Color(br, br, br);   // Dimmed
		}
		
		void OnMouseUp()
		{
			if (!isEnabled)
				return;

			// play sound to indicate choice has been made
			if (beep)
			{
				GetComponent<AudioSource>().PlayOneShot(beep);
			}

			if (btnTexture)
			{
				GetComponent<Renderer>().material.mainTexture = btnTexture;
			}

			Application.OpenURL("https://" + parentSiteURL);
		}

	}
}

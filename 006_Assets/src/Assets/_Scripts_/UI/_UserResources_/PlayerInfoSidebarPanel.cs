using UnityEngine;

namespace Zalritor
{
	/// <summary>The in-match player info sidebar on the HUD canvas (CanvasGame.infotags).</summary>
	public class PlayerInfoSidebarPanel : MonoBehaviour
	{
	}
}

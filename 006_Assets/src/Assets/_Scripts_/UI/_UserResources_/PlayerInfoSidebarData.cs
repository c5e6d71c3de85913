/*
 * Plain data for one player's sidebar entry, including team and flag.
 */
namespace Zalritor
{
	public class PlayerInfoSidebarData
	{
		public Player player;

		public string nickname = "";
		public string teamName = "";

		public bool showFlag;

		public bool isClient;
	}
}

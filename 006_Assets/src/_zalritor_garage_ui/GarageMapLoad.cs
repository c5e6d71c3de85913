using UnityEngine;
using UnityEngine.SceneManagement;
using Zalritor.UI;

namespace Zalritor
{
    /// <summary>Leaves the garage for the map chosen in the lobby (the first map when none was chosen), as MainMenu.loadChosenMap does.</summary>
    public static class GarageMapLoad
    {
        public static void RequestChosenMap()
        {
            if (GameData.s.choices.chosenMap == null)
                GameData.s.choices.chosenMap = GameData.s.settings.maps[0];
            string sceneName = GameData.s.choices.chosenMap.name;
            if (Game.s) Game.s.setCursor(true);
            WebGLOverlayVisibility.Apply(sceneName);
            SceneManager.LoadScene(sceneName);
        }
    }
}

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalritor
{
    /// <summary>
    /// Logs the player's notable UI actions, with the scene they happened in and the session time.
    /// </summary>
    public class PlayerActionTracking : MonoBehaviour
    {
        public static PlayerActionTracking s;

        public enum ActionType
        {
            ClickedReturnToLobbyFromGarage,
        }

        private int actionCount;

        private void Awake()
        {
            s = this;
        }

        public void AddAction(ActionType action)
        {
            actionCount++;
            Debug.Log("PlayerActionTracking #" + actionCount + " " + action + " in " + SceneManager.GetActiveScene().name
                      + " at " + Time.realtimeSinceStartup.ToString("0.0") + "s");
        }
    }
}

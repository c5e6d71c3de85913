/*
 * Validates the minimum and maximum level typed for a new room, pushes each to MainMenu.s and
 * writes back whatever value it returns. Both limits are static, so all instances share them.
 * OnEnable resets both to zero, which counts as unset in the cross-checks.
 */
using System.Collections;
using Zalritor;
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
    public class ReqLevelInput : MonoBehaviour {
        protected static int roomMinLevel;
        protected static int roomMaxLevel;

        void OnEnable() {
            roomMinLevel = 0;
            roomMaxLevel = 0;
        }
        public void setRoomMinLevel(InputField inputTxt) {
            if (inputTxt.text.Length > 0 && enabled) {
                StartCoroutine(updateRoomMinLevel(inputTxt));
            }
        }

        /// <summary>
        /// Waits until the frame ends, then reads the text component's displayed text; unparsable
        /// text becomes 0. The minimum is capped at 999 and at the player's own level, e.g. a level
        /// 12 player typing 50 gets 12, and a set maximum below it is raised to match.
        /// </summary>
        IEnumerator updateRoomMinLevel(InputField inputTxt) {
            yield return new WaitForEndOfFrame();

            int.TryParse(inputTxt.textComponent.text, out roomMinLevel);
            if (roomMinLevel >= 0) {
                if (roomMinLevel > 999) {
                    roomMinLevel = 999;
                }
                if (roomMinLevel > phpLogin.curLevel) {
                    roomMinLevel = phpLogin.curLevel;
                }
                if (roomMaxLevel > 0 && roomMinLevel > roomMaxLevel) {
                    roomMaxLevel = roomMinLevel;
                }
            }
            else {
                roomMinLevel = 0;
            }
            roomMinLevel = MainMenu.s.SetRoomMinLevel(roomMinLevel);
            inputTxt.text = roomMinLevel.ToString();
        }
        
        public void setRoomMaxLevel(InputField inputTxt) {
            if (inputTxt.text.Length > 0 && enabled) {
                StartCoroutine(updateRoomMaxLevel(inputTxt));
            }
        }

        /// <summary>
        /// A maximum of zero or less stays 0. Otherwise it is capped at 999 and raised to any set
        /// minimum, e.g. a minimum of 10 with 5 typed gives 10.
        /// </summary>
        IEnumerator updateRoomMaxLevel(InputField inputTxt) {
            yield return new WaitForEndOfFrame();

            int.TryParse(inputTxt.textComponent.text, out roomMaxLevel);
            if (roomMaxLevel > 0) {
                if (roomMaxLevel > 999) {
                    roomMaxLevel = 999;
                }
                if (roomMinLevel > 0 && roomMaxLevel < roomMinLevel) {
                    roomMaxLevel = roomMinLevel;
                }
            }
            else {
                roomMaxLevel = 0;
            }
            roomMaxLevel = MainMenu.s.SetRoomMaxLevel(roomMaxLevel);
            inputTxt.text = roomMaxLevel.ToString();
        }
    }
}

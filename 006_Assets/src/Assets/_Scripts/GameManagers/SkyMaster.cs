/*
 * Keeps an HD on/off flag that switches by itself from the average frame rate after the first 600
 * frames, with a gap between the off and on thresholds. Once the user presses the toggle key, only
 * the key changes it.
 */
using UnityEngine;
using Zalritor.UI.Modal;

namespace Zalritor
{
public class SkyMaster : MonoBehaviour {
    public int forceDisableFramerate = 25;
    public KeyCode toggleKeyHD;

    bool hasToggled;

    bool _isEnabledHD;
    bool isEnabledHD {
        get {
            return _isEnabledHD;
        }
        set {
            _isEnabledHD = value;
        }
    }
  
    void Start () {
       // set to True at first !

       isEnabledHD = true;
    }

    void Update () 
    {
        // With the default 25, HD turns off below 25 fps and back on only above 50, so a rate
        // between the two leaves the flag as it is.
        if (!hasToggled && Game.s.cFrame>600) 
        {
            if (isEnabledHD) {
                if ( Framerate.s.fpsAvg < forceDisableFramerate) {
                    isEnabledHD = false;
                }
            } else {
                if ( Framerate.s.fpsAvg > forceDisableFramerate+25) {
                    isEnabledHD = true;
                }
            }
        }

        if (!GameplayInputGate.IsBlockedForCurrentGame && Input.GetKeyDown(toggleKeyHD)) {
            // Once this is set, the frame-rate switching above stops for the rest of this object's
            // life.
            hasToggled = true;
            isEnabledHD = !isEnabledHD;
        }

	}
}
}

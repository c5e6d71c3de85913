using UnityEngine;

namespace Zalritor
{
    /// <summary>The garage's GO button: drives off to the chosen map unless the chosen car is locked.</summary>
    public class btn_garage_Go : MonoBehaviour
    {
        public void DoGo()
        {
            if (btn_garage_Arrow2.curChoiceLocked) return;
            if (GarageUI.s && GarageUI.s.loadingObj) GarageUI.s.loadingObj.SetActive(true);
            GarageMapLoad.RequestChosenMap();
        }
    }
}

using UnityEngine;
using UnityEngine.UI;

namespace Zalritor
{
    /// <summary>An entity's floating status: its health bar panel and the damage it just took.</summary>
    public class PlayerStatusTag : MonoBehaviour
    {
        public GameObject healthPanelObj;
        public RectTransform healthRect;
        public Text dmgTxt;
        public float dmgShowSecs = 1;

        /// <summary>Shows a health change (a hit) for a moment.</summary>
        public void showDmg(float changeInHealth)
        {
            if (!dmgTxt || changeInHealth >= 0) return;
            dmgTxt.text = Mathf.RoundToInt(changeInHealth).ToString();
            dmgTxt.enabled = true;
            CancelInvoke("hideDmg");
            Invoke("hideDmg", dmgShowSecs);
        }

        void hideDmg()
        {
            if (dmgTxt) dmgTxt.enabled = false;
        }
    }
}

/*
 * Hooks the attached Button's click to clicked in Start; each Update calls init while inited is
 * false.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalritor {
    public class uiColorBtn : MonoBehaviour {
        public int colorID;
        Button btn;
        bool inited;

        void Start() {
            btn = GetComponent<Button>();
            btn.onClick.AddListener(clicked);
        }

        void Update() {
            if (!inited)
                init();
        }

        void init() {

        }
        void clicked() {
        }
    }
}

using UnityEngine;
using UnityEngine.EventSystems;

namespace Zalritor.UI.LinksWebGL {
    /// <summary>Opens <see cref="url"/> when its object is clicked (on WebGL the click is the user gesture the browser needs for a new tab).</summary>
    public class Link : MonoBehaviour, IPointerClickHandler {
        public string url;

        public void OnPointerClick(PointerEventData eventData) {
            if (!string.IsNullOrEmpty(url)) Application.OpenURL(url);
        }
    }
}

// Stand-in for Unity's UI package (uGUI): graphics hold their state; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public partial class Sprite : Object { }

    public partial class Font : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class Canvas : Behaviour
    {
        /// <summary>
        /// This does nothing here; in Unity it runs the pending layout and graphic rebuilds of
        /// every canvas.
        /// </summary>
        public static void ForceUpdateCanvases() { }

        public int sortingOrder { get; set; }
    }

    public partial class CanvasGroup : Behaviour
    {
        /// <summary>
        /// These values are only held here, while in Unity they fade the group's children, block
        /// their interaction and hide them from raycasts.
        /// </summary>
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public partial class RawImage : MaskableGraphic { }

    public partial class Mask : UIBehaviour { }

    public partial class GraphicRaycaster : UIBehaviour { }

    public partial class HorizontalLayoutGroup : UIBehaviour { }

    public partial class ScrollRect : UIBehaviour
    {
        public Scrollbar verticalScrollbar { get; set; }
        public float verticalNormalizedPosition { get; set; }
    }
}

using System;
using System.Collections;
using Zalritor.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalritor
{
    [RequireComponent(typeof(RectTransform))]
    [ExecuteAlways]
    public class GarageNavCanvas : MonoBehaviour
    {
        [Header("Layout")]
        [Tooltip("Diameter (px) of the side arrow buttons.")]
        [SerializeField] float arrowSize = 96f;   // diameter of side buttons (px)
        [Tooltip("Diameter (px) of the centre GO button.")]
        [SerializeField] float goSize = 132f;   // diameter of the GO button (px)
        [Tooltip("Horizontal gap (px) between the GO button and each arrow.")]
        [SerializeField] float gap = 40f;   // hole between GO and each arrow (px)
        [Tooltip("Distance (px) of the row above the bottom edge of the canvas.")]
        [SerializeField] float bottomMargin = 70f;   // row height above bottom (px)

        [Header("Map-load timing")]
        [Tooltip("Delay (s) after pressing GO before the map actually loads (lets the loading overlay + SFX play). Matches the legacy mesh GO button.")]
        [SerializeField] float goLoadDelay = 2.0f;

        [Tooltip("Normal-state button background (e.g. statsBtnMinusNorm).")]
        [SerializeField] Sprite circleNormal;
        [Tooltip("Hover/pressed-state button background (e.g. statsBtnMinusOV).")]
        [SerializeField] Sprite circleHover;

        [Header("Glyphs shown on top of each button")]
        [Tooltip("Arrow glyph (points right). The Previous button uses a horizontally-flipped copy.")]
        [SerializeField] Sprite arrowGlyph;
        [Tooltip("GO glyph shown on the centre button when the selection is unlocked.")]
        [SerializeField] Sprite goGlyph;
        [Tooltip("Optional locked glyph shown on the centre button when the selection is locked. Falls back to a dimmed GO glyph if unset.")]
        [SerializeField] Sprite goLockedGlyph;

        [Header("SFX")]
        [SerializeField] AudioClip clickSnd;

        Button previousBtn;
        Button goBtn;
        Button nextBtn;

        Image goGlyphImage;

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        void Awake()
        {
            // A HorizontalLayoutGroup would override the buttons' RectTransform positions.
            var hlg = GetComponent<HorizontalLayoutGroup>();
            if (hlg != null) hlg.enabled = false;

            BuildUi();
        }

        void OnEnable()
        {
            if (!Application.isPlaying) return;
        }

        void Start()
        {
            // Edit-mode preview: no cars/navigation, just the laid-out buttons. The rest only makes sense at runtime.
            if (!Application.isPlaying) return;

            // Initialise the selection.
            btn_garage_Arrow2.EnsureInit();

            // Hide the BG quad so only the arrows + GO button show.
            var bg = GameObject.Find("garage_Nav_BG");
            if (bg != null) bg.SetActive(false);

            RefreshGoState();
        }

        void Update()
        {
            if (!Application.isPlaying) return;
            RefreshGoState();
        }

        // ------------------------------------------------------------------
        // Callbacks (wired via onClick.AddListener in BuildUi)
        // ------------------------------------------------------------------

        public void OnPrevious()
        {
            btn_garage_Arrow2.CycleCar(-1, clickSnd);
        }

        public void OnNext()
        {
            btn_garage_Arrow2.CycleCar(1, clickSnd);
        }

        public void OnGo()
        {
            if (!Application.isPlaying) return; // no-op in edit mode.
            if (btn_garage_Arrow2.curChoiceLocked) return;

            StartCoroutine(GoRoutine());
        }

        IEnumerator GoRoutine()
        {
            if (clickSnd != null && Camera.main)
                AudioSource.PlayClipAtPoint(clickSnd, Camera.main.transform.position);

            SceneCoverOverlay.Begin();
            yield return SceneCoverOverlay.WaitUntilCovered();

            // SceneCoverOverlay covers the scene during the fade; hide the panel behind it.
            if (GarageUI.s && GarageUI.s.upgradesPanel)
                GarageUI.s.upgradesPanel.SetActive(false);

            // Hide navigation UI
            if (previousBtn) previousBtn.gameObject.SetActive(false);
            if (nextBtn) nextBtn.gameObject.SetActive(false);
            if (goBtn) goBtn.gameObject.SetActive(false);

            LoadChosenMap();
        }

        // Loads the map chosen in the garage.
        void LoadChosenMap()
        {
            GarageMapLoad.RequestChosenMap();
        }

        // GO button reflects the lock state. The button background is unchanged; only the glyph changes:
        //   Unlocked → solid GO glyph.
        //   Locked   → optional goLockedGlyph if assigned (e.g. show a padlock), otherwise the goGlyph + dropped to faded white so it reads as disabled.
        void RefreshGoState()
        {
            if (goGlyphImage == null) return;

            if (btn_garage_Arrow2.curChoiceLocked)
            {
                goGlyphImage.sprite = goLockedGlyph != null ? goLockedGlyph : goGlyph;
                goGlyphImage.color = goLockedGlyph != null ? Color.white : new Color(1f, 1f, 1f, 0.4f);
            }
            else
            {
                goGlyphImage.sprite = goGlyph;
                goGlyphImage.color = Color.white;
            }
        }

        // ------------------------------------------------------------------
        // UI construction
        // ------------------------------------------------------------------

        void BuildUi()
        {
            var rootRT = transform as RectTransform;
            if (rootRT == null)
            {
                Debug.LogError("[GarageNavCanvas] must live on a RectTransform (under a Canvas).");
                return;
            }

            // Remove previously built buttons before rebuilding.
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                var child = transform.GetChild(i);
                if (child != null && child.name.EndsWith("Btn"))
                {
                    if (Application.isPlaying) Destroy(child.gameObject);
                    else DestroyImmediate(child.gameObject);
                }
            }

            // Horizontal row, sized to fit the buttons (the row is just a container; buttons position relative to its centre).
            rootRT.anchorMin = new Vector2(0.5f, 0f);
            rootRT.anchorMax = new Vector2(0.5f, 0f);
            rootRT.pivot = new Vector2(0.5f, 0f);
            rootRT.anchoredPosition = new Vector2(0f, bottomMargin);
            rootRT.sizeDelta = new Vector2(goSize + 2f * (arrowSize + gap), Mathf.Max(goSize, arrowSize));

            float goHalf = goSize * 0.5f;
            float leftX = -(goHalf + gap + arrowSize * 0.5f);
            float rightX = +(goHalf + gap + arrowSize * 0.5f);

            previousBtn = BuildButton("PreviousBtn", new Vector2(leftX, 0f), arrowSize, arrowGlyph, glyphFlipX: true, onClick: OnPrevious);
            goBtn = BuildButton("GoBtn", Vector2.zero, goSize, goGlyph, glyphFlipX: false, onClick: OnGo, out goGlyphImage, pointerDown: true);
            nextBtn = BuildButton("NextBtn", new Vector2(rightX, 0f), arrowSize, arrowGlyph, glyphFlipX: false, onClick: OnNext);
        }

        // pointerDown = true uses PointerDown so it fires the same frame as the mesh GO button.
        Button BuildButton(string name, Vector2 anchoredPos, float size, Sprite glyph,
                           bool glyphFlipX, Action onClick, bool pointerDown = false)
        {
            Image _;
            return BuildButton(name, anchoredPos, size, glyph, glyphFlipX, onClick, out _, pointerDown);
        }

        Button BuildButton(string name, Vector2 anchoredPos, float size, Sprite glyph,
                           bool glyphFlipX, Action onClick, out Image glyphImage, bool pointerDown = false)
        {
            var go = new GameObject(name,
                typeof(RectTransform), typeof(CanvasRenderer),
                typeof(Image), typeof(Button));
            go.hideFlags = HideFlags.DontSave;
            go.layer = gameObject.layer;
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(transform, false);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot     = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = new Vector2(size, size);

            var img = go.GetComponent<Image>();
            img.sprite = circleNormal;
            img.type = Image.Type.Simple;
            img.preserveAspect = true;
            img.raycastTarget = true;

            var btn = go.GetComponent<Button>();
            btn.targetGraphic = img;
            if (circleHover != null)
            {
                btn.transition = Selectable.Transition.SpriteSwap;
                var ss = new SpriteState
                {
                    highlightedSprite = circleHover,
                    pressedSprite = circleHover,
                    selectedSprite = circleHover,
                    disabledSprite = circleNormal,
                };
                btn.spriteState = ss;
            }
            if (pointerDown)
            {
                // PointerDown fires when the finger/mouse button goes down, whereas OnClick fires on release.
                // Using PointerDown keeps the nav GO in step with the mesh GO button used elsewhere in Garage.
                var trigger = go.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
                entry.callback.AddListener(_ => onClick());
                trigger.triggers.Add(entry);
            }
            else
            {
                btn.onClick.AddListener(() => onClick());
            }

            glyphImage = null;
            if (glyph != null)
            {
                var glyphGO = new GameObject("Glyph",
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                glyphGO.hideFlags = HideFlags.DontSave;
                glyphGO.layer = gameObject.layer;
                var gRT = glyphGO.GetComponent<RectTransform>();
                gRT.SetParent(rt, false);
                gRT.anchorMin = new Vector2(0.5f, 0.5f);
                gRT.anchorMax = new Vector2(0.5f, 0.5f);
                gRT.pivot = new Vector2(0.5f, 0.5f);
                gRT.anchoredPosition = Vector2.zero;
                gRT.sizeDelta = new Vector2(size * 0.55f, size * 0.55f);
                if (glyphFlipX)
                    gRT.localScale = new Vector3(-1f, 1f, 1f);

                var gImg = glyphGO.GetComponent<Image>();
                gImg.sprite = glyph;
                gImg.preserveAspect = true;
                gImg.raycastTarget = false;
                glyphImage = gImg; // so RefreshGoState can tint/swap the centre GO glyph.
            }

            return btn;
        }
    }
}

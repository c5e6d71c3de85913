/*
 * Swaps the cursor to a hover texture and turns the child label white while the pointer is over an
 * interactable control. Both are restored on exit, and also on click when cursorOffOnClick is set.
 * isHovering and cursorHover are static, so all instances share them and whichever fired last
 * decides their value.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Zalritor
{
  public class ButtonHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
  {
    public static bool isHovering;
    public bool cursorOffOnClick = true;
    public static Texture2D cursorHover;

    private UnityEngine.UI.Selectable btn;
    private Text txt;
    private Color txtClr;

    void Start()
    {
      btn = GetComponent<UnityEngine.UI.Selectable>();
      txt = GetComponentInChildren<Text>(); // needs to be called at start so that other scripts can etherwise change the "origin" (e.g.quest buttons)
      // The label color captured here is the one every later restore puts back.
      if (txt) txtClr = txt.color;

      // Each instance loads it again at Start into the shared static.
      cursorHover = (Texture2D)Resources.Load("Cursor-Hover");
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
      // A control with no Selectable counts as interactable.
      if (!btn || btn.IsInteractable())
      {
        isHovering = true;
        setCursorHover(true);

        if (txt)
          txt.color = Color.white;
      }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
      if (!btn || btn.IsInteractable())
      {
        isHovering = false;
        setCursorHover(false);

        if (txt)
          txt.color = txtClr;
      }
    }

    public static void setCursorHover(bool isHovering)
    {
      if (isHovering)
        Cursor.SetCursor(cursorHover, Vector2.zero, CursorMode.Auto);
      else
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }
    
    public void OnPointerClick(PointerEventData eventData)
    {
      if (cursorOffOnClick)
      {
        if (!btn || btn.IsInteractable())
        {
          setCursorHover(false);

          if (txt)
            txt.color = txtClr;
        }
      }
    }

  }
}

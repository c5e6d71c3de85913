using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Tints a button's label: the hover colour under the pointer, <see cref="disabledClr"/> while the button
/// is not interactable, its own colour otherwise.
/// </summary>
public class ButtonTextPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Color hoverClr = Color.white;
    public Color disabledClr = Color.grey;

    Button btn;
    Text txt;
    Color txtClr;
    bool hovering;

    void Awake()
    {
        btn = GetComponent<Button>();
        txt = GetComponentInChildren<Text>();
        if (txt)
            txtClr = txt.color;
    }

    void LateUpdate()
    {
        if (!txt)
            return;
        if (btn && !btn.interactable)
            txt.color = disabledClr;
        else
            txt.color = hovering ? hoverClr : txtClr;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovering = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovering = false;
    }
}

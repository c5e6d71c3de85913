/*
 * Drives one map-purchase button. On enable it wires its click once, then shows size and price,
 * and stays clickable when the map is owned or affordable. A click selects the map and either buys
 * it through BuyMapsPanel or hides the panel and loads the map scene.
 */
using Zalritor.UI.Modal;
using UnityEngine;
using UnityEngine.UI;

public class BuyMapBtn : MonoBehaviour
{
    Text priceTxt;
    public int size, price;
	public string sizeDesc = "Acres";
    bool isOwned, canAfford;
    Button btn;
    void OnEnable()
    {
        // A null btn marks the first enable, so the click listener is added only once however
        // often the button is re-enabled.
        if (!btn)
        {
            btn = GetComponent<Button>();
            btn.onClick.AddListener(()=>{ doClick(); });
        }
        updateBtn();
    }
    void updateBtn()
    {
        // A price of 0 counts as owned without asking ClientData, and owned maps show no price
        // line.
        if (price == 0)
            isOwned = true;
        else
            isOwned = ClientData.s.isOwned(size);

        priceTxt = transform.GetChild(0).GetComponent<Text>();
        canAfford = price <= ClientData.s.Bucks;
        btn.interactable = (canAfford || isOwned);

        var ptr = GetComponent<ButtonTextPointer>();
        ptr.disabledClr = (btn.interactable) ? Color.grey : Color.red;
        string priceStr = "$"+price.Commas();
        if (isOwned)
            priceStr = "";
        priceTxt.text = size.ToString() + " "+sizeDesc+"\n" + priceStr;
    }
    public void doClick()
    {
        // size / 5 is integer division, so sizes 5 through 9 all choose map 1.
        ClientData.s.chooseMap(size / 5);
        //if they havent purchased, try to purchase
        if (!isOwned && canAfford)
        {
            BuyMapsPanel.s.purchase(price, size);
            updateBtn();
        }
        else //else zoom into that map
        {
            BuyMapsPanel.s.hide();
            LoadScene.s.loadSceneName(BuyMapsPanel.s.mapSceneName);
        }
    }
    
}

/*
 * Shows the player's bucks and net worth and runs a purchase. It deducts the price, records
 * ownership, shows the confirmation panel as a modal for one second, then closes it and loads the
 * map scene. s is set in Start, so buttons can reach this panel only after Start has run.
 */
using System.Collections;
using Zalritor.UI.Modal;
using UnityEngine;
using UnityEngine.UI;

public class BuyMapsPanel : MonoBehaviour
{
    public string mapSceneName = "Farm", purchaseCommodityName = "Acre";
    public Text playerBucksTxt, playerNetWorthTxt;
    public GameObject purchasedPanel;
    
    public static BuyMapsPanel s;
    Zalritor.UI.Modal.UiModalScope purchasedModalScope;
    void Start()
    {
        s = this;
        updateBucks();
    }
    public void updateBucks()
    {
        playerBucksTxt.text = "You have $" + ClientData.s.Bucks.Commas();
        playerNetWorthTxt.text = "_Net Worth_\n$" + ClientData.s.netWorth.Commas();
    }
    public void purchase(int price, int amount)
    {
        ClientData.s.Bucks -= price;
        ClientData.s.ownMap(amount);
        StartCoroutine(showPurchaseAndLoadScene(amount));
    }
    IEnumerator showPurchaseAndLoadScene(int amount)
    {
        showPurchased(amount);

        // WaitForSeconds uses scaled time, so a time scale of zero holds the confirmation open.
        yield return new WaitForSeconds(1);
        ClosePurchasedModal();
        LoadScene.s.loadSceneName(mapSceneName);
    }
    public void showPurchased(int amount)
    {
        // hide closes any earlier modal scope first, so only one scope is held at a time.
        hide();
        purchasedPanel.SetActive(true);
        purchasedPanel.GetComponentInChildren<Text>().text = "You Purchased\n" + amount.ToString() + " " + purchaseCommodityName + "s!";
        OpenPurchasedModal();
    }
    public void hide()
    {
        ClosePurchasedModal();
        transform.HideChildren();
    }

    void OpenPurchasedModal()
    {
        purchasedModalScope = UiModalScope.Open(
            purchasedPanel,
            UiModalScope.FindUnderlyingCanvasGroups(purchasedPanel));
    }

    void ClosePurchasedModal()
    {
        if (purchasedModalScope == null)
            return;

        // The scope is kept when Close returns false and it is not yet closed, so a later call can
        // retry.
        if (purchasedModalScope.Close() || purchasedModalScope.IsClosed)
            purchasedModalScope = null;
    }

    void OnDisable()
    {
        ClosePurchasedModal();
    }
}

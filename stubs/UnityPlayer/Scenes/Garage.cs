// The start: the Garage scene — the vehicle choice (GarageNavCanvas builds its arrows and GO button), the upgrades,
// "go" to the map chosen in the lobby, back to the lobby, buy maps; the overlay's garage bridge beside the UI relay.
using UnityEngine;
using UnityEngine.UI;
using Zalritor;
using Zalritor.UI;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void Garage()
        {
            Common();
            Obj<UnityEngine.EventSystems.EventSystem>("EventSystem");
            GarageUI garage = Blank(Obj<GarageUI>("Canvas-Garage"));
            garage.gameObject.AddComponent<Canvas>();
            Obj<GarageNavCanvas>("GarageNav", garage.transform);
            Blank(Obj<UpgradesUI>("UpgradesUI", garage.transform));
            Obj<PlayerActionTracking>("PlayerActionTracking");
            Obj<Button>("Button_Lobby", garage.transform).onClick.AddListener(garage.exitToLobby);   // back, wired as in the inspector

            // Buy maps: a button per land size (its label first), bought with ClientData's bucks; a bought map loads the first map.
            BuyMapsPanel buyMaps = Blank(Obj<BuyMapsPanel>("BuyMapsPanel", garage.transform));
            buyMaps.mapSceneName = MapList[0].name;
            Obj<Text>("Text", buyMaps.purchasedPanel.transform);
            buyMaps.purchasedPanel.SetActive(false);
            foreach ((int size, int price) in new[] { (5, 0), (10, 500), (20, 5000) })
            {
                GameObject btn = Obj("BuyMap" + size, buyMaps.transform);
                Obj<Text>("Text", btn.transform);
                btn.AddComponent<Image>();
                btn.AddComponent<Button>();
                btn.AddComponent<ButtonTextPointer>();
                BuyMapBtn buy = btn.AddComponent<BuyMapBtn>();
                buy.size = size;
                buy.price = price;
            }
            Obj<LoadScene>("LoadScene");
            UiRelay().AddComponent<GarageUIBridge>();
        }
    }
}

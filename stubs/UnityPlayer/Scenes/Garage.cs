// The start: the Garage scene — the vehicle choice (GarageNavCanvas builds its arrows and GO button), the upgrades,
// and "go" to the map chosen in the lobby; the overlay's garage bridge beside the UI relay.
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
            UiRelay().AddComponent<GarageUIBridge>();
        }
    }
}

// The start: the Garage scene — the vehicle choice, the upgrades, and "go" to the chosen map; the overlay's
// garage bridge beside the UI relay.
using UnityEngine;
using Zalritor;
using Zalritor.UI;

namespace TankOff.UnityPlayer
{
    public static partial class Scenes
    {
        private static void Garage()
        {
            Common();
            Obj<GarageUI>("GarageUI");
            UiRelay().AddComponent<GarageUIBridge>();
        }
    }
}

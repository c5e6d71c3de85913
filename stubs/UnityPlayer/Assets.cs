// The start: the project's assets that scripts load from Resources by path (plain instances, as the asset
// files would hold them).
using UnityEngine;
using UnityEngine.StandIn;
using Zalritor.SOA;

namespace TankOff.UnityPlayer
{
    public static class Assets
    {
        public static void Register()
        {
            // Written by phpLogin's version gate (the ZALRITOR_RT answer), read by ColyseusBootstrap.
            Engine.RegisterResource("Net/UseColyseusProvider", ScriptableObject.CreateInstance<BoolVar>());
            Engine.RegisterResource("Net/ZalritorRtEndpoint", ScriptableObject.CreateInstance<StringVar>());
            Engine.RegisterResource("Net/ZalritorRtRoomName", ScriptableObject.CreateInstance<StringVar>());
        }
    }
}

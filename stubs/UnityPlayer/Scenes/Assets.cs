// The start: the project's assets that scripts load from Resources by path (plain instances, as the asset
// files would hold them).
using UnityEngine;
using UnityEngine.StandIn;
using System.Reflection;
using Zalritor.Net.Colyseus;
using Zalritor.SOA;
using Zalritor.SOA.Events;

namespace TankOff.UnityPlayer
{
    public static class Assets
    {
        /// <summary>The events of GameEventRaiser (its fields are "on" + the name), in Resources "TelsalinEvents/".</summary>
        public static readonly string[] GameEvents = { "LoggedIn", "ConnectedToMaster", "Disconnected", "JoinedRoom", "LeftRoom",
            "GarageReady", "Spawned", "RoundStarted", "RoundEnded", "ResultsShown", "FlagGrabbed" };

        public static void Register()
        {
            // The project's own layers (the tag manager's user layers).
            Engine.NameLayer(8, "Ground");
            Engine.NameLayer(9, "Player");
            Engine.NameLayer(10, "ForceField-on");

            // Written by phpLogin's version gate (the ZALRITOR_RT answer), read by ColyseusBootstrap.
            Engine.RegisterResource("Net/UseColyseusProvider", ScriptableObject.CreateInstance<BoolVar>());
            Engine.RegisterResource("Net/ZalritorRtEndpoint", ScriptableObject.CreateInstance<StringVar>());
            Engine.RegisterResource("Net/ZalritorRtRoomName", ScriptableObject.CreateInstance<StringVar>());
            // The prefabs remote players spawn (ColyseusProvider resolves a spawn's prefab name here first) and the
            // serialize rate of the network views (per second).
            var registry = ScriptableObject.CreateInstance<NetworkPrefabRegistry>();
            typeof(NetworkPrefabRegistry).GetField("_entries", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(registry, new[] { new NetworkPrefabRegistry.Entry { name = Prefabs.Player.name, prefab = Prefabs.Player },
                    new NetworkPrefabRegistry.Entry { name = Prefabs.Soldier.name, prefab = Prefabs.Soldier } });
            Engine.RegisterResource("Net/NetworkPrefabRegistry", registry);
            var sendRate = ScriptableObject.CreateInstance<IntVar>();
            sendRate.Value = 10;
            Engine.RegisterResource("Net/SendRate", sendRate);
            // On: the social provider is Nakama (the stand-in servers serve it on 127.0.0.1:7350); the lobby signs in
            // with the social token of the login.
            var useNakamaSocial = ScriptableObject.CreateInstance<BoolVar>();
            useNakamaSocial.Value = true;
            Engine.RegisterResource("Net/UseNakamaSocial", useNakamaSocial);

            // FluidFrenzy's shader Mouse3D reads the world under the pointer with: it writes the pointer's pixel
            // (_ScreenPos) and the camera depth there.
            Engine.RegisterResource("FluidFrenzy/DepthToWorldRaster", ShaderPrograms.Create("Hidden/FluidFrenzy/DepthToWorldRaster", input =>
            {
                Vector4 screenPos = input.GetGlobalVector("_ScreenPos");
                return new Vector4(screenPos.x, screenPos.y, input.SampleCameraDepth(screenPos), 1f);
            }));

            // The game-flow events GameEventRaiser raises, named as TelsalinHostBootstrap registers them in EventBroker.
            foreach (string name in GameEvents)
            {
                var gameEvent = ScriptableObject.CreateInstance<Zalritor.SOA.Events.GameEvent>();
                gameEvent.name = name;
                Engine.RegisterResource("TelsalinEvents/" + name, gameEvent);
            }
            // The buttons' hover cursor (ButtonHover).
            Engine.RegisterResource("Cursor-Hover", new Texture2D { name = "Cursor-Hover" });

            // The embedded browser's engine asset, loaded by UwbDesktopUiHost.
            Engine.RegisterResource("Cef Engine Configuration", ScriptableObject.CreateInstance<VoltstroStudios.UnityWebBrowser.Core.Engines.EngineConfiguration>());
        }
    }
}

using UnityEngine;
using Zalritor.SOA;

namespace Zalritor.Net.Colyseus
{
    /// <summary>
    /// Switches the game onto the Colyseus transport. phpLogin's version gate writes the SOA
    /// assets under Resources/Net/ when the server answers with the ZALRITOR_RT sentinel
    /// (endpoint, room, then UseColyseusProvider = true, last); from then on
    /// <see cref="NetworkProvider.Current"/> is a <see cref="ColyseusProvider"/> on that endpoint.
    /// </summary>
    public static class ColyseusBootstrap
    {
        public const string UseProviderPath = "Net/UseColyseusProvider";
        public const string EndpointPath = "Net/ZalritorRtEndpoint";
        public const string RoomNamePath = "Net/ZalritorRtRoomName";
        public const string PrefabRegistryPath = "Net/NetworkPrefabRegistry";
        public const string SendRatePath = "Net/SendRate";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void WatchProviderSwitch()
        {
            var useProvider = Resources.Load<BoolVar>(UseProviderPath);
            if (useProvider == null) return;
            useProvider.OnValueChanged += on => { if (on) Install(); };
            if (useProvider.Value) Install();
        }

        /// <summary>
        /// Installs a provider on the configured endpoint, with the prefab registry and the
        /// send-rate variable when the project has them.
        /// </summary>
        private static void Install()
        {
            var endpoint = Resources.Load<StringVar>(EndpointPath);
            if (endpoint == null || string.IsNullOrEmpty(endpoint.Value))
            {
                Debug.LogError("[ColyseusBootstrap] no endpoint in Resources/" + EndpointPath + "; staying on " + NetworkProvider.Current.GetType().Name);
                return;
            }
            var provider = new ColyseusProvider(endpoint.Value,
                Resources.Load<NetworkPrefabRegistry>(PrefabRegistryPath),
                Resources.Load<IntVar>(SendRatePath));
            NetworkProvider.Current = provider;
            Debug.Log("[ColyseusBootstrap] network provider: Colyseus at " + endpoint.Value);
        }

        /// <summary>The room handler to matchmake in: the configured one, else the default pool.</summary>
        public static string ResolveRoomName(string gameVersion)
        {
            var room = Resources.Load<StringVar>(RoomNamePath);
            return room != null && !string.IsNullOrEmpty(room.Value) ? room.Value : RoomNamespace.Default;
        }
    }
}

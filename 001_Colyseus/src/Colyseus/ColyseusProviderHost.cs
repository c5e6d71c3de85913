/*
 * On application quit, disconnects the current network provider if one is set, swallowing any
 * exception.
 */
using UnityEngine;

namespace Zalritor.Net.Colyseus
{
    public class ColyseusProviderHost : MonoBehaviour
    {
        private void OnApplicationQuit()
        {
            try { NetworkProvider.Current?.Disconnect(); } catch { }
        }
    }
}

// Stands in for VoltstroStudios UnityWebBrowser (UWB): the client that launches the browser engine process and
// drives it. No engine process exists here: Init marks the engine started, ready and connected on the settings
// given; LoadUrl and Resize change what it shows; Dispose (the component's OnDestroy, or the engine going away)
// leaves it disconnected.
using System;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using Resolution = VoltstroStudios.UnityWebBrowser.Shared.Resolution;

namespace VoltstroStudios.UnityWebBrowser.Core
{
    [Serializable]
    public class WebBrowserClient : IDisposable
    {
        public Engine engine;
        public string initialUrl = "https://voltstro.dev";
        public Color32 backgroundColor = new Color32(255, 255, 255, 255);
        public int windowlessFrameRate = 30;
        public int engineStartupTimeout = 7000;
        public CommunicationLayer communicationLayer;

        [SerializeField] private Resolution resolution = new Resolution(1920, 1080);

        private string url;

        public bool HasInitialized { get; private set; }
        public bool ReadySignalReceived { get; private set; }
        public bool IsConnected { get; private set; }

        internal void Init()
        {
            if (HasInitialized) return;
            if (engine == null) throw new InvalidOperationException("The browser engine is not set.");
            if (communicationLayer == null) throw new InvalidOperationException("The communication layer is not set.");
            url = initialUrl;
            HasInitialized = true;
            ReadySignalReceived = true;
            IsConnected = true;
            Debug.Log("[UWB] engine started at " + resolution + " showing " + url);
        }

        public void LoadUrl(string newUrl)
        {
            CheckConnected();
            url = newUrl;
            Debug.Log("[UWB] loading " + url);
        }

        public void Resize(Resolution newResolution)
        {
            CheckConnected();
            resolution = newResolution;
            Debug.Log("[UWB] resized to " + resolution);
        }

        public void Dispose()
        {
            IsConnected = false;
            ReadySignalReceived = false;
        }

        private void CheckConnected()
        {
            if (!ReadySignalReceived || !IsConnected) throw new InvalidOperationException("The browser engine is not ready or not connected.");
        }
    }
}

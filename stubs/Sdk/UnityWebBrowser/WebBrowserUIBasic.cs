// Stands in for VoltstroStudios UnityWebBrowser (UWB): the component that shows the browser on a RawImage and
// passes its input handler's input to the page. It starts the client's engine on Start and disposes it on destroy.
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Input;

namespace VoltstroStudios.UnityWebBrowser
{
    public class WebBrowserUIBasic : MonoBehaviour
    {
        public WebBrowserClient browserClient = new WebBrowserClient();
        public WebBrowserInputHandler inputHandler;

        private void Start()
        {
            browserClient.Init();
        }

        private void OnDestroy()
        {
            browserClient.Dispose();
        }
    }
}

// Stands in for VoltstroStudios UnityWebBrowser (UWB): the assets that read the player's input for the page.
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoltstroStudios.UnityWebBrowser.Input
{
    public abstract class WebBrowserInputHandler : ScriptableObject
    {
    }

    /// <summary>Reads the pointer position and scroll through Input System actions.</summary>
    public class WebBrowserInputSystemHandler : WebBrowserInputHandler
    {
        public InputAction pointPosition;
        public InputAction scrollInput;
    }
}

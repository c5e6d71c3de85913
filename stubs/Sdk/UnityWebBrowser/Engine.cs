// Stands in for VoltstroStudios UnityWebBrowser (UWB): the engine assets (which browser engine to launch).
using UnityEngine;

namespace VoltstroStudios.UnityWebBrowser.Core.Engines
{
    public abstract class Engine : ScriptableObject
    {
    }

    /// <summary>The engine asset UWB ships for CEF ("Cef Engine Configuration" in Resources).</summary>
    public class EngineConfiguration : Engine
    {
    }
}

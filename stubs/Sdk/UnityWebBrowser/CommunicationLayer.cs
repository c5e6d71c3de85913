// Stands in for VoltstroStudios UnityWebBrowser (UWB): the assets choosing how Unity talks to the engine process.
using UnityEngine;

namespace VoltstroStudios.UnityWebBrowser.Communication
{
    public abstract class CommunicationLayer : ScriptableObject
    {
    }

    /// <summary>Loopback TCP: the engine listens on inPort, Unity on outPort.</summary>
    public class TCPCommunicationLayer : CommunicationLayer
    {
        public int inPort = 5555;
        public int outPort = 5556;
    }
}

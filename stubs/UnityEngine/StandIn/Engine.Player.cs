// Stand-in for Unity's engine: the build's product name, which the host gives (a QA build names itself "… TEST"),
// and the platform the player runs as.
namespace UnityEngine.StandIn
{
    public static partial class Engine
    {
        /// <summary>The build's product name, what Application.productName answers ("TankOff" after Reset).</summary>
        public static string ProductName
        {
            get => Application.productName;
            set => Application.productName = value;
        }

        /// <summary>The platform the player runs as, what Application.platform answers (LinuxPlayer after Reset).</summary>
        public static RuntimePlatform Platform
        {
            get => Application.platform;
            set => Application.platform = value;
        }
    }
}

// Stand-in for Unity's engine: the build's product name, which the host gives (a QA build names itself "… TEST").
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
    }
}

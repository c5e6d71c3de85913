// Stand-in for Unity's engine: uGUI Scrollbar, holding its position (0 = bottom for a vertical bar).
namespace UnityEngine.UI
{
    public partial class Scrollbar : Selectable
    {
        public float value { get; set; }
    }
}

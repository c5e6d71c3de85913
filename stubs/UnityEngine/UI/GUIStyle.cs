// Stand-in for Unity's engine: GUIStyle, the immediate-mode GUI's style (a serialized data holder; no GUI is drawn).
namespace UnityEngine
{
    [System.Serializable]
    public partial class GUIStyle
    {
    }
}

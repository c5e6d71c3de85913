// Stand-in for Unity's Input System package: UnityEngine.InputSystem.UI, the namespace of the UI input module
// (scripts import the namespace; no member of the module is called).
namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

// Stand-in for Unity's Input System package: InputActionType.
namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button }
}

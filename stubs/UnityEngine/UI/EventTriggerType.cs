// Stand-in for Unity's UI package: the pointer events an EventTrigger entry listens for (Unity's values).
namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerDown = 2 }
}

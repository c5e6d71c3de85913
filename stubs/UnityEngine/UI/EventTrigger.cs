// Stand-in for Unity's UI package: EventTrigger, which calls its entries' callbacks for the pointer events
// raised on its object (by the host, the renderer bridge's injector, or a test).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public partial class EventTrigger : MonoBehaviour, IPointerDownHandler
    {
        [System.Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerDown;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
                if (entry.eventID == id) entry.callback?.Invoke(eventData);
        }
    }
}

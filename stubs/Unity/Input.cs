// Stand-in for the Unity engine: keyboard and pointer input as the host delivers it (key, drag).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, RightShift = 303, LeftShift = 304 }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    /// <summary>There is no on-screen keyboard here: input fields hand out none.</summary>
    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public bool canSetSelection { get { return false; } }
        public RangeInt selection { get; set; }
        /// <summary>
        /// Always Done here; Unity's reports the on-screen keyboard's real state.
        /// </summary>
        public Status status { get { return Status.Done; } }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static int downFrame = -1;

        /// <summary>The host presses a key: GetKeyDown and GetKey see it during the next frame.</summary>
        public static void Press(KeyCode key)
        {
            if (downFrame != Time.frameCount + 1) down.Clear();
            down.Add(key);
            downFrame = Time.frameCount + 1;
        }

        public static bool GetKeyDown(KeyCode key) { return downFrame == Time.frameCount && down.Contains(key); }
        /// <summary>
        /// In Unity GetKey stays true every frame while the key is held; here it is true only in
        /// the one frame after Press, the same as GetKeyDown.
        /// </summary>
        public static bool GetKey(KeyCode key) { return GetKeyDown(key); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        /// <summary>
        /// Always null here; in Unity it is the camera of the press raycast.
        /// </summary>
        public Camera pressEventCamera { get { return null; } }
    }

    public class EventSystem : MonoBehaviour
    {
    }

    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected,
        Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel
    }

    /// <summary>Passes the pointer and drag events it receives to the entries listening for them.</summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public class TriggerEvent : Events.UnityEvent<BaseEventData> { }
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public System.Collections.Generic.List<Entry> triggers = new System.Collections.Generic.List<Entry>();

        void execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry e in triggers.ToArray()) if (e.eventID == id) e.callback.Invoke(eventData);
        }

        /// <summary>
        /// Only these seven events are dispatched; Unity's EventTrigger also handles click, drop,
        /// scroll, select, submit and cancel.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) { execute(EventTriggerType.PointerEnter, eventData); }
        public void OnPointerExit(PointerEventData eventData) { execute(EventTriggerType.PointerExit, eventData); }
        public void OnPointerDown(PointerEventData eventData) { execute(EventTriggerType.PointerDown, eventData); }
        public void OnPointerUp(PointerEventData eventData) { execute(EventTriggerType.PointerUp, eventData); }
        public void OnBeginDrag(PointerEventData eventData) { execute(EventTriggerType.BeginDrag, eventData); }
        public void OnDrag(PointerEventData eventData) { execute(EventTriggerType.Drag, eventData); }
        public void OnEndDrag(PointerEventData eventData) { execute(EventTriggerType.EndDrag, eventData); }
    }

    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
}

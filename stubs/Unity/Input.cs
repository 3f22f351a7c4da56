// Stand-in for the Unity engine: keyboard and pointer input as the host delivers it (key, drag).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, RightShift = 303, LeftShift = 304 }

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
    }

    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
}

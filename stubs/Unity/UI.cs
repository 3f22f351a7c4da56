// Stand-in for the Unity engine: the uGUI components and UnityEvents that the scripts and the host use.
// Nothing is drawn; the values set on them are kept, and their events fire when the host clicks or types.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// UnityEvents keep lists of listeners and call a snapshot of them on Invoke. The uGUI
    /// components hold their settings: Toggle and Slider raise change events from their setters,
    /// and ScrollRect and Slider move on drag callbacks.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public override void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public override void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg0); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;
    using UnityEngine.Events;

    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material { get; set; }
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float fillAmount = 1f;
        public bool fillClockwise = true;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class Shadow : MonoBehaviour
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
    }

    public class Outline : Shadow
    {
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition = Transition.ColorTint;
        public SpriteState spriteState;
        public bool interactable = true;
        public Graphic targetGraphic;
        public Image image { get { return targetGraphic as Image; } set { targetGraphic = value; } }
        /// <summary>
        /// Select does nothing here; Unity makes this the EventSystem's selected object and
        /// highlights it.
        /// </summary>
        public virtual void Select() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();
        public Graphic graphic;
        bool on;
        public bool isOn
        {
            get { return on; }
            set { if (on == value) return; on = value; onValueChanged.Invoke(value); }
        }
    }

    public class Slider : Selectable, IBeginDragHandler, IDragHandler
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        float current;
        public float value
        {
            get { return current; }
            // Unity clamps the value to minValue..maxValue (0..1 by default); here any value is
            // stored, and only OnDrag keeps it within 0..1.
            set { if (current == value) return; current = value; onValueChanged.Invoke(value); }
        }
        public void SetValueWithoutNotify(float input) { current = input; }

        // As in Unity the value comes from the pointer's place (the handle's place when the drag began, moved
        // with the pointer) over the slider's width, range 0..1, so its ends are exact.
        float dragFrom;
        Vector2 pointerFrom;
        public void OnBeginDrag(PointerEventData eventData) { dragFrom = value; pointerFrom = eventData.position; }
        public void OnDrag(PointerEventData eventData)
        {
            float w = ((RectTransform)transform).rect.width;
            if (w > 0f) value = Mathf.Clamp01(dragFrom + (eventData.position.x - pointerFrom.x) / w);
        }
    }

    /// <summary>Scrolls its content inside the viewport: a drag moves the content, and the normalized
    /// positions are measured from the content's size against the viewport's.</summary>
    public class ScrollRect : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public bool inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// This class only clears velocity, and inertia and scrollSensitivity change nothing here.
        /// Unity keeps the content moving after a drag and scrolls on the mouse wheel.
        /// </summary>
        public Vector2 velocity;

        RectTransform view { get { return viewport != null ? viewport : transform as RectTransform; } }

        float range(int axis)
        {
            if (content == null) return 0f;
            return Mathf.Max(0f, axis == 0 ? content.rect.width - view.rect.width : content.rect.height - view.rect.height);
        }

        public float horizontalNormalizedPosition
        {
            get { float r = range(0); return r <= 0f ? 0f : Mathf.Clamp01(-content.anchoredPosition.x / r); }
            set { if (content != null) content.anchoredPosition = new Vector2(-Mathf.Clamp01(value) * range(0), content.anchoredPosition.y); }
        }

        // 1 is the top, as in Unity.
        public float verticalNormalizedPosition
        {
            get { float r = range(1); return r <= 0f ? 1f : Mathf.Clamp01(1f - content.anchoredPosition.y / r); }
            set { if (content != null) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - Mathf.Clamp01(value)) * range(1)); }
        }

        public Vector2 normalizedPosition
        {
            get { return new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); }
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }

        public void StopMovement() { velocity = Vector2.zero; }
        public virtual void OnBeginDrag(PointerEventData eventData) { velocity = Vector2.zero; }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (content == null) return;
            Vector2 d = eventData.delta;
            content.anchoredPosition += new Vector2(horizontal ? d.x : 0f, vertical ? d.y : 0f);
            // Elastic acts as Clamped here: the content is pulled back inside at once, whereas
            // Unity lets it pass the edge and then springs it back.
            if (movementType == MovementType.Unrestricted) return;
            horizontalNormalizedPosition = horizontalNormalizedPosition;
            verticalNormalizedPosition = verticalNormalizedPosition;
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit;
    }

    public static class LayoutRebuilder
    {
        // Nothing is laid out on a screen here.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }
}

/*
 * Scales a control on hover and press relative to a stored base scale: 1.04 while hovered, 0.94
 * while pressed, and back on release or exit. The base is recorded only when neither state is
 * active, so a press that begins while hovering does not record the already-enlarged scale.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UiPressScale : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// เก็บ scale ปกติไว้ก่อนเริ่มแตะ/ชี้
    void captureBase() { if (!Touched) baseScale = transform.localScale; }

    public float pressedScale = 0.94f;
    public float hoverScale = 1.04f;

    Vector3 baseScale = Vector3.one;
    bool hover, pressed;

    bool Touched { get { return hover || pressed; } }

    void OnEnable()
    {
        hover = false; pressed = false;
    }

    void OnDisable()
    {
        // The base is restored only if a scaled state was active when disabled.
        if (Touched) transform.localScale = baseScale;
        hover = false; pressed = false;
    }

    public void OnPointerEnter(PointerEventData e) { captureBase(); hover = true; transform.localScale = baseScale * hoverScale; }
    public void OnPointerDown(PointerEventData e) { captureBase(); pressed = true; transform.localScale = baseScale * pressedScale; }
    /// <summary>
    /// Releasing while still hovered returns to the hover scale, not the base.
    /// </summary>
    public void OnPointerUp(PointerEventData e) { pressed = false; transform.localScale = hover ? baseScale * hoverScale : baseScale; }
    /// <summary>
    /// Leaving during a press keeps the pressed scale until the pointer is released.
    /// </summary>
    public void OnPointerExit(PointerEventData e) { hover = false; if (!pressed) transform.localScale = baseScale; }
}

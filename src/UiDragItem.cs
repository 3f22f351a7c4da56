using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Drag source that forwards begin/drag/end to its owner's callbacks,
/// carrying its slot index.
/// </summary>
public class UiDragItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public Action<UiDragItem, PointerEventData> onBegin, onDrag, onEnd;
    public int slot;
    public void OnBeginDrag(PointerEventData e) { onBegin?.Invoke(this, e); }
    public void OnDrag(PointerEventData e) { onDrag?.Invoke(this, e); }
    public void OnEndDrag(PointerEventData e) { onEnd?.Invoke(this, e); }
}

/// <summary>
/// Long-press drag for an item inside a horizontal ScrollRect: a quick drag
/// scrolls the list; holding first lifts the item, which follows the pointer
/// horizontally, autoscrolls the view at its edges and snaps back on release,
/// reporting the drop through onDrop.
/// </summary>
public class UiDragSwap : MonoBehaviour, IPointerDownHandler,
    IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public ScrollRect scroll;
    public Action<PointerEventData> onDrop;

    const float HoldTime = 0.3f;
    const float EdgeZone = 70f;
    const float EdgeSpeed = 700f;

    float downTime;
    bool dragging;

    /* lift state */
    Vector2 startPos;
    int startSibling;
    Vector3 startScale;

    /* latest pointer for the edge autoscroll */
    PointerEventData lastEvent;

    public void OnPointerDown(PointerEventData e) { downTime = Time.unscaledTime; }

    public void OnBeginDrag(PointerEventData e)
    {
        // A drag begun sooner than HoldTime after press is handed to the ScrollRect as a normal
        // scroll.
        if (Time.unscaledTime - downTime < HoldTime)
        {
            if (scroll != null) scroll.OnBeginDrag(e);
            return;
        }
        RectTransform rt = (RectTransform)transform;
        dragging = true;
        lastEvent = e;
        startPos = rt.anchoredPosition;
        startSibling = rt.GetSiblingIndex();
        startScale = rt.localScale;
        // Stops scroll inertia so the list does not keep sliding under the lifted item.
        if (scroll != null) scroll.StopMovement();
        // Last sibling draws above the other items while lifted; the old index is restored on
        // release.
        rt.SetAsLastSibling();
        rt.localScale = startScale * 1.12f;
    }

    public void OnDrag(PointerEventData e)
    {
        if (!dragging) { if (scroll != null) scroll.OnDrag(e); return; }
        lastEvent = e;
        follow();
    }

    public void OnEndDrag(PointerEventData e)
    {
        // A scroll drag must also end through the ScrollRect, or it stays in its dragging state.
        if (!dragging) { if (scroll != null) scroll.OnEndDrag(e); return; }
        dragging = false;
        RectTransform rt = (RectTransform)transform;
        rt.localScale = startScale;
        // The item always snaps back; any reorder is left to onDrop.
        rt.anchoredPosition = startPos;
        rt.SetSiblingIndex(startSibling);
        if (onDrop != null) onDrop(e);
    }

    /* drag the item itself, autoscroll the view at the edges */
    void Update()
    {
        // Runs each frame so edge autoscroll continues while the pointer is held still.
        if (!dragging || scroll == null || lastEvent == null) return;
        RectTransform view = scroll.viewport != null ? scroll.viewport
            : scroll.GetComponent<RectTransform>();
        RectTransform content = scroll.content;
        Vector2 p;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(view, lastEvent.position,
            lastEvent.pressEventCamera, out p))
        {
            float vel = 0f;
            // Pointer near the left edge moves content right (positive x) to reveal earlier items,
            // and the reverse at the right.
            if (p.x < view.rect.xMin + EdgeZone) vel = 1f;
            else if (p.x > view.rect.xMax - EdgeZone) vel = -1f;
            if (vel != 0f)
            {
                // Content x is clamped from 0 (left end) to view width minus content width;
                // content narrower than the view does not move.
                float min = Mathf.Min(0f, view.rect.width - content.rect.width);
                float x = Mathf.Clamp(content.anchoredPosition.x + vel * EdgeSpeed * Time.unscaledDeltaTime,
                    min, 0f);
                content.anchoredPosition = new Vector2(x, content.anchoredPosition.y);
            }
        }
        follow();
    }

    void follow()
    {
        RectTransform rt = (RectTransform)transform;
        Vector3 w;
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle((RectTransform)rt.parent,
            lastEvent.position, lastEvent.pressEventCamera, out w))
            rt.position = new Vector3(w.x, rt.position.y, rt.position.z);
    }
}

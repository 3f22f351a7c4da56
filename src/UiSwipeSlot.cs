using System;
using UnityEngine;
using UnityEngine.EventSystems;

// Vuốt ngang panel: trong lúc kéo báo màn hình quãng đã kéo, thả tay thì báo kèm ngưỡng để màn hình
// sang slot/trang kế hoặc trả panel về chỗ cũ.
public class UiSwipeSlot : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    const float Threshold = 100f;

    Action<float> onDrag;
    Action<float, float> onEnd;
    float dragged;

    void Awake()
    {
        ISwipeSlotTarget target = GetComponentInParent<ISwipeSlotTarget>();
        if (target != null) { onDrag = target.OnSwipeDrag; onEnd = target.OnSwipeEnd; return; }
        // ScrTails pages two panels, each with its own pair of handlers.
        ScrTails tails = GetComponentInParent<ScrTails>();
        if (transform == tails.panelSlotDetail) { onDrag = tails.OnSlotSwipeDrag; onEnd = tails.OnSlotSwipeEnd; }
        else { onDrag = tails.OnBeastSwipeDrag; onEnd = tails.OnBeastSwipeEnd; }
    }

    public void OnBeginDrag(PointerEventData eventData) { dragged = 0f; }

    public void OnDrag(PointerEventData eventData)
    {
        dragged += eventData.delta.x;
        onDrag(dragged);
    }

    public void OnEndDrag(PointerEventData eventData) { onEnd(dragged, Threshold); }
}

using System;
using UnityEngine;
using UnityEngine.EventSystems;

// Vuốt panel sang trái quá ngưỡng thì đóng; chưa tới ngưỡng thì trả panel về chỗ cũ.
public class UiSwipeClose : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    const float Threshold = 160f;

    public event Action OnClose;

    RectTransform rt;
    Vector2 start;
    float dragged;

    void Awake() { rt = (RectTransform)transform; }

    public void OnBeginDrag(PointerEventData eventData)
    {
        start = rt.anchoredPosition;
        dragged = 0f;
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Only the leftward part follows the finger: the panel closes to the left and never
        // slides right of where it rests.
        dragged = Mathf.Min(0f, dragged + eventData.delta.x);
        rt.anchoredPosition = new Vector2(start.x + dragged, start.y);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (dragged <= -Threshold && OnClose != null) OnClose();
        else rt.anchoredPosition = start;
    }
}

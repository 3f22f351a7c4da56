using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

// Trên text chat: bấm vào tên người gửi (thẻ <link="userId">) thì báo OnName(userId).
public class UiChatNameClick : MonoBehaviour, IPointerClickHandler
{
    public event Action<int> OnName;

    TMP_Text txt;

    void Awake() { txt = GetComponent<TMP_Text>(); }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (txt == null || OnName == null) return;
        int i = TMP_TextUtilities.FindIntersectingLink(txt, eventData.position, eventData.pressEventCamera);
        int userId;
        if (i >= 0 && int.TryParse(txt.textInfo.linkInfo[i].GetLinkID(), out userId)) OnName(userId);
    }
}

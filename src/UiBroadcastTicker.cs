/*
 * Shows queued rich-text messages one at a time as a strip that scrolls from right to left inside
 * a clipped area. Create builds the hierarchy and leaves it inactive. Enqueue adds a message and
 * activates the object. Activation runs OnEnable, which starts the run coroutine. run takes
 * messages from the queue until it is empty, then hides the strip again.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Broadcast marquee: pops when something is queued, scrolls the
/// queued messages right-to-left across a clipped viewport, then hides again.</summary>
public class UiBroadcastTicker : MonoBehaviour
{
    const float Speed = 110f;   // px / second, right to left
    const float Gap   = 40f;    // breathing room between repeats
    const int MaxQueue = 20;

    RectTransform root;      // anchored holder — bounds
    RectTransform textRt;    // scrolling text
    TextMeshProUGUI text;
    readonly Queue<string> queue = new Queue<string>();
    float width;
    bool running;

    /// <summary>Builds the marquee under a parent (icon left + scrolling text).</summary>
    public static UiBroadcastTicker Create(Transform parent, TMP_FontAsset font, Sprite icon,
        Vector2 pos, Vector2 size)
    {
        var go = new GameObject("BroadcastTicker",
            typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(UiBroadcastTicker));
        go.transform.SetParent(parent, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        var bg = go.GetComponent<Image>();
        bg.color = new Color(0.05f, 0.04f, 0.08f, 0.78f);
        bg.raycastTarget = false;
        // The icon is a square as tall as the strip; with no icon the width becomes 0, so the text
        // area starts 8 px from the left edge.
        float iconW = size.y;
        if (icon != null)
        {
            var ig = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            ig.transform.SetParent(go.transform, false);
            var irt = ig.GetComponent<RectTransform>();
            irt.anchorMin = irt.anchorMax = new Vector2(0f, 0.5f);
            irt.pivot = new Vector2(0f, 0.5f);
            irt.sizeDelta = new Vector2(iconW, iconW);
            irt.anchoredPosition = new Vector2(4f, 0f);
            var img = ig.GetComponent<Image>();
            img.sprite = icon; img.preserveAspect = true; img.raycastTarget = false;
        }
        else iconW = 0f;
        var ar = new GameObject("Area", typeof(RectTransform), typeof(RectMask2D));
        ar.transform.SetParent(go.transform, false);
        var art = ar.GetComponent<RectTransform>();
        art.anchorMin = Vector2.zero; art.anchorMax = Vector2.one;
        // The area is inset past the icon on the left and by 6 px on the right, and its RectMask2D
        // clips the scrolling text to that region.
        art.offsetMin = new Vector2(iconW + 8f, 0f);
        art.offsetMax = new Vector2(-6f, 0f);
        var tg = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        tg.transform.SetParent(ar.transform, false);
        var trt = tg.GetComponent<RectTransform>();
        trt.anchorMin = trt.anchorMax = new Vector2(0f, 0.5f);
        trt.pivot = new Vector2(0f, 0.5f);
        var tmp = tg.GetComponent<TextMeshProUGUI>();
        if (font != null) tmp.font = font;
        tmp.fontSize = 22f;
        tmp.color = Color.white;
        tmp.alignment = TextAlignmentOptions.MidlineLeft;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.raycastTarget = false;
        tmp.richText = true;
        var t = go.GetComponent<UiBroadcastTicker>();
        t.root = rt; t.textRt = trt; t.text = tmp;
        // Starts hidden; Enqueue activates it when the first message arrives.
        go.SetActive(false);
        return t;
    }

    /// <summary>Queue a banner (rich text); pops in and scrolls the lot through.</summary>
    public void Enqueue(string richText)
    {
        // When 20 messages are already waiting, the oldest is dropped to make room.
        if (queue.Count >= MaxQueue) queue.Dequeue(); // never unbounded
        queue.Enqueue(richText);
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        // Activating the object above runs OnEnable, which starts run; run sets running before its
        // first yield, so this check stops a second coroutine from starting.
        if (!running && isActiveAndEnabled) StartCoroutine(run());
    }

    void OnEnable()
    {
        // Deactivation stops the coroutine without reaching the reset at the end of run, so the
        // flag is cleared here or no new run could start.
        running = false; // a deactivated run was killed mid-flight
        if (queue.Count > 0) StartCoroutine(run());
    }

    IEnumerator run()
    {
        running = true;
        var area = (RectTransform)textRt.parent;
        while (queue.Count > 0)
        {
            text.text = queue.Dequeue();
            text.ForceMeshUpdate();
            width = text.preferredWidth;
            textRt.sizeDelta = new Vector2(width, area.rect.height);
            // For example, with a 600 px area and a 300 px message, x falls from 600 to below
            // -340, which takes about 8.5 s at 110 px/s. Unscaled time keeps it moving while the
            // game is paused.
            float x = area.rect.width; // start fully off the right edge
            while (x > -width - Gap)
            {
                x -= Speed * Time.unscaledDeltaTime;
                textRt.anchoredPosition = new Vector2(x, 0f);
                yield return null;
            }
        }
        running = false;
        // Hiding after the last message also lets the next Enqueue's activation restart the loop
        // through OnEnable.
        gameObject.SetActive(false);
    }
}

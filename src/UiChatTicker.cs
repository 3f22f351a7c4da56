/*
 * Keeps a short, time-limited list of world-channel chat lines and shows them either as one static
 * line or, once two or more are held, as a scrolling marquee. ChatClient events feed add and
 * refresh, and both then call apply, which picks the display mode. Update drops expired lines and
 * calls apply again. The state shared between these methods is active (kept sorted by Id),
 * shownId, staticId and the two coroutine handles. saveLayout runs in Start before anything can
 * start the marquee, so restoreLayout always has a home layout to return to.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Small bubble above the chat dock that cycles through the most recent
/// world-channel messages: a slide-and-fade swap for a single line, a
/// horizontal marquee once two or more accumulate, each line kept for five
/// minutes (at most ten at a time).
/// Clicking opens the chat window; the horn wiggles on each new line.
/// </summary>
public class UiChatTicker : MonoBehaviour
{
    public GameObject content;
    public RectTransform horn;
    public TextMeshProUGUI txtLine;
    public Button btnOpen;

    const float Swap = 0.3f;
    const float Life = 300f;
    const int MaxActive = 10;
    const float Speed = 110f;
    const string Sep = "        ";

    class Item
    {
        public ChatLine Line;
        public float Expire;
    }

    readonly List<Item> active = new List<Item>();
    /// <summary>
    /// Highest line Id ever adopted, so refresh never re-adds a line that has already expired or
    /// been trimmed.
    /// </summary>
    int shownId;
    /// <summary>
    /// Id of the line currently shown statically; 0 means none, which forces the next apply to
    /// rewrite the text.
    /// </summary>
    int staticId;
    Coroutine swapCo, marqueeCo;
    bool started;
    Vector2 homeMin, homeMax, homePivot, homePos, homeSize;
    TextAlignmentOptions homeAlign;
    TextWrappingModes homeWrap;
    TextOverflowModes homeOverflow;

    void Start()
    {
        saveLayout();
        // OnEnable runs before Start on the first enable, so this flag stops apply from running
        // before the layout is saved and the listeners are attached.
        started = true;
        btnOpen.onClick.AddListener(delegate { ScrChat.Open(1, 0, ""); });
        ChatClient.OnChanged += refresh;
        ChatClient.OnNewMessage += onNewMessage;
        refresh();
    }

    void OnDestroy()
    {
        ChatClient.OnChanged -= refresh;
        ChatClient.OnNewMessage -= onNewMessage;
    }

    void OnDisable()
    {
        // Unity stops coroutines when the object is disabled, so here the handles are only cleared
        // and the text's layout, position and alpha are reset by hand.
        if (marqueeCo != null) { marqueeCo = null; restoreLayout(); }
        if (swapCo != null)
        {
            swapCo = null;
            txtLine.rectTransform.anchoredPosition = homePos;
            txtLine.alpha = 1f;
        }
        staticId = 0;                      /* re-show the current line on reopen */
    }

    void OnEnable()
    {
        if (started) apply(false);
    }

    void Update()
    {
        // RemoveAll returns how many items it removed, so apply runs only on a frame where
        // something expired.
        if (active.RemoveAll(it => it.Expire <= Time.unscaledTime) > 0) apply(false);
    }

    static ChatLine latest()
    {
        for (int j = ChatClient.WorldLines.Count - 1; j >= 0; j--)
        {
            ChatLine l = ChatClient.WorldLines[j];
            if (visible(l)) return l;
        }
        return null;
    }

    static bool visible(ChatLine l)
    {
        // The user's own lines stay visible even if their Id is on the block list.
        return l.UserId == ChatClient.Me || !ChatClient.Blocked.Contains(l.UserId);
    }

    static string format(ChatLine l)
    {
        // Escaped text wrapped in noparse keeps names and messages from being read as rich-text
        // tags.
        return "<b><noparse>" + ScrChat.esc(l.Name) + "</noparse></b>: <noparse>" + ScrChat.esc(l.Text) + "</noparse>";
    }

    bool add(ChatLine l)
    {
        // A duplicate Id returns false and does not extend that line's expiry.
        if (active.Exists(it => it.Line.Id == l.Id)) return false;
        active.Add(new Item { Line = l, Expire = Time.unscaledTime + Life });
        // Ascending Id order makes index 0 the oldest, so with 11 items RemoveAt(0) drops the
        // lowest Id and leaves 10.
        active.Sort((a, b) => a.Line.Id.CompareTo(b.Line.Id));
        while (active.Count > MaxActive) active.RemoveAt(0);
        if (l.Id > shownId) shownId = l.Id;
        return true;
    }

    /* Scrollback growth / local echo / block list / new sessions re-adopt. */
    void refresh()
    {
        // Drops lines whose sender is now blocked and lines no longer present in WorldLines.
        active.RemoveAll(it => !visible(it.Line)
            || !ChatClient.WorldLines.Exists(w => w.Id == it.Line.Id));
        ChatLine top = latest();
        // With shownId 40, a latest line of 40 adds nothing, while a latest line of 41 is adopted.
        if (top != null && top.Id > shownId) add(top);
        apply(false);
    }

    void onNewMessage(ChatLine line, int channel)
    {
        // Only channel 1 is shown, and messages that arrive while the ticker is disabled are
        // skipped here.
        if (channel != 1 || !isActiveAndEnabled) return;
        add(line);
        apply(true);
        StartCoroutine(UiChatDock.wiggle(horn));
    }

    void apply(bool animate)
    {
        if (active.Count == 0)
        {
            stopMarquee();
            staticId = 0;
            content.SetActive(false);
            return;
        }
        content.SetActive(true);

        if (active.Count >= 2)
        {
            // A running marquee rebuilds its text from active on every pass, so it needs no
            // restart, and a coroutine cannot start while the ticker is inactive.
            if (marqueeCo != null || !isActiveAndEnabled) return;
            if (swapCo != null)
            {
                StopCoroutine(swapCo);
                swapCo = null;
                txtLine.rectTransform.anchoredPosition = homePos;
                txtLine.alpha = 1f;
            }
            staticId = 0;
            marqueeCo = StartCoroutine(marquee());
            return;
        }

        ChatLine l = active[0].Line;
        // Leaving marquee mode restores the layout and sets the text directly, without the swap
        // animation.
        if (marqueeCo != null) { stopMarquee(); staticId = 0; animate = false; }
        // When the same line is already on show, there is nothing to redraw.
        if (l.Id == staticId) return;
        staticId = l.Id;
        if (animate && isActiveAndEnabled)
        {
            if (swapCo != null) StopCoroutine(swapCo);
            swapCo = StartCoroutine(swapTo(format(l)));
        }
        else if (swapCo == null) txtLine.text = format(l);
    }

    IEnumerator swapTo(string text)
    {
        RectTransform rt = txtLine.rectTransform;
        Vector2 home = rt.anchoredPosition;
        // Each half lasts Swap*0.5 = 0.15 s. The old text rises one height while fading out, then
        // the new text rises from one height below into place while fading in.
        float h = rt.rect.height;
        for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / (Swap * 0.5f))
        {
            rt.anchoredPosition = home + new Vector2(0f, h * t);
            txtLine.alpha = 1f - t;
            yield return null;
        }
        txtLine.text = text;
        for (float t = 0f; t < 1f; t += Time.unscaledDeltaTime / (Swap * 0.5f))
        {
            rt.anchoredPosition = home - new Vector2(0f, h * (1f - t));
            txtLine.alpha = t;
            yield return null;
        }
        rt.anchoredPosition = home;
        txtLine.alpha = 1f;
        swapCo = null;
    }

    /* Left-anchor the text, scroll it in from the parent's right edge until
    it has fully left on the left, and rebuild the line from the current set
    on each pass. */
    IEnumerator marquee()
    {
        RectTransform rt = txtLine.rectTransform;
        RectTransform area = (RectTransform)rt.parent;
        // A left-middle pivot and anchors make anchoredPosition.x the text's left edge, measured
        // from the parent's left edge.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 0.5f);
        txtLine.alignment = TextAlignmentOptions.MidlineLeft;
        txtLine.textWrappingMode = TextWrappingModes.NoWrap;
        txtLine.overflowMode = TextOverflowModes.Overflow;
        StringBuilder sb = new StringBuilder();
        while (true)
        {
            sb.Clear();
            for (int i = 0; i < active.Count; i++)
            {
                if (i > 0) sb.Append(Sep);
                sb.Append(format(active[i].Line));
            }
            txtLine.text = sb.ToString();
            // ForceMeshUpdate makes preferredWidth reflect the newly built text.
            txtLine.ForceMeshUpdate();
            float w = txtLine.preferredWidth;
            rt.sizeDelta = new Vector2(w, area.rect.height);
            // Each pass starts just past the right edge. With an area 400 wide and text 1000 wide,
            // a pass takes (400+1000)/110 ≈ 12.7 s.
            float x = area.rect.width;
            while (x > -w)
            {
                rt.anchoredPosition = new Vector2(x, 0f);
                yield return null;
                x -= Speed * Time.unscaledDeltaTime;
            }
        }
    }

    void stopMarquee()
    {
        // Does nothing when no marquee is running, so callers can invoke it unconditionally.
        if (marqueeCo == null) return;
        StopCoroutine(marqueeCo);
        marqueeCo = null;
        restoreLayout();
    }

    void saveLayout()
    {
        RectTransform rt = txtLine.rectTransform;
        homeMin = rt.anchorMin;
        homeMax = rt.anchorMax;
        homePivot = rt.pivot;
        homePos = rt.anchoredPosition;
        // sizeDelta is saved because the marquee overwrites it with the measured text width.
        homeSize = rt.sizeDelta;
        homeAlign = txtLine.alignment;
        homeWrap = txtLine.textWrappingMode;
        homeOverflow = txtLine.overflowMode;
    }

    void restoreLayout()
    {
        RectTransform rt = txtLine.rectTransform;
        rt.anchorMin = homeMin;
        rt.anchorMax = homeMax;
        rt.pivot = homePivot;
        rt.anchoredPosition = homePos;
        rt.sizeDelta = homeSize;
        txtLine.alignment = homeAlign;
        txtLine.textWrappingMode = homeWrap;
        txtLine.overflowMode = homeOverflow;
    }
}

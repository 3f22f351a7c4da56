using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// On mobile the software keyboard can cover the focused field. While a field
// is focused, show a floating card above the keyboard that zooms out from the
// field and mirrors its label and value with a blinking caret. The card is
// read-only; typing still goes to the field itself.
public class UiInputMirror : MonoBehaviour
{
    /// <summary>
    /// The card sits 300 units above the centre of the 720x1280 overlay.
    /// </summary>
    const float PanelW = 640f, PanelH = 116f, PanelY = 300f; // popup size/pos in the 720x1280 reference space
    const float FontSize = 46f;
    const float ZoomIn = 0.22f, ZoomOut = 0.14f; // animation seconds

    /// <summary>
    /// This state is shared by every mirror, so only one card, the current one, is visible at a
    /// time.
    /// </summary>
    static RectTransform host; // lazily-built global overlay host
    static RectTransform panel;
    static CanvasGroup group;
    static Image dim;
    static TextMeshProUGUI txtLabel, txtValue;
    static UiInputMirror current;
    static Coroutine anim;

    TMP_InputField field;

    public static bool Enabled
    { // mobile only (touch device)
        get { return Application.isMobilePlatform || SystemInfo.deviceType == DeviceType.Handheld; }
    }

    // Called once per panel with its editable fields (after Lang.Apply so
    // placeholders hold their final language).
    public static void Attach(params TMP_InputField[] fields)
    {
        foreach (TMP_InputField f in fields)
        { // null entries skipped
            if (f == null) continue;
            f.onFocusSelectAll = false;
            // The caret coroutine runs on every platform, but the mirror component is added only
            // on mobile.
            f.onSelect.AddListener(delegate(string _) { f.StartCoroutine(caretToEnd(f)); });
            if (Enabled && f.GetComponent<UiInputMirror>() == null) f.gameObject.AddComponent<UiInputMirror>();
        }
    }

    // Put the caret at the end of the existing text when a field is focused.
    static IEnumerator caretToEnd(TMP_InputField f)
    {
        yield return null;
        if (f != null && f.isFocused) f.MoveTextEnd(false);
        // The software keyboard applies its own selection after the first yield, so keep enforcing end-of-text while it is open.
        for (int i = 0; i < 90 && f != null && f.isFocused; i++)
        { // ~1.5s
            TouchScreenKeyboard kb = f.touchScreenKeyboard;
            if (kb != null && kb.status == TouchScreenKeyboard.Status.Visible && kb.canSetSelection)
            {
                yield return null; // after the keyboard's own selection lands
                if (f != null && f.isFocused) kb.selection = new RangeInt(f.text.Length, 0);
                yield break;
            }
            yield return null;
        }
    }

    void Awake() { field = GetComponent<TMP_InputField>(); }

    void OnDisable()
    {
        // Hiding here stops the card from lingering after its field is disabled or unloaded.
        if (current == this) hide(); // scene change/inactive while focused
    }

    void Update()
    {
        bool focused = field != null && field.isFocused;
        // The show and hide comparisons also hand the card over when focus moves directly from one
        // field to another.
        if (focused && current != this) show();
        else if (!focused && current == this) hide();
        if (current == this) refresh();
    }

    void show()
    {
        ensureHost();
        current = this;
        // Mirror the value font so glyphs match; placeholder holds the field label (already localized)
        txtValue.font = field.textComponent.font;
        txtLabel.font = field.textComponent.font;
        TMP_Text ph = field.placeholder as TMP_Text;
        txtLabel.text = ph != null ? ph.text : "";
        refresh();
        host.gameObject.SetActive(true);
        play(zoom(sourcePos(), sourceScale(), Vector2.up * PanelY, 1f, 0f, 1f, ZoomIn, true));
    }

    void hide()
    {
        current = null;
        // hide runs even if the host was never built, so it checks for that first.
        if (host == null || !host.gameObject.activeSelf) return;
        // The card closes from its current position, scale and alpha, so closing mid-animation
        // continues smoothly.
        play(zoom(panel.anchoredPosition, panel.localScale.x, sourcePos(), sourceScale(),
            group.alpha, 0f, ZoomOut, false));
    }

    // caret derived from stringPosition (clamped), refreshed every frame
    void refresh()
    {
        // Blinking caret so the mirrored value shows where typing goes.
        string t = field.textComponent.text.Replace("\u200B", "");
        // stringPosition is clamped because the zero-width spaces removed above can make the
        // string shorter than the index.
        int pos = Mathf.Clamp(field.stringPosition, 0, t.Length);
        // On each frame of the hidden phase the bar is drawn transparent instead of removed, so
        // the text does not shift when it blinks.
        string caret = Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f ? "<color=#f3c14a>|</color>" : "<alpha=#00>|<alpha=#FF>";
        // noparse keeps typed angle brackets from being read as rich-text tags.
        txtValue.text = "<noparse>" + t.Substring(0, pos) + "</noparse>" + caret + "<noparse>" + t.Substring(pos) + "</noparse>";
    }

    // Animation endpoints come from the field's current on-screen placement.
    Vector2 sourcePos()
    {
        RectTransform rt = (RectTransform)field.transform;
        Canvas c = field.GetComponentInParent<Canvas>();
        Vector2 sp = RectTransformUtility.WorldToScreenPoint(c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null, rt.TransformPoint(rt.rect.center));
        Vector2 lp;
        // A null camera is used because the host canvas is Screen Space Overlay.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(host, sp, null, out lp);
        return lp;
    }
    float sourceScale()
    {
        RectTransform rt = (RectTransform)field.transform;
        Canvas c = field.GetComponentInParent<Canvas>();
        Camera cam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
        Vector3[] corners = new Vector3[4];
        rt.GetWorldCorners(corners); // bl,tl,tr,br
        // The scale is the field's on-screen width divided by the card's screen width, clamped to
        // 0.2..1; for example a 320 px field over a 640 px card gives 0.5.
        return Mathf.Clamp((RectTransformUtility.WorldToScreenPoint(cam, corners[2]) - RectTransformUtility.WorldToScreenPoint(cam, corners[1])).x / (PanelW * host.lossyScale.x), 0.2f, 1f);
    }

    static void play(IEnumerator co)
    {
        // The host carries its own UiInputMirror only so that animations have a persistent runner.
        MonoBehaviour m = host.GetComponent<UiInputMirror>();
        if (anim != null) m.StopCoroutine(anim);
        anim = m.StartCoroutine(co);
    }

    static IEnumerator zoom(Vector2 p0, float s0, Vector2 p1, float s1,
                            float a0, float a1, float dur, bool opening)
    {
        for (float t = 0f; t < dur; t += Time.unscaledDeltaTime)
        {
            float u = t / dur;
            // Opening moves out from the field and settles with a small overshoot; closing eases in.
            float e = opening ? 1f + 2.2f * Mathf.Pow(u - 1f, 3f) + 1.2f * Mathf.Pow(u - 1f, 2f) : u * u;
            panel.anchoredPosition = Vector2.LerpUnclamped(p0, p1, e);
            panel.localScale = Vector3.one * Mathf.LerpUnclamped(s0, s1, e);
            // When opening, alpha reaches full at half the duration.
            group.alpha = Mathf.Lerp(a0, a1, opening ? Mathf.Clamp01(u * 2f) : u);
            yield return null;
        }
        // The end values are set exactly because the loop can exit before u reaches 1.
        panel.anchoredPosition = p1;
        panel.localScale = Vector3.one * s1;
        group.alpha = a1;
        // The host is deactivated only after the close animation finishes; the next show
        // reactivates it.
        if (!opening) host.gameObject.SetActive(false);
        anim = null;
    }

    // ---- global overlay (lazily built once; DontDestroyOnLoad across scenes) ----

    static void ensureHost()
    {
        if (host != null) return;
        GameObject go = new GameObject("InputMirrorCanvas", typeof(RectTransform),
            typeof(Canvas), typeof(CanvasScaler), typeof(CanvasGroup), typeof(UiInputMirror));
        Canvas c = go.GetComponent<Canvas>();
        c.renderMode = RenderMode.ScreenSpaceOverlay;
        c.sortingOrder = 900; // above scene canvases
        CanvasScaler cs = go.GetComponent<CanvasScaler>();
        cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        cs.referenceResolution = new Vector2(720, 1280);
        // A match value of 1 scales by height, so PanelY stays proportional on tall screens.
        cs.matchWidthOrHeight = 1f;
        group = go.GetComponent<CanvasGroup>();
        // The overlay never takes input, so taps still reach the real field under it.
        group.blocksRaycasts = false; // never block scene UI
        group.interactable = false;
        Object.DontDestroyOnLoad(go);
        host = (RectTransform)go.transform;

        // Dim the page behind the card.
        dim = image("Dim", host, null, new Color(0f, 0f, 0f, 0.35f));
        stretch(dim.rectTransform);

        panel = new GameObject("Panel", typeof(RectTransform)).GetComponent<RectTransform>();
        panel.SetParent(host, false);
        panel.sizeDelta = new Vector2(PanelW, PanelH);
        // Soft glow behind the card
        image("Glow", panel, UiShapes.Glow(), new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.45f))
            .rectTransform.sizeDelta = new Vector2(PanelW + 140, PanelH + 140);
        // Gold ring slightly larger than the fill
        Image ring = image("Border", panel, UiShapes.Round(), UiPalette.Gold);
        ring.type = Image.Type.Sliced;
        ring.rectTransform.sizeDelta = new Vector2(PanelW + 8, PanelH + 8);
        Image fill = image("Fill", panel, UiShapes.Round(), UiPalette.CardFill);
        fill.type = Image.Type.Sliced;
        fill.rectTransform.sizeDelta = new Vector2(PanelW, PanelH);

        txtLabel = text("Label", panel, 22, UiPalette.SubOnDark);
        // At a y of 80 the label clears the top edge of the 116-tall card.
        txtLabel.rectTransform.anchoredPosition = new Vector2(0, 80); // above the card
        txtLabel.rectTransform.sizeDelta = new Vector2(PanelW, 36);
        txtValue = text("Value", panel, FontSize, UiPalette.TextOnDark);
        txtValue.rectTransform.sizeDelta = new Vector2(PanelW - 48, PanelH);
        txtValue.richText = true;
        txtValue.overflowMode = TextOverflowModes.Ellipsis;
        txtValue.horizontalAlignment = HorizontalAlignmentOptions.Center;

        host.gameObject.SetActive(false);
    }

    static Image image(string name, Transform parent, Sprite sprite, Color color)
    {
        Image img = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        img.transform.SetParent(parent, false);
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        return img;
    }

    static TextMeshProUGUI text(string name, Transform parent, float size, Color color)
    {
        TextMeshProUGUI t = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI))
            .GetComponent<TextMeshProUGUI>();
        t.transform.SetParent(parent, false);
        t.fontSize = size;
        t.color = color;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;
        return t;
    }

    static void stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }
}

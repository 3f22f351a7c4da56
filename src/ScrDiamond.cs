/*
 * Shows a daily diamond-spending milestone screen. On start it runs one server query that returns
 * today's spent amount, the next milestone and the seconds left, plus a table of milestone and
 * reward rows. readRows groups those rows into Row objects with precomputed vertical offsets.
 * buildUi creates the header, scroll view and countdown pills once, while buildRows rebuilds every
 * milestone card on each load. Update animates the countdown from endAt. A Claim button runs
 * claimMilestones, which calls the claim procedure, merges the granted items, reloads without the
 * intro animation and then shows a popup, reveal or notice. grabStyles must run before any builder
 * because all of them copy fonts, a sprite and a button template that it captures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScrDiamond : MonoBehaviour
{
    public TextMeshProUGUI txtTimeDown;
    public TextMeshProUGUI txtFrom;
    public TextMeshProUGUI txtSpend;
    public GameObject btnInfo;
    public GameObject panelInfo;
    public GameObject btnClosePanelInfo;
    public GameObject panelReveal;
    public TextMeshProUGUI txtInfo;
    public RectTransform contentGift;
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;

    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);
    static readonly Vector2 Left = new Vector2(0f, 0.5f);
    /// <summary>
    /// ViewH is both the viewport height set in buildUi and the visible height that scrollToFocus
    /// subtracts from the content height, so the two stay in step only while they share this
    /// constant.
    /// </summary>
    const float ViewW = 680f, ViewH = 800f, RowGap = 12f;
    const float NormalH = 132f, BigH = 156f;
    /// <summary>
    /// Slots start at x=140 on the card. With three normal rewards the centres are 186, 288 and
    /// 390, and the last slot ends at 436, left of the right-hand column at 550.
    /// </summary>
    const float SlotNormal = 92f, SlotBig = 108f, SlotGap = 10f;
    /// <summary>
    /// Milestones at or above this value get the taller row, bigger slots, a gold border and a
    /// smaller milestone font.
    /// </summary>
    const int BigFrom = 10000;

    /// <summary>
    /// One item of a milestone's reward list. The same shape also accumulates merged totals while
    /// claiming.
    /// </summary>
    class Reward { public int ItemId; public long Qty; public string Name; public Sprite Sprite; }
    /// <summary>
    /// A diamond icon and a number, laid out by hand so the icon sits right against text of any
    /// width.
    /// </summary>
    class IconNum
    {
        public RectTransform Root;
        public Image Icon;
        public TextMeshProUGUI Text;
        public float Size; public int Align;   // -1 sola yaslı, 0 ortalı, 1 ayna
        /// <summary>
        /// Example: Size 36 and a preferred text width of 60 give tw 64 and a group width of 106.
        /// With Align 0 the left edge is -53, the icon centre is -35 and the text centre is 21, so
        /// the group spans -53 to 53 around the root. Align 1 ends the group at the root's x, and
        /// Align -1 starts it there.
        /// </summary>
        public void Set(string s)
        {
            Text.text = s;
            // Adds 4 px of slack to the measured width so the last glyph is not clipped.
            float tw = Text.GetPreferredValues(s).x + 4f;
            float grp = Size + 6f + tw, left = Align < 0 ? 0f : Align == 0 ? -grp * 0.5f : -grp;
            Icon.rectTransform.anchoredPosition = new Vector2(left + Size * 0.5f, 0f);
            RectTransform trt = Text.rectTransform;
            trt.sizeDelta = new Vector2(tw, Size + 8f);
            trt.anchoredPosition = new Vector2(left + Size + 6f + tw * 0.5f, 0f);
        }
    }
    /// <summary>
    /// One milestone card. Top and Height are in content pixels measured down from the top of the
    /// scroll content.
    /// </summary>
    class Row
    {
        public int Milestone;
        public bool Reached;
        public bool Claimed;
        public bool Big;
        public RectTransform Rt;
        public float Top, Height;
        public List<Reward> Rewards = new List<Reward>();
    }
    List<Row> rows = new List<Row>();

    ScrollRect scroll;
    RectTransform contentRt, barFill;
    TextMeshProUGUI txtNext, txtTimer;
    RectTransform timerRt;
    IconNum spent, next;
    Sprite diamond;
    /// <summary>
    /// Holds the running slide so that a newer scroll request can stop it first.
    /// </summary>
    Coroutine scrolling;
    long todaySpent;
    bool built;
    /// <summary>
    /// The realtimeSinceStartup value at which the countdown reaches zero. It stays 0 until a load
    /// succeeds, which keeps Update idle.
    /// </summary>
    float endAt;
    /// <summary>
    /// -1 matches no real second or key, so the next Update always redraws the timer.
    /// </summary>
    long lastSec = -1, lastKey = -1;
    /// <summary>
    /// Seconds since the displayed second last changed. Starting at 1 makes the pop factor 1-1*4,
    /// clamped to 0, so nothing pulses before the first tick.
    /// </summary>
    float tickT = 1f;

    TextMeshProUGUI styleTitle, styleBody;
    Button styleButton;

    /// <summary>
    /// Runs as a coroutine. Styles are captured before the first load because buildUi and buildRows
    /// read them.
    /// </summary>
    IEnumerator Start()
    {
        panelInfo.SetActive(false);
        btnInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(true));
        btnClosePanelInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(false));
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T("[h]Every Diamond you spend today counts[/h]\n[*] Reach each milestone below (from [y]300[/] Diamond) to get [g]3 gifts[/]\n[*] Tap [b]Claim[/] on a milestone; unclaimed gifts go to your [b]Mail[/] at day's end\n[*] [d]Progress resets tomorrow[/]"));
        panelNotice.SetActive(false);
        grabStyles();
        yield return loadGiftList(true);
    }

    // Mevcut yazı stilleri ile editördeki butonu satır tasarımında kullanırız.
    void grabStyles()
    {
        styleTitle = txtTimeDown;
        // Expects the first child of contentGift to contain a child named ButtonClaim. That button
        // becomes the template cloned by makeButton, even though its ancestor card is hidden
        // below.
        Button any = contentGift.GetChild(0).Find("ButtonClaim").GetComponent<Button>();
        styleButton = any;
        styleBody = any.GetComponentInChildren<TextMeshProUGUI>(true);
        // A null sprite is allowed: every diamond image built later is disabled when this is null.
        diamond = ScrCommon.LoadSprite("Images/newui/diamond");
        // Editördeki alan: "Bugün harcandı: 0 Elmas / Sıradaki hedef: ..." etiketi gövdede
        // arka kartla çakışıyordu; sıra, bar ve etiket bu panel tarafından çiziliyor.
        if (txtSpend != null) txtSpend.gameObject.SetActive(false);
        // Puanlama tablosu da editördeki kartı kapatıyordu; bu ekran kendi başlık şeridini çiziyor.
        contentGift.parent.parent.gameObject.SetActive(false);
    }

    /// <summary>
    /// Accepts "1" or "True", so a bit column (a bool's ToString) and an integer column both work.
    /// A DBNull value yields false.
    /// </summary>
    static bool flag(object v)
    {
        string s = v.ToString();
        return s == "1" || s == "True";
    }

    /// <summary>
    /// focus true is the first-load path, which pops rows in and scrolls to the relevant milestone.
    /// false is used after a claim and keeps the current scroll offset instead.
    /// </summary>
    IEnumerator loadGiftList(bool focus)
    {
        DataSet ds = null;
        // The callback is the only thing that sets ds. If it never fires, ds stays null and the
        // failure branch below runs.
        yield return ConnectSv.Connect.Exec4(
            "EXECUTE dbo.P4DiamondSpending",
            (DataSet d) => ds = d);
        // Requires a summary table with at least one row and a second table of rewards. Otherwise
        // only a notice is shown and the existing UI is left as it was; on the very first load
        // nothing is built and endAt stays 0.
        if (ds == null || ds.Tables.Count < 2 || ds.Tables[0].Rows.Count == 0)
        {
            yield return ScrCommon.Notice(panelNotice, txtNotice, Lang.T("Could not load data!"), 2f);
            yield break;
        }

        DataRow row = ds.Tables[0].Rows[0];
        todaySpent = long.Parse(row["TodaySpent"].ToString());
        // A DBNull next milestone becomes 0, which refreshHeader treats as all milestones done:
        // full bar and no target number.
        int nextMilestone = row["NextMilestone"] == DBNull.Value ? 0 : int.Parse(row["NextMilestone"].ToString());
        long left;
        if (!ds.Tables[0].Columns.Contains("SecondsLeft") || row["SecondsLeft"] == DBNull.Value
            || !long.TryParse(row["SecondsLeft"].ToString(), out left))
        {
            // Falls back to the seconds until local midnight. For example, at 22:30:00 this gives
            // 5400.
            left = (long)(DateTime.Today.AddDays(1) - DateTime.Now).TotalSeconds;
        }
        // Moves the deadline onto the realtime clock so that time scale changes do not affect the
        // countdown.
        endAt = Time.realtimeSinceStartup + left;
        // Resets both caches so the new deadline is drawn on the next frame.
        lastSec = lastKey = -1;

        readRows(ds.Tables[1]);
        // The static frame is built only once. Later loads reuse it and rebuild only the rows.
        if (!built) { buildUi(); built = true; }

        // Yenilemelerde kaydırma yerinde kalır; böylece tıklayınca listenin üstüne atılmaz.
        float keep = contentRt.anchoredPosition.y;
        // The offset was read before this rebuild resizes the content, so the non-focus branch can
        // restore it.
        buildRows();
        refreshHeader(nextMilestone);
        // Forces layout of the freshly created rows so the content size is settled before
        // animating or scrolling.
        Canvas.ForceUpdateCanvases();
        if (focus)
        {
            // Only the first 12 rows pop, staggered by 0.02 s each; row 5, for example, starts at
            // 0.1 s.
            for (int i = 0; i < rows.Count && i < 12; i++) StartCoroutine(ScrCommon.PopRow(rows[i].Rt, i * 0.02f));
            scrollToFocus(0.5f);
        }
        else
        {
            contentRt.anchoredPosition = new Vector2(0f, keep);
        }
    }

    /// <summary>
    /// Rows must arrive grouped by Milestone. Consecutive data rows with the same milestone form
    /// one Row, whose Reached and Claimed come from the first of them. Tops accumulate height plus
    /// gap: three normal rows sit at 0, 144 and 288, and a fourth at 432.
    /// </summary>
    void readRows(DataTable dt)
    {
        rows.Clear();
        float top = 0f;
        Row cur = null;
        foreach (DataRow dr in dt.Rows)
        {
            int m = int.Parse(dr["Milestone"].ToString());
            if (cur == null || cur.Milestone != m)
            {
                cur = new Row
                {
                    Milestone = m,
                    Reached = flag(dr["Reached"]),
                    Claimed = flag(dr["Claimed"]),
                };
                cur.Big = m >= BigFrom;
                cur.Height = cur.Big ? BigH : NormalH;
                cur.Top = top;
                top += cur.Height + RowGap;
                rows.Add(cur);
            }
            // Every data row, including the first of a group, contributes one reward to the
            // current group.
            Reward w = new Reward { ItemId = int.Parse(dr["Item"].ToString()), Qty = Convert.ToInt64(dr["Quantity"]), Name = ScrCommon.NameOf(dr) };
            // Without an Img value Sprite stays null, and buildSlot then disables the icon.
            if (dr["Img"] != DBNull.Value) w.Sprite = ScrCommon.LoadSprite("Images/" + dr["Img"]);
            cur.Rewards.Add(w);
        }
    }

    /// <summary>
    /// Does nothing until buildUi has created the timer and a load has set endAt.
    /// </summary>
    void Update()
    {
        if (txtTimer == null || endAt <= 0f) return;
        float now = Time.realtimeSinceStartup;
        // Clamped at zero, so the display stops at 00:00:00.
        long sec = (long)Mathf.Max(0f, endAt - now);
        // The last hour switches to the stronger pop and the pulsing colour.
        bool burn = sec < 3600;
        // The colon is fully visible for the first 0.6 of each realtime second and dimmed for the
        // rest.
        bool colon = now % 1f < 0.6f;
        // Packs the second and the colon phase into one number. At 125 s, colon on gives 251 and
        // colon off gives 250, so the text is rebuilt at most twice a second.
        long key = sec * 2 + (colon ? 1 : 0);
        // Saniye ya da iki nokta değişmedikçe metin yenilenmez; rakamlar kaymasın diye sabit aralıkla
        // yazılır, iki nokta ise yanıp sönsün diye dönüşümlü olarak saydam tutulur.
        if (key != lastKey)
        {
            lastKey = key;
            // The dim separator is drawn at alpha 0x33 and opacity is restored for the digits
            // after it.
            string sep = colon ? ":" : "<alpha=#33>:<alpha=#FF>";
            TimeSpan ts = TimeSpan.FromSeconds(sec);
            // Each two-digit field is monospaced at 0.6em so the width does not change as digits
            // change.
            txtTimer.text = "<mspace=0.6em>" + ts.Hours.ToString("00") + "</mspace>" + sep
                + "<mspace=0.6em>" + ts.Minutes.ToString("00") + "</mspace>" + sep
                + "<mspace=0.6em>" + ts.Seconds.ToString("00") + "</mspace>";
        }
        // Geri sayım rakamları saniyede bir değişir; yükselip sönen kayan bir büyüklükle
        // kabarmaları teker teker de olsa hissettirir (son bir saatte daha belirgin).
        if (sec != lastSec) { lastSec = sec; tickT = 0f; }
        tickT += Time.unscaledDeltaTime;
        // Falls linearly from 1 to 0 within 0.25 s after each second change.
        float pop = Mathf.Max(0f, 1f - tickT * 4f);
        // Peak scale is 1.10 in the last hour and 1.05 otherwise.
        timerRt.localScale = Vector3.one * (1f + (burn ? 0.10f : 0.05f) * pop);
        // Under an hour the colour swings between a red mix and white with sin(now*6), about a
        // 1.05 s cycle. Otherwise it is plain gold.
        txtTimer.color = burn ? Color.Lerp(UiPalette.RedOnDark, Color.white, 0.5f + 0.5f * Mathf.Sin(now * 6f)) : UiPalette.Gold;
    }

    // ------------------------------------------------------------------ ARAYÜZ

    static RectTransform newRect(string name, Transform parent, Vector2 aMin, Vector2 aMax, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        // worldPositionStays false keeps the values below relative to the new parent.
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = aMin; rt.anchorMax = aMax; rt.pivot = pivot;
        rt.anchoredPosition = pos; rt.sizeDelta = size;
        return rt;
    }

    /// <summary>
    /// Decorative images turn off raycasts so they do not block scroll drags or button taps on top
    /// of them.
    /// </summary>
    static Image newImage(string name, Transform parent, Sprite sprite, Color color, Vector2 aMin, Vector2 aMax, Vector2 pos, Vector2 size, bool sliced = false)
    {
        Image im = newRect(name, parent, aMin, aMax, Mid, pos, size).gameObject.AddComponent<Image>();
        im.sprite = sprite; im.color = color; im.raycastTarget = false;
        // Sliced mode with a multiplier of 2 keeps the rounded corners the same size at any
        // rectangle size.
        if (sliced) { im.type = Image.Type.Sliced; im.pixelsPerUnitMultiplier = 2f; }
        return im;
    }

    TextMeshProUGUI newText(string name, Transform parent, TextMeshProUGUI style, string text, float size, Color color, TextAlignmentOptions align, Vector2 anchor, Vector2 pos, Vector2 sizeDelta, bool flat = false)
    {
        // Both anchors are set to one point, so sizeDelta is the absolute size of the text box.
        TextMeshProUGUI t = newRect(name, parent, anchor, anchor, Mid, pos, sizeDelta).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = style.font;
        t.fontSharedMaterial = style.fontSharedMaterial;
        if (flat) t.fontStyle = FontStyles.Bold;
        t.text = text; t.fontSize = size; t.color = color; t.alignment = align;
        // No wrapping and overflow mode: text can spill past its box rather than break onto new
        // lines.
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        return t;
    }

    IconNum newIconNum(Transform parent, Vector2 anchor, Vector2 pos, float size, int align, TextMeshProUGUI style, bool flat, float fontSize, Color color)
    {
        // The root's width of SlotGap (10) is only nominal. Set positions the icon and text beyond
        // it around the root's centre.
        RectTransform rt = newRect("IconNum", parent, anchor, anchor, Mid, pos, new Vector2(SlotGap, size));
        IconNum n = new IconNum();
        n.Root = rt; n.Size = size; n.Align = align;
        n.Icon = newImage("Icon", rt, diamond, Color.white, Mid, Mid, Vector2.zero, new Vector2(size, size));
        n.Icon.preserveAspect = true;
        n.Icon.enabled = diamond != null;
        n.Text = newText("Text", rt, style, "", fontSize, color, TextAlignmentOptions.Left, Mid, Vector2.zero, new Vector2(SlotGap, size + 8f), flat);
        return n;
    }

    /// <summary>
    /// All generated objects attach to the parent of txtTimeDown.
    /// </summary>
    void buildUi()
    {
        RectTransform panel = (RectTransform)txtTimeDown.transform.parent;

        // Üst şeridin altına: bugün harcanan, sıradaki hedef ve ona giden ilerleme çubuğu.
        buildHeader(panel);

        // Kaydırma alanı; satırlar maskenin içinde kalır.
        RectTransform viewport = newRect("GiftViewport", panel, Mid, Mid, Mid, new Vector2(0f, -160f), new Vector2(ViewW, ViewH));
        // A fully transparent Image gives the viewport a raycast surface, so dragging on empty
        // space still scrolls.
        viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
        viewport.gameObject.AddComponent<RectMask2D>();
        // The content stretches across the viewport with its pivot at the top. buildRows sets its
        // height, and rows are placed at negative Top.
        contentRt = newRect("GiftList", viewport, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), Vector2.zero, Vector2.zero);
        scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = contentRt;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Elastic;
        scroll.scrollSensitivity = 40f;

        // Kalan süre ve tarih iki küçük altın hap olarak üstün iki yanına; eski gri kutular gizlenir.
        timerRt = buildPill(panel, new Vector2(-115f, 392f), 34f, UiPalette.Gold, out txtTimer);
        // Two 210x48 pills sit 115 px either side of centre: the countdown on the left and today's
        // date on the right.
        TextMeshProUGUI txtDate;
        buildPill(panel, new Vector2(115f, 392f), 30f, UiPalette.TextOnDark, out txtDate);
        // The date comes from the local clock at build time. Since buildUi runs once, later
        // reloads do not update it.
        txtDate.text = DateTime.Now.ToString("dd/MM/yyyy");
        txtTimeDown.gameObject.SetActive(false);
        if (txtFrom != null) txtFrom.gameObject.SetActive(false);
    }

    // Altın halka + iç doldurma + orta yazı; kronometre ve tarihin ikisi de bunu kullanır.
    RectTransform buildPill(RectTransform panel, Vector2 pos, float fontSize, Color color, out TextMeshProUGUI text)
    {
        // A gold rounded rectangle with a fill inset by 4 px on each side, so the gold shows as a
        // 4 px ring around the centred text.
        RectTransform card = newRect("Pill", panel, Mid, Mid, Mid, pos, new Vector2(210f, 48f));
        Image border = card.gameObject.AddComponent<Image>();
        border.sprite = UiShapes.Round(); border.type = Image.Type.Sliced;
        border.pixelsPerUnitMultiplier = 2f;
        border.color = UiPalette.Gold; border.raycastTarget = false;
        newImage("Fill", card, UiShapes.Round(), UiPalette.CardFill, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8f, -8f), true);
        text = newText("Text", card, styleTitle, "", fontSize, color, TextAlignmentOptions.Center, Mid, Vector2.zero, new Vector2(200f, 44f));
        return card;
    }

    void buildHeader(RectTransform panel)
    {
        // The 640x112 card at y=305 holds the labels, the two numbers and the progress bar.
        RectTransform card = newRect("SpendHeader", panel, Mid, Mid, Mid, new Vector2(0f, 305f), new Vector2(640f, 112f));
        Image border = card.gameObject.AddComponent<Image>();
        border.sprite = UiShapes.Round(); border.type = Image.Type.Sliced;
        border.pixelsPerUnitMultiplier = 2f;
        border.color = UiPalette.Gold; border.raycastTarget = false;
        newImage("Fill", card, UiShapes.Round(), UiPalette.CardFill, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8f, -8f), true);

        // Harcama etiketi solda, sıradaki hedef etiketi sağdadır.
        newText("TextSpentLabel", card, styleBody, Lang.T("Spent today"), 22f, UiPalette.SubOnDark,
            TextAlignmentOptions.Left, Left, new Vector2(161f, 28f), new Vector2(250f, 32f), true);
        // Anchored at 479 with width 250, the right-aligned label ends at x=604. That lines up
        // with the next-target number, which is right-aligned at 604; the spent label likewise
        // starts at 36, where the spent number begins.
        txtNext = newText("TextNext", card, styleBody, "", 22f, UiPalette.SubOnDark,
            TextAlignmentOptions.Right, Left, new Vector2(479f, 28f), new Vector2(250f, 32f), true);

        spent = newIconNum(card, Left, new Vector2(36f, -6f), 36f, -1, styleTitle, false, 36f, UiPalette.Gold);
        next = newIconNum(card, Left, new Vector2(604f, -6f), 36f, 1, styleTitle, false, 36f, UiPalette.TextOnDark);

        // Centred at 320 with width 560, the track spans x 40 to 600 of the card.
        RectTransform track = newRect("BarTrack", card, Left, Left, Mid, new Vector2(320f, -44f), new Vector2(560f, 14f));
        Image trackImg = track.gameObject.AddComponent<Image>();
        trackImg.sprite = UiShapes.Round(); trackImg.type = Image.Type.Sliced;
        trackImg.color = new Color(0f, 0f, 0f, 0.55f); trackImg.raycastTarget = false;
        // The fill stretches over the track with its pivot on the left. refreshHeader sets
        // anchorMax.x to the progress fraction.
        barFill = newRect("BarFill", track, Vector2.zero, Vector2.one, new Vector2(0f, 0.5f), Vector2.zero, Vector2.zero);
        Image fillImg = barFill.gameObject.AddComponent<Image>();
        fillImg.sprite = UiShapes.Round(); fillImg.type = Image.Type.Sliced;
        fillImg.color = UiPalette.Gold; fillImg.raycastTarget = false;
    }

    /// <summary>
    /// Removes the previous cards and sizes the content to the bottom of the last row plus one gap.
    /// Three normal rows, for example, give 288+132+12 = 432.
    /// </summary>
    void buildRows()
    {
        for (int i = contentRt.childCount - 1; i >= 0; i--)
        {
            // Destroy is deferred to the end of the frame, so the old children still exist
            // alongside the new ones during this frame.
            Destroy(contentRt.GetChild(i).gameObject);
        }
        Row last = rows.Count > 0 ? rows[rows.Count - 1] : null;
        contentRt.sizeDelta = new Vector2(0f, last != null ? last.Top + last.Height + RowGap : 0f);
        foreach (Row r in rows) buildRow(r);
    }

    void buildRow(Row r)
    {
        // Reached but not yet claimed is the only state that gets the glow, the darker fill and a
        // Claim button.
        bool focus = r.Reached && !r.Claimed;
        // The row root is one gap taller than the card, which is centred in it, leaving 6 px above
        // and below.
        r.Rt = newRect("Gift" + r.Milestone, contentRt, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -r.Top), new Vector2(0f, r.Height + RowGap));
        RectTransform card = newRect("Body", r.Rt, Mid, Mid, Mid, new Vector2(0f, 0f), new Vector2(640f, r.Height));
        // Claimed rows are drawn at 85% opacity.
        card.gameObject.AddComponent<CanvasGroup>().alpha = r.Claimed ? 0.85f : 1f;
        // Bekleyen satırda yumuşak bir ışık kartın ardından kabarır.
        if (focus)
        {
            // The glow stretches over the card and reaches 35 px beyond each edge, breathing
            // behind the border and fill created after it.
            UiIdleFx.Add(newImage("Glow", card, UiShapes.Glow(),
                new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.35f),
                Vector2.zero, Vector2.one, Vector2.zero, new Vector2(70f, 70f)).gameObject, UiIdleFx.Mode.Breathe, 0.8f, 0.4f);
        }
        // The border is gold for pending or big rows, wood for claimed rows and dim otherwise;
        // focus and big take precedence over claimed.
        newImage("Border", card, UiShapes.Round(), focus || r.Big ? UiPalette.Gold : (r.Claimed ? UiPalette.Wood : UiPalette.Dim), Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
        newImage("Fill", card, UiShapes.Round(), focus ? new Color(0.23f, 0.14f, 0.07f, 1f) : UiPalette.CardFill, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8f, -8f), true);

        // Sol amblem: hedef sayısı, onun altında elmas simgesi.
        Color badgeColor = r.Reached ? UiPalette.Gold : UiPalette.Dim;
        newImage("Badge", card, UiShapes.Round(), badgeColor, Left, Left, new Vector2(70f, 0f), new Vector2(116f, r.Height - 28f), true);
        // On a reached (gold) badge the number uses the dark card colour for contrast, and white
        // otherwise.
        newText("TextMilestone", card, styleTitle, r.Milestone.ToString("N0"), r.Big ? 28f : 32f, r.Reached ? UiPalette.CardFill : Color.white,
            TextAlignmentOptions.Center, Left, new Vector2(70f, RowGap), new Vector2(112f, 44f));
        Image diamondImg = newImage("Diamond", card, diamond, Color.white, Left, Left, new Vector2(70f, -22f), new Vector2(34f, 34f));
        diamondImg.preserveAspect = true;
        diamondImg.enabled = diamond != null;

        float slot = r.Big ? SlotBig : SlotNormal;
        float sx = 140f;
        foreach (Reward w in r.Rewards)
        {
            // Slots are placed by their centre, so half a slot is added to the running left edge.
            buildSlot(card, w, sx + slot * 0.5f, slot);
            sx += slot + SlotGap;
        }

        Vector2 right = new Vector2(550f, 0f);
        if (focus)
        {
            Button b = makeButton(card, Lang.T("Claim"), new Vector2(150f, 58f), right, Left);
            // The milestone is copied into a local, so each button claims only its own milestone,
            // wrapped in a one-element list.
            int m = r.Milestone;
            b.onClick.AddListener(() => { List<int> one = new List<int>(); one.Add(m); StartCoroutine(ScrCommon.Guarded(this, claimMilestones(one))); });
            UiIdleFx.Add(b.transform.GetChild(0).gameObject, UiIdleFx.Mode.Pulse, 1.2f, 0.04f);
        }
        else if (r.Claimed)
        {
            newText("TextClaimed", card, styleBody, Lang.T("Claimed"), 28f, UiRarityGlow.StarColor(2), TextAlignmentOptions.Center, Left, right, new Vector2(170f, 40f), true);
        }
        else
        {
            IconNum n = newIconNum(card, Left, right, 34f, 0, styleBody, true, 28f, UiPalette.TextOnDark);
            // Shows how many diamonds are still needed. For example, milestone 1000 with 350 spent
            // shows 650.
            n.Set((r.Milestone - todaySpent).ToString("N0"));
        }
    }

    void buildSlot(Transform parent, Reward w, float x, float size)
    {
        // A gold rounded square, with a dark fill inset by 4 px and the item icon inset by 11 px
        // inside it.
        Image slot = newImage("Slot", parent, UiShapes.Round(), UiPalette.Gold, Left, Left, new Vector2(x, 0f), new Vector2(size, size), true);
        newImage("Fill", slot.transform, UiShapes.Round(), new Color(0.30f, 0.12f, 0.06f, 0.92f), Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8f, -8f), true);
        Image icon = newImage("Icon", slot.transform, w.Sprite, Color.white, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-22f, -22f));
        icon.preserveAspect = true;
        icon.enabled = w.Sprite != null;
        TextMeshProUGUI q = newRect("TextQty", slot.transform, Vector2.zero, Vector2.one, Mid, new Vector2(-6f, 3f), Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
        q.font = styleTitle.font; q.fontSharedMaterial = styleTitle.fontSharedMaterial;
        // Slots wider than 100 px (the big ones) use the 26 pt quantity text; normal slots use 22
        // pt.
        q.text = "x" + ScrCommon.ShortNumber(w.Qty); q.fontSize = size > 100 ? 26f : 22f; q.color = Color.white;
        q.alignment = TextAlignmentOptions.BottomRight;
        q.textWrappingMode = TextWrappingModes.NoWrap; q.raycastTarget = false;
    }

    Button makeButton(Transform parent, string label, Vector2 size, Vector2 pos, Vector2 anchor)
    {
        // Clones the button captured in grabStyles, so the claim button looks like the editor's
        // design.
        Button b = Instantiate(styleButton.gameObject, parent).GetComponent<Button>();
        b.name = "ButtonClaim";
        // The template lives under a hidden hierarchy, so the clone is explicitly activated.
        b.gameObject.SetActive(true);
        // Clears any handlers copied from the template before buildRow adds the claim handler.
        b.onClick.RemoveAllListeners();
        RectTransform rt = (RectTransform)b.transform;
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = Mid;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        rt.localScale = Vector3.one;
        TextMeshProUGUI txt = b.GetComponentInChildren<TextMeshProUGUI>(true);
        LocalizedText loc = txt.GetComponent<LocalizedText>();
        // Any LocalizedText component is removed immediately, before the label below is assigned.
        if (loc != null) DestroyImmediate(loc);
        txt.text = label;
        txt.textWrappingMode = TextWrappingModes.NoWrap;
        // Auto-sizing between 14 and 30 pt fits labels of different lengths inside the 150x58
        // button.
        txt.enableAutoSizing = true;
        txt.fontSizeMin = 14;
        txt.fontSizeMax = 30;
        return b;
    }

    // ------------------------------------------------------------------ VERİ

    void refreshHeader(int nextMilestone)
    {
        // prev ends as the last reached milestone in list order. With prev 1000, next 3000 and
        // 1800 spent, the fraction is 800/2000 = 0.4. A next milestone of 0 leaves the bar full.
        spent.Set(todaySpent.ToString("N0"));

        int prev = 0;
        foreach (Row r in rows) if (r.Reached) prev = r.Milestone;
        float frac = 1f;
        if (nextMilestone > 0) frac = Mathf.Clamp01((todaySpent - prev) / (float)(nextMilestone - prev));
        barFill.anchorMax = new Vector2(frac, 1f);
        barFill.sizeDelta = Vector2.zero;

        txtNext.text = nextMilestone > 0 ? Lang.T("Next milestone") : Lang.T("All milestones reached!");
        next.Root.gameObject.SetActive(nextMilestone > 0);
        if (nextMilestone > 0) next.Set(nextMilestone.ToString("N0"));
    }

    // Öne geçirme: önce alınmayı bekleyen hedef, sonra henüz ulaşılmayanın başı,
    // onlar da yoksa en son hedef.
    Row focusRow()
    {
        // Priority order: the first reached but unclaimed row, then the first unreached row, then
        // the last row. It returns null only when there are no rows.
        Row r = rows.Find(x => x.Reached && !x.Claimed);
        if (r == null) r = rows.Find(x => !x.Reached);
        if (r == null && rows.Count > 0) r = rows[rows.Count - 1];
        return r;
    }

    void scrollToFocus(float duration)
    {
        Row r = focusRow();
        if (r == null || scroll == null) return;
        // The scroll range is the content height minus the viewport. The target leaves the row 224
        // px below the viewport top; for example, a row at Top 576 gives 352, clamped to that
        // range.
        float max = Mathf.Max(0f, contentRt.sizeDelta.y - ViewH);
        float target = Mathf.Clamp(r.Top - 224f, 0f, max);
        // Only one slide runs at a time. A newer request stops the older one.
        if (scrolling != null) StopCoroutine(scrolling);
        scrolling = StartCoroutine(slideTo(target, duration));
    }

    IEnumerator slideTo(float target, float duration)
    {
        // Stops any fling so the inertia of the scroll view does not fight the tween.
        scroll.StopMovement();
        float from = contentRt.anchoredPosition.y;
        float t = 0f;
        while (t < duration)
        {
            // Uses scaled deltaTime, unlike the countdown, which uses unscaled time.
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / duration);
            // Smoothstep easing, so the slide starts and ends with zero speed.
            k = k * k * (3f - 2f * k);
            contentRt.anchoredPosition = new Vector2(0f, Mathf.Lerp(from, target, k));
            yield return null;
        }
        // Snaps exactly to the target in case the last frame landed short of it.
        contentRt.anchoredPosition = new Vector2(0f, target);
        scrolling = null;
    }

    /// <summary>
    /// Claims the given milestones one request at a time. Result 1 adds that milestone's rewards
    /// and 4 is skipped silently. Any other result records a message and stops the remaining
    /// claims. The list is reloaded in every case.
    /// </summary>
    IEnumerator claimMilestones(List<int> milestones)
    {
        List<Reward> got = new List<Reward>();
        string err = null;
        foreach (int m in milestones)
        {
            DataRow dr = null;
            yield return ConnectSv.Connect.Exec2(
                "EXECUTE dbo.P1DiamondSpendingClaim @Milestone = " + m,
                (DataRow d) => dr = d);
            // A missing result row is treated as "0" and ends in the generic failure message.
            string result = dr == null ? "0" : dr["Result"].ToString();
            if (result == "1")
            {
                // Rewards come from the rows of the last load, which is still current because the
                // reload happens only after this loop.
                foreach (Reward w in rows.Find(x => x.Milestone == m).Rewards)
                {
                    // Merges by ItemId: two milestones each giving item 7 x5 become one entry x10.
                    // New entries are copies, so adding to Qty does not change the row's own data.
                    Reward hit = got.Find(x => x.ItemId == w.ItemId);
                    if (hit != null) hit.Qty += w.Qty;
                    else got.Add(new Reward { ItemId = w.ItemId, Qty = w.Qty, Name = w.Name, Sprite = w.Sprite });
                }
            }
            else if (result == "4") // zaten alınmış, yeniden gelmeye gerek yok
            {
            }
            else
            {
                err = result == "2" ? Lang.T("Ninja/Equip storage full!")
                    : result == "3" ? Lang.T("Milestone not reached yet!")
                    : result == "5" ? Lang.T("Too late, the gift is being sent to your Mail!")
                    : Lang.T("Claim failed!");
                break;
            }
        }
        // Reloads without the pop animation, then slides to the new focus row over 0.4 s.
        yield return loadGiftList(false);
        scrollToFocus(0.4f);
        // More than one distinct item shows a list popup. Exactly one shows the reveal panel if
        // one is assigned; otherwise a short notice is shown.
        if (got.Count > 1)
        {
            List<UiRewardPopup.Item> items = new List<UiRewardPopup.Item>();
            foreach (Reward w in got) items.Add(new UiRewardPopup.Item { Sprite = w.Sprite, Name = w.Name, Qty = w.Qty });
            // The popup reuses the countdown's font style, the body style and the close button's
            // sprite from this screen.
            yield return UiRewardPopup.Show(transform, txtTimer, styleBody,
                btnClosePanelInfo.GetComponent<Image>().sprite, Lang.T("Rewards received"), items);
        }
        else if (got.Count == 1 && panelReveal != null)
        {
            List<KeyValuePair<Sprite, string>> shown = new List<KeyValuePair<Sprite, string>>();
            shown.Add(new KeyValuePair<Sprite, string>(got[0].Sprite, ScrCommon.WithQty(got[0].Name, got[0].Qty)));
            yield return ScrCommon.PlayRevealItems(panelReveal, shown, UiHalo.Style.Burst);
        }
        else if (got.Count > 0)
        {
            yield return ScrCommon.Notice(panelNotice, txtNotice, Lang.T("Claimed!"), 2f);
        }
        // Any error is shown after the rewards, so a partial success reports both the gifts
        // received and the failure.
        if (err != null)
        {
            yield return ScrCommon.Notice(panelNotice, txtNotice, err, 2f);
        }
    }
}

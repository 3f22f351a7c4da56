/*
 * Builds a scrolling list of level-up gift milestones from a database query and lets the player
 * claim them one at a time or all at once. Start wires the info popup and launches init, which
 * reads template styles from the first child of content, loads the tier rows, works out the player
 * level and then builds the header, viewport, rows and claim-all button in code. The rows list is
 * shared state: each claim marks a row Claimed, restyles it through apply and refreshes the
 * header. Scrolling always targets focusRow, the first ready tier, else the first locked one, else
 * the last.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScrGift : MonoBehaviour
{
    public Button btnInfo, btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public Transform content;
    public GameObject panelNotice;
    public GameObject panelReveal;
    public TextMeshProUGUI txtNotice;

    /// <summary>
    /// Milestone tiers map to player levels by this factor: tier 3 is shown as Lv 15.
    /// </summary>
    const int LvPerTier = 5;
    const float ViewW = 680f, ViewH = 720f;
    const float RowGap = 12f;
    const float RailX = 40f;
    const float BodyX = 84f, BodyW = 580f;
    /// <summary>
    /// Row heights plus RowGap set each row's Top: a normal row takes 128 + 12 = 140 units of list
    /// height, a big row 190 + 12 = 202.
    /// </summary>
    const float NormalH = 128f, BigH = 190f;
    const float SlotSize = 96f, BigSlotSize = 124f;
    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f), Left = new Vector2(0f, 0.5f);

    ScrollRect scroll;
    RectTransform contentRt;
    TextMeshProUGUI txtLv, txtNext, txtReady;
    RectTransform barFill;
    Button btnClaimAll;
    TextMeshProUGUI txtClaimAll;
    Image imgClaimAll;
    TextMeshProUGUI styleTitle, styleBody;
    Button styleButton;

    class Reward
    {
        public int ItemId, Qty;
        public Sprite Sprite;
        public int Star; // 0=표시 없음
    }

    class Row
    {
        public int Tier;
        public bool Unlocked, Claimed, Big;
        public RectTransform Rt;
        public float Top, Height;
        public Image Border, Fill, Glow, TopLine, BottomLine, Dot;
        public TextMeshProUGUI DotText;
        public CanvasGroup Group;
        public Button BtnClaim;
        public GameObject TxtClaimed, TxtLock;
        public List<Reward> Rewards = new List<Reward>();
    }

    /// <summary>
    /// Filled in query order by readRows; Top values and the max tier both come from that order, so
    /// tiers are expected to arrive ascending.
    /// </summary>
    List<Row> rows = new List<Row>();

    void Start()
    {
        if (btnInfo && panelInfo)
        {
            btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
            if (btnCloseInfo) btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
            panelInfo.SetActive(false);
            UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
                "[h]Level-up gifts[/h]\n" +
                "[*] Gifts unlock at [y]Lv 5, 10, 15... 120[/] (every 5 levels)\n" +
                "[*] Tap [b]Claim[/] on a milestone, or [b]Claim all[/] to take every ready gift\n" +
                "[*] Each milestone can be claimed [r]once[/]; big milestones hold [y]5-star and Legend[/] rewards"));
        }
        // The notice panel starts hidden and is shown only through the notice coroutine.
        panelNotice.SetActive(false);
        StartCoroutine(init());
    }

    IEnumerator init()
    {
        // Must run before readRows, because readRows falls back to the fallbackIcon captured here
        // when a reward image is missing.
        grabStyles();
        DataTable dt = null;
        // The query result arrives through the callback, so dt stays null until Exec3 completes,
        // and readRows then leaves rows empty.
        yield return Connect.Exec3("EXECUTE dbo.P3Gift", d => dt = d);
        readRows(dt);
        // If the stored level does not parse or is zero or below, the level is taken from the
        // highest unlocked tier; with tiers 1 to 4 unlocked that gives 4 × 5 = 20.
        int.TryParse(ScrMain.strLv, out playerLv);
        if (playerLv <= 0)
        {
            foreach (var r in rows)
                if (r.Unlocked) playerLv = Mathf.Max(playerLv, r.Tier * LvPerTier);
        }
        buildUi();
        refreshHeader();
        // The hierarchy was just created in code, so layout is forced before the pop animations
        // and the first scroll run.
        Canvas.ForceUpdateCanvases();
        // Only the first twelve rows get the pop animation, each delayed 0.02 s more than the
        // previous one.
        for (int i = 0; i < rows.Count && i < 12; i++)
            StartCoroutine(ScrCommon.PopRow(rows[i].Rt, i * 0.02f));
        scrollToFocus(0.5f);
    }

    int playerLv;
    Coroutine scrolling;

    void grabStyles()
    {
        // The first child of content is a template: its title, body and button supply fonts and
        // the button prefab, and the whole template list is then hidden because the real rows are
        // built under GiftViewport.
        var style = content.GetChild(0);
        styleTitle = style.Find("TextLv").GetComponent<TextMeshProUGUI>();
        styleBody = style.Find("TextUnlock").GetComponent<TextMeshProUGUI>();
        styleButton = style.Find("ButtonClaim").GetComponent<Button>();
        var iconNode = style.Find("Row1/ImageItem1");
        fallbackIcon = iconNode != null ? iconNode.GetComponent<Image>().sprite : null;
        content.parent.gameObject.SetActive(false);
    }
    Sprite fallbackIcon;

    static bool flag(object v)
    {
        // Accepts the two string forms "1" and "True" as true; any other value gives false.
        var s = v.ToString();
        return s == "1" || s == "True";
    }

    void readRows(DataTable dt)
    {
        rows.Clear();
        if (dt == null) return;
        float top = 0f;
        // The highest tier is read from the last row and marks the final milestone as big even
        // when it is not a multiple of 5.
        int max = int.Parse(dt.Rows[dt.Rows.Count - 1]["Tier"].ToString());
        foreach (DataRow d in dt.Rows)
        {
            var row = new Row { Tier = int.Parse(d["Tier"].ToString()),
                Unlocked = flag(d["Unlocked"]), Claimed = flag(d["Claimed"]) };
            for (int i = 1; i <= 3; i++)
            {
                // Up to three reward columns per row; a missing ItemN column or a null item skips
                // that slot, so a row can hold zero to three rewards.
                if (!dt.Columns.Contains("Item" + i) || d["Item" + i] == System.DBNull.Value) continue;
                var w = new Reward { ItemId = int.Parse(d["Item" + i].ToString()),
                    Qty = int.Parse(d["Qty" + i].ToString()) };
                if (d["Img" + i] != System.DBNull.Value)
                    w.Sprite = ScrCommon.LoadSprite("Images/" + d["Img" + i]);
                // An image that fails to load or is null uses the template icon instead.
                if (w.Sprite == null) w.Sprite = fallbackIcon;
                if (dt.Columns.Contains("Star" + i) && d["Star" + i] != System.DBNull.Value)
                    w.Star = int.Parse(d["Star" + i].ToString());
                row.Rewards.Add(w);
            }
            // For example, tiers 1 to 4 are normal and tier 5 is big; with 5 rows the Tops come
            // out as 0, 140, 280, 420, 560.
            row.Big = row.Tier % 5 == 0 || row.Tier == max;
            row.Height = row.Big ? BigH : NormalH;
            row.Top = top;
            top += row.Height + RowGap;
            rows.Add(row);
        }
    }

    static RectTransform newRect(string name, Transform parent, Vector2 aMin, Vector2 aMax,
        Vector2 pivot, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = aMin; rt.anchorMax = aMax; rt.pivot = pivot;
        rt.anchoredPosition = pos; rt.sizeDelta = size;
        return rt;
    }

    static Image newImage(string name, Transform parent, Sprite sprite, Color color,
        Vector2 aMin, Vector2 aMax, Vector2 pos, Vector2 size, bool sliced = false)
    {
        var rt = newRect(name, parent, aMin, aMax, new Vector2(0.5f, 0.5f), pos, size);
        var img = rt.gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        if (sliced) { img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2f; }
        return img;
    }

    /// <summary>
    /// With flat set, the font and material come from txtInfo and the text is bold; otherwise both
    /// come from the style text passed in.
    /// </summary>
    TextMeshProUGUI newText(string name, Transform parent, TextMeshProUGUI style, string text,
        float size, Color color, TextAlignmentOptions align, Vector2 aMin, Vector2 aMax,
        Vector2 pos, Vector2 sizeDelta, bool flat = false)
    {
        var rt = newRect(name, parent, aMin, aMax, Mid, pos, sizeDelta);
        var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
        t.font = style.font;
        t.fontSharedMaterial = flat ? txtInfo.fontSharedMaterial : style.fontSharedMaterial;
        if (flat) { t.font = txtInfo.font; t.fontStyle = FontStyles.Bold; }
        t.text = text;
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        return t;
    }

    void buildUi()
    {
        var panel = (RectTransform)transform;

        buildHeader(panel);

        var vp = newRect("GiftViewport", panel, Mid, Mid, Mid, new Vector2(0f, -92f),
            new Vector2(ViewW, ViewH));
        vp.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
        vp.gameObject.AddComponent<RectMask2D>();

        // The content height covers the last row's bottom plus a gap; for the five rows above it
        // is 560 + 190 + 12 = 762.
        float bottom = rows.Count > 0 ? rows[rows.Count - 1].Top + rows[rows.Count - 1].Height + RowGap : 0f;
        // Content is anchored to the top edge with a top pivot, so its anchoredPosition.y is the
        // scroll offset used by scrollToFocus and slideTo.
        contentRt = newRect("GiftList", vp, new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(0.5f, 1f), Vector2.zero, new Vector2(0f, bottom));

        scroll = vp.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = vp; scroll.content = contentRt;
        scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = RailX;

        foreach (var row in rows) buildRow(row);
        buildClaimAll(panel);
    }

    void buildHeader(RectTransform panel)
    {
        var card = newRect("GiftHeader", panel, Mid, Mid, Mid, new Vector2(0f, 332f), new Vector2(640f, 112f));
        var bg = card.gameObject.AddComponent<Image>();
        bg.sprite = UiShapes.Round();
        bg.type = Image.Type.Sliced;
        bg.pixelsPerUnitMultiplier = 2f;
        bg.color = UiPalette.Gold;
        newImage("Fill", card, UiShapes.Round(), UiPalette.CardFill, Vector2.zero, Vector2.one,
            Vector2.zero, new Vector2(-8f, -8f), true);

        var btn = card.gameObject.AddComponent<Button>();
        btn.targetGraphic = bg;
        btn.transition = Selectable.Transition.None;
        // Tapping the header card scrolls back to the current focus row.
        btn.onClick.AddListener(() => scrollToFocus(0.35f));

        txtLv = newText("TextLv", card, styleTitle, "", 44f, UiPalette.Gold,
            TextAlignmentOptions.Center, Left, Left, new Vector2(86f, 0f), new Vector2(150f, 70f));
        txtNext = newText("TextNext", card, styleBody, "", 24f, UiPalette.TextOnDark,
            TextAlignmentOptions.Left, Left, Left, new Vector2(335f, 26f), new Vector2(240f, 34f), true);
        txtReady = newText("TextReady", card, styleBody, "", 24f, UiPalette.Gold,
            TextAlignmentOptions.Right, Left, Left, new Vector2(505f, 26f), new Vector2(190f, 34f), true);

        var track = newRect("BarTrack", card, Left, Left, Mid, new Vector2(395f, -14f),
            new Vector2(450f, 24f));
        var trackImg = track.gameObject.AddComponent<Image>();
        trackImg.sprite = UiShapes.Round();
        trackImg.type = Image.Type.Sliced;
        trackImg.color = new Color(0f, 0f, 0f, 0.55f);
        trackImg.raycastTarget = false;
        // The fill is anchored across the whole track with a left pivot, so refreshHeader sets its
        // width by moving anchorMax.x between 0 and 1.
        barFill = newRect("BarFill", track, Vector2.zero, Vector2.one, new Vector2(0f, 0.5f),
            Vector2.zero, Vector2.zero);
        var fill = barFill.gameObject.AddComponent<Image>();
        fill.sprite = UiShapes.Round();
        fill.type = Image.Type.Sliced;
        fill.color = UiPalette.Gold;
        fill.raycastTarget = false;
    }

    void buildRow(Row r)
    {
        // Each row is placed at its precomputed Top below the content's top edge, and its height
        // includes the gap after it.
        r.Rt = newRect("Gift" + r.Tier, contentRt, new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(0.5f, 1f), new Vector2(0f, -r.Top), new Vector2(0f, r.Height + RowGap));

        // The upper and lower rail segments each cover half of the row's height at the rail x
        // position, and apply colours them so the rail links neighbouring dots.
        r.TopLine = newImage("LineTop", r.Rt, null, UiPalette.Dim, new Vector2(0f, 0.5f), new Vector2(0f, 1f),
            new Vector2(RailX, 0f), new Vector2(8f, 0f));
        r.BottomLine = newImage("LineBottom", r.Rt, null, UiPalette.Dim, new Vector2(0f, 0f),
            new Vector2(0f, 0.5f), new Vector2(RailX, 0f), new Vector2(8f, 0f));

        float dotSize = r.Big ? 68f : 60f;
        r.Dot = newImage("Dot", r.Rt, UiShapes.Disc(), UiPalette.Dim, Left, Left,
            new Vector2(RailX, 0f), new Vector2(dotSize, dotSize));
        r.DotText = newText("TextLv", r.Dot.transform, styleTitle, (r.Tier * LvPerTier).ToString(),
            r.Big ? 30f : 26f, Color.white, TextAlignmentOptions.Center,
            Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);

        var body = newRect("Body", r.Rt, Left, Left, new Vector2(0f, 0.5f),
            new Vector2(BodyX, 0f), new Vector2(BodyW, r.Height));
        r.Group = body.gameObject.AddComponent<CanvasGroup>();

        r.Glow = newImage("Glow", body, UiShapes.Glow(),
            new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.35f),
            Vector2.zero, Vector2.one, Vector2.zero, new Vector2(70f, 70f));
        r.Border = newImage("Border", body, UiShapes.Round(), UiPalette.Wood,
            Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, true);
        r.Fill = newImage("Fill", body, UiShapes.Round(), UiPalette.CardFill,
            Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8f, -8f), true);
        UiIdleFx.Add(r.Glow.gameObject, UiIdleFx.Mode.Breathe, 0.8f, 0.4f, 0f);

        float x = 14f;
        foreach (var w in r.Rewards)
        {
            // In a big row only the second reward gets the larger slot; with slots of 96, 124 and
            // 96 the centres fall at 62, 186 and 310.
            bool big = r.Big && r.Rewards.IndexOf(w) == 1;
            float size = big ? BigSlotSize : SlotSize;
            buildSlot(body, w, x + size * 0.5f, size);
            x += size + 14f;
        }

        if (r.Big)
            newText("TextBig", body, styleBody, Lang.T("Big milestone"), 24f, UiPalette.Gold,
                TextAlignmentOptions.Center, new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-105f, -24f), new Vector2(200f, 34f), true);

        var claimPos = new Vector2(475f, 0f);
        r.BtnClaim = makeButton(body, Lang.T("Claim"), new Vector2(150f, 58f), claimPos, Left);
        // The tier value is copied into a local so each button's handler claims its own row.
        int tier = r.Tier;
        r.BtnClaim.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, claim(tier))));
        UiIdleFx.Add(r.BtnClaim.transform.GetChild(0).gameObject, UiIdleFx.Mode.Pulse, 1.2f, 0.04f, 0f);

        r.TxtClaimed = newText("TextClaimed", body, styleBody, Lang.T("Claimed"), 28f,
            UiRarityGlow.StarColor(2), TextAlignmentOptions.Center,
            Left, Left, claimPos, new Vector2(180f, 40f), true).gameObject;
        r.TxtLock = newText("TextLock", body, styleBody, Lang.T("Reach Lv ") + (r.Tier * LvPerTier), 26f,
            UiPalette.TextOnDark, TextAlignmentOptions.Center,
            Left, Left, claimPos, new Vector2(190f, 38f), true).gameObject;

        // Sets colours and the visibility of the claim button, claimed label and lock label from
        // the row's current flags.
        apply(r);
    }

    void buildSlot(Transform parent, Reward w, float x, float size)
    {
        // Stars above 6 use the colour for 6; a reward with no star gets a gold ring.
        var ring = w.Star > 0 ? UiRarityGlow.StarColor(Mathf.Min(w.Star, 6)) : UiPalette.Gold;
        var slot = newImage("Slot", parent, UiShapes.Round(), ring,
            Left, Left, new Vector2(x, 0f), new Vector2(size, size), true);
        newImage("Fill", slot.transform, UiShapes.Round(), new Color(0.3f, 0.12f, 0.06f, 0.92f),
            Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8f, -8f), true);
        var icon = newImage("Icon", slot.transform, w.Sprite, Color.white,
            Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-22f, -22f));
        icon.preserveAspect = true;
        // The icon is hidden when neither the loaded image nor the fallback gave a sprite.
        icon.enabled = w.Sprite != null;
        newText("TextQty", slot.transform, styleTitle, "x" + w.Qty,
            size > 100f ? 26f : 22f, Color.white, TextAlignmentOptions.BottomRight,
            Vector2.zero, Vector2.one, new Vector2(-6f, 3f), Vector2.zero);
    }

    Button makeButton(Transform parent, string label, Vector2 size, Vector2 pos, Vector2 anchor)
    {
        // Clones the template button, which grabStyles found inside the list that it then hid, so
        // the clone is activated explicitly.
        var b = Instantiate(styleButton.gameObject, parent).GetComponent<Button>();
        b.gameObject.name = "ButtonClaim";
        b.gameObject.SetActive(true);
        // The clone's non-persistent listeners are cleared before callers add their own handler.
        b.onClick.RemoveAllListeners();
        var rt = (RectTransform)b.transform;
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = Mid;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        rt.localScale = Vector3.one;
        var txt = b.GetComponentInChildren<TextMeshProUGUI>(true);
        var loc = txt.GetComponent<LocalizedText>();
        // DestroyImmediate removes the LocalizedText component copied from the template within the
        // same frame, before the label is assigned.
        if (loc) Object.DestroyImmediate(loc);
        txt.text = label;
        txt.textWrappingMode = TextWrappingModes.NoWrap;
        txt.enableAutoSizing = true;
        txt.fontSizeMin = 14f; txt.fontSizeMax = 30f;
        return b;
    }

    void buildClaimAll(RectTransform panel)
    {
        btnClaimAll = makeButton(panel, "", new Vector2(460f, 84f), new Vector2(0f, -520f), Mid);
        btnClaimAll.gameObject.name = "ButtonClaimAll";
        txtClaimAll = btnClaimAll.GetComponentInChildren<TextMeshProUGUI>(true);
        imgClaimAll = btnClaimAll.GetComponent<Image>();
        btnClaimAll.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, claimAll())));
    }

    void apply(Row r)
    {
        // A row is ready when it is unlocked but not yet claimed; only ready rows show the claim
        // button and glow.
        bool ready = r.Unlocked && !r.Claimed;
        // Big rows keep a gold border whatever their state; other rows are wood once claimed and
        // dim while locked.
        r.Border.color = ready || r.Big ? UiPalette.Gold : r.Claimed ? UiPalette.Wood : UiPalette.Dim;
        r.Fill.color = ready ? new Color(0.23f, 0.14f, 0.07f, 1f) : UiPalette.CardFill;
        r.Glow.gameObject.SetActive(ready);
        r.Group.alpha = r.Claimed ? 0.85f : 1f;
        r.BtnClaim.gameObject.SetActive(ready);
        r.TxtClaimed.SetActive(r.Claimed);
        r.TxtLock.SetActive(!r.Unlocked);

        r.Dot.color = r.Unlocked ? UiPalette.Gold : UiPalette.Dim;
        r.DotText.color = r.Unlocked ? UiPalette.CardFill : Color.white;

        // The lower rail segment takes its colour from the next tier, so the line between two dots
        // turns gold only when the lower dot is unlocked.
        var next = rows.Find(x => x.Tier == r.Tier + 1);
        r.TopLine.color = r.Unlocked ? UiPalette.Gold : UiPalette.Dim;
        r.BottomLine.color = next != null && next.Unlocked ? UiPalette.Gold : UiPalette.Dim;
        // The first tier has no upper segment and the last tier has no lower one.
        r.TopLine.gameObject.SetActive(r.Tier > 1);
        r.BottomLine.gameObject.SetActive(next != null);
    }

    int readyCount()
    {
        int n = 0;
        foreach (var r in rows) if (r.Unlocked && !r.Claimed) n++;
        return n;
    }

    void refreshHeader()
    {
        int ready = readyCount();
        txtLv.text = Lang.T("Lv ") + playerLv;

        int maxLv = rows.Count > 0 ? rows[rows.Count - 1].Tier * LvPerTier : 0;
        // Once the player level reaches the last tier's level, the bar is full and the text reads
        // Max level.
        bool done = playerLv >= maxLv;
        // Progress inside the current five-level band: at Lv 23, tierLv is 20, the bar fills 3 / 5
        // = 0.6 and the next target is Lv 25.
        int tierLv = playerLv / LvPerTier * LvPerTier;
        float f = done ? 1f : (playerLv - tierLv) / 5f;
        barFill.anchorMax = new Vector2(Mathf.Clamp01(f), 1f);
        barFill.sizeDelta = Vector2.zero;
        txtNext.text = done ? Lang.T("Max level") : Lang.T("Next: Lv ") + (tierLv + LvPerTier);

        txtReady.text = ready > 0 ? ready + " " + Lang.T("gifts ready") : "";

        bool can = ready > 0;
        btnClaimAll.interactable = can;
        imgClaimAll.color = can ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);

        var nextLocked = rows.Find(x => !x.Unlocked);
        // The claim-all label shows the ready count, or else the level of the first locked tier,
        // or else Claimed when every tier is unlocked and none is ready.
        txtClaimAll.text = can ? Lang.T("Claim all") + " (" + ready + ")" : nextLocked != null
            ? Lang.T("Reach Lv ") + (nextLocked.Tier * LvPerTier) : Lang.T("Claimed");
    }

    Row focusRow()
    {
        // Priority is the first ready row, then the first locked row, then the last row; it
        // returns null only when there are no rows.
        return rows.Find(x => x.Unlocked && !x.Claimed)
            ?? rows.Find(x => !x.Unlocked)
            ?? (rows.Count > 0 ? rows[rows.Count - 1] : null);
    }

    void scrollToFocus(float duration)
    {
        var focus = focusRow();
        if (focus == null || scroll == null) return;
        // The scroll limit is content height minus viewport height, never below zero; with 762
        // units of content it is 762 − 720 = 42.
        float max = Mathf.Max(0f, contentRt.sizeDelta.y - ViewH);
        float target = Mathf.Clamp(focus.Top - 201.6f, 0f, max);
        // A running slide is stopped first so two coroutines never move the content at the same
        // time.
        if (scrolling != null) StopCoroutine(scrolling);
        scrolling = StartCoroutine(slideTo(target, duration));
    }

    IEnumerator slideTo(float target, float duration)
    {
        scroll.StopMovement();
        float from = contentRt.anchoredPosition.y, t = 0f;
        while (t < duration)
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / duration);
            // Smoothstep easing: p of 0.25 becomes 0.15625 and 0.5 stays 0.5, so motion starts and
            // ends slowly.
            p = p * p * (3f - 2f * p);
            contentRt.anchoredPosition = new Vector2(0f, Mathf.Lerp(from, target, p));
            yield return null;
        }
        // Snaps to the exact target after the loop, which also covers a duration of zero where the
        // loop body never runs.
        contentRt.anchoredPosition = new Vector2(0f, target);
        scrolling = null;
    }

    IEnumerator claimOne(int tier, System.Action<bool> done)
    {
        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P1GiftClaim @Tier = " + tier,
            d => dr = d);
        // A claim counts as successful only when a row comes back with Result equal to "1"; a
        // missing row counts as a failure.
        done(dr != null && dr["Result"].ToString() == "1");
    }

    IEnumerator claim(int tier)
    {
        yield return claimTiers(new List<int> { tier });
    }

    IEnumerator claimAll()
    {
        // Takes a snapshot of the ready tiers in row order before any claim changes their flags.
        var list = new List<int>();
        foreach (Row r in rows)
            if (r.Unlocked && !r.Claimed) list.Add(r.Tier);
        yield return claimTiers(list);
    }

    IEnumerator claimTiers(List<int> tiers)
    {
        var got = new List<Reward>();
        bool failed = false;
        // Tiers are claimed one request at a time; the first failure stops the loop, and tiers
        // claimed before it stay marked as claimed.
        foreach (int tier in tiers)
        {
            bool ok = false;
            yield return claimOne(tier, v => ok = v);
            if (!ok) { failed = true; break; }

            var r = rows.Find(x => x.Tier == tier);
            r.Claimed = true;
            apply(r);
            foreach (var w in r.Rewards)
            {
                // Rewards with the same item id are merged by adding quantities, so two tiers that
                // each give item 7 x3 show as one x6 entry. Merging works on new Reward copies, so
                // the rows' own quantities stay unchanged.
                var prior = got.Find(x => x.ItemId == w.ItemId);
                if (prior != null) prior.Qty += w.Qty;
                else got.Add(new Reward { ItemId = w.ItemId, Qty = w.Qty, Sprite = w.Sprite });
            }
        }

        // The header is refreshed once after the whole batch, not after each tier.
        refreshHeader();
        if (got.Count > 0 && panelReveal)
        {
            var items = new List<KeyValuePair<Sprite, string>>();
            foreach (var w in got) items.Add(new KeyValuePair<Sprite, string>(w.Sprite, "x" + w.Qty));
            // With a reveal panel the reveal plays to the end before any failure notice; without
            // one a short Claimed! notice is started instead.
            yield return ScrCommon.PlayRevealItems(panelReveal, items, UiHalo.Style.Burst);
        }
        else if (got.Count > 0) StartCoroutine(notice(Lang.T("Claimed!")));
        if (failed) StartCoroutine(notice(Lang.T("Claim failed!")));
        // After claiming, the view slides to the next ready or locked milestone.
        scrollToFocus(0.4f);
    }

    IEnumerator notice(string message)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }
}

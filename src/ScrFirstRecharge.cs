/*
 * Builds the first-recharge gift screen entirely in code under panelMain, loads the player's
 * recharge progress, and lets them pick one of three fixed ninjas and claim it. Start wires the
 * info panel and calls buildUi, which creates every element and keeps references to the ones that
 * change later. It then starts init, which runs reload and, once the cards have popped in, selects
 * a default card. reload copies recharged, need and the claimed ninja from a DataRow, and
 * refreshUi derives the progress bar, the main button and the hint from those fields plus loaded.
 * The selection index sel is shared by the arrows, the swipe area, the cards and claim; select
 * stops any running transition before starting a new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// ของขวัญเติมเพชรครั้งแรก: เติมเพชรครบ 2,000 เลือกนินจา 5 ดาว 1 ตัว รับไข่อาวุธ + ไข่ชุด 5 ดาว
/// </summary>
public class ScrFirstRecharge : MonoBehaviour
{
    [Header("Main")]
    public RectTransform panelMain;
    public GameObject btnInfo;
    public GameObject panelInfo;
    public GameObject btnClosePanelInfo;
    public TextMeshProUGUI txtInfo;
    public GameObject panelNotice;
    public GameObject panelReveal;
    public TextMeshProUGUI txtNotice;
    public TMP_FontAsset fontUi;
    public TMP_FontAsset fontBody;
    public Material matTitle;
    public Material matBody;
    public TMP_FontAsset fontNinjaName;
    public Material matNinjaName;
    public Sprite spArrow;

    // id นินจา 5 ดาว
    private static readonly int[] ninjaIds = { 111, 113, 114 };
    /// <summary>
    /// Parallel to ninjaIds: index i in ninjaIds, ninjaNames and ninjaAttr describes the same
    /// ninja, so all three arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] ninjaNames = { "Jiraiya", "Orochimaru", "Tsunade Senju" };
    private static readonly int[] ninjaAttr = { 2, 1, 5 };

    /// <summary>
    /// Sets the number of star icons drawn, the frame level on each card, and the suffix on the
    /// reveal label, e.g. "Jiraiya 5*".
    /// </summary>
    private const int NinjaStar = 5;
    private const int ItemArms = 1031;
    private const int ItemArmor = 1032;
    /// <summary>
    /// StageY is used for both the stage and the arrows, so the arrows stay level with the ninja.
    /// </summary>
    private const float StageY = 235f;
    private const float CardY = -120f;
    /// <summary>
    /// Horizontal distance between card centres; with three cards they sit at x = -150, 0 and 150.
    /// </summary>
    private const float CardStep = 150f;
    private const float CardSize = 118f;
    private static readonly Color Dark = new Color(0.10f, 0.06f, 0.03f, 1f);
    /// <summary>
    /// -1 means nothing selected yet: switchNinja then skips the slide-out, and refreshUi skips
    /// applyCardState, which would index ninjaAttr with it.
    /// </summary>
    private int sel = -1;
    private List<Image> cards = new List<Image>();
    private List<Image> cardGlows = new List<Image>();
    /// <summary>
    /// These defaults are shown until reload gets a row; loaded stays false until then, so the main
    /// button reads Retry.
    /// </summary>
    private int recharged = 0;
    private int need = 2000;
    /// <summary>
    /// 0 means not claimed; otherwise it holds the ninja id the server reported.
    /// </summary>
    private int claimedNinja = 0;
    private bool loaded = false;

    /// <summary>
    /// Every other check of the claimed state goes through this, so setting claimedNinja alone
    /// locks the carousel and changes the button.
    /// </summary>
    private bool Claimed { get { return claimedNinja > 0; } }
    private bool Enough { get { return recharged >= need; } }

    // ---- refs ที่ build ----
    private RectTransform stage, ninjaBob, ninjaRt, cardsRow, barFill, btnRt;
    private Image imgNinja, imgRays, imgGlow, imgAttr, imgBtn, imgBtnGlow;
    private TextMeshProUGUI txtName, txtAttr, txtBar, txtProgress, txtBtn, txtHint;
    /// <summary>
    /// Handle of the running switchNinja, so select can stop it before starting another.
    /// </summary>
    private Coroutine switching;
    /// <summary>
    /// Set on BeginDrag and compared against the pointer x on EndDrag to decide the swipe
    /// direction.
    /// </summary>
    private float dragStartX;

    void Start()
    {
        panelInfo.SetActive(false);
        btnInfo.GetComponent<Button>().onClick.AddListener(delegate { panelInfo.SetActive(true); });
        btnClosePanelInfo.GetComponent<Button>().onClick.AddListener(delegate { panelInfo.SetActive(false); });
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]First recharge gift[/h]\n" +
            "[*] Recharge a total of [y]2,000 Diamond[/] to unlock the gift\n" +
            "[*] Pick [g]1 of 3 ninjas (5 stars)[/]: Jiraiya, Orochimaru or Tsunade\n" +
            "[*] Also get [g]1 weapon egg and 1 armor egg (5 stars)[/]\n" +
            "[*] The gift can be claimed [r]only once[/] per account\n" +
            "[*] Ninja are added to your ninja list, eggs go to your [b]Bag[/]"));
        // buildUi must run before init, because reload and select write to the text, image and
        // transform references it creates.
        buildUi();
        StartCoroutine(init());
    }

    IEnumerator init()
    {
        StartCoroutine(reload());
        // Waits until the last card's pop has started plus a margin: with three cards, 0.15 + 3 ×
        // 0.08 + 0.25 = 0.64 s, against the last PopRow delay of 0.31 s.
        yield return new WaitForSeconds(0.15f + ninjaIds.Length * 0.08f + 0.25f); // รอการ์ด pop เสร็จ
        // If nothing has been selected by now, a claimed account shows its ninja and others start
        // on the first card; an unknown claimed id gives IndexOf -1, which select turns into 0.
        if (sel < 0) select(Claimed ? Array.IndexOf(ninjaIds, claimedNinja) : 0, 0);
    }

    void Update()
    {
        // Idle bob of ±8 px on a sine at 2.2 rad/s, a period of about 2.9 s. It moves the parent,
        // so it does not fight the slide animation on ninjaRt.
        if (ninjaBob != null) ninjaBob.anchoredPosition = new Vector2(0f, Mathf.Sin(Time.time * 2.2f) * 8f);
    }

    // ==== load ====

    IEnumerator reload()
    {
        DataRow row = null;
        // The callback stores the row; a null row after the call is treated as a failed load.
        yield return Connect.FirstRechargeInfo(delegate(DataRow r) { row = r; });
        // On failure the counters keep their previous values, and refreshUi switches the button to
        // Retry.
        if (row == null) { loaded = false; refreshUi(); yield break; }
        loaded = true;
        recharged = ToInt(row, "Recharged");
        // need is kept at least 1, so a missing or zero "Need" column still leaves a valid divisor
        // and a bar that fills.
        need = Mathf.Max(1, ToInt(row, "Need"));
        // The ninja id is used only when the "Claimed" flag equals 1; any other value clears the
        // claim.
        claimedNinja = ToInt(row, "Claimed") == 1 ? ToInt(row, "Ninja") : 0;
        refreshUi();
        int ci = Array.IndexOf(ninjaIds, claimedNinja);
        // If the server reports a claimed ninja other than the one shown, the carousel moves to
        // it, sliding right when its index is higher. When sel is still -1, init makes the
        // selection instead.
        if (ci >= 0 && sel >= 0 && sel != ci) select(ci, ci > sel ? 1 : -1);
    }

    /// <summary>
    /// Returns 0 when the column is missing, null, or not an integer, e.g. "2000" gives 2000 and
    /// "abc" gives 0.
    /// </summary>
    static int ToInt(DataRow r, string col)
    {
        int v;
        return r.Table.Columns.Contains(col) && r[col] != DBNull.Value && int.TryParse(r[col].ToString(), out v) ? v : 0;
    }

    // ==== build ====

    void buildUi()
    {
        Transform root = panelMain;

        // พื้นหน้าเข้ม
        Image dim = ScrCommon.NewImage("Dim", root, null, new Color(0, 0, 0, 0.82f), Vector2.zero, Vector2.zero, false);
        dim.rectTransform.anchorMin = Vector2.zero;
        dim.rectTransform.anchorMax = Vector2.one;
        dim.rectTransform.offsetMin = Vector2.zero;
        dim.rectTransform.offsetMax = Vector2.zero;
        // Moves the dimmer to the first child so it draws behind everything already in panelMain.
        dim.transform.SetSiblingIndex(0);

        // หัวเรื่อง (หลบปุ่มข้อมูลด้านขวา)
        TextMeshProUGUI title = text("TextTitle", root, Lang.T("First Recharge Gift"), UiTypography.Style.Title,
            UiPalette.Gold, new Vector2(-20, 522), new Vector2(480, 70), true);
        // Title text is set 6 points larger than the shared Title size.
        title.fontSize = UiTypography.Size(UiTypography.Style.Title) + 6f;
        title.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.85f);
        UiIdleFx.Add(title.gameObject, UiIdleFx.Mode.Pulse, 0.7f, 0.03f, 0f);

        text("TextSub", root, Lang.T("Recharge 2,000 Diamond to choose your ninja"), UiTypography.Style.Caption,
            new Color(1f, 0.93f, 0.7f), new Vector2(0, 468), new Vector2(640, 40), false);

        // ==== STAGE ====
        stage = ScrCommon.NewRect("Stage", root, new Vector2(0, StageY), new Vector2(560, 440));

        // แสงวงกลม (หลังสุด)
        imgGlow = ScrCommon.NewImage("Glow", stage, UiShapes.Glow(),
            new Color(1f, 1f, 1f, 0f), Vector2.zero, new Vector2(540, 540), false);
        // Glow and rays are created fully transparent; switchNinja fades them to the selected
        // ninja's element colour.
        UiIdleFx.Add(imgGlow.gameObject, UiIdleFx.Mode.Pulse, 0.6f, 0.05f, 0f);

        // รัศมีหมุน
        imgRays = ScrCommon.NewImage("Rays", stage, UiShapes.Rays(),
            new Color(1f, 1f, 1f, 0f), Vector2.zero, new Vector2(680, 680), false);
        UiIdleFx.Add(imgRays.gameObject, UiIdleFx.Mode.Spin, 14f, 0, 0);

        // เงาใต้ตัว
        ScrCommon.NewImage("FeetShadow", stage, UiShapes.Disc(),
            new Color(0, 0, 0, 0.4f), new Vector2(0, -190), new Vector2(240, 44), false);

        // นินจาเด้งอยู่กับที่ + สไลด์ตอนสลับ
        ninjaBob = ScrCommon.NewRect("NinjaBob", stage, new Vector2(0, 0), new Vector2(420, 420));
        // Starts invisible with no sprite until the first switchNinja loads one.
        imgNinja = ScrCommon.NewImage("Ninja", ninjaBob, null, new Color(1,1,1,0), Vector2.zero, new Vector2(420, 420), false);
        imgNinja.preserveAspect = true;
        ninjaRt = imgNinja.rectTransform;

        // ปัดซ้าย-ขวาเพื่อสลับนินจา
        Image swipe = ScrCommon.NewImage("Swipe", stage, null, new Color(0, 0, 0, 0), Vector2.zero, new Vector2(560, 440), false);
        // A transparent image that accepts raycasts covers the stage so drags anywhere over the
        // ninja are caught; it is created after ninjaBob, so it sits above it.
        swipe.raycastTarget = true;
        EventTrigger et = swipe.gameObject.AddComponent<EventTrigger>();
        addTrigger(et, EventTriggerType.BeginDrag, delegate(BaseEventData e) { dragStartX = ((PointerEventData)e).position.x; });
        addTrigger(et, EventTriggerType.EndDrag, delegate(BaseEventData e)
        {
            float dx = ((PointerEventData)e).position.x - dragStartX;
            // Drags of 60 px or less are ignored. Dragging left goes to the next ninja, e.g. from
            // x=400 to x=300 gives dx=-100 and step(1).
            if (Mathf.Abs(dx) > 60f) step(dx < 0 ? 1 : -1);
        });

        // ลูกศร ‹ ›
        makeArrow(root, -1);
        makeArrow(root, 1);

        // ชื่อนินจา
        txtName = text("TextNinjaName", root, "", UiTypography.Style.NinjaNameBig, Color.white,
            new Vector2(0, 22), new Vector2(640, 70), true);
        // The font and material are overridden only when assigned in the inspector; otherwise
        // text() picked fontUi and matTitle.
        if (fontNinjaName != null) txtName.font = fontNinjaName;
        if (matNinjaName != null) txtName.fontSharedMaterial = matNinjaName;
        // TextMeshPro gradient corners are top-left, top-right, bottom-left, bottom-right, so the
        // name shades from white at the top to gold at the bottom.
        txtName.enableVertexGradient = true;
        txtName.colorGradient = new VertexGradient(Color.white, Color.white,
            new Color(1f, 0.82f, 0.3f), new Color(1f, 0.82f, 0.3f));

        // แถว: ไอคอนธาตุ + ชื่อธาตุ + ดาว 5
        RectTransform info = ScrCommon.NewRect("Info", root, new Vector2(0, -26), new Vector2(520, 44));
        imgAttr = ScrCommon.NewImage("Attr", info, null, Color.white, new Vector2(-150, 0), new Vector2(40, 40), false);
        imgAttr.preserveAspect = true;
        // Hidden until switchNinja assigns the element sprite, so no blank icon shows before the
        // first selection.
        imgAttr.enabled = false;
        txtAttr = text("TextAttr", info, "", UiTypography.Style.Heading, Color.white,
            new Vector2(-38, 0), new Vector2(180, 44), true);
        txtAttr.fontSize = UiTypography.Size(UiTypography.Style.Heading) - 4f;
        txtAttr.alignment = TextAlignmentOptions.Left;
        // Falls back to a generated star shape when the sprite cannot be loaded.
        Sprite star = ScrCommon.LoadSprite("Images/star/icon") ?? UiShapes.Star();
        for (int i = 0; i < NinjaStar; i++)
        {
            // Stars sit at x = 70, 104 … 206, and their pulses are offset by 0.4 s each so they
            // shimmer in turn.
            Image s = ScrCommon.NewImage("Star" + i, info, star, Color.white, new Vector2(70 + i * 34, 0), new Vector2(32, 32), false);
            s.preserveAspect = true;
            UiIdleFx.Add(s.gameObject, UiIdleFx.Mode.Pulse, 1.2f, 0.08f, i * 0.4f);
        }

        // ==== แถบเลือกนินจา 3 ดวง ====
        cardsRow = ScrCommon.NewRect("Cards", root, new Vector2(0, CardY), new Vector2(450, 158));
        for (int i = 0; i < ninjaIds.Length; i++)
        {
            // Copies the loop counter, because the for variable is shared across iterations and
            // the click lambda would otherwise see its final value.
            int idx = i;
            // Centres the row for any count: for three cards (i - 1) × 150 gives -150, 0 and 150.
            float x = (i - (ninjaIds.Length - 1) / 2f) * CardStep;
            Image cg = ScrCommon.NewImage("CardGlow" + i, cardsRow, UiShapes.Glow(), Color.white, new Vector2(x, 0), new Vector2(224.2f, 224.2f), false);
            // Each glow is hidden here; applyCardState turns on only the selected one.
            cg.enabled = false;
            cardGlows.Add(cg);
            Image card = ScrCommon.NewImage("Card" + i, cardsRow, ScrCommon.LoadSprite("Images/ninja/head/" + ninjaIds[i]),
                Color.white, new Vector2(x, 0), new Vector2(CardSize, CardSize), false);
            card.raycastTarget = true;
            // permanent 5-star frame
            UiCardSparks.ApplyFrame(card, NinjaStar, 0, false, null, true);
            Button b = card.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            // Clicks are ignored once a ninja is claimed or when the card is already selected; the
            // slide direction follows the index order.
            b.onClick.AddListener(delegate { if (!Claimed && idx != sel) select(idx, idx > sel ? 1 : -1); });
            cards.Add(card);
            // Cards pop in one after another, 0.08 s apart, starting at 0.15 s; init's wait is
            // derived from the same numbers.
            StartCoroutine(ScrCommon.PopRow(card.transform, 0.15f + i * 0.08f));
        }

        // ==== ของรางวัลเพิ่ม: ไข่ 5 ดาว ====
        text("TextAlso", root, Lang.T("Also includes"), UiTypography.Style.Caption,
            new Color(1f, 0.93f, 0.7f), new Vector2(0, -215), new Vector2(400, 34), false);
        rewardIcon(root, "Images/item/3", Lang.T("Weapon egg 5*"), -110);
        rewardIcon(root, "Images/item/4", Lang.T("Armor egg 5*"), 110);

        // ==== progress bar ====
        txtProgress = text("TextProgress", root, "", UiTypography.Style.Body, Color.white,
            new Vector2(0, -385), new Vector2(640, 40), false);
        Image bar = ScrCommon.NewImage("Bar", root, UiShapes.Round(),
            new Color(0f, 0f, 0f, 0.7f), new Vector2(0, -425), new Vector2(560, 40), true);
        Image f = ScrCommon.NewImage("Fill", bar.transform, UiShapes.Round(),
            UiPalette.Gold, Vector2.zero, Vector2.zero, true);
        // The fill is anchored to the bar's left edge with a 4 px inset on each side, and its
        // width is set through offsetMax.x in refreshUi.
        barFill = f.rectTransform;
        barFill.anchorMin = new Vector2(0, 0);
        barFill.anchorMax = new Vector2(0, 1);
        barFill.pivot = new Vector2(0, 0.5f);
        barFill.offsetMin = new Vector2(4, 4);
        barFill.offsetMax = new Vector2(4, -4);
        UiIdleFx.Add(f.gameObject, UiIdleFx.Mode.Breathe, 0.9f, 0.12f, 0f);
        // Percentage label centred over the bar; the shadow keeps it readable over both the dark
        // track and the gold fill.
        txtBar = text("TextBar", bar.transform, "", UiTypography.Style.Chip, Color.white, Vector2.zero, new Vector2(540, 36), true);
        txtBar.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, 0.9f);

        // ==== ปุ่มหลัก ====
        imgBtnGlow = ScrCommon.NewImage("BtnGlow", root, UiShapes.Glow(),
            new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.4f), new Vector2(0, -490), new Vector2(600, 190), false);
        UiIdleFx.Add(imgBtnGlow.gameObject, UiIdleFx.Mode.Breathe, 0.8f, 0.40f, 0f);
        imgBtn = ScrCommon.NewImage("ButtonMain", root, UiShapes.Round(),
            UiPalette.Gold, new Vector2(0, -490), new Vector2(460, 84), true);
        imgBtn.raycastTarget = true;
        btnRt = imgBtn.rectTransform;
        // This inner fill must remain child 0 of the button, because setButton colours it through
        // GetChild(0); the label below is added after it.
        Image bfill = ScrCommon.NewImage("Fill", imgBtn.transform, UiShapes.Round(),
            UiPalette.Gold, Vector2.zero, Vector2.zero, true);
        bfill.rectTransform.anchorMin = Vector2.zero;
        bfill.rectTransform.anchorMax = Vector2.one;
        bfill.rectTransform.offsetMin = new Vector2(4, 4);
        bfill.rectTransform.offsetMax = new Vector2(-4, -4);
        Button btn = imgBtn.gameObject.AddComponent<Button>();
        btn.transition = Selectable.Transition.None;
        imgBtn.gameObject.AddComponent<UiPressScale>();
        btn.onClick.AddListener(onMainClick);
        txtBtn = text("TextBtn", imgBtn.transform, "", UiTypography.Style.BtnBig, Dark, Vector2.zero, new Vector2(420, 70), true);
        // Auto-sizing shrinks longer localized labels down to 18 pt instead of overflowing the 420
        // px box.
        txtBtn.enableAutoSizing = true;
        txtBtn.fontSizeMin = 18;
        txtBtn.fontSizeMax = UiTypography.Size(UiTypography.Style.BtnBig);

        txtHint = text("TextHint", root, "", UiTypography.Style.Caption, new Color(1f, 0.85f, 0.6f),
            new Vector2(0, -556), new Vector2(640, 34), false);

        // Moves the info button to the end of panelMain so it draws above all the generated
        // elements.
        btnInfo.transform.SetAsLastSibling();
        // The first refresh uses the defaults: the bar is at 0% and the button reads Retry until
        // reload returns.
        refreshUi();
    }

    // ==== surface helpers ====

    TextMeshProUGUI text(string name, Transform parent, string s, UiTypography.Style style, Color color, Vector2 pos, Vector2 box, bool title)
    {
        // Shared text factory: the title flag chooses fontUi/matTitle or fontBody/matBody. Text
        // never wraps and never blocks clicks, and the UiTextRole component records the style.
        TextMeshProUGUI t = ScrCommon.NewRect(name, parent, pos, box).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = title ? fontUi : fontBody;
        t.fontSharedMaterial = title ? matTitle : matBody;
        t.fontSize = UiTypography.Size(style);
        t.color = color;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        t.text = s;
        t.gameObject.AddComponent<UiTextRole>().style = style;
        return t;
    }

    // ไอคอนของรางวัลพร้อมจาน + ป้าย
    void rewardIcon(Transform root, string spritePath, string label, float x)
    {
        // A gold tray with an inner fill inset by 4 px, which leaves a gold border around the
        // icon.
        Image tray = ScrCommon.NewImage("Reward", root, UiShapes.Round(),
            UiPalette.Gold, new Vector2(x, -280), new Vector2(92, 92), true);
        Image fill = ScrCommon.NewImage("Fill", tray.transform, UiShapes.Round(),
            UiPalette.CardFill, Vector2.zero, Vector2.zero, true);
        fill.rectTransform.anchorMin = Vector2.zero;
        fill.rectTransform.anchorMax = Vector2.one;
        fill.rectTransform.offsetMin = new Vector2(4, 4);
        fill.rectTransform.offsetMax = new Vector2(-4, -4);
        Sprite sp = ScrCommon.LoadSprite(spritePath);
        Image icon = ScrCommon.NewImage("Icon", tray.transform, sp, Color.white, Vector2.zero, new Vector2(72, 72), false);
        icon.preserveAspect = true;
        // If the sprite is missing, the icon is disabled rather than drawn as a blank white
        // square.
        icon.enabled = sp != null;
        // The left tray pulses at phase 0 and the right one at 0.5, so they do not pulse in step.
        UiIdleFx.Add(tray.gameObject, UiIdleFx.Mode.Pulse, 1.1f, 0.04f, x < 0 ? 0 : 0.5f);
        text("TextReward", root, label, UiTypography.Style.Caption, Color.white,
            new Vector2(x, -342), new Vector2(220, 34), false);
    }

    void makeArrow(Transform root, int dir)
    {
        // Arrows are placed at x = ±300 at stage height, outside the 560 px stage.
        Image a = ScrCommon.NewImage(dir < 0 ? "ArrowLeft" : "ArrowRight", root, spArrow,
            Color.white, new Vector2(dir * 300, StageY), new Vector2(64, 64), false);
        a.preserveAspect = true;
        a.raycastTarget = true;
        // The left arrow reuses the right-pointing sprite, rotated 180°.
        if (dir < 0) a.rectTransform.localEulerAngles = new Vector3(0, 0, 180);
        Button b = a.gameObject.AddComponent<Button>();
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(delegate { step(dir); });
        UiIdleFx.Add(a.gameObject, UiIdleFx.Mode.Pulse, 1.4f, 0.10f, dir < 0 ? 0f : 1.5f);
    }

    static void addTrigger(EventTrigger et, EventTriggerType type, UnityEngine.Events.UnityAction<BaseEventData> cb)
    {
        // Adds one EventTrigger entry per event type; each call appends, so calling it twice for a
        // type runs both callbacks.
        EventTrigger.Entry e = new EventTrigger.Entry();
        e.eventID = type;
        e.callback.AddListener(cb);
        et.triggers.Add(e);
    }

    // ==== state ====

    void refreshUi()
    {
        // Does nothing until buildUi has created the text and bar references.
        if (txtProgress == null) return;
        // Example: recharged 500 and need 2000 give a rate of 0.25; the inner width is (560 − 8) ×
        // 0.25 = 138, so the fill's right edge sits at 142 px. Any amount over need clamps the
        // rate to 1.
        float rate = Mathf.Clamp01(need > 0 ? recharged / (float)need : 0);
        float inner = (560f - 2f * 4f) * rate;
        barFill.anchorMax = new Vector2(0, 1);
        barFill.offsetMin = new Vector2(4, 4);
        barFill.offsetMax = new Vector2(4f + inner, -4);
        // Caps the shown amount so the text reads 2,000 / 2,000 rather than 2,500 / 2,000; the
        // percentage is capped by the clamp.
        int shown = Mathf.Min(recharged, need);
        txtBar.text = Mathf.RoundToInt(rate * 100f) + "%";
        txtProgress.text = Lang.T("Recharged") + ": " + shown.ToString("N0") + " / " + need.ToString("N0") + " " + Lang.T("Diamond");

        Color gold = UiPalette.Gold;
        Color gray = new Color(0.55f, 0.55f, 0.55f, 1f);
        // States are checked in priority order: load failure, then claimed, then eligible, then
        // short of the target.
        if (!loaded)
        {
            setButton(Lang.T("Retry"), gold);
            txtHint.text = Lang.T("Could not load. Tap to retry.");
        }
        else if (Claimed)
        {
            setButton(Lang.T("Claimed"), gray);
            txtHint.text = Lang.T("Your gift was added to your account.");
        }
        else if (Enough)
        {
            setButton(Lang.T("Claim"), gold);
            txtHint.text = Lang.T("You are eligible! Pick a ninja and claim.");
        }
        else
        {
            setButton(Lang.T("Recharge now"), gold);
            // Reached only when recharged < need, so the remainder is positive, e.g. 1,500 of
            // 2,000 shows "Need 500 Diamond more to unlock".
            txtHint.text = Lang.T("Need") + " " + (need - recharged).ToString("N0") + " " + Lang.T("Diamond") + " " + Lang.T("more to unlock");
        }
        // The glow behind the button is shown only while there is an action to take.
        imgBtnGlow.enabled = loaded && !Claimed;

        // การ์ดที่เลือกได้
        if (sel >= 0) applyCardState();
    }

    void setButton(string label, Color col)
    {
        txtBtn.text = label;
        // The outer image is a darker border made by scaling red, green and blue by 0.55, 0.40 and
        // 0.30; the inner fill gets the full colour.
        imgBtn.color = new Color(col.r * 0.55f, col.g * 0.40f, col.b * 0.30f, 1f);
        imgBtn.transform.GetChild(0).GetComponent<Image>().color = col;
    }

    void applyCardState()
    {
        // Every glow is tinted with the selected ninja's element colour, but only the selected
        // card's glow is enabled.
        Color c = UiElement.Color(ninjaAttr[sel]);
        for (int i = 0; i < cards.Count; i++)
        {
            bool on = i == sel;
            cards[i].color = on ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1);
            cardGlows[i].enabled = on;
            cardGlows[i].color = new Color(c.r, c.g, c.b, 0.85f);
        }
    }

    // ==== actions ====

    void onMainClick()
    {
        // While not loaded, the button only retries the load, wrapped in ScrCommon.Guarded like
        // claim.
        if (!loaded) { StartCoroutine(ScrCommon.Guarded(this, reload())); return; }
        if (Claimed) { StartCoroutine(notice(Lang.T("Already claimed"))); return; }
        if (!Enough)
        {
            // เปิดหน้าเติมเพชรซ้อน + รีเฟรชเมื่อปิด
            ScrRecharge.OpenAdditive(delegate { StartCoroutine(reload()); });
            return;
        }
        // Reaching here means the state is loaded, unclaimed and eligible.
        StartCoroutine(ScrCommon.Guarded(this, claim()));
    }

    IEnumerator claim()
    {
        // Without a selection nothing is sent to the server.
        if (sel < 0) yield break;
        int ninja = ninjaIds[sel];
        DataRow row = null;
        yield return Connect.FirstRechargeClaim(ninja, delegate(DataRow r) { row = r; });
        // A null row or a missing or unparsable "Result" becomes 0 and falls through to the
        // generic failure notice.
        int res = row == null ? 0 : ToInt(row, "Result");
        if (res == 1)
        {
            // Set before reload, so the screen reads as claimed even if the refresh that follows
            // fails to load.
            claimedNinja = ninja;
            yield return reload();
            yield return celebrate(ninja);
        }
        else if (res == 2) { yield return notice(Lang.T("Not enough recharge yet")); yield return reload(); }
        else if (res == 3) { yield return notice(Lang.T("Already claimed")); yield return reload(); }
        else if (res == 4) yield return notice(Lang.T("Ninja list is full"));
        else yield return notice(Lang.T("Claim failed"));
    }

    IEnumerator celebrate(int ninja)
    {
        // The burst colour and the reveal name come from sel, while the head sprite uses the ninja
        // id passed in. The burst plays even when there is no reveal panel.
        StartCoroutine(burst(UiElement.Color(ninjaAttr[sel])));
        if (panelReveal == null) yield break;
        List<KeyValuePair<Sprite, string>> rw = new List<KeyValuePair<Sprite, string>>();
        rw.Add(new KeyValuePair<Sprite, string>(ScrCommon.LoadSprite("Images/ninja/head/" + ninja),
            ninjaNames[sel] + " " + NinjaStar + "*"));
        rw.Add(new KeyValuePair<Sprite, string>(ScrCommon.LoadSprite("Images/item/3"), Lang.T("Weapon egg 5*")));
        rw.Add(new KeyValuePair<Sprite, string>(ScrCommon.LoadSprite("Images/item/4"), Lang.T("Armor egg 5*")));
        yield return ScrCommon.PlayRevealItems(panelReveal, rw, UiHalo.Style.Burst);
    }

    IEnumerator notice(string s)
    {
        // Shows the message on the shared notice panel for 2 seconds and waits for it to finish.
        yield return ScrCommon.Notice(panelNotice, txtNotice, s, 2f);
    }

    // ==== carousel ====

    void step(int dir)
    {
        // The carousel is locked once a ninja has been claimed.
        if (Claimed) return;
        int n = ninjaIds.Length;
        // The double modulo wraps negative results that C#'s % keeps: with n=3, sel=0 and dir=-1
        // give (-1 % 3 + 3) % 3 = 2.
        select(((sel + dir) % n + n) % n, dir);
    }

    void select(int idx, int dir)
    {
        // A negative index is clamped to the first card.
        if (idx < 0) idx = 0;
        int prev = sel;
        sel = idx;
        // Stopping the previous transition keeps two switches from moving ninjaRt at once; the
        // card scaling and burst coroutines it already started keep running.
        if (switching != null) StopCoroutine(switching);
        switching = StartCoroutine(switchNinja(prev, idx, dir));
    }

    IEnumerator switchNinja(int prev, int idx, int dir)
    {
        Color col = UiElement.Color(ninjaAttr[idx]);
        // The current ray colour is captured so an interrupted switch fades on from its partly
        // blended colour.
        Color fromCol = imgRays.color;
        // sel already equals idx here, so the greying and glow match the new choice before any
        // animation runs.
        applyCardState();
        for (int i = 0; i < cards.Count; i++)
            StartCoroutine(scaleTo(cards[i].transform, i == idx ? 1.15f : 0.95f, 0.18f));

        // On the first selection nothing is shown yet, so the slide-out is skipped.
        if (prev >= 0)
        {
            Vector2 p0 = ninjaRt.anchoredPosition;
            for (float t = 0; t < 0.14f; t += Time.deltaTime)
            {
                float p = t / 0.14f;
                // The old ninja leaves opposite to dir, e.g. dir=1 moves it to x=-170, shrinking
                // to 0.82 and fading out over 0.14 s.
                ninjaRt.anchoredPosition = Vector2.Lerp(p0, new Vector2(-dir * 170f, 0), p);
                ninjaRt.localScale = Vector3.one * Mathf.Lerp(1f, 0.82f, p);
                imgNinja.color = new Color(1, 1, 1, 1 - p);
                yield return null;
            }
        }
        // The sprite, name and element are swapped while the image is invisible.
        imgNinja.sprite = ScrCommon.LoadSprite("Images/ninja/" + ninjaIds[idx]);
        txtName.text = ninjaNames[idx];
        imgAttr.sprite = ScrCommon.LoadAttributeSprite(ninjaAttr[idx], 0);
        imgAttr.enabled = true;
        txtAttr.text = Lang.T("Element") + ": " + Lang.T(UiElement.Name(ninjaAttr[idx]));
        StartCoroutine(burst(col));
        StartCoroutine(punch(txtName.transform, 1.35f, 0.3f));

        // The new ninja enters from the side dir points to, so with dir=1 it comes in from the
        // right.
        Vector2 from = new Vector2(dir * 170f, 0);
        for (float t = 0; t < 0.36f; t += Time.deltaTime)
        {
            float p = t / 0.36f;
            float k = easeOutBack(p);
            // easeOutBack goes past 1, and the unclamped lerps let the ninja overshoot the centre
            // and full size briefly before settling.
            ninjaRt.anchoredPosition = Vector2.LerpUnclamped(from, Vector2.zero, k);
            ninjaRt.localScale = Vector3.one * Mathf.LerpUnclamped(0.6f, 1f, k);
            // The ninja is fully opaque at 40% of the entry (p = 0.4).
            imgNinja.color = new Color(1, 1, 1, Mathf.Clamp01(p * 2.5f));
            Color to = new Color(col.r, col.g, col.b, 0.95f);
            Color c = Color.Lerp(fromCol, to, p);
            imgRays.color = c;
            imgGlow.color = new Color(c.r, c.g, c.b, 1f);
            yield return null;
        }
        // The loop exits with p just under 1, so the final values are set exactly.
        ninjaRt.anchoredPosition = Vector2.zero;
        ninjaRt.localScale = Vector3.one;
        imgNinja.color = Color.white;
        imgRays.color = new Color(col.r, col.g, col.b, 0.95f);
        imgGlow.color = new Color(col.r, col.g, col.b, 1f);
        switching = null;
    }

    // ละอองดาวกระทบ
    IEnumerator burst(Color col)
    {
        Image flash = ScrCommon.NewImage("Flash", stage, UiShapes.Glow(),
            Color.white, Vector2.zero, new Vector2(300, 300), false);
        Image ring = ScrCommon.NewImage("Ring", stage, UiShapes.Ring(),
            col, Vector2.zero, new Vector2(200, 200), false);
        // Inserting at ninjaBob's index pushes it up each time, giving the order flash, ring,
        // ninja, so both effects draw behind the ninja; the sparks are created later and draw on
        // top.
        flash.transform.SetSiblingIndex(ninjaBob.GetSiblingIndex());
        ring.transform.SetSiblingIndex(ninjaBob.GetSiblingIndex());
        Sprite star = UiShapes.Star();
        Image[] sparks = new Image[12];
        Vector2[] vel = new Vector2[12];
        for (int i = 0; i < 12; i++)
        {
            // Twelve sparks spread 30° apart, each jittered by up to ±0.2 rad; every third spark
            // is white and the rest take the element colour.
            float ang = i / 12f * Mathf.PI * 2 + UnityEngine.Random.Range(-0.2f, 0.2f);
            sparks[i] = ScrCommon.NewImage("Spark", stage, star,
                i % 3 == 0 ? Color.white : col, Vector2.zero, Vector2.one * UnityEngine.Random.Range(18f, 30f), false);
            vel[i] = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * UnityEngine.Random.Range(200f, 300f);
        }
        for (float t = 0; t < 0.55f; t += Time.deltaTime)
        {
            float p = t / 0.55f;
            float inv = 1 - p;
            // The square root makes the flash and ring expand fastest at the start.
            flash.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.3f, 2.2f, Mathf.Sqrt(p));
            // The flash alpha falls off as 0.9 × (1 − p)², fading faster than the ring's linear 1
            // − p.
            flash.color = new Color(1, 1, 1, 0.9f * (inv * inv));
            ring.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.2f, 2.6f, Mathf.Sqrt(p));
            ring.color = new Color(col.r, col.g, col.b, inv);
            for (int i = 0; i < 12; i++)
            {
                // Cubic ease-out travel: at p=0.5 a spark has covered 1 − 0.5³ = 87.5% of its
                // 200–300 px distance.
                sparks[i].rectTransform.anchoredPosition = vel[i] * (1 - inv * inv * inv);
                // Sparks alternate spin direction, each making one full turn over the 0.55 s
                // burst.
                sparks[i].rectTransform.localEulerAngles = new Vector3(0, 0, p * 360f * (i % 2 == 0 ? 1 : -1));
                Color cc = sparks[i].color;
                cc.a = inv;
                sparks[i].color = cc;
            }
            yield return null;
        }
        // All temporary effect objects are destroyed when the burst ends.
        Destroy(flash.gameObject);
        Destroy(ring.gameObject);
        for (int i = 0; i < 12; i++) Destroy(sparks[i].gameObject);
    }

    /// <summary>
    /// Shrinks from the given scale down to 1 with an easeOutBack overshoot, and stops if the
    /// transform has been destroyed meanwhile.
    /// </summary>
    static IEnumerator punch(Transform t, float from, float dur)
    {
        for (float el = 0; el < dur; el += Time.deltaTime)
        {
            if (t == null) yield break;
            float s = Mathf.Lerp(from, 1f, easeOutBack(el / dur));
            t.localScale = new Vector3(s, s, 1);
            yield return null;
        }
        if (t != null) t.localScale = Vector3.one;
    }

    /// <summary>
    /// Starts from the current x scale, so a scale interrupted by a quick reselect continues from
    /// where it is instead of jumping.
    /// </summary>
    static IEnumerator scaleTo(Transform t, float target, float dur)
    {
        float s0 = t.localScale.x;
        for (float el = 0; el < dur; el += Time.deltaTime)
        {
            if (t == null) yield break;
            float s = Mathf.Lerp(s0, target, easeOutBack(el / dur));
            t.localScale = new Vector3(s, s, 1);
            yield return null;
        }
        if (t != null) t.localScale = new Vector3(target, target, 1);
    }

    /// <summary>
    /// Standard ease-out-back: f(0) = 0 and f(1) = 1, and the constant 1.70158 makes the curve
    /// overshoot to about 1.1 before settling.
    /// </summary>
    static float easeOutBack(float p)
    {
        const float s = 1.70158f;
        float a = p - 1;
        return 1 + (s + 1) * a * a * a + s * a * a;
    }
}

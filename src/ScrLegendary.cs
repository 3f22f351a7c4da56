/*
 * Drives the Legendary event screen: Start wires the buttons, rebuilds the scene's layout in code,
 * then loads status from a stored procedure that returns two tables, the ranking and one status
 * row. loadStatus fills the labels and sets bonusDraw, eventOpen and the free-draw deadline.
 * updateDiamondBtnSprite and the Diamond click handler both read bonusDraw and the x10 toggle.
 * Update counts the free timer down locally between server calls. A successful draw plays the
 * reveal and then reloads the whole status, so every label comes from the server again after each
 * draw. buildLayout must run before loadStatus, because it creates the state chip, the spin group,
 * the empty label and the toggle art that loadStatus uses.
 */
using System.Collections;
using System.Data;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using ConnectSv;

// Legendary Ninja event: draw Ninja Eggs, then the #1 ranker with 1000+ score
// wins this cycle's Legendary Ninja. Every 10th draw is guaranteed 5-Star and
// grants a free Diamond Draw.
public class ScrLegendary : MonoBehaviour
{
    public TextMeshProUGUI  txtScore;
    public TextMeshProUGUI  txtPrize;
    public TextMeshProUGUI  txtTimeFree;
    public TextMeshProUGUI  txtDiamond;
    public TextMeshProUGUI  txtYourDiamond;
    public TextMeshProUGUI  txtFrom;
    public TextMeshProUGUI  txtTo;
    public GameObject       btnFree;
    public GameObject       btnDiamond;
    public GameObject       btnInfo;
    public GameObject       panelInfo;
    public GameObject       btnCloseInfo;
    public GameObject       panelNotice;
    public TextMeshProUGUI  txtNotice;
    public TextMeshProUGUI  txtInfo;
    /// <summary>
    /// Child 0 of this transform is taken as the row template in Start; buildList clones it for
    /// each rank and never destroys it.
    /// </summary>
    public RectTransform    content;       // ranking list
    public Image            imgPrize;      // legendary ninja preview
    public GameObject       panelReveal;
    public GameObject       panelYesNo;
    public Image            imgRevealBg;   // reveal overlay background
    public Image            imgRevealIcon;
    public TextMeshProUGUI  txtRevealLabel;
    public Sprite           spBtnDiamondFree;
    public Toggle           tglX10;        // x10 multi-draw switch
    /// <summary>
    /// Price of one paid draw. The x10 price subtracts pending bonus draws, e.g. bonusDraw 3 gives
    /// (10 - 3) * 350 = 2450.
    /// </summary>
    private const int       DrawCost = 350;

    /// <summary>
    /// Inactive template row cloned by buildList and positioned by hand.
    /// </summary>
    private GameObject  rootRow;
    private Image       imgBtnDiamond;
    /// <summary>
    /// The button's sprite as placed in the scene, captured in Start so the FREE sprite can be
    /// swapped back out.
    /// </summary>
    private Sprite      spBtnDiamondNormal;
    /// <summary>
    /// Set from the status row's EventOpen column; it gates both draw buttons and the dimming of
    /// the spin card.
    /// </summary>
    private bool        eventOpen;
    private Image       stateChip;     // Ongoing / Ended
    private TextMeshProUGUI txtStateChip;
    private TextMeshProUGUI txtPeriod;
    private TextMeshProUGUI txtEmpty;
    private CanvasGroup     spinGroup; // draw buttons, dimmed when closed
    private Image       tglBg;         // x10 switch face
    private TextMeshProUGUI tglLabel;
    private Transform   heroCard;      // hero card, backdrop fx live here

    // The Free timer counts down locally between status reloads.
    private bool   freeReady;
    /// <summary>
    /// Local wall-clock time computed as now plus the server's FreeDrawRemain seconds; the
    /// countdown is measured against it.
    /// </summary>
    private System.DateTime freeReadyAt;
    private int    bonusDraw;          // Diamond draws before the normal price returns
    /// <summary>
    /// Frame time accumulated by Update so the countdown label redraws about four times a second,
    /// not every frame.
    /// </summary>
    private float  tickTimer;

    // Diamond button states:
    //   bonus (x10 off)  FREE sprite, shows the remaining bonus draws
    //   x10              normal sprite, shows the x10 cost less bonus draws
    //   otherwise        normal sprite, normal price
    private void updateDiamondBtnSprite()
    {
        // A missing toggle counts as x10 off, so without a toggle the button only ever shows the
        // bonus or single price.
        bool x10 = tglX10 != null && tglX10.isOn;
        bool bonus = bonusDraw > 0 && !x10;
        // tglBg and tglLabel are created together in buildLayout only when the toggle exists, so
        // testing one covers both.
        if (tglBg != null)
        {
            tglBg.color = x10 ? UiPalette.Gold : UiPalette.Wood;
            tglLabel.color = x10 ? UiPalette.Ink : UiPalette.TextOnDark;
        }
        // imgBtnDiamond is assigned in Start; this method is only reached afterwards, from
        // loadStatus or the toggle listener.
        imgBtnDiamond.sprite = bonus ? spBtnDiamondFree : spBtnDiamondNormal;
        // bonusDraw 2 with x10 off shows "Free x2"; with x10 on, Min clamps the bonus, so
        // bonusDraw 12 gives (10 - 10) * 350 = 0.
        txtDiamond.text = bonus ? Lang.T("Free x") + bonusDraw
            : x10 ? ((10 - System.Math.Min(bonusDraw, 10)) * DrawCost).ToString() : DrawCost.ToString();
    }

    /// <summary>
    /// As a coroutine, Start can end by waiting for the first status load.
    /// </summary>
    IEnumerator Start()
    {
        rootRow = content.GetChild(0).gameObject;
        // The template is hidden so it never shows as a row of its own.
        rootRow.SetActive(false);
        panelReveal.SetActive(false);

        imgBtnDiamond = btnDiamond.GetComponent<Image>();
        spBtnDiamondNormal = imgBtnDiamond.sprite;

        // Type 1 asks the server for the free draw, with no confirmation step.
        btnFree.GetComponent<Button>().onClick.AddListener(delegate () { StartCoroutine(ScrCommon.Guarded(this, draw(1))); });
        btnDiamond.GetComponent<Button>().onClick.AddListener(delegate ()
        {
            // The x10 state is read at click time, with the same test as in
            // updateDiamondBtnSprite, so the quoted price matches the label.
            bool x10 = tglX10 != null && tglX10.isOn;
            // A pending bonus single draw runs at once. Paid single and x10 draws go through a
            // Yes/No prompt, with the cost formatted as N0, e.g. 2450 as "2,450" in cultures that
            // group thousands with commas.
            if (bonusDraw > 0 && !x10) StartCoroutine(ScrCommon.Guarded(this, draw(2)));
            else
            {
                int cost = x10 ? (10 - System.Math.Min(bonusDraw, 10)) * DrawCost : DrawCost;
                ScrCommon.AskYesNo(panelYesNo, Lang.T("This will cost {0} Diamond. Continue?").Replace("{0}", cost.ToString("N0")), delegate () { StartCoroutine(ScrCommon.Guarded(this, draw(2))); });
            }
        });
        // Flipping the toggle only redraws the price label, sprite and chip colours; nothing is
        // sent to the server.
        if (tglX10 != null) tglX10.onValueChanged.AddListener(delegate (bool _) { updateDiamondBtnSprite(); });

        // Rearrange the scene's layout in code below.
        buildLayout();

        btnInfo.GetComponent<Button>().onClick.AddListener(delegate () { panelInfo.SetActive(true); });
        btnCloseInfo.GetComponent<Button>().onClick.AddListener(delegate () { panelInfo.SetActive(false); });
        // The whole tagged block goes through Lang.T as one string, so any translation must match
        // the full text, tags included.
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
@"[h]Draw Ninja Eggs, Arms and Armor[/h]
[*] Every draw: [g]+10 Score[/]
[*] Every [y]10th draw[/] guarantees [g]a 5-Star Egg + a free Diamond Draw[/]
[*] Reach [y]1000 Score[/] and rank [y]#1[/] to claim this cycle's [g]Legendary Ninja[/]"));

        // Runs after buildLayout because loadStatus and refreshState fill the chip, empty label
        // and CanvasGroup that the layout creates.
        yield return loadStatus();
    }

    // ====================================================================
    //  Layout rebuild
    // ====================================================================

    private static void setFont(TextMeshProUGUI t, TextMeshProUGUI like, float size, Color color, TextAlignmentOptions align)
    {
        // Font asset and shared material are copied from a reference label so new text matches it.
        // Autosizing and wrapping are turned off, and raycasting is off so labels never swallow
        // clicks meant for buttons.
        t.font = like.font;
        t.fontSharedMaterial = like.fontSharedMaterial;
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.enableAutoSizing = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;
    }

    private static TextMeshProUGUI newText(string name, Transform parent, TextMeshProUGUI like, Vector2 pos,
        Vector2 size, float fs, Color c, TextAlignmentOptions a, string text)
    {
        // The rect comes from ScrCommon.NewRect; the text component is added to it, then styled
        // like the reference label.
        TextMeshProUGUI t = ScrCommon.NewRect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        setFont(t, like, fs, c, a);
        t.text = text;
        return t;
    }

    private static RectTransform adopt(Transform t, Transform parent, Vector2 pos, Vector2 size)
    {
        // The cast throws InvalidCastException for a plain Transform, so only UI objects may be
        // passed. Parenting with worldPositionStays false, a centred pivot and centred anchors
        // make pos an offset from the parent's centre.
        RectTransform rt = (RectTransform)t;
        rt.SetParent(parent, false);
        Vector2 c = new Vector2(0.5f, 0.5f);
        rt.pivot = c;
        rt.anchorMin = rt.anchorMax = c;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        // Scale is reset because adopted scene objects may carry scale from their old place in the
        // scene.
        rt.localScale = Vector3.one;
        return rt;
    }

    // Shaped card: a rounded border plate with a fading rounded fill.
    private RectTransform card(string name, Transform parent, Vector2 pos, Vector2 size, Color border, float bw, float fillAlpha = 1f)
    {
        // The fill is inset by bw on every side, so the border shows as a rim: 672x88 with bw 3
        // gives a 666x82 fill. fillAlpha changes only the fill.
        RectTransform r = ScrCommon.NewRect(name, parent, pos, size);
        ScrCommon.NewImage("Border", r, UiShapes.Round(), border, Vector2.zero, size);
        Color fill = UiPalette.CardFill; fill.a = fillAlpha;
        ScrCommon.NewImage("Fill", r, UiShapes.Round(), fill, Vector2.zero, size - new Vector2(bw * 2, bw * 2));
        return r;
    }

    private void hide(Transform parent, string name)
    {
        // A child that is not present is skipped silently, so the layout tolerates scenes without
        // it.
        Transform t = parent.Find(name);
        if (t != null) t.gameObject.SetActive(false);
    }

    private void buildLayout()
    {
        // Every scene piece below is found by name under txtScore's parent; a renamed object makes
        // Find return null and the cast or adopt fail.
        Transform root = txtScore.transform.parent;
        // Reference font for all new labels, taken from the Diamond button's label; inactive
        // children are searched too.
        TextMeshProUGUI like = btnDiamond.GetComponentInChildren<TextMeshProUGUI>(true);
        TextMeshProUGUI yd = txtYourDiamond;

        hide(root, "Image1");
        hide(root, "ImageRank");

        // The shipped full-canvas wood texture reads as a border around the
        // panel. Pin it to the back instead.
        Transform bgWood = root.Find("ImageBg");
        // As the first sibling the texture draws behind every other child of the root.
        if (bgWood != null) bgWood.SetAsFirstSibling();

        // ---- Header: crowned badge, resource pill with the info badge aligned
        // beside it. The pill stops short of the badge so the two share one row. ----
        ((RectTransform)root.Find("ImageHouse")).anchoredPosition = new Vector2(-142f, 510f);
        // Dark pill behind the diamond icon and balance, sized to end before the info button at x
        // 300.
        Image pill = ScrCommon.NewImage("Pill", root, UiShapes.Round(), UiPalette.Shade, new Vector2(165f, 500f), new Vector2(190f, 56f));
        adopt(root.Find("ImageYourDiamond"), root, new Vector2(100f, 500f), new Vector2(40f, 40f)).SetAsLastSibling();
        adopt(txtYourDiamond.transform, root, new Vector2(190f, 500f), new Vector2(110f, 44f));
        setFont(txtYourDiamond, yd, 30f, UiPalette.Gold, TextAlignmentOptions.Left);
        // The info button gets the same press-scale behaviour as the draw buttons if it lacks it.
        RectTransform infoBtn = adopt(btnInfo.transform, root, new Vector2(300f, 500f), new Vector2(72f, 64f));
        if (btnInfo.GetComponent<UiPressScale>() == null) btnInfo.AddComponent<UiPressScale>();
        pill.transform.SetSiblingIndex(infoBtn.GetSiblingIndex());

        // ---- Period card: the event window is the game's main headline ----
        RectTransform period = card("Period", root, new Vector2(0f, 400f), new Vector2(672f, 88f), UiPalette.Gold, 3f, 0.88f);
        // The position set here is later replaced by the explicit sibling order at the end of the
        // period block.
        period.SetSiblingIndex(pill.transform.GetSiblingIndex());
        TextMeshProUGUI[] dates = { txtFrom, txtTo };
        // Existing translation keys are reused and their trailing spaces and colons trimmed, so
        // "From: " becomes "From".
        string[] dl = { Lang.T("From: ").TrimEnd(' ', ':'), Lang.T("To: ").TrimEnd(' ', ':') };
        // Chips 214 wide centred at -214 and 24 span -321..-107 and -83..131, leaving a gap where
        // the arrow at -97 and its dot at -83 sit.
        float[] dx = { -214f, 24f };
        for (int i = 0; i < 2; i++)
        {
            RectTransform ch = ScrCommon.NewImage("Date" + i, period, UiShapes.Round(), UiPalette.Shade, new Vector2(dx[i], 0f), new Vector2(214f, 64f)).rectTransform;
            newText("Label", ch, like, new Vector2(0f, 20f), new Vector2(200f, 22f), 16f, UiPalette.SubOnDark, TextAlignmentOptions.Center, dl[i]);
            // Each date label moves into its chip, below the small caption.
            adopt(dates[i].transform, ch, new Vector2(0f, -9f), new Vector2(206f, 40f));
            setFont(dates[i], yd, 30f, UiPalette.Gold, TextAlignmentOptions.Center);
        }

        // period state chip + the arrow bridging the two dates
        ScrCommon.NewImage("ArrowLine", period, UiShapes.Round(), UiPalette.Gold, new Vector2(-97f, 0f), new Vector2(26f, 6f));
        ScrCommon.NewImage("ArrowDot", period, UiShapes.Disc(), UiPalette.Gold, new Vector2(-83f, 0f), new Vector2(14f, 14f), false);
        // Colour and text are set by refreshState once the status is known.
        stateChip = ScrCommon.NewImage("State", period, UiShapes.Round(), UiPalette.Dim, new Vector2(252f, 0f), new Vector2(148f, 52f));
        txtStateChip = newText("Text", stateChip.transform, like, Vector2.zero, new Vector2(148f, 52f), 22f, UiPalette.TextOnDark, TextAlignmentOptions.Center, "");
        txtStateChip.fontStyle = FontStyles.Bold;
        // Moving the card first and then to index 1 puts it just above the wood background pinned
        // to index 0, when that exists, and below everything else.
        period.SetAsFirstSibling();
        period.SetSiblingIndex(1);            // right under the header

        // ---- Hero: lit card with the cycle's top prize ----
        // Backdrop fx sit on a clipped layer so they never escape the card.
        RectTransform hero = card("Hero", root, new Vector2(0f, 294f), new Vector2(672f, 124f), UiPalette.Gold, 6f, 0.82f);
        heroCard = hero;
        RectTransform fx = ScrCommon.NewRect("Fx", hero, Vector2.zero, new Vector2(660f, 112f));
        // The mask clips to 660x112, the inner fill of a 672x124 card with a border of 6, so the
        // 300x300 rays stay inside the card.
        fx.gameObject.AddComponent<RectMask2D>();
        Color gold = UiPalette.Gold;
        // Rays, glow and prize image share the centre x -270, so the effects frame the prize.
        UiIdleFx.Add(ScrCommon.NewImage("Rays", fx, UiShapes.Rays(), new Color(gold.r, gold.g, gold.b, 0.28f), new Vector2(-270f, 0f), new Vector2(300f, 300f), false).gameObject, UiIdleFx.Mode.Spin, 9f, 0f, 0f);
        UiIdleFx.Add(ScrCommon.NewImage("Glow", fx, UiShapes.Glow(), new Color(gold.r, gold.g, gold.b, 0.45f), new Vector2(-270f, 0f), new Vector2(170f, 170f), false).gameObject, UiIdleFx.Mode.Breathe, 0.9f, 0.35f, 0f);
        UiIdleFx.Add(ScrCommon.NewImage("Star", fx, UiShapes.Star(), gold, new Vector2(-312f, 38f), new Vector2(24f, 24f), false).gameObject, UiIdleFx.Mode.Breathe, 0.9f, 0.5f, 0f);
        adopt(imgPrize.transform, hero, new Vector2(-270f, 0f), new Vector2(96f, 96f));
        imgPrize.preserveAspect = true;
        // Set last so the prize draws above the effects layer.
        imgPrize.transform.SetAsLastSibling();
        newText("TextPrizeLabel", hero, like, new Vector2(-50f, 34f), new Vector2(300f, 28f), 18f, UiPalette.SubOnDark, TextAlignmentOptions.Left, Lang.T("Top Prize: ").TrimEnd(' ', ':'));
        adopt(txtPrize.transform, hero, new Vector2(-50f, 2f), new Vector2(300f, 44f));
        setFont(txtPrize, like, 32f, UiPalette.Gold, TextAlignmentOptions.Left);
        txtPrize.fontStyle = FontStyles.Bold;
        // setFont turned autosizing off; it is turned back on here so long ninja names shrink
        // between 20 and 32 instead of overflowing.
        txtPrize.enableAutoSizing = true; txtPrize.fontSizeMin = 20f; txtPrize.fontSizeMax = 32f;
        newText("TextGoal", hero, like, new Vector2(-50f, -32f), new Vector2(300f, 24f), 14f, UiPalette.SubOnDark, TextAlignmentOptions.Left, Lang.T("Reach 1000 Score and rank #1"));

        // Score as a pill badge on the right
        RectTransform scoreBox = ScrCommon.NewImage("ScorePill", hero, UiShapes.Round(), UiPalette.Shade, new Vector2(250f, 0f), new Vector2(150f, 92f)).rectTransform;
        // Caption above the score, which is moved into the same pill below it.
        newText("TextScoreLabel", scoreBox, like, new Vector2(0f, 28f), new Vector2(140f, 24f), 16f, UiPalette.SubOnDark, TextAlignmentOptions.Center, Lang.T("Your Score"));
        adopt(txtScore.transform, scoreBox, new Vector2(0f, -10f), new Vector2(140f, 52f));
        setFont(txtScore, yd, 38f, UiPalette.Gold, TextAlignmentOptions.Center);

        // ---- Draw controls: two equal buttons, price chips below ----
        RectTransform spin = card("Spin", root, new Vector2(0f, -114f), new Vector2(672f, 188f), UiPalette.Wood, 4f, 0.8f);
        // Only the alpha is dimmed when the event is closed; clicks are blocked separately through
        // each button's interactable flag in loadStatus.
        spinGroup = spin.gameObject.AddComponent<CanvasGroup>();

        // Buttons 256 wide at ±190 span 62..318 on each side, leaving a 124 gap in the middle
        // where the 84-wide x10 chip sits at the same height.
        adopt(btnFree.transform, spin, new Vector2(-190f, -22f), new Vector2(256f, 72f));
        adopt(btnDiamond.transform, spin, new Vector2(190f, -22f), new Vector2(256f, 72f));

        RectTransform tChip = ScrCommon.NewImage("TimeChip", spin, UiShapes.Round(), UiPalette.Shade, new Vector2(-190f, 50f), new Vector2(200f, 44f)).rectTransform;
        adopt(txtTimeFree.transform, tChip, Vector2.zero, new Vector2(190f, 40f));
        setFont(txtTimeFree, yd, 26f, UiPalette.TextOnDark, TextAlignmentOptions.Center);

        RectTransform pChip = ScrCommon.NewImage("PriceChip", spin, UiShapes.Round(), UiPalette.Shade, new Vector2(190f, 50f), new Vector2(200f, 44f)).rectTransform;
        // The diamond icon is moved into the price chip, left of the price text.
        adopt(root.Find("ImageDiamond"), pChip, new Vector2(-62f, 0f), new Vector2(34f, 34f));
        adopt(txtDiamond.transform, pChip, new Vector2(18f, 0f), new Vector2(120f, 40f));
        setFont(txtDiamond, yd, 26f, UiPalette.Gold, TextAlignmentOptions.Center);

        // Button labels keep one line, and both buttons get the press-scale effect.
        foreach (Button b in new Button[] { btnFree.GetComponent<Button>(), btnDiamond.GetComponent<Button>() })
        {
            TextMeshProUGUI bt = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (bt != null) bt.textWrappingMode = TextWrappingModes.NoWrap;
            if (b.GetComponent<UiPressScale>() == null) b.gameObject.AddComponent<UiPressScale>();
        }

        // ---- x10 switch: a shaped chip on the spin card ----
        if (tglX10 != null)
        {
            // The toggle is placed between the two draw buttons and kept on top of the card.
            RectTransform tg = adopt(tglX10.transform, spin, new Vector2(0f, -22f), new Vector2(84f, 64f));
            tg.SetAsLastSibling();
            // Disabling every Image, the checkmark included, means the on state is shown only by
            // the background colour set in updateDiamondBtnSprite.
            foreach (Image ti in tglX10.GetComponentsInChildren<Image>(true)) ti.enabled = false; // hide the square checkbox art
            tglBg = ScrCommon.NewImage("X10Bg", tg, UiShapes.Round(), UiPalette.Wood, Vector2.zero, new Vector2(84f, 52f));
            tglBg.transform.SetAsFirstSibling();
            tglLabel = newText("X10", tg, like, Vector2.zero, new Vector2(84f, 52f), 26f, UiPalette.TextOnDark, TextAlignmentOptions.Center, "x10");
            // Pointing targetGraphic at the new chip lets the Toggle's transition tint that chip.
            tglX10.targetGraphic = tglBg;
            // Old toggle labels are hidden so only the new "x10" text shows.
            foreach (TextMeshProUGUI t in tglX10.GetComponentsInChildren<TextMeshProUGUI>(true)) if (t != tglLabel) t.gameObject.SetActive(false);
            // The original Images are disabled and no longer catch raycasts, so the new chip must
            // take the clicks for the toggle.
            tglBg.raycastTarget = true;
        }

        // ---- Ranking card ----
        RectTransform rank = card("Rank", root, new Vector2(0f, -396f), new Vector2(672f, 368f), UiPalette.Wood, 4f, 0.88f);
        // Title sits at the top of the 368-tall card; the scroll view fills the space below it.
        TextMeshProUGUI rt = newText("RankTitle", rank, like, new Vector2(0f, 160f), new Vector2(600f, 40f), 26f, UiPalette.Gold, TextAlignmentOptions.Center, Lang.T("Ranking"));
        rt.fontStyle = FontStyles.Bold;
        Transform scroll = root.Find("Scroll View");
        adopt(scroll, rank, new Vector2(0f, -22f), new Vector2(640f, 300f)).SetAsLastSibling();
        Image sbg = scroll.GetComponent<Image>();
        // The scroll view's own background is made fully transparent so the card's fill shows
        // through.
        if (sbg != null) sbg.color = new Color(0f, 0f, 0f, 0f);
        hide(root, "TextRank");
        // Shown by buildList only when the ranking table has no rows.
        txtEmpty = newText("Empty", rank, like, new Vector2(0f, -22f), new Vector2(560f, 40f), 18f, UiPalette.SubOnDark, TextAlignmentOptions.Center, Lang.T("No one has joined yet"));
        txtEmpty.gameObject.SetActive(false);

        // The three cards pop in with staggered delays of 0, 0.08 and 0.16 seconds.
        StartCoroutine(ScrCommon.PopRow(hero, 0f));
        StartCoroutine(ScrCommon.PopRow(spin, 0.08f));
        StartCoroutine(ScrCommon.PopRow(rank, 0.16f));
    }

    private void refreshState()
    {
        // stateChip is created in buildLayout; before that there is nothing to update.
        if (stateChip == null) return;
        stateChip.color = eventOpen ? UiPalette.Green : UiPalette.Red;
        txtStateChip.text = Lang.T(eventOpen ? "Ongoing" : "Ended");
        if (spinGroup != null) spinGroup.alpha = eventOpen ? 1f : 0.5f;
    }

    /// <summary>
    /// Status load: table 0 holds the ranking rows and table 1 a single status row.
    /// </summary>
    IEnumerator loadStatus()
    {
        DataSet ds = null;
        // ds stays null unless Exec4 calls the callback, and null is handled just below.
        yield return Connect.Exec4("EXECUTE dbo.P2LegendaryStatus", delegate (DataSet v) { ds = v; });
        // Without both tables the screen keeps whatever it showed before.
        if (ds == null || ds.Tables.Count < 2) yield break;

        // The ranking is built before the status row is checked, so it still appears when table 1
        // is empty.
        buildList(ds.Tables[0]);

        DataTable dt = ds.Tables[1];
        if (dt.Rows.Count == 0) yield break;
        DataRow dr = dt.Rows[0];

        // The column is compared as text, so only a value that prints as "1" opens the event.
        eventOpen = dr["EventOpen"].ToString() == "1";

        // A null or empty NinjaName counts as not configured, which also clears the preview image.
        bool configured = dr["NinjaName"] != System.DBNull.Value && !string.IsNullOrEmpty(dr["NinjaName"].ToString());
        txtPrize.text = configured ? Lang.Ninja(dr["NinjaName"].ToString()) : Lang.T("Not configured");
        // The prize preview uses the head image from /ninja/head/.
        imgPrize.sprite = configured ? ScrCommon.LoadSprite("Images/" + dr["NinjaImg"].ToString().Replace("ninja/", "ninja/head/")) : null;
        // The preview hides when no sprite was loaded.
        imgPrize.gameObject.SetActive(imgPrize.sprite != null);

        txtScore.text = dr["Score"].ToString();
        refreshState();

        txtFrom.text = dr["EventFromText"] == System.DBNull.Value ? "-" : dr["EventFromText"].ToString();
        txtTo.text = dr["EventToText"] == System.DBNull.Value ? "-" : dr["EventToText"].ToString();

        // The shared diamond balance is overwritten with the server value, then shown shortened.
        ScrMain.strDiamond = dr["Diamond"].ToString();
        txtYourDiamond.text = ScrCommon.ShortNumber(ScrMain.strDiamond);

        int freeCount = 0;
        // TryParse writes 0 on bad input, so an unparsable count or bonus falls back to 0.
        int.TryParse(dr["FreeDrawCount"].ToString(), out freeCount);
        int.TryParse(dr["BonusDraw"].ToString(), out bonusDraw);
        freeReady = freeCount > 0;

        int remain = 0;
        int.TryParse(dr["FreeDrawRemain"].ToString(), out remain);
        // A finished timer makes the free draw ready even when FreeDrawCount is 0; with count 0
        // and 3600 seconds left, the label counts down from 01:00:00.
        if (remain <= 0) freeReady = true;
        freeReadyAt = System.DateTime.Now.AddSeconds(remain);
        updateTimeFreeText();

        updateDiamondBtnSprite();
        // The free button needs both an open event and a ready timer; the Diamond button needs
        // only the open event.
        btnFree.GetComponent<Button>().interactable = eventOpen && freeReady;
        btnDiamond.GetComponent<Button>().interactable = eventOpen;
    }

    // ---- Local countdown, no server round trip while a draw is counting down ----

    void Update()
    {
        // Once the free draw is ready the countdown stops until the next status load resets it.
        if (freeReady) return;
        tickTimer += Time.deltaTime;
        // Throttles label updates to every 0.25 seconds of frame time.
        if (tickTimer < 0.25f) return;
        tickTimer = 0f;
        updateTimeFreeText();
    }

    private void updateTimeFreeText()
    {
        if (freeReady)
        {
            txtTimeFree.text = Lang.T("Ready!");
            txtTimeFree.color = UiPalette.Green;
            return;
        }
        // Measured against the local clock, so a change to the device time moves the countdown.
        System.TimeSpan left = freeReadyAt - System.DateTime.Now;
        if (left.TotalSeconds <= 0)
        {
            freeReady = true;
            txtTimeFree.text = Lang.T("Ready!");
            txtTimeFree.color = UiPalette.Green;
            // The button is enabled locally at zero, still only while the event is open, with no
            // server call.
            btnFree.GetComponent<Button>().interactable = eventOpen;
            return;
        }
        txtTimeFree.color = UiPalette.TextOnDark;
        // TotalHours lets hours pass 24: 90000 seconds shows 25:00:00.
        txtTimeFree.text = string.Format("{0:D2}:{1:D2}:{2:D2}", (int)left.TotalHours, left.Minutes, left.Seconds);
    }

    // ====================================================================
    //  Ranking list
    // ====================================================================

    private void buildList(DataTable dt)
    {
        // Rows are removed from the end down to index 1, which keeps the template at index 0.
        // Destroy takes effect at the end of the frame.
        for (int i = content.childCount - 1; i >= 1; i--)
            Destroy(content.GetChild(i).gameObject);

        RectTransform rootRt = rootRow.GetComponent<RectTransform>();
        // Rows are 56 units apart, starting at the template's own y position.
        float startY = rootRt.anchoredPosition.y, h = 56f, y = startY;
        int rank = 1;
        foreach (DataRow row in dt.Rows)
        {
            GameObject rowObj = Instantiate(rootRow, content);
            rowObj.SetActive(true);
            rowObj.GetComponent<RectTransform>().anchoredPosition = new Vector2(rootRt.anchoredPosition.x, y);

            // scoreboard semantics: color marks rank, the top three get a glow
            TextMeshProUGUI txtRank = rowObj.transform.Find("TextRank").GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI txtName = rowObj.transform.Find("TextName").GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI txtScore = rowObj.transform.Find("TextScore").GetComponent<TextMeshProUGUI>();
            // The rank number is the row's position in the table, so the server's row order sets
            // the ranking.
            txtRank.text = rank.ToString(); txtName.text = row["Name"].ToString(); txtScore.text = row["Score"].ToString();
            Color rc = rank == 1 ? UiPalette.Gold : rank == 2 ? UiPalette.RankSilver : rank == 3 ? UiPalette.RankBronze : UiPalette.SubOnDark;
            txtRank.color = rc; txtName.color = UiPalette.TextOnDark; txtScore.color = UiPalette.Gold;
            txtScore.fontSize = 24f; txtRank.fontSize = 26f; txtName.fontSize = 22f;
            txtRank.alignment = TextAlignmentOptions.Center;
            // The glow is placed at the rank label's centre, converted into the row's local space
            // and taken relative to the row's rect centre.
            if (rank <= 3)
                ScrCommon.NewImage("Glow", rowObj.transform, UiShapes.Glow(), new Color(rc.r, rc.g, rc.b, 0.7f),
                    (Vector2)rowObj.transform.InverseTransformPoint(txtRank.rectTransform.TransformPoint(txtRank.rectTransform.rect.center)) - ((RectTransform)rowObj.transform).rect.center, new Vector2(56f, 56f), false)
                    .transform.SetAsFirstSibling();

            // Even ranks get a stripe drawn behind the row's contents.
            if (rank % 2 == 0)
                ScrCommon.NewImage("Stripe", rowObj.transform, UiShapes.Round(), UiPalette.Stripe, new Vector2(0f, 0f), new Vector2(620f, 52f)).transform.SetAsFirstSibling();

            // Rows start at zero scale and pop in one after another, e.g. rank 10 after 0.3
            // seconds.
            rowObj.transform.localScale = Vector3.zero;
            StartCoroutine(ScrCommon.PopRow(rowObj.transform, rank * 0.03f));
            rank++; y -= h;
        }
        // The content height equals rows times 56, e.g. 5 rows give 280, so the scroll range fits
        // the list.
        content.sizeDelta = new Vector2(content.sizeDelta.x, startY - y);
        // The empty-state label shows only for a table with no rows.
        if (txtEmpty != null) txtEmpty.gameObject.SetActive(dt.Rows.Count == 0);
    }

    // ====================================================================
    //  Draws
    // ====================================================================

    IEnumerator draw(byte type)
    {
        // Only a Diamond draw with x10 on uses the ten-draw procedure; free draws are always
        // single.
        string cmd = (type == 2 && tglX10 != null && tglX10.isOn)
            ? "EXECUTE dbo.P1LegendaryDrawX10"
            : "EXECUTE dbo.P1LegendaryDraw @Type = " + type;
        DataRow res = null;
        // res stays null unless Exec2 calls the callback, and in that case the draw ends quietly.
        yield return Connect.Exec2(cmd, delegate (DataRow v) { res = v; });
        if (res == null) yield break;

        string result = res["Result"].ToString();
        // Result "1" is success; "2", "3" and "4" get their own messages, and any other value
        // shows a generic failure. Result 2 reads as no free draw or not enough Diamond, depending
        // on the type.
        if (result == "2") { StartCoroutine(notice(Lang.T(type == 1 ? "No Free Draw left!" : "Not enough Diamond!"))); yield break; }
        if (result == "3") { StartCoroutine(notice(Lang.T("Full slot!"))); yield break; }
        if (result == "4") { StartCoroutine(notice(Lang.T("Event Closed!"))); yield break; }
        if (result != "1") { StartCoroutine(notice(Lang.T("Failed!"))); yield break; }

        // The reward image path from the server is prefixed with "Images/".
        Sprite icon = ScrCommon.LoadSprite("Images/" + res["RewardImg"]);
        yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, icon, ScrCommon.ItemName(res["RewardName"].ToString()), 1.2f, UiHalo.Style.Burst);
        // Status is reloaded only after the reveal finishes, so score, balance, bonus and ranking
        // all come from the server again.
        yield return loadStatus();   // refresh status and ranking after the draw
    }

    IEnumerator notice(string text)
    {
        // Shows the message on the notice panel for 2 seconds.
        yield return ScrCommon.Notice(panelNotice, txtNotice, text, 2f);
    }
}

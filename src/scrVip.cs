/*
 * Builds a VIP page at runtime: Start wires the info popup and the recharge button, then loadData
 * fetches the VIP-to-cumulative-EXP table once and hands it to buildHero and buildVipList.
 * buildHero rebuilds the scene's level text, slider area and recharge button into a progress card.
 * buildVipList runs each row's perk text through parseInfo, comparing it with the previous row to
 * tag NEW and UP perks, and buildRow lays out one collapsible panel per row. toggle, Update and
 * relayout share the panels list and expandedIndex: toggle sets target heights, Update eases
 * heights toward them, and relayout restacks the panels. After a recharge, refreshAfterRecharge
 * rereads the player row and rebuilds both the hero and the list.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Globalization;

public class ScrVip : MonoBehaviour
{
    public Button btnInfo;
    public Button btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public TextMeshProUGUI txtVip;
    public TextMeshProUGUI txtEx;
    public Slider slider;
    public Button btnRecharge;
    public Transform content;
    public GameObject panelVipDetailTemplate;
    public Camera vipCamera;
    public GameObject eventSystem;
    public TMP_FontAsset fontBody;
    public Material matBody;

    // Fixed panel metrics (matches the slimmer integrated layout)
    const float HeaderH = 130f;
    /// <summary>
    /// Each perk line in an expanded panel adds LineH of height, and BodyPad is added once below
    /// the perk body.
    /// </summary>
    const float LineH = 52f;
    const float BodyPad = 26f;
    const float RowW = 664f;

    /// <summary>
    /// Text under the recharge button that newText copies its font and material from, so it must be
    /// set in Start before any builder runs.
    /// </summary>
    private TextMeshProUGUI uiStyle;
    private RectTransform hero;
    /// <summary>
    /// Index into panels of the one open panel, or -1 when all are collapsed.
    /// </summary>
    private int expandedIndex = -1;
    /// <summary>
    /// When true, Update keeps easing panel heights; Update clears it once every panel has settled.
    /// </summary>
    private bool animating;
    private Image ringFill;
    private TextMeshProUGUI txtPct;
    /// <summary>
    /// Built in table row order, so each panel's position in this list equals the idx its header
    /// button captured.
    /// </summary>
    private readonly List<PanelEntry> panels = new List<PanelEntry>();

    void Start()
    {
        if (btnInfo != null && panelInfo != null)
        {
            // The popup is wired only when both the info button and the panel exist; the close
            // button is optional.
            btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
            if (btnCloseInfo != null)
            {
                btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
            }
            panelInfo.SetActive(false);
            UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T("[h]VIP grows with every top-up[/h]\n[*] Each top-up adds [y]VIP EXP[/]; fill the bar to reach the next VIP level\n[*] Higher VIP unlocks [g]more privileges[/] (e.g. [b]Fast battle[/] at VIP 4)\n[*] Tap a level to view its privileges: [y]NEW[/] = newly unlocked, [g]UP[/] = improved"));
        }
        canvas = GetComponent<Canvas>();
        // Looked up with includeInactive true so the label is found even while it is hidden.
        uiStyle = btnRecharge.GetComponentInChildren<TextMeshProUGUI>(true);
        btnRecharge.onClick.AddListener(delegate
        {
            // While the recharge page runs additively, this page's canvas, camera and event system
            // are switched off so input and rendering go only to the recharge page; the callback
            // switches all three back on before refreshing.
            canvas.enabled = false;
            vipCamera.gameObject.SetActive(false);
            eventSystem.SetActive(false);
            ScrRecharge.OpenAdditive(delegate
            {
                canvas.enabled = true;
                vipCamera.gameObject.SetActive(true);
                eventSystem.SetActive(true);
                StartCoroutine(refreshAfterRecharge());
            });
        });
        // The first part of loadData runs synchronously up to its first yield, so uiStyle and
        // canvas must already be assigned here.
        StartCoroutine(loadData());
    }

    IEnumerator loadData()
    {
        DataTable dt = null;
        // A null table ends the coroutine, leaving the page unbuilt and dtVipExp null, which also
        // makes refreshAfterRecharge return early later.
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3VipExpList", delegate (DataTable d) { dt = d; }); if (dt == null) yield break;
        dtVipExp = dt;
        buildHero();
        buildVipList();
    }

    // Re-read VIP / VIPEXP after the in-page dialog so level + bar + list refresh together
    IEnumerator refreshAfterRecharge()
    {
        // Only the main player row is reread; the EXP table from loadData is reused.
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P2Main", delegate (DataRow d) { dr = d; }); if (dr == null || dtVipExp == null) yield break;
        ScrMain.ApplyVipRow(dr);
        if (hero != null)
        {
            // buildHero reparents txtVip and btnRecharge into the hero card, so they are moved
            // back out first; destroying the card with them still inside would destroy the scene's
            // own level text and button.
            txtVip.transform.SetParent(hero.parent, false);
            btnRecharge.transform.SetParent(hero.parent, false);
            Destroy(hero.gameObject);            // rebuild with fresh numbers
            hero = null;
        }
        // The crest branch of buildHero hides txtVip, so it is shown again before the rebuild
        // decides its state afresh.
        txtVip.gameObject.SetActive(true);
        buildHero();
        buildVipList();
    }

    DataTable dtVipExp;               // VIP -> EXP needed (cumulative)

    Canvas canvas;

    /// <summary>
    /// Maps a level to its tier colour in bands: 1–3 bronze, 4–6 silver, 7–9 gold, anything above 9
    /// rose; for example vip 5 gives silver and vip 0 or below gives the dim colour.
    /// </summary>
    static Color tierColor(int vip)
    {
        if (vip <= 0) return UiPalette.Dim;              // outside the tier system
        if (vip <= 3) return UiPalette.RankBronze;
        if (vip <= 6) return UiPalette.RankSilver;
        if (vip <= 9) return UiPalette.Gold;
        return new Color(0.96f, 0.36f, 0.66f);           // 10: rose
    }

    /// <summary>
    /// Creates a bold, non-wrapping label that copies the recharge button's font; raycastTarget is
    /// off so labels never block clicks on the transparent header button drawn over them.
    /// </summary>
    TextMeshProUGUI newText(string name, Transform parent, Vector2 pos, Vector2 size, string text,
        float fontSize, Color color, TextAlignmentOptions align = TextAlignmentOptions.Center)
    {
        TextMeshProUGUI t = ScrCommon.NewRect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = uiStyle.font;
        t.fontSharedMaterial = uiStyle.fontSharedMaterial;
        t.fontStyle = FontStyles.Bold;                   // page-UI titles (levels, labels)
        t.text = text;
        t.fontSize = fontSize;
        t.color = color;
        t.alignment = align;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;
        return t;
    }

    // Body / perk copy -> the body font via the scene-shared material;
    // degrades to the build font if no asset was assigned.
    void useBody(TextMeshProUGUI t)
    {
        // The style is reset to Normal even when no body font is assigned, so body text never
        // keeps the bold default that newText sets.
        t.fontStyle = FontStyles.Normal;
        if (fontBody == null) return;
        t.font = fontBody;
        t.fontSharedMaterial = matBody != null ? matBody : fontBody.material;
    }

    /// <summary>
    /// Anchors the rect at the parent's top centre and measures y downward, so yFromTop 65 gives
    /// anchoredPosition y = -65; it places panel items relative to a panel top that stays fixed
    /// while the panel height changes.
    /// </summary>
    static RectTransform topRect(string name, Transform parent, float x, float yFromTop, Vector2 size)
    {
        RectTransform rt = ScrCommon.NewRect(name, parent, Vector2.zero, size);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(x, -yFromTop);
        return rt;
    }

    /// <summary>
    /// Anchors the rect to all four parent edges and insets it by ix horizontally and iy
    /// vertically, so it resizes with the panel; stretch(rt, 4, 8) leaves a 4-unit side margin and
    /// an 8-unit top and bottom margin.
    /// </summary>
    static void stretch(RectTransform rt, float ix, float iy)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(ix, iy); rt.offsetMax = new Vector2(-ix, -iy);
    }

    // Hero = a gift card for the top-up moment: badge + level, where-you-are bar, what's next,
    // and the recharge CTA. Carries the page's signature background FX.
    void buildHero()
    {
        // Scans the table for the current level's and the next level's cumulative EXP; if the
        // player's level has no row, curNeed stays 0, and without a next row the card shows the
        // max state.
        int vip = ScrMain.vip;
        int curNeed = 0, nextNeed = 0; bool hasNext = false;
        foreach (DataRow row in dtVipExp.Rows)
        {
            int v = int.Parse(row["Vip"].ToString()), need = int.Parse(row["VipExpNeed"].ToString());
            if (v == vip) curNeed = need;
            else if (v == vip + 1) { nextNeed = need; hasNext = true; }
        }
        // Progress within the current level: with curNeed 1000, nextNeed 3000 and vipExp 2000 the
        // ratio is 1000/2000 = 0.5. Max(1, …) avoids a zero divisor when two rows need the same
        // EXP, and Clamp01 keeps the ratio in 0..1.
        float ratio = hasNext ? Mathf.Clamp01((float)(ScrMain.vipExp - curNeed) / Mathf.Max(1, nextNeed - curNeed)) : 1f;
        Color tier = tierColor(vip);

        // The hero is built inside txtVip's parent, so that parent must still be the scene host;
        // refreshAfterRecharge restores it before a rebuild.
        Transform host = txtVip.transform.parent;
        Transform oldLabel = host.Find("TextVip");       // the static "VIP" title is replaced by the badge label
        if (oldLabel != null) oldLabel.gameObject.SetActive(false);
        slider.gameObject.SetActive(false);
        txtEx.gameObject.SetActive(false);

        // Reclaim the band below the title for the bigger hero, and lift the list to keep its gap
        RectTransform listRT = (RectTransform)content.parent.parent;
        // Moves and resizes the list's scroll view (two levels above content) to give the taller
        // hero room.
        listRT.anchoredPosition = new Vector2(0f, -192.5f);
        listRT.sizeDelta = new Vector2(listRT.sizeDelta.x, 775f);

        const float heroH = 270f;
        Vector2 size = new Vector2(RowW + 8f, heroH);
        // The border image is full size and the fill is 20 units smaller, leaving a 10-unit
        // tier-coloured rim on each side.
        hero = ScrCommon.NewRect("HeroCard", host, new Vector2(0f, 345f), size);
        ScrCommon.NewImage("Border", hero, UiShapes.Round(), tier, Vector2.zero, size, true);
        ScrCommon.NewImage("Fill", hero, UiShapes.Round(), UiPalette.CardFill, Vector2.zero, size - new Vector2(20f, 20f), true);

        // FX confined to the card behind the border; centre clear for the badge/title
        RectTransform fx = ScrCommon.NewRect("Fx", hero, Vector2.zero, size - new Vector2(20f, 20f));
        // RectMask2D clips the large rays and glow to the inner card area.
        fx.gameObject.AddComponent<RectMask2D>();
        ScrCommon.NewImage("Top", fx, UiShapes.Glow(), new Color(tier.r, tier.g, tier.b, 0.22f),
                           new Vector2(0f, 90f), new Vector2(740f, 240f));
        Vector2 badgePos = new Vector2(-212f, 12f);
        UiIdleFx.Add(ScrCommon.NewImage("Rays", fx, UiShapes.Rays(), new Color(tier.r, tier.g, tier.b, 0.3f),
                           badgePos, new Vector2(520f, 520f)).gameObject, UiIdleFx.Mode.Spin, 9f);
        UiIdleFx.Add(ScrCommon.NewImage("Glow", fx, UiShapes.Glow(), new Color(tier.r, tier.g, tier.b, 0.45f),
                           badgePos, new Vector2(300f, 300f)).gameObject, UiIdleFx.Mode.Breathe, 0.8f, 0.30f);

        // A crest is loaded only for levels 1 and up, clamped to files 1–10; when the sprite is
        // missing or the level is 0, the drawn disc badge is used instead.
        Sprite crest = vip >= 1 ? ScrCommon.LoadSprite("Images/rank/vip_" + Mathf.Clamp(vip, 1, 10)) : null;
        RectTransform lvlRT = (RectTransform)txtVip.transform;
        lvlRT.SetParent(hero, false);
        if (crest != null)
        {
            // Normal VIP: the in-game VIP crest
            txtVip.gameObject.SetActive(false);
            // In this branch txtVip stays hidden inside the hero, and the crest itself shows the
            // level.
            Image crestImg = ScrCommon.NewImage("BadgeCrest", hero, crest, Color.white, badgePos, new Vector2(176f, 176f));
            crestImg.preserveAspect = true;
            UiIdleFx.Add(crestImg.gameObject, UiIdleFx.Mode.Pulse, 0.7f, 0.030f);
        }
        else
        {
            // VIP 0..10 without the crest: disc badge with rim + "VIP" + level number
            ScrCommon.NewImage("BadgeRing", hero, UiShapes.Disc(), Color.white, badgePos, new Vector2(184f, 184f));   // white keyline
            // The 184-unit white disc drawn under the 172-unit fill leaves a 6-unit white keyline
            // around the badge.
            ScrCommon.NewImage("BadgeDisc", hero, UiShapes.Disc(), UiPalette.CardFill, badgePos, new Vector2(172f, 172f));
            ScrCommon.NewImage("BadgeRim", hero, UiShapes.Ring(), tier, badgePos, new Vector2(172f, 172f));
            newText("TextVipLabel", hero, badgePos + new Vector2(0f, LineH), new Vector2(150f, 40f), Lang.T("VIP"), 32f,
                    UiPalette.TextOnDark);
            // txtVip comes from the scene with its own layout, so anchors, size, scale and
            // auto-sizing are reset before it is placed on the badge.
            lvlRT.anchorMin = lvlRT.anchorMax = lvlRT.pivot = new Vector2(0.5f, 0.5f);
            lvlRT.anchoredPosition = badgePos + new Vector2(0f, -14f);
            lvlRT.sizeDelta = new Vector2(160f, 100f);
            lvlRT.localScale = Vector3.one;
            txtVip.enableAutoSizing = false;
            txtVip.fontSize = 84; txtVip.alignment = TextAlignmentOptions.Center;
            txtVip.textWrappingMode = TextWrappingModes.NoWrap; txtVip.color = Color.white;
            txtVip.text = vip.ToString();
            // Moved last so the number draws above the disc and rim images added before it.
            lvlRT.SetAsLastSibling();
        }

        // The track and fill rings are 212 units wide, larger than the 184-unit badge, so they
        // circle it; the fill starts at 0 and animateBar raises it with the bar.
        ScrCommon.NewImage("RingTrack", hero, UiShapes.Ring(), UiPalette.Shade, badgePos, new Vector2(212f, 212f));
        ringFill = ScrCommon.NewImage("RingFill", hero, UiShapes.Ring(), UiPalette.Gold, badgePos, new Vector2(212f, 212f));
        ringFill.type = Image.Type.Filled; ringFill.fillMethod = Image.FillMethod.Radial360;
        ringFill.fillOrigin = (int)Image.Origin360.Top; ringFill.fillClockwise = true; ringFill.fillAmount = 0f;
        ScrCommon.NewImage("PctPill", hero, UiShapes.Round(), UiPalette.CardFill, badgePos + new Vector2(0f, -100f),
                           new Vector2(104f, 42f), true);
        txtPct = newText("TextPct", hero, badgePos + new Vector2(0f, -100f), new Vector2(100f, 40f), "0%", 28f, UiPalette.Gold);

        // Sparkle stars
        Vector2[] starPos = { new Vector2(-300f, 100f), new Vector2(-118f, 96f), new Vector2(-300f, -62f) };
        // Each star's animation is offset by i × 0.33, so the three do not pulse in step.
        float[] starSize = { 30f, 22f, 26f };
        for (int i = 0; i < 3; i++)
            UiIdleFx.Add(ScrCommon.NewImage("Star" + i, hero, UiShapes.Star(), tier, starPos[i],
                               new Vector2(starSize[i], starSize[i])).gameObject, UiIdleFx.Mode.Breathe, 0.9f, 0.5f, i * 0.33f);

        // Right lane: context line, then the where-you-are bar below it
        float laneX = 118f, laneW = RowW - 264f;
        // The EXP still needed is formatted with InvariantCulture N0, so 12500 shows as 12,500 in
        // every locale.
        string needLine = hasNext
            ? string.Format(Lang.T("Top up <color=#f3c14a><b>{0}</b></color> more VIP EXP to reach VIP {1}"),
                            (nextNeed - ScrMain.vipExp).ToString("N0", CultureInfo.InvariantCulture), vip + 1)
            : Lang.T("Max VIP reached!");
        // This line and the bar fill the lane to the right of the badge; laneW = 664 − 264 = 400.
        TextMeshProUGUI txtNeed = newText("TextNeed", hero, new Vector2(laneX, 82f), new Vector2(laneW, 64f), needLine,
                                          26f, UiPalette.TextOnDark);
        useBody(txtNeed);
        txtNeed.richText = true;
        ScrCommon.ShrinkToFit(txtNeed, 0.75f);

        const float barH = 44f;
        Vector2 barPos = new Vector2(laneX, 24f);
        ScrCommon.NewImage("BarTrack", hero, UiShapes.Round(), UiPalette.Shade, barPos, new Vector2(laneW, barH), true);
        // BarClip matches the track and is the fill's parent. The fill is anchored and pivoted on
        // the left edge, so changing its width in setBar grows it rightward from the track's
        // start.
        RectTransform clip = ScrCommon.NewRect("BarClip", hero, barPos, new Vector2(laneW, barH));
        RectTransform barFillRT = ScrCommon.NewImage("BarFill", clip, UiShapes.Round(), new Color(0.93f, 0.52f, 0.10f),
                                                     Vector2.zero, new Vector2(0f, barH), true).rectTransform;
        barFillRT.anchorMin = barFillRT.anchorMax = new Vector2(0f, 0.5f);
        barFillRT.pivot = new Vector2(0f, 0.5f);
        barFillRT.anchoredPosition = Vector2.zero;
        // The mask on the fill clips the sweeping shine to the filled part of the bar.
        barFillRT.gameObject.AddComponent<RectMask2D>();
        UiIdleFx.Add(ScrCommon.NewImage("Shine", barFillRT, UiShapes.Round(), new Color(1f, 1f, 1f, 0.35f),
                           Vector2.zero, new Vector2(46f, barH + 20f), true).gameObject, UiIdleFx.Mode.Sweep, 0.5f, 300f);
        TextMeshProUGUI txtBar = newText("TextBar", hero, barPos, new Vector2(laneW, barH), "", 24f, Color.white);
        txtBar.fontSharedMaterial = txtVip.fontSharedMaterial; txtBar.font = txtVip.font;
        // Placed BodyPad in from the bar's left end and moved last so it draws above the bar and
        // its text.
        ScrCommon.NewImage("ExpIcon", hero, UiShapes.Star(), UiPalette.Gold, barPos + new Vector2(-laneW / 2f + BodyPad, 0f),
                           new Vector2(30f, 30f)).transform.SetAsLastSibling();
        // ringFill and txtPct are assigned above, before this coroutine starts, so setBar updates
        // the ring and percent pill along with the bar.
        StartCoroutine(animateBar(barFillRT, txtBar, laneW, barH, ratio, hasNext, nextNeed));

        // Recharge CTA -> opens the market page inside this canvas
        RectTransform btnRT = (RectTransform)btnRecharge.transform;
        // The scene's recharge button is reparented into the card, so its listener from Start
        // keeps working after it moves.
        btnRT.SetParent(hero, false);
        btnRT.pivot = new Vector2(0.5f, 0.5f);
        btnRT.anchorMin = btnRT.anchorMax = new Vector2(0.5f, 0.5f);
        btnRT.anchoredPosition = new Vector2(laneX, -62f);
        btnRT.sizeDelta = new Vector2(260f, 68f);
        btnRT.localScale = Vector3.one;
        UiIdleFx.Add(btnRecharge.GetComponentInChildren<TextMeshProUGUI>(true).gameObject, UiIdleFx.Mode.Pulse, 1.2f, 0.05f, 0f);

        StartCoroutine(ScrCommon.PopIn(hero));
    }

    IEnumerator animateBar(RectTransform fill, TextMeshProUGUI label, float w, float h, float ratio, bool hasNext, int nextNeed)
    {
        // Eases the bar from empty to ratio over 0.7 s with a cubic ease-out; at t = 0.35, e = 1 −
        // 0.5³ = 0.875. The last setBar after the loop lands exactly on ratio, because the loop
        // can stop on a frame where e is just under 1.
        float t = 0f;
        while (t < 0.7f)
        {
            t += Time.deltaTime;
            float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / 0.7f), 3f);
            setBar(fill, label, w, h, ratio * e, hasNext, nextNeed);
            yield return null;
        }
        setBar(fill, label, w, h, ratio, hasNext, nextNeed);
    }

    void setBar(RectTransform fill, TextMeshProUGUI label, float w, float h, float r, bool hasNext, int nextNeed)
    {
        // The fill is never narrower than its height, so the rounded sprite keeps its caps; a
        // ratio of 0.001 or less hides it entirely. With w 400, h 44 and r 0.05, the width is 44,
        // not 20.
        fill.sizeDelta = new Vector2(r > 0.001f ? Mathf.Max(h, w * r) : 0f, h);
        string cur = ScrMain.vipExp.ToString("N0", CultureInfo.InvariantCulture);
        // Shows "current / next" (e.g. "2,000 / 3,000") while a next level exists, otherwise the
        // current EXP alone.
        label.text = hasNext ? cur + " / " + nextNeed.ToString("N0", CultureInfo.InvariantCulture) : cur;
        if (ringFill != null) ringFill.fillAmount = r;
        // The percentage is floored, so 0.999 shows 99% and 100% appears only when the ratio
        // reaches 1.
        if (txtPct != null) txtPct.text = hasNext ? Mathf.FloorToInt(r * 100f) + "%" : "MAX";
    }

    /// <summary>
    /// Matches runs of digits, dots, commas and percent signs, so a perk's numbers can be masked to
    /// build a comparison key.
    /// </summary>
    static readonly Regex digits = new Regex(@"[\d.,%]+");

    // First vs later top-ups of the same level: a [+] line keeps its number, so a changed
    // number for a line we already have in the previous level reads as an upgrade.
    static Info parseInfo(string raw, HashSet<string> prevKeys, Dictionary<string, string> prevText, bool first)
    {
        // The first non-empty line gives the title: the text after the first " - ", or the whole
        // line if there is none. Note this checks i == 0, so a blank first line leaves the title
        // null.
        Info it = new Info();
        string[] lines = raw.Replace("\r", "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string l = lines[i].Trim(); if (l.Length == 0) continue;
            if (i == 0)
            {
                int cut = l.IndexOf(" - ", System.StringComparison.Ordinal);
                it.title = cut >= 0 ? l.Substring(cut + 3) : l;
                continue;
            }
            // A leading "- " bullet is removed before the line is keyed, so bulleted and plain
            // lines compare equal.
            if (l.StartsWith("- ")) l = l.Substring(2);
            // An "includes" line becomes the footer rather than a perk; if several appear, the
            // last one is kept.
            if (l.StartsWith("Includes all", System.StringComparison.OrdinalIgnoreCase) || l.StartsWith("Gồm mọi")) { it.includes = l; continue; }
            Perk p = new Perk { text = l };
            // Masks numbers to get a key: "Gold +10%" and "Gold +20%" both become "Gold +#", so
            // the same perk at a higher value matches its earlier form.
            string key = digits.Replace(l, "#");
            if (!first)
            {
                // The first table row gets no tags. Later rows tag a key absent from the previous
                // level as NEW (1), and a key present with different text as UP (2); an identical
                // line stays 0.
                if (!prevKeys.Contains(key)) p.tag = 1;                                     // NEW
                else
                {
                    string prev;
                    if (prevText.TryGetValue(key, out prev) && prev != l) p.tag = 2;        // UP
                }
            }
            it.perks.Add(p);
        }
        return it;
    }

    void buildVipList()
    {
        // 1 content row per VIP level (sorted by P3VipExpList), accordion-expanded
        for (int i = content.childCount - 1; i >= 0; i--)
            if (content.GetChild(i).gameObject != panelVipDetailTemplate) Destroy(content.GetChild(i).gameObject);
        // Old panels are destroyed and the list is reset so a rebuild after recharge starts clean;
        // the template is skipped so it survives for later rebuilds.
        panels.Clear();
        expandedIndex = -1;
        panelVipDetailTemplate.SetActive(false);

        // The VipInfo2 column is used only for Vietnamese and only when the table has it; an empty
        // VipInfo2 cell falls back to VipInfo per row.
        string col = (Lang.IsVietnamese && dtVipExp.Columns.Contains("VipInfo2")) ? "VipInfo2" : "VipInfo";
        int myVip = ScrMain.vip;
        int maxTier = 0;
        foreach (DataRow r in dtVipExp.Rows) maxTier = Mathf.Max(maxTier, int.Parse(r["Vip"].ToString()));
        // The panel that opens first is the next level, capped at the highest level in the table:
        // myVip 3 opens VIP 4, while myVip 10 with maxTier 10 opens VIP 10.
        int startVip = Mathf.Min(myVip + 1, maxTier);

        HashSet<string> prevKeys = new HashSet<string>();
        Dictionary<string, string> prevText = new Dictionary<string, string>();
        bool first = true;
        foreach (DataRow row in dtVipExp.Rows)
        {
            // NEW and UP are judged against the row just before in table order, so correct tags
            // rely on the rows being sorted by level.
            int rowVip = int.Parse(row["Vip"].ToString());
            string raw = row[col] != System.DBNull.Value ? row[col].ToString() : "";
            if (raw.Length == 0 && col == "VipInfo2" && row["VipInfo"] != System.DBNull.Value) raw = row["VipInfo"].ToString();
            Info info = parseInfo(raw, prevKeys, prevText, first);
            first = false;
            // After each row, prevKeys and prevText are replaced with this row's perk keys; when
            // two lines share a key, prevText keeps the later one.
            prevKeys.Clear(); prevText.Clear();
            foreach (Perk p in info.perks)
            {
                string k = digits.Replace(p.text, "#");
                prevKeys.Add(k); prevText[k] = p.text;
            }

            int idx = panels.Count;
            // Only a row whose Vip equals startVip opens. If no row matches, expandedIndex stays
            // −1 and every panel starts collapsed.
            if (rowVip == startVip) expandedIndex = idx;
            // buildRow returns each panel at header height; the loop below sets the real starting
            // height.
            panels.Add(buildRow(rowVip, info, idx));
        }
        for (int i = 0; i < panels.Count; i++)
        {
            // Panels start at scale 0 and pop in one by one, 0.04 s apart; the delay stops growing
            // after the ninth row (index 8), so every row from there on waits 0.44 s.
            panels[i].h = panels[i].targetH = (i == expandedIndex) ? panels[i].expandedH : HeaderH;
            panels[i].rt.localScale = Vector3.zero;
            StartCoroutine(ScrCommon.PopRow(panels[i].rt, 0.12f + Mathf.Min(i, 8) * 0.04f));
        }
        relayout();                                       // positions the panels (rect positions are fine at scale 0)
        // Scroll the content so the expanded level panel is in view
        if (expandedIndex >= 0) scrollToPanel(expandedIndex);
    }

    // ONE integrated VIP panel (header + perks) per level, VIP 0 included.
    private class Perk { public string text; public int tag; } // 0 none, 1 NEW (level unlock), 2 UP (improved)
    /// <summary>
    /// title is null when the text has no non-empty first line, and includes is null when there is
    /// no includes line; buildRow checks both.
    /// </summary>
    private class Info { public string title, includes; public List<Perk> perks = new List<Perk>(); }

    // Current height of each panel + its settled target (accordion lerps h -> targetH)
    class PanelEntry { public RectTransform rt; public RectTransform chevron; public float h, targetH, expandedH; }

    /// <summary>
    /// Sets a row's state from its level against ScrMain.vip: below is Reached, equal is Current,
    /// one above is Next, and higher is Locked, which dims the rim, badge and text.
    /// </summary>
    ScrVip.PanelEntry buildRow(int rowVip, Info info, int idx)
    {
        int myVip = ScrMain.vip;
        bool reached = rowVip < myVip, current = rowVip == myVip, target = rowVip == myVip + 1, locked = rowVip > myVip + 1;
        Color col = tierColor(rowVip);
        Color rim = locked ? UiPalette.Dim : col;
        // Height when open: with 3 perks and an includes line, 130 + 3 × 52 + 40 + 26 = 352.
        float expandedH = HeaderH + info.perks.Count * LineH + (info.includes != null ? 40f : 0f) + BodyPad;

        // The row is anchored and pivoted at its top centre, so relayout's y is its top edge and
        // the height grows downward.
        RectTransform rt = ScrCommon.NewRect("Row" + rowVip, content, Vector2.zero, new Vector2(RowW, HeaderH));
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f); rt.pivot = new Vector2(0.5f, 1f);
        // RectMask2D hides the perk body below HeaderH while the panel is collapsed or animating,
        // so all perk items can be built up front.
        rt.gameObject.AddComponent<RectMask2D>();
        rt.gameObject.AddComponent<CanvasGroup>().alpha = locked ? 0.7f : 1f;

        stretch(ScrCommon.NewImage("Border", rt, UiShapes.Round(), rim, Vector2.zero, Vector2.zero, true).rectTransform, 0f, 4f);
        stretch(ScrCommon.NewImage("Fill", rt, UiShapes.Round(), UiPalette.CardFill, Vector2.zero, Vector2.zero, true).rectTransform, 4f, 8f);
        if (current)
        {
            Image glow = ScrCommon.NewImage("Glow", rt, UiShapes.Glow(), new Color(col.r, col.g, col.b, 0.25f), Vector2.zero, Vector2.zero);
            stretch(glow.rectTransform, 0f, 0f);
            UiIdleFx.Add(glow.gameObject, UiIdleFx.Mode.Breathe, 0.8f, 0.15f);
        }

        // Header: VIP crest badge + level number
        float badgeX = -260f;
        RectTransform badgeRT = topRect("Badge", rt, badgeX, 65f, new Vector2(88f, 88f));
        Sprite crest = rowVip >= 1 ? ScrCommon.LoadSprite("Images/rank/vip_" + Mathf.Clamp(rowVip, 1, 10)) : null;
        if (crest != null)
        {
            Image ci = ScrCommon.NewImage("Crest", badgeRT, crest, locked ? new Color(0.55f, 0.55f, 0.55f, 1f) : Color.white, Vector2.zero, new Vector2(92f, 92f));
            ci.preserveAspect = true;
        }
        else
        {
            ScrCommon.NewImage("Disc", badgeRT, UiShapes.Disc(), rim, Vector2.zero, new Vector2(88f, 88f));
            ScrCommon.NewImage("Inner", badgeRT, UiShapes.Disc(), locked ? UiPalette.Wood : col, Vector2.zero, new Vector2(74f, 74f));
            TextMeshProUGUI num = newText("Num", badgeRT, Vector2.zero, new Vector2(84f, 60f), rowVip.ToString(), 42f, Color.white);
            num.fontSharedMaterial = txtVip.fontSharedMaterial; num.font = txtVip.font;
        }
        // The title is anchored at the top centre and sits 48 units below the row's top; its x of
        // -46 leaves room for the badge on the left.
        TextMeshProUGUI title = newText("Title", rt, Vector2.zero, new Vector2(280f, 44f), info.title ?? "", 30f,
                                        locked ? UiPalette.SubOnDark : UiPalette.TextOnDark, TextAlignmentOptions.Left);
        title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        title.rectTransform.anchoredPosition = new Vector2(-46f, -48f);
        ScrCommon.ShrinkToFit(title, 0.70f);
        title.textWrappingMode = TextWrappingModes.NoWrap;
        List<string> note = new List<string>();
        // The preview shows up to two tagged perks; if none are tagged, it shows the first perk,
        // and an empty perk list leaves it blank.
        foreach (Perk p in info.perks) if (p.tag != 0 && note.Count < 2) note.Add(p.text);
        if (note.Count == 0 && info.perks.Count > 0) note.Add(info.perks[0].text);
        TextMeshProUGUI preview = newText("Preview", rt, Vector2.zero, new Vector2(280f, 34f), string.Join("  ·  ", note.ToArray()), 22f,
                                          UiPalette.SubOnDark, TextAlignmentOptions.Left);
        useBody(preview);
        ScrCommon.ShrinkToFit(preview, 0.75f);
        preview.textWrappingMode = TextWrappingModes.NoWrap;
        preview.rectTransform.anchorMin = preview.rectTransform.anchorMax = new Vector2(0.5f, 1f);
        preview.rectTransform.anchoredPosition = new Vector2(-46f, -90f);

        // Status chip (right) + chevron at the right edge
        string chip = reached ? "Reached" : current ? "Current" : target ? "Next" : "Locked";
        Color chipCol = reached ? UiPalette.Green : current ? UiPalette.Gold : target ? UiPalette.Blue : UiPalette.Wood;
        Color chipInk = current ? UiPalette.Ink : UiPalette.TextOnDark;
        RectTransform chipRT = topRect("Chip", rt, 200f, 65f, new Vector2(150f, 46f));
        Image chipImg = chipRT.gameObject.AddComponent<Image>();
        chipImg.sprite = UiShapes.Round(); chipImg.type = Image.Type.Sliced; chipImg.pixelsPerUnitMultiplier = 2f;
        chipImg.color = chipCol;
        chipImg.raycastTarget = false;
        TextMeshProUGUI chipTxt = newText("Text", chipRT, Vector2.zero, new Vector2(144f, 42f), (reached ? "✓ " : "") + Lang.T(chip), 24f, chipInk);
        ScrCommon.ShrinkToFit(chipTxt, 0.70f);
        chipTxt.textWrappingMode = TextWrappingModes.NoWrap;
        if (current) UiIdleFx.Add(chipRT.gameObject, UiIdleFx.Mode.Pulse, 1.1f, 0.05f, 0f);

        // The chevron is two bars at ±40° forming a V; relayout turns it by up to 180° as the
        // panel opens.
        RectTransform chevronRT = topRect("Chevron", rt, 298f, 65f, new Vector2(36f, 24f));
        for (int i = 0; i < 2; i++)
        {
            Image bar = ScrCommon.NewImage("Bar" + i, chevronRT, UiShapes.Round(), UiPalette.TextOnDark,
                                           new Vector2(i == 0 ? -8f : 8f, 0f), new Vector2(22f, 6f), true);
            bar.rectTransform.localEulerAngles = new Vector3(0f, 0f, i == 0 ? -40f : 40f);
        }

        // Perk body (revealed as the card grows)
        float y = 122f;
        // Perk lines start 122 units below the top, just under the 130-unit header, and step down
        // by LineH each.
        foreach (Perk p in info.perks)
        {
            RectTransform starRT = topRect("Star", rt, -280f, y + 26f, new Vector2(24f, 24f));
            ScrCommon.NewImage("Img", starRT, UiShapes.Star(), locked ? UiPalette.Dim : col, Vector2.zero, new Vector2(24f, 24f));
            // A tagged perk gets a 440-unit field instead of 540, leaving room on the right for
            // its NEW or UP tag.
            TextMeshProUGUI perk = newText("Perk", rt, Vector2.zero, new Vector2(p.tag != 0 ? 440f : 540f, LineH), p.text, 26f,
                                           UiPalette.TextOnDark, TextAlignmentOptions.Left);
            useBody(perk);
            RectTransform pr = perk.rectTransform;
            pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 1f);
            // Pin by the left edge: the display face is wide, so centered text would overshoot
            // the panel; left anchoring keeps every glyph inside and leaves the NEW/UP tag a clear band
            pr.anchoredPosition = new Vector2(-254f + pr.sizeDelta.x / 2f, -(y + 26f));
            // x = -254 + width/2 puts the left edge at -254 from centre for both widths; with
            // width 440 the right edge is at 186, left of the tag that spans 220–304.
            ScrCommon.ShrinkToFit(perk, 0.70f);
            perk.textWrappingMode = TextWrappingModes.NoWrap;
            if (p.tag != 0)
            {
                RectTransform tagRT = topRect("Tag", rt, 262f, y + 26f, new Vector2(84f, 32f));
                Image tagImg = tagRT.gameObject.AddComponent<Image>();
                tagImg.sprite = UiShapes.Round(); tagImg.type = Image.Type.Sliced; tagImg.pixelsPerUnitMultiplier = 2f;
                tagImg.raycastTarget = false;
                tagImg.color = p.tag == 1 ? UiPalette.Gold : UiPalette.Green;
                newText("Text", tagRT, Vector2.zero, new Vector2(80f, 30f), Lang.T(p.tag == 1 ? "NEW" : "UP"), 20f, p.tag == 1 ? UiPalette.Ink : Color.white);
            }
            y += LineH;
        }
        if (info.includes != null)
        {
            TextMeshProUGUI inc = newText("Includes", rt, Vector2.zero, new Vector2(560f, 36f), info.includes, 22f, UiPalette.SubOnDark);
            useBody(inc);
            inc.fontStyle = FontStyles.Italic;
            RectTransform ir = inc.rectTransform;
            ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 1f);
            ir.anchoredPosition = new Vector2(0f, -(y + 22f));
        }

        // Whole header is the toggle
        Image hit = topRect("Hit", rt, 0f, 65f, new Vector2(RowW, HeaderH)).gameObject.AddComponent<Image>();
        // A transparent image still receives raycasts, so the whole header area becomes clickable;
        // it is added last so it sits above the header's other children.
        hit.color = new Color(0, 0, 0, 0);
        Button b = hit.gameObject.AddComponent<Button>(); b.transition = Selectable.Transition.None; b.targetGraphic = hit;
        int captured = idx;
        // idx is copied into a local before the lambda captures it, so each panel's button toggles
        // its own index.
        b.onClick.AddListener(delegate { toggle(captured); });

        return new PanelEntry { rt = rt, chevron = chevronRT, expandedH = expandedH, h = HeaderH, targetH = HeaderH };
    }

    void toggle(int idx)
    {
        // Only one panel is open at a time: tapping the open panel closes it (-1), and tapping
        // another moves the expansion there.
        expandedIndex = (expandedIndex == idx) ? -1 : idx;   // one at a time
        for (int i = 0; i < panels.Count; i++)
            panels[i].targetH = (i == expandedIndex) ? panels[i].expandedH : HeaderH;
        animating = true;
    }

    void Update()
    {
        if (!animating) return;
        bool moving = false;
        // Frame-rate independent ease: each frame closes a share 1 − e^(−16·dt) of the gap, about
        // 23% at 60 fps (dt 0.0167). Unscaled time keeps it moving when Time.timeScale is 0.
        float k = 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime);     // ease towards target
        foreach (PanelEntry e in panels)
        {
            // Heights within 0.5 of their target snap to it; once no panel moves, animating is
            // cleared and Update stops calling relayout.
            if (Mathf.Abs(e.h - e.targetH) < 0.5f) e.h = e.targetH;
            else { e.h = Mathf.Lerp(e.h, e.targetH, k); moving = true; }
        }
        relayout();
        animating = moving;
    }

    // After programmatically raising the expanded level, move the content so its panel is in view
    void scrollToPanel(int index)
    {
        // Assumes content's parent is the scroll viewport; content height comes from relayout, so
        // this must run after it.
        RectTransform vp = content.parent as RectTransform;
        RectTransform ct = content.GetComponent<RectTransform>();
        Canvas.ForceUpdateCanvases();                      // sizes/positions are current, not last frame's
        float vpH = vp.rect.height;
        float maxScroll = Mathf.Max(0f, ct.sizeDelta.y - vpH);
        RectTransform panel = panels[index].rt;
        float panelTop = panel.anchoredPosition.y;                 // content-local, y-up
        // The row's pivot is at its top, so panelTop is its top edge and panelBot, despite its
        // name, is its vertical centre.
        float panelBot = panelTop - panel.sizeDelta.y / 2f;
        // Place this panel's vertical center on the viewport center
        // (anchoredPosition.y increases as you scroll down; clamp to the real range)
        float y = Mathf.Clamp(-vpH / 2f - panelBot, 0f, maxScroll);
        // Example: a panel whose centre is at -436 in a 775-unit viewport needs offset -387.5 +
        // 436 = 48.5; the clamp keeps the offset between 0 and the content overflow.
        ct.anchoredPosition = new Vector2(ct.anchoredPosition.x, y);
    }

    void relayout()
    {
        // Stacks the panels top down from y = 0 with no gaps, so each panel's top sits where the
        // one above ends, using the current eased heights.
        float y = 0f;
        foreach (PanelEntry e in panels)
        {
            e.rt.anchoredPosition = new Vector2(0f, y);
            e.rt.sizeDelta = new Vector2(RowW, e.h);
            // t is 0 at header height and 1 when fully expanded, so the chevron turns in step with
            // the panel's growth.
            float t = Mathf.InverseLerp(HeaderH, e.expandedH, e.h);
            e.chevron.localEulerAngles = new Vector3(0f, 0f, 180f * t);    // ^ rotated while open
            y -= e.h;
        }
        RectTransform ct = content.GetComponent<RectTransform>();
        // The content's height is the total panel height plus a 20-unit bottom margin, which sets
        // the scroll range for scrollToPanel.
        ct.sizeDelta = new Vector2(ct.sizeDelta.x, -y + 20f);
    }
}

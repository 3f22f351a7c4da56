/*
 * Runs a weekend exchange screen: Start restyles the prefab into a card layout, wires the info and
 * exchange buttons, starts a once-a-second countdown and loads status from the server. loadStatus
 * fills the shared state (currentRound, owned totals, the cost table, remainSec with remainAt and
 * eventOpenNow), which countdown, applyRowState and showMissing read later. Each exchange click
 * runs through ScrCommon.Guarded. On success it reloads status while a reveal plays; on a failure
 * code it restores the button and shows a notice. applyRowState does nothing for a row until
 * buildLayout has filled that row's frame.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Weekend-only exchange: four gifts per round, three rounds a week. Resources are
// traded for a Ninja/Equip, shown with a reveal effect.
public class ScrCulture : MonoBehaviour
{
    public GameObject[] giftRows = new GameObject[4];
    public TextMeshProUGUI txtRound, txtCountdown, txtFrom, txtTo;
    public TextMeshProUGUI txtPill, txtDiamondItem, txtChest;
    public GameObject btnInfo, panelInfo, btnCloseInfo;
    public TextMeshProUGUI txtInfo;
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;
    public GameObject panelReveal;
    public Image imgRevealBg, imgRevealIcon;
    public TextMeshProUGUI txtRevealLabel;

    private int currentRound = 1;
    /// <summary>
    /// Resource totals in a fixed order: 0 pill, 1 diamond, 2 chest. This matches the second index
    /// of cost and the cost column arrays.
    /// </summary>
    private long[] owned = new long[3];
    /// <summary>
    /// Indexed [slot - 1, resource]. loadStatus fills it, and showMissing subtracts owned from it
    /// to find shortfalls.
    /// </summary>
    private long[,] cost = new long[4, 3];
    /// <summary>
    /// -1 means no server time has arrived yet. Until then countdown falls back to the local
    /// weekend check and shows no clock.
    /// </summary>
    private int remainSec = -1;
    // Realtime at which remainSec was received; the countdown ticks locally from it.
    private float remainAt;
    /// <summary>
    /// Server's open flag. countdown uses it only once remainSec is 0 or more.
    /// </summary>
    private bool eventOpenNow;
    /// <summary>
    /// True while reload's loadStatus is in flight, so exchange can wait for fresh data before
    /// re-popping a row.
    /// </summary>
    private bool reloading;
    /// <summary>
    /// These four arrays are filled by buildLayout and stay null if PanelMain is missing.
    /// </summary>
    private Image[] rowBorder = new Image[4];
    private CanvasGroup[] rowGroup = new CanvasGroup[4];
    private GameObject[] rowGlow = new GameObject[4];
    private Image[] roundDots = new Image[3];

    private IEnumerator Start()
    {
        // Panels are hidden before the layout is built, so none flash on screen while rows are
        // being styled.
        panelInfo.SetActive(false); panelNotice.SetActive(false); panelReveal.SetActive(false);
        buildLayout();
        btnInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(false));
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Weekend-only Legend exchange[/h]\n" +
            "[*] Trade [b]Rainbow Pill[/], [b]Diamond material[/] and [b]Gold Chest[/] for [g]Legend Ninjas and Equip[/]\n" +
            "[*] [y]3 rounds[/] each week, new rewards every round\n" +
            "[*] [r]Each gift can be claimed only once per round[/]"));
        for (int i = 0; i < 4; i++)
        {
            // A for-loop variable is shared by every lambda, so each button needs its own copy.
            // Without it, every click would see i = 4 and send slot 5.
            int slot = i + 1;
            giftRows[i].transform.Find("ButtonExchange").GetComponent<Button>().onClick
                .AddListener(() => StartCoroutine(ScrCommon.Guarded(this, exchange(slot))));
        }
        // Started before loadStatus so the date line and the local open or closed text appear at
        // once, while remainSec is still -1.
        StartCoroutine(countdown());
        yield return loadStatus();
    }

    private static string tag(string text, Color c)
    {
        // Wraps text in a TextMeshPro rich-text colour tag built from the colour's RGB hex. Alpha
        // is dropped.
        return "<color=#" + ColorUtility.ToHtmlStringRGB(c) + ">" + text + "</color>";
    }

    private static string dateTag(DateTime d)
    {
        return tag(d.ToString("dd/MM/yyyy"), UiPalette.Gold);
    }

    // ========== Displays ==========

    // Weekend window Saturday to Sunday. Countdown ticks locally between server
    // resyncs; switches the label between "ends" and "opens" as the window flips.
    private IEnumerator countdown()
    {
        while (true)
        {
            DateTime today = DateTime.Today;
            // DayOfWeek counts Sunday as 0, so adding 6 and taking mod 7 makes Monday 0. Sunday
            // gives (0+6)%7 = 6 and Wednesday gives (3+6)%7 = 2.
            int dow = ((int)today.DayOfWeek + 6) % 7;   // Mon=0 .. Sun=6
            bool weekend = dow >= 5;
            // On Wednesday (dow 2), sat is today + 3. On Saturday (dow 5) it is today, and on
            // Sunday (dow 6) it is today - 1, so a running weekend shows its own dates.
            DateTime sat = weekend ? today.AddDays(dow == 5 ? 0 : -1) : today.AddDays(5 - dow);
            DateTime sun = sat.AddDays(1);
            if (txtFrom != null)
                txtFrom.text = Lang.T("From: ") + dateTag(sat) + "     " + Lang.T("To: ") + dateTag(sun);

            // Before the first sync, openness comes from the local calendar; after it, from the
            // server's flag.
            bool open = remainSec >= 0 ? eventOpenNow : weekend;
            string inv = "";
            if (remainSec >= 0)
            {
                // Time since the sync is subtracted from the server's figure. With remainSec 3700
                // and 100 s elapsed, left is 3600 and shows "01:00:00". Casting TotalHours lets
                // hours pass 24, so 90000 s shows "25:00:00".
                int left = remainSec - (int)(Time.realtimeSinceStartup - remainAt);
                if (left < 0) left = 0;
                TimeSpan span = TimeSpan.FromSeconds(left);
                inv = ((int)span.TotalHours).ToString("00") + span.ToString(@"\:mm\:ss");
            }
            // Open with a clock gives "Ends in", and open without one shows no prefix. Closed
            // without a clock gives "Not open", and closed with one gives "Opens in".
            string prefix = open ? (inv == "" ? "" : Lang.T("Ends in ")) : (inv == "" ? Lang.T("Not open") : Lang.T("Opens in "));
            txtCountdown.text = tag(prefix, UiPalette.SubOnDark) + tag(inv, Color.white);
            yield return new WaitForSeconds(1f);
        }
    }

    /// <summary>
    /// Expects table 0 to hold one status row and table 1 one row per gift. If the result is null
    /// or has fewer than two tables, it returns and leaves the previous display untouched.
    /// </summary>
    private IEnumerator loadStatus()
    {
        DataSet ds = null;
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P2CultureStatus",
            (DataSet d) => { ds = d; });
        if (ds == null || ds.Tables.Count < 2) yield break;

        DataRow st = ds.Tables[0].Rows[0];
        bool open = st["EventOpen"].ToString() == "1";
        eventOpenNow = open;
        // TryParse writes 0 when parsing fails. A round of 0 dims all three pips in applyRowState.
        int.TryParse(st["Round"].ToString(), out currentRound);
        int.TryParse(st["RemainSeconds"].ToString(), out remainSec);
        // The receipt time is stamped right after parsing, so countdown measures elapsed time from
        // this moment.
        remainAt = Time.realtimeSinceStartup;
        txtRound.text = tag(Lang.T("Round: "), UiPalette.SubOnDark) + tag(currentRound + "/3", Color.white);

        long.TryParse(st["PillOwned"].ToString(), out owned[0]);
        long.TryParse(st["DiamondOwned"].ToString(), out owned[1]);
        long.TryParse(st["ChestOwned"].ToString(), out owned[2]);
        txtPill.text = ScrCommon.FormatK(owned[0]);
        txtDiamondItem.text = ScrCommon.FormatK(owned[1]);
        txtChest.text = ScrCommon.FormatK(owned[2]);

        foreach (DataRow r in ds.Tables[1].Rows)
        {
            int slot = int.Parse(r["GiftSlot"].ToString());
            // giftRows holds four entries, so only slots 1 to 4 map to a row.
            if (slot < 1 || slot > 4) continue;
            GameObject row = giftRows[slot - 1];
            row.transform.Find("ImageIcon").GetComponent<Image>().sprite =
                ScrCommon.LoadSprite("Images/" + r["Img"].ToString());
            row.transform.Find("TextName").GetComponent<TextMeshProUGUI>().text = ScrCommon.NameOf(r);

            string[] costCols = { "CostPill", "CostDiamond", "CostChest" };
            string[] costTxt = { "TextCostPill", "TextCostDiamond", "TextCostChest" };
            for (int i = 0; i < 3; i++)
            {
                // Parsed straight into the cost table so showMissing can later compare it with
                // owned.
                long.TryParse(r[costCols[i]].ToString(), out cost[slot - 1, i]);
                row.transform.Find(costTxt[i]).GetComponent<TextMeshProUGUI>().text =
                    "x" + ScrCommon.FormatK(cost[slot - 1, i]);
            }

            bool done = r["Exchanged"].ToString() == "1";
            Button btn = row.transform.Find("ButtonExchange").GetComponent<Button>();
            TextMeshProUGUI btnText = btn.transform.Find("Text").GetComponent<TextMeshProUGUI>();
            // The button is clickable only while the event is open and the gift is unclaimed. For
            // the label, "Owned" takes precedence over "Not open".
            btn.interactable = open && !done;
            btnText.text = Lang.T(done ? "Owned" : (open ? "Exchange" : "Not open"));
            applyRowState(slot - 1, done, open);
        }
    }

    // ========== Layout ==========

    // Centers anchors and pivot, then sets position and size.
    private static void place(Transform t, Vector2 pos, Vector2 size)
    {
        RectTransform rt = (RectTransform)t;
        // With anchors and pivot at the centre, anchoredPosition becomes an offset from the
        // parent's centre.
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos; rt.sizeDelta = size;
    }

    private static void styleText(TextMeshProUGUI t, TMP_FontAsset font, Material mat, float size, Color color, TextAlignmentOptions align)
    {
        t.font = font; t.fontSharedMaterial = mat;
        t.fontSize = size; t.color = color; t.alignment = align;
        // Auto-sizing and gradients are switched off so the fixed size and colour hold.
        // raycastTarget off keeps the text from swallowing clicks.
        t.enableAutoSizing = false; t.enableVertexGradient = false;
        t.raycastTarget = false;
    }

    private void buildLayout()
    {
        // Without PanelMain nothing is restyled, and the row arrays stay null.
        Transform root = transform.Find("PanelMain");
        if (root == null) return;

        // Fonts are borrowed from existing prefab texts: the exchange button's font as the regular
        // face and the round label's font as the bold face.
        TextMeshProUGUI exBtn = giftRows[0].transform.Find("ButtonExchange/Text").GetComponent<TextMeshProUGUI>();
        TMP_FontAsset font = exBtn.font;
        Material mat = exBtn.fontSharedMaterial;
        TMP_FontAsset fontB = txtRound.font;
        Material matB = txtRound.fontSharedMaterial;
        Vector2 hero = new Vector2(0, 432);

        Transform img = root.Find("Image");
        if (img != null) place(img, hero, new Vector2(520, 275));

        // Behind the hero image: shade, rotating rays, breathing glow.
        Image vig = ScrCommon.NewImage("Shade", root, UiShapes.Glow(),
            new Color(0, 0, 0, 0.55f), new Vector2(0, -250), new Vector2(1000, 900), false);
        Image rays = ScrCommon.NewImage("Rays", root, UiShapes.Rays(),
            new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.2f), hero, new Vector2(640, 640), false);
        Image burst = ScrCommon.NewImage("Glow", root, UiShapes.Glow(),
            new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.3f), hero, new Vector2(520, 340), false);
        UiIdleFx.Add(rays.gameObject, UiIdleFx.Mode.Spin, 8f, 0f, 0f);
        UiIdleFx.Add(burst.gameObject, UiIdleFx.Mode.Breathe, 0.9f, 0.3f, 0f);
        // Each SetAsFirstSibling moves to the front, so the last call ends up first. The final
        // order is Shade, Rays, Glow, then the rest, drawn back to front.
        burst.transform.SetAsFirstSibling();
        rays.transform.SetAsFirstSibling();
        vig.transform.SetAsFirstSibling();

        // Status row: round pips and countdown on one bar.
        float rowY = 278;
        Image stat = ScrCommon.NewImage("StatusBar", root, UiShapes.Round(),
            UiPalette.Shade, new Vector2(0, rowY), new Vector2(620, 56), true);
        // Index 3 places the bar just after the three background layers: above them, below the
        // prefab content.
        stat.transform.SetSiblingIndex(3);
        Color goldSoft = UiPalette.Gold;
        for (int i = 0; i < 3; i++)
        {
            // Pips sit at x -285, -255 and -225, left of the round text.
            Image pip = ScrCommon.NewImage("RoundDot" + i, root, UiShapes.Disc(), UiPalette.Dim,
                new Vector2(-285 + i * 30, rowY), new Vector2(20, 20), false);
            roundDots[i] = pip;
        }
        place(txtRound.transform, new Vector2(-75, rowY), new Vector2(260, 44));
        styleText(txtRound, fontB, matB, 24, goldSoft, TextAlignmentOptions.MidlineLeft);
        place(txtCountdown.transform, new Vector2(150, rowY), new Vector2(300, 44));
        styleText(txtCountdown, fontB, matB, 24, goldSoft, TextAlignmentOptions.MidlineRight);
        txtCountdown.gameObject.SetActive(true);

        Image bar = ScrCommon.NewImage("DateBar", root, UiShapes.Round(),
            UiPalette.Shade, new Vector2(0, 226), new Vector2(500, 40), true);
        bar.transform.SetSiblingIndex(3);
        place(txtFrom.transform, new Vector2(0, 226), new Vector2(490, 36));
        styleText(txtFrom, font, mat, 22, UiPalette.SubOnDark, TextAlignmentOptions.Center);
        txtFrom.fontStyle = FontStyles.Bold;
        txtFrom.textWrappingMode = TextWrappingModes.NoWrap;
        if (txtTo != null) txtTo.gameObject.SetActive(false);

        // Resource chips: each is icon + owned total.
        string[] itemImgs = { "ImagePill", "ImageDiamondItem", "ImageChest" };
        TextMeshProUGUI[] totals = { txtPill, txtDiamondItem, txtChest };
        for (int i = 0; i < 3; i++)
        {
            // Chip centres are -225, 0 and 225. Each icon sits 62 left of its centre and each
            // total 24 right of it.
            float cx = -225 + i * 225;
            Image chip = ScrCommon.NewImage("Chip" + i, root, UiShapes.Round(),
                UiPalette.Shade, new Vector2(cx, 170), new Vector2(200, 56), true);
            chip.transform.SetSiblingIndex(3);
            Transform ico = root.Find(itemImgs[i]);
            if (ico != null) place(ico, new Vector2(cx - 62, 170), new Vector2(44, 44));
            place(totals[i].transform, new Vector2(cx + 24, 170), new Vector2(110, 40));
            styleText(totals[i], fontB, matB, 24, goldSoft, TextAlignmentOptions.Midline);
        }

        place(btnInfo.transform, new Vector2(272, 528), new Vector2(100, 56));

        // Gift rows as wide cards: icon, name, cost line and exchange button;
        // frame, alpha and button glow track state in applyRowState.
        for (int i = 0; i < 4; i++)
        {
            Transform row = giftRows[i].transform;
            // Rows are centred at y 48, -130, -308 and -486. A 178 step with a height of 168
            // leaves a gap of 10.
            place(row, new Vector2(0, 48 - i * 178), new Vector2(680, 168));
            Image rowImg = row.GetComponent<Image>();
            // The row's own Image becomes a gold frame. The 672×160 Fill inside it leaves a 4-unit
            // border on each side.
            rowImg.sprite = UiShapes.Round();
            rowImg.type = Image.Type.Sliced;
            rowImg.pixelsPerUnitMultiplier = 2f;
            rowImg.color = goldSoft;
            rowImg.raycastTarget = false;
            rowBorder[i] = rowImg;
            Image rowFill = ScrCommon.NewImage("Fill", row, UiShapes.Round(),
                UiPalette.CardFill, Vector2.zero, new Vector2(672, 160), true);
            Image hiBand = ScrCommon.NewImage("Top", row, UiShapes.Glow(),
                new Color(goldSoft.r, goldSoft.g, goldSoft.b, 0.18f), new Vector2(-60, 46), new Vector2(480, 100), false);
            hiBand.transform.SetAsFirstSibling();
            // Fill is moved to the front after the highlight band, so Fill is drawn lowest, the
            // band over it, then the row's content.
            rowFill.transform.SetAsFirstSibling();
            // The CanvasGroup lets applyRowState fade the whole card at once.
            rowGroup[i] = giftRows[i].AddComponent<CanvasGroup>();

            Transform ico = row.Find("ImageIcon");
            place(ico, new Vector2(-268, 0), new Vector2(124, 124));
            ico.GetComponent<Image>().preserveAspect = true;
            TextMeshProUGUI nm = row.Find("TextName").GetComponent<TextMeshProUGUI>();
            place(nm.transform, new Vector2(0, 36), new Vector2(370, 48));
            styleText(nm, font, mat, 28, UiPalette.TextOnDark, TextAlignmentOptions.MidlineLeft);
            nm.fontStyle = FontStyles.Bold;
            ScrCommon.ShrinkToFit(nm, 0.65f);

            // Cost line: per resource an icon followed by the needed amount.
            float[] cx2 = { -160, -10, 105 };
            float[] cw = { 90, 60, 50 };
            string[] costImg = { "ImageCostPill", "ImageCostDiamond", "ImageCostChest" };
            string[] costTxt = { "TextCostPill", "TextCostDiamond", "TextCostChest" };
            for (int c = 0; c < 3; c++)
            {
                float x = cx2[c], w = cw[c];
                place(row.Find(costImg[c]), new Vector2(x, -30), new Vector2(52, 52));
                TextMeshProUGUI cn = row.Find(costTxt[c]).GetComponent<TextMeshProUGUI>();
                // The text's left edge lands at x + 32, just right of the 52-wide icon. For the
                // pill, x -160 and w 90 give a centre of -83 and a left edge of -128.
                place(cn.transform, new Vector2(x + 32 + w * 0.5f, -30), new Vector2(w, 40));
                styleText(cn, fontB, matB, 22, UiPalette.TextOnDark, TextAlignmentOptions.MidlineLeft);
                cn.textWrappingMode = TextWrappingModes.NoWrap;
            }
            // The cost line uses icons only, so the prefab's equals and plus signs are hidden.
            row.Find("TextEquals").gameObject.SetActive(false);
            row.Find("TextPlus1").gameObject.SetActive(false);
            row.Find("TextPlus2").gameObject.SetActive(false);

            Transform ex = row.Find("ButtonExchange");
            place(ex, new Vector2(248, 0), new Vector2(132, 68));
            TextMeshProUGUI btxt = ex.Find("Text").GetComponent<TextMeshProUGUI>();
            btxt.color = Color.black; btxt.fontSize = 22;
            btxt.enableVertexGradient = false;
            btxt.enableAutoSizing = true; btxt.fontSizeMax = 22; btxt.fontSizeMin = 14;
            Image eGlow = ScrCommon.NewImage("BtnGlow", row, UiShapes.Glow(),
                new Color(goldSoft.r, goldSoft.g, goldSoft.b, 0.45f), new Vector2(248, 0), new Vector2(166, 92), false);
            // Taking the button's sibling index pushes the button one place later, so the glow is
            // drawn behind it.
            eGlow.transform.SetSiblingIndex(ex.GetSiblingIndex());
            // A phase offset of i * 0.2 keeps the four button glows from breathing in step.
            UiIdleFx.Add(eGlow.gameObject, UiIdleFx.Mode.Breathe, 1.1f, 0.4f, i * 0.2f);
            rowGlow[i] = eGlow.gameObject;

            // Scale starts at zero and PopRow is delayed by 0.1 + 0.07 × i, so rows appear one
            // after another.
            row.localScale = Vector3.zero;
            StartCoroutine(ScrCommon.PopRow(row, 0.1f + i * 0.07f));
        }
    }

    // Row frame tint: gold normal, dim when its gift was already claimed this round;
    // glow only on rows that are both live and claimable. Round-dot pips track currentRound.
    private void applyRowState(int idx, bool exchanged, bool eventOpen)
    {
        // Before buildLayout has run there is no frame to tint, so nothing changes.
        if (rowBorder[idx] == null) return;
        rowBorder[idx].color = exchanged ? UiPalette.Dim : UiPalette.Gold;
        rowGroup[idx].alpha = exchanged ? 0.6f : 1f;
        rowGlow[idx].SetActive(eventOpen && !exchanged);
        // Every row's update repaints the pips the same way. With currentRound 2, pips 0 and 1 are
        // gold and pip 2 is dim.
        for (int i = 0; i < 3; i++)
            if (roundDots[i] != null) roundDots[i].color = i < currentRound ? UiPalette.Gold : UiPalette.Dim;
    }

    private IEnumerator reload()
    {
        reloading = true;
        yield return loadStatus();
        reloading = false;
    }

    // Codes (P1CultureExchange): 1 ok, 2 already exchanged, 3 missing resources, 4 closed, 5 inventory full, else failed.
    private IEnumerator exchange(int slot)
    {
        // The button's state is saved, then it shows "..." and is disabled, with its glow off,
        // while the request is pending.
        Button btn = giftRows[slot - 1].transform.Find("ButtonExchange").GetComponent<Button>();
        TextMeshProUGUI btnText = btn.transform.Find("Text").GetComponent<TextMeshProUGUI>();
        string oldText = btnText.text;
        bool oldInteractable = btn.interactable;
        btnText.text = "...";
        btn.interactable = false;
        rowGlow[slot - 1].SetActive(false);

        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2(
            "EXECUTE dbo.P1CultureExchange @GiftSlot = " + slot,
            (DataRow d) => { dr = d; });

        string code = dr == null ? "" : dr["Result"].ToString();
        // Any result but "1", including no reply, restores the label, the interactivity and the
        // glow. The glow follows the saved interactable flag.
        if (code != "1") { btnText.text = oldText; btn.interactable = oldInteractable; rowGlow[slot - 1].SetActive(oldInteractable); }
        // With no reply the button is restored but no notice is shown.
        if (dr == null) yield break;

        if (code == "1")
        {
            // The reload runs alongside the flash and the reveal, so fresh data is usually ready
            // by the end. The reward sprite and name come from the exchange result row.
            StartCoroutine(reload());
            Sprite sp = ScrCommon.LoadSprite("Images/" + dr["Img"].ToString());
            StartCoroutine(flashRow(slot - 1));
            yield return new WaitForSeconds(0.12f);
            yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, sp, ScrCommon.NameOf(dr), 0.9f, UiHalo.Style.Burst);
            while (reloading) yield return null;                     // wait for the refresh before popping the row
            // Replays the row's pop animation with no delay once the refreshed data is in place.
            StartCoroutine(ScrCommon.PopRow(giftRows[slot - 1].transform, 0));
        }
        else if (code == "2") yield return notice(Lang.T("Already exchanged this round!"));
        else if (code == "3")
        {
            // The server reported missing resources. The local breakdown comes from the last
            // loaded cost and owned values.
            yield return showMissing(slot - 1);
        }
        else if (code == "4") yield return notice(Lang.T("Event closed!"));
        else if (code == "5") yield return notice(Lang.T("Ninja/Equip storage full!"));
        else yield return notice(Lang.T("Exchange failed!"));
    }

    private IEnumerator flashRow(int idx)
    {
        // The overlay is added last, so it draws on top of the whole card. Its alpha falls from
        // 0.85 to 0 over 0.3 s, for example 0.425 at 0.15 s, and then it is destroyed.
        Image fl = ScrCommon.NewImage("Flash", giftRows[idx].transform, UiShapes.Round(),
            new Color(1, 1, 1, 0.85f), Vector2.zero, new Vector2(680, 168), true);
        for (float t = 0; t < 0.3f; t += Time.deltaTime)
        { fl.color = new Color(1, 1, 1, 0.85f * (1 - t / 0.3f)); yield return null; }
        Destroy(fl.gameObject);
    }

    private IEnumerator showMissing(int idx)
    {
        Transform row = giftRows[idx].transform;
        string[] names = { Lang.T("Rainbow Pill"), Lang.T("Diamond material"), Lang.T("Gold Chest") };
        string[] costTxt = { "TextCostPill", "TextCostDiamond", "TextCostChest" };
        string missing = "";
        TextMeshProUGUI[] highlighted = new TextMeshProUGUI[3];
        for (int i = 0; i < 3; i++)
        {
            // This uses the values from the last loadStatus, not the server's reply. A cost of 500
            // pills with 200 owned gives a need of 300 and "300 Rainbow Pill" in the list.
            long need = cost[idx, i] - owned[i];
            if (need > 0)
            {
                highlighted[i] = row.Find(costTxt[i]).GetComponent<TextMeshProUGUI>();
                highlighted[i].color = UiPalette.RedOnDark;
                missing += (missing == "" ? "" : ", ") + ScrCommon.FormatK(need) + " " + names[i];
            }
        }
        // The shake and the colour reset run alongside the notice instead of delaying it.
        StartCoroutine(ScrCommon.Shake((RectTransform)row, 10f, 0.35f));
        StartCoroutine(resetCostColors(highlighted));
        // If local data shows no shortfall, only the general message is shown, without a
        // "Missing:" line.
        yield return notice(Lang.T("Not enough materials!") + (missing == "" ? "" : "\n" + Lang.T("Missing: ") + missing));
    }

    private IEnumerator resetCostColors(TextMeshProUGUI[] texts)
    {
        // After 1.8 s the red highlights revert. Entries left null, for resources that were not
        // short, are skipped.
        yield return new WaitForSeconds(1.8f);
        foreach (TextMeshProUGUI t in texts)
            if (t != null) t.color = UiPalette.TextOnDark;
    }

    private IEnumerator notice(string message)
    {
        // All messages go through one panel and text with the same 2f argument.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }
}

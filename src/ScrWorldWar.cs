/*
 * Runs the cross-server tournament screen. Start fires a refresh procedure without waiting for it,
 * hides the first list child as the row template, restyles the header and template into cards,
 * wires the register and info buttons, then waits on loadStatus. loadStatus reads two tables:
 * Tables[0] becomes one cloned row per player through buildList, and the first row of Tables[1]
 * fills the header's server and status. loadMyTeam then fills the header's name and faces and sets
 * myPlayerName, which highlightMine uses to tint the list rows that match this player. A
 * successful register runs loadStatus again, which rebuilds the list and the header.
 */
using System.Collections;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScrWorldWar : MonoBehaviour
{
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;
    public Button btnRegister;

    public GameObject panelInfo;
    public Button btnInfo, btnCloseInfo;
    public TextMeshProUGUI txtInfo;

    public GameObject imageLoading;
    public TextMeshProUGUI txtMyRank, txtMyName, txtMyServer;
    public Image imgMyNinja1, imgMyNinja2, imgMyNinja3;
    public RectTransform contentListPlayer;

    /// <summary>
    /// Template row: child 0 of contentListPlayer. Every loop over the list starts at index 1 so
    /// the template is never destroyed or matched.
    /// </summary>
    GameObject rootRowItem;
    TextMeshProUGUI txtEmpty;
    /// <summary>
    /// Stays empty until loadMyTeam finds a team. While it is empty, highlightMine returns at once.
    /// </summary>
    string myPlayerName = "";

    /// <summary>
    /// Each row step is 156 + 14 = 170 px.
    /// </summary>
    const float RowHeight = 156f, RowGap = 14f, CardMargin = 32f;

    void buildLayout()
    {
        Transform head = txtMyName.transform.parent;
        RectTransform headRt = head as RectTransform;
        // The header is 156 + 14 + 14 = 184 px tall. An x of -32 makes it 32 px narrower than the
        // span between its anchors.
        headRt.sizeDelta = new Vector2(-CardMargin, RowHeight + RowGap + 14f);
        cardify(head.gameObject, UiPalette.Gold);
        styleTexts(headRt, true);

        RectTransform row = rootRowItem.transform as RectTransform;
        row.sizeDelta = new Vector2(-CardMargin, RowHeight);
        row.anchoredPosition = new Vector2(0, -86f);
        cardify(rootRowItem, new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.55f));
        styleTexts(row, false);

        // Register CTA glow behind the button
        RectTransform btnRt = btnRegister.transform as RectTransform;
        Image glow = ScrCommon.NewImage("RegisterGlow", btnRt.parent, UiShapes.Glow(),
            new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.45f),
            btnRt.anchoredPosition, btnRt.sizeDelta + new Vector2(120f, 70f), raycast: false);
        // Taking the button's sibling index moves the button one place later, so the glow draws
        // behind it.
        glow.transform.SetSiblingIndex(btnRt.GetSiblingIndex());
        UiIdleFx.Add(glow.gameObject, UiIdleFx.Mode.Breathe, 0.8f, 0.3f);

        // Empty-state line - clone an existing label instead of hunting a prefab
        GameObject tmpl = Instantiate(txtMyServer.gameObject, contentListPlayer.parent);
        tmpl.name = "TextEmpty";
        txtEmpty = tmpl.GetComponent<TextMeshProUGUI>();
        place(txtEmpty.rectTransform, Vector2.zero, new Vector2(600f, 60f));
        txtEmpty.alignment = TextAlignmentOptions.Center;
        txtEmpty.color = UiPalette.Ink;
        txtEmpty.enableAutoSizing = false;
        txtEmpty.fontSize = 24f;
        txtEmpty.text = Lang.T("No players registered yet");
        // Stays hidden until buildList receives a table with no rows.
        tmpl.SetActive(false);
    }

    // Rounded card with a gold rim and a single dark body inset from the rim.
    static void cardify(GameObject root, Color rim)
    {
        Image rimImg = root.GetComponent<Image>();
        rimImg.sprite = UiShapes.Round();
        rimImg.type = Image.Type.Sliced;
        rimImg.pixelsPerUnitMultiplier = 2f;
        rimImg.color = rim;
        // Once a Body exists, a later call only restyles the rim and adds no second body.
        if (root.transform.Find("Body") != null) return;
        Image body = ScrCommon.NewImage("Body", root.transform, UiShapes.Round(), CardBody);
        RectTransform brt = body.rectTransform;
        brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
        brt.offsetMin = new Vector2(3f, 3f); brt.offsetMax = new Vector2(-3f, -3f);
        // As first child, the body draws under the labels. The root's own Image is the 3 px rim
        // around it.
        body.transform.SetAsFirstSibling();
    }
    // Warm dark parchment for the card body.
    static readonly Color CardBody = new Color(0.075f, 0.042f, 0.018f, 1f);

    // Lays out the card's labels on centred anchor rects, with a pill behind
    // the status and a slot behind each face.
    void styleTexts(RectTransform card, bool mine)
    {
        // Label heights scale with the card. For a 156 px list row the name sits at y 46.8 and the
        // status at -46.8.
        float h = card.sizeDelta.y;
        TextMeshProUGUI tName = card.Find("TextName").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI tServer = card.Find("TextServer").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI tStatus = card.Find("TextStatus").GetComponent<TextMeshProUGUI>();

        text(tName, new Vector2(-150f, h * 0.30f), new Vector2(330f, 40f),
            mine ? 28f : 26f, UiPalette.TextOnDark, TextAlignmentOptions.Left, bold: true);
        text(tServer, new Vector2(-150f, 0f), new Vector2(330f, 34f),
            21f, UiPalette.SubOnDark, TextAlignmentOptions.Left);
        // Status sits on its own pill
        Vector2 statusPos = new Vector2(-212f, -h * 0.30f);
        Vector2 statusSize = new Vector2(220f, 40f);
        // This check and the SlotBg check below let styleTexts run on a card more than once
        // without stacking extra shapes.
        if (card.Find("StatusPill") == null)
        {
            Image pill = ScrCommon.NewImage("StatusPill", card, UiShapes.Round(),
                UiPalette.Shade, statusPos, statusSize);
            // The pill takes the status label's index, which pushes the label one place later so
            // it draws on top of the pill.
            pill.transform.SetSiblingIndex(tStatus.transform.GetSiblingIndex());
        }
        text(tStatus, statusPos, statusSize - new Vector2(16f, 4f),
            mine ? 23f : 21f, UiPalette.Gold, TextAlignmentOptions.Center, bold: true);

        float faceSize = mine ? 88f : 80f;
        for (int i = 1; i <= 3; i++)
        {
            RectTransform face = (RectTransform)card.Find("ImageNinja" + i);
            // The faces are right-aligned, ending at x 292. With 88 px faces slots 1–3 land at 96,
            // 194 and 292. With 80 px faces they land at 112, 202 and 292.
            Vector2 p = new Vector2(292f - (3 - i) * (faceSize + 10f), 0);
            place(face, p, new Vector2(faceSize, faceSize));
            // Slot circle so a missing face still reads as intentional
            if (card.Find("SlotBg" + i) == null)
            {
                Image slot = ScrCommon.NewImage("SlotBg" + i, card, UiShapes.Round(),
                    new Color(1f, 1f, 1f, 0.08f), p, new Vector2(faceSize + 8f, faceSize + 8f));
                // The slot takes the face's index, so it draws behind the face.
                slot.transform.SetSiblingIndex(face.GetSiblingIndex());
            }
        }
    }
    static readonly Color32 outlineDark = new Color32(40, 18, 4, 255);

    static void text(TextMeshProUGUI t, Vector2 pos, Vector2 size, float fs, Color c,
        TextAlignmentOptions al, bool bold = false)
    {
        FixTMPCenterAlign fixup = t.GetComponent<FixTMPCenterAlign>();
        // FixTMPCenterAlign would force Center again on every OnEnable, for example when buildList
        // activates a cloned row. Removing it keeps the alignment set here.
        if (fixup != null) Destroy(fixup);
        place(t.rectTransform, pos, size);
        t.fontSize = fs; t.enableAutoSizing = true;
        // A 26 pt label may shrink to 18.2 pt before the ellipsis cuts it off.
        t.fontSizeMin = fs * 0.7f; t.fontSizeMax = fs;   // small cut in place of clipping
        t.color = c; t.alignment = al;
        t.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.raycastTarget = false;
        if (bold)
        {
            t.outlineWidth = 0.18f;
            t.outlineColor = outlineDark;
        }
    }

    // Pivot-centred anchors so the layout is identical whatever the parent's size
    static void place(RectTransform rt, Vector2 pos, Vector2 size)
    {
        // Sets pivot, anchorMin and anchorMax to the same centre point, so pos is measured from
        // the parent's centre.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos; rt.sizeDelta = size;
    }

    // Rank is stored as a label code - R=round, C=champion, E=eliminated
    static Color statusColor(object val)
    {
        // Null or DBNull means not registered, "" means registered, "C" means champion and any
        // code starting with E means eliminated. Every other value, R codes included, gets the
        // green colour.
        if (val == null || val == System.DBNull.Value) return UiPalette.SubOnDark;
        string s = val.ToString();
        if (s == "") return UiPalette.BlueOnDark;   // registered
        if (s == "C") return UiPalette.Gold;        // champion
        if (s.StartsWith("E")) return UiPalette.RedOnDark;
        return new Color(0.55f, 0.9f, 0.5f);        // round N : alive
    }

    void applyStatus(Transform card, object val)
    {
        TextMeshProUGUI tStatus = card.Find("TextStatus").GetComponent<TextMeshProUGUI>();
        tStatus.text = formatRank(val);
        Color c = statusColor(val);
        tStatus.color = c;
        Transform pill = card.Find("StatusPill");
        // The pill is the status colour at 35% brightness and 0.85 alpha, so a gold label sits on
        // a dark gold pill.
        if (pill != null) pill.GetComponent<Image>().color = new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, 0.85f);
    }

    IEnumerator Start()
    {
        // Started rather than yielded, so this request runs alongside the rest of Start and
        // loadStatus does not wait for it.
        StartCoroutine(Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));

        // This must come before buildLayout, which styles the template.
        rootRowItem = contentListPlayer.GetChild(0).gameObject;
        rootRowItem.SetActive(false);

        buildLayout();

        panelNotice.SetActive(false);
        if (imageLoading != null) imageLoading.SetActive(true);

        // The register coroutine runs inside ScrCommon.Guarded.
        btnRegister.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, register())));

        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Cross-server tournament[/h]\n" +
            "[*] Register your team, fight bracket rounds vs. players from other servers\n" +
            "[*] [g]Win to advance[/], [r]lose and you're eliminated[/] - fight to the top to become [g]Champion[/]\n" +
            "[*] Battles daily at [y]18:00[/] - [r]registration locks at 17:50[/]\n" +
            "[*] Only players in the [y]Top 30[/] of Rank can register"));
        btnInfo.onClick.AddListener(() => { panelInfo.SetActive(true); });
        btnCloseInfo.onClick.AddListener(() => { panelInfo.SetActive(false); });
        panelInfo.SetActive(false);

        // Start finishes only after the status, the list and the team have loaded.
        yield return loadStatus();
    }

    IEnumerator loadStatus()
    {
        DataSet ds = null;
        yield return Connect0.Exec4("EXECUTE dbo.P4WorldWarStatus @UName = " + Sql.Str(Session.UName)
            + ", @SvValue = " + ScrSelectSv.SvValue, d => ds = d);
        // A failed or short result leaves the spinner visible and the list untouched.
        if (ds == null || ds.Tables.Count < 2) yield break;               // error - keep spinner up

        if (imageLoading != null) imageLoading.SetActive(false);

        buildList(ds.Tables[0]);

        DataRow me = ds.Tables[1].Rows.Count > 0 ? ds.Tables[1].Rows[0] : null;
        txtMyServer.text = me != null && me["ServerName"] != System.DBNull.Value ? me["ServerName"].ToString() : "";
        // With no row for this player, null is passed, which shows "Not registered" in the grey
        // colour.
        applyStatus(txtMyRank.transform.parent, me != null ? me["Rank"] : null);

        yield return loadMyTeam();
    }

    IEnumerator loadMyTeam()
    {
        System.Data.DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P3WorldWarTeam", d => dt = d);
        // With no team, the header name is cleared and all three faces are hidden.
        if (dt == null || dt.Rows.Count == 0)
        {
            txtMyName.text = "";
            setImg(imgMyNinja1, null); setImg(imgMyNinja2, null); setImg(imgMyNinja3, null);
            yield break;
        }
        txtMyName.text = "Lv." + dt.Rows[0]["PlayerLv"] + " " + dt.Rows[0]["PlayerName"];
        // Stored without the "Lv.N " prefix so highlightMine can match it against the end of each
        // row's name label.
        myPlayerName = dt.Rows[0]["PlayerName"].ToString();
        Image[] faces = { imgMyNinja1, imgMyNinja2, imgMyNinja3 };
        for (int i = 1; i <= 3; i++)
        {
            // A slot with no matching row gets null, which hides that face.
            DataRow r = findSlot(dt, i);
            setImg(faces[i - 1], r != null ? r["Img"] : null);
            if (r != null)
            {
                // A DBNull Star counts as tier 0.
                int star = r["Star"] != System.DBNull.Value ? System.Convert.ToInt32(r["Star"]) : 0;
                UiNinjaCard.Fit(faces[i - 1], 88f); // card heads
                UiCardSparks.ApplyFrame(faces[i - 1], star); // frame + star-tier effect
            }
        }
        highlightMine();
    }

    DataRow findSlot(System.Data.DataTable dt, int slot)
    {
        // Returns the first row whose Slot equals the requested slot.
        foreach (DataRow r in dt.Rows)
            if (System.Convert.ToInt32(r["Slot"]) == slot) return r;
        return null;
    }


    void highlightMine()
    {
        if (string.IsNullOrEmpty(myPlayerName)) return;
        for (int i = 1; i < contentListPlayer.childCount; i++)
        {
            Transform row = contentListPlayer.GetChild(i);
            // A row matches when its name label ends in a space plus this player's name and its
            // server label equals the header's. Two players with the same name on different
            // servers are told apart this way.
            if (row.Find("TextName").GetComponent<TextMeshProUGUI>().text.EndsWith(" " + myPlayerName) &&
                row.Find("TextServer").GetComponent<TextMeshProUGUI>().text == txtMyServer.text)
            {
                row.GetComponent<Image>().color = UiPalette.Gold;
                // Calling this again does not add a second glow.
                if (row.Find("MineGlow") == null)
                {
                    Image glow = ScrCommon.NewImage("MineGlow", row, UiShapes.Glow(),
                        new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.35f),
                        Vector2.zero, ((RectTransform)row).rect.size + new Vector2(60f, 60f), raycast: false);
                    // As first child the glow draws beneath the row's body and labels.
                    glow.transform.SetAsFirstSibling();
                    UiIdleFx.Add(glow.gameObject, UiIdleFx.Mode.Breathe, 0.8f, 0.3f);
                }
            }
        }
    }

    void buildList(System.Data.DataTable dt)
    {
        // Drop clones of the previous load before instantiating fresh ones
        for (int i = contentListPlayer.childCount - 1; i >= 1; i--)
            Destroy(contentListPlayer.GetChild(i).gameObject);

        RectTransform tmpl = rootRowItem.GetComponent<RectTransform>();
        float topY = tmpl.anchoredPosition.y;
        float rowStep = RowHeight + RowGap;
        float nextY = topY;
        int idx = 0;
        if (txtEmpty != null) txtEmpty.gameObject.SetActive(dt.Rows.Count == 0);
        foreach (DataRow dr in dt.Rows)
        {
            GameObject clone = Instantiate(rootRowItem, contentListPlayer);
            clone.SetActive(true);
            // Row k sits at topY − 170·k. With topY at -86 that gives -86, -256, -426 and so on.
            clone.GetComponent<RectTransform>().anchoredPosition = new Vector2(tmpl.anchoredPosition.x, nextY);
            clone.transform.Find("TextName").GetComponent<TextMeshProUGUI>().text = "Lv." + dr["PlayerLv"] + " " + dr["PlayerName"];
            clone.transform.Find("TextServer").GetComponent<TextMeshProUGUI>().text = dr["ServerName"].ToString();
            applyStatus(clone.transform, dr["Rank"]);
            setImg(clone.transform.Find("ImageNinja1").GetComponent<Image>(), dr["Img1"]);
            setImg(clone.transform.Find("ImageNinja2").GetComponent<Image>(), dr["Img2"]);
            setImg(clone.transform.Find("ImageNinja3").GetComponent<Image>(), dr["Img3"]);
            clone.transform.localScale = Vector3.zero;
            // Each row starts at zero scale, and PopRow is started with a delay of 0.04 s times
            // its index, so the rows appear one after another.
            StartCoroutine(ScrCommon.PopRow(clone.transform, idx * 0.04f));
            idx++;
            nextY -= rowStep;
        }
        // Scroll bounds track the actual rows instead of a guessed prefab height
        contentListPlayer.sizeDelta = new Vector2(contentListPlayer.sizeDelta.x,
            topY - nextY + RowHeight / 2f);
        // On the first load the name is still empty, so this does nothing. After register reloads
        // the list, it highlights the new rows.
        highlightMine();
    }

    string formatRank(object val)
    {
        if (val == null || val == System.DBNull.Value) return Lang.T("Not registered");
        string s = val.ToString();
        if (s == "") return Lang.T("Registered");
        if (s == "C") return Lang.T("Champion");
        // "E3" becomes "Eliminated round 3" and "R2" becomes "Round 2". The rest of the code after
        // the first letter is appended as it stands.
        if (s.StartsWith("E")) return Lang.T("Eliminated round ") + s.Substring(1);
        if (s.StartsWith("R")) return Lang.T("Round ") + s.Substring(1);
        return s;   // any other code is shown as-is
    }

    void setImg(Image img, object val)
    {
        if (val == null || val == System.DBNull.Value)
        {
            img.gameObject.SetActive(false);
            return;
        }
        // Head art lives under ninja/head/
        img.sprite = ScrCommon.LoadSprite("Images/" + val.ToString().Replace("ninja/", "ninja/head/"));
        img.gameObject.SetActive(true);
    }

    IEnumerator register()
    {
        DataRow dr = null;
        yield return Connect.WorldWarRegister(r => dr = r);
        // A null row or a missing result column leaves result null, which falls through to
        // "Error!".
        string result = dr != null && dr.Table.Columns.Contains("result") ? dr["result"].ToString() : null;
        if (result == "1")
        {
            StartCoroutine(notice(Lang.T("Registered!")));
            // On success the whole screen reloads to show the new status.
            yield return loadStatus();
        }
        else if (result == "2") StartCoroutine(notice(Lang.T("World War is full!")));
        else if (result == "3") StartCoroutine(notice(Lang.T("Registration is closed!")));
        else if (result == "5") StartCoroutine(notice(Lang.T("This server's World War slots are full!")));
        else if (result == "6") StartCoroutine(notice(Lang.T("Team has no ninja!")));
        else if (result == "7") StartCoroutine(notice(Lang.T("Reach Top 30 in Rank to join World War!")));
        else StartCoroutine(notice(Lang.T("Error!")));
    }

    IEnumerator notice(string s)
    {
        // Exists so each branch of register can start the shared notice as its own coroutine.
        yield return ScrCommon.Notice(panelNotice, txtNotice, s);
    }
}

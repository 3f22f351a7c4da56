/*
 * Runs a battle menu with three modes (rank, plunder and guild), each listing opponents fetched
 * from the server as a DataSet and drawn as rows cloned from a hidden template. A mode button
 * calls openMode, which sets the mode flags and the visible panel, and then starts a load
 * coroutine that rebuilds that list. Tapping a row stores the target (targetRankNo for rank,
 * targetUserId for the other modes) and calls openDetail, which fills the detail panel according
 * to the flags. The detail panel's battle callbacks read those same fields: startBattle calls the
 * server, loads the replay scene additively, and onBattleClosed reloads whichever list is current.
 * The flags must therefore be set by openMode before any row is opened.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ConnectSv;

/// <summary>
/// Start subscribes showBP to the static UiStaminaPopup.StaminaChanged event and OnDestroy removes
/// it, so the pair must stay together.
/// </summary>
public class ScrBattle : MonoBehaviour
{
    [Header("Panels")]
    public GameObject panelStart;
    public GameObject panelBattleMode;
    public GameObject panelRank;
    public GameObject panelPlunder;
    public GameObject panelGuildBattle;
    public GameObject panelDetail;

    [Header("Buttons")]
    public Button buttonBack;
    public Button buttonBackRank;
    public Button buttonBackPlunder;
    public Button buttonBackGuild;
    public Button buttonRankBattle;
    public Button buttonPlunderBattle;
    public Button buttonGuildBattle;
    public Button buttonViewRanking;

    [Header("Lists")]
    public RectTransform contentRank;
    public RectTransform contentPlunder;
    public RectTransform contentGuildBattle;
    public GameObject imageLoading;

    [Header("Notice")]
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;

    [Header("Header (shared)")]
    public TextMeshProUGUI txtMyRank;
    public TextMeshProUGUI txtAtk;
    public TextMeshProUGUI txtDef;
    public TextMeshProUGUI txtGuildName;
    public Image imgMyGuildEmblem;
    public GameObject panelMyCard;
    public Image imgMyBadge;
    public TextMeshProUGUI txtMyLabel;
    public TextMeshProUGUI txtMyValue;
    public TextMeshProUGUI txtMyBP;
    public Sprite sprMedal;
    public Sprite sprMedalGray;

    [Header("Detail")]
    public TextMeshProUGUI txtDetailName;
    public TextMeshProUGUI txtDetailLv;
    public TextMeshProUGUI txtDetailValue;
    public TextMeshProUGUI txtDetailHint;
    public Image imgDetailBadge;
    public Image imgDetailBurst;
    public Image[] imgDetailNinja;
    public Button btnDetailVisit;
    /// <summary>
    /// Row templates are child 0 of each list content. Start hides them, rows are cloned from them,
    /// and the clearing loops stop at index 1 so the templates are never destroyed.
    /// </summary>
    GameObject rootRowRank;
    GameObject rootRowPlunder;
    GameObject rootRowGuild;
    /// <summary>
    /// The detail component is taken from panelDetail. Start initialises it and hands it the two
    /// battle callbacks.
    /// </summary>
    UiBattleDetail detail;

    // chest icon, read from the plunder row template
    Sprite sprChest;
    // running count-up on the detail panel, stopped before a new one starts
    Coroutine detailCount;
    /// <summary>
    /// Only openMode sets these flags, always as a pair. Every branch on them tests guild first,
    /// then plunder, so rank mode is the case where both are false.
    /// </summary>
    bool isPlunderMode;
    bool isGuildMode;
    /// <summary>
    /// targetRankNo is sent only by rank battles, while targetUserId is sent by plunder and guild
    /// battles. Row taps set them just before openDetail runs.
    /// </summary>
    int targetRankNo;
    int targetUserId;
    /// <summary>
    /// Used by buildRows. The guild list uses its own spacing of 210.
    /// </summary>
    const float RowSpacing = 180f; // vertical step between rows

    /// <summary>
    /// Without this removal, the static event would keep calling showBP on a destroyed component.
    /// </summary>
    void OnDestroy() { UiStaminaPopup.StaminaChanged -= showBP; }

    void Start()
    {
        UiStaminaPopup.StaminaChanged += showBP;
        panelStart.SetActive(true);
        panelRank.SetActive(false);
        panelPlunder.SetActive(false);
        panelGuildBattle.SetActive(false);

        // Each list content must already hold its template as child 0, otherwise GetChild throws
        // here.
        rootRowRank = contentRank.GetChild(0).gameObject;
        rootRowPlunder = contentPlunder.GetChild(0).gameObject;
        rootRowGuild = contentGuildBattle.GetChild(0).gameObject;
        rootRowRank.SetActive(false);
        rootRowPlunder.SetActive(false);
        rootRowGuild.SetActive(false);

        // Read from the template before any rows are cloned. The same sprite serves as the plunder
        // header badge and the plunder detail badge.
        sprChest = rootRowPlunder.transform.Find("Chest").GetComponent<Image>().sprite;
        detail = panelDetail.GetComponent<UiBattleDetail>();
        detail.init();
        // The regular battle button runs startBattle as a coroutine on this component, wrapped by
        // ScrCommon.Guarded. The second callback goes to onBattle3Click.
        detail.onBattle = () => StartCoroutine(ScrCommon.Guarded(this, startBattle()));
        detail.onBattle3 = onBattle3Click;
        // Added on the rank template's shine before any rows are cloned. showRank later keeps
        // ShineMask visible only on the rank 1 row.
        UiIdleFx.Add(rootRowRank.transform.Find("ShineMask/Shine").gameObject, UiIdleFx.Mode.Sweep, 0.3f, 420f, 0f);
        panelDetail.SetActive(false);
        if (imageLoading != null) imageLoading.SetActive(false);
        if (panelNotice != null) panelNotice.SetActive(false);

        // With no panel given, the shared card, the ranking button and the guild rank text are all
        // hidden.
        showHeader();
        StartCoroutine(loadTeamStat());
        // Started and not awaited, and loadTeamStat runs alongside it, so nothing orders the
        // refresh before the stat query.
        StartCoroutine(Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));

        // Only re-shows the start panel. Mode panels and flags are left as they are.
        buttonBack.onClick.AddListener(() => { panelStart.SetActive(true); });
        buttonBackRank.onClick.AddListener(backToModes);
        buttonBackPlunder.onClick.AddListener(backToModes);
        buttonBackGuild.onClick.AddListener(backToModes);
        // openMode runs first so the flags and header are set before the list arrives and rows
        // become tappable.
        buttonRankBattle.onClick.AddListener(() => { openMode(panelRank, false); StartCoroutine(loadRank()); });
        buttonPlunderBattle.onClick.AddListener(() => { openMode(panelPlunder, true); StartCoroutine(loadPlunder()); });
        buttonGuildBattle.onClick.AddListener(() => { openMode(panelGuildBattle, false, true); StartCoroutine(loadGuildBattle()); });
        if (buttonViewRanking != null)
        {
            buttonViewRanking.onClick.RemoveAllListeners(); // drop click actions wired in the editor
            // The current mode selects the ranking tab before a single-mode LoadScene replaces
            // this scene.
            buttonViewRanking.onClick.AddListener(() => { ScrRank.openPlunderTab = isPlunderMode; UnityEngine.SceneManagement.SceneManager.LoadScene("SceneRank"); });
        }
    }

    void openMode(GameObject panel, bool plunder, bool guild = false)
    {
        // Guild defaults to false, so the rank and plunder buttons both clear it.
        isPlunderMode = plunder;
        isGuildMode = guild;
        panelStart.SetActive(false);
        panelBattleMode.SetActive(false);
        panelRank.SetActive(panel == panelRank);
        panelPlunder.SetActive(panel == panelPlunder);
        panelGuildBattle.SetActive(panel == panelGuildBattle);
        showHeader(panel);
    }

    void backToModes()
    {
        panelRank.SetActive(false);
        panelPlunder.SetActive(false);
        panelGuildBattle.SetActive(false);
        showHeader();
        panelBattleMode.SetActive(true);
    }

    // the shared card and the ranking button show for rank/plunder, the guild rank text for guild battle
    void showHeader(GameObject panel = null)
    {
        // ranking is true only for a given panel other than guild. showHeader() hides all three
        // items, showHeader(panelRank) shows the card and the button, and
        // showHeader(panelGuildBattle) shows only txtMyRank.
        bool ranking = panel != null && panel != panelGuildBattle;
        if (panelMyCard != null) panelMyCard.SetActive(ranking);
        if (txtMyRank != null) txtMyRank.gameObject.SetActive(panel == panelGuildBattle);
        if (buttonViewRanking != null) buttonViewRanking.gameObject.SetActive(ranking);
    }

    IEnumerator loadTeamStat()
    {
        // Skipped entirely when either label is unassigned.
        if (txtAtk == null || txtDef == null) yield break;

        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P2BattleTeamStat",
            d => dr = d);                                                               // the battle team's Atk/Def sums
        // A missing row leaves both labels as they were.
        if (dr == null) yield break;

        txtAtk.text = Lang.T("Atk: ") + dr["AtkSum"];
        txtDef.text = Lang.T("Def: ") + dr["DefSum"];
    }

    IEnumerator loadRank()
    {
        DataSet ds = null;
        yield return Connect.Exec4("EXECUTE dbo.P2RankList",
            d => ds = d);
        // showRank ignores a null result or one with fewer than two tables.
        showRank(ds);
    }

    // table 0 = rankings, table 1 = my own rank
    void showRank(DataSet ds)
    {
        if (ds == null || ds.Tables.Count < 2) return;

        DataTable dt = ds.Tables[1];
        // DBNull stands for "unranked", both when table 1 is empty and when MyRankNo is null.
        object myRankNo = dt.Rows.Count > 0 ? dt.Rows[0]["MyRankNo"] : System.DBNull.Value;
        bool hasRank = myRankNo != System.DBNull.Value;
        int myRank = hasRank ? int.Parse(myRankNo.ToString()) : 0;

        // Ranks 1-5 load their hat, any other rank gets the medal, and unranked gets the gray
        // medal. For example, 3 gives hat_3, 12 gives sprMedal and DBNull gives sprMedalGray.
        imgMyBadge.sprite = myRank >= 1 && myRank <= 5 ? ScrCommon.LoadSprite("Images/rank/hat_" + myRank) : hasRank ? sprMedal : sprMedalGray;
        imgMyBadge.color = Color.white;
        txtMyLabel.text = Lang.T("My Rank");
        // For example, a rank of 7 shows "#7", and unranked shows "-".
        txtMyValue.text = hasRank ? "#" + myRankNo : "-";
        showBP();

        buildRows(contentRank, rootRowRank, ds.Tables[0], (item, row) =>
        {
            int rankNo = int.Parse(row["RankNo"].ToString());
            Transform fr = item.transform;
            applyRankBadge(fr.Find("Hat").GetComponent<Image>(), txt(item, "TextValue"), fr.Find("Glow").GetComponent<Image>(), rankNo);
            Color topTint = topColor(rankNo);
            // topColor returns gold for any rank other than 2 or 3, so this check limits the
            // tinted border to ranks 3 and below.
            fr.Find("Border").GetComponent<Image>().color = rankNo <= 3 ? topTint : Color.white;
            fr.Find("ShineMask").gameObject.SetActive(rankNo == 1);
            // The returned action runs on tap before openDetail, and its value is the rank
            // startBattle sends in rank mode.
            return () => targetRankNo = rankNo;
        });
    }

    IEnumerator loadPlunder()
    {
        DataSet ds = null;
        // PlunderList takes no query string here, unlike the Exec calls.
        yield return Connect.PlunderList(d => ds = d);
        showPlunder(ds);
    }

    // table 0 = targets, table 1 = my own plunder total for today
    void showPlunder(DataSet ds)
    {
        if (ds == null || ds.Tables.Count < 2) return;

        DataTable me = ds.Tables[1];
        imgMyBadge.sprite = sprChest;
        imgMyBadge.color = Color.white;
        // When my row exists its RankNo is appended, for example "Plundered today  #4".
        txtMyLabel.text = Lang.T("Plundered today") + (me.Rows.Count > 0 ? "  #" + me.Rows[0]["RankNo"] : "");
        // num turns DBNull or non-numeric values into 0, and N0 adds group separators in the
        // current culture.
        txtMyValue.text = me.Rows.Count > 0 ? num(me.Rows[0]["TotalGold"]).ToString("N0") : "0";
        showBP();
        // The closure captures this counter, and buildRows walks the rows in order. Rows with Grp
        // 1, 0, 1 therefore get the tags "Top 1", hidden, "Top 2".
        int richNo = 0;  // running number of the tagged rich rows
        buildRows(contentPlunder, rootRowPlunder, ds.Tables[0], (item, row) =>
        {
            int userId = int.Parse(row["UserId"].ToString());
            txt(item, "TextValue").text = num(row["Gold"]).ToString("N0");
            // col returns null when the Grp column is missing, and num then gives 0, so no tag is
            // shown.
            bool rich = num(col(row, "Grp")) == 1;
            Transform tag = item.transform.Find("TagRichest");
            tag.gameObject.SetActive(rich);
            if (rich)
            {
                if (rich) richNo++;
                tag.GetComponentInChildren<TextMeshProUGUI>().text = string.Format(Lang.T("Top {0} rich"), richNo);
                tag.GetComponent<Image>().color = richNo == 1 ? UiPalette.Red : UiPalette.Wood;  // #1 gets red, the rest wood
                // only the first rich row's chest pulses
                if (rich && richNo == 1) UiIdleFx.Add(item.transform.Find("Chest").gameObject, UiIdleFx.Mode.Pulse, 1.2f, 0.06f, 0f);
            }
            // Both plunder and guild battles send this id.
            return () => targetUserId = userId;
        });
    }

    void showBP()
    {
        // A null or empty strBP shows "-".
        if (txtMyBP != null) txtMyBP.text = string.IsNullOrEmpty(ScrMain.strBP) ? "-" : ScrMain.strBP;
    }

    // One row cloned from the template per target; tapping the row or its challenge
    // button selects the target and opens the detail panel
    void buildRows(RectTransform content, GameObject template, DataTable dt, System.Func<GameObject, DataRow, System.Action> fill)
    {
        // Destroy is deferred to the end of the frame, so old rows stay children while the new
        // clones are added after them.
        for (int i = content.childCount - 1; i >= 1; i--) Destroy(content.GetChild(i).gameObject); // 0 = template
        RectTransform tr = template.GetComponent<RectTransform>();
        // Rows start at the template's y and step down by RowSpacing. With y = -100 and three
        // rows, they sit at -100, -280 and -460, and rowY ends at -640.
        float startY = tr.anchoredPosition.y;
        float rowY = startY;
        int rowIndex = 0;                           // staggers each row's idle and pop-in animations
        foreach (DataRow row in dt.Rows)
        {
            GameObject item = Instantiate(template, content);
            item.SetActive(true);
            item.GetComponent<RectTransform>().anchoredPosition = new Vector2(tr.anchoredPosition.x, rowY);
            txt(item, "TextName").text = rowName(row);
            txt(item, "TextLv").text = rowLv(row);
            setNinjaImages(item, row);
            // fill runs after the shared fields are set, and returns the action that records this
            // row's target.
            System.Action select = fill(item, row);
            DataRow captured = row;
            // select runs before openDetail so the target field is current by the time the detail
            // panel can start a battle.
            System.Action open = () => { select(); openDetail(captured); };
            Button itemButton = item.GetComponent<Button>();
            itemButton.onClick.RemoveAllListeners();
            itemButton.onClick.AddListener(() => open());

            Image halo = item.transform.Find("Halo").GetComponent<Image>(); // breathing halo, phase-staggered per row
            halo.sprite = UiShapes.Glow();
            // The last argument grows by 0.17 per row, so the fourth row (index 3) gets 0.51.
            UiIdleFx.Add(halo.gameObject, UiIdleFx.Mode.Breathe, 0.7f, 0.3f, rowIndex * 0.17f);

            Button btn = item.transform.Find("ButtonChallenge").GetComponent<Button>();
            btn.onClick.RemoveAllListeners();
            // The row itself and its ButtonChallenge both run the same open action.
            btn.onClick.AddListener(() => open());

            // Rows start at zero scale and PopRow grows them, with the delay growing by 0.05 per
            // row.
            item.transform.localScale = Vector3.zero;
            StartCoroutine(ScrCommon.PopRow(item.transform, rowIndex * 0.05f));
            rowIndex++;
            rowY -= RowSpacing;
        }
        // Height equals rows times spacing. With the example above it is -100 - (-640) = 540.
        content.sizeDelta = new Vector2(content.sizeDelta.x, startY - rowY + 0);
    }

    void applyRankBadge(Image hat, TextMeshProUGUI number, Image glow, int rankNo)
    {
        // Ranks 1-5 show a hat and hide the number. Other ranks show the number, and 0 or below
        // shows "-".
        bool medal = rankNo >= 1 && rankNo <= 5;
        hat.gameObject.SetActive(medal);
        if (medal) hat.sprite = ScrCommon.LoadSprite("Images/rank/hat_" + rankNo);
        number.gameObject.SetActive(!medal);
        number.text = rankNo > 0 ? rankNo.ToString() : "-";

        bool top = rankNo >= 1 && rankNo <= 3;
        Color tint = topColor(rankNo);
        if (glow != null)
        {
            // The glow is shown only for ranks 1-3, tinted by topColor at alpha 0.85.
            glow.gameObject.SetActive(top);
            glow.sprite = UiShapes.Glow();
            glow.color = new Color(tint.r, tint.g, tint.b, 0.85f);
        }
    }

    static Color topColor(int rankNo)
    {
        // Rank 3 is bronze and rank 2 is silver. Every other value, 1 included, falls to gold, so
        // callers limit the range themselves.
        switch (rankNo)
        {
            case 3: return UiPalette.RankBronze;
            case 2: return UiPalette.RankSilver;
            default: return UiPalette.Gold;
        }
    }
    IEnumerator countUp(TextMeshProUGUI t, long target, string prefix, string format)
    {
        // Ease-out cubic over 0.6 s, where e = 1 - (1 - p)^3. At p = 0.5, e = 0.875, so a target
        // of 1000 shows 875.
        float dur = 0.6f, elapsed = 0f;
        while (elapsed < dur)
        {
            elapsed += Time.deltaTime;
            float e = 1f - Mathf.Pow(1f - Mathf.Clamp01(elapsed / dur), 3f);
            t.text = prefix + ((long)(target * e)).ToString(format);
            yield return null;
        }
        // Writes the exact target, since the truncating cast can leave the last frame short of it.
        t.text = prefix + target.ToString(format);
    }

    void openDetail(DataRow row)
    {
        txtDetailName.text = rowName(row);
        // Kept for the report title in onBattle3Click.
        targetName = rowName(row);
        txtDetailLv.text = rowLv(row);
        for (int n = 0; n < imgDetailNinja.Length; n++) setNinjaImage(imgDetailNinja[n], row, n + 1, true);
        // The reward row is the value text's parent, so hiding it also hides its label.
        GameObject rewardRow = txtDetailValue.transform.parent.gameObject;

        // stop a running count-up before starting another
        if (detailCount != null) StopCoroutine(detailCount);
        // Cleared so that guild mode, which starts no count-up, leaves no stale handle.
        detailCount = null;
        if (isGuildMode)
        {
            // guild fights show no badge or reward
            imgDetailBadge.gameObject.SetActive(false);
            imgDetailBurst.gameObject.SetActive(false);
            rewardRow.SetActive(false);
            txtDetailHint.text = Lang.T("Guild: ") + row["GuildName"];
        }
        else if (isPlunderMode)
        {
            imgDetailBadge.gameObject.SetActive(true);
            imgDetailBadge.sprite = sprChest;
            // Plunder always uses a gold burst.
            detail.SetBurst(UiPalette.Gold);
            rewardRow.SetActive(true);
            // Counts from 0 up to the row's Gold with group separators.
            detailCount = StartCoroutine(countUp(txtDetailValue, num(row["Gold"]), "", "N0"));
            txtDetailHint.text = Lang.T("Win to plunder their Gold!");
        }
        else
        {
            // ranks 1-5 show their hat, the rest the medal
            int rankNo = int.Parse(row["RankNo"].ToString());
            imgDetailBadge.gameObject.SetActive(true);
            imgDetailBadge.sprite = rankNo >= 1 && rankNo <= 5 ? ScrCommon.LoadSprite("Images/rank/hat_" + rankNo) : sprMedal;
            // topColor is not limited by range here, so for example rank 10 gets gold.
            detail.SetBurst(topColor(rankNo)); // same gold/silver/bronze tint the rank rows use
            rewardRow.SetActive(true);
            // Rank 12 counts "#0" up to "#12".
            detailCount = StartCoroutine(countUp(txtDetailValue, rankNo, "#", "0"));
            txtDetailHint.text = string.Format(Lang.T("Win to take rank #{0}"), rankNo);
        }
        // Visiting needs a non-guild mode, a non-bot row and a non-null UserId column.
        bool canVisit = !isGuildMode && !isBot(row) && row.Table.Columns.Contains("UserId") && row["UserId"] != System.DBNull.Value;
        btnDetailVisit.gameObject.SetActive(canVisit);
        // Cleared on every open so the button only visits the current target.
        btnDetailVisit.onClick.RemoveAllListeners();
        if (canVisit)
        {
            int visitId = int.Parse(row["UserId"].ToString());
            string visitName = rowName(row);
            btnDetailVisit.onClick.AddListener(() => ScrTeam.OpenVisit(visitId, visitName));
        }
        // Passes whether the visit button shows and whether the mode is plunder or guild.
        detail.Layout(canVisit, isPlunderMode || isGuildMode);
        detail.Open();
    }

    static bool isBot(DataRow row)
    {
        // A missing column or a null value counts as not a bot.
        if (!row.Table.Columns.Contains("IsBot") || row["IsBot"] == System.DBNull.Value) return false;
        string b = row["IsBot"].ToString().ToLower();
        // Bool values print as "True", which becomes "true" after ToLower. Numeric 1 prints as
        // "1".
        return b == "true" || b == "1";
    }

    static string rowName(DataRow row)
    {
        // Null or empty names show "-".
        return row["Name"] != System.DBNull.Value && !string.IsNullOrEmpty(row["Name"].ToString()) ? row["Name"].ToString() : "-";
    }

    static string rowLv(DataRow row)
    {
        // A null level gives an empty string rather than "Lv.".
        return row["Lv"] != System.DBNull.Value ? Lang.T("Lv.") + row["Lv"] : "";
    }

    static long num(object v)
    {
        // Null, DBNull and unparsable values all give 0, so callers never throw on a bad number.
        if (v == null || v == System.DBNull.Value) return 0;
        long o;
        return long.TryParse(v.ToString(), out o) ? o : 0;
    }

    static TextMeshProUGUI txt(GameObject item, string path) { return item.transform.Find(path).GetComponent<TextMeshProUGUI>(); }

    // null when no emblem is set
    static Sprite emblemSprite(object img)
    {
        // Null, DBNull and empty values give null. Otherwise "ninja/" becomes "ninja/head/", so
        // "ninja/a" loads "Images/ninja/head/a".
        if (img == null || img == System.DBNull.Value || img.ToString() == "") return null;
        return ScrCommon.LoadSprite("Images/" + img.ToString().Replace("ninja/", "ninja/head/"));
    }

    /// <summary>
    /// Builds its own rows instead of using buildRows: 210 spacing, no pop-in and no
    /// ButtonChallenge wiring, with only the row click active.
    /// </summary>
    IEnumerator loadGuildBattle()
    {
        DataSet ds = null;
        yield return Connect.Exec4("EXECUTE dbo.P3GuildBattleList",
            d => ds = d);
        // Table 0 is required. Member rows are drawn only when a second table exists, but old rows
        // are cleared either way.
        if (ds == null || ds.Tables.Count < 1) yield break;

        // table 0 = my guild (GuildRank, GuildName, EmblemImg)
        DataTable me = ds.Tables[0];
        if (txtMyRank != null)
        {
            // A missing row counts as a null rank and shows "-".
            object guildRank = me.Rows.Count > 0 ? me.Rows[0]["GuildRank"] : System.DBNull.Value;
            txtMyRank.text = Lang.T("Guild Rank: ") + (guildRank == System.DBNull.Value ? "-" : guildRank.ToString());
        }
        if (txtGuildName != null)
        {
            object myGuildName = me.Rows.Count > 0 ? me.Rows[0]["GuildName"] : System.DBNull.Value;
            txtGuildName.text = myGuildName == System.DBNull.Value ? "-" : myGuildName.ToString();
        }
        if (imgMyGuildEmblem != null)
        {
            Sprite mySprite = emblemSprite(me.Rows.Count > 0 && me.Columns.Contains("EmblemImg") ? me.Rows[0]["EmblemImg"] : null);
            imgMyGuildEmblem.sprite = mySprite;
            // The emblem is hidden when no sprite results.
            imgMyGuildEmblem.gameObject.SetActive(mySprite != null);
        }

        // table 1 = the guild members to fight
        const float rowSpacing = 210f;
        RectTransform template = rootRowGuild.GetComponent<RectTransform>();
        float startY = template.anchoredPosition.y;
        float rowY = startY;
        // Child 0 is the template and is kept, as in buildRows.
        for (int i = contentGuildBattle.childCount - 1; i >= 1; i--) Destroy(contentGuildBattle.GetChild(i).gameObject);
        if (ds.Tables.Count >= 2)
        {
            foreach (DataRow row in ds.Tables[1].Rows)
            {
                int userId = int.Parse(row["UserId"].ToString());
                string name = rowName(row);
                GameObject item = Instantiate(rootRowGuild, contentGuildBattle);
                item.SetActive(true);
                item.GetComponent<RectTransform>().anchoredPosition = new Vector2(template.anchoredPosition.x, rowY);
                item.transform.Find("TextName").GetComponent<TextMeshProUGUI>().text = Lang.T("Name: ") + name;
                item.transform.Find("TextLv").GetComponent<TextMeshProUGUI>().text = Lang.T("Lv: ") + row["Lv"];
                item.transform.Find("TextVip").GetComponent<TextMeshProUGUI>().text = Lang.T("Guild: ") + row["GuildName"];
                // The rank text is blanked on every guild row.
                item.transform.Find("TextRank").GetComponent<TextMeshProUGUI>().text = "";
                Transform emblemTr = item.transform.Find("ImageGuildEmblem");   // the member's guild emblem
                if (emblemTr != null)
                {
                    Sprite mateSprite = emblemSprite(row.Table.Columns.Contains("GuildEmblemImg") ? row["GuildEmblemImg"] : null);
                    emblemTr.GetComponent<Image>().sprite = mateSprite;
                    emblemTr.gameObject.SetActive(mateSprite != null);
                }
                setNinjaImages(item, row);
                DataRow captured = row;
                Button itemButton = item.GetComponent<Button>();
                itemButton.onClick.RemoveAllListeners();
                // Sets the target before openDetail, matching the order used in buildRows.
                itemButton.onClick.AddListener(() => { targetUserId = userId; openDetail(captured); });
                rowY -= rowSpacing;
            }
        }
        contentGuildBattle.sizeDelta = new Vector2(contentGuildBattle.sizeDelta.x, startY - rowY + 0);
    }

    void onBattle3Click()
    {
        panelDetail.SetActive(false);
        int target = targetUserId;      // captured — the callback can land well after onBattle3Click has returned
        // The mode is captured for the same reason, so the completion reloads the list the battle
        // came from.
        bool guild = isGuildMode;
        // Passes the title, the target name, a call factory chosen by mode, an error mapper
        // through battleError and Lang.T, and a completion that refreshes BP and the list.
        UiBattleReport.Run3(this, guild ? Lang.T("Guild Battle") : Lang.T("Plunder"), targetName,
            cb => guild ? Connect.GuildBattle(target, cb) : Connect.PlunderBattle(target, cb),
            err => Lang.T(battleError(err)),
            () => { showBP(); StartCoroutine(guild ? loadGuildBattle() : loadPlunder()); });
    }

    static string battleError(string err)
    {
        // Maps server codes to English text that callers pass through Lang.T. Unknown or empty
        // codes give "Battle failed!".
        switch (err)
        {
            case "NoBP": return "Not enough BP!";
            case "NoEnergy": return "Not enough Energy!";
            case "NoNinja": return "Team has no ninja!";
            case "NoTarget": return "Target not available!";
            case "PlunderLimit": return "Already plundered this target's Gold limit today!";
            case "GuildLimit": return "Already fought this target 3 times today!";
            case "NoGold": return "Target has no Gold!";
            default: return "Battle failed!";
        }
    }

    IEnumerator startBattle()
    {
        panelDetail.SetActive(false);
        // The loading image stays on through a successful start and is turned off only on failure
        // or in onBattleClosed.
        if (imageLoading != null) imageLoading.SetActive(true);

        DataRow drBattle = null;
        // Guild is checked before plunder, and rank mode sends targetRankNo instead of a user id.
        if (isGuildMode) yield return Connect.GuildBattle(targetUserId,
            dr => drBattle = dr);
        else if (isPlunderMode) yield return Connect.PlunderBattle(targetUserId,
            dr => drBattle = dr);
        else yield return Connect.RankBattle(targetRankNo,
            dr => drBattle = dr);

        // Failure is either no row or a non-null Error column.
        if (drBattle == null || drBattle["Error"] != System.DBNull.Value)
        {
            if (imageLoading != null) imageLoading.SetActive(false);
            string err = drBattle != null && drBattle["Error"] != System.DBNull.Value ? drBattle["Error"].ToString() : "";
            // NoBP opens the stamina popup, whose callback reruns startBattle from the top. No
            // notice is shown.
            if (err == "NoBP") { UiStaminaPopup.Show(this, true, 1, () => StartCoroutine(ScrCommon.Guarded(this, startBattle()))); yield break; }
            yield return notice(Lang.T(battleError(err)));
            yield break;
        }

        int bp;
        // Lowers the local BP by one and never below zero, so "3" becomes "2" and "0" stays "0". A
        // non-integer value is left unchanged.
        if (int.TryParse(ScrMain.strBP, out bp)) ScrMain.strBP = Mathf.Max(0, bp - 1).ToString();
        ScrMain.needReload = true;
        showBP();
        // Id must parse as an int, otherwise this throws after BP has already been reduced.
        BattleContext.IdGame = int.Parse(drBattle["Id"].ToString());
        // Set before the scene loads so the replay can call back into this menu.
        BattleContext.OnClose = onBattleClosed;
        // the replay scene loads on top of this one and calls OnClose when it closes
        UnityEngine.SceneManagement.SceneManager.LoadScene("SceneReplay_9vs9", UnityEngine.SceneManagement.LoadSceneMode.Additive);
    }

    // lays out the three portraits 100 apart, each with its frame
    void setNinjaImages(GameObject item, DataRow row)
    {
        // Slot 1 keeps its current x, and slots 2 and 3 follow at +100 and +200. For example, 50
        // gives 50, 150 and 250.
        float x = ((RectTransform)item.transform.Find("ImageNinja1")).anchoredPosition.x;
        for (int i = 1; i <= 3; i++)
        {
            Image img = item.transform.Find("ImageNinja" + i).GetComponent<Image>();
            Vector2 pos = new Vector2(x + (i - 1) * 100f, img.rectTransform.anchoredPosition.y);
            img.rectTransform.anchoredPosition = pos;
            // Row portraits are fitted at 88. setNinjaImage with big=false does not refit them.
            UiNinjaCard.Fit(img, 88f);

            // frame over the portrait, if the row has one
            Transform frameTr = item.transform.Find("Slot" + i);
            if (frameTr != null)
            {
                RectTransform rt = (RectTransform)frameTr;
                rt.anchoredPosition = pos;
                // The frame sits at the portrait's position as a 96-square.
                rt.sizeDelta = Vector2.one * 96f;
            }

            setNinjaImage(img, row, i, false);
        }
    }

    // an empty slot hides its portrait
    void setNinjaImage(Image img, DataRow row, int slot, bool big)
    {
        // Img1-Img3 are read directly and throw if the column is missing, while Star and Tier go
        // through col and fall back to 0.
        object v = row["Img" + slot];
        if (v == null || v == System.DBNull.Value) { img.gameObject.SetActive(false); return; }

        img.sprite = ScrCommon.LoadSprite("Images/" + v.ToString().Replace("ninja/", "ninja/head/"));
        img.gameObject.SetActive(true);
        int star = (int)num(col(row, "Star" + slot));
        int tier = (int)num(col(row, "Tier" + slot));
        // Detail portraits are refitted at 120.
        if (big) UiNinjaCard.Fit(img, 120f);
        UiCardSparks.ApplyFrame(img, star, tier, big, null, true);
    }

    static object col(DataRow row, string name)
    {
        // Returns null for a missing column, which num turns into 0.
        return row.Table.Columns.Contains(name) ? row[name] : null;
    }

    IEnumerator notice(string message)
    {
        // Shows the message for 2 and finishes once ScrCommon.Notice returns.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }

    string targetName = "";

    // The battle-replay scene closes back into this menu; reload the current list
    void onBattleClosed()
    {
        // The loading image from startBattle is cleared, then guild is checked before plunder,
        // with rank as the default list to reload.
        if (imageLoading != null) imageLoading.SetActive(false);
        if (isGuildMode)
        {
            StartCoroutine(loadGuildBattle());
            return;
        }
        if (isPlunderMode)
        {
            StartCoroutine(loadPlunder());
            return;
        }
        StartCoroutine(loadRank());
    }
}

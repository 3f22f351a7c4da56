/*
 * Runs a guild screen with member, request, settings, boss and search tabs, a header that shows
 * guild level and emblem, and an emblem picker. Each tab opens through showTab, which records
 * currentTab, refreshes the header and role data, and toggles the panels. A loader coroutine then
 * fetches rows from the server through ConnectSv and rebuilds a scroll list by cloning a hidden
 * template. Role state (dtHasGuild, isLeader, myRole), filled by refreshGuildInfo, decides which
 * tabs and buttons appear. Confirmations share one yes/no panel: openYesNo stores a code in
 * yesNoAction, and the confirm listener wired in Start maps that code to a coroutine.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ScrGuild : MonoBehaviour
{
    /// <summary>
    /// Each tab has two buttons: the plain one (btnBoss) and the selected look (btnBoss0).
    /// applyTabButtons shows exactly one of the pair, depending on whether the tab is current.
    /// </summary>
    public GameObject btnBoss, btnBoss0;
    public GameObject tabBoss;
    public Image imgBossBeast, imgBossHpFill;
    public GameObject objBossLv;
    public TextMeshProUGUI txtBossName, txtBossLv, txtBossHp, txtBossInfo;
    public TextMeshProUGUI txtBossHits, txtBossDame, txtBossRankNo;
    public Button btnBossAttack;
    public Transform contentBossRank;
    public GameObject itemBossRank;
    public GameObject textEmptyBoss;
    /// <summary>
    /// Set from the server row by loadBossTab and drawn by showBossHp.
    /// </summary>
    long bossHp, bossMaxHp;
    /// <summary>
    /// Deadline in Time.time seconds for the next attack. Update counts down against it, and
    /// attackBoss refuses to call the server before it.
    /// </summary>
    float bossCooldownEndAt;
    /// <summary>
    /// The whole-second value last written to the attack button, so Update only rewrites the label
    /// when the number changes. Starting at -1 makes the first check differ from any real
    /// remainder.
    /// </summary>
    int lastCooldownShown = -1;
    /// <summary>
    /// Built after a successful attack but shown only once the replay closes, by afterBossBattle.
    /// An empty string means nothing is waiting.
    /// </summary>
    string pendingBossNotice = "";

    // === Emblem / custom icon ===
    public GameObject panelHeader;
    public Image imgHeaderExpFill;
    public Image imgHeaderIcon;
    public Button btnHeaderEmblem;
    public GameObject objHeaderEmblemEdit, objHeaderExp, objHeaderLv;
    public TextMeshProUGUI txtHeaderName, txtHeaderLv, txtHeaderExp, txtHeaderMeta;
    public Button btnHeaderCreate;
    /// <summary>
    /// Bumped by every refreshHeader call, so a reply that comes back after a newer request has
    /// started is dropped.
    /// </summary>
    int headerSeq;
    public GameObject panelEmblem;
    public Transform contentEmblem;
    public GameObject itemEmblem;
    public GameObject textEmptyEmblem;
    public Image imgEmblemPreview;
    public TextMeshProUGUI txtEmblemName, txtEmblemInfo;
    public Button btnEmblemAction, btnEmblemClose, btnEmblemAll, btnEmblemOwned;
    /// <summary>
    /// Fallback icon taken from the header at startup. It is used whenever an emblem has no image
    /// or its sprite fails to load.
    /// </summary>
    Sprite sprEmblemDefault;
    DataTable dtEmblems;
    /// <summary>
    /// The Ninja value of the highlighted emblem. Zero means nothing is chosen.
    /// </summary>
    int selectedEmblem;
    /// <summary>
    /// When true, the grid skips rows whose State is Buyable or Locked.
    /// </summary>
    bool emblemOnlyOwned;
    const int EmblemCols = 4;
    const float EmblemCell = 140f, EmblemGap = 14f;
    /// <summary>
    /// The order of these codes matters: buildEmblemGrid drops both buyable and locked rows with a
    /// single state &gt;= EmblemBuyable test.
    /// </summary>
    const int EmblemCurrent = 0, EmblemUnlocked = 1, EmblemBuyable = 2, EmblemLocked = 3;

    // === Tabs, lists and dialogs ===
    public GameObject textEmptyMember, textEmptyRequest, textEmptyGuild;
    /// <summary>
    /// Row height handed to buildRows for the member, request and search lists.
    /// </summary>
    const float RowHeight = 120f;
    const float RowGap = 8f;
    public Button btnInfo, btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public GameObject btnMember, btnRequest, btnSetting, btnGuild;
    public GameObject btnMember0, btnRequest0, btnSetting0, btnGuild0;
    public GameObject tabMember, tabRequest, tabSetting, tabGuild;
    public TMP_InputField inputFieldName;
    public Button btnEnter;
    public Button btnCreateGuild;
    public Transform contentGuildList;
    public GameObject itemGuild;
    public GameObject panelCreateGuild;
    public Button imageClose;
    public TMP_InputField inputFieldGuildName;
    public Button btnCreateConfirm;
    public TextMeshProUGUI textErrorCreateGuild;
    public GameObject panelYesNoGuild;
    public TextMeshProUGUI txtYesNoGuild;
    public Button btnYesNoConfirm, btnYesNoReject;
    public Transform contentMemberList;
    public GameObject itemMember;
    public GameObject panelDetail;
    public Button btnDetailClose, btnDetailMail, btnDetailBattle, btnDetailDelete, btnDetailAddFriend;
    public Button btnDetailRole, btnDetailTransfer, btnDetailChat;
    public Image imgDetailAvatar;
    public Sprite sprYesNormal, sprYesDanger;
    public TextMeshProUGUI txtDetailName, txtDetailRole;
    public GameObject panelMail;
    public Button btnMailClose, btnMailSend;
    public TMP_InputField inputFieldMailContent;
    public GameObject imageLoading;
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;
    public Transform contentRequestList;
    public GameObject itemRequest;
    public Button btnRenameGuild, btnDeleteGuild, btnLeaveGuild;
    public GameObject panelRenameGuild;
    public Button imageCloseRename;
    public TMP_InputField inputFieldRenameGuild;
    public Button btnRenameConfirm;
    public TextMeshProUGUI textErrorRenameGuild;
    public Button btnDonate1, btnDonate2, btnDonate3;
    /// <summary>
    /// Code from 1 to 8 written by openYesNo. The confirm listener in Start reads it to pick
    /// createGuild, kickMember, renameGuild, deleteGuild, leaveGuild, transferLeader, setDeputy or
    /// buyEmblem.
    /// </summary>
    int yesNoAction;
    /// <summary>
    /// Set when a member row is opened. It is the target of mail, battle, friend, kick, role and
    /// transfer calls.
    /// </summary>
    int selectedUserId;
    bool isLeader;
    /// <summary>
    /// Role of the member shown in the detail panel. setDeputy flips it: a deputy is demoted,
    /// anyone else is promoted.
    /// </summary>
    int selectedRole;

    void initEmblem()
    {
        // The sprite must be captured here, before refreshHeader ever replaces it, or the default
        // would be lost.
        if (imgHeaderIcon != null) sprEmblemDefault = imgHeaderIcon.sprite;
        if (btnHeaderEmblem != null)
            btnHeaderEmblem.onClick.AddListener(delegate { if (isLeader) openEmblemPanel(); });
        if (btnEmblemClose != null)
            btnEmblemClose.onClick.AddListener(delegate { panelEmblem.SetActive(false); });
        if (btnEmblemAll != null)
            btnEmblemAll.onClick.AddListener(delegate { emblemOnlyOwned = false; buildEmblemGrid(); });
        if (btnEmblemOwned != null)
            btnEmblemOwned.onClick.AddListener(delegate { emblemOnlyOwned = true; buildEmblemGrid(); });
        if (btnEmblemAction != null)
            btnEmblemAction.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, emblemAction())); });
    }

    /// <summary>
    /// Falls back to the default sprite for null, DBNull or empty input, and when loading fails.
    /// Every "ninja/" in the path is rewritten to "ninja/head/", so "ninja/fox" loads
    /// "Images/ninja/head/fox".
    /// </summary>
    Sprite emblemSprite(object img)
    {
        if (img == null || img == DBNull.Value || img.ToString() == "") return sprEmblemDefault;
        Sprite spr = ScrCommon.LoadSprite("Images/" + img.ToString().Replace("ninja/", "ninja/head/"));
        return spr != null ? spr : sprEmblemDefault;
    }

    /// <summary>
    /// Returns null when the result set has no such column, which emblemSprite turns into the
    /// default icon.
    /// </summary>
    static object cell(DataRow row, string col)
    {
        return row.Table.Columns.Contains(col) ? row[col] : null;
    }

    void openEmblemPanel()
    {
        if (panelEmblem == null) return;
        panelEmblem.SetActive(true);
        StartCoroutine(loadEmblems());
    }

    /// <summary>
    /// The table is cleared before the request, so a failed load leaves an empty grid rather than
    /// stale rows.
    /// </summary>
    IEnumerator loadEmblems()
    {
        setLoading(true);
        dtEmblems = null;
        yield return ConnectSv.Connect.GuildEmblems(delegate (DataTable dt) { dtEmblems = dt; });
        setLoading(false);
        // keep the chosen design unless it is gone - otherwise fall back to the current one
        bool keep = false;
        // The current selection survives a reload only if some row still carries that Ninja value.
        if (dtEmblems != null)
            foreach (DataRow cr in dtEmblems.Rows)
                if ((int)num(cr, "Ninja") == selectedEmblem) keep = true;
        if (!keep)
        {
            // Fallback order when the selection is gone: the row whose State is EmblemCurrent,
            // then the first row, then 0 if the table is empty or missing.
            selectedEmblem = 0;
            if (dtEmblems != null)
                foreach (DataRow cr in dtEmblems.Rows)
                    if (num(cr, "State") == EmblemCurrent) { selectedEmblem = (int)num(cr, "Ninja"); break; }
            if (selectedEmblem == 0 && dtEmblems != null && dtEmblems.Rows.Count > 0)
                selectedEmblem = (int)num(dtEmblems.Rows[0], "Ninja");
        }
        buildEmblemGrid();
    }

    void buildEmblemGrid()
    {
        // Child 0 is the template itemEmblem and is kept. Every clone after it is destroyed before
        // the rebuild.
        for (int i = contentEmblem.childCount - 1; i >= 1; i--)
            Destroy(contentEmblem.GetChild(i).gameObject);
        // The template is switched on while clones are made and hidden again after the loop, so it
        // never shows as a cell of its own.
        itemEmblem.SetActive(true);
        int index = 0;
        if (dtEmblems != null)
        {
            foreach (DataRow row in dtEmblems.Rows)
            {
                int state = (int)num(row, "State");
                // Only Current and Unlocked rows pass the owned filter.
                if (emblemOnlyOwned && state >= EmblemBuyable) continue;

                GameObject item = Instantiate(itemEmblem, contentEmblem);
                item.SetActive(true);
                RectTransform rt = (RectTransform)item.transform;
                // Cells flow left to right, four per row, with a 154-unit pitch (cell 140 plus gap
                // 14). For example, index 5 lands in column 1, row 1: x = 14 + 154 = 168, y =
                // -168.
                rt.anchoredPosition = new Vector2(EmblemGap + (index % EmblemCols) * (EmblemCell + EmblemGap),
                    -(EmblemGap + (index / EmblemCols) * (EmblemCell + EmblemGap)));
                fillEmblemCell(item, row, state);
                index++;
            }
        }
        itemEmblem.SetActive(false);
        RectTransform content = (RectTransform)contentEmblem;
        // The content height fits whole rows. Five cells need 2 rows, so the height is 14 + 2 ×
        // 154 = 322; zero cells leave 14.
        content.sizeDelta = new Vector2(content.sizeDelta.x,
            EmblemGap + Mathf.CeilToInt(index / (float)EmblemCols) * (EmblemCell + EmblemGap));
        if (textEmptyEmblem != null)
        {
            textEmptyEmblem.SetActive(index == 0);
            if (index == 0)
                textEmptyEmblem.GetComponent<TextMeshProUGUI>().text = Lang.T("No emblem here yet");
        }
        // The preview is redrawn after every rebuild, so clicking a cell updates both the
        // highlight and the detail text.
        showEmblemSelection();
    }

    void fillEmblemCell(GameObject item, DataRow row, int state)
    {
        int design = (int)num(row, "Ninja");
        // Star is clamped to 1..6 before a frame sprite is requested, so a missing or zero Star
        // draws a 1-star frame.
        int star = Mathf.Clamp((int)num(row, "Star"), 1, 6);
        Image head = item.transform.Find("ImageHead").GetComponent<Image>();
        head.sprite = emblemSprite(row["Img"]);

        Image frame = item.transform.Find("ImageFrame").GetComponent<Image>();
        frame.sprite = UiNinjaCard.FrameSprite(star, 0);
        frame.enabled = frame.sprite != null;

        // Locked heads are tinted darker than buyable ones; owned and current heads keep full
        // colour.
        head.color = state == EmblemLocked ? new Color(0.4f, 0.4f, 0.4f, 1f)
            : state == EmblemBuyable ? new Color(0.78f, 0.78f, 0.78f, 1f) : Color.white;
        item.transform.Find("ImageLock").gameObject.SetActive(state == EmblemLocked);
        item.transform.Find("ImageCheck").gameObject.SetActive(state == EmblemCurrent);

        GameObject tag = item.transform.Find("ImageTag").gameObject;
        tag.SetActive(state == EmblemBuyable || state == EmblemLocked);
        // Buyable cells show the price with thousands separators. Other cells get "Lv." plus
        // UnlockLv, which is visible only on locked cells, because the tag is hidden for owned
        // ones.
        tag.transform.Find("TextTag").GetComponent<TextMeshProUGUI>().text = state == EmblemBuyable
            ? num(row, "Price").ToString("N0") : "Lv." + num(row, "UnlockLv");
        tag.transform.Find("ImageGem").gameObject.SetActive(state == EmblemBuyable);
        item.transform.Find("ImageSelect").gameObject.SetActive(design == selectedEmblem);

        Button btn = item.GetComponent<Button>();
        btn.onClick.RemoveAllListeners();
        // Listeners are cleared first because a template clone carries the template's handlers.
        // Selecting rebuilds the whole grid to move the ImageSelect marker.
        btn.onClick.AddListener(delegate { selectedEmblem = design; buildEmblemGrid(); });
    }

    void showEmblemSelection()
    {
        // Looks the selection up again in dtEmblems. When no row matches, the preview is hidden
        // and the action button disabled.
        DataRow found = null;
        if (dtEmblems != null)
            foreach (DataRow row in dtEmblems.Rows)
                if ((int)num(row, "Ninja") == selectedEmblem) { found = row; break; }
        if (found == null)
        {
            imgEmblemPreview.gameObject.SetActive(false);
            txtEmblemName.text = "";
            txtEmblemInfo.text = "";
            btnEmblemAction.interactable = false;
            return;
        }
        int state = (int)num(found, "State");
        long price = num(found, "Price");
        long unlockLv = num(found, "UnlockLv");
        imgEmblemPreview.sprite = emblemSprite(found["Img"]);
        imgEmblemPreview.gameObject.SetActive(imgEmblemPreview.sprite != null);
        UiCardSparks.ApplyFrame(imgEmblemPreview, (int)num(found, "Star"), (int)num(found, "Tier"), false, null, false);

        txtEmblemName.text = Lang.T(found["Name"].ToString());
        string info = state == EmblemBuyable
            ? Lang.T("Free at guild Lv.") + unlockLv + "  ·  " + Lang.T("or buy for ")
              + price.ToString("N0") + " " + Lang.T("Diamond")
            : state == EmblemUnlocked ? Lang.T("Unlocked")
            : state == EmblemCurrent ? Lang.T("In use")
            : Lang.T("Requires guild Lv.") + unlockLv;
        txtEmblemInfo.text = info;
        // Only Unlocked (use) and Buyable (buy) rows enable the button. Current and Locked rows
        // show a label but cannot be pressed.
        btnEmblemAction.interactable = state == EmblemUnlocked || state == EmblemBuyable;
        SetBtnText(btnEmblemAction, state == EmblemBuyable ? Lang.T("Buy") + " " + price.ToString("N0")
            : state == EmblemLocked ? Lang.T("Locked") : state == EmblemCurrent ? Lang.T("In use") : Lang.T("Use"));
    }

    /// <summary>
    /// A buyable emblem goes through the confirmation dialog with code 8, which later runs
    /// buyEmblem. An unlocked one is set directly, and any other state does nothing.
    /// </summary>
    IEnumerator emblemAction()
    {
        DataRow found = null;
        if (dtEmblems != null)
            foreach (DataRow row in dtEmblems.Rows)
                if ((int)num(row, "Ninja") == selectedEmblem) { found = row; break; }
        if (found == null) yield break;
        int state = (int)num(found, "State");
        if (state == EmblemBuyable)
        {
            openYesNo(8, "Buy emblem", string.Format(Lang.T("Buy this emblem for {0} Diamond?"),
                num(found, "Price").ToString("N0")), false);
            yield break;
        }
        if (state != EmblemUnlocked) yield break;
        yield return sendEmblem(false);
    }

    IEnumerator buyEmblem()
    {
        panelYesNoGuild.SetActive(false);
        yield return sendEmblem(true);
    }

    IEnumerator sendEmblem(bool buy)
    {
        DataRow dr = null;
        // The same callback shape serves both the buy and the set request; only the server call
        // differs.
        yield return buy
            ? ConnectSv.Connect.GuildEmblemBuy(selectedEmblem, delegate (DataRow d) { dr = d; })
            : ConnectSv.Connect.GuildEmblemSet(selectedEmblem, delegate (DataRow d) { dr = d; });
        // A missing row or missing Result column counts as "0", which lands in the generic failure
        // notice.
        string result = dr != null && dr.Table.Columns.Contains("Result") ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            StartCoroutine(notice(Lang.T(buy ? "Emblem purchased!" : "Emblem changed!")));
            // needReload is raised only after a purchase, since buying spends Diamond.
            if (buy) ScrMain.needReload = true;
            StartCoroutine(refreshHeader());
            // The emblem list is reloaded so states (Current, Unlocked) match the server after the
            // change.
            yield return loadEmblems();
        }
        else if (result == "3") StartCoroutine(notice(Lang.T("Not enough Diamond!")));
        else if (result == "2")
        {
            // Result "2" shows the "Unlocked" notice and reloads the list so the emblem's state
            // matches the server.
            StartCoroutine(notice(Lang.T("Unlocked")));
            yield return loadEmblems();
        }
        else if (result == "4") StartCoroutine(notice(Lang.T("Only the guild leader can do this!")));
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    void initHeader()
    {
        // initEmblem must run before the header is first refreshed, since it captures the default
        // icon.
        initEmblem();
        if (btnHeaderCreate != null)
            btnHeaderCreate.onClick.AddListener(delegate
            {
                inputFieldGuildName.text = "";
                textErrorCreateGuild.gameObject.SetActive(false);
                panelCreateGuild.SetActive(true);
            });
    }

    void Update()
    {
        // The countdown label only updates while the boss tab is visible and attacking is allowed.
        // When the button is disabled, it keeps the text set by loadBossTab.
        if (tabBoss == null || btnBossAttack == null || !tabBoss.activeSelf || !btnBossAttack.interactable) return;
        // Rounds the remainder up: 2.3 seconds left shows "Attack (3s)", and the label returns to
        // plain "Attack" only once the remainder reaches 0.
        int remain = Mathf.Max(0, Mathf.CeilToInt(bossCooldownEndAt - Time.time));
        if (remain == lastCooldownShown) return;
        lastCooldownShown = remain;
        SetBtnText(btnBossAttack, remain > 0 ? Lang.T("Attack") + " (" + remain + "s)" : Lang.T("Attack"));
    }

    void boss()
    {
        showTab(tabBoss);
        StartCoroutine(loadBossTab());
    }

    IEnumerator loadBossTab()
    {
        setLoading(true);
        DataRow info = null;
        // Any reply other than a row with Result "1" is treated as having no guild, and the tab is
        // blanked.
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P2GuildBossInfo", delegate (DataRow d) { info = d; });
        if (info == null || info["Result"].ToString() != "1")
        {
            setLoading(false);
            txtBossName.text = Lang.T("Join a guild first!");
            txtBossInfo.text = "";
            txtBossHp.text = "";
            if (objBossLv != null) objBossLv.SetActive(false);
            imgBossBeast.gameObject.SetActive(false);
            btnBossAttack.interactable = false;
            yield break;
        }
        // Missing or non-numeric columns read as 0 through num.
        long hits = num(info, "HitsPerDay"), hitsUsed = num(info, "HitsUsed");
        bool killed = num(info, "Killed") == 1;
        bossHp = num(info, "HP");
        bossMaxHp = num(info, "MaxHP");

        txtBossName.text = ScrCommon.ItemName(info["BeastName"].ToString());
        if (objBossLv != null) objBossLv.SetActive(true);
        txtBossLv.text = "Lv." + num(info, "GuildLv");
        imgBossBeast.sprite = ScrCommon.LoadSprite("Images/" + info["BeastImg"].ToString());
        imgBossBeast.gameObject.SetActive(imgBossBeast.sprite != null);
        showBossHp();

        long myRank = num(info, "MyRank");
        // Shows hits remaining over the daily total: HitsPerDay 5 and HitsUsed 2 give "3/5".
        txtBossHits.text = (hits - hitsUsed) + "/" + hits;
        txtBossDame.text = num(info, "Dame").ToString("N0");
        txtBossRankNo.text = myRank > 0 ? "#" + myRank : "-";

        long secs = num(info, "SecondsToReset");
        string kill = rewardText(info.Table.Columns.Contains("KillReward") ? info["KillReward"].ToString() : "");
        string top1 = rewardText(info.Table.Columns.Contains("Rank1Reward") ? info["Rank1Reward"].ToString() : "");
        // Formats the reset time as hours and two-digit minutes: 7384 seconds gives "2h03m".
        // Reward lines are appended only when their text is non-empty.
        txtBossInfo.text = Lang.T("Reset in ") + secs / 3600 + "h" + (secs % 3600 / 60).ToString("00") + "m"
            + (kill != "" ? "\n" + Lang.T("Kill reward: ") + kill : "")
            + (top1 != "" ? "   " + Lang.T("Top 1: ") + top1 : "");
        // The server sends the cooldown as seconds remaining; it becomes a local deadline measured
        // on Time.time.
        bossCooldownEndAt = Time.time + num(info, "CooldownRemain");
        // Attacking is allowed only while the boss is alive and hits remain. The label says which
        // of those two rules blocks it.
        btnBossAttack.interactable = !killed && hitsUsed < hits;
        SetBtnText(btnBossAttack, Lang.T(killed ? "Boss defeated!" : hitsUsed >= hits ? "No hits left today!" : "Attack"));

        DataTable rank = null;
        // The ranking is fetched after the info row, and the loading overlay stays up until both
        // have arrived.
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3GuildBossRank", delegate (DataTable dt) { rank = dt; });
        setLoading(false);
        buildRows(contentBossRank, itemBossRank, rank, delegate (DataRow row, GameObject item)
        {
            int no = int.Parse(row["RankNo"].ToString());
            bool me = row["IsMe"].ToString() == "1";
            Image medal = item.transform.Find("ImageMedal").GetComponent<Image>();
            TextMeshProUGUI rankText = item.transform.Find("TextRank").GetComponent<TextMeshProUGUI>();
            // Ranks 1 to 3 try a medal sprite named after the rank. If there is no medal, or
            // loading fails, the plain number is shown instead.
            medal.sprite = no <= 3 ? ScrCommon.LoadSprite("Images/rank/hat_" + no) : null;
            medal.gameObject.SetActive(medal.sprite != null);
            rankText.gameObject.SetActive(medal.sprite == null);
            rankText.text = no.ToString();
            txt(item, "TextName").text = row["Name"].ToString();
            txt(item, "TextDame").text = num(row, "Dame").ToString("N0");
            txt(item, "TextHits").text = Lang.T("Hits: ") + row["Hits"];
            if (me) markSelf(item);
        }, textEmptyBoss, Lang.T("No damage dealt yet"), 64f);
    }

    /// <summary>
    /// Parses "name|count" pairs separated by ';', translating each name. "Gold|500;Gem|2" becomes
    /// "Gold x500, Gem x2". Pairs with fewer than two fields are skipped, and empty input yields
    /// "".
    /// </summary>
    static string rewardText(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
        foreach (string p in raw.Split(';'))
        {
            string[] kv = p.Split('|');
            if (kv.Length >= 2) parts.Add(Lang.T(kv[0]) + " x" + kv[1]);
        }
        return string.Join(", ", parts);
    }

    void showBossHp()
    {
        // The fill fraction is clamped to 0..1. HP 2500 of 10000 gives 0.25, a bar anchored at 25%
        // width and the text "25%". A MaxHP of 0 shows an empty bar.
        float frac = bossMaxHp > 0 ? Mathf.Clamp01((float)bossHp / bossMaxHp) : 0f;
        if (imgBossHpFill != null)
            imgBossHpFill.rectTransform.anchorMax = new Vector2(frac, 1f);
        txtBossHp.text = bossHp.ToString("N0") + " / " + bossMaxHp.ToString("N0") + "  (" + Mathf.CeilToInt(frac * 100) + "%)";
    }

    IEnumerator attackBoss()
    {
        // The local cooldown check skips the server call while the countdown is still running.
        if (Time.time < bossCooldownEndAt)
        {
            StartCoroutine(notice(Lang.T("On Cooldown!")));
            yield break;
        }
        DataRow dr = null;
        yield return ConnectSv.Connect.GuildBossBattle(delegate (DataRow r) { dr = r; });
        // A missing reply ends the attack silently, with no notice.
        if (dr == null) yield break;
        string result = dr["Result"].ToString();
        if (result == "2")
        {
            // Result "2" means the server still has the attack on cooldown; its remaining seconds
            // reset the local deadline.
            bossCooldownEndAt = Time.time + num(dr, "CooldownRemain");
            StartCoroutine(notice(Lang.T("On Cooldown!")));
        }
        else if (result == "3")
        {
            StartCoroutine(notice(Lang.T("No hits left today!")));
            yield return loadBossTab();
        }
        else if (result == "4") StartCoroutine(notice(Lang.T("Join a guild first!")));
        else if (result == "5")
        {
            StartCoroutine(notice(Lang.T("Boss defeated!")));
            yield return loadBossTab();
        }
        else if (result != "1")
        {
            // Any other unknown code reads Error: "Busy" gets a retry message, and everything else
            // is reported as having no team.
            string err = dr["Error"] == DBNull.Value ? "" : dr["Error"].ToString();
            StartCoroutine(notice(Lang.T(err == "Busy" ? "Server busy, try again!" : "No Team!")));
        }
        else
        {
            long dame = num(dr, "Dame");
            bool killed = num(dr, "Killed") == 1;
            string drops = dr["Drops"] == DBNull.Value ? "" : dr["Drops"].ToString();
            // A kill shows "FINAL BLOW!" instead of the damage number. Guild EXP, a level-up line
            // and the drop list are appended, and the whole text waits in pendingBossNotice until
            // the replay closes.
            pendingBossNotice = Lang.T(killed ? "FINAL BLOW!" : "Damage: ") + (killed ? "" : dame.ToString("N0"))
                + "  +" + num(dr, "GuildExp") + " EXP"
                + (num(dr, "LevelUp") == 1 ? "\n" + Lang.T("Guild level up!") : "") + dropNames(drops);
            ScrMain.needReload = true;
            // BattleContext has to be filled before the replay scene is loaded additively. Its
            // OnClose hook brings control back to afterBossBattle.
            BattleContext.IdGame = int.Parse(dr["Id"].ToString());
            BattleContext.OpponentName = txtBossName.text;
            BattleContext.EndTitle = killed ? Lang.T("FINAL BLOW!") : "-" + dame.ToString("N0") + " HP";
            BattleContext.OnClose = delegate
            {
                StartCoroutine(afterBossBattle());
            };
            SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
        }
    }

    /// <summary>
    /// Drop entries need three '|' fields: the third is the name and the second the count.
    /// "x|3|Ore" becomes "\nOre x3". The leading newline is added only when at least one entry is
    /// parsed.
    /// </summary>
    static string dropNames(string drops)
    {
        if (string.IsNullOrEmpty(drops)) return "";
        System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
        foreach (string p in drops.Split(';'))
        {
            string[] f = p.Split('|');
            if (f.Length >= 3) parts.Add(Lang.T(f[2]) + " x" + f[1]);
        }
        return parts.Count == 0 ? "" : "\n" + string.Join(", ", parts);
    }

    IEnumerator afterBossBattle()
    {
        // The header and the boss tab reload, and the notice is shown only after the fresh tab is
        // drawn, so it sits over current numbers.
        StartCoroutine(refreshHeader());
        yield return loadBossTab();
        if (pendingBossNotice != "")
        {
            StartCoroutine(notice(pendingBossNotice));
            pendingBossNotice = "";
        }
    }

    IEnumerator refreshHeader()
    {
        if (panelHeader == null) yield break;
        // Sequence guard: if refresh 1 is still waiting when refresh 2 starts, headerSeq becomes
        // 2, and refresh 1 exits when its reply arrives.
        int seq = ++headerSeq;
        DataRow dr = null;
        yield return ConnectSv.Connect.GuildInfo(delegate (DataRow d) { dr = d; });
        if (seq != headerSeq) yield break; // a newer refresh superseded this one

        // The presence of an Lv column is what marks the reply as belonging to a player who has a
        // guild.
        bool hasGuild = dr != null && dr.Table.Columns.Contains("Lv");
        if (btnHeaderCreate != null) btnHeaderCreate.gameObject.SetActive(!hasGuild);
        if (objHeaderLv != null) objHeaderLv.SetActive(hasGuild);
        if (objHeaderExp != null) objHeaderExp.SetActive(hasGuild);
        if (txtHeaderMeta != null) txtHeaderMeta.gameObject.SetActive(hasGuild);
        // Only a leader who has a guild sees the emblem edit marker.
        if (objHeaderEmblemEdit != null) objHeaderEmblemEdit.SetActive(hasGuild && isLeader);

        if (!hasGuild)
        {
            if (imgHeaderIcon != null) imgHeaderIcon.sprite = sprEmblemDefault;
            txtHeaderName.text = Lang.T("No guild yet");
            yield break;
        }
        if (imgHeaderIcon != null) imgHeaderIcon.sprite = emblemSprite(cell(dr, "EmblemImg"));

        long exp = num(dr, "Exp"), expNext = num(dr, "ExpNext");
        txtHeaderName.text = dr["GuildName"].ToString();
        txtHeaderLv.text = "Lv." + num(dr, "Lv");
        if (imgHeaderExpFill != null)
            imgHeaderExpFill.rectTransform.anchorMax = new Vector2(expNext > 0 ? Mathf.Clamp01((float)exp / expNext) : 1f, 1f);
        txtHeaderExp.text = expNext > 0 ? exp.ToString("N0") + " / " + expNext.ToString("N0") : Lang.T("MAX");
        // Reads the member count from the "Menber" column as the server names it.
        txtHeaderMeta.text = Lang.T("Member: ") + num(dr, "Menber") + "/" + num(dr, "MaxMember")
            + "    " + Lang.T("Contribution: ") + num(dr, "Contribution").ToString("N0");
    }

    // === Roles: leader / deputy / member ===
    bool dtHasGuild;
    int myRole; // 0 member, 1 deputy, 2 leader
    /// <summary>
    /// Filled by refreshGuildInfo; it is 0 when the player has no guild.
    /// </summary>
    int guildLv;

    bool tabAllowed(GameObject tab)
    {
        // Without a guild only the search and request tabs are offered. With a guild, search is
        // hidden, requests need deputy or leader, and the member, settings and boss tabs stay
        // open.
        if (!dtHasGuild) return tab == tabGuild || tab == tabRequest;
        if (tab == tabGuild) return false;
        if (tab == tabRequest && myRole < 1) return false; // approving requests is for leader/deputy
        return true;
    }

    void applyTabButtons()
    {
        if (objHeaderEmblemEdit != null) objHeaderEmblemEdit.SetActive(dtHasGuild && isLeader);
        GameObject[] tabs = new GameObject[] { tabMember, tabRequest, tabSetting, tabBoss, tabGuild };
        GameObject[] tabNormal = new GameObject[] { btnMember, btnRequest, btnSetting, btnBoss, btnGuild };
        GameObject[] tabActive = new GameObject[] { btnMember0, btnRequest0, btnSetting0, btnBoss0, btnGuild0 };
        int visible = 0;
        for (int i = 0; i < tabs.Length; i++)
            if (tabs[i] != null && tabAllowed(tabs[i])) visible++;
        // Visible tab buttons share 688 units with 8-unit gaps, capped at 200 each. Four tabs get
        // (688 - 24) / 4 = 166 and fill the full 688; two tabs get 200 each for a total of 408.
        float width = visible <= 0 ? 128f : Mathf.Min(200f, (688f - (visible - 1) * 8f) / visible);
        float total = visible * width + (visible - 1) * 8f;
        int slot = 0;
        for (int i = 0; i < tabs.Length; i++)
        {
            bool allowed = tabs[i] != null && tabAllowed(tabs[i]);
            if (tabNormal[i] != null) tabNormal[i].SetActive(allowed && currentTab != tabs[i]);
            if (tabActive[i] != null) tabActive[i].SetActive(allowed && currentTab == tabs[i]);
            if (!allowed) continue;
            // Buttons are centred on x = 0. With four tabs of 166, slot 0 sits at -344 + 83 = -261
            // and each next slot is 174 further right.
            float x = -total / 2f + width / 2f + slot * (width + 8f);
            foreach (GameObject b in new GameObject[] { tabNormal[i], tabActive[i] })
            {
                if (b == null) continue;
                RectTransform rt = (RectTransform)b.transform;
                rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
                rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
            }
            slot++;
        }
    }

    IEnumerator refreshTabs()
    {
        // The role state is recorded before refreshGuildInfo overwrites it, so changes can be
        // detected afterwards.
        bool hadGuild = dtHasGuild;
        int role = myRole;
        yield return refreshGuildInfo();
        if (currentTab != null && !tabAllowed(currentTab))
        {
            // If the role change forbids the open tab, the view moves to members or search. That
            // path runs showTab, which lays out the buttons again.
            if (dtHasGuild) member(); else guildSearch(); // lost my post - leave that tab
            yield break;
        }
        // When nothing changed the tab buttons are left alone, avoiding a second layout pass.
        if (hadGuild != dtHasGuild || role != myRole) applyTabButtons();
    }

    // === Settings tab: rename / disband / leave / donate ===
    public GameObject[] cardDonate = new GameObject[3];
    /// <summary>
    /// Parallel arrays: index 0..2 matches donate option 1..3 and btnDonate1..3.
    /// </summary>
    public TextMeshProUGUI[] txtDonateTitle = new TextMeshProUGUI[3];
    public TextMeshProUGUI[] txtDonateSub = new TextMeshProUGUI[3];
    public TextMeshProUGUI[] txtDonateLeft = new TextMeshProUGUI[3];
    public TextMeshProUGUI txtDonateHeading;

    void setDonateVisible(bool on)
    {
        for (int i = 0; i < cardDonate.Length; i++)
            if (cardDonate[i] != null) cardDonate[i].SetActive(on);
        if (txtDonateHeading != null) txtDonateHeading.gameObject.SetActive(on);
    }

    IEnumerator loadSettingTab()
    {
        setLoading(true);
        // Role data must be fresh before the visibility checks below, since they read isLeader and
        // dtHasGuild.
        yield return refreshGuildInfo();

        // Rename and delete are for the leader only; everyone else can leave.
        btnRenameGuild.gameObject.SetActive(dtHasGuild && isLeader);
        btnDeleteGuild.gameObject.SetActive(dtHasGuild && isLeader);
        btnLeaveGuild.gameObject.SetActive(dtHasGuild && !isLeader);
        setDonateVisible(dtHasGuild);
        // The donate cards are filled only when the player belongs to a guild.
        if (dtHasGuild) yield return loadGuildDetail();

        setLoading(false);
    }

    // Donate options live in database, reload with the guild profile.
    IEnumerator loadGuildDetail()
    {
        // Fetches the guild profile again because donate costs and daily counters come back with
        // it. A reply carrying an Error column, or lacking Lv, leaves the cards as they were.
        DataRow dr = null;
        yield return ConnectSv.Connect.GuildInfo(delegate (DataRow d) { dr = d; });
        if (dr == null || dr.Table.Columns.Contains("Error") || !dr.Table.Columns.Contains("Lv")) yield break;

        Button[] btns = new Button[] { btnDonate1, btnDonate2, btnDonate3 };
        for (int i = 1; i <= btns.Length; i++)
        {
            // Options are read from columns D1 to D3. Any option whose button is missing, or whose
            // Left column is absent, is skipped.
            if (btns[i - 1] == null || !dr.Table.Columns.Contains("D" + i + "Left")) continue;
            long gold = num(dr, "D" + i + "CostGold");
            long dia = num(dr, "D" + i + "CostDiamond");
            long left = num(dr, "D" + i + "Left");
            long limit = num(dr, "D" + i + "Limit");

            if (txtDonateTitle[i - 1] != null)
                txtDonateTitle[i - 1].text = gold > 0 ? gold.ToString("N0") + " " + Lang.T("Gold") : dia.ToString("N0") + " " + Lang.T("Diamond");
            if (txtDonateSub[i - 1] != null)
                txtDonateSub[i - 1].text = "+" + num(dr, "D" + i + "Exp") + " EXP  ·  +" + num(dr, "D" + i + "Contribution") + " " + Lang.T("Contribution");
            if (txtDonateLeft[i - 1] != null)
            {
                txtDonateLeft[i - 1].text = left > 0 ? Lang.T("Left today: ") + left + "/" + limit : Lang.T("Donate limit reached today!");
                txtDonateLeft[i - 1].color = left > 0 ? UiPalette.SubOnDark : UiPalette.RedOnDark;
            }
            // Once the daily count left reaches 0, the card is greyed out and cannot be pressed.
            btns[i - 1].interactable = left > 0;
            Image bg = btns[i - 1].GetComponent<Image>();
            if (bg != null) bg.color = left > 0 ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f);
        }
    }

    // === Shared list builder (Member / Request / Browse tabs) ===
    void setLoading(bool on)
    {
        if (imageLoading != null) imageLoading.SetActive(on);
    }

    void buildRows(Transform content, GameObject template, DataTable dt, Action<DataRow, GameObject> fill, GameObject emptyText, string emptyMessage, float rowHeight = 120f)
    {
        // Child 0 of every list content is its template and stays. All clones after it are
        // destroyed before the rebuild.
        for (int i = content.childCount - 1; i >= 1; i--)
            Destroy(content.GetChild(i).gameObject);

        int rows = dt == null ? 0 : dt.Rows.Count;
        template.SetActive(true);
        // Rows start 8 units down and step by rowHeight + 8. Three rows of 120 sit at 8, 136 and
        // 264, and the final y of 392 becomes the content height; an empty table leaves 8.
        float y = 8f;
        if (dt != null)
        {
            foreach (DataRow row in dt.Rows)
            {
                GameObject item = Instantiate(template, content);
                item.SetActive(true);
                ((RectTransform)item.transform).anchoredPosition = new Vector2(0f, -y);
                // The caller's fill delegate sets texts and listeners on each clone while the row
                // data is in hand.
                fill(row, item);
                y += rowHeight + 8f;
            }
        }
        template.SetActive(false);

        RectTransform rect = (RectTransform)content;
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, Mathf.Max(y, 0f));

        if (emptyText != null)
        {
            // The empty-list text appears only when there are no rows, a null table included.
            emptyText.SetActive(rows == 0);
            if (rows == 0) emptyText.GetComponent<TextMeshProUGUI>().text = emptyMessage;
        }
    }

    static TextMeshProUGUI txt(GameObject item, string name)
    {
        // Expects the named child to exist on the row; it looks up by exact name.
        return item.transform.Find(name).GetComponent<TextMeshProUGUI>();
    }

    static void markSelf(GameObject item)
    {
        // Tints the row and its optional Inner child to mark the current player's own entry.
        item.GetComponent<Image>().color = new Color(1f, 0.92f, 0.55f, 1f);
        Transform inner = item.transform.Find("Inner");
        if (inner != null) inner.GetComponent<Image>().color = new Color(0.27f, 0.17f, 0.08f, 0.95f);
    }

    // === Search tab ===
    DataTable dtGuildList;

    IEnumerator loadGuildList(string name)
    {
        setLoading(true);
        dtGuildList = null;
        // An empty search string is sent as SQL NULL; any other text is passed through
        // ConnectSv.Sql.Str.
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3GuildList @Name = " + (string.IsNullOrEmpty(name) ? "NULL" : ConnectSv.Sql.Str(name)),
            delegate (DataTable dt) { dtGuildList = dt; });
        setLoading(false);
        buildGuildList();
    }

    void buildGuildList()
    {
        buildRows(contentGuildList, itemGuild, dtGuildList, delegate (DataRow row, GameObject item)
        {
            int guildId = int.Parse(row["Id"].ToString());
            long menber = num(row, "Menber");
            long max = num(row, "MaxMember");

            txt(item, "TextName").text = row["Name"].ToString();
            item.transform.Find("ImageEmblem").GetComponent<Image>().sprite = emblemSprite(cell(row, "EmblemImg"));
            txt(item, "TextSub").text = "Lv." + row["Lv"] + "  ·  " + Lang.T("Member: ") + menber + "/" + max
                + "  ·  " + Lang.T("Rank: ") + (row["Rank"] == DBNull.Value ? "-" : row["Rank"].ToString());

            bool canJoin = row["CanJoin"].ToString() == "1";
            Button btnJoin = item.transform.Find("ButtonJoinRequest").GetComponent<Button>();
            btnJoin.gameObject.SetActive(canJoin);
            btnJoin.onClick.RemoveAllListeners();
            // Each row's join button starts joinGuild with the row's guild id, its own button and
            // the row object, so a success can update that row in place.
            btnJoin.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, joinGuild(guildId, btnJoin, item))); });

            // Out-of-reach (and already-requested / full) rows show a flag instead of the button
            TextMeshProUGUI flag = txt(item, "TextFull");
            // A guild counts as full only when MaxMember is positive and members have reached it.
            // A MaxMember of 0 is never full.
            bool full = max > 0 && menber >= max;
            // The flag appears only for a player without a guild on a row they cannot join. It
            // reads "Full" when that follows from the counts, otherwise "Requested".
            flag.gameObject.SetActive(!canJoin && !dtHasGuild);
            flag.text = Lang.T(full ? "Full" : "Requested");
            flag.color = full ? UiPalette.RedOnDark : UiPalette.BlueOnDark;
        }, textEmptyGuild, Lang.T("No guild found"), RowHeight);
    }

    IEnumerator joinGuild(int guildId, Button btnJoin, GameObject item)
    {
        string result = null;
        // Result "1" means sent, "3" full and "4" too many pending requests; anything else is a
        // generic failure.
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1GuildRequestJoin @GuildId = " + guildId, delegate (string r) { result = r; });
        if (result == "1")
        {
            // They wait for the leader's answer now - reflect it right away
            btnJoin.gameObject.SetActive(false);
            // Updates the clicked row directly, without reloading the list, to show it as
            // requested.
            TextMeshProUGUI flag = txt(item, "TextFull");
            flag.text = Lang.T("Requested");
            flag.color = UiPalette.BlueOnDark;
            flag.gameObject.SetActive(true);
            StartCoroutine(notice(Lang.T("Request sent!")));
        }
        else if (result == "3") StartCoroutine(notice(Lang.T("Guild is full!")));
        else if (result == "4") StartCoroutine(notice(Lang.T("Too many pending requests!")));
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    // === Member tab ===
    DataTable dtMemberList;

    IEnumerator loadMemberList()
    {
        setLoading(true);
        // Cleared before the request, so a failed load draws the empty message instead of old
        // members.
        dtMemberList = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3GuildMemberList", delegate (DataTable dt) { dtMemberList = dt; });
        setLoading(false);
        buildMemberList();
    }

    void buildMemberList()
    {
        buildRows(contentMemberList, itemMember, dtMemberList, delegate (DataRow row, GameObject item)
        {
            int userId = int.Parse(row["Id"].ToString());
            // IsSelf is compared as lower-case "true", so a boolean column that prints as "True"
            // still matches.
            bool isSelf = row["IsSelf"] != DBNull.Value && row["IsSelf"].ToString().ToLower() == "true";
            // A null Role counts as 0, an ordinary member.
            int role = row["Role"] == DBNull.Value ? 0 : int.Parse(row["Role"].ToString());
            string name = row["Name"].ToString();

            txt(item, "TextName").text = name;
            txt(item, "TextSub").text = "Lv." + row["Lv"] + "  ·  VIP " + row["Vip"] + "  ·  " + Lang.T("Rank: ") + (row["RankNo"] == DBNull.Value ? "-" : row["RankNo"].ToString());
            txt(item, "TextContrib").text = num(row, "Contribution").ToString("N0");
            if (isSelf) markSelf(item);

            Image tag = item.transform.Find("ImageChip").GetComponent<Image>();
            TextMeshProUGUI tagText = tag.transform.Find("TextChip").GetComponent<TextMeshProUGUI>();
            // Leader and deputy chips are coloured with their title. For members the chip is
            // transparent and its text labels the contribution figure.
            tag.color = role == 2 ? UiPalette.Gold : role == 1 ? UiPalette.Blue : Color.clear;
            tagText.text = Lang.T(role == 2 ? "Leader" : role == 1 ? "Deputy" : "Contribution");
            tagText.color = role == 2 ? UiPalette.Ink : role == 1 ? Color.white : UiPalette.SubOnDark;

            Image avatar = item.transform.Find("ImageAvatar").GetComponent<Image>();
            object img = row["Img1"];
            // Star1 and Tier1 are optional columns; when missing or null, the frame gets 0 for
            // both.
            int star = row.Table.Columns.Contains("Star1") && row["Star1"] != DBNull.Value ? int.Parse(row["Star1"].ToString()) : 0;
            int tier = row.Table.Columns.Contains("Tier1") && row["Tier1"] != DBNull.Value ? int.Parse(row["Tier1"].ToString()) : 0;
            if (img == null || img == DBNull.Value)
                avatar.gameObject.SetActive(false);
            else
            {
                avatar.sprite = ScrCommon.LoadSprite("Images/" + img.ToString().Replace("ninja/", "ninja/head/"));
                avatar.gameObject.SetActive(avatar.sprite != null);
                UiNinjaCard.Fit(avatar, 88f);
                UiCardSparks.ApplyFrame(avatar, star, tier, false, null, true);
            }

            Button b = item.GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            // Only a sprite that loaded and is shown is passed on, so the detail panel hides its
            // avatar when the row had none.
            Sprite face = avatar.gameObject.activeSelf ? avatar.sprite : null;
            b.onClick.AddListener(delegate { showMemberDetail(userId, role, isSelf, name, face, star, tier); });
        }, textEmptyMember, Lang.T("Join a guild first!"), RowHeight);
    }

    // === Request tab ===
    DataTable dtRequestList;

    IEnumerator loadRequestList()
    {
        setLoading(true);
        dtRequestList = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3GuildRequestList", delegate (DataTable dt) { dtRequestList = dt; });
        setLoading(false);
        buildRequestList();
    }

    void buildRequestList()
    {
        // Journal: before joining it is send / pending / rejected, a leader sees the pending
        // list to approve or turn away, and after joining it shows the answer that was given.
        string emptyText = !dtHasGuild ? Lang.T("You have not sent any request")
            : myRole >= 1 ? Lang.T("No pending requests") : Lang.T("Only the leader and deputies can review requests");
        buildRows(contentRequestList, itemRequest, dtRequestList, delegate (DataRow row, GameObject item)
        {
            int mode = int.Parse(row["Mode"].ToString());
            int guildId = int.Parse(row["GuildId"].ToString());
            int userId = int.Parse(row["UserId"].ToString());
            // Mode 2 rows are incoming requests for a leader or deputy to judge. Any other mode is
            // the player's own outgoing request.
            bool incoming = mode == 2;
            // Only outgoing rows can be marked rejected. Such rows get a resend button; every
            // outgoing row can be cancelled.
            bool rejected = !incoming && row["IsReject"] != DBNull.Value && row["IsReject"].ToString() == "1";

            txt(item, "TextName").text = row["Name"].ToString();
            string sub = "Lv." + row["Lv"];
            if (!incoming)
                sub += "  ·  " + (rejected ? "<color=#ff8c80>" + Lang.T("Rejected") + "</color>" : "<color=#8ccbff>" + Lang.T("Pending") + "</color>");
            txt(item, "TextSub").text = sub;

            Button btnConfirm = item.transform.Find("ButtonConfirm").GetComponent<Button>();
            Button btnReject = item.transform.Find("ButtonReject").GetComponent<Button>();
            Button btnResend = item.transform.Find("ButtonResend").GetComponent<Button>();
            Button btnCancel = item.transform.Find("ButtonCancel").GetComponent<Button>();
            btnConfirm.gameObject.SetActive(incoming);
            btnReject.gameObject.SetActive(incoming);
            btnResend.gameObject.SetActive(rejected);
            btnCancel.gameObject.SetActive(!incoming);

            // The row object is handed to each action coroutine along with the ids read from this
            // row.
            GameObject itemCaptured = item;
            btnConfirm.onClick.RemoveAllListeners();
            btnConfirm.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, acceptMember(userId, itemCaptured))); });
            btnReject.onClick.RemoveAllListeners();
            btnReject.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, rejectRequest(userId, itemCaptured))); });
            btnResend.onClick.RemoveAllListeners();
            btnResend.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, resendRequest(guildId))); });
            btnCancel.onClick.RemoveAllListeners();
            btnCancel.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, cancelRequest(guildId, itemCaptured))); });
        }, textEmptyRequest, emptyText, RowHeight);
    }

    void Start()
    {
        StartCoroutine(ConnectSv.Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh")); // settle finished clan battles
        if (btnInfo != null && panelInfo != null)
        {
            btnInfo.onClick.AddListener(delegate { panelInfo.SetActive(true); });
            if (btnCloseInfo != null) btnCloseInfo.onClick.AddListener(delegate { panelInfo.SetActive(false); });
            panelInfo.SetActive(false);
            // The help text is translated as one block and handed to UiInfoPopup together with its
            // markup tags.
            UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
                "[h]Guild[/h]\n" +
                "[*] Create a guild for [y]3000 Diamond[/], or send a request to join - [r]the leader must approve[/]\n" +
                "[*] [b]Donate[/] Gold or Diamond (daily limit) to raise guild EXP and your contribution\n" +
                "[*] Fight the [b]Guild Boss[/] and guild battles together for [g]rewards[/]\n" +
                "[*] Chat with members in the Guild channel"));
        }
        btnMember.GetComponent<Button>().onClick.AddListener(delegate { member(); });
        btnRequest.GetComponent<Button>().onClick.AddListener(delegate { request(); });
        btnSetting.GetComponent<Button>().onClick.AddListener(delegate { setting(); });
        btnGuild.GetComponent<Button>().onClick.AddListener(delegate { guildSearch(); });

        if (btnBoss != null) btnBoss.GetComponent<Button>().onClick.AddListener(delegate { boss(); });
        if (btnBossAttack != null) btnBossAttack.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, attackBoss())); });


        // Searching uses the current input text; an empty field lists without a name filter.
        btnEnter.onClick.AddListener(delegate { StartCoroutine(loadGuildList(inputFieldName.text)); });

        btnCreateGuild.onClick.AddListener(delegate
        {
            inputFieldGuildName.text = "";
            textErrorCreateGuild.gameObject.SetActive(false);
            panelCreateGuild.SetActive(true);
        });
        imageClose.onClick.AddListener(delegate { panelCreateGuild.SetActive(false); });
        btnCreateConfirm.onClick.AddListener(delegate
        {
            // A blank or whitespace-only name stops here and never reaches the confirmation step.
            if (inputFieldGuildName.text.Trim() == "")
            {
                textErrorCreateGuild.text = Lang.T("Please enter Guild name!");
                textErrorCreateGuild.gameObject.SetActive(true);
                return;
            }
            textErrorCreateGuild.gameObject.SetActive(false);
            openYesNo(1, "Create Guild", "Use 3000 Diamond to create Guild?", false);
        });
        // Confirm picks the coroutine for the code openYesNo stored. An unknown code starts
        // nothing and leaves the dialog open.
        btnYesNoConfirm.onClick.AddListener(delegate
        {
            IEnumerator action = null;
            if (yesNoAction == 1) action = createGuild();
            else if (yesNoAction == 2) action = kickMember();
            else if (yesNoAction == 3) action = renameGuild();
            else if (yesNoAction == 4) action = deleteGuild();
            else if (yesNoAction == 5) action = leaveGuild();
            else if (yesNoAction == 6) action = transferLeader();
            else if (yesNoAction == 7) action = setDeputy();
            else if (yesNoAction == 8) action = buyEmblem();
            // Each chosen action runs wrapped in ScrCommon.Guarded; most of them close the dialog
            // as their first step.
            if (action != null) StartCoroutine(ScrCommon.Guarded(this, action));
        });
        btnYesNoReject.onClick.AddListener(delegate { panelYesNoGuild.SetActive(false); });
        // The dialog button labels are translated once here, not on every openYesNo.
        btnYesNoConfirm.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = Lang.T("Yes");
        btnYesNoReject.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = Lang.T("No");
        btnRenameGuild.onClick.AddListener(delegate
        {
            inputFieldRenameGuild.text = "";
            textErrorRenameGuild.gameObject.SetActive(false);
            panelRenameGuild.SetActive(true);
        });
        imageCloseRename.onClick.AddListener(delegate { panelRenameGuild.SetActive(false); });
        btnRenameConfirm.onClick.AddListener(delegate
        {
            if (inputFieldRenameGuild.text.Trim() == "")
            {
                textErrorRenameGuild.text = Lang.T("Please enter Guild name!");
                textErrorRenameGuild.gameObject.SetActive(true);
                return;
            }
            textErrorRenameGuild.gameObject.SetActive(false);
            openYesNo(3, "Rename Guild", "Use 1000 Diamond to rename Guild?", false);
        });
        btnDeleteGuild.onClick.AddListener(delegate { openYesNo(4, "Delete Guild", "Delete Guild? All members will leave.", true); });
        btnLeaveGuild.onClick.AddListener(delegate { openYesNo(5, "Leave Guild", "Leave Guild?", true); });
        if (btnDonate1 != null) btnDonate1.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, donate(1))); });
        if (btnDonate2 != null) btnDonate2.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, donate(2))); });
        if (btnDonate3 != null) btnDonate3.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, donate(3))); });
        btnDetailClose.onClick.AddListener(delegate { panelDetail.SetActive(false); });
        btnDetailMail.onClick.AddListener(delegate
        {
            inputFieldMailContent.text = "";
            panelMail.SetActive(true);
        });
        btnMailClose.onClick.AddListener(delegate { panelMail.SetActive(false); });
        btnMailSend.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, sendMail())); });
        btnDetailBattle.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, startBattle())); });
        if (btnDetailChat != null)
            btnDetailChat.onClick.AddListener(delegate
            {
                panelDetail.SetActive(false);
                ScrChat.Open(3, selectedUserId, selectedName);
            });
        btnDetailAddFriend.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, addFriend())); });
        btnDetailDelete.onClick.AddListener(delegate { openYesNo(2, "Kick", "Remove this member from Guild?", true); });
        if (btnDetailRole != null)
            btnDetailRole.onClick.AddListener(delegate
            {
                openYesNo(7, selectedRole == 1 ? "Remove Deputy" : "Make Deputy", selectedRole == 1 ? "Remove Deputy rank?" : "Make this member Deputy?", false);
            });
        if (btnDetailTransfer != null)
            btnDetailTransfer.onClick.AddListener(delegate { openYesNo(6, "Transfer Leader", "Transfer Leader to this member?", false); });
        // Templates are cloned per row and only shown while the list is building
        itemGuild.SetActive(false);
        itemMember.SetActive(false);
        itemRequest.SetActive(false);
        // initHeader runs after the other listeners and before init, so the default emblem is
        // captured before the first header refresh.
        initHeader();

        // init waits for guild info before choosing the first tab.
        StartCoroutine(init());
    }

    IEnumerator init()
    {
        yield return refreshGuildInfo();
        // no guild yet: nothing to show in the member list, go straight to finding one
        if (!dtHasGuild) guildSearch(); else member();
    }

    IEnumerator refreshGuildInfo()
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P2MyGuildInfo", delegate (DataRow d) { dr = d; });
        // A null reply, or a null GuildId, means no guild.
        dtHasGuild = dr != null && dr["GuildId"] != DBNull.Value;
        isLeader = dr != null && dr["IsLeader"].ToString() == "1";
        // Uses the server's Role when present. Otherwise it derives one: a leader becomes 2 and
        // anyone else 0.
        myRole = dtHasGuild && dr.Table.Columns.Contains("Role") && dr["Role"] != DBNull.Value
            ? int.Parse(dr["Role"].ToString()) : (isLeader ? 2 : 0);
        guildName = dtHasGuild ? dr["GuildName"].ToString() : "";
        guildLv = dtHasGuild ? int.Parse(dr["GuildLv"].ToString()) : 0;
    }

    GameObject currentTab;
    string selectedName = "";
    string guildName = "";

    void showTab(GameObject activeTab)
    {
        // currentTab is set first because refreshTabs and applyTabButtons compare against it.
        currentTab = activeTab;
        StartCoroutine(refreshHeader());
        // applyTabButtons below uses the role data already held. refreshTabs redoes the layout, or
        // leaves the tab, once the server answers with a different role.
        StartCoroutine(refreshTabs());
        tabMember.SetActive(activeTab == tabMember);
        tabRequest.SetActive(activeTab == tabRequest);
        tabSetting.SetActive(activeTab == tabSetting);
        tabGuild.SetActive(activeTab == tabGuild);
        if (tabBoss != null) tabBoss.SetActive(activeTab == tabBoss);
        applyTabButtons();
    }

    void member()
    {
        showTab(tabMember);
        StartCoroutine(loadMemberList());
    }

    void request()
    {
        showTab(tabRequest);
        StartCoroutine(loadRequestList());
    }

    void setting()
    {
        showTab(tabSetting);
        StartCoroutine(loadSettingTab());
    }

    static long num(DataRow row, string col)
    {
        // Missing columns, DBNull and text that does not parse as a whole number all give 0, so
        // "12.5" reads as 0.
        if (!row.Table.Columns.Contains(col) || row[col] == DBNull.Value) return 0;
        long v;
        return long.TryParse(row[col].ToString(), out v) ? v : 0;
    }

    IEnumerator donate(int type)
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.GuildDonate(type, delegate (DataRow d) { dr = d; });
        // Codes: "1" done, "2" daily limit, "3" short of Gold, "4" short of Diamond; anything
        // else, or no reply, is a failure.
        string result = dr != null && dr.Table.Columns.Contains("Result") ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            ScrMain.needReload = true;
            bool levelUp = num(dr, "LevelUp") == 1;
            StartCoroutine(notice(levelUp ? Lang.T("Guild level up!") : Lang.T("Donated!")));
            StartCoroutine(refreshHeader());
            // Role data is refreshed before the cards are redrawn with the new daily counters.
            yield return refreshGuildInfo();
            yield return loadGuildDetail();
        }
        else if (result == "2") StartCoroutine(notice(Lang.T("Donate limit reached today!")));
        else if (result == "3") StartCoroutine(notice(Lang.T("Not enough Gold!")));
        else if (result == "4") StartCoroutine(notice(Lang.T("Not enough Diamond!")));
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    void guildSearch()
    {
        showTab(tabGuild);
        // Creating is disabled while the player already belongs to a guild.
        btnCreateGuild.interactable = !dtHasGuild;
        StartCoroutine(loadGuildList(inputFieldName.text));
    }

    IEnumerator createGuild()
    {
        panelYesNoGuild.SetActive(false);

        DataRow dr = null;
        // The trimmed name is sent, so the spaces the empty-check ignored are not saved.
        yield return ConnectSv.Connect.Exec2(
            "EXECUTE dbo.P1GuildCreate @Name = " + ConnectSv.Sql.Str(inputFieldGuildName.text.Trim()),
            delegate (DataRow d) { dr = d; });

        string result = dr != null ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            // The server returns the new Diamond balance as text, which is stored straight in
            // ScrMain.
            ScrMain.strDiamond = dr["NewDiamond"].ToString();
            ScrMain.needReload = true;
            panelCreateGuild.SetActive(false);
            // The leader role is set locally so member() can open at once. The showTab it runs
            // then fetches the real role from the server.
            isLeader = true;
            myRole = 2;
            dtHasGuild = true;
            member();
        }
        else if (result == "2")
        {
            textErrorCreateGuild.text = Lang.T("Guild name already exists!");
            textErrorCreateGuild.gameObject.SetActive(true);
        }
        else if (result == "3")
        {
            textErrorCreateGuild.text = Lang.T("Not enough Diamond!");
            textErrorCreateGuild.gameObject.SetActive(true);
        }
        else
        {
            textErrorCreateGuild.text = Lang.T("Create failed!");
            textErrorCreateGuild.gameObject.SetActive(true);
        }
    }

    // === Member actions ===

    void showMemberDetail(int userId, int role, bool isSelf, string name, Sprite avatar, int star, int tier)
    {
        // Stores the selection the detail buttons act on. The panel gets its name, role, avatar
        // and the buttons the viewer's role permits.
        selectedUserId = userId;
        selectedName = name;
        selectedRole = role;
        // Managing needs deputy rank or above, and a rank strictly above the target. A deputy can
        // kick a member but not another deputy, and a member can kick no one.
        bool canManage = myRole >= 1 && myRole > role; // leader manages members, deputy manages members only
        if (txtDetailName != null) txtDetailName.text = name;
        if (txtDetailRole != null)
        {
            txtDetailRole.text = role == 2 ? Lang.T("Leader") : role == 1 ? Lang.T("Deputy") : Lang.T("Member");
            txtDetailRole.color = role == 2 ? UiPalette.Wood : role == 1 ? UiPalette.Blue : UiPalette.Dim;
        }
        if (imgDetailAvatar != null)
        {
            imgDetailAvatar.sprite = avatar;
            imgDetailAvatar.gameObject.SetActive(avatar != null);
            if (avatar != null)
            {
                UiNinjaCard.Fit(imgDetailAvatar, 88f);
                UiCardSparks.ApplyFrame(imgDetailAvatar, star, tier, false, null, true);
            }
        }

        btnDetailMail.gameObject.SetActive(!isSelf);
        if (btnDetailChat != null) btnDetailChat.gameObject.SetActive(!isSelf);
        btnDetailAddFriend.gameObject.SetActive(!isSelf);
        btnDetailBattle.gameObject.SetActive(!isSelf);
        // leader handles roles and appointing a new leader, everything except removing the leader
        if (btnDetailRole != null)
        {
            // Role changes and transfers are offered only by the leader, and only on someone else
            // who is not a leader.
            btnDetailRole.gameObject.SetActive(isLeader && role < 2 && !isSelf);
            SetBtnText(btnDetailRole, Lang.T(role == 1 ? "Remove Deputy" : "Make Deputy"));
        }
        if (btnDetailTransfer != null)
        {
            btnDetailTransfer.gameObject.SetActive(isLeader && role < 2 && !isSelf);
            SetBtnText(btnDetailTransfer, Lang.T("Transfer Leader"));
        }
        btnDetailDelete.gameObject.SetActive(canManage && !isSelf);

        // Lay out whatever is available in rows of two, centred under the portrait
        Button[] opts = new Button[] { btnDetailChat, btnDetailMail, btnDetailAddFriend, btnDetailBattle, btnDetailRole, btnDetailTransfer, btnDetailDelete };
        int visible = 0;
        foreach (Button b in opts)
            if (b != null && b.gameObject.activeSelf) visible++;
        // Visible buttons fill two columns at x = ±128. Seven buttons make 4 rows, which counts as
        // wide: rows sit at 74, -10, -94 and -178. Six or fewer start at 24 and step 88.
        bool wide = (visible + 1) / 2 > 3;
        float top = wide ? 74f : 24f, step = wide ? 84f : 88f;
        int placed = 0;
        foreach (Button b in opts)
        {
            if (b == null || !b.gameObject.activeSelf) continue;
            ((RectTransform)b.transform).anchoredPosition = new Vector2(placed % 2 == 0 ? -128f : 128f, top - (placed / 2) * step);
            placed++;
        }
        panelDetail.SetActive(true);
    }

    void openYesNo(int action, string title, string body, bool danger)
    {
        yesNoAction = action;
        Image btnImg = btnYesNoConfirm.GetComponent<Image>();
        // Danger actions swap in the red confirm sprite. A missing sprite leaves whatever sprite
        // the button had last.
        Sprite sprite = danger ? sprYesDanger : sprYesNormal;
        if (btnImg != null && sprite != null) btnImg.sprite = sprite;
        panelYesNoGuild.SetActive(true);
        txtYesNoGuild.text = Lang.T(body);
        Transform titleTr = panelYesNoGuild.transform.Find("Title");
        if (titleTr != null) titleTr.GetComponent<TextMeshProUGUI>().text = Lang.T(title);
    }

    static void SetBtnText(Button btn, string text)
    {
        // Searches inactive children too, so hidden labels are still set.
        TextMeshProUGUI t = btn.GetComponentInChildren<TextMeshProUGUI>(true);
        if (t != null) t.text = text;
    }

    IEnumerator sendMail()
    {
        // Empty text sends nothing, but whitespace-only text is still sent.
        if (inputFieldMailContent.text == "") yield break;
        yield return ConnectSv.Connect.Exec0("EXECUTE dbo.P0SendMail @S2 = " + selectedUserId + ", @Content = " + ConnectSv.Sql.Str(inputFieldMailContent.text));
        inputFieldMailContent.text = "";
        panelMail.SetActive(false);
        StartCoroutine(notice(Lang.T("Sent")));
    }

    IEnumerator startBattle()
    {
        // The overlay stays up through the replay. resetAfterBattle hides it when the replay
        // closes, and the error path hides it here.
        if (imageLoading != null) imageLoading.SetActive(true);

        DataRow drBattle = null;
        yield return ConnectSv.Connect.Battle(selectedUserId, false, delegate (DataRow dr) { drBattle = dr; }, 1);

        // A missing reply, or a non-null Error, ends quietly without starting a replay.
        if (drBattle == null || drBattle["Error"] != DBNull.Value)
        {
            if (imageLoading != null) imageLoading.SetActive(false);
            yield break;
        }

        BattleContext.IdGame = int.Parse(drBattle["Id"].ToString());
        BattleContext.OnClose = resetAfterBattle;
        SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
    }

    void resetAfterBattle()
    {
        if (imageLoading != null) imageLoading.SetActive(false);
        panelDetail.SetActive(false);
    }

    IEnumerator addFriend()
    {
        yield return ConnectSv.Connect.Exec0("EXECUTE dbo.P0AddFriend @S2 = " + selectedUserId);
        StartCoroutine(notice(Lang.T("Added")));
    }

    IEnumerator notice(string message)
    {
        // Each notice is held on screen for 2 seconds by ScrCommon.Notice.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }

    IEnumerator kickMember()
    {
        panelYesNoGuild.SetActive(false);
        string result = null;
        // Only "1" counts as success. The member list and header are then reloaded so the count
        // drops.
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1GuildKickMember @TargetUserId = " + selectedUserId, delegate (string r) { result = r; });
        if (result == "1")
        {
            panelDetail.SetActive(false);
            StartCoroutine(notice(Lang.T("Member removed")));
            StartCoroutine(refreshHeader());
            StartCoroutine(loadMemberList());
        }
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    // === Leader / deputy actions ===

    IEnumerator transferLeader()
    {
        panelYesNoGuild.SetActive(false);
        string result = null;
        // On success the player is no longer leader, so role data is refreshed before the member
        // list redraws its buttons.
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1GuildTransferLeader @TargetUserId = " + selectedUserId, delegate (string r) { result = r; });
        if (result == "1")
        {
            panelDetail.SetActive(false);
            StartCoroutine(notice(Lang.T("Leadership transferred")));
            yield return refreshGuildInfo();
            yield return loadMemberList();
        }
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    IEnumerator setDeputy()
    {
        panelYesNoGuild.SetActive(false);
        string result = null;
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1GuildSetRole @TargetUserId = " + selectedUserId + ", @Role = " + (selectedRole == 1 ? 0 : 1),
            delegate (string r) { result = r; });
        if (result == "1")
        {
            panelDetail.SetActive(false);
            StartCoroutine(notice(Lang.T("Done")));
            yield return loadMemberList();
        }
        else if (result == "3") StartCoroutine(notice(Lang.T("Deputy slots are full!")));
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    IEnumerator acceptMember(int targetUserId, GameObject item)
    {
        string result = null;
        // Result "3" means the guild filled up before the request could be accepted.
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1GuildAcceptMember @TargetUserId = " + targetUserId, delegate (string r) { result = r; });
        if (result == "1")
        {
            StartCoroutine(notice(Lang.T("Member accepted!")));
            StartCoroutine(refreshHeader());
            yield return loadRequestList();
        }
        else if (result == "3") StartCoroutine(notice(Lang.T("Guild is full!")));
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    IEnumerator rejectRequest(int targetUserId, GameObject item)
    {
        string result = null;
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1GuildRejectRequest @TargetUserId = " + targetUserId, delegate (string r) { result = r; });
        if (result == "1")
        {
            StartCoroutine(notice(Lang.T("Request rejected")));
            yield return loadRequestList();
        }
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    IEnumerator resendRequest(int guildId)
    {
        // The resend call returns no result, so the outcome is read from the reloaded list
        // instead.
        yield return ConnectSv.Connect.Exec0("EXECUTE dbo.P1GuildRequestResend @GuildId = " + guildId);
        yield return loadRequestList();
        // If a row for this guild still shows IsReject "1", the resend was refused. A null list is
        // walked as an empty set of rows.
        foreach (DataRow r in (dtRequestList != null ? dtRequestList.Rows : new DataTable().Rows))
            if (int.Parse(r["GuildId"].ToString()) == guildId && r["IsReject"].ToString() == "1")
            {
                StartCoroutine(notice(Lang.T("Try again 24h after rejection")));
                yield break;
            }
        StartCoroutine(notice(Lang.T("Request sent!")));
    }

    IEnumerator cancelRequest(int guildId, GameObject item)
    {
        // The cancel call returns no result; the notice and reload run whatever the server did.
        yield return ConnectSv.Connect.Exec0("EXECUTE dbo.P1GuildRequestCancel @GuildId = " + guildId);
        StartCoroutine(notice(Lang.T("Request cancelled")));
        yield return loadRequestList();
    }

    IEnumerator renameGuild()
    {
        panelYesNoGuild.SetActive(false);
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2(
            "EXECUTE dbo.P1GuildRename @Name = " + ConnectSv.Sql.Str(inputFieldRenameGuild.text.Trim()),
            delegate (DataRow d) { dr = d; });

        string result = dr != null ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            // A successful rename updates the stored Diamond balance and the header, then redraws
            // the settings tab.
            ScrMain.strDiamond = dr["NewDiamond"].ToString();
            ScrMain.needReload = true;
            panelRenameGuild.SetActive(false);
            StartCoroutine(refreshHeader());
            yield return loadSettingTab();
        }
        else if (result == "2")
        {
            textErrorRenameGuild.text = Lang.T("Guild name already exists!");
            textErrorRenameGuild.gameObject.SetActive(true);
        }
        else if (result == "3")
        {
            textErrorRenameGuild.text = Lang.T("Not enough Diamond!");
            textErrorRenameGuild.gameObject.SetActive(true);
        }
        else
        {
            textErrorRenameGuild.text = Lang.T("Rename failed!");
            textErrorRenameGuild.gameObject.SetActive(true);
        }
    }

    IEnumerator deleteGuild()
    {
        panelYesNoGuild.SetActive(false);
        string result = null;
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1GuildDelete", delegate (string r) { result = r; });
        if (result == "1")
        {
            // Role state is cleared locally so guildSearch opens with the no-guild tab set, before
            // any server refresh.
            isLeader = false;
            myRole = 0;
            dtHasGuild = false;
            ScrMain.needReload = true;
            guildSearch();
        }
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }

    IEnumerator leaveGuild()
    {
        panelYesNoGuild.SetActive(false);
        string result = null;
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1GuildLeave", delegate (string r) { result = r; });
        if (result == "1")
        {
            // Leaving resets the same local state as disbanding, then opens search.
            isLeader = false;
            myRole = 0;
            dtHasGuild = false;
            ScrMain.needReload = true;
            guildSearch();
        }
        else if (result == "2") StartCoroutine(notice(Lang.T("Transfer leadership before leaving!")));
        else StartCoroutine(notice(Lang.T("Action failed!")));
    }
}

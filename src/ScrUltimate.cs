/*
 * Drives the Ultimate Trial screen, which has separate Attack and Defend modes, daily runs, three
 * stage difficulties, buffs bought with Star, stage gifts and a daily ranking. Each view is filled
 * from stored-procedure results fetched through ConnectSv coroutines, using curMode for the
 * selected mode. loadStatus is the hub: Start, mode selection, battle return, buff purchase and
 * reward claim all end by calling it again. After a reload, a pending buff opens the buff panel
 * first and a pending reward is claimed otherwise, so these steps chain until neither is pending.
 * The buffIds, lastRunsLeft and lastWin fields hold server values between a load and a later
 * button click or battle callback.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ScrUltimate : MonoBehaviour
{
    public TextMeshProUGUI txtStar, txtGold, txtDiamond, txtProgress, txtRun, txtInfo, txtNotice;
    public TextMeshProUGUI txtBonusAtk, txtBonusDef, txtBonusChance;
    public TextMeshProUGUI txtBonusEnemyAtk, txtBonusEnemyDef, txtBonusEnemyChance;

    public GameObject panelChooseMode;
    public Button btnEnterAtk, btnEnterDef;

    public Image imgNinja1Head1, imgNinja1Head2, imgNinja1Head3;
    public Image imgNinja2Head1, imgNinja2Head2, imgNinja2Head3;
    public Image imgNinja3Head1, imgNinja3Head2, imgNinja3Head3;

    public TextMeshProUGUI txtLevel1, txtLevel2, txtLevel3;
    public TextMeshProUGUI txtVs1, txtVs2, txtVs3;
    public TextMeshProUGUI txtStageStar1, txtStageStar2, txtStageStar3;
    public Button btnChallenge1, btnChallenge2, btnChallenge3;

    public GameObject panelBuff;
    public GameObject colBuff1, colBuff2, colBuff3;
    public Image imgBuff1, imgBuff2, imgBuff3;
    public TextMeshProUGUI txtBuffName1, txtBuffName2, txtBuffName3;
    public TextMeshProUGUI txtBuffPct1, txtBuffPct2, txtBuffPct3;
    public TextMeshProUGUI txtBuffCost1, txtBuffCost2, txtBuffCost3;
    public Button btnBuyBuff1, btnBuyBuff2, btnBuyBuff3, btnCloseBuff;

    public GameObject panelReveal;
    public Image imgRevealBg, imgRevealIcon;
    public TextMeshProUGUI txtRevealLabel;

    public GameObject panelRank;
    public RectTransform contentRank;
    public Button btnViewRank, btnCloseRank;

    public GameObject panelInfo;
    public Button btnInfo, btnCloseInfo;

    public GameObject panelNotice;
    public Button btnClose;
    public GameObject imageLoading;

    /// <summary>
    /// Filled by openBuff with the buff id shown in each of the three columns, or 0 for a hidden
    /// column; the buy buttons read it when clicked, so it always matches the panel as last shown.
    /// </summary>
    readonly int[] buffIds = new int[3];       // key = slot (0-2)
    int curMode = 1;                           // 1 = Attack, 2 = Defend
    /// <summary>
    /// The template row at child index 0 of contentRank, kept hidden and cloned for each ranking
    /// entry.
    /// </summary>
    GameObject rootRowRank;
    /// <summary>
    /// Runs left from the most recent successful loadStatus, shown in the loss notice after a
    /// battle.
    /// </summary>
    int lastRunsLeft;
    /// <summary>
    /// Set in challenge before the replay opens and read in afterBattle once the replay closes.
    /// </summary>
    bool lastWin = true;                       // last run won?

    IEnumerator Start()
    {
        // Started without yield, so Start does not wait for it and it runs alongside the first
        // loadStatus with no ordering between them.
        StartCoroutine(ConnectSv.Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));

        // Must run before any openRank call, which deletes every child except index 0.
        rootRowRank = contentRank.GetChild(0).gameObject;
        rootRowRank.SetActive(false);

        panelBuff.SetActive(false);
        panelReveal.SetActive(false);
        panelRank.SetActive(false);
        panelInfo.SetActive(false);
        panelNotice.SetActive(false);
        if (imageLoading != null) imageLoading.SetActive(false);

        btnClose.onClick.AddListener(() => { panelChooseMode.SetActive(true); });

        btnInfo.onClick.AddListener(() => { panelInfo.SetActive(true); });
        btnCloseInfo.onClick.AddListener(() => { panelInfo.SetActive(false); });

        btnViewRank.onClick.AddListener(() => { StartCoroutine(openRank()); });
        btnCloseRank.onClick.AddListener(() => { panelRank.SetActive(false); });
        // Closing the buff panel sends buff id 0 through the purchase path; the panel only closes
        // when the server answers "1" or a code not handled below, and stays open on "2", "4" or
        // "5".
        btnCloseBuff.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this,buyBuff(0))); });

        btnChallenge1.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this,challenge(1))); });
        btnChallenge2.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this,challenge(2))); });
        btnChallenge3.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this,challenge(3))); });

        btnBuyBuff1.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this,buyBuff(buffIds[0]))); });
        btnBuyBuff2.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this,buyBuff(buffIds[1]))); });
        btnBuyBuff3.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this,buyBuff(buffIds[2]))); });

        btnEnterAtk.onClick.AddListener(() => { enterMode(1); });
        btnEnterDef.onClick.AddListener(() => { enterMode(2); });

        panelChooseMode.SetActive(true);

        UiInfoPopup.Setup(btnInfo, txtInfo,
            Lang.T("[h]Ultimate Trial: climb up to Stage [y]200[/][/h]\n"
          + "[*] [b]Attack[/] and [b]Defend[/] track separate progress - switch anytime, pick up where you left off\n"
          + "[*] [y]4 runs[/] a day; [r]losing or clearing Stage 200 sends that mode back to Stage 1[/] (best stage still counts)\n"
          + "[*] Every [y]3[/] stages spend [b]Star[/] for a buff; every [y]5[/] stages [g]claim a gift[/]\n"
          + "[*] Daily ranking by best stage: [g]Gold, Diamond and items[/]"));

        // The first load uses the default curMode of 1, while the choose-mode panel is still open.
        yield return loadStatus();
    }

    /// <summary>
    /// Shows the child named prefix + "1" while the mode is playable and the child named prefix +
    /// "0" when it is not; a missing child is skipped.
    /// </summary>
    static void setModeExhausted(Button btn, string imgPrefix, bool exhausted)
    {
        Transform enter = btn.transform.Find(imgPrefix + "1");
        Transform exit  = btn.transform.Find(imgPrefix + "0");
        if (enter != null) enter.gameObject.SetActive(!exhausted);
        if (exit != null) exit.gameObject.SetActive(exhausted);
    }

    void enterMode(int mode)
    {
        curMode = mode;
        panelChooseMode.SetActive(false);
        // loadStatus hides this indicator only after it gets valid data, so a failed or empty
        // response leaves it showing.
        if (imageLoading != null) imageLoading.SetActive(true);
        StartCoroutine(loadStatus());
    }

    // ---------------- status + stages ----------------
    IEnumerator loadStatus()
    {
        DataSet ds = null;
        yield return ConnectSv.Connect.Exec4(
            "EXECUTE dbo.P4UltimateStatus @Mode = " + curMode,
            d => ds = d);
        // Without at least three tables and a status row, the method returns and leaves the whole
        // UI as it was.
        if (ds == null || ds.Tables.Count < 3 || ds.Tables[0].Rows.Count == 0) yield break;
        if (imageLoading != null) imageLoading.SetActive(false);

        DataRow s = ds.Tables[0].Rows[0];
        // int.Parse throws on a value that is not an integer, which ends the coroutine partway
        // through the update.
        int runsLeft = int.Parse(s["RunsLeft"].ToString());
        lastRunsLeft = runsLeft;
        int stageNo = int.Parse(s["StageNo"].ToString());
        bool pendingBuff = s["PendingBuff"].ToString() == "1";
        bool pendingReward = s["PendingReward"].ToString() == "1";

        txtStar.text = Lang.T("Star: ") + s["Star"];
        txtGold.text = ScrCommon.ShortNumber(s["Gold"].ToString());
        txtDiamond.text = ScrCommon.ShortNumber(s["Diamond"].ToString());
        ScrMain.strGold = s["Gold"].ToString();
        ScrMain.strDiamond = s["Diamond"].ToString();
        txtRun.text = Lang.T("Runs left: ") + runsLeft;

        int otherStage = int.Parse(s["OtherModeStage"].ToString());
        // A mode counts as exhausted only when no runs are left and that mode has no stage in
        // progress. Example: runsLeft 0, curMode 1, stageNo 7, otherStage 0 keeps Attack enterable
        // and marks Defend exhausted.
        setModeExhausted(btnEnterAtk, "ImageAtk", runsLeft <= 0 && (curMode == 1 ? stageNo : otherStage) == 0);
        setModeExhausted(btnEnterDef, "ImageDef", runsLeft <= 0 && (curMode == 2 ? stageNo : otherStage) == 0);

        int nextGift = int.Parse(ds.Tables[2].Rows[0]["NextGiftStage"].ToString());
        // stageNo is the number of cleared stages, so the stage being played is one higher.
        // Example: stageNo 7 and NextGiftStage 10 give "Stage 8. Clear 3 more stage(s) for a
        // gift".
        int current = stageNo + 1;
        int left = nextGift - stageNo;
        txtProgress.text = Lang.T("Stage ") + current + Lang.T(". Clear ") + left + Lang.T(" more stage(s) for a gift");

        txtBonusAtk.text = Lang.T("ATK +") + s["BuffAtk"] + "%";
        txtBonusDef.text = Lang.T("DEF +") + s["BuffDef"] + "%";
        txtBonusChance.text = Lang.T("Skill +") + s["BuffChance"] + "%";
        txtBonusEnemyAtk.text = Lang.T("Enemy ATK -") + s["BuffEnemyAtk"] + "%";
        txtBonusEnemyDef.text = Lang.T("Enemy DEF -") + s["BuffEnemyDef"] + "%";
        txtBonusEnemyChance.text = Lang.T("Enemy Skill -") + s["BuffEnemyChance"] + "%";

        Image[][] rows = new Image[][]
        {
            new Image[] { imgNinja1Head1, imgNinja1Head2, imgNinja1Head3 },
            new Image[] { imgNinja2Head1, imgNinja2Head2, imgNinja2Head3 },
            new Image[] { imgNinja3Head1, imgNinja3Head2, imgNinja3Head3 },
        };
        // Every head is hidden first, so a difficulty missing from the result set shows no heads.
        foreach (Image[] r in rows) foreach (Image head in r) head.gameObject.SetActive(false);

        foreach (DataRow row in ds.Tables[1].Rows)
        {
            int star = int.Parse(row["Star"].ToString());
            Image[] heads; TextMeshProUGUI txtLevel, txtVs, txtStageStar;
            // Star 1 fills the Easy row and star 2 the Normal row; any other value fills the Hard
            // row. Two rows with the same star overwrite each other, and the last one wins.
            switch (star)
            {
                case 1: heads = rows[0]; txtLevel = txtLevel1; txtVs = txtVs1; txtStageStar = txtStageStar1; break;
                case 2: heads = rows[1]; txtLevel = txtLevel2; txtVs = txtVs2; txtStageStar = txtStageStar2; break;
                default: heads = rows[2]; txtLevel = txtLevel3; txtVs = txtVs3; txtStageStar = txtStageStar3; break;
            }

            setStageImage(heads[0], row["Ninja1Img"]);
            setStageImage(heads[1], row["Ninja2Img"]);
            setStageImage(heads[2], row["Ninja3Img"]);
            txtLevel.text = (star == 2 ? Lang.T("Normal") : (star == 1 ? Lang.T("Easy") : Lang.T("Hard")));
            txtVs.text = row["MyCount"] + Lang.T(" VS ") + row["EnemyCount"];
            txtStageStar.text = Lang.T("Star: ") + star;
        }

        // Fighting is allowed while daily runs remain or a run is already in progress (stageNo >
        // 0), but never while a buff or a reward is still pending.
        bool canFight = (runsLeft > 0 || stageNo > 0) && !pendingBuff && !pendingReward;
        btnChallenge1.interactable = canFight;
        btnChallenge2.interactable = canFight;
        btnChallenge3.interactable = canFight;

        // The buff is handled before the reward. Both paths end by calling loadStatus again, which
        // then picks up whatever is still pending.
        if (pendingBuff) yield return openBuff();
        else if (pendingReward) yield return claimReward();
    }

    void setStageImage(Image img, object imgValue)
    {
        // A missing image hides the head instead of loading a sprite.
        if (imgValue == null || imgValue == DBNull.Value)
        {
            img.gameObject.SetActive(false);
            return;
        }
        // Every "ninja/" in the path becomes "ninja/head/", so "ninja/a" loads
        // "Images/ninja/head/a".
        string path = imgValue.ToString().Replace("ninja/", "ninja/head/");
        img.sprite = ScrCommon.LoadSprite("Images/" + path);
        img.gameObject.SetActive(true);
    }

    // ---------------- battle ----------------
    IEnumerator challenge(int star)
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.UltimateBattle(curMode, star, d => dr = d);
        if (dr == null) yield break;

        string res = dr["Result"].ToString();
        if (res == "1")
        {
            BattleContext.IdGame = int.Parse(dr["Id"].ToString());
            // The outcome is read from the battle response before the replay plays. A missing,
            // null or "0" Star column counts as a loss.
            lastWin = dr.Table.Columns.Contains("Star") && dr["Star"] != DBNull.Value && dr["Star"].ToString() != "0";
            BattleContext.OpponentName = Lang.T("Ultimate Trial");
            // The replay scene calls this when it closes. The scene loads additively, so this
            // screen and its coroutines stay alive underneath.
            BattleContext.OnClose = onBattleClosed;
            SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
        }
        else if (res == "2") StartCoroutine(notice(Lang.T("No runs left today!")));
        else if (res == "3") yield return loadStatus();
        else if (res == "4") StartCoroutine(notice(Lang.T("You have cleared every stage!")));
        else StartCoroutine(notice(Lang.T("Error: ") + dr["Error"]));
    }

    // ---------------- battle replay returns ----------------
    void onBattleClosed()
    {
        // Needs a coroutine because the callback itself is a plain method.
        StartCoroutine(afterBattle());
    }

    IEnumerator afterBattle()
    {
        // The status reloads before the notice is shown, so lastRunsLeft already holds the count
        // after the battle.
        yield return loadStatus();
        if (!lastWin) StartCoroutine(notice(Lang.T("You lost!") + " " + Lang.T("Runs left: ") + lastRunsLeft));
    }

    // ---------------- buffs / rewards ----------------
    IEnumerator openBuff()
    {
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3UltimateBuffList @Mode = " + curMode,
            d => dt = d);

        GameObject[] cols = { colBuff1, colBuff2, colBuff3 };
        Image[] imgs = { imgBuff1, imgBuff2, imgBuff3 };
        TextMeshProUGUI[] names = { txtBuffName1, txtBuffName2, txtBuffName3 };
        TextMeshProUGUI[] pcts = { txtBuffPct1, txtBuffPct2, txtBuffPct3 };
        TextMeshProUGUI[] costs = { txtBuffCost1, txtBuffCost2, txtBuffCost3 };
        Button[] buys = { btnBuyBuff1, btnBuyBuff2, btnBuyBuff3 };

        // A null table gives count 0. Then all three columns are hidden, yet the panel still
        // opens.
        int count = dt != null ? dt.Rows.Count : 0;
        // At most three buffs are shown, and rows beyond the third are ignored.
        for (int i = 0; i < 3; i++)
        {
            if (i < count)
            {
                DataRow r = dt.Rows[i];
                buffIds[i] = int.Parse(r["BuffId"].ToString());
                imgs[i].sprite = ScrCommon.LoadSprite("Images/" + r["Img"]);
                names[i].text = Lang.D("ultimate", r["Name"].ToString());
                pcts[i].text = r["Pct"] + "%";
                costs[i].text = Lang.T("Cost ") + r["CostStar"];
                buys[i].interactable = r["CanBuy"].ToString() == "1";
                cols[i].SetActive(true);
            }
            else
            {
                // Clearing the id keeps a hidden slot from holding an id left over from an earlier
                // list.
                buffIds[i] = 0;
                cols[i].SetActive(false);
            }
        }

        panelBuff.SetActive(true);
    }

    IEnumerator buyBuff(int buffId)
    {
        string result = null;
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1UltimateBuyBuff @Mode = " + curMode + ", @BuffId = " + buffId,
            r => result = r);

        // For "2", "5" and "4" the panel stays open and no reload happens, so the player can pick
        // again.
        if (result == "2") { StartCoroutine(notice(Lang.T("Not enough Star!"))); yield break; }
        if (result == "5") { StartCoroutine(notice(Lang.T("This buff is already at max!"))); yield break; }
        if (result == "4") { StartCoroutine(notice(Lang.T("Error!"))); yield break; }
        // Any code other than the ones above and "1" closes the panel and reloads after showing
        // the error.
        if (result != "1") { StartCoroutine(notice(Lang.T("Error!"))); panelBuff.SetActive(false); yield return loadStatus(); yield break; }

        panelBuff.SetActive(false);
        yield return loadStatus();
    }

    IEnumerator claimReward()
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2(
            "EXECUTE dbo.P2UltimateClaim @Mode = " + curMode,
            d => dr = d);
        // A null row or a result other than "1" stops here without a reveal or a reload, so the
        // pending flag from the last status remains on screen.
        if (dr == null || dr["Result"].ToString() != "1") yield break;

        Sprite icon = ScrCommon.LoadSprite("Images/" + dr["Img"]);
        string label = ScrCommon.NameOf(dr) + " x" + dr["Qty"];
        // The reload waits until the 1.2-second reveal finishes.
        yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, icon, label, 1.2f, UiHalo.Style.Burst);
        yield return loadStatus();
    }

    // ---------------- ranking (P3UltimateRank) ----------------
    IEnumerator openRank()
    {
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3UltimateRank", d => dt = d);

        // The loop runs backwards and stops at index 1, so the template at index 0 survives.
        for (int i = contentRank.childCount - 1; i >= 1; i--)
            GameObject.Destroy(contentRank.GetChild(i).gameObject);

        RectTransform rootRt = rootRowRank.GetComponent<RectTransform>();
        float rootPosY = rootRt.anchoredPosition.y;
        // Rows are stacked downward from the template's own Y position, 60 units apart.
        float rowHeight = 60f;
        float posY = rootPosY;

        if (dt != null)
        {
            foreach (DataRow r in dt.Rows)
            {
                GameObject row = GameObject.Instantiate(rootRowRank, contentRank);
                row.SetActive(true);
                RectTransform rt = row.GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(rootRt.anchoredPosition.x, posY);

                // The current player's row is tinted yellow in every column, and all other rows
                // stay white.
                Color highlight = (r["IsMe"].ToString() == "1") ? (Color)new Color32(0xFD, 0xD8, 0x35, 0xFF) : Color.white;
                TextMeshProUGUI txtRank = row.transform.Find("txtRank").GetComponent<TextMeshProUGUI>();
                TextMeshProUGUI txtName = row.transform.Find("txtName").GetComponent<TextMeshProUGUI>();
                TextMeshProUGUI txtStage = row.transform.Find("txtStage").GetComponent<TextMeshProUGUI>();
                // This local hides the txtStar field for the rest of the loop body.
                TextMeshProUGUI txtStar = row.transform.Find("txtStar").GetComponent<TextMeshProUGUI>();

                txtRank.text = r["RankNo"].ToString();
                txtRank.color = highlight;
                txtName.text = r["Name"].ToString();
                txtName.color = highlight;
                txtStage.text = r["MaxStage"].ToString();
                txtStage.color = highlight;
                txtStar.text = r["Star"].ToString();
                txtStar.color = highlight;

                posY -= rowHeight;
            }
        }

        // The content height equals the row count times 60. Five rows give rootPosY - posY = 300,
        // and no rows give 0.
        contentRank.sizeDelta = new Vector2(contentRank.sizeDelta.x, rootPosY - posY);
        panelRank.SetActive(true);
    }

    IEnumerator notice(string s)
    {
        // Shows the message for 2 seconds.
        yield return ScrCommon.Notice(panelNotice, txtNotice, s, 2f);
    }
}

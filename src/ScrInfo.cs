/*
 * Shows the player's profile screen. On start it wires the button handlers, runs the P2Info query,
 * keeps the returned row in the static drInfo and fills the text fields, guild name and emblem
 * from it. applyLayoutData then works out the attack and defence win rates, sets both bars to zero
 * width, and starts coroutines that pop the rows in one after another and grow each bar to its
 * rate. Renaming takes two steps: the confirm button runs checkName on the server, a result of 1
 * opens a yes/no panel, and its Yes button runs rename, which updates the screen and ScrMain's
 * static fields on success.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using ConnectSv;

public class ScrInfo : MonoBehaviour
{
    // 成員 PvP 勝率長條
    public Image barAtk;
    public Image barDef;
    public TextMeshProUGUI txtRateAtk;
    public TextMeshProUGUI txtRateDef;
    private RectTransform panelRt;
    /// <summary>
    /// fillRate writes these and animateRate reads them as the target width, so fillRate must run
    /// for a bar before that bar's animation starts.
    /// </summary>
    private float rateAtk, rateDef;

    public Button btnVipInfo;          // VIP 圖示
    public Image imgGuildEmblem;       // 公會徽章
    private Sprite defaultEmblem;
    public TextMeshProUGUI txtName, txtVip, txtID, txtLv, txtEx;
    public TextMeshProUGUI txtGold, txtDiamond, txtEnergy, txtBP;
    public TextMeshProUGUI txtAtkWin, txtAtkLose, txtDefWin, txtDefLose, txtGuild;
    /// <summary>
    /// Static, so the row outlives this component and is replaced each time the P2Info callback
    /// runs.
    /// </summary>
    public static DataRow drInfo;

    public Button btnRename, btnCloseRename, btnRenameConfirm, btnYesNoConfirm, btnYesNoReject;
    public GameObject panelRename, panelYesNo, panelNotice;
    public TMP_InputField ipfRename;
    public TextMeshProUGUI txtError, txtYesNo, txtNotice;

    // 佈局：逐列彈出 + 勝率長條
    void applyLayoutData()
    {
        // If Panel or the attack bar is missing, the whole step is skipped, including the prefixed
        // ID and VIP text, so those fields keep the plain values Start wrote.
        panelRt = transform.Find("Panel") as RectTransform;
        if (panelRt == null || barAtk == null)
            return;

        txtID.text = Lang.T("ID: ") + drInfo["Id"];
        txtVip.text = "VIP " + drInfo["Vip"];
        fillRate(barAtk, txtRateAtk, drInfo["AtkWin"], drInfo["AtkLose"], 0.15f);
        fillRate(barDef, txtRateDef, drInfo["DefWin"], drInfo["DefLose"], 0.30f);
        // Each row waits 0.06 s longer than the one before, so the seventh, RecordDef, starts at
        // 0.36 s. A row that is not found is skipped but still uses up its place in the delay
        // sequence.
        string[] show = { "HeroCard", "ChipGold", "ChipDiamond", "ChipEnergy", "ChipBP", "RecordAtk", "RecordDef" };
        for (int n = 0; n < show.Length; n++)
        {
            Transform t = panelRt.Find(show[n]);
            if (t != null) StartCoroutine(ScrCommon.PopRow(t, n * 0.06f));
        }
        // The bars start growing at 0.4 s and 0.5 s, after most rows have begun popping.
        StartCoroutine(animateRate(barAtk, txtRateAtk, 0.4f));
        StartCoroutine(animateRate(barDef, txtRateDef, 0.5f));
    }

    void fillRate(Image bar, TextMeshProUGUI txt, object w, object l, float delay)
    {
        long win = 0, loss = 0;
        // A value that does not parse leaves its count at 0.
        long.TryParse(w.ToString(), out win);
        long.TryParse(l.ToString(), out loss);
        // Example: 3 wins and 1 loss give r = 0.75, shown as 75% in green, while 1 win and 3
        // losses give 25% in red.
        float r = (win + loss) > 0 ? (float)win / (win + loss) : 0f;
        if (bar == barAtk) rateAtk = r; else rateDef = r;
        // 勝敗皆 0 視同無戰績: 隱藏長條
        bar.transform.parent.gameObject.SetActive((win + loss) > 0);
        // Collapses the bar to zero width so animateRate can grow it from the left.
        bar.rectTransform.anchorMax = new Vector2(0f, 1f);
        txt.text = Mathf.RoundToInt(r * 100f) + "%";
        txt.color = (win + loss) == 0 ? UiPalette.SubOnDark
                   : (r >= 0.5f ? new Color(0.55f, 0.95f, 0.55f) : UiPalette.RedOnDark);
    }

    IEnumerator animateRate(Image bar, TextMeshProUGUI txt, float delay)
    {
        // The target is read before the wait, so a later fillRate call does not change this run.
        float target = (bar == barAtk) ? rateAtk : rateDef;
        yield return new WaitForSeconds(delay);
        for (float t = 0f; t < 0.7f; t += Time.deltaTime)
        {
            // Cubic ease-out: at t = 0.35 of the 0.7 s run, e = 1 - 0.5³ = 0.875, so the bar is
            // already at 87.5% of its target.
            float e = 1f - Mathf.Pow(1f - (t / 0.7f), 3f);
            // The 0.001 floor keeps the width positive even for a 0% rate.
            bar.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, target * e), 1f);
            yield return null;
        }
        // Snaps to the exact target, because the loop exits while e is still below 1.
        bar.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, target), 1f);
    }

    IEnumerator Start()
    {
        btnVipInfo.onClick.AddListener(delegate {
            SceneManager.LoadScene("SceneVip");
        });
        btnRename.onClick.AddListener(delegate {
            ipfRename.text = "";
            txtError.gameObject.SetActive(false);
            panelRename.SetActive(true);
        });
        btnCloseRename.onClick.AddListener(delegate {
            panelRename.SetActive(false);
        });
        // A blank or whitespace-only name is rejected here without a server call.
        btnRenameConfirm.onClick.AddListener(delegate {
            if (ipfRename.text.Trim() == "")
                showError(Lang.T("Please enter your name!"));
            else
                StartCoroutine(ScrCommon.Guarded(this, checkName()));
        });
        btnYesNoConfirm.onClick.AddListener(delegate {
            StartCoroutine(ScrCommon.Guarded(this, rename()));
        });
        btnYesNoReject.onClick.AddListener(delegate {
            panelYesNo.SetActive(false);
        });
        // 按鈕文字依現行語系設定
        btnYesNoConfirm.GetComponentInChildren<TextMeshProUGUI>(true).text = Lang.T("Yes");
        btnYesNoReject.GetComponentInChildren<TextMeshProUGUI>(true).text = Lang.T("No");
        // Everything below runs only after this query coroutine finishes.
        yield return Connect.Exec2("EXECUTE dbo.P2Info", delegate(DataRow dr) {
            drInfo = dr;
        });
        if (drInfo != null)
        {
            txtName.text = drInfo["Name"].ToString();
            txtVip.text = drInfo["Vip"].ToString();
            txtID.text = drInfo["Id"].ToString();
            txtLv.text = drInfo["Lv"].ToString();
            txtEx.text = drInfo["LvExp"].ToString();
            txtGold.text = ScrCommon.ShortNumber(drInfo["Gold"].ToString());
            txtDiamond.text = ScrCommon.ShortNumber(drInfo["Diamond"].ToString());
            txtEnergy.text = ScrMain.EnergyText(drInfo["Energy"].ToString());
            txtBP.text = ScrMain.BpText(drInfo["BP"].ToString());
            txtAtkWin.text = drInfo["AtkWin"].ToString();
            txtAtkLose.text = drInfo["AtkLose"].ToString();
            txtDefWin.text = drInfo["DefWin"].ToString();
            txtDefLose.text = drInfo["DefLose"].ToString();
            // Runs after the plain text assignments, so its prefixed "ID: " and "VIP " texts
            // replace them.
            applyLayoutData();
            // 公會名稱/徽章: 無 GuildName 欄 → 防呆
            bool hasGuild = drInfo.Table.Columns.Contains("GuildName")
                            && drInfo["GuildName"] != DBNull.Value;
            // A DBNull guild name also counts as no guild and shows the localized placeholder.
            txtGuild.text = hasGuild ? drInfo["GuildName"].ToString() : Lang.T("No guild yet");
            if (imgGuildEmblem != null)
            {
                // The sprite set in the scene is captured once, before any replacement, and serves
                // as the fallback.
                if (defaultEmblem == null) defaultEmblem = imgGuildEmblem.sprite;
                // 徽章取 head/ 子目錄, 找不到用預設徽章
                object em = drInfo.Table.Columns.Contains("GuildEmblemImg") ? drInfo["GuildEmblemImg"] : null;
                // For example, ninja/abc loads Images/ninja/head/abc. A null, DBNull or empty
                // value loads nothing.
                Sprite es = (em != null && em != DBNull.Value && em.ToString() != "")
                            ? ScrCommon.LoadSprite("Images/" + em.ToString().Replace(@"ninja/", "ninja/head/")) : null;
                imgGuildEmblem.sprite = (es != null) ? es : defaultEmblem;
                // The emblem stays hidden when there is no guild, even if a sprite was loaded.
                imgGuildEmblem.gameObject.SetActive(hasGuild && imgGuildEmblem.sprite != null);
            }
        }
    }

    private void showError(string s)
    {
        txtError.text = s;
        txtError.gameObject.SetActive(true);
    }

    private IEnumerator checkName()
    {
        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P1UserNameCheck @Name = " + Sql.Str(ipfRename.text.Trim()),
            delegate(DataRow d) { dr = d; });
        // No row counts as result 0. Only 1 goes on to the yes/no prompt, and 2 is reported as a
        // taken name.
        string result = (dr != null) ? dr["Result"].ToString() : "0";
        if (result == "2") { showError(Lang.T("Name already exists!")); yield break; }
        if (result != "1") { showError(Lang.T("Rename failed!")); yield break; }
        txtError.gameObject.SetActive(false);
        // Both checkName and rename re-read and trim the input field, so each server call sends
        // whatever the field holds at that moment.
        txtYesNo.text = Lang.T("Use 1000 Diamond to change your name?");
        panelYesNo.SetActive(true);
    }

    private IEnumerator rename()
    {
        panelYesNo.SetActive(false);
        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P1UserRename @Name = " + Sql.Str(ipfRename.text.Trim()),
            delegate(DataRow d) { dr = d; });
        // 1 means success, 2 a taken name, 3 too few diamonds, and anything else, including no
        // row, a generic failure.
        string result = (dr != null) ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            string newName = ipfRename.text.Trim();
            txtName.text = newName;
            // The diamond count returned by the server is used for both the display and ScrMain's
            // copy.
            txtDiamond.text = ScrCommon.ShortNumber(dr["NewDiamond"].ToString());
            ScrMain.strName = newName;
            ScrMain.strDiamond = dr["NewDiamond"].ToString();
            // The new name and diamond string are handed to ScrMain's static fields, and its
            // needReload flag is set.
            ScrMain.needReload = true;
            panelRename.SetActive(false);
            // The coroutine ends only after the notice call, which is given a 2-second duration.
            yield return ScrCommon.Notice(panelNotice, txtNotice, Lang.T("Name changed successfully!"), 2f);
        }
        else if (result == "2") showError(Lang.T("Name already exists!"));
        else if (result == "3") showError(Lang.T("Not enough Diamond!"));
        else showError(Lang.T("Rename failed!"));
    }
}

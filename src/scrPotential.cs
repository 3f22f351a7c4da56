/*
 * Runs a potential training screen. On start it wires the buttons and toggles, then loads the
 * player's ninjas and wallet from the server and lays them out as a grid of cards. Picking a card
 * shows that ninja's cached potential and success rate at once, then a second server call fills in
 * the base stats and redraws only if that ninja is still selected. Add and restore calls overwrite
 * the local row and wallet with the server's reply and set ScrMain.needReload. selectedId is the
 * state that add, restore and the stat reply all read, and zero means nothing is selected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class ScrPotential : MonoBehaviour
{
    // Set by scrTeam before loading, the team slot to return to.
    public static int TeamSlot;

    /// <summary>
    /// rootFuelItem is the template card cloned once per ninja; it is hidden except while the grid
    /// is being built.
    /// </summary>
    public GameObject panelInfo, panelRestoreYesNo, panelNotice, rootFuelItem;
    public Transform contentTeam;

    // Right panel ("Ninja Potential Training")
    public Image imgSelected, imgAtkAdd, imgDefAdd;
    public TextMeshProUGUI txtSelectedName, txtSelectedLv, txtAtk, txtDef;
    public TextMeshProUGUI txtChak, txtGold;
    public TextMeshProUGUI txtInfo, txtRestoreYesNo, txtNotice, txtChance;
    public Button btnInfo, btnCloseInfo, btnBack, btnRestore, btnRestoreConfirm, btnRestoreReject;
    /// <summary>
    /// Either toggle may be unassigned; with neither on, each try runs once.
    /// </summary>
    public Toggle tglX10, tglX100;

    /// <summary>
    /// Grid layout: PerRow cards per row, SpacingX between card centres, and GapY added to the
    /// template height for each row step.
    /// </summary>
    const int PerRow = 4;
    const float SpacingX = 150;
    const float GapY = 28;

    class NinjaRow
    {
        /// <summary>
        /// atkPot, defPot and chance arrive with the team list and are overwritten by every
        /// per-ninja, add or restore reply; chance is a whole percent.
        /// </summary>
        public int id, atkPot, defPot, chance;
        public string img, name;
        public byte star, tier, ascend, attribute;
        public int lv;
        public long baseAtk, baseDef;   // real stat before the potential
        /// <summary>
        /// False until loadNinjaStat has filled baseAtk and baseDef, so statText hides the base
        /// number rather than showing zero.
        /// </summary>
        public bool statLoaded;
        /// <summary>
        /// The grid card for this ninja; it stays null until buildTeamGrid runs.
        /// </summary>
        public GameObject go;
    }

    List<NinjaRow> team = new List<NinjaRow>();
    /// <summary>
    /// Zero means no ninja is selected, so server ids are expected to be nonzero.
    /// </summary>
    int selectedId;
    long gold;
    int pill;
    /// <summary>
    /// Set while setMultiplier switches the other toggle off, so that change is not handled again
    /// as user input.
    /// </summary>
    bool syncingToggle;
    string backScene = "SceneMain";
    int backSlot;
    Sprite defaultSelectedSprite, defaultAttributeSprite;
    /// <summary>
    /// Only the first non-empty grid plays the staggered entrance; later rebuilds appear at once.
    /// </summary>
    bool teamGridShown;

    void Start()
    {
        // Captured before any selection changes the image, so clearSelected can put the
        // placeholder back.
        defaultSelectedSprite = imgSelected.sprite;
        Transform attrReset = imgSelected.transform.Find("ImageAttribute");
        if (attrReset != null) defaultAttributeSprite = attrReset.GetComponent<Image>().sprite;

        panelInfo.SetActive(false);
        panelRestoreYesNo.SetActive(false);
        panelNotice.SetActive(false);
        rootFuelItem.SetActive(false);

        // Chance is not part of the ported UI - added below the selected name
        if (txtChance == null)
        {
            // With no chance label assigned, the name label is cloned 38 units lower at 70% of its
            // font size.
            txtChance = Object.Instantiate(txtSelectedName, txtSelectedName.transform.parent);
            txtChance.name = "TextChance";
            txtChance.rectTransform.anchoredPosition = txtSelectedName.rectTransform.anchoredPosition + new Vector2(0, -38);
            txtChance.fontSize = txtSelectedName.fontSize * 0.7f;
            txtChance.text = "";
        }

        btnInfo.onClick.AddListener(() => { panelInfo.SetActive(true); });
        btnCloseInfo.onClick.AddListener(() => { panelInfo.SetActive(false); });

        // Back goes to wherever this scene was opened from (My Ninjas or Team).
        // A side visit (Shop etc.) must not change where it returns to.
        backScene = string.IsNullOrEmpty(ScrCommon.returnScene) ? "SceneMain" : ScrCommon.returnScene;
        // Reset right away so a later visit from somewhere else returns to the main scene unless
        // that caller sets it again.
        ScrCommon.returnScene = "SceneMain";
        // TeamSlot is read once and zeroed, so a stale slot cannot leak into a later visit.
        backSlot = TeamSlot;
        TeamSlot = 0;
        btnBack.onClick.AddListener(() =>
        {
            // The slot is handed back only when returning to the team scene and only if it is
            // positive.
            if (backScene == "SceneTeam" && backSlot > 0) ScrTeam.InitialSlot = backSlot;
            SceneManager.LoadScene(backScene);
        });

        wireAddIcon(imgAtkAdd, 1);
        wireAddIcon(imgDefAdd, 2);

        // x1 / x10 / x100 are a radio group
        if (tglX10 != null) tglX10.onValueChanged.AddListener((on) => { if (on) setMultiplier(tglX10, tglX100); });
        if (tglX100 != null) tglX100.onValueChanged.AddListener((on) => { if (on) setMultiplier(tglX100, tglX10); });

        btnRestore.onClick.AddListener(askRestore);
        btnRestoreConfirm.onClick.AddListener(() => { panelRestoreYesNo.SetActive(false); StartCoroutine(ScrCommon.Guarded(this, restore())); });
        btnRestoreReject.onClick.AddListener(() => { panelRestoreYesNo.SetActive(false); });

        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T("[h]Potential Training[/h]\n[*] Use [b]Chakra Pills[/] to raise a ninja's base [y]Atk[/] or [y]Def[/] for good\n[*] Each try costs [b]1 Pill[/] + [y]1,000 Gold[/], success gives [g]+1[/]\n[*] Every [y]1,000[/] points makes success [r]10% lower[/] (min 10%)\n[*] [b]Restore[/] returns all points as Pills for [y]1,000 Diamond[/]\n[*] Earn Pills from the daily [b]Rank[/] reward"));

        // Shows the empty placeholder while the first server reply is pending.
        clearSelected();
        StartCoroutine(load());
    }

    // The add icons are drawn inside the ninja's card, which is larger than the
    // icon, so the card art backdrop used to catch the click. Give each icon its
    // own Button on its own rect so hits only count on the icon itself.
    void wireAddIcon(Image icon, int stat)
    {
        // The icon must take raycasts for its own Button to receive clicks. stat 1 means Atk and 2
        // means Def, as sent to the server and used in the success notice.
        icon.raycastTarget = true;
        Button b = icon.GetComponent<Button>();
        if (b == null)
        {
            b = icon.gameObject.AddComponent<Button>();
            b.targetGraphic = icon;
            b.transition = Selectable.Transition.None;
        }
        // Added only when missing, so wiring an icon twice does not stack press effects.
        if (icon.GetComponent<UiPressScale>() == null) icon.gameObject.AddComponent<UiPressScale>();
        b.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this, add(stat))); });
    }

    void setMultiplier(Toggle on, Toggle other)
    {
        // Only turning a toggle on calls this, so switching the current one off leaves both off
        // and the multiplier falls back to 1.
        if (syncingToggle || other == null) return;
        syncingToggle = true;
        other.isOn = false;
        syncingToggle = false;
    }

    int multiplier()
    {
        // If both toggles were somehow on, x100 wins.
        if (tglX100 != null && tglX100.isOn) return 100;
        if (tglX10 != null && tglX10.isOn) return 10;
        return 1;
    }

    IEnumerator load()
    {
        DataSet ds = null;
        // Table 0 holds the ninjas and table 1 the wallet; a missing reply or fewer than two
        // tables leaves the screen unchanged.
        yield return Connect.Exec4("EXECUTE dbo.P4PotentialInfo", (d) => { ds = d; });
        if (ds == null || ds.Tables.Count < 2) yield break;

        // 0 = ninjas, 1 = wallet
        team.Clear();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            team.Add(new NinjaRow
            {
                id = int.Parse(row["Id"].ToString()),
                img = row["Img"].ToString(),
                name = Lang.Ninja(row["Name"].ToString()),
                star = byte.Parse(row["Star"].ToString()),
                tier = byte.Parse(row["Tier"].ToString()),
                ascend = byte.Parse(row["Ascend"].ToString()),
                attribute = byte.Parse(row["Attribute"].ToString()),
                lv = int.Parse(row["Lv"].ToString()),
                atkPot = int.Parse(row["AtkPotential"].ToString()),
                defPot = int.Parse(row["DefPotential"].ToString()),
                chance = int.Parse(row["Chance"].ToString()),
            });
        }

        // TryParse leaves gold or pill at 0 if a value fails to parse, and with no wallet row the
        // previous values stay.
        if (ds.Tables[1].Rows.Count > 0)
        {
            DataRow w = ds.Tables[1].Rows[0];
            long.TryParse(w["Gold"].ToString(), out gold);
            int.TryParse(w["Pill"].ToString(), out pill);
        }

        buildTeamGrid();
        refreshWallet();

        // pendingSelectId is consumed once. Priority goes to that id, then to the previous
        // selection if it still exists, and otherwise the panel is cleared.
        int pick = ScrCommon.pendingSelectId;
        ScrCommon.pendingSelectId = 0;
        if (pick != 0 && findRow(pick) != null) selectNinja(pick);
        else if (selectedId != 0 && findRow(selectedId) != null) selectNinja(selectedId);
        else clearSelected();
    }

    NinjaRow findRow(int id) { return team.Find(x => x.id == id); }

    void buildTeamGrid()
    {
        // Walks backwards from the last child down to index 1, so the first child of contentTeam
        // survives every rebuild.
        for (int i = contentTeam.childCount - 1; i >= 1; i--) Destroy(contentTeam.GetChild(i).gameObject);
        rootFuelItem.SetActive(true);

        RectTransform tpl = rootFuelItem.GetComponent<RectTransform>();
        RectTransform content = contentTeam.GetComponent<RectTransform>();
        float rowHeight = tpl.sizeDelta.y + GapY;
        // Centres a block whose width is 450 (three SpacingX steps) plus one card. With content
        // 800 wide and a 120-wide card, startX = (800 - 570) / 2 + 60 = 175, giving card centres
        // at 175, 325, 475 and 625.
        float startX = (content.rect.width - (450 + tpl.sizeDelta.x)) / 2f + tpl.sizeDelta.x / 2f;
        float startY = tpl.anchoredPosition.y - 16;

        int col = 0, row = 0;
        int staggerIdx = 0;
        foreach (NinjaRow n in team)
        {
            GameObject item = Instantiate(rootFuelItem, contentTeam);
            // The sixth ninja (index 5) lands at col 1, row 1, which is startX + 150 and one
            // rowHeight down.
            item.GetComponent<RectTransform>().anchoredPosition = new Vector2(startX + col * SpacingX, startY - row * rowHeight);
            item.SetActive(true);
            if (!teamGridShown) UiPickerFx.StaggerIn(this, item.transform, staggerIdx);
            staggerIdx++;

            Image icon = item.transform.Find("ImageIcon").GetComponent<Image>();
            // Grid and selected cards both show the head art, found by inserting "head/" after the
            // "ninja/" folder in the stored path.
            icon.sprite = ScrCommon.LoadSprite("Images/" + n.img.Replace("ninja/", "ninja/head/"));
            UiNinjaCard.Fit(icon, 88f, 1f);
            UiCardSparks.ApplyFrame(icon, n.star, n.tier, false);
            UiNinjaCard.LvBadge(icon, n.lv);
            item.transform.Find("TextLv").gameObject.SetActive(false);
            ScrCommon.ShowAscendBadge(item.transform.Find("TextAscend"), n.ascend);
            Transform attr = item.transform.Find("ImageAttribute");
            if (attr != null) attr.gameObject.SetActive(false);
            n.go = item;

            // The id is copied into a local so each card's click handler captures its own ninja.
            int id = n.id;
            item.GetComponent<Button>().onClick.AddListener(() => { selectNinja(id); });

            col++;
            if (col >= PerRow) { col = 0; row++; }
        }
        rootFuelItem.SetActive(false);
        teamGridShown = team.Count > 0;

        int rows = team.Count > 0 ? Mathf.CeilToInt(team.Count / (float)PerRow) : 0;
        // Height covers all rows plus 56 of padding. Five ninjas make 2 rows, so the height is one
        // rowHeight + card height + 56; an empty team gives 0.
        content.sizeDelta = new Vector2(content.sizeDelta.x, team.Count > 0 ? (rows - 1) * rowHeight + tpl.sizeDelta.y + 40 + 16 : 0);

        // Scroll to the top rows of the team.
        ScrollRect sr = contentTeam.GetComponentInParent<ScrollRect>();
        if (sr != null) sr.verticalNormalizedPosition = 1;
    }

    void selectNinja(int id)
    {
        NinjaRow n = findRow(id);
        if (n == null) return;
        selectedId = id;

        imgSelected.sprite = ScrCommon.LoadSprite("Images/" + n.img.Replace("ninja/", "ninja/head/"));
        imgSelected.color = Color.white;
        UiNinjaCard.Fit(imgSelected, 196f, UiNinjaCard.ScaleInCanvas(imgSelected.transform));
        UiCardSparks.ApplyFrame(imgSelected, n.star, n.tier, true);
        UiNinjaCard.LvBadge(imgSelected, n.lv);
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), n.ascend);
        Transform attribute = imgSelected.transform.Find("ImageAttribute");
        if (attribute != null) attribute.gameObject.SetActive(false);

        txtSelectedName.text = n.name;
        txtSelectedLv.text = "";

        // Clearing statLoaded hides the base values until this ninja's own stats arrive, so old
        // numbers are never shown against the new pick.
        n.statLoaded = false;
        refreshPotential(n);
        StartCoroutine(loadNinjaStat(id));

        // Only the chosen card shows its tick, and every other card's tick is turned off.
        foreach (NinjaRow x in team)
        {
            if (x.go == null) continue;
            bool on = (x.id == id);
            Transform tick = x.go.transform.Find("ImageTick");
            if (tick != null) tick.gameObject.SetActive(on);
        }
    }

    void clearSelected()
    {
        selectedId = 0;
        imgSelected.sprite = defaultSelectedSprite;
        imgSelected.color = Color.white;
        UiCardSparks.ApplyFrame(imgSelected, 0, 0, false);
        UiNinjaCard.LvBadge(imgSelected, -1);
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), 0);
        if (defaultAttributeSprite != null)
        {
            Transform attr = imgSelected.transform.Find("ImageAttribute");
            if (attr != null) attr.GetComponent<Image>().sprite = defaultAttributeSprite;
        }
        txtSelectedName.text = "";
        txtSelectedLv.text = "";
        txtAtk.text = "";
        txtDef.text = "";
        txtChance.text = "";

        foreach (NinjaRow x in team)
        {
            if (x.go == null) continue;
            Transform tick = x.go.transform.Find("ImageTick");
            if (tick != null) tick.gameObject.SetActive(false);
            // Resets card scale along with the ticks, so no card is left enlarged after
            // deselection.
            x.go.transform.localScale = Vector3.one;
        }
    }

    // base = the ninja's actual stat, +N = potential points added (green)
    string statText(NinjaRow n, long baseValue, int potential)
    {
        // With base 1200 and potential 35 this gives "1200" followed by a green "+35"; before
        // stats load it is only the green "+35".
        string b = n.statLoaded ? baseValue.ToString() : "";
        return b + "<color=#7CFC00>+" + potential + "</color>";
    }

    void refreshPotential(NinjaRow n)
    {
        txtAtk.text = statText(n, n.baseAtk, n.atkPot);
        txtDef.text = statText(n, n.baseDef, n.defPot);
        txtChance.text = string.Format(Lang.T("Success rate: {0}%"), n.chance);
    }

    IEnumerator loadNinjaStat(int id)
    {
        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P2PotentialNinja @NinjaId = " + id, (d) => { dr = d; });
        // The row is looked up again after the wait because load may have rebuilt the team. A late
        // reply for an earlier pick still updates that row but does not redraw the panel.
        NinjaRow n = findRow(id);
        if (dr == null || n == null) yield break;

        n.baseAtk = long.Parse(dr["BaseAtk"].ToString());
        n.baseDef = long.Parse(dr["BaseDef"].ToString());
        n.atkPot = int.Parse(dr["AtkPotential"].ToString());
        n.defPot = int.Parse(dr["DefPotential"].ToString());
        n.chance = int.Parse(dr["Chance"].ToString());
        n.statLoaded = true;
        if (selectedId == id) refreshPotential(n);
    }

    void refreshWallet()
    {
        txtChak.text = ScrCommon.FormatK(pill);
        txtGold.text = ScrCommon.FormatK(gold);
    }

    IEnumerator add(int stat)
    {
        NinjaRow n = findRow(selectedId);
        // Without a selection it shows a notice and skips the server call.
        if (n == null) { yield return notice(Lang.T("Select a ninja first!")); yield break; }

        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P1PotentialAdd @NinjaId = " + selectedId + ", @Stat = " + stat + ", @Times = " + multiplier(), (d) => { dr = d; });
        // A missing reply is treated as result "0" and ends in "Failed!".
        string result = dr != null ? dr["Result"].ToString() : "0";

        // Results 2 and 3 also carry fresh values, so potentials and wallet are refreshed before
        // their error notice shows.
        if (result == "1" || result == "2" || result == "3")
        {
            n.atkPot = int.Parse(dr["AtkPotential"].ToString());
            n.defPot = int.Parse(dr["DefPotential"].ToString());
            long.TryParse(dr["Gold"].ToString(), out gold);
            int.TryParse(dr["Pill"].ToString(), out pill);
            int.TryParse(dr["Chance"].ToString(), out n.chance);
            // Passes the new gold to the main scene and asks it to reload when shown again.
            ScrMain.strGold = gold.ToString();
            ScrMain.needReload = true;
            refreshPotential(n);
            refreshWallet();
        }

        if (result == "1")
        {
            // Success is the number of tries that landed; for example x10 with four hits shows
            // "Atk +4".
            int success = int.Parse(dr["Success"].ToString());
            yield return ScrCommon.Notice(panelNotice, txtNotice, (stat == 1 ? "Atk" : "Def") + " +" + success, 1.5f);
        }
        else if (result == "2") yield return notice(Lang.T("Not enough Chakra Pills!"));
        else if (result == "3") yield return notice(Lang.T("Not enough Gold!"));
        else yield return notice(Lang.T("Failed!"));
    }

    void askRestore()
    {
        NinjaRow n = findRow(selectedId);
        if (n == null) { StartCoroutine(notice(Lang.T("Select a ninja first!"))); return; }
        // The refund equals all points spent; Atk 12 plus Def 8 asks to restore 20 points for 20
        // pills.
        int total = n.atkPot + n.defPot;
        if (total < 1) { StartCoroutine(notice(Lang.T("Nothing to restore!"))); return; }

        txtRestoreYesNo.text = string.Format(Lang.T("Restore {0} points and get {0} Chakra Pills back for 1000 Diamond?"), total);
        panelRestoreYesNo.SetActive(true);
    }

    IEnumerator restore()
    {
        // Uses selectedId at confirm time, which is the ninja shown in the confirm panel because
        // that panel stays open until confirmed or rejected.
        NinjaRow n = findRow(selectedId);
        if (n == null) yield break;

        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P1PotentialRestore @NinjaId = " + selectedId, (d) => { dr = d; });
        string result = dr != null ? dr["Result"].ToString() : "0";

        if (result == "1")
        {
            n.atkPot = 0;
            n.defPot = 0;
            int.TryParse(dr["Pill"].ToString(), out pill);
            // Diamond is passed to the main scene as the raw reply string, and needReload makes it
            // refresh there.
            ScrMain.strDiamond = dr["NewDiamond"].ToString();
            ScrMain.needReload = true;
            refreshPotential(n);
            refreshWallet();
            yield return notice(string.Format(Lang.T("Got {0} Chakra Pills back!"), dr["Refund"]));
        }
        else if (result == "3") yield return notice(Lang.T("Not enough Diamond!"));
        else if (result == "4") yield return notice(Lang.T("Nothing to restore!"));
        else yield return notice(Lang.T("Failed!"));
    }

    IEnumerator notice(string message)
    {
        // General notices stay up for 2 seconds, while the add success notice uses 1.5.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }
}

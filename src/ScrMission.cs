using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Mission scene (Daily / Weekly / Monthly / Main tabs). The rows are cloned
// from a template into a ScrollView Content, one per mission of the selected
// tab, each with its progress, reward and a Claim / Go button; Claim-All
// claims every ready mission of the selected tab at once.
public class ScrMission : MonoBehaviour
{
    public Button[] btnTabs;          // 4 tab buttons: Daily, Weekly, Monthly, Story
    public GameObject[] dotTabs;      // red dot: a unit in that tab is ready to claim
    public TextMeshProUGUI txtTabLabel; // fixed "Completed" caption
    public TextMeshProUGUI txtReset;  // time left until the tab's deadline
    public TextMeshProUGUI txtTabPct; // the selected tab's completion % (right of its bar)
    public TextMeshProUGUI txtEmpty;  // empty-tab notice

    // the selected tab's own progress bar fill: fill width = its %
    public RectTransform barTabFill;
    public RectTransform content;         // ScrollView Content (top-anchored, pivot 0.5/1)
    public GameObject rowTemplate;        // child 0 of Content, inactive; cloned per mission
    public Button btnInfo;                // (i) toggles panelInfo
    public Button btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;       // help text, rich text (Lang.T at runtime)
    public TextMeshProUGUI txtNotice;
    public GameObject panelNotice;

    // rounded panels and discs, their sprites are generated at runtime
    public Image[] imgRound;
    public Image[] imgDisc;

    // reveal popup, hidden at start
    public GameObject panelReveal;
    public Image imgRevealBg;
    public Image imgRevealIcon;
    public TextMeshProUGUI txtRevealLabel;

    // gift box icon for rows with a reward list, and the rewards popup's
    // background, set from the Inspector.
    public Sprite sprGiftBox;
    public Sprite sprPopupBg;

    const string PrefTab = "MissionTab";
    DataTable missions;
    int curTab;
    Button btnClaimAll;
    RectTransform barTab;   // the RectTransform behind txtTabPct (the selected tab's progress bar)
    float barW0;            // its width at design size
    /// <summary>
    /// The same width is used to place the button and to shrink the bar, with a 12 gap between
    /// them.
    /// </summary>
    const float ClaimAllW = 170f;
    string helpText = "";

    static readonly Color TabOn  = new Color(1f, 0.85f, 0.35f, 1f);
    static readonly Color TabOff = new Color(0.62f, 0.46f, 0.3f, 1f);
    static readonly Color32 Gold  = new Color32(243, 193, 74, 255);
    static readonly Color32 Green = new Color32(63, 163, 77, 255);
    static readonly Color32 Ink   = new Color32(90, 58, 26, 255);
    static readonly Color32 Dim   = new Color32(138, 106, 66, 255);
    static readonly Color Gray    = new Color(0.6f, 0.6f, 0.6f, 1f);

    void Start()
    {
        foreach (var i in imgRound) { i.sprite = UiShapes.Round(); i.type = Image.Type.Sliced; }
        foreach (var i in imgDisc)  { i.sprite = UiShapes.Disc(); }
        panelReveal.SetActive(false);
        panelInfo.SetActive(false);
        rowTemplate.SetActive(false);
        txtEmpty.gameObject.SetActive(false);
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Missions[/h]\n" +
            "[*] [b]Daily[/] resets at [y]0h[/], [b]Weekly[/] at [y]0h Monday[/], [b]Monthly[/] at [y]0h on the 1st[/]\n" +
            "[*] Reach the goal then [g]Claim[/] the reward - [r]unclaimed rewards are lost when the period ends[/]\n" +
            "[*] [b]Main Story[/] never resets: do the steps in order, claim one to unlock the next\n" +
            "[*] The [y]%[/] bar at the top is your overall progress for that tab"));
        // The localized help is kept here and put back each time the info panel opens, because
        // txtInfo also serves as the rewards popup's Body.
        helpText = txtInfo.text;
        btnInfo.onClick.AddListener(() => { txtInfo.text = helpText; panelInfo.SetActive(true); });
        btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
        int n = btnTabs.Length;
        for (int i = 0; i < n; i++)
        {
            int t = i;
            btnTabs[i].onClick.AddListener(() => showTab(t));
            dotTabs[i].SetActive(false);
        }
        // A saved tab index outside the current tab count is clamped into range.
        curTab = Mathf.Clamp(PlayerPrefs.GetInt(PrefTab, 0), 0, n - 1);
        buildClaimAll();
        StartCoroutine(loadMission());
    }

    IEnumerator loadMission()
    {
        DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P3MissionList",
            d => dt = d);
        // A failed load keeps the rows already shown. Before the first load, showTab does nothing
        // because missions is still null.
        if (dt == null) yield break;
        missions = dt;
        showTab(curTab);
    }

    static int period(DataRow r) { return Convert.ToInt32(r["Period"]); }
    /// <summary>
    /// Periods 1 to 3 map to tabs 0 to 2, and any period of 4 or more maps to the story tab 3. A
    /// period of 0 or less gives a negative tab, which showTab skips.
    /// </summary>
    static int tabOf(DataRow r)  { int p = period(r); return p < 5 ? p - 1 : 3; }

    // one ScrollView row per mission of the selected tab: its progress bar,
    // its reward, Claim when ready, Go jumps to the objective.
    void showTab(int tab)
    {
        if (missions == null) return;
        curTab = tab;
        PlayerPrefs.SetInt(PrefTab, tab);
        for (int i = 0; i < btnTabs.Length; i++)
            btnTabs[i].image.color = i == tab ? TabOn : TabOff;

        // rebuild Content from the template: the % on the right is the tab's
        // own completion, red dot on a tab = a reward in it is ready to claim
        for (int i = content.childCount - 1; i >= 1; i--)
            Destroy(content.GetChild(i).gameObject);
        bool[] hasReady = new bool[btnTabs.Length];
        int tabPct = 0, shown = 0;
        var tmpl = rowTemplate.GetComponent<RectTransform>();
        float y = 0f, pitch = tmpl.sizeDelta.y + 8f;
        foreach (DataRow r in missions.Rows)
        {
            int t = tabOf(r);
            if (t < 0 || t >= btnTabs.Length) continue;
            // The ready flag is collected for every tab before the tab filter, so the red dots on
            // other tabs stay correct whichever tab is shown.
            if (Convert.ToInt32(r["TabReady"]) > 0) hasReady[t] = true;
            if (t != tab) continue;
            // Every row of a tab carries the same TabPct, so the last matching row's value is
            // used. With no rows the tab shows 0%.
            tabPct = Convert.ToInt32(r["TabPct"]);
            var item = Instantiate(rowTemplate, content);
            item.SetActive(true);
            // Rows stack downward from the top of Content, pitch apart.
            item.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -y);
            fillRow(item, r);
            y += pitch;
            shown++;
        }
        for (int i = 0; i < btnTabs.Length; i++) dotTabs[i].SetActive(hasReady[i]);
        showClaimAll(hasReady[tab]);
        // The height is rows × pitch minus the gap after the last row. For example, with 100-high
        // rows and 3 rows, y is 324 and the height is 316. With no rows the height is clamped to
        // 0.
        content.sizeDelta = new Vector2(content.sizeDelta.x, Mathf.Max(0f, y - 8f));
        content.anchoredPosition = Vector2.zero;
        txtEmpty.gameObject.SetActive(shown == 0);
        txtTabLabel.text = Lang.T("Completed");
        txtTabPct.text = tabPct + "%";
        // fill = value/max
        barTabFill.anchorMax = new Vector2(Mathf.Clamp01(tabPct / 100f), barTabFill.anchorMax.y);
        txtReset.text = resetText(tab);
    }

    void fillRow(GameObject item, DataRow r)
    {
        int id = Convert.ToInt32(r["Id"]);
        int count = Convert.ToInt32(r["Count"]), target = Convert.ToInt32(r["Target"]);
        int pct = Convert.ToInt32(r["Pct"]), state = Convert.ToInt32(r["State"]);
        // A NULL GoScene becomes "", which hides the button for an unfinished mission.
        string go = r["GoScene"] == DBNull.Value ? "" : r["GoScene"].ToString();
        string name = Lang.T(r["Name"].ToString());
        var t  = item.transform;
        var txtName = t.Find("txtName").GetComponent<TextMeshProUGUI>();
        txtName.text = name;
        txtName.color = Ink;
        var txtReward = t.Find("txtReward").GetComponent<TextMeshProUGUI>();
        txtReward.text = "x" + r["RewardQty"].ToString();
        var imgIcon = t.Find("imgIcon").GetComponent<Image>();
        // the single RewardImg is shown as-is; rows with a reward list get
        // sprGiftBox instead (gray when locked), tappable to show the rewards
        var icon = r["RewardImg"] == DBNull.Value ? null : ScrCommon.LoadSprite("Images/" + r["RewardImg"]);
        imgIcon.sprite = icon;
        imgIcon.enabled = icon != null;
        // A non-empty RewardList replaces the single RewardImg icon set just above with the gift
        // box.
        if (r.Table.Columns.Contains("RewardList") && r["RewardList"] != DBNull.Value
            && r["RewardList"].ToString() != "")
            fillGiftBox(imgIcon, txtReward, r, state == 3);
        var fill = t.Find("bar/barFill").GetComponent<RectTransform>();
        fill.anchorMax = new Vector2(Mathf.Clamp01(pct / 100f), fill.anchorMax.y);
        // Gold is used for not-started and locked missions, and green for ready and claimed ones.
        fill.GetComponent<Image>().color = (state == 0 || state == 3) ? (Color)Gold : (Color)Green;
        t.Find("bar/txtPct").GetComponent<TextMeshProUGUI>().text =
            count.ToString("N0") + "/" + target.ToString("N0") + "  " + pct + "%";
        var btn = t.Find("btnAct").GetComponent<Button>();
        var lbl = btn.transform.Find("txtAct").GetComponent<TextMeshProUGUI>();
        // Clears any listeners on the cloned button, so a tap runs only the action for this row's
        // state.
        btn.onClick.RemoveAllListeners();
        btn.gameObject.SetActive(true);
        btn.interactable = true;
        if (state == 1)                                     // ready: Claim
        {
            btn.image.color = Color.white;
            lbl.text = Lang.T("Claim");
            // The claim runs only after the rewards popup confirms. Cancelling it sends nothing.
            btn.onClick.AddListener(() => showRewards(rewardsOf(r),
                () => StartCoroutine(ScrCommon.Guarded(this, claim(id)))));
        }
        else if (state == 2)                                // done: gray "Claimed"
        {
            btn.image.color = Gray;
            btn.interactable = false;
            lbl.text = Lang.T("Claimed");
        }
        else if (state == 3)                                // locked: gray "Locked"
        {
            btn.image.color = Gray;
            btn.interactable = false;
            lbl.text = Lang.T("Locked");
        }
        else if (go != "")                                  // not done yet: jump to the objective's scene
        {
            btn.image.color = TabOff;
            lbl.text = Lang.T("Go");
            btn.onClick.AddListener(() => SceneManager.LoadScene(go));
        }
        else
        {
            btn.gameObject.SetActive(false);
        }
    }

    // gift box icon: tappable to show the same rewards popup as a Claim
    // button; the reward qty label is hidden, the popup shows it per item.
    void fillGiftBox(Image imgIcon, TextMeshProUGUI txtReward, DataRow r, bool locked)
    {
        imgIcon.sprite = sprGiftBox;
        imgIcon.enabled = imgIcon.sprite != null;
        imgIcon.color = locked ? Gray : Color.white;
        imgIcon.raycastTarget = true;
        txtReward.gameObject.SetActive(false);
        var b = imgIcon.GetComponent<Button>();
        // The Button is added on the first fill only. Later fills reuse it and replace its
        // listener.
        if (b == null) b = imgIcon.gameObject.AddComponent<Button>();
        b.transition = Selectable.Transition.None;     // no built-in highlight/pressed flash on the icon-only button
        b.onClick.RemoveAllListeners();
        b.onClick.AddListener(() => showRewards(rewardsOf(r), null));
    }

    // reward popup: same panel + each item's own image, so a Claim button
    // and a tapped gift box match.
    void showRewards(List<UiClaimPopup.Item> items, Action onClaim)
    {
        var skin = new UiClaimPopup.Skin
        {
            Panel = sprPopupBg,
            Close = btnCloseInfo.image.sprite,
            ButtonTemplate = rowTemplate.transform.Find("btnAct").GetComponent<Button>(),
            Body = txtInfo,
            Num = txtTabPct,
        };
        UiClaimPopup.Show(transform, skin, Lang.T("Rewards"), items, onClaim);
    }

    // "Claim all": one sp call claims every ready mission of the selected tab.
    void buildClaimAll()
    {
        // Claim-All sits at the right end of the Completed bar (txtTabPct's
        // own backdrop), the bar shrinks to make room for it
        barTab = ((RectTransform)txtTabPct.transform.parent);
        barW0 = barTab.sizeDelta.x;
        btnClaimAll = Instantiate(rowTemplate.transform.Find("btnAct").GetComponent<Button>(), barTab.parent);
        btnClaimAll.name = "ButtonClaimAll";
        btnClaimAll.image.color = Color.white;
        var ca = btnClaimAll.transform.Find("txtAct").GetComponent<TextMeshProUGUI>();
        ca.text = Lang.T("All");
        ca.color = Color.black;
        ca.fontStyle = FontStyles.Bold;                 // black bold regardless of the row button's own label
        var ca_rt = (RectTransform)btnClaimAll.transform;
        ca_rt.anchorMin = barTab.anchorMin;
        ca_rt.anchorMax = barTab.anchorMax;
        ca_rt.pivot = new Vector2(1f, 0.5f);
        ca_rt.sizeDelta = new Vector2(ClaimAllW, 56f);
        // The button's right edge (pivot x = 1) goes at the bar's right end at design width. For
        // example, with pivot 0.5, x 0 and barW0 600, it sits at x 300. The y offset moves it to
        // the bar's vertical centre when the bar's pivot isn't centred.
        ca_rt.anchoredPosition = new Vector2(
            barTab.anchoredPosition.x + barW0 * (1f - barTab.pivot.x),
            barTab.anchoredPosition.y + (0.5f - barTab.pivot.y) * barTab.sizeDelta.y);
        btnClaimAll.onClick.RemoveAllListeners();
        btnClaimAll.onClick.AddListener(() =>
        {
            // same rewards popup the Claim button shows, accumulated from
            // every ready mission of the selected tab
            var all = new List<UiClaimPopup.Item>();
            foreach (DataRow r in missions.Rows)
                if (tabOf(r) == curTab && Convert.ToInt32(r["State"]) == 1)
                    mergeInto(all, rewardsOf(r));
            // The tab is captured now, so switching tabs while the popup is open still claims the
            // tab whose rewards were listed.
            int tab = curTab;
            showRewards(all, () =>
                StartCoroutine(ScrCommon.Guarded(this, claimAll(tab))));
        });
        // Starts hidden; showTab shows it only when the selected tab has a ready reward.
        btnClaimAll.gameObject.SetActive(false);        // shown only when a reward is ready
    }

    // show Claim-All only while at least one reward is ready to claim on the
    // selected tab; the % value stays.
    void showClaimAll(bool show)
    {
        btnClaimAll.gameObject.SetActive(show);
        // keep the bar's left edge and change its width on the right only
        float leftEdge = barTab.anchoredPosition.x - barTab.sizeDelta.x * barTab.pivot.x;
        float w = show ? barW0 - ClaimAllW - 12f : barW0;
        barTab.sizeDelta = new Vector2(w, barTab.sizeDelta.y);
        barTab.anchoredPosition = new Vector2(
            leftEdge + w * barTab.pivot.x, barTab.anchoredPosition.y);
    }

    // every item a mission row gives: RewardList "img|qty|name|vnName" groups
    // joined by ";", else the single RewardImg/RewardQty
    static List<UiClaimPopup.Item> rewardsOf(DataRow r)
    {
        var list = new List<UiClaimPopup.Item>();
        string s = r.Table.Columns.Contains("RewardList") && r["RewardList"] != DBNull.Value
            ? r["RewardList"].ToString() : "";
        if (s != "")
        {
            foreach (string grp in s.Split(';'))
            {
                var p = grp.Split('|');
                // A group without a numeric quantity is skipped. This includes the empty piece a
                // trailing ";" leaves behind.
                if (p.Length >= 2 && long.TryParse(p[1], out long q))
                    // vnName (p[3]): the SP's own VN localization of the item, when present
                    list.Add(new UiClaimPopup.Item {
                        Sprite = ScrCommon.LoadSprite("Images/" + p[0]),
                        Name = p.Length > 3 && Lang.IsVietnamese && p[3] != "" ? p[3] : (p.Length > 2 ? ScrCommon.ItemName(p[2]) : ""),
                        Qty = q });
            }
        }
        else if (r["RewardImg"] != DBNull.Value)
        {
            list.Add(new UiClaimPopup.Item {
                Sprite = ScrCommon.LoadSprite("Images/" + r["RewardImg"]),
                Name = r["RewardName"] == DBNull.Value ? "" : ScrCommon.ItemName(r["RewardName"].ToString()),
                Qty = Convert.ToInt64(r["RewardQty"]) });
        }
        return list;
    }

    // all = all + add (stacking items with the same picture and name)
    static void mergeInto(List<UiClaimPopup.Item> all, List<UiClaimPopup.Item> add)
    {
        foreach (var it in add)
        {
            // Items stack only when both the sprite reference and the name match. Otherwise they
            // are listed separately.
            var hit = all.Find(x => x.Sprite == it.Sprite && x.Name == it.Name);
            if (hit != null) hit.Qty += it.Qty;
            else all.Add(it);
        }
    }

    string resetText(int tab)
    {
        // The story tab never resets, so it gets no countdown.
        if (tab >= 3) return "";
        DateTime now = DateTime.UtcNow;
        // All reset deadlines are computed on a clock shifted from UTC by 7 hours, so midnight,
        // Monday and the 1st fall on that clock's day.
        DateTime vn = now.AddHours(7);
        DateTime next;
        if (tab == 0) next = vn.Date.AddDays(1);
        else if (tab == 1) { int daysToMonday = (1 - (int)vn.DayOfWeek + 7) % 7; next = vn.Date.AddDays(daysToMonday == 0 ? 7 : daysToMonday); }
        else next = new DateTime(vn.Year, vn.Month, 1).AddMonths(1);
        TimeSpan ts = next - vn;
        // From 24 hours up, the text shows days and hours. For example, 30h 20m shows as "1d 6h"
        // and 5h 20m shows as "5h 20m".
        string s = ts.TotalHours >= 24 ? ((int)ts.TotalDays) + "d " + ts.Hours + "h"
                                       : ts.Hours + "h " + ts.Minutes + "m";
        return Lang.T("Resets in") + " " + s;
    }

    // Result: 1 = received, 2 = reward slot full, else claim failed
    IEnumerator claim(int missionId)
    {
        DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P1MissionClaim2 @MissionId = " + missionId,
            d => dt = d);
        if (dt == null) yield break;
        // An empty result table counts as "0", which shows the generic failure notice.
        string res = dt.Rows.Count > 0 ? dt.Rows[0]["Result"].ToString() : "0";
        if (res != "1")
        {
            yield return ScrCommon.Notice(panelNotice, txtNotice,
                Lang.T(res == "2" ? "Full slot!" : "Claim failed!"), 2f);
            yield break;
        }
        // Set before the reload, so the main scene refreshes even if this scene is left while the
        // reload is still running.
        ScrMain.NeedReloadMission = true;   // Main reloads its missions on return
        yield return loadMission();
        yield return ScrCommon.Notice(panelNotice, txtNotice, Lang.T("Received"), 2f);
    }

    // Result: 1 = ok, 2 = slot full, 0 otherwise; Claimed = missions claimed,
    // Full > 0 = the slot filled up.
    IEnumerator claimAll(int tab)
    {
        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P2MissionClaimAll @Tab = " + tab,
            r => dr = r);
        // No returned row counts as "0".
        string res = dr != null ? dr["Result"].ToString() : "0";
        string msg;
        if (res == "1")
        {
            // A missing or unparsable Full leaves full at 0, so no slot warning is added.
            int full = 0; int.TryParse(dr["Full"].ToString(), out full);
            msg = Lang.T("Claimed rewards from ") + dr["Claimed"] + Lang.T(" missions")
                + (full > 0 ? "\n" + Lang.T("Full slot!") : "");
        }
        else msg = Lang.T(res == "2" ? "Full slot!" : "Claim failed!");
        // The list is reloaded after every claim-all attempt, whatever its result, so the rows
        // match the server's state.
        ScrMain.NeedReloadMission = true;   // Main reloads its missions on return
        yield return loadMission();
        yield return ScrCommon.Notice(panelNotice, txtNotice, msg, 2f);
    }
}

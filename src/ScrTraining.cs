/*
 * Runs a training screen where the player picks one of three caves, then a tier (1 to 6) in attack
 * or defend mode, then one of ten stages to battle. Start wires every button, builds a two-tab
 * info panel and awaits loadStatus, which loads cave, tier and optional item tables from the
 * server. The fields curCave, curMode and curTier are set by the cave, mode and tier buttons and
 * read by every later query, sprite path and panel refresh. A stage button runs battle, which
 * either loads a replay scene additively or shows a notice. When the replay closes, afterBattle
 * reloads status and the stage list, then reports a loss using lastRunsLeft.
 */
using System.Collections;
using System.Data;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ScrTraining : MonoBehaviour
{
    /// <summary>
    /// Kept so showInfoTab can rebuild the Guide tab each time with the current schedule appended.
    /// </summary>
    private string guideText;
    /// <summary>
    /// Index 0 is the Guide tab and 1 is the Caves tab; both arrays are filled by buildInfoTabs and
    /// must be set before showInfoTab runs.
    /// </summary>
    private readonly Image[] infoTabBg = new Image[2];
    private readonly TextMeshProUGUI[] infoTabText = new TextMeshProUGUI[2];
    /// <summary>
    /// Moves the info body down to y -62 and sets its height to 470, leaving room for two tab
    /// buttons at x ±112, y 232. The tab labels copy the font of the panel's "Title" child, or of
    /// txtInfo when there is none. It is called once from Start, after UiInfoPopup.Setup.
    /// </summary>
    private void buildInfoTabs(string guide)
    {
        guideText = guide;
        Transform panel = panelInfo.transform;
        RectTransform body = txtInfo.rectTransform;
        body.anchoredPosition = new Vector2(body.anchoredPosition.x, -62f);
        body.sizeDelta = new Vector2(body.sizeDelta.x, 470f);
        Transform ttl = panel.Find("Title");
        TextMeshProUGUI font = ttl != null ? ttl.GetComponent<TextMeshProUGUI>() : txtInfo;
        string[] names = { "Guide", "Caves" };
        for (int t = 0; t < 2; t++)
        {
            // Copies the loop counter so each click lambda keeps its own index; capturing t
            // directly would give every listener the final value 2, which is out of range for the
            // tab arrays.
            int tab = t;
            RectTransform tr = ScrCommon.NewRect("Tab" + t, panel, new Vector2(t == 0 ? -112f : 112f, 232f), new Vector2(208f, 56f));
            Image bg = tr.gameObject.AddComponent<Image>();
            bg.sprite = UiShapes.Round();
            bg.type = Image.Type.Sliced;
            bg.pixelsPerUnitMultiplier = 2f;
            TextMeshProUGUI lbl = ScrCommon.NewRect("Text", tr, Vector2.zero, new Vector2(200f, 48f)).gameObject.AddComponent<TextMeshProUGUI>();
            lbl.font = font.font;
            lbl.fontSharedMaterial = font.fontSharedMaterial;
            lbl.fontStyle = FontStyles.Bold;
            lbl.text = Lang.T(names[t]);
            lbl.fontSize = 26f;
            lbl.alignment = TextAlignmentOptions.Center;
            lbl.textWrappingMode = TextWrappingModes.NoWrap;
            lbl.raycastTarget = false;
            Button b = tr.gameObject.AddComponent<Button>();
            b.targetGraphic = bg;
            tr.gameObject.AddComponent<UiPressScale>();
            b.onClick.AddListener(() => showInfoTab(tab));
            infoTabBg[t] = bg;
            infoTabText[t] = lbl;
        }
        // Every press of the info button reopens on the Guide tab, whichever tab was left
        // selected.
        btnInfo.onClick.AddListener(() => showInfoTab(0));
        showInfoTab(0);
    }
    /// <summary>
    /// Paints the chosen tab gold with ink text and the other tab wood. It regenerates the body on
    /// each call, so text reflects caveTable even though that table loads after buildInfoTabs ran.
    /// Before loading, Guide shows only the guide and Caves shows "Loading...".
    /// </summary>
    private void showInfoTab(int tab)
    {
        for (int k = 0; k < 2; k++)
        {
            bool on = k == tab;
            infoTabBg[k].color = on ? UiPalette.Gold : UiPalette.Wood;
            infoTabText[k].color = on ? UiPalette.Ink : UiPalette.TextOnDark;
        }
        txtInfo.text = UiInfoPopup.Rich(tab == 0 ? guideText + scheduleText() : caveInfoText());
    }
    /// <summary>
    /// Index equals the bit position tested in AttrMask; slot 0 is empty and never read, because
    /// the loop starts at 1.
    /// </summary>
    private static readonly string[] ElementNames = { "", "Fire", "Wind", "Water", "Lightning", "Earth" };
    /// <summary>
    /// Indexed by the numbers in OpenDays. openDays accepts only 1 to 6, so Sunday is never listed
    /// per cave; scheduleText adds a fixed Sunday line instead.
    /// </summary>
    private static readonly string[] DayNames = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
    /// <summary>
    /// Returns an empty string without cave data, so the Guide tab then shows only the guide.
    /// Otherwise it adds a heading, one bullet per cave row with its open days, and the fixed
    /// Sunday line.
    /// </summary>
    private string scheduleText()
    {
        if (caveTable == null || caveTable.Rows.Count == 0) return "";
        StringBuilder sb = new StringBuilder("\n[h]").Append(Lang.T("Schedule")).Append("[/h]");
        foreach (DataRow row in caveTable.Rows)
            sb.Append("\n[*] ").Append(Lang.D("cave", row["Name"].ToString())).Append(": [y]").Append(string.Join(", ", openDays(row).ToArray())).Append("[/]");
        sb.Append("\n[*] [g]").Append(Lang.T("Sunday: all 3 caves open")).Append("[/]");
        return sb.ToString();
    }
    /// <summary>
    /// Splits the comma-separated OpenDays value and trims each part; for example "1, 3,0,x,7"
    /// yields Monday and Wednesday, because 0, 7 and non-numbers are skipped.
    /// </summary>
    private static System.Collections.Generic.List<string> openDays(DataRow row)
    {
        System.Collections.Generic.List<string> open = new System.Collections.Generic.List<string>();
        foreach (string d in row["OpenDays"].ToString().Split(','))
        {
            int n;
            if (int.TryParse(d.Trim(), out n) && n >= 1 && n < 7) open.Add(Lang.T(DayNames[n]));
        }
        return open;
    }
    /// <summary>
    /// Lists the best elements for each cave row, decoded from AttrMask, plus that cave's reward
    /// item when one is found. The wrong-element penalties are overwritten on each row, so the last
    /// non-null value wins. wrongSuper and wrongKage stay -1 when their column is absent or always
    /// null, which hides those lines. wrong defaults to 0 and is always printed.
    /// </summary>
    private string caveInfoText()
    {
        if (caveTable == null || caveTable.Rows.Count == 0) return Lang.T("Loading...");
        StringBuilder sb = new StringBuilder("[h]").Append(Lang.T("Best elements")).Append("[/h]");
        int wrong = 0, wrongSuper = -1, wrongKage = -1;
        foreach (DataRow row in caveTable.Rows)
        {
            int cave = int.Parse(row["Cave"].ToString());
            int mask = row["AttrMask"] != System.DBNull.Value ? int.Parse(row["AttrMask"].ToString()) : 0;
            if (row["DebuffPct"] != System.DBNull.Value) wrong = int.Parse(row["DebuffPct"].ToString());
            if (row.Table.Columns.Contains("DebuffPctSuper") && row["DebuffPctSuper"] != System.DBNull.Value) wrongSuper = int.Parse(row["DebuffPctSuper"].ToString());
            if (row.Table.Columns.Contains("DebuffPctKage") && row["DebuffPctKage"] != System.DBNull.Value) wrongKage = int.Parse(row["DebuffPctKage"].ToString());
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            // Example: mask 6 has bits 1 and 2 set, giving Fire and Wind. A mask of 0, or DBNull,
            // gives an empty list, so nothing appears between the colour tags.
            for (int k = 1; k < ElementNames.Length; k++) if ((mask & (1 << k)) != 0) names.Add(Lang.T(ElementNames[k]));
            sb.Append("\n[*] ").Append(Lang.D("cave", row["Name"].ToString())).Append(": [g]").Append(string.Join(", ", names.ToArray())).Append("[/]");
            string item = caveItemName(cave);
            // caveItemName returns an empty string when there is no match, and the item suffix is
            // then left out.
            if (item != "") sb.Append(" - [b]").Append(item).Append("[/]");
        }
        sb.Append("\n[h]").Append(Lang.T("Wrong element")).Append("[/h]");
        sb.Append("\n[*] ").Append(string.Format(Lang.T("Normal ninja: [r]-{0}% power[/]"), wrong));
        if (wrongSuper >= 0)
            sb.Append("\n[*] ").Append(string.Format(Lang.T("Super: [r]-{0}% power[/]"), wrongSuper));
        if (wrongKage >= 0)
            sb.Append("\n[h]").Append(Lang.T("Kage")).Append("[/h]\n[*] ").Append(string.Format(Lang.T("Kage element only: [r]-{0}%[/] power."), wrongKage));
        return sb.ToString();
    }
    /// <summary>
    /// Scans linearly and returns the first row whose Cave matches, passing ItemName2 only when
    /// that column exists. It returns an empty string when no item table has loaded or no row
    /// matches.
    /// </summary>
    private string caveItemName(int cave)
    {
        if (caveItemTable == null) return "";
        foreach (DataRow row in caveItemTable.Rows)
            if (int.Parse(row["Cave"].ToString()) == cave)
                return ScrCommon.DbName(row["ItemName"], row.Table.Columns.Contains("ItemName2") ? row["ItemName2"] : null);
        return "";
    }

    public GameObject panelCave, panelTier, panelStage, panelNotice, panelInfo;
    public GameObject imageLoading;
    public TextMeshProUGUI txtNotice, txtInfo;
    public Button btnBack, btnInfo, btnCloseInfo;
    public Button btnCave1, btnCave2, btnCave3;
    public TextMeshProUGUI txtCaveName1, txtCaveStatus1, txtCaveName2, txtCaveStatus2, txtCaveName3, txtCaveStatus3;
    public TextMeshProUGUI txtTitleCave;
    public TextMeshProUGUI txtTierCaveName, txtTierRuns;
    public Button btnBackTier, btnAtk, btnDef;
    public Button btnTier1, btnTier2, btnTier3, btnTier4, btnTier5, btnTier6;
    public TextMeshProUGUI txtTier1, txtTier2, txtTier3, txtTier4, txtTier5, txtTier6;
    public TextMeshProUGUI txtStageTitle, txtStageRuns;
    public Button btnBackStage;
    public Button btnStage1, btnStage2, btnStage3, btnStage4, btnStage5, btnStage6, btnStage7, btnStage8, btnStage9, btnStage10;
    public TextMeshProUGUI txtStage1, txtStage2, txtStage3, txtStage4, txtStage5, txtStage6, txtStage7, txtStage8, txtStage9, txtStage10;
    public Sprite spriteStageOpen, spriteStageLocked;
    public Image imgStageMap;
    public Toggle tglAutoSkip;
    public TextMeshProUGUI txtAutoSkip;

    /// <summary>
    /// All three tables stay null until loadStatus succeeds. caveItemTable is set only when a third
    /// result set arrives and keeps its old value otherwise.
    /// </summary>
    DataTable caveTable, tierTable, caveItemTable;
    /// <summary>
    /// Mode 1 is attack and 2 is defend. All three values are 1-based, and curCave - 1 indexes
    /// cavePrefix and mapSpriteSuffix, so curCave must stay in 1..3.
    /// </summary>
    int curCave = 1, curMode = 1, curTier = 1;
    /// <summary>
    /// Set by battle before the replay starts, and read by afterBattle once it closes.
    /// </summary>
    bool lastWin = true;
    /// <summary>
    /// Positions of stages 1 to 10 for cave 1 as fractions of the map size: x runs left to right
    /// and y top to bottom. enterTier flips y when converting.
    /// </summary>
    static readonly Vector2[] stagePosMyoboku = new Vector2[]
    {
        new Vector2(0.836f, 0.8072f), new Vector2(0.5351f, 0.7862f), new Vector2(0.2461f, 0.7313f), new Vector2(0.1293f, 0.5584f), new Vector2(0.3397f, 0.4271f),
        new Vector2(0.6227f, 0.4894f), new Vector2(0.8742f, 0.4128f), new Vector2(0.7446f, 0.2437f), new Vector2(0.4559f, 0.1886f), new Vector2(0.1544f, 0.1724f),
    };
    /// <summary>
    /// Same layout for cave 2.
    /// </summary>
    static readonly Vector2[] stagePosRyuchi = new Vector2[]
    {
        new Vector2(0.822f, 0.7882f), new Vector2(0.5036f, 0.7065f), new Vector2(0.1902f, 0.7848f), new Vector2(0.1318f, 0.583f), new Vector2(0.3755f, 0.4248f),
        new Vector2(0.623f, 0.5415f), new Vector2(0.8708f, 0.4354f), new Vector2(0.808f, 0.217f), new Vector2(0.4907f, 0.2312f), new Vector2(0.1686f, 0.2943f),
    };
    /// <summary>
    /// Same layout for cave 3.
    /// </summary>
    static readonly Vector2[] stagePosShikkotsu = new Vector2[]
    {
        new Vector2(0.8414f, 0.8171f), new Vector2(0.6456f, 0.6555f), new Vector2(0.3611f, 0.7542f), new Vector2(0.0988f, 0.6831f), new Vector2(0.1908f, 0.4777f),
        new Vector2(0.5086f, 0.4405f), new Vector2(0.8252f, 0.4811f), new Vector2(0.8449f, 0.2833f), new Vector2(0.5445f, 0.1984f), new Vector2(0.2127f, 0.1964f),
    };
    /// <summary>
    /// Tier sprite name prefix, indexed by curCave - 1.
    /// </summary>
    static readonly string[] cavePrefix = { "miao", "long", "shi" };
    /// <summary>
    /// Number in the tier sprite name, per tier; for example cave 1, tier 3, locked gives
    /// "Images/magiclevel/bg_miao70_2".
    /// </summary>
    static readonly int[] tierImageLv = { 30, 50, 70, 90, 110, 130 };
    /// <summary>
    /// The middle entry is null because enterTier loads a separate map sprite for cave 2 and never
    /// reads this slot.
    /// </summary>
    static readonly string[] mapSpriteSuffix = { "_5", null, "_0" };

    /// <summary>
    /// Start runs as a coroutine, so it can await loadStatus after all wiring is done. Stage clicks
    /// are wrapped in ScrCommon.Guarded.
    /// </summary>
    IEnumerator Start()
    {
        // Started as its own coroutine and not awaited, so it runs alongside loadStatus with no
        // ordering between them.
        StartCoroutine(ConnectSv.Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));
        panelTier.SetActive(false);
        panelStage.SetActive(false);
        panelNotice.SetActive(false);
        panelInfo.SetActive(false);
        if (imageLoading != null) imageLoading.SetActive(true);

        btnBack.onClick.AddListener(() => SceneManager.LoadScene("SceneBattle"));
        btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
        btnCave1.onClick.AddListener(() => enterCave(1));
        btnCave2.onClick.AddListener(() => enterCave(2));
        btnCave3.onClick.AddListener(() => enterCave(3));
        btnBackTier.onClick.AddListener(() => { panelTier.SetActive(false); panelCave.SetActive(true); });
        // The visible Atk button is the switch back from defend mode. Pressing it sets mode 1,
        // swaps which button shows, and redraws the tiers for that mode.
        btnAtk.onClick.AddListener(() => { curMode = 1; btnAtk.gameObject.SetActive(false); btnDef.gameObject.SetActive(true); refreshTierPanel(); });
        btnDef.onClick.AddListener(() => { curMode = 2; btnDef.gameObject.SetActive(false); btnAtk.gameObject.SetActive(true); refreshTierPanel(); });
        btnTier1.onClick.AddListener(() => enterTier(1));
        btnTier2.onClick.AddListener(() => enterTier(2));
        btnTier3.onClick.AddListener(() => enterTier(3));
        btnTier4.onClick.AddListener(() => enterTier(4));
        btnTier5.onClick.AddListener(() => enterTier(5));
        btnTier6.onClick.AddListener(() => enterTier(6));
        // Redrawing on return picks up any caveTable reloaded by afterBattle while the stage panel
        // was open.
        btnBackStage.onClick.AddListener(() => { panelStage.SetActive(false); panelTier.SetActive(true); refreshTierPanel(); });
        btnStage1.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(1))));
        btnStage2.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(2))));
        btnStage3.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(3))));
        btnStage4.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(4))));
        btnStage5.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(5))));
        btnStage6.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(6))));
        btnStage7.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(7))));
        btnStage8.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(8))));
        btnStage9.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(9))));
        btnStage10.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, battle(10))));
        if (txtAutoSkip != null) txtAutoSkip.gameObject.SetActive(ScrMain.autoSkip);
        if (tglAutoSkip != null)
        {
            tglAutoSkip.gameObject.SetActive(ScrMain.autoSkip);
            // The toggle starts on only when ScrMain.autoSkip is set and the saved preference is
            // 1; each later change is written back to PlayerPrefs.
            tglAutoSkip.isOn = ScrMain.autoSkip && PlayerPrefs.GetInt("autoSkipBattle", 0) == 1;
            tglAutoSkip.onValueChanged.AddListener(on => PlayerPrefs.SetInt("autoSkipBattle", on ? 1 : 0));
        }
        // buildInfoTabs runs after this call, so its btnInfo listener, which resets to the Guide
        // tab, is added after the listeners registered earlier.
        UiInfoPopup.Setup(btnInfo, txtInfo, "");
        buildInfoTabs(Lang.T("[h]3 Caves open on rotating days[/h]\n[*] [r]Ninjas of the wrong element lose power[/] (see [b]Caves[/] tab)\n[*] Win battles: [g]Gold + rare cave materials[/]"));
        foreach (TextMeshProUGUI t in new[] { txtCaveName1, txtCaveStatus1, txtCaveName2, txtCaveStatus2, txtCaveName3, txtCaveStatus3 })
            applyPopStyle(t);

        // If loadStatus gets no usable data, the loading image stays visible and the tables stay
        // null.
        yield return loadStatus();
    }
    /// <summary>
    /// Stores the result tables and writes each cave's name and remaining runs; for example, used 1
    /// of max 3 shows "Runs: 2/3". Closed caves get "Closed today!" and a non-interactable button,
    /// and rows with Cave outside 1..3 are ignored. It runs at start and after each battle, and
    /// redraws the tier panel if it is showing.
    /// </summary>
    IEnumerator loadStatus()
    {
        DataSet ds = null;
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4TrainStatus", d => ds = d);
        // Returns before hiding the loading image, so a failed or short result leaves the spinner
        // visible.
        if (ds == null || ds.Tables.Count < 2) yield break;
        if (imageLoading != null) imageLoading.SetActive(false);
        caveTable = ds.Tables[0];
        tierTable = ds.Tables[1];
        if (ds.Tables.Count > 2) caveItemTable = ds.Tables[2];
        TextMeshProUGUI[] names = { txtCaveName1, txtCaveName2, txtCaveName3 };
        TextMeshProUGUI[] statuses = { txtCaveStatus1, txtCaveStatus2, txtCaveStatus3 };
        Button[] btns = { btnCave1, btnCave2, btnCave3 };
        foreach (DataRow row in caveTable.Rows)
        {
            int cave = int.Parse(row["Cave"].ToString());
            if (cave < 1 || cave > 3) continue;
            int i = cave - 1;
            names[i].text = Lang.D("cave", row["Name"].ToString());
            bool isOpen = row["IsOpen"].ToString() == "1";
            int used = int.Parse(row["RunsUsed"].ToString());
            int max = int.Parse(row["RunsMax"].ToString());
            statuses[i].text = isOpen ? Lang.T("Runs: ") + (max - used) + "/" + max : Lang.T("Closed today!");
            btns[i].interactable = isOpen;
        }
        if (panelTier.activeSelf) refreshTierPanel();
    }
    /// <summary>
    /// Each entry resets to attack mode, shows the Def button as the mode switch, and takes the
    /// tier header from the matching cave row.
    /// </summary>
    void enterCave(int cave)
    {
        curCave = cave;
        curMode = 1;
        panelCave.SetActive(false);
        panelTier.SetActive(true);
        btnAtk.gameObject.SetActive(false);
        btnDef.gameObject.SetActive(true);
        foreach (DataRow row in caveTable.Rows)
            if (int.Parse(row["Cave"].ToString()) == cave)
            {
                txtTierCaveName.text = Lang.D("cave", row["Name"].ToString());
                break;
            }
        refreshTierPanel();
    }
    bool tierTextStyled;
    /// <summary>
    /// Uses per-mode counts (RunsUsedAtk or RunsUsedDef against RunsMaxMode) when the cave row has
    /// that column, otherwise shared RunsUsed/RunsMax, and defaults to 0 used of 3 when no row
    /// matches. Only tier rows for the current cave and mode are applied; a tier without a row
    /// keeps its previous label, sprite and state.
    /// </summary>
    void refreshTierPanel()
    {
        Button[] btns = { btnTier1, btnTier2, btnTier3, btnTier4, btnTier5, btnTier6 };
        TextMeshProUGUI[] lbls = { txtTier1, txtTier2, txtTier3, txtTier4, txtTier5, txtTier6 };
        string prefix = cavePrefix[curCave - 1];
        // The runs label is styled lazily, once per scene instance.
        if (!tierTextStyled)
        {
            tierTextStyled = true;
            applyPopStyle(txtTierRuns);
        }
        int used = 0, max = 3;
        foreach (DataRow row in caveTable.Rows)
            if (int.Parse(row["Cave"].ToString()) == curCave)
            {
                if (row.Table.Columns.Contains("RunsMaxMode")) { used = int.Parse(row[curMode == 2 ? "RunsUsedDef" : "RunsUsedAtk"].ToString()); max = int.Parse(row["RunsMaxMode"].ToString()); }
                else { used = int.Parse(row["RunsUsed"].ToString()); max = int.Parse(row["RunsMax"].ToString()); }
                break;
            }
        txtTierRuns.text = Lang.T("Runs: ") + (max - used) + "/" + max;
        // Stored for the loss notice in afterBattle.
        lastRunsLeft = max - used;
        foreach (DataRow row in tierTable.Rows)
        {
            if (int.Parse(row["Cave"].ToString()) != curCave || int.Parse(row["Mode"].ToString()) != curMode) continue;
            int tier = int.Parse(row["Tier"].ToString());
            if (tier < 1 || tier > 6) continue;
            int i = tier - 1;
            bool unlocked = row["IsUnlocked"].ToString() == "1";
            int needLv = int.Parse(row["NeedLevel"].ToString());
            int maxStage = int.Parse(row["MaxStage"].ToString());
            // Unlocked tiers show level and progress, such as "Lv: 50\n4/10"; locked tiers show
            // only the level.
            lbls[i].text = unlocked ? Lang.T("Lv: ") + needLv + "\n" + maxStage + "/10" : Lang.T("Lv: ") + needLv;
            btns[i].image.sprite = ScrCommon.LoadSprite("Images/magiclevel/bg_" + prefix + tierImageLv[i] + (unlocked ? "" : "_2"));
            btns[i].interactable = unlocked;
        }
    }
    /// <summary>
    /// Switches to the stage panel, styles its labels once, picks the map sprite and point set for
    /// curCave, and places the ten buttons before loading their state asynchronously.
    /// </summary>
    void enterTier(int tier)
    {
        curTier = tier;
        panelTier.SetActive(false);
        panelStage.SetActive(true);
        if (!stageTextStyled)
        {
            stageTextStyled = true;
            applyPopStyle(txtStageRuns);
            foreach (TextMeshProUGUI t in new[] { txtStage1, txtStage2, txtStage3, txtStage4, txtStage5, txtStage6, txtStage7, txtStage8, txtStage9, txtStage10 })
                applyPopStyle(t);
        }

        imgStageMap.sprite = curCave == 2 ? ScrCommon.LoadSprite("Images/magic/map_long") : ScrCommon.LoadSprite("Images/magic/PracticeTaskSelectLevel" + mapSpriteSuffix[curCave - 1]);
        Vector2[] pos = curCave == 1 ? stagePosMyoboku : (curCave == 2 ? stagePosRyuchi : stagePosShikkotsu);
        Button[] btns = { btnStage1, btnStage2, btnStage3, btnStage4, btnStage5, btnStage6, btnStage7, btnStage8, btnStage9, btnStage10 };
        RectTransform mapRt = imgStageMap.rectTransform;
        for (int s = 0; s < 10; s++)
        {
            RectTransform rt = btns[s].GetComponent<RectTransform>();
            // Converts a fractional point into an offset scaled by the map rect. For example,
            // (0.836, 0.8072) on an 800×600 map gives (268.8, -184.32); y is flipped so 0 means
            // the top edge.
            rt.anchoredPosition = new Vector2((pos[s].x - 0.5f) * mapRt.rect.width, (0.5f - pos[s].y) * mapRt.rect.height);
        }
        StartCoroutine(loadStageList());
    }
    /// <summary>
    /// Queries the stage list for the current cave, tier and mode, with the values built into the
    /// command text. It then sets the title and run counter the same way as refreshTierPanel. If no
    /// table returns, the buttons keep their previous state.
    /// </summary>
    IEnumerator loadStageList()
    {
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3TrainStageList @Cave = " + curCave + ", @Tier = " + curTier + ", @Mode = " + curMode,
            d => dt = d);
        txtStageTitle.text = Lang.T("Tier ") + curTier + " - " + (curMode == 1 ? Lang.T("Attack") : Lang.T("Defend"));
        int used = 0, max = 3;
        foreach (DataRow row in caveTable.Rows)
            if (int.Parse(row["Cave"].ToString()) == curCave)
            {
                if (row.Table.Columns.Contains("RunsMaxMode")) { used = int.Parse(row[curMode == 2 ? "RunsUsedDef" : "RunsUsedAtk"].ToString()); max = int.Parse(row["RunsMaxMode"].ToString()); }
                else { used = int.Parse(row["RunsUsed"].ToString()); max = int.Parse(row["RunsMax"].ToString()); }
                break;
            }
        txtStageRuns.text = Lang.T("Runs: ") + (max - used) + "/" + max;
        lastRunsLeft = max - used;
        Button[] btns = { btnStage1, btnStage2, btnStage3, btnStage4, btnStage5, btnStage6, btnStage7, btnStage8, btnStage9, btnStage10 };
        TextMeshProUGUI[] lbls = { txtStage1, txtStage2, txtStage3, txtStage4, txtStage5, txtStage6, txtStage7, txtStage8, txtStage9, txtStage10 };
        if (dt != null)
            foreach (DataRow row in dt.Rows)
            {
                int sn = int.Parse(row["StageNo"].ToString());
                if (sn < 1 || sn > 10) continue;
                int i = sn - 1;
                bool unlocked = row["IsUnlocked"].ToString() == "1";
                bool cleared = row["IsCleared"].ToString() == "1";
                lbls[i].text = sn.ToString();
                // Cleared stages get a gold label and other stages white; interactability and
                // sprite depend only on IsUnlocked.
                lbls[i].color = cleared ? new Color32(253, 216, 53, 255) : Color.white;
                btns[i].interactable = unlocked;
                btns[i].image.sprite = unlocked ? spriteStageOpen : spriteStageLocked;
            }
    }
    /// <summary>
    /// Result "1" stores the replay id, win flag, close callback and skip flag in BattleContext,
    /// then loads the replay scene. Results 2 to 5 show a specific notice, and 5 also reloads the
    /// stage list so the locked stage is redrawn. A null row does nothing, and any other result
    /// shows "Error!".
    /// </summary>
    IEnumerator battle(int stageNo)
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.TrainBattle(curCave, curTier, curMode, stageNo, d => dr = d);
        if (dr == null) yield break;
        string result = dr["Result"].ToString();
        if (result == "1")
        {
            BattleContext.IdGame = int.Parse(dr["Id"].ToString());
            // A missing or null Win counts as a win; both "1" and "True" count as a win.
            lastWin = !dr.Table.Columns.Contains("Win") || dr["Win"] == System.DBNull.Value || dr["Win"].ToString() == "1" || dr["Win"].ToString() == "True"; // SQLCMD bit = "True"
            BattleContext.OpponentName = Lang.T("Training");
            BattleContext.OnClose = onBattleClosed;
            BattleContext.SkipAnimation = tglAutoSkip != null && tglAutoSkip.isOn;
            // Loaded additively, so this scene stays alive and can handle onBattleClosed.
            SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
        }
        else if (result == "2") StartCoroutine(notice(Lang.T("No runs left today!")));
        else if (result == "3") StartCoroutine(notice(Lang.T("Closed today!")));
        else if (result == "4") StartCoroutine(notice(Lang.T("Your level is too low!")));
        else if (result == "5") { StartCoroutine(notice(Lang.T("Stage locked!"))); yield return loadStageList(); }
        else StartCoroutine(notice(Lang.T("Error!")));
    }
    /// <summary>
    /// Handed to the replay through BattleContext.OnClose; it starts the refresh as a coroutine on
    /// this object.
    /// </summary>
    void onBattleClosed()
    {
        StartCoroutine(afterBattle());
    }
    /// <summary>
    /// The order matters: loadStatus refreshes caveTable first, so loadStageList computes
    /// lastRunsLeft from post-battle counts before the loss notice reads it.
    /// </summary>
    IEnumerator afterBattle()
    {
        yield return loadStatus();
        yield return loadStageList();
        if (!lastWin) StartCoroutine(notice(Lang.T("You lost!") + " " + Lang.T("Runs left: ") + lastRunsLeft));
    }

    /// <summary>
    /// Each notice is started as its own coroutine by its callers, so battle and afterBattle do not
    /// wait for it to finish.
    /// </summary>
    IEnumerator notice(string s) { yield return ScrCommon.Notice(panelNotice, txtNotice, s, 2f); }
    bool stageTextStyled;
    // 팝업 그라디언트 위에서 대비가 되도록 흰 채움 + 진한 외곽선
    static void applyPopStyle(TextMeshProUGUI t)
    {
        // Returns early on null, so optional label fields that are not assigned can still be
        // passed in.
        if (t == null) return;
        t.color = Color.white;
        t.fontStyle = FontStyles.Bold;
        t.outlineWidth = 0.25f;
        t.outlineColor = (Color32)Color.black;
    }
    /// <summary>
    /// Written by refreshTierPanel and loadStageList; read only by the loss notice in afterBattle.
    /// </summary>
    int lastRunsLeft;
}

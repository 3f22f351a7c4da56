/*
 * Runs a ninja training screen: the player picks one target ninja from a server-fetched picker,
 * then chooses other ninjas from a paged fuel list whose EXP is poured into it. selectNinja stores
 * the target and triggers loadFuel; taps (toggleFuel) or the server-driven autoSelect fill
 * selectedFuelIds and selectedFuel, and each change flows through refreshAll into the button state
 * and a two-layer progress bar that Update animates. askUpgrade shows a yes/no panel whose confirm
 * callback runs upgrade, which sends the ids, plays a reveal and then reloads or clears the fuel
 * list. A selectedId of 0 means there is no target, and the action paths check it; levels are
 * capped by MaxLv, and autoSeq discards auto-select replies that arrive late.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
public class ScrNinjaUpgrade : MonoBehaviour
{
    [Header("Panel")]
    public GameObject panelPicker;
    public GameObject rootPickerItem;
    public GameObject panelInfo;
    public GameObject panelUpgradeYesNo;
    public GameObject panelReveal;
    public GameObject panelNotice;
    public GameObject rootFuelItem;
    public Sprite spPopupBg;
    public Transform contentPicker;
    public Transform contentFuel;

    [Header("Selected")]
    public Image imgSelected;
    public Sprite spRound;
    public Sprite spRing;
    public Sprite spCheckBox;
    public Sprite spCheck;
    public Image imgRevealBg;
    public Image imgRevealIcon;
    public TextMeshProUGUI txtSelectedName;
    public TextMeshProUGUI txtSelectedLv;
    public TextMeshProUGUI txtInfo;
    public TextMeshProUGUI txtUpgradeYesNo;
    public TextMeshProUGUI txtRevealLabel;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtPage;
    public Button btnOpenPicker;
    public Button btnClosePicker;
    public Button btnInfo;
    public Button btnCloseInfo;
    public Button btnToScene;
    public Button btnUpgrade;
    public Button btnUpgradeConfirm;
    public Button btnUpgradeReject;
    public Button btnAll;
    public Button btnClear;
    public Button btnNext;
    public Button btnPrevious;
    public Button btnBack;
    /// <summary>
    /// Last fuel page from the server; its rows feed buildFuelGrid and the TotalCount column of its
    /// first row sets totalPages.
    /// </summary>
    private DataTable dtFuel;

    /// <summary>
    /// 0 means no target ninja; upgrade, paging, auto select and the cap check all test this first.
    /// </summary>
    private int selectedId = 0;
    private string selectedImg = "";
    private string selectedName = "";
    private byte selectedStar = 0;
    /// <summary>
    /// Level and raw EXP of the target; currentExp takes the larger of selectedLvExp and the EXP
    /// implied by selectedLv.
    /// </summary>
    private int selectedLv = 0;
    private int selectedLvExp = 0;
    /// <summary>
    /// 1-based page number, reset to 1 for every new target and after each upgrade.
    /// </summary>
    private int page = 1;
    /// <summary>
    /// Chosen fuel ids, kept across page changes so picks on other pages still count; selectedFuel
    /// is keyed by the same ids, and the two are added to and removed from together.
    /// </summary>
    private HashSet<int> selectedFuelIds = new HashSet<int>();
    private Dictionary<int, FuelInfo> selectedFuel = new Dictionary<int, FuelInfo>();
    private int totalPages = 1;
    /// <summary>
    /// Callbacks for the yes/no panel; the confirm and reject handlers clear both before invoking,
    /// so a stored action runs at most once.
    /// </summary>
    private Action onConfirm;
    private Action onReject;
    private List<FuelItem> fuelItems = new List<FuelItem>();
    /// <summary>
    /// Fill0 shows current progress within the level and Fill1 the predicted progress after fuel;
    /// each fill's anchorMax.x is its width fraction.
    /// </summary>
    private RectTransform barFill0;
    private RectTransform barFill1;
    private TextMeshProUGUI txtBar;
    private TextMeshProUGUI txtBarWaste;
    private static Sprite roundSprite;
    /// <summary>
    /// Fractions in 0..1 that Update eases the fills toward; barWrap, barStepPrev and barFullHold
    /// drive the fill-to-full-then-restart animation when the predicted level step grows.
    /// </summary>
    private float barTarget0 = 0f;
    private float barTarget1 = 0f;
    private bool barWrap = false;
    private int barStepPrev = 0;
    private float barFullHold = 0f;
    private UiStarFilterToggles starFilter;
    /// <summary>
    /// autoActive is set only after an auto selection is applied and makes star filter changes
    /// re-run it; autoSeq is bumped by each auto request and by resetAuto so an older reply is
    /// dropped.
    /// </summary>
    private bool autoActive = false;
    private int autoSeq = 0;
    /// <summary>
    /// Captured in Start so clearSelected can restore the empty look of the target card.
    /// </summary>
    private Sprite defaultSelectedSprite;
    private Sprite defaultAttributeSprite;
    /// <summary>
    /// Uses the assigned spRound when set, otherwise a sprite generated once in code.
    /// </summary>
    private Sprite roundSpr()
    {
        return spRound != null ? spRound : getRoundSprite();
    }
    /// <summary>
    /// Order matters: default sprites are captured before clearSelected overwrites them, the fuel
    /// template is styled and hidden before any fuel grid clones it, and the progress bar exists
    /// before clearSelected reaches setBar. A pending id in ScrCommon.pendingSelectId is zeroed
    /// before loading so it is used once, and its load starts after clearSelected so the reset
    /// can't wipe the selection it makes.
    /// </summary>
    void Start()
    {
        defaultSelectedSprite = imgSelected.sprite;
        Transform attrMain = imgSelected.transform.Find("ImageAttribute");
        if (attrMain != null) defaultAttributeSprite = attrMain.GetComponent<Image>().sprite;
        panelPicker.SetActive(false);
        UiPickerSkin.Apply(panelPicker, spPopupBg);
        panelInfo.SetActive(false);
        panelUpgradeYesNo.SetActive(false);
        panelReveal.SetActive(false);
        panelNotice.SetActive(false);
        btnOpenPicker.onClick.AddListener(() => StartCoroutine(openPicker()));
        btnClosePicker.onClick.AddListener(() => panelPicker.SetActive(false));
        btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
        if (btnBack != null)
            btnBack.onClick.AddListener(() =>
            {
                // Falls back to SceneMain when no return scene is set, and resets returnScene
                // before loading so the next visit defaults to SceneMain.
                string dest = string.IsNullOrEmpty(ScrCommon.returnScene) ? "SceneMain" : ScrCommon.returnScene;
                ScrCommon.returnScene = "SceneMain";
                SceneManager.LoadScene(dest);
            });
        rootFuelItem.SetActive(false);
        styleFuelName();
        btnToScene.onClick.AddListener(() =>
        {
            // Hands the current target to the ascend scene through ScrCommon.pendingSelectId; the
            // button is only shown for a 5-star Lv.60 target (see refreshAscendButton).
            if (selectedId != 0) ScrCommon.pendingSelectId = selectedId;
            SceneManager.LoadScene("SceneNinjaAscend");
        });
        btnToScene.gameObject.SetActive(false);
        btnAll.onClick.AddListener(() => StartCoroutine(autoSelect()));
        starFilter = UiStarFilterToggles.Build(btnAll, "NinjaUpgradeAuto", spCheckBox, spCheck);
        // Filter toggles re-run auto select only while an auto selection is active, so picks made
        // by hand are not replaced by a filter change.
        starFilter.Changed = () => { if (autoActive && selectedId != 0) StartCoroutine(autoSelect()); };
        txtPage.color = Color.white;
        btnClear.onClick.AddListener(() => clearAllFuel());
        btnNext.onClick.AddListener(() => StartCoroutine(changePage(1)));
        btnPrevious.onClick.AddListener(() => StartCoroutine(changePage(-1)));
        btnUpgrade.onClick.AddListener(() =>
        {
            // Ignores presses with no target or no fuel; refreshUpgradeButton also disables the
            // button in those states.
            if (selectedId == 0 || selectedFuelIds.Count == 0) return;
            askUpgrade();
        });
        btnUpgradeConfirm.onClick.AddListener(() =>
        {
            panelUpgradeYesNo.SetActive(false);
            // Copies and nulls both callbacks before invoking, so the confirm runs once and no
            // stale reject stays stored.
            Action go = onConfirm; onConfirm = null; onReject = null;
            if (go != null) go();
        });
        btnUpgradeReject.onClick.AddListener(() =>
        {
            panelUpgradeYesNo.SetActive(false);
            Action no = onReject; onConfirm = null; onReject = null;
            if (no != null) no();
        });
        buildProgressBar();
        decorateFuelPanel();
        UiInfoPopup.Setup(btnInfo, txtInfo,
            Lang.T("[h]Train a ninja, up to [y]Lv.60[/][/h]\n[*] Choose 1 ninja to train\n[*] Feed it other ninjas as [b]fuel[/] to raise its Level\n[*] Max Lv = your character Lv"));
        clearSelected();
        if (ScrCommon.pendingSelectId != 0)
        {
            int pend = ScrCommon.pendingSelectId;
            ScrCommon.pendingSelectId = 0;
            StartCoroutine(loadPendingSelect(pend));
        }
    }
    /// <summary>
    /// Fetches the picker list, rebuilds the grid with selectNinja as the click handler, then shows
    /// the panel; with a null reply the panel still opens, with the old cells removed and none
    /// added.
    /// </summary>
    IEnumerator openPicker()
    {
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3NinjaUpgradePicker", (d) => { dt = d; });
        buildGrid(contentPicker, rootPickerItem, dt, (id, img, name, star, lv, lvExp, ascend, attribute, tier) => item_onClickPicker(id, img, name, star, lv, lvExp, ascend, attribute, tier));
        ScrCommon.ShowPanel(this, panelPicker);
    }
    void item_onClickPicker(int id, string img, string name, byte star, int lv, int lvExp, byte ascend, byte attribute, byte tier)
    {
        selectNinja(id, img, name, star, lv, lvExp, ascend, attribute, tier);
    }
    /// <summary>
    /// Centre of the first column so a row of perRow items spaced spacingX apart is centred in the
    /// content: content 600 wide, item 100, spacing 150 and 4 per row give (600 - (3*150 + 100))/2
    /// + 50 = 75, so centres run 75..525 around 300.
    /// </summary>
    float computeX0(RectTransform rtContent, RectTransform rtRoot, float spacingX, int perRow)
    {
        float w = rtRoot.sizeDelta.x;
        return (rtContent.rect.width - ((perRow - 1) * spacingX + w)) / 2f + w / 2f;
    }
    const int PerRowMain = 3;
    const int PerRowFuel = 4;
    /// <summary>
    /// Destroys earlier clones (every child except index 0), clones rootItem once per group of rows
    /// and places clones left to right in PerRowMain columns, starting 16 px below the template's
    /// own position. The template is enabled while cloning and disabled after; the hand-set
    /// positions and the item list are then passed to UiPickerSkin.LayoutGrid with the same fit.
    /// </summary>
    void buildGrid(Transform content, GameObject rootItem, DataTable dt, Action<int, string, string, byte, int, int, byte, byte, byte> onClick)
    {
        for (int i = content.childCount - 1; i >= 1; i--)
            Destroy(content.GetChild(i).gameObject);
        rootItem.SetActive(true);
        var rtRoot = rootItem.GetComponent<RectTransform>();
        float fit = UiPickerSkin.Fit(content.GetComponent<RectTransform>(), rtRoot, PerRowMain);
        float spacingX = rtRoot.sizeDelta.x * fit;
        float spacingY = rtRoot.sizeDelta.y * fit;
        float x0 = UiPickerSkin.X0(content.GetComponent<RectTransform>(), rtRoot, PerRowMain, fit);
        float yStart = rtRoot.anchoredPosition.y - 16f;
        int col = 0, row = 0; int animIdx = 0;
        var items = new List<RectTransform>();
        if (dt != null)
            foreach (var g in UiPickerGroup.Build(dt, new string[] { "Img", "Star", "Lv", "LvExp", "Attribute", "Ascend", "Tier" }))
            {
                DataRow r = g.row;
                int id = int.Parse(r["Id"].ToString());
                string img = r["Img"].ToString();
                string name = Lang.Ninja(r["Name"].ToString());
                byte star = byte.Parse(r["Star"].ToString());
                int lv = int.Parse(r["Lv"].ToString());
                int lvExp = int.Parse(r["LvExp"].ToString());
                // Ascend, Attribute and Tier columns are optional; a missing column reads as 0.
                byte ascend = r.Table.Columns.Contains("Ascend") ? byte.Parse(r["Ascend"].ToString()) : (byte)0;
                byte attribute = r.Table.Columns.Contains("Attribute") ? byte.Parse(r["Attribute"].ToString()) : (byte)0;
                byte rowTier = r.Table.Columns.Contains("Tier") ? byte.Parse(r["Tier"].ToString()) : (byte)0;
                float x = x0 + col * spacingX;
                float y = yStart - row * spacingY;
                GameObject newItem = GameObject.Instantiate(rootItem);
                newItem.transform.SetParent(content, false);
                newItem.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                newItem.SetActive(true);
                items.Add((RectTransform)newItem.transform);
                UiPickerFx.StaggerIn(this, newItem.transform, animIdx);
                UiPickerGroup.Badge(newItem.transform, g.count, 0, fit);
                // Head portraits are loaded from a path with "ninja/" replaced by "ninja/head/".
                string imgLink = img.Replace("ninja/", "ninja/head/");
                Image imgIcon = newItem.transform.Find("ImageIcon").GetComponent<Image>();
                imgIcon.sprite = ScrCommon.LoadSprite("Images/" + imgLink);
                UiNinjaCard.Fit(imgIcon, 120f, fit);
                applyFrame(imgIcon, star, rowTier);
                UiNinjaCard.LvBadge(imgIcon, lv);
                Transform txtName = newItem.transform.Find("TextName");
                if (txtName != null)
                {
                    TextMeshProUGUI label = txtName.GetComponent<TextMeshProUGUI>();
                    label.text = name + UiPickerFx.TierTag(rowTier, false);
                    UiPickerSkin.StyleName(label);
                    UiPickerSkin.LabelSize(label, fit);
                }
                // Lv/Ascend/Attribute badges are only for the selected ninja
                Transform trLv = newItem.transform.Find("TextLv");
                if (trLv != null) trLv.gameObject.SetActive(false);
                Transform trAscend = newItem.transform.Find("TextAscend");
                if (trAscend != null) trAscend.gameObject.SetActive(false);
                Transform trAttr = newItem.transform.Find("ImageAttribute");
                if (trAttr != null) trAttr.gameObject.SetActive(false);
                Button btn = newItem.GetComponent<Button>();
                // Locals declared inside the foreach body are fresh on each pass, so each button's
                // lambda captures its own row's values.
                btn.onClick.AddListener(() => onClick(id, img, name, star, lv, lvExp, ascend, attribute, rowTier));
                animIdx++;
                col++;
                // With 3 per row the seventh item (index 6) lands at col 0, row 2.
                if (col >= PerRowMain) { col = 0; row++; }
            }
        rootItem.SetActive(false);
        UiPickerSkin.LayoutGrid(content.GetComponent<RectTransform>(), items, PerRowMain, fit, "ImageIcon/RarityFrame", "TextName");
    }
    // ---- UI polish (decorations are generated in code; no asset edits) ----
    static float roundCover(int x, int y, int n, float inset, float radius)
    {
        // Coverage 0..1 of pixel (x, y) in an n-by-n rounded square inset by `inset` with corner
        // radius `radius`; dx and dy are distances past the straight edge zones and +0.5 softens
        // the edge by about a pixel. For n 48, inset 0, radius 20: pixel (0,0) has dx = dy = 20,
        // distance about 28.3, coverage 0; pixel (24,24) has dx = dy = 0 and coverage 1.
        float dx = Mathf.Max(0, Mathf.Max(inset + radius - x, x - (n - 1 - inset - radius)));
        float dy = Mathf.Max(0, Mathf.Max(inset + radius - y, y - (n - 1 - inset - radius)));
        return Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
    }
    /// <summary>
    /// Cached on the class, so the ring texture is built once for all instances.
    /// </summary>
    static Sprite ringSprite;
    Sprite ringSpr()
    {
        return spRing != null ? spRing : getRingSprite();
    }
    // White ring, edge-smoothed, stretch-ready via 9-slice.
    static Sprite getRingSprite()
    {
        // 48 px white ring: the outer rounded square (radius 20) minus an inner one inset 3
        // (radius 17) leaves a band about 3 px wide; at (1,24) outer coverage is 1 and inner is 0,
        // so alpha is 1. Slice borders of 20 keep the corners undistorted when stretched.
        if (ringSprite != null) return ringSprite;
        int n = 48;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float outer = roundCover(x, y, n, 0f, 20f);
                float inner = roundCover(x, y, n, 3f, 17f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(outer - inner)));
            }
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();
        ringSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0,
            SpriteMeshType.FullRect, new Vector4(20, 20, 20, 20));
        return ringSprite;
    }
    // Stretched child image under the parent, edges outset by `pad`.
    Image stretchImage(Transform parent, string name, Sprite sp, float pad, int siblingIndex)
    {
        // Reuses a child with the same name, so repeated calls don't stack images; only a new
        // child gets the sprite, padding and sibling index. A low sibling index draws it behind
        // later siblings, since Unity UI renders children in order.
        Transform t = parent.Find(name);
        if (t == null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetSiblingIndex(siblingIndex);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-pad, -pad); rt.offsetMax = new Vector2(pad, pad);
            Image img = go.GetComponent<Image>();
            img.sprite = sp; img.type = Image.Type.Sliced; img.raycastTarget = false;
            t = go.transform;
        }
        return t.GetComponent<Image>();
    }
    // Fuel list panel: dark brown + gold double-border frame, diamond corners.
    void decorateFuelPanel()
    {
        // Does nothing when contentFuel has no ScrollRect parent. Tints the ScrollRect's own
        // Image, then adds an outer ring padded 8 and an inner ring padded 2 at sibling 0 and 1
        // and corners at 2, so all sit behind the list content; raycastTarget is off on each so
        // taps still reach the cells.
        ScrollRect sr = contentFuel.GetComponentInParent<ScrollRect>();
        if (sr == null) return;
        Image vp = sr.GetComponent<Image>();
        if (vp != null) vp.color = new Color(0.23f, 0.15f, 0.08f, 0.94f);
        Transform t = sr.transform;
        Image outer = stretchImage(t, "ListBorderOuter", ringSpr(), 8f, 0);
        outer.color = new Color(0.95f, 0.76f, 0.29f, 1f);
        Image inner = stretchImage(t, "ListBorderInner", ringSpr(), 2f, 1);
        inner.color = new Color(0.48f, 0.29f, 0.13f, 1f);
        RectTransform tRect = t as RectTransform;
        // Corner diamonds sit 4 px beyond each edge of the scroll area and are 22 px squares
        // rotated 45 degrees; existing corners are skipped so the method can run again safely.
        float hw = tRect.rect.width / 2f + 4f, hh = tRect.rect.height / 2f + 4f;
        Vector2[] cp = { new Vector2(-hw, hh), new Vector2(hw, hh), new Vector2(-hw, -hh), new Vector2(hw, -hh) };
        for (int i = 0; i < 4; i++)
        {
            string name = "ListCorner" + i;
            if (t.Find(name) != null) continue;
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(t, false);
            go.transform.SetSiblingIndex(2);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(22f, 22f);
            rt.anchoredPosition = cp[i];
            rt.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image diamond = go.GetComponent<Image>();
            diamond.color = new Color(0.95f, 0.76f, 0.29f, 1f);
            diamond.raycastTarget = false;
        }
    }
    // Fuel cells clamp to two lines: small font + tight spacing so Korean names fit.
    void styleFuelName()
    {
        // TextLv on the fuel template holds the ninja name (buildFuelGrid writes it there), so it
        // borrows font and material from the picker's TextName and auto-sizes between 13 and 18 in
        // a 140x40 box with ellipsis. Must run before any fuel clone is made, since clones copy
        // the template's settings.
        TextMeshProUGUI t = rootFuelItem.transform.Find("TextLv").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI ref_ = rootPickerItem.transform.Find("TextName").GetComponent<TextMeshProUGUI>();
        t.font = ref_.font;
        t.fontSharedMaterial = ref_.fontSharedMaterial;
        t.fontStyle = FontStyles.Normal;
        t.enableAutoSizing = true;
        t.fontSizeMin = 13f;
        t.fontSizeMax = 18f;
        t.lineSpacing = -30f;
        t.color = new Color(1f, 0.95f, 0.8f);
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.alignment = TextAlignmentOptions.Center;
        t.GetComponent<RectTransform>().sizeDelta = new Vector2(140f, 40f);
    }
    /// <summary>
    /// Passes a flag that is true only for imgSelected, alongside star and tier.
    /// </summary>
    void applyFrame(Image icon, int star, int tier = 0)
    {
        UiCardSparks.ApplyFrame(icon, star, tier, icon == imgSelected);
    }
    /// <summary>
    /// Switches the target: stores its stats, draws its head portrait, frame and badges, closes the
    /// picker, drops any auto or manual fuel picks and loads fuel page 1. Picks are cleared before
    /// the load so ids chosen for a previous target can't carry over.
    /// </summary>
    void selectNinja(int id, string img, string name, byte star, int lv, int lvExp, byte ascend, byte attribute, byte tier)
    {
        selectedId = id;
        selectedStar = star;
        selectedLv = lv;
        selectedLvExp = lvExp;
        selectedImg = img;
        selectedName = name;
        imgSelected.sprite = ScrCommon.LoadSprite("Images/" + img.Replace("ninja/", "ninja/head/"));
        imgSelected.color = Color.white;
        UiNinjaCard.Fit(imgSelected, 196f, UiNinjaCard.ScaleInCanvas(imgSelected.transform));
        applyFrame(imgSelected, star, tier);
        UiNinjaCard.LvBadge(imgSelected, lv);
        txtSelectedName.text = name;
        txtSelectedLv.text = "";
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), ascend);
        Transform attrTr = imgSelected.transform.Find("ImageAttribute");
        if (attrTr != null) attrTr.gameObject.SetActive(false);
        panelPicker.SetActive(false);
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        page = 1;
        StartCoroutine(loadFuel());
    }
    // Upgrade is capped by the character Lv, and never above Lv.60.
    static int MaxLv
    {
        // Parses the character level from ScrMain.strLv and clamps it to 1..60: "35" gives 35,
        // "80" gives 60, and a string that doesn't parse leaves 0 and gives 1.
        get { int pc; int.TryParse(ScrMain.strLv, out pc); return Mathf.Clamp(pc, 1, 60); }
    }
    IEnumerator loadFuel()
    {
        // Requests one page with the target excluded, then rebuilds grid, pager, button and bar in
        // that order. totalPages assumes 50 rows per page: TotalCount 101 gives ceil(2.02) = 3;
        // with no rows or no column it stays 1. If the target is already at the cap a notice
        // appears on each load.
        if (selectedId == 0) yield break;
        dtFuel = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3NinjaUpgradeFuel @ExcludeId = " + selectedId
            + ", @Page = " + page, (d) => { dtFuel = d; });
        totalPages = 1;
        if (dtFuel != null && dtFuel.Rows.Count > 0 && dtFuel.Columns.Contains("TotalCount"))
            totalPages = Mathf.Max(1, Mathf.CeilToInt(int.Parse(dtFuel.Rows[0]["TotalCount"].ToString()) / 50f));
        buildFuelGrid();
        refreshPager();
        refreshUpgradeButton();
        updateEstimatedLv();
        if (selectedLv >= MaxLv)
            StartCoroutine(notice(capMessage()));
    }
    static string capMessage()
    {
        // Below 60 the character level is what stops the ninja, so the message names it; at 60 it
        // reports the absolute cap.
        return MaxLv < 60 ? Lang.T("Ninja level cannot exceed your character level!")
            : Lang.T("Reached Lv.60!");
    }
    void buildFuelGrid()
    {
        // Same clone-and-place pattern as buildGrid but with fixed 150 px columns, PerRowFuel per
        // row and unscaled 88 px cards; grouping also keys on FuelExp and Valuable, and each group
        // keeps every row id so one cell can stand for several ninjas. Ticks and badges come from
        // paintFuel, which reads selectedFuelIds, so picks kept from before a reload show on their
        // cells.
        for (int i = contentFuel.childCount - 1; i >= 1; i--)
            Destroy(contentFuel.GetChild(i).gameObject);
        fuelItems.Clear();
        rootFuelItem.SetActive(true);
        RectTransform rtRoot = rootFuelItem.GetComponent<RectTransform>();
        float spacingX = 150f;
        float spacingY = rtRoot.sizeDelta.y + 28f;
        float x0 = computeX0(contentFuel.GetComponent<RectTransform>(), rtRoot, spacingX, PerRowFuel);
        float yStart = rtRoot.anchoredPosition.y;
        int col = 0, row = 0; int animIdx = 0;
        var items = new List<RectTransform>();
        if (dtFuel != null)
            foreach (var g in UiPickerGroup.Build(dtFuel, new string[] { "Img", "Star", "Lv", "FuelExp", "Attribute", "Ascend", "Tier", "Valuable" }))
            {
                DataRow r = g.row;
                var rowIds = new List<int>();
                foreach (DataRow dup in g.rows) rowIds.Add(int.Parse(dup["Id"].ToString()));
                string img = r["Img"].ToString();
                string name = Lang.Ninja(r["Name"].ToString());
                int lv = int.Parse(r["Lv"].ToString());
                int fuelExp = int.Parse(r["FuelExp"].ToString());
                byte star = byte.Parse(r["Star"].ToString());
                byte ftier = byte.Parse(r["Tier"].ToString());
                // Valuable is true only for the exact string "1".
                bool valuable = r["Valuable"].ToString() == "1";
                byte ascend = r.Table.Columns.Contains("Ascend") ? byte.Parse(r["Ascend"].ToString()) : (byte)0;
                if (r.Table.Columns.Contains("Attribute")) byte.Parse(r["Attribute"].ToString());
                float x = x0 + col * spacingX;
                float y = yStart - row * spacingY;
                GameObject newItem = GameObject.Instantiate(rootFuelItem);
                newItem.transform.SetParent(contentFuel, false);
                newItem.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                newItem.SetActive(true);
                items.Add((RectTransform)newItem.transform);
                string imgLink = img.Replace("ninja/", "ninja/head/");
                Image imgIcon = newItem.transform.Find("ImageIcon").GetComponent<Image>();
                imgIcon.sprite = ScrCommon.LoadSprite("Images/" + imgLink);
                UiNinjaCard.Fit(imgIcon, 88f, 1f);
                applyFrame(imgIcon, star, ftier);
                UiNinjaCard.LvBadge(imgIcon, lv);
                newItem.transform.Find("TextLv").GetComponent<TextMeshProUGUI>().text = name;
                ScrCommon.ShowAscendBadge(newItem.transform.Find("TextAscend"), ascend);
                Transform trAttr = newItem.transform.Find("ImageAttribute");
                if (trAttr != null) trAttr.gameObject.SetActive(false);
                Transform tick = newItem.transform.Find("ImageTick");
                // The button's closure gets its own copy of this struct, but the ids list,
                // GameObject and tick are references shared with the copy in fuelItems, so
                // painting through either updates the same cell.
                FuelItem fi = new FuelItem { ids = rowIds, fuelExp = fuelExp, name = name, star = star, lv = lv, tier = ftier, valuable = valuable, go = newItem, tick = tick };
                paintFuel(fi);
                Button btn = newItem.GetComponent<Button>();
                btn.onClick.AddListener(() => toggleFuel(fi));
                fuelItems.Add(fi);
                animIdx++;
                col++;
                if (col >= PerRowFuel) { col = 0; row++; }
            }
        rootFuelItem.SetActive(false);
        UiPickerSkin.LayoutGrid(contentFuel.GetComponent<RectTransform>(), items, PerRowFuel, 1f, "ImageIcon/RarityFrame", "TextLv");
    }
    int selectedCount(FuelItem f)
    {
        // Counts the group's ids that are picked: ids [11,12,13] with 11 and 13 picked gives 2.
        int n = 0;
        foreach (int id in f.ids) if (selectedFuelIds.Contains(id)) n++;
        return n;
    }
    void paintFuel(FuelItem f)
    {
        // Shows the tick once any id in the group is picked and sets the badge to picked count out
        // of group size.
        int n = selectedCount(f);
        if (f.tick != null) f.tick.gameObject.SetActive(n > 0);
        UiPickerGroup.Badge(f.go.transform, f.ids.Count, n);
    }
    void toggleFuel(FuelItem f)
    {
        // A tap adds one more id from the group, and a tap on a fully picked group removes them
        // all, so a 3-ninja cell cycles 0, 1, 2, 3, 0. Adding is refused with a notice once the
        // cap is reached, while removing is always allowed. Any manual change ends auto mode so a
        // filter change no longer replaces the picks.
        if (f.go == null) return;
        if (selectedCount(f) >= f.ids.Count)
        {
            autoActive = false;
            foreach (int id in f.ids) setFuelSelected(f, id, false);
            refreshAll();
            return;
        }
        if (isCapReached())
        {
            // If the target itself is at the cap capMessage explains; otherwise the picked fuel
            // already covers the EXP up to MaxLv.
            StartCoroutine(notice(selectedLv >= MaxLv ? capMessage() : string.Format(Lang.T("Selected fuel is already enough to reach Lv.{0}!"), MaxLv)));
            return;
        }
        autoActive = false;
        foreach (int id in f.ids)
            if (!selectedFuelIds.Contains(id)) { setFuelSelected(f, id, true); break; }
        refreshAll();
    }
    void setFuelSelected(FuelItem f, int id, bool on)
    {
        // Keeps the set and the dictionary in step and snapshots the group's exp and flags for
        // that id, so fuelSum and the rare warning still see it after the cell is destroyed by a
        // page change.
        if (on)
        {
            selectedFuelIds.Add(id);
            selectedFuel[id] = new FuelInfo { exp = f.fuelExp, name = f.name, star = f.star, lv = f.lv, tier = f.tier, valuable = f.valuable };
        }
        else
        {
            selectedFuelIds.Remove(id);
            selectedFuel.Remove(id);
        }
        paintFuel(f);
    }
    void refreshPager()
    {
        // Label and arrows show only with a target and more than one page; each arrow hides at its
        // own end.
        bool active = selectedId != 0 && totalPages > 1;
        txtPage.gameObject.SetActive(active);
        btnPrevious.gameObject.SetActive(active && page > 1);
        btnNext.gameObject.SetActive(active && page < totalPages);
        txtPage.text = page + " / " + totalPages;
    }
    void refreshAll()
    {
        refreshUpgradeButton();
        updateEstimatedLv();
    }
    void resetAuto()
    {
        // Bumping autoSeq makes any autoSelect still waiting on the server drop its reply.
        autoActive = false;
        autoSeq++;
    }
    void clearAllFuel()
    {
        // Also repaints every visible cell so ticks and badges clear at once.
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        foreach (FuelItem f in fuelItems) paintFuel(f);
        refreshAll();
    }
    int currentExp()
    {
        // Target's total EXP, never below the floor of its level: with 100 EXP per level, Lv 5
        // with LvExp 430 gives 500, and Lv 5 with LvExp 530 gives 530.
        int perLv = ScrCommon.LvExpPerLevel(selectedStar);
        return Mathf.Max(selectedLvExp, perLv * selectedLv);
    }
    int fuelSum()
    {
        // Includes picks from other pages, since selectedFuel outlives the cells.
        int sum = 0;
        foreach (FuelInfo c in selectedFuel.Values) sum += c.exp;
        return sum;
    }
    bool isCapReached()
    {
        // No target counts as capped, so nothing can be added. The cap is EXP per level times
        // MaxLv, and the sum is widened to long so a large fuel total can't overflow int.
        if (selectedId == 0) return true;
        int total = ScrCommon.LvExpPerLevel(selectedStar) * MaxLv;
        return currentExp() + (long)fuelSum() >= total;
    }
    IEnumerator autoSelect()
    {
        // Asks the server for the target's automatic fuel picks using the star filter; seq records
        // this request so the reply is applied only if no newer request or reset happened
        // meanwhile. autoActive is set after applying so later filter changes re-run it.
        if (selectedId == 0) yield break;
        int seq = ++autoSeq;
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3NinjaUpgradeAuto @TargetId = " + selectedId
            + ", @Include4 = " + starFilter.Include4 + ", @Include5 = " + starFilter.Include5,
            (d) => { dt = d; });
        if (seq != autoSeq || dt == null) yield break;
        applyAutoSelect(dt);
        autoActive = true;
    }
    void applyAutoSelect(DataTable dt)
    {
        // Replaces the whole selection with the server's ids. Ids on the current page take their
        // cell's Valuable flag; ids not shown here are treated as valuable at 4 stars or more.
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        Dictionary<int, bool> touched = new Dictionary<int, bool>();
        foreach (FuelItem f in fuelItems)
            foreach (int id in f.ids) touched[id] = f.valuable;
        foreach (DataRow r in dt.Rows)
        {
            int id = int.Parse(r["Id"].ToString());
            selectedFuelIds.Add(id);
            byte star = byte.Parse(r["Star"].ToString());
            bool val;
            if (!touched.TryGetValue(id, out val)) val = star >= 4;
            selectedFuel[id] = new FuelInfo
            {
                exp = int.Parse(r["FuelExp"].ToString()),
                name = "",
                star = star,
                lv = 0,
                tier = 0,
                valuable = val
            };
        }
        // Repaints the visible cells so ticks and badges match the new set.
        foreach (FuelItem f in fuelItems) paintFuel(f);
        refreshAll();
    }
    IEnumerator changePage(int delta)
    {
        if (selectedId == 0) yield break;  // no ninja selected
        // Ignores moves past either end; the selection is kept and the caller waits for the
        // reload.
        int next = page + delta;
        if (next < 1 || next > totalPages) yield break;
        page = next;
        yield return loadFuel();
    }
    void askUpgrade()
    {
        // EXP above the cap total counts as waste: total 1000 with current plus fuel 1120 shows
        // "Wasted 120 EXP". Any valuable fuel switches the question to the rare-ninja warning.
        // Confirm runs upgrade through ScrCommon.Guarded; reject has no action.
        int total = ScrCommon.LvExpPerLevel(selectedStar) * MaxLv;
        long sum = (long)currentExp() + fuelSum();
        int waste = sum > total ? (int)(sum - total) : 0;
        int valuableCount = 0;
        foreach (FuelInfo c in selectedFuel.Values)
            if (c.valuable) valuableCount++;
        if (valuableCount == 0 && waste == 0)
            txtUpgradeYesNo.text = Lang.T("Upgrade ") + selectedName + "?";
        else
        {
            string msg = valuableCount > 0 ? Lang.T("The selected fuel includes rare ninjas. Upgrade anyway?")
                : Lang.T("Upgrade ") + selectedName + "?";
            if (waste > 0) msg += "\n" + string.Format(Lang.T("Wasted {0} EXP"), waste);
            txtUpgradeYesNo.text = msg;
        }
        onConfirm = () => StartCoroutine(ScrCommon.Guarded(this, upgrade()));
        onReject = null;
        panelUpgradeYesNo.SetActive(true);
    }

    IEnumerator upgrade()
    {
        // Sends the target id and the comma-joined fuel ids. Result "0", or a null or empty reply,
        // shows a failure, and "2" the level cap message; both keep the current selection.
        // Otherwise the first row's Lv and LvExp become the target's new values.
        if (selectedId == 0 || selectedFuelIds.Count == 0) yield break;
        string fuels = string.Join(",", selectedFuelIds);
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P1NinjaUpgrade @Id = " + selectedId + ", @FuelIds = N'" + fuels + "'",
            (d) => { dt = d; });
        if (dt == null || dt.Rows.Count == 0 || dt.Rows[0]["Result"].ToString() == "0")
        {
            StartCoroutine(notice(Lang.T("Upgrade Failed!")));
            yield break;
        }
        if (dt.Rows[0]["Result"].ToString() == "2")
        {
            StartCoroutine(notice(Lang.T("Ninja level cannot exceed your character level!")));
            yield break;
        }
        int newLv = int.Parse(dt.Rows[0]["Lv"].ToString());
        int newLvExp = int.Parse(dt.Rows[0]["LvExp"].ToString());
        Sprite sp = ScrCommon.LoadSprite("Images/" + selectedImg);
        // The reveal uses the full image path, not the head portrait.
        yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, sp, "Lv." + newLv, 1.2f, UiHalo.Style.Fire);
        // At or above the cap there is nothing left to feed, so the fuel list is emptied rather
        // than reloaded and updateEstimatedLv shows MAX.
        if (newLv >= MaxLv)
        {
            selectedLv = newLv;
            selectedLvExp = newLvExp;
            UiNinjaCard.LvBadge(imgSelected, newLv);
            resetAuto();
            selectedFuelIds.Clear();
            selectedFuel.Clear();
            fuelItems.Clear();
            dtFuel = null;
            page = 1;
            totalPages = 1;
            for (int i = contentFuel.childCount - 1; i >= 1; i--)
                Destroy(contentFuel.GetChild(i).gameObject);
            refreshPager();
            refreshUpgradeButton();
            updateEstimatedLv();
            StartCoroutine(notice(MaxLv >= 60 ? Lang.T("Reached Lv.60!") : Lang.T("Ninja level cannot exceed your character level!")));
            yield break;
        }
        // Below the cap the fuel list reloads from page 1, since the consumed ninjas are gone;
        // loadFuel refreshes the button and bar.
        selectedLv = newLv;
        selectedLvExp = newLvExp;
        UiNinjaCard.LvBadge(imgSelected, newLv);
        txtSelectedLv.text = "";
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        page = 1;
        yield return loadFuel();
    }
    void refreshAscendButton()
    {
        // Hides the upgrade button once the target reaches MaxLv; the ascend button shows only for
        // a 5-star target at Lv.60, whatever MaxLv is.
        bool ready = selectedId != 0 && selectedLv >= MaxLv;
        btnUpgrade.gameObject.SetActive(!ready);
        btnToScene.gameObject.SetActive(selectedId != 0 && selectedLv >= 60 && selectedStar == 5);
    }
    void refreshUpgradeButton()
    {
        // Enabled only with a target below MaxLv and at least one fuel id picked.
        btnUpgrade.interactable = selectedId != 0 && selectedLv < MaxLv && selectedFuelIds.Count > 0;
        refreshAscendButton();
    }
    void updateEstimatedLv()
    {
        // With 100 EXP per level, MaxLv 10, cur 520 at Lv 5 and 250 fuel: future 770, predLv 7, f0
        // 0.2, f1 0.7, so the bar gets (0, 0.7, "+250%", "", 2) and the level text reads "Lv.5 ->
        // Lv.7".
        if (selectedId == 0) { setBar(0f, 0f, ""); return; }
        if (selectedLv >= MaxLv)
        {
            txtSelectedLv.text = "Lv." + selectedLv + " " + Lang.T("MAX");
            setBar(1f, 1f, Lang.T("MAX"));
            return;
        }
        int perLv = ScrCommon.LvExpPerLevel(selectedStar);
        int total = perLv * MaxLv;
        int cur = currentExp();
        int add = fuelSum();
        int future = (int)Math.Min((long)cur + add, total);
        // predLv never drops below the current level and never passes MaxLv; once future is capped
        // at total, predLv equals MaxLv and f1 becomes 1.
        int predLv = Mathf.Max(selectedLv, Mathf.Clamp(future / perLv, 1, MaxLv));
        float f0 = (cur % perLv) / (float)perLv;
        float f1 = predLv >= MaxLv ? 1f : (future % perLv) / (float)perLv;
        bool noLevelUp = predLv == selectedLv;
        // With no fuel both fills sit at the current fraction and the label shows it as a
        // percentage.
        if (selectedFuelIds.Count == 0) { txtSelectedLv.text = ""; setBar(f0, f0, Mathf.RoundToInt(f0 * 100) + "%"); return; }
        txtSelectedLv.text = predLv > selectedLv ? "Lv." + selectedLv + " -> Lv." + predLv : "";
        // Fuel shown as a percentage of one level, so 250 EXP at 100 per level reads "+250%".
        string labelText = "+" + Mathf.RoundToInt(add * 100f / perLv) + "%";
        long leftoverEst = (long)cur + add;
        // Uses the uncapped sum, so 600 fuel on 520 with a total of 1000 reports "Wasted 120 EXP".
        string wasteEst = leftoverEst > total ? string.Format(Lang.T("Wasted {0} EXP"), leftoverEst - total) : "";
        // Without a level-up Fill0 keeps the current fraction under the predicted Fill1; with one
        // Fill0 drops to 0 since the new level starts empty, and the level step triggers the wrap
        // animation.
        setBar(noLevelUp ? Mathf.Min(f0, f1) : 0f, f1, labelText, wasteEst, predLv - selectedLv);
    }
    // White only; tinted per fill in Unity.
    static Sprite getRoundSprite()
    {
        // 32 px white rounded square with radius 14; slice borders of 14 keep the corners round
        // when stretched, and pixel (0,0) gets alpha 0 while (16,16) gets 1.
        if (roundSprite != null) return roundSprite;
        int n = 32;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                float dx = Mathf.Max(0, Mathf.Max(14 - x, x - (n - 1 - 14)));
                float dy = Mathf.Max(0, Mathf.Max(14 - y, y - (n - 1 - 14)));
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(14f - dist + 0.5f)));
            }
        }
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();
        roundSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(14, 14, 14, 14));
        return roundSprite;
    }
    Image makeBarImage(Transform parent, string name, Color color)
    {
        // Sliced image with no raycasts, so bar parts never block taps.
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Image img = go.GetComponent<Image>();
        img.sprite = roundSpr();
        img.type = Image.Type.Sliced;
        img.color = color;
        img.raycastTarget = false;
        return img;
    }
    TextMeshProUGUI makeBarText(Transform parent, string name, float size, Color color)
    {
        // Stretched over its parent, using txtSelectedLv's font with a black outline.
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        t.font = txtSelectedLv.font;
        t.fontSize = size;
        t.fontStyle = FontStyles.Bold;
        t.alignment = TextAlignmentOptions.Center;
        t.color = color;
        t.outlineWidth = 0.3f;
        t.outlineColor = Color.black;
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.text = "";
        return t;
    }
    void buildProgressBar()
    {
        // Reuses an "UpgradeBar" already placed under txtSelectedLv's parent, reading its Fill0,
        // Fill1 and TextBar children and an optional TextBarWaste/Text; otherwise builds a 480x34
        // track 158 above centre with a waste line at 130. Fill1 is created before Fill0 so the
        // current-progress fill draws over the predicted one.
        Transform parent = txtSelectedLv.transform.parent;
        Transform placed = parent.Find("UpgradeBar");
        if (placed != null)
        {
            barFill0 = placed.Find("Fill0").GetComponent<RectTransform>();
            barFill1 = placed.Find("Fill1").GetComponent<RectTransform>();
            txtBar = placed.Find("TextBar").GetComponent<TextMeshProUGUI>();
            Transform wasteTr = parent.Find("TextBarWaste/Text");
            txtBarWaste = wasteTr != null ? wasteTr.GetComponent<TextMeshProUGUI>() : null;
            return;
        }
        Image track = makeBarImage(parent, "UpgradeBar", new Color(0.08f, 0.06f, 0.05f, 0.85f));
        RectTransform trackRt = track.rectTransform;
        trackRt.anchorMax = trackRt.anchorMin = new Vector2(0.5f, 0.5f);
        trackRt.sizeDelta = new Vector2(480f, 34f);
        trackRt.anchoredPosition = new Vector2(0f, 158f);
        Outline ol = track.gameObject.AddComponent<Outline>();
        ol.effectColor = new Color(1f, 0.85f, 0.5f, 0.7f);
        ol.effectDistance = new Vector2(2f, -2f);
        barFill1 = makeBarFill(track.transform, "Fill1", new Color(1f, 0.74f, 0.15f));
        barFill0 = makeBarFill(track.transform, "Fill0", new Color(0.25f, 0.65f, 1f));
        txtBar = makeBarText(track.transform, "TextBar", 22f, Color.white);
        GameObject wasteGo = new GameObject("TextBarWaste", typeof(RectTransform));
        wasteGo.transform.SetParent(parent, false);
        RectTransform wasteRt = wasteGo.GetComponent<RectTransform>();
        wasteRt.anchorMax = wasteRt.anchorMin = new Vector2(0.5f, 0.5f);
        wasteRt.sizeDelta = new Vector2(480f, 22f);
        wasteRt.anchoredPosition = new Vector2(0f, 130f);
        txtBarWaste = makeBarText(wasteRt, "Text", 18f, new Color(1f, 0.45f, 0.45f));
    }
    RectTransform makeBarFill(Transform parent, string name, Color color)
    {
        // Anchored to the left edge with anchorMax.x 0, so it starts empty; setting anchorMax.x to
        // f then covers fraction f, inset 3 px from the track on every side.
        RectTransform rt = makeBarImage(parent, name, color).rectTransform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = new Vector2(0f, 1f);
        rt.offsetMin = new Vector2(3f, 3f);
        rt.offsetMax = new Vector2(-3f, -3f);
        return rt;
    }
    void setBar(float f0, float f1, string label, string waste = "", int lvStep = 0)
    {
        // A larger level step than the previous call starts the wrap, and a step of 0 cancels any
        // wrap in progress; targets are clamped to 0..1.
        if (lvStep > barStepPrev) { barWrap = true; barFullHold = 0f; }
        if (lvStep == 0) barWrap = false;
        barStepPrev = lvStep;
        barTarget0 = Mathf.Clamp01(f0);
        barTarget1 = Mathf.Clamp01(f1);
        if (txtBar != null) txtBar.text = label;
        if (txtBarWaste != null) txtBarWaste.text = waste;
    }
    void pulseAscend()
    {
        // Runs only while the ascend button is visible: a 0..1 sine at 5 rad/s of unscaled time
        // scales it by up to 7% and tints it toward gold.
        if (!btnToScene.gameObject.activeInHierarchy) return;
        float p = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
        btnToScene.transform.localScale = Vector3.one * (1f + 0.07f * p);
        btnToScene.image.color = Color.Lerp(Color.white, new Color(1f, 0.85f, 0.35f), p);
    }
    void Update()
    {
        pulseAscend();
        if (barFill0 == null) return;
        // Wrap: Fill1 eases to full and counts time held there; after 0.3 s Fill1 snaps to empty
        // and Fill0 to its target, and the normal branch then grows Fill1 to the new fraction.
        if (barWrap)
        {
            stepFill(barFill1, 1f);
            if (barFill1.anchorMax.x >= 1f) barFullHold += Time.unscaledDeltaTime;
            if (barFullHold >= 0.3f)
            {
                barFullHold = 0f;
                Vector2 a = barFill1.anchorMax; a.x = 0f; barFill1.anchorMax = a;
                a.x = barTarget0; barFill0.anchorMax = a;
                barWrap = false;
            }
        }
        else
        {
            stepFill(barFill0, barTarget0);
            stepFill(barFill1, barTarget1);
        }
    }
    void stepFill(RectTransform r, float target)
    {
        Vector2 a = r.anchorMax;
        // Moves 2.5 of the bar width per second, so empty to full takes 0.4 s; unscaled time keeps
        // it moving while timeScale is 0.
        a.x = Mathf.MoveTowards(a.x, target, Time.unscaledDeltaTime * 2.5f);
        r.anchorMax = a;
    }
    void clearSelected()
    {
        // Reset selection and fuel state so the next open starts from blank.
        selectedId = 0;
        selectedStar = 0;
        selectedLv = 0;
        selectedLvExp = 0;
        selectedImg = "";
        selectedName = "";
        imgSelected.sprite = defaultSelectedSprite;
        imgSelected.color = Color.white;
        txtSelectedName.text = "";
        txtSelectedLv.text = "";
        // Zero ascend, star 0 and a level badge of -1 give the blank card state.
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), 0);
        if (defaultAttributeSprite != null)
        {
            Transform t = imgSelected.transform.Find("ImageAttribute");
            if (t != null) t.GetComponent<Image>().sprite = defaultAttributeSprite;
        }
        dtFuel = null;
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        fuelItems.Clear();
        page = 1;
        totalPages = 1;
        // Destroys every fuel cell except child index 0, which buildFuelGrid also keeps.
        for (int i = contentFuel.childCount - 1; i >= 1; i--)
            Destroy(contentFuel.GetChild(i).gameObject);
        refreshUpgradeButton();
        refreshPager();
        updateEstimatedLv();
        applyFrame(imgSelected, 0);
        UiNinjaCard.LvBadge(imgSelected, -1);
    }
    IEnumerator loadPendingSelect(int id)
    {
        // Refetches the picker list and selects the row whose Id matches; if no row matches,
        // nothing is selected.
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3NinjaUpgradePicker", (d) => { dt = d; });
        if (dt == null) yield break;
        foreach (DataRow r in dt.Rows)
        {
            if (r["Id"].ToString() != id.ToString()) continue;
            byte ascend = r.Table.Columns.Contains("Ascend") ? byte.Parse(r["Ascend"].ToString()) : (byte)0;
            byte attribute = r.Table.Columns.Contains("Attribute") ? byte.Parse(r["Attribute"].ToString()) : (byte)0;
            selectNinja(id, r["Img"].ToString(), Lang.Ninja(r["Name"].ToString()),
                byte.Parse(r["Star"].ToString()), int.Parse(r["Lv"].ToString()),
                int.Parse(r["LvExp"].ToString()), ascend, attribute,
                r.Table.Columns.Contains("Tier") ? byte.Parse(r["Tier"].ToString()) : (byte)0);
            yield break;
        }
    }
    IEnumerator notice(string message)
    {
        // Shows the message on panelNotice for 2 seconds.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2.0f);
    }
    /// <summary>
    /// Snapshot of one picked fuel id; exp feeds fuelSum, and valuable drives the rare-ninja
    /// warning in askUpgrade.
    /// </summary>
    private struct FuelInfo
    {
        public int exp;
        public string name;
        public byte star;
        public int lv;
        public byte tier;
        public bool valuable;
    }
    /// <summary>
    /// One fuel cell: the ids it groups, the shared stats copied into FuelInfo on pick, and the
    /// cell's GameObject and tick for painting.
    /// </summary>
    private struct FuelItem
    {
        public List<int> ids;
        public int fuelExp;
        public string name;
        public byte star;
        public int lv;
        public byte tier;
        public bool valuable;
        public GameObject go;
        public Transform tick;
    }
}

using System;
using System.Collections; // IEnumerator
using System.Collections.Generic; // List
using System.Data; // DataTable
using TMPro; // TextMeshProUGUI
using UnityEngine; // MonoBehaviour
using UnityEngine.SceneManagement; // SceneManager
using UnityEngine.UI; // Image

// Equipment upgrade: pick a target gear, then pick materials (other gear) for it.
// Yes/no popup before the upgrade, warning about rare fuel and wasted exp.
public class ScrEquipUpgrade : MonoBehaviour
{
    public GameObject panelPicker; // Popup: pick target gear
    public GameObject rootPickerItem; // Picker item template (inactive)
    public GameObject panelInfo; // Popup: help detail
    public GameObject panelUpgradeYesNo; // Popup: yes / no
    public GameObject panelReveal; // Reveal panel
    public GameObject panelNotice; // Notice panel
    public GameObject rootFuelItem; // Fuel item template (inactive)
    public Sprite spPopupBg; // Rounded brown popup background
    public Transform contentPicker; // Scroll area for picker
    public Transform contentFuel; // Scroll area for fuel
    public Sprite spRound; // Rounded cell sprite (null = builtin)
    public Sprite spRing; // Ring sprite for list border (null = builtin)
    public Sprite spCheckBox; // Filter checkbox - unchecked (null = builtin)
    public Sprite spCheck; // Filter checkbox - checked, full brightness (null = builtin)
    public Image imgSelected; // Image selected target gear
    public Image imgRevealBg; // Image reveal background
    public Image imgRevealIcon; // Image reveal gear
    public TextMeshProUGUI txtSelectedName; // Text selected gear name
    public TextMeshProUGUI txtSelectedLv; // Text selected gear level
    public TextMeshProUGUI txtInfo; // Text help
    public TextMeshProUGUI txtUpgradeYesNo; // Text question
    public TextMeshProUGUI txtRevealLabel; // Text reveal
    public TextMeshProUGUI txtNotice; // Text notice
    public TextMeshProUGUI txtPage; // Text page X/Y
    public Button btnOpenPicker; // Open gear picker
    public Button btnClosePicker; // Close picker
    public Button btnInfo; // Show info popup
    public Button btnCloseInfo; // Close info popup
    public Button btnUpgrade; // Ask upgrade
    public Button btnUpgradeConfirm; // Yes
    public Button btnUpgradeReject; // No
    public Button btnAll; // Toggle star filter
    public Button btnClear; // Clear selected
    public Button btnNext; // Next page
    public Button btnPrevious; // Previous page
    public Button btnBack; // Return to main

    private DataTable dtFuel; // Current fuel page
    private int selectedId; // Current target gear Id
    private byte selectedStar; // Current target gear star
    private int selectedLv; // Current target gear level (database value)
    private int selectedLvExp; // Current target gear per-level exp (database value)
    private UiStarFilterToggles starFilter; // Rotating star filter chips
    private int page = 1; // Current page
    private int totalPages = 1; // Total pages
    private HashSet<int> selectedFuelIds = new HashSet<int>(); // Selected fuel Ids
    /// <summary>
    /// Kept in step with selectedFuelIds. Both change together in every add, remove and clear.
    /// </summary>
    private Dictionary<int, FuelInfo> selectedFuel = new Dictionary<int, FuelInfo>(); // Selected fuel id -> (exp, name, star)
    /// <summary>
    /// Set only when the server returned at least one auto-fill row.
    /// </summary>
    private bool autoActive; // Last auto-fill result was accepted (cleared when the user edits the selection)
    private int autoSeq; // Bumped on any user selection change; a stale server reply is discarded
    private List<FuelItem> fuelItems = new List<FuelItem>(); // Rendered fuel items
    private Sprite defaultSelectedSprite; // Target gear icon before a pick (the case image)
    private Color defaultSelectedColor; // Target gear icon color before a pick
    string selectedImg = ""; // Image name of current target gear
    string selectedName = ""; // Name of current target gear
    Action onConfirm; // Confirm action
    Action onReject; // Reject action

    RectTransform barFill0; // Bottom bar (behind): gain ending at the projected level
    RectTransform barFill1; // Top bar (in front): current progress in the current level
    TextMeshProUGUI txtBar; // Percentage inside the bar
    TextMeshProUGUI txtBarWaste; // Waste message shown under the bar
    float barTarget0; // Bottom bar fill target
    float barTarget1; // Top bar fill target
    /// <summary>
    /// Shared by expForLv, lvFromExp and costOfLevel. The picker reply must be read first, or the
    /// default 10 is used.
    /// </summary>
    static int highMult = 10; // Exp multiplier once high level mode starts (HighLvExpMult from the picker)
    static Sprite roundSprite; // Shared rounded-corner sprite for UI Image and Button
    static Sprite ringSprite; // Shared ring sprite for the fuel panel border
    const int PerRowMain = 3; // 3 items per row in target picker
    const int PerRowFuel = 4; // 4 items per row in fuel list
    const int EquipMaxLv = 120; // Equipment absolute cap
    const int NormalLv = 60; // Level where the exp multiplier starts

    private struct FuelInfo { public int exp; public string name; public byte star; public bool valuable; }

    // Rounded corner sprite (use user's sprite asset if given, otherwise builtin)
    private Sprite roundSpr() { return spRound != null ? spRound : getRoundSprite(); }
    // Ring sprite for the fuel panel border (user's asset if given, otherwise builtin)
    private Sprite ringSpr() { return spRing != null ? spRing : getRingSprite(); }

    private struct FuelItem
    {
        public List<int> ids; // Item ids aggregated under this fuel cell (Id ASC)
        public int lvExp;
        public string name;
        public byte star;
        public bool valuable;
        public GameObject go;
        public Transform tick;
    }

    // Init
    void Start()
    {
        // Saved before anything changes the icon, so clearSelected can restore the placeholder.
        defaultSelectedSprite = imgSelected.sprite; // Keep the original case image as placeholder
        defaultSelectedColor = imgSelected.color;
        panelPicker.SetActive(false);
        UiPickerSkin.Apply(panelPicker, spPopupBg);
        panelInfo.SetActive(false);
        panelUpgradeYesNo.SetActive(false);
        panelReveal.SetActive(false);
        panelNotice.SetActive(false);
        rootFuelItem.SetActive(false);
        styleFuelName();

        btnOpenPicker.onClick.AddListener(() => { StartCoroutine(openPicker()); });
        btnClosePicker.onClick.AddListener(() => { panelPicker.SetActive(false); });
        btnInfo.onClick.AddListener(() => { panelInfo.SetActive(true); });
        btnCloseInfo.onClick.AddListener(() => { panelInfo.SetActive(false); });

        if (btnBack != null)
            btnBack.onClick.AddListener(() => { // Return to main menu
                // Falls back to the main scene when no return scene is set. The field is then
                // reset so the next visit defaults to main.
                string scene = string.IsNullOrEmpty(ScrCommon.returnScene) ? "SceneMain" : ScrCommon.returnScene;
                ScrCommon.returnScene = "SceneMain";
                SceneManager.LoadScene(scene);
            });

        // Auto-fill button with the star filter chips
        btnAll.onClick.AddListener(() => { StartCoroutine(autoSelect()); });
        starFilter = UiStarFilterToggles.Build(btnAll, "EquipUpgradeAuto", spCheckBox, spCheck);
        // Re-runs only after an accepted auto-fill. A manual selection is left alone when the
        // chips change.
        starFilter.Changed = () => { if (autoActive && selectedId != 0) StartCoroutine(autoSelect()); }; // Re-filter after refreshing an active auto-fill
        txtPage.color = Color.white;
        btnClear.onClick.AddListener(() => { clearAllFuel(); });
        btnNext.onClick.AddListener(() => { StartCoroutine(changePage(1)); });
        btnPrevious.onClick.AddListener(() => { StartCoroutine(changePage(-1)); });
        btnUpgrade.onClick.AddListener(() => { // Ask upgrade
            if (selectedId == 0 || selectedFuelIds.Count == 0)
                return;
            askUpgrade();
        });
        btnUpgradeConfirm.onClick.AddListener(() => { // Confirm upgrade
            panelUpgradeYesNo.SetActive(false);
            // The callbacks are read and cleared before invoking, so a second tap or a callback
            // that opens a new popup cannot reuse the old action.
            Action c = onConfirm;
            onConfirm = null; onReject = null;
            if (c != null) c();
        });
        btnUpgradeReject.onClick.AddListener(() => { // Reject
            panelUpgradeYesNo.SetActive(false);
            Action r = onReject;
            onConfirm = null; onReject = null;
            if (r != null) r();
        });
        buildProgressBar();
        decorateFuelPanel();
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T("[h]Upgrade a gear, up to [y]Lv.120[/][/h]\n[*] Choose 1 gear to upgrade\n[*] Feed it other gear as [b]fuel[/] to raise its Level\n[*] Max Lv = your character Lv\n[*] After [y]Lv.60[/], upgrading uses [r]more fuel[/]"));

        clearSelected();
        // The request is consumed before loading, so re-entering the scene does not select the
        // same gear again.
        if (ScrCommon.pendingSelectId != 0) { int pid = ScrCommon.pendingSelectId; ScrCommon.pendingSelectId = 0; StartCoroutine(loadPendingSelect(pid)); } // Pre-select a specific gear, ex from Inventory
    }

    // Picker -----------------------------------------------

    // Open target gear picker
    IEnumerator openPicker()
    {
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3EquipUpgradePicker",
            (d) => { dt = d; });
        readHighMult(dt);
        buildGrid(contentPicker, rootPickerItem, dt, (int id, string img, string name, byte star, int lv, int lvExp) =>
        {
            selectEquip(id, img, name, star, lv, lvExp);
        });
        panelPicker.SetActive(true);
    }

    // Horizontal start x so a row of perRow cells is centered in the viewport (even inset both sides)
    float computeX0(RectTransform rtContent, RectTransform rtRoot, float spacingX, int perRow)
    {
        float w = rtRoot.sizeDelta.x;
        float viewW = rtContent.rect.width;
        // Centers the span from the first cell center to the last. With view 600, cell 140,
        // spacing 150 and 4 per row: (600 - 590)/2 + 70 = 75.
        return (viewW - ((perRow - 1) * spacingX + w)) / 2f + w / 2f;
    }

    // Build a grid of cells from a DataTable and attach a click handler (Id, Img, Name, Star, Lv, LvExp)
    void buildGrid(Transform content, GameObject rootItem, DataTable dt, Action<int, string, string, byte, int, int> onClick)
    {
        // Child 0 is the inactive template and is kept. Only earlier clones are destroyed.
        for (int i = content.childCount - 1; i >= 1; i--)
            Destroy(content.GetChild(i).gameObject);
        // The template is activated only while cloning, so the clones start active, then it is
        // hidden again.
        rootItem.SetActive(true);
        RectTransform rtRoot = rootItem.GetComponent<RectTransform>();
        RectTransform rtContent = content.GetComponent<RectTransform>();
        float zoom = UiPickerSkin.Fit(rtContent, rtRoot, PerRowMain); // Shrink the list once 3 rows no longer fit the view height
        float spacingX = rtRoot.sizeDelta.x * zoom;
        float spacingY = rtRoot.sizeDelta.y * zoom;
        float x0 = UiPickerSkin.X0(rtContent, rtRoot, PerRowMain, zoom);
        float y0 = rtRoot.anchoredPosition.y;
        int colIdx = 0;
        int rowIdx = 0;
        int shown = 0;
        List<RectTransform> cells = new List<RectTransform>();
        if (dt != null)
        {
            // One cell per distinct item (dupes aggregate)
            foreach (UiPickerGroup.Group g in UiPickerGroup.Build(dt, "Img", "Star", "Lv", "LvExp"))
            {
                DataRow r = g.row;
                int id = int.Parse(r["Id"].ToString());
                string img = r["Img"].ToString();
                string name = ScrCommon.NameOf(r);
                byte star = byte.Parse(r["Star"].ToString());
                int lv = int.Parse(r["Lv"].ToString());
                int lvExp = int.Parse(r["LvExp"].ToString());
                float x = x0 + colIdx * spacingX;
                float y = y0 - rowIdx * spacingY;
                GameObject obj = Instantiate(rootItem);
                obj.transform.SetParent(content, false);
                obj.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                obj.transform.localScale = Vector3.one * zoom;
                obj.SetActive(true);
                cells.Add((RectTransform)obj.transform);
                UiPickerGroup.Badge(obj.transform, g.count, 0, zoom);
                Image icon = obj.transform.Find("ImageIcon").GetComponent<Image>();
                icon.sprite = ScrCommon.LoadSprite("Images/" + img);
                equipCell(icon, star, lv);
                paintCell(icon, null, star, false);
                Transform tn = obj.transform.Find("TextName");
                if (tn != null)
                    { TextMeshProUGUI nt = tn.GetComponent<TextMeshProUGUI>(); nt.text = name; UiPickerSkin.StyleName(nt); UiPickerSkin.LabelSize(nt, zoom); } // Name under the ring, shrunk with the zoom
                Transform iPill = obj.transform.Find("ImagePill");
                if (iPill != null)
                    iPill.gameObject.SetActive(false); // No name pill strip
                Transform tl = obj.transform.Find("TextLv");
                if (tl != null)
                    tl.gameObject.SetActive(false); // No Lv. under the name - level stays on the ring badge
                obj.GetComponent<Button>().onClick.AddListener(() =>
                {
                    onClick(id, img, name, star, lv, lvExp);
                });
                shown++;
                colIdx++;
                if (colIdx >= PerRowMain)
                {
                    colIdx = 0;
                    rowIdx++;
                }
            }
        }
        rootItem.SetActive(false);
        // The final layout is left to LayoutGrid. The x/y positions set above are only a first
        // placement.
        UiPickerSkin.LayoutGrid(rtContent, cells, PerRowMain, zoom, "SlotRing", "TextName");
    }

    // Rounded corner coverage 0~1 for pixel (x,y). inset shrinks the edges.
    static float roundCover(int x, int y, int n, float inset, float radius)
    {
        // Distance from the pixel to the inner rounded rectangle, 0 inside the straight edges. The
        // +0.5 below gives a one-pixel anti-aliased edge.
        float dx = Mathf.Max(0f, Mathf.Max(inset + radius - x, x - (n - 1 - inset - radius)));
        float dy = Mathf.Max(0f, Mathf.Max(inset + radius - y, y - (n - 1 - inset - radius)));
        return Mathf.Clamp01(radius - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);
    }

    // Ring sprite for the fuel panel border (48px, 9-sliced, builtin fallback)
    static Sprite getRingSprite()
    {
        if (ringSprite != null)
            return ringSprite;
        int n = 48;
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                tex.SetPixel(x, y, new Color(1f, 1f, 1f,
                    Mathf.Clamp01(roundCover(x, y, n, 0f, 20f) - roundCover(x, y, n, 3f, 17f)))); // 3px wide outline
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();
        // Borders of 20 match the outer radius, so 9-slicing keeps the corners undistorted at any
        // size.
        ringSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(20, 20, 20, 20));
        return ringSprite;
    }

    // Rounded corner sprite for UI Image and Button (shared, 32px, 9-sliced)
    static Sprite getRoundSprite()
    {
        if (roundSprite != null)
            return roundSprite;
        int n = 32;
        Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Pixels 15 and 16 form the flat center. Anything farther out is measured from the
                // corner circle, with a radius of about 14.
                int dx = Mathf.Max(0, Mathf.Max(14 - x, x - 17));
                int dy = Mathf.Max(0, Mathf.Max(14 - y, y - 17));
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(14f - dist + 0.5f)));
            }
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();
        // Borders of 14 match the corner radius, so slicing stretches only the flat center.
        roundSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(14, 14, 14, 14));
        return roundSprite;
    }

    // Find-or-create a child Image stretched over parent with a rounded sprite
    UnityEngine.UI.Image stretchImage(Transform parent, string name, Sprite sp, float pad, int siblingIndex)
    {
        // Find-or-create: the offsets, sprite and sibling index apply only on creation, so later
        // calls return the existing image unchanged.
        Transform t = parent.Find(name);
        if (t == null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetSiblingIndex(siblingIndex);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(-pad, -pad);
            rt.offsetMax = new Vector2(pad, pad);
            Image im = go.GetComponent<Image>();
            im.sprite = sp;
            im.type = Image.Type.Sliced;
            im.raycastTarget = false;
            t = go.transform;
        }
        return t.GetComponent<Image>();
    }

    // Cell border: ring colored by star (1-6) and a fill pill, deep frame color when selected
    void paintCell(Image icon, Transform tick, int star, bool selected)
    {
        if (tick != null)
            tick.gameObject.SetActive(selected);
        // Star values outside 1-6 are clamped into the color table range.
        Color frame = UiRarityGlow.StarColor(Mathf.Clamp(star, 1, 6));
        float pad = icon.rectTransform.sizeDelta.x * 0.08f;
        Image ring = slotDisc(icon, "SlotRing", ringPad(icon));
        Image fill = slotDisc(icon, "SlotFill", pad - 2f);
        ring.color = frame;
        fill.color = selected
            ? new Color(frame.r * 0.55f, frame.g * 0.55f, frame.b * 0.55f, 1f) // Selected: deep frame-color fill
            : new Color(0.30f, 0.12f, 0.06f, 0.95f); // Idle: dark red-brown pill
    }

    float ringPad(Image icon) { return icon.rectTransform.sizeDelta.x * 0.08f + 4f; } // Ring band 4px thick

    // Circular slot chrome behind a gear icon (per-cell ring + pill so the ring always turns once clicked)
    Image slotDisc(Image icon, string name, float pad)
    {
        Transform t = icon.transform.parent.Find(name);
        if (t == null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(icon.transform.parent, false);
            go.GetComponent<Image>().sprite = UiShapes.Disc();
            go.GetComponent<Image>().raycastTarget = false;
            t = go.transform;
            // Takes the icon's index, which pushes the icon one slot up, so the disc renders
            // behind it. Created later, SlotFill goes in under the icon and stays above SlotRing.
            t.SetSiblingIndex(icon.transform.GetSiblingIndex());
        }
        RectTransform rt = (RectTransform)t;
        RectTransform ic = icon.rectTransform;
        rt.anchorMin = ic.anchorMin;
        rt.anchorMax = ic.anchorMax;
        rt.pivot = ic.pivot;
        rt.anchoredPosition = ic.anchoredPosition;
        // The size follows the icon every call, so a later icon resize is picked up.
        rt.sizeDelta = ic.sizeDelta + Vector2.one * pad * 2f;
        return t.GetComponent<Image>();
    }

    // TextLv under the fuel icon shows the name: match the picker cell font,
    // wrap normally, auto-size and truncate what doesn't fit
    void styleFuelName()
    {
        TextMeshProUGUI name = rootFuelItem.transform.Find("TextLv").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI src = rootPickerItem.transform.Find("TextName").GetComponent<TextMeshProUGUI>();
        name.font = src.font;
        name.fontSharedMaterial = src.fontSharedMaterial;
        name.fontStyle = FontStyles.Normal;
        name.enableAutoSizing = true;
        name.fontSizeMin = 13f;
        name.fontSizeMax = 18f;
        name.lineSpacing = -30f; // Tuck the 2-line block up under the icon
        name.color = new Color(1f, 0.95f, 0.8f);
        name.textWrappingMode = TextWrappingModes.Normal;
        name.overflowMode = TextOverflowModes.Truncate;
        name.alignment = TextAlignmentOptions.Top;
        name.rectTransform.sizeDelta = new Vector2(140f, 40f);
    }

    // Gear-frame cell: frame, star row under the icon and a level badge
    void equipCell(Image icon, int star, int lv)
    {
        UiCardSparks.ApplyFrame(icon, 0, 0, false, null, true);
        Transform row = icon.transform.Find("EquipStarRow");
        if (row == null)
        {
            // The icon is shrunk only when the star row is created, so repaints do not shrink it
            // again.
            icon.rectTransform.sizeDelta = icon.rectTransform.sizeDelta * 0.86f; // The 6-wide row needs room on the backing
            GameObject rg = new GameObject("EquipStarRow", typeof(RectTransform));
            rg.transform.SetParent(icon.transform, false);
            row = rg.transform;
            RectTransform rt = (RectTransform) row;
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.anchorMin = new Vector2(0.5f, 0f);
        }
        float disc = icon.rectTransform.rect.width;
        float big = UiNinjaCard.StarSize(disc);
        UiCardSparks.StarRow(row, star, 0, big, UiNinjaCard.StarStep(disc, big, star));
        ((RectTransform)row).anchoredPosition = new Vector2(0, big * 0.3f);
        UiNinjaCard.LvBadge(icon, lv, null);
    }

    // Fuel list viewport: dark brown fill, two rounded border rings and gold corner ornaments
    void decorateFuelPanel()
    {
        ScrollRect sr = contentFuel.GetComponentInParent<ScrollRect>();
        if (sr == null)
            return;
        Image bg = sr.GetComponent<Image>();
        if (bg != null)
            bg.color = new Color(0.23f, 0.15f, 0.08f, 0.94f); // Warm dark brown panel fill
        Transform vp = sr.transform;
        Image outer = stretchImage(vp, "ListBorderOuter", ringSpr(), 8f, 0); // 9-sliced ring outside the viewport
        outer.color = new Color(0.95f, 0.76f, 0.29f, 1f);
        Image inner = stretchImage(vp, "ListBorderInner", ringSpr(), 2f, 1); // Second ring just inside the first, dark brown
        inner.color = new Color(0.48f, 0.29f, 0.13f, 1f);
        // Corner ornaments: 4 gold squares rotated 45 deg at each corner
        RectTransform vrt = vp as RectTransform;
        float hx = vrt.rect.width / 2f + 4f;
        float hy = vrt.rect.height / 2f + 4f;
        Vector2[] dirs = { new Vector2(-hx, hy), new Vector2(hx, hy), new Vector2(-hx, -hy), new Vector2(hx, -hy) };
        for (int i = 0; i < 4; i++)
        {
            // Skips corners that already exist, so a repeat call does not stack duplicates.
            if (vp.Find("ListCorner" + i) != null)
                continue;
            GameObject co = new GameObject("ListCorner" + i, typeof(RectTransform), typeof(Image));
            co.transform.SetParent(vp, false);
            // Index 2 places the corners after the two border rings created at indices 0 and 1.
            co.transform.SetSiblingIndex(2);
            RectTransform rt = co.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(22f, 22f);
            rt.anchoredPosition = dirs[i];
            rt.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image im = co.GetComponent<Image>();
            im.color = new Color(0.95f, 0.76f, 0.29f, 1f);
            im.raycastTarget = false;
        }
    }

    // Star frame for an icon (selected state only on the target gear icon)
    void applyFrame(Image icon, int star, int tier = 0)
    {
        UiCardSparks.ApplyFrame(icon, star, tier, icon == imgSelected, null, false);
    }

    // Select target gear and show its fuel candidates
    void selectEquip(int id, string img, string name, byte star, int lv, int lvExp)
    {
        selectedId = id;
        selectedStar = star;
        selectedLv = lv;
        selectedLvExp = lvExp;
        selectedImg = img;
        selectedName = name;
        imgSelected.sprite = ScrCommon.LoadSprite("Images/" + img);
        // This overrides the placeholder dimming. clearSelected restores the saved color.
        imgSelected.color = Color.white; // Cancel the default selected icon dimming once a real gear is picked
        txtSelectedName.text = name;
        txtSelectedLv.text = "Lv." + lv.ToString();
        panelPicker.SetActive(false);
        // resetAuto also bumps autoSeq, so an auto-fill reply for the previous target is
        // discarded.
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        page = 1;
        StartCoroutine(loadFuel());
    }

    // Character level cap, read from ScrMain
    static int MaxLv { get { int v; int.TryParse(ScrMain.strLv, out v); return Mathf.Clamp(v, 1, EquipMaxLv); } }

    // Exp required to reach lv: c per level up to Lv 60, then c * highMult per level beyond
    static int expForLv(int c, int lv) { return c * Mathf.Min(lv, NormalLv) + c * highMult * Mathf.Max(lv - NormalLv, 0); }

    // Inverse of expForLv: level contained in exp (level cost c * highMult beyond 60)
    static int lvFromExp(int c, int exp)
    {
        // Below Lv.60 each level costs c; above it each costs c * highMult. With c=100,
        // highMult=10: 6000 exp is Lv.60, 8000 exp is 60 + 2000/1000 = Lv.62. The result is never
        // below 1, so 0 exp still reads Lv.1.
        int lv = exp <= c * NormalLv ? exp / c : NormalLv + (exp - c * NormalLv) / (c * highMult);
        return Mathf.Max(1, lv);
    }

    // Exp needed to go from (lv - 1) to lv
    static int costOfLevel(int c, int lv) { return lv <= NormalLv ? c : c * highMult; }

    // High level exp multiplier from the server's HighLvExpMult column
    static void readHighMult(DataTable dt)
    {
        // The multiplier keeps its previous value when the column is missing or null, and is
        // floored at 1. It is static, so it carries over between scenes.
        if (dt != null && dt.Rows.Count > 0 && dt.Columns.Contains("HighLvExpMult") && dt.Rows[0]["HighLvExpMult"] != DBNull.Value)
            highMult = Mathf.Max(1, int.Parse(dt.Rows[0]["HighLvExpMult"].ToString()));
    }

    // Load fuel candidates for current target gear, current page
    IEnumerator loadFuel()
    {
        if (selectedId == 0)
            yield break;
        dtFuel = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3EquipUpgradeFuel @ExcludeId = " + selectedId + ", @Page = " + page,
            (d) => { dtFuel = d; });
        totalPages = 1;
        if (dtFuel != null && dtFuel.Rows.Count > 0 && dtFuel.Columns.Contains("TotalCount"))
            totalPages = Mathf.Max(1, Mathf.CeilToInt(int.Parse(dtFuel.Rows[0]["TotalCount"].ToString()) / 50f));
        buildFuelGrid();
        refreshPager();
        refreshUpgradeButton();
        updateEstimatedLv();
        // The notice is also shown after any page change while the target sits at the cap.
        if (selectedLv >= MaxLv) // Already at the cap
            StartCoroutine(notice(capMessage()));
    }

    // Cap-reached notice (character cap or absolute Lv.120 cap)
    static string capMessage()
    {
        return MaxLv < EquipMaxLv ? Lang.T("Equipment level cannot exceed your character level!") : Lang.T("Reached Lv.120!");
    }

    // Build fuel grid with 4 per row, each item toggles selection
    void buildFuelGrid()
    {
        // Child 0 is the inactive template and is kept.
        for (int i = contentFuel.childCount - 1; i >= 1; i--)
            Destroy(contentFuel.GetChild(i).gameObject);
        fuelItems.Clear();
        rootFuelItem.SetActive(true);
        RectTransform rtRoot = rootFuelItem.GetComponent<RectTransform>();
        float spacingX = 150f;
        float spacingY = rtRoot.sizeDelta.y + 28f;
        float x0 = computeX0(contentFuel.GetComponent<RectTransform>(), rtRoot, spacingX, PerRowFuel);
        float y0 = rtRoot.anchoredPosition.y;
        int colIdx = 0;
        int rowIdx = 0;
        int shown = 0;
        List<RectTransform> cells = new List<RectTransform>(); // Cells in creation order
        if (dtFuel != null)
        {
            // One cell per distinct item (dupes aggregate; ids list follows Id ASC)
            foreach (UiPickerGroup.Group grp in UiPickerGroup.Build(dtFuel, "Img", "Star", "Lv", "LvExp", "Valuable"))
            {
                DataRow r = grp.row;
                List<int> ids = new List<int>();
                foreach (DataRow dr in grp.rows)
                    ids.Add(int.Parse(dr["Id"].ToString()));
                string img = r["Img"].ToString();
                string name = ScrCommon.NameOf(r);
                int lv = int.Parse(r["Lv"].ToString());
                int lvExp = int.Parse(r["LvExp"].ToString());
                byte star = byte.Parse(r["Star"].ToString());
                bool valuable = r["Valuable"].ToString() == "1";
                float x = x0 + colIdx * spacingX;
                float y = y0 - rowIdx * spacingY;
                GameObject obj = Instantiate(rootFuelItem);
                obj.transform.SetParent(contentFuel, false);
                obj.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                obj.SetActive(true);
                cells.Add((RectTransform)obj.transform);
                Image icon = obj.transform.Find("ImageIcon").GetComponent<Image>();
                icon.sprite = ScrCommon.LoadSprite("Images/" + img);
                equipCell(icon, star, lv);
                obj.transform.Find("TextLv").GetComponent<TextMeshProUGUI>().text = name; // TextLv under the ring is the name label now
                Transform tick = obj.transform.Find("ImageTick");
                FuelItem fi = new FuelItem { ids = ids, lvExp = lvExp, name = name, star = star, valuable = valuable, go = obj, tick = tick };
                paintFuel(fi);
                // fi is a struct copied into the closure. Its ids list is a reference, so toggling
                // still sees the same ids.
                obj.GetComponent<Button>().onClick.AddListener(() => { toggleFuel(fi); });
                fuelItems.Add(fi);
                shown++;
                colIdx++;
                if (colIdx >= PerRowFuel)
                {
                    colIdx = 0;
                    rowIdx++;
                }
            }
        }
        rootFuelItem.SetActive(false);
        UiPickerSkin.LayoutGrid(contentFuel.GetComponent<RectTransform>(), cells, PerRowFuel, 1f, "SlotRing", "TextLv");
    }

    int selectedCount(FuelItem f) { int n = 0; foreach (int id in f.ids) if (selectedFuelIds.Contains(id)) n++; return n; }

    // Tick the chosen cell and refresh the count badge
    void paintFuel(FuelItem f)
    {
        int sel = selectedCount(f);
        paintCell(f.go.transform.Find("ImageIcon").GetComponent<Image>(), f.tick, f.star, sel > 0);
        UiPickerGroup.Badge(f.go.transform, f.ids.Count, sel, 1f);
    }

    // Add the group's next unselected item to the material pool, or clear the whole group
    void toggleFuel(FuelItem f)
    {
        // A default FuelItem has no GameObject and is ignored.
        if (f.go == null) return;
        // A tap on a group whose items are all in the pool clears the whole group. Otherwise each
        // tap adds one more item.
        if (selectedCount(f) >= f.ids.Count) // All items of this group in -> back to 0 in one tap
        {
            // A manual edit drops the auto-fill mark, so later star-chip changes no longer re-run
            // the auto-fill.
            autoActive = false;
            foreach (int id in f.ids) setFuelSelected(f, id, false);
            refreshAll();
            return;
        }
        // The cap is checked only before adding, so removing fuel stays possible even at the cap.
        if (isCapReached())
        {
            StartCoroutine(notice(selectedLv >= MaxLv ? capMessage() : string.Format(Lang.T("Selected fuel is already enough to reach Lv.{0}!"), MaxLv)));
            return;
        }
        autoActive = false;
        // Adds just the first unselected id. Ids follow Id ascending, so repeated taps take the
        // lowest ids first.
        foreach (int id in f.ids) { if (!selectedFuelIds.Contains(id)) { setFuelSelected(f, id, true); break; } }
        refreshAll();
    }

    void setFuelSelected(FuelItem f, int id, bool on)
    {
        if (on)
        {
            selectedFuelIds.Add(id);
            selectedFuel[id] = new FuelInfo { exp = f.lvExp, name = f.name, star = f.star, valuable = f.valuable };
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
        bool show = selectedId != 0 && totalPages > 1;
        txtPage.gameObject.SetActive(show);
        btnPrevious.gameObject.SetActive(show && page > 1);
        btnNext.gameObject.SetActive(show && page < totalPages);
        txtPage.text = page + " / " + totalPages;
    }

    // Refresh upgrade button + estimated level in one go (every fuel selection change)
    void refreshAll()
    {
        refreshUpgradeButton();
        updateEstimatedLv();
    }

    // Drop the "accepted" mark and invalidate any in-flight auto-fill reply
    void resetAuto() { autoActive = false; autoSeq++; }

    // Clear all selected fuel at once
    void clearAllFuel()
    {
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        foreach (FuelItem f in fuelItems)
            paintFuel(f);
        refreshAll();
    }

    // Projection baseline: current exp, never lower than the floor of the current level
    int currentExp() { int c = ScrCommon.LvExpPerLevel(selectedStar); return Mathf.Max(selectedLvExp, expForLv(c, selectedLv)); }

    // Total exp of the selected fuel rows
    int fuelSum() { int s = 0; foreach (FuelInfo fi in selectedFuel.Values) s += fi.exp; return s; }

    // True when the fuel on hand already reaches the character level cap (can no longer add material)
    bool isCapReached()
    {
        // With no target selected, this reports the cap as reached, which blocks adding fuel.
        if (selectedId == 0) return true;
        int c = ScrCommon.LvExpPerLevel(selectedStar);
        int cap = expForLv(c, MaxLv);
        // The long addition keeps a large fuel sum from overflowing before it is compared with the
        // cap.
        return (long)currentExp() + fuelSum() >= cap;
    }

    // Auto-fill the material pool: the server picks the fuel, filtered by the star chips
    IEnumerator autoSelect()
    {
        if (selectedId == 0)
            yield break;
        // Any resetAuto or newer auto-fill bumps autoSeq. A reply whose seq no longer matches is
        // dropped and does not overwrite the user's newer selection.
        int seq = ++autoSeq;
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3EquipUpgradeAuto @TargetId = " + selectedId
            + ", @Include4 = " + starFilter.Include4 + ", @Include5 = " + starFilter.Include5,
            (d) => { dt = d; });
        // This check must run before the selection is cleared. Otherwise a stale reply would wipe
        // the user's edits.
        if (seq != autoSeq) yield break; // User picked or cleared something while the server was answering
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        if (dt != null)
            foreach (DataRow r in dt.Rows)
            {
                int id = int.Parse(r["Id"].ToString());
                selectedFuelIds.Add(id);
                byte star = byte.Parse(r["Star"].ToString());
                // Auto-picked rows carry no name. The rare flag is derived here as star 4 or
                // above, not read from a Valuable column.
                selectedFuel[id] = new FuelInfo { exp = int.Parse(r["FuelExp"].ToString()), name = "", star = star, valuable = star >= 4 };
            }
        // A null or empty reply leaves the pool empty and inactive, so chip changes do not
        // re-trigger the auto-fill.
        autoActive = dt != null && dt.Rows.Count > 0; // Accepted only once the server returned a pick
        foreach (FuelItem f in fuelItems) // Repaint visible cells
            paintFuel(f);
        refreshAll();
    }

    // Page navigation
    IEnumerator changePage(int delta)
    {
        if (selectedId == 0)
            yield break;
        int np = page + delta;
        if (np < 1 || np > totalPages)
            yield break;
        page = np;
        yield return loadFuel();
    }

    // Yes/no popup: upgrading / exp waste wording, valuable fuel flagged
    void askUpgrade()
    {
        int c = ScrCommon.LvExpPerLevel(selectedStar);
        int cap = expForLv(c, MaxLv);
        long total = (long)currentExp() + fuelSum();
        int waste = total > cap ? (int)(total - cap) : 0;
        int v = 0;
        foreach (FuelInfo fi in selectedFuel.Values)
            if (fi.valuable)
                v++;
        if (v == 0 && waste == 0)
            txtUpgradeYesNo.text = Lang.T("Upgrade ") + selectedName + "?";
        else
        {
            string msg = v > 0 ? Lang.T("The selected fuel includes rare gear. Upgrade anyway?") : Lang.T("Upgrade ") + selectedName + "?";
            if (waste > 0)
                msg += "\n" + string.Format(Lang.T("Wasted {0} EXP"), waste);
            txtUpgradeYesNo.text = msg;
        }
        onConfirm = () => { StartCoroutine(ScrCommon.Guarded(this, upgrade())); };
        onReject = null;
        panelUpgradeYesNo.SetActive(true);
    }

    // Call PROC, show result
    IEnumerator upgrade()
    {
        if (selectedId == 0 || selectedFuelIds.Count == 0)
            yield break;
        // The whole pool is sent, including ids on other pages. Ids collected on earlier pages
        // stay selected.
        string ids = string.Join(",", selectedFuelIds); // Comma separated Id string to PROC
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P1EquipUpgrade @Id = " + selectedId + ", @FuelIds = N'" + ids + "'",
            (d) => { dt = d; });
        // A missing row or Result 0 counts as a failure. The selection is kept so the player can
        // retry.
        if (dt == null || dt.Rows.Count == 0 || dt.Rows[0]["Result"].ToString() == "0")
        {
            StartCoroutine(notice(Lang.T("Upgrade Failed!")));
            yield break;
        }
        // The server rejected the upgrade at the level cap. The local state is left unchanged.
        if (dt.Rows[0]["Result"].ToString() == "2") // Result 2: level cap reached
        {
            StartCoroutine(notice(Lang.T("Equipment level cannot exceed your character level!")));
            yield break;
        }
        int newLv = int.Parse(dt.Rows[0]["Lv"].ToString());
        int newLvExp = int.Parse(dt.Rows[0]["LvExp"].ToString());
        Sprite sp = ScrCommon.LoadSprite("Images/" + selectedImg);
        yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, sp, "Lv." + newLv, 1.2f, UiHalo.Style.Fire); // Lv-ups glow fire
        // At the cap the fuel list is torn down rather than reloaded, so no new fuel can be
        // picked.
        if (newLv >= MaxLv)
        {
            // Cap reached: drop selection and hide the upgrade/fuel UI, so the player cannot pile more material on
            selectedLv = newLv;
            selectedLvExp = newLvExp;
            txtSelectedLv.text = "Lv." + newLv;
            resetAuto();
            selectedFuelIds.Clear();
            selectedFuel.Clear();
            fuelItems.Clear();
            dtFuel = null;
            page = 1;
            totalPages = 1;
            // Child 0 is the inactive template that later grids clone, so it must survive.
            for (int i = contentFuel.childCount - 1; i >= 1; i--) // Keep the template at index 0
                Destroy(contentFuel.GetChild(i).gameObject);
            refreshPager();
            refreshUpgradeButton();
            updateEstimatedLv();
            StartCoroutine(notice(capMessage()));
            yield break;
        }
        selectedLv = newLv;
        selectedLvExp = newLvExp;
        txtSelectedLv.text = "Lv." + newLv;
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        page = 1;
        yield return loadFuel();
    }

    void refreshUpgradeButton() { btnUpgrade.interactable = selectedId != 0 && selectedLv < MaxLv && selectedFuelIds.Count > 0; }

    // Lv preview after applying selected fuel, cap at the character level
    void updateEstimatedLv()
    {
        // Both fills go to 0 with empty text when no gear is selected.
        if (selectedId == 0) { setBar(0f, 0f, "", ""); return; }
        if (selectedLv >= MaxLv) // Already at the cap: show MAX under the full bar
        {
            txtSelectedLv.text = "Lv." + selectedLv + " " + Lang.T("MAX");
            setBar(1f, 1f, Lang.T("MAX"), "");
            return;
        }
        int c = ScrCommon.LvExpPerLevel(selectedStar);
        int cap = expForLv(c, MaxLv);
        int cur = currentExp();
        int sum = fuelSum();
        // Clamp to the cap exp before converting to a level, so fuel past the cap cannot push the
        // projection past MaxLv. The long sum keeps a large fuel total from overflowing int before
        // the clamp.
        int totalExp = (int)System.Math.Min((long)cur + sum, cap); // Clamp before levelling so waste never invents levels
        // The estimate never drops below the current level, even if the database exp sits under
        // the floor of that level.
        int est = Mathf.Max(selectedLv, Mathf.Clamp(lvFromExp(c, totalExp), 1, MaxLv));
        // Fraction of the next level already earned, measured from the floor of the current level.
        // With c=100, Lv.10 and 1050 exp this is 50/100 = 0.5.
        float f0 = (float)(cur - expForLv(c, selectedLv)) / costOfLevel(c, selectedLv + 1); // Progress in the current level
        // At the cap the bar is shown full. Otherwise this is the remainder left inside the
        // projected level after levelling up.
        float f1 = est >= MaxLv ? 1f : (float)(totalExp - expForLv(c, est)) / costOfLevel(c, est + 1); // Gain ending at the projected level
        // True when the fuel gains no level, so both fills describe the same level and the current
        // progress can be drawn on top.
        bool sameLv = est == selectedLv;
        if (selectedFuelIds.Count == 0)
        { // No preview: show the plain percentage
            txtSelectedLv.text = "Lv." + selectedLv;
            setBar(f0, f0, Mathf.RoundToInt(f0 * 100f) + "%");
            return;
        }
        txtSelectedLv.text = est > selectedLv ? "Lv." + selectedLv + " -> Lv." + est : "Lv." + selectedLv;
        // This uses the raw fuel sum against the cost of the next level, so it can exceed 100% and
        // ignores the cap. With c=100 and 250 fuel exp it shows +250%.
        string gain = "+" + Mathf.RoundToInt(sum * 100f / costOfLevel(c, selectedLv + 1)) + "%"; // Raw fuel gain as a percentage of the next level
        // This is the total before the clamp. Only the excess over the cap exp counts as waste.
        long rawTotal = (long)cur + sum; // Pre-cap total for the waste message
        string wasteMsg = rawTotal > cap ? string.Format(Lang.T("Wasted {0} EXP"), rawTotal - cap) : "";
        // When a level is gained, the yellow layer drops to 0 because the old progress belongs to
        // an earlier level. Without a gain, the yellow layer sits under the blue one, capped at
        // f1.
        setBar(sameLv ? Mathf.Min(f0, f1) : 0f, f1, gain, wasteMsg); // Current progress only shown while no level is gained
    }

    // Two-layer progress bar (under the Lv text): bottom blue = gain at the projected level,
    // top yellow = current progress within the current level, percentage text inside
    // One Image with a rounded sprite, sliced keeps the rounded ends
    UnityEngine.UI.Image makeBarImage(Transform parent, string name, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Image im = go.GetComponent<Image>();
        im.sprite = roundSpr();
        im.type = Image.Type.Sliced;
        im.color = color;
        im.raycastTarget = false;
        return im;
    }

    // Stretch-filling text label over the whole parent rect
    TextMeshProUGUI makeBarText(Transform parent, string name, float size, Color color)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        t.font = txtSelectedLv.font; // Same font asset as the Lv text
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

    // Find-or-create the bar widget under the Lv. text: outer bar + 2 fills + centered percentage text
    void buildProgressBar()
    {
        Transform p = txtSelectedLv.transform.parent;
        Transform existing = p.Find("UpgradeBar");
        // Reuses an existing bar and only rebinds the references. The waste text may be missing,
        // and setBar tolerates a null.
        if (existing != null)
        {
            barFill0 = existing.Find("Fill0").GetComponent<RectTransform>();
            barFill1 = existing.Find("Fill1").GetComponent<RectTransform>();
            txtBar = existing.Find("TextBar").GetComponent<TextMeshProUGUI>();
            Transform w = p.Find("TextBarWaste/Text");
            txtBarWaste = w != null ? w.GetComponent<TextMeshProUGUI>() : null;
            return;
        }
        Image barBg = makeBarImage(p, "UpgradeBar", new Color(0.08f, 0.06f, 0.05f, 0.85f));
        RectTransform rt = barBg.rectTransform;
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(480f, 34f);
        rt.anchoredPosition = new Vector2(0f, 158f);
        Outline ol = barBg.gameObject.AddComponent<Outline>();
        ol.effectColor = new Color(1f, 0.85f, 0.5f, 0.7f);
        ol.effectDistance = new Vector2(2f, -2f);
        // Fill1 is created first, so it renders behind Fill0. The blue gain layer draws over the
        // yellow one.
        barFill1 = makeBarFill(barBg.transform, "Fill1", new Color(1f, 0.74f, 0.15f)); // Yellow: current progress
        barFill0 = makeBarFill(barBg.transform, "Fill0", new Color(0.25f, 0.65f, 1f)); // Blue: gain at the projected level
        txtBar = makeBarText(barBg.transform, "TextBar", 22f, Color.white);
        // Waste message right under the bar (2nd line), only shown while fuel would get wasted
        GameObject wgo = new GameObject("TextBarWaste", typeof(RectTransform));
        wgo.transform.SetParent(p, false);
        RectTransform wrt = wgo.GetComponent<RectTransform>();
        wrt.anchorMax = new Vector2(0.5f, 0.5f);
        wrt.anchorMin = new Vector2(0.5f, 0.5f);
        wrt.sizeDelta = new Vector2(480f, 22f);
        wrt.anchoredPosition = new Vector2(0f, 130f);
        txtBarWaste = makeBarText(wrt, "Text", 18f, new Color(1f, 0.45f, 0.45f));
    }

    // Fill layer: full rounded rect, anchorMax.x drives the fraction (Update smooths toward the target)
    RectTransform makeBarFill(Transform parent, string name, Color color)
    {
        RectTransform f = makeBarImage(parent, name, color).rectTransform;
        f.anchorMin = Vector2.zero;
        // A width of zero at the start. stepFill grows anchorMax.x toward the target fraction.
        f.anchorMax = new Vector2(0f, 1f);
        f.offsetMin = new Vector2(3f, 3f);
        f.offsetMax = new Vector2(-3f, -3f);
        return f;
    }

    // Update both fill fractions + text; fills animate toward the target in Update
    void setBar(float f0, float f1, string label, string waste = "")
    {
        // Targets are clamped to 0..1, so a fraction above 1 or below 0 cannot overdraw the bar.
        barTarget0 = Mathf.Clamp01(f0);
        barTarget1 = Mathf.Clamp01(f1);
        if (txtBar != null)
            txtBar.text = label;
        if (txtBarWaste != null)
            txtBarWaste.text = waste;
    }

    void Update()
    {
        if (barFill0 == null)
            return;
        stepFill(barFill0, barTarget0);
        stepFill(barFill1, barTarget1);
    }

    // Move an anchorMax.x fill toward its target at a constant speed (smooth grow/shrink)
    void stepFill(RectTransform r, float target)
    {
        Vector2 am = r.anchorMax;
        // Uses unscaled time, so the bar still animates when timeScale is 0.
        am.x = Mathf.MoveTowards(am.x, target, Time.unscaledDeltaTime * 2.5f); // 0 -> 100% in ~0.4s
        r.anchorMax = am;
    }

    // Clear selected gear UI
    void clearSelected()
    {
        selectedId = 0;
        selectedStar = 0;
        selectedLv = 0;
        selectedLvExp = 0;
        selectedImg = "";
        selectedName = "";
        imgSelected.sprite = defaultSelectedSprite; // Back to the default case image
        imgSelected.color = defaultSelectedColor;
        txtSelectedName.text = "";
        txtSelectedLv.text = "";
        dtFuel = null;
        resetAuto();
        selectedFuelIds.Clear();
        selectedFuel.Clear();
        fuelItems.Clear();
        page = 1;
        totalPages = 1;
        for (int i = contentFuel.childCount - 1; i >= 1; i--)
            Destroy(contentFuel.GetChild(i).gameObject);
        refreshUpgradeButton();
        refreshPager();
        updateEstimatedLv(); // Reset Lv. line and progress bar once nothing is selected
    }

    // Pre-select a gear requested by another scene
    IEnumerator loadPendingSelect(int id)
    {
        DataTable dtp = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3EquipUpgradePicker",
            (d) => { dtp = d; });
        if (dtp == null)
            yield break;
        readHighMult(dtp);
        foreach (DataRow r in dtp.Rows)
        {
            // Compares as strings, matching the Id column's text form. A missing id leaves nothing
            // selected.
            if (r["Id"].ToString() == id.ToString())
            {
                selectEquip(id, r["Img"].ToString(), ScrCommon.NameOf(r), byte.Parse(r["Star"].ToString()), int.Parse(r["Lv"].ToString()), int.Parse(r["LvExp"].ToString()));
                yield break;
            }
        }
    }

    // Notice shown for 2 seconds
    IEnumerator notice(string message)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }

}

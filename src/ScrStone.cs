/*
 * Drives a gem-socketing screen for a three-team roster of ten slots, where each slot's ninja
 * carries a weapon and an armor with up to four colored sockets. Start wires the buttons, then
 * init fetches the viewed team's slot rows and ninja rows through Connect stored-procedure calls.
 * It builds a strip of avatar cards, then shows one slot whose row feeds the equipment detail.
 * Tapping a socket opens a gem picker or a change/remove panel, and applyGem sends the choice,
 * refetches both tables and redraws the current slot. Swipes step between slots with wraparound,
 * and the static Open/Close/DetachAdditive methods manage the screen when it is layered over
 * another scene.
 */
using System;
using System.Collections;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public partial class ScrStone : MonoBehaviour, ISwipeSlotTarget
{
    /// <summary>
    /// Holds the caller's refresh between OpenAdditive and CloseAdditive or DetachAdditive; both of
    /// those clear it, so it can run at most once per open.
    /// </summary>
    private static Action onCloseCallback = null;
    /// <summary>
    /// Read once by init, which clamps it to 1..MainSlotCount (falling back to 1) and then resets
    /// it to 1, so a caller sets it just before loading and it applies to that load only.
    /// </summary>
    public static int InitialSlot = 1; // which avatar slot the panel opens on
    /// <summary>
    /// Set by OpenAdditive, cleared by CloseAdditive and DetachAdditive, and also cleared in Start
    /// when SceneStone is the only loaded scene.
    /// </summary>
    public static bool IsAdditive { get; private set; }

    // Opens Stone as an Additive scene over the current screen; onClose runs when it is
    // unloaded, so the caller can refresh its own display of whatever changed.
    public static void OpenAdditive(Action onClose = null)
    {
        // A second open while the overlay is loaded returns here, keeping the first caller's
        // callback rather than replacing it.
        if (SceneManager.GetSceneByName("SceneStone").isLoaded)
        {
            return;
        }
        IsAdditive = true;
        onCloseCallback = onClose;
        UiStoneNav.Origin = "SceneTeam";
        SceneManager.LoadScene("SceneStone", LoadSceneMode.Additive);
    }

    // Runs the caller's refresh callback only after the unload finishes, not before.
    public static void CloseAdditive()
    {
        // The callback goes into a local before the static is cleared, so the completion lambda
        // still has it after the field is null.
        Action onClose = onCloseCallback;
        onCloseCallback = null;
        IsAdditive = false;
        UiStoneNav.Origin = "SceneMain";
        var async = SceneManager.UnloadSceneAsync("SceneStone");
        // Unity returns no operation when the scene can't be unloaded, for example when it isn't
        // loaded, and in that case the callback runs at once instead of waiting.
        if (async != null)
        {
            async.completed += _ => onClose?.Invoke();
        }
        else
        {
            onClose?.Invoke();
        }
    }

    // Drops the callback without unloading, for when the overlay's board is torn down by
    // something else (a full scene switch) and the caller is going away on purpose.
    public static void DetachAdditive()
    {
        IsAdditive = false;
        onCloseCallback = null;
    }

    [Header("Equipment slots (header, above the team switcher)")]
    public Image imgEquipAtk;
    public Image imgEquipDef;
    public TextMeshProUGUI txtEquipAtkAtk;
    public TextMeshProUGUI txtEquipAtkDef;
    public TextMeshProUGUI txtEquipDefAtk;
    public TextMeshProUGUI txtEquipDefDef;
    public Image[] imgEquipAtkGem = new Image[4];
    public Image[] imgEquipAtkGemBoder = new Image[4];
    public Button[] btnEquipAtkGem = new Button[4];
    public GameObject[] imgEquipAtkGemHint = new GameObject[4];
    public Image[] imgEquipDefGem = new Image[4];
    public Image[] imgEquipDefGemBoder = new Image[4];
    public Button[] btnEquipDefGem = new Button[4];
    public GameObject[] imgEquipDefGemHint = new GameObject[4];
    public GameObject rootAvatar;
    public Transform content;
    public Sprite defaultAvatarHead; // placeholder silhouette for slots without a ninja
    public Sprite[] spLvDigits; // lv number 0-9 images
    public RectTransform panelDetail;
    public GameObject imageLoading;
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;
    public Sprite spEmptyEquipAtk; // placeholder shown in an equipment slot with nothing in it yet
    public Sprite spEmptyEquipDef;
    public TextMeshProUGUI txtSlot;
    public GameObject[] objAtkEmpty;
    /// <summary>
    /// These four arrays have 11 entries so a slot number 1..10 indexes them directly; entry 0
    /// stays unused, and buildAvatarStrip recreates them on every rebuild.
    /// </summary>
    private Transform[] stripCards = new Transform[11];
    private Image[][] stripSparks = new Image[11][]; // per card: the spark images animated each frame in Update
    private Color[] stripSparkColor = new Color[11]; // per card: spark tint
    private float[] stripSparkPower = new float[11]; // per card: spark intensity
    /// <summary>
    /// selectedSlot is what Update passes to the spark animation; currentSlot is the slot whose
    /// equipment is on screen and the base for swipes and refreshes.
    /// </summary>
    private int selectedSlot;
    private int currentSlot = 1;
    private Coroutine stripScroll;

    public GameObject panelGemPicker;
    public GameObject rootGemItem;
    public Sprite spPopupBg;
    public Transform contentGem;
    public Button btnCloseGemPicker;

    public GameObject panelGemAction; // placed on the tapped socket
    public GameObject panelGemActionCatcher; // tap catcher that closes panelGemAction
    public Button btnGemChange;
    public Button btnGemRemove;

    public GameObject panelInfo;
    public Button btnInfo;
    public Button btnCloseInfo;
    public TextMeshProUGUI txtInfo;

    // Team switcher: selects which team's equipment/gem data is shown.
    public Button[] btnTeam = new Button[3];
    public Image[] imgTeamSel = new Image[3];
    /// <summary>
    /// Starts as "A" and is replaced by P1GetTeam's answer when that answer is non-empty; it is
    /// spliced into the P3Stone and P3StoneNinja queries.
    /// </summary>
    private string viewingTeam = "A";
    private static readonly string[] TeamLetters = { "A", "B", "C" };

    const int MainSlotCount = 10;
    static readonly Color EmptySlotBorder = new Color(0.48f, 0.33f, 0.18f, 1);
    static readonly Color EmptySlotFill = new Color(0.93f, 0.82f, 0.62f, 0.95f);
    static readonly Color FilledSlotFill = new Color(0.30f, 0.12f, 0.06f, 0.88f);
    static readonly Color RingOff = new Color(0.55f, 0.4f, 0.28f, 0.6f);

    /// <summary>
    /// Static, so both tables are shared by every instance and stay in memory across scene loads
    /// until the next getData replaces them.
    /// </summary>
    static DataTable dtStone = null;
    static DataTable dtNinja = null;
    /// <summary>
    /// editingEquipId, editingGemSlot and editingIsAtk together name the socket applyGem writes to;
    /// onGemSlotTap sets them for a filled socket and openGemPicker for an empty one.
    /// </summary>
    int editingEquipId = 0; // id of the equipment whose gem socket last opened the picker
    bool isChangingTeam = false;

    bool isBuildingPicker = false; // set for the whole picker build, so a rapid second tap can't start a second, overlapping build
    bool isSwipeAnimating = false; // set while a snap-back or slide animation runs; swipe input is ignored meanwhile
    /// <summary>
    /// animateSnapBack and animateSwipe start their slide from this value and reset it to 0 when
    /// they finish.
    /// </summary>
    float swipeDragX = 0f; // live panelDetail.anchoredPosition.x during a drag
    /// <summary>
    /// Distance the detail panel travels off-screen, and back in from, during a slot swipe.
    /// </summary>
    const float SwipeWidth = 720f;
    const float SwipeAnimDuration = 0.15f;
    int editingGemSlot = 1; // 1..4
    bool editingIsAtk = true;
    Image slotAtk; Image slotDef;                    // the two equipment-info slot frames
    UiRarityGlow glowAtk, glowDef;                   // soft star-colored aura behind each icon

    void Start()
    {
        // A lone loaded scene means this screen was opened normally, so any additive flag left
        // from an earlier overlay is dropped.
        if (SceneManager.sceneCount == 1) { IsAdditive = false; }

        for (int i = 0; i < 4; i++)
        {
            // The socket number is copied into a fresh local each pass; capturing i itself would
            // give every listener the final loop value.
            int gemSlotCaptured = i + 1;
            btnEquipAtkGem[i].onClick.AddListener(() => onGemSlotTap(true, gemSlotCaptured));
            btnEquipDefGem[i].onClick.AddListener(() => onGemSlotTap(false, gemSlotCaptured));
        }
        btnCloseGemPicker.onClick.AddListener(() => panelGemPicker.SetActive(false));
        btnGemChange.GetComponentInChildren<TextMeshProUGUI>().text = Lang.T("Change Gem");
        btnGemRemove.GetComponentInChildren<TextMeshProUGUI>().text = Lang.T("Remove Gem");
        // Change reuses the socket remembered by onGemSlotTap and hides the action panel before
        // the picker is built.
        btnGemChange.onClick.AddListener(() => { hideGemAction(); StartCoroutine(openGemPicker(editingIsAtk, editingGemSlot)); });
        // Remove sends gem type 0 to the same remembered socket, which applyGem treats as emptying
        // it.
        btnGemRemove.onClick.AddListener(() => { hideGemAction(); StartCoroutine(ScrCommon.Guarded(this, applyGem(0))); });
        panelGemActionCatcher.GetComponent<Button>().onClick.AddListener(hideGemAction);
        hideGemAction();
        panelGemPicker.SetActive(false);

        UiPickerSkin.Apply(panelGemPicker, spPopupBg);
        // Creates slotAtk, slotDef and the two glows that setEquipRarity reads, so it must run
        // before init shows any slot.
        buildEquipSlots();
        var gemPickerTitle = panelGemPicker.transform.Find("ScrollViewEquipPicker/TextTitle");
        if (gemPickerTitle != null) { gemPickerTitle.GetComponent<TextMeshProUGUI>().text = Lang.T("Select Gem"); }
        objAtkEmpty[0].GetComponent<TextMeshProUGUI>().text = Lang.T("Equip a weapon in Team first");
        objAtkEmpty[1].GetComponent<TextMeshProUGUI>().text = Lang.T("Equip an armor in Team first");

        // Info popup
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Socket gems into your Weapon and Armor[/h]\n" +
            "[*] Each slot takes 1 gem of [b]its own color[/]\n" +
            "[*] [r]Red[/]: Atk; [b]Blue[/]: Def; [y]Yellow[/]: Ninjutsu chance\n" +
            "[*] [d]Tap a slot to inlay or remove a gem[/]"));
        btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
        panelInfo.SetActive(false);
        for (int i = 0; i < btnTeam.Length; i++)
        {
            int teamIndex = i;
            // A tap is ignored while a team switch is running or when it names the team already
            // shown.
            btnTeam[i].onClick.AddListener(() => { if (!isChangingTeam && TeamLetters[teamIndex] != viewingTeam) { StartCoroutine(applyTeam(teamIndex)); } });
        }
        // The detail panel stays hidden behind the loading image until init has both tables.
        panelDetail.gameObject.SetActive(false);
        if (imageLoading != null) { imageLoading.SetActive(true); }
        StartCoroutine(init());
    }

    IEnumerator init()
    {
        // The P0StoneCheck call comes first, then the saved team is fetched before markTeam and
        // getData, because both depend on viewingTeam.
        yield return Connect.Exec0("EXECUTE dbo.P0StoneCheck");
        yield return Connect.Exec1("EXECUTE dbo.P1GetTeam", r => { if (!string.IsNullOrEmpty(r)) { viewingTeam = r; } });
        markTeam();
        yield return getData();
        // If the stone query gave no table, init stops here with the loading image still up and
        // the detail panel hidden.
        if (dtStone == null) { yield break; }
        if (imageLoading != null) { imageLoading.SetActive(false); }
        panelDetail.gameObject.SetActive(true);
        buildAvatarStrip();
        // For example InitialSlot 3 opens slot 3, while 0 or 12 open slot 1.
        int startSlot = (InitialSlot >= 1 && InitialSlot <= MainSlotCount) ? InitialSlot : 1;
        InitialSlot = 1;
        showSlot(startSlot);
    }

    // Swtich team A/B/C
    IEnumerator applyTeam(int index)
    {
        if (isChangingTeam) { yield break; }
        isChangingTeam = true;
        viewingTeam = TeamLetters[index];
        markTeam();
        yield return getData();
        buildAvatarStrip();
        showSlot(currentSlot);
        isChangingTeam = false;
    }

    // Team switcher color
    void markTeam()
    {
        // IndexOf gives -1 when viewingTeam is not A, B or C, and then no button gets the gold
        // highlight.
        int selectedIndex = System.Array.IndexOf(TeamLetters, viewingTeam);
        for (int i = 0; i < imgTeamSel.Length; i++)
        {
            imgTeamSel[i].color = i == selectedIndex ? UiPalette.Gold : UiPalette.Wood;
            TextMeshProUGUI label = imgTeamSel[i].GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) { label.color = i == selectedIndex ? UiPalette.Ink : UiPalette.TextOnDark; }
        }
    }

    IEnumerator getData()
    {
        // Doubling any single quote keeps it inside the quoted literal of the query text.
        string team = viewingTeam.Replace("'", "''");
        // dtStone is only replaced when the callback runs, so without a callback the previous
        // team's stone rows remain.
        yield return Connect.Exec3("EXECUTE dbo.P3Stone @Team = '" + team + "'", dt => { dtStone = dt; });
        dtNinja = null; // never leave the previous team's ninja rows showing while this query's in flight
        yield return Connect.Exec3("EXECUTE dbo.P3StoneNinja @Team = '" + team + "'", dt => { dtNinja = dt; });
    }

    /// <summary>
    /// Linear scan parsing each row's Slot column; returns the first match, or null when there is
    /// no table or no row for that slot.
    /// </summary>
    DataRow findRow(int slot)
    {
        if (dtStone == null) { return null; }
        foreach (DataRow r in dtStone.Rows)
        {
            if (int.Parse(r["Slot"].ToString()) == slot) { return r; }
        }
        return null;
    }

    /// <summary>
    /// Forces full alpha and enables the image, so a template saved transparent or disabled still
    /// shows on its clone.
    /// </summary>
    static void showOpaque(Image img)
    {
        Color c = img.color; c.a = 1f; img.color = c;
        img.enabled = true;
    }

    /// <summary>
    /// Falls back to def when the row is null, the column is missing, the value is DBNull or it
    /// does not parse; for example a missing EquipDefStar with def 1 gives 1.
    /// </summary>
    static int intCol(DataRow r, string col, int def) { int v; return (r != null && r.Table.Columns.Contains(col) && r[col] != System.DBNull.Value && int.TryParse(r[col].ToString(), out v)) ? v : def; }

    // Square slot frames and glows behind the two equipment icons.
    void buildEquipSlots()
    {
        RectTransform rtAtk = imgEquipAtk.rectTransform, rtDef = imgEquipDef.rectTransform;
        Vector2 slotSize = new Vector2(120f, 120f);
        rtDef.sizeDelta = slotSize; rtAtk.sizeDelta = slotSize;
        // The frames use 168 while the icons were just set to 120 square, so each frame is larger
        // than its icon.
        slotAtk = ScrCommon.AddSlot(imgEquipAtk.gameObject, 0, null, 168f, true); slotDef = ScrCommon.AddSlot(imgEquipDef.gameObject, 0, null, 168f, true);
        glowAtk = makeGlow(imgEquipAtk); glowDef = makeGlow(imgEquipDef);
    }

    // Glow as its own sibling GameObject placed just behind the icon.
    UiRarityGlow makeGlow(Image icon)
    {
        // The glow copies the icon's anchor, pivot and position so it is centred on it, and it
        // gets a larger size than the icon.
        var go = new GameObject(icon.name + "Glow", typeof(RectTransform), typeof(Image));
        var glowRt = go.GetComponent<RectTransform>();
        var iconRt = icon.rectTransform;
        glowRt.SetParent(iconRt.parent, false);
        // Taking the icon's sibling index pushes the icon up one place, so the glow is drawn just
        // behind it.
        glowRt.SetSiblingIndex(iconRt.GetSiblingIndex());
        glowRt.anchorMin = glowRt.anchorMax = iconRt.anchorMin;
        glowRt.pivot = iconRt.pivot;
        glowRt.anchoredPosition = iconRt.anchoredPosition;
        glowRt.sizeDelta = new Vector2(184f, 184f);
        var glowImg = go.GetComponent<Image>();
        glowImg.sprite = ScrCommon.LoadSprite("Images/newui/frame_ring_glow");
        // With raycasts off, taps pass through the glow to the controls under it.
        glowImg.raycastTarget = false;
        return go.AddComponent<UiRarityGlow>();
    }

    // Each equipment slot's frame + glow take its own star level; empty slots show the empty fill and no glow.
    void setEquipRarity(int slot, bool isAtk, bool hasEquip)
    {
        Image slotImg = isAtk ? slotAtk : slotDef;
        UiRarityGlow glow = isAtk ? glowAtk : glowDef;
        string eq = isAtk ? "EquipAtk" : "EquipDef";
        // The border is reset to the empty color first, so an empty slot keeps it and never shows
        // a star color left from a previous slot.
        slotImg.color = EmptySlotBorder;
        slotImg.transform.Find("Fill").GetComponent<Image>().color = hasEquip ? FilledSlotFill : EmptySlotFill;
        if (!hasEquip) { glow.Stop(RingOff); return; }

        DataRow ninjaRow = findNinjaRow(slot);
        // Star comes from the ninja row's EquipAtkStar or EquipDefStar, defaulting to 1 and
        // clamped to 1..6, so 9 becomes 6; level defaults to 0.
        int star = Mathf.Clamp(intCol(ninjaRow, eq + "Star", 1), 1, 6);
        int lv = intCol(ninjaRow, eq + "Lv", 0);
        slotImg.color = ScrCommon.StarColor(star);
        glow.Setup(UiRarityGlow.StarColor(star), UiRarityGlow.LvBand(lv), UiNinjaCard.Glow(), -1);
    }

    // A ninja's own row for this slot (P3StoneNinja).
    DataRow findNinjaRow(int slot)
    {
        // Same first-match scan as findRow, but over the P3StoneNinja table.
        if (dtNinja == null) { return null; }
        foreach (DataRow r in dtNinja.Rows)
        {
            if (int.Parse(r["Slot"].ToString()) == slot) { return r; }
        }
        return null;
    }

    void buildAvatarStrip()
    {
        if (dtStone == null) { return; }
        // Despawn per-slot gameObjects
        for (int i = content.childCount - 1; i >= 1; i--)
        {
            Destroy(content.GetChild(i).gameObject);
        }
        rootAvatar.SetActive(true);
        RectTransform rt = rootAvatar.GetComponent<RectTransform>();
        float cardPosX = rt.anchoredPosition.x, cardY = rt.anchoredPosition.y;
        float stepX = 139.45946f, x = cardPosX;
        // Fresh arrays on every rebuild, so Update never animates transforms left from the
        // previous team's strip.
        stripCards = new Transform[11];
        stripSparks = new Image[11][];
        stripSparkColor = new Color[11];
        stripSparkPower = new float[11];
        // Slots past the unlocked count get a visible lock overlay
        int unlockedCount = Mathf.Min(MainSlotCount, ScrMain.unlockedSlots);
        for (int i = 1; i <= MainSlotCount; i++)
        {
            DataRow r = findRow(i), nr = findNinjaRow(i);
            GameObject go = Instantiate(rootAvatar);
            go.transform.SetParent(content, false);
            go.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, cardY);
            go.transform.localScale = Vector3.one * 0.81081080f;
            x += stepX;
            // A ninja needs a non-null NinjaId in the stone row; star and level come from the
            // ninja row only when that row also exists, otherwise they stay 1 and -1.
            bool hasNinja = r != null && r["NinjaId"] != System.DBNull.Value;
            bool isLocked = i > unlockedCount;
            int star = 1, lv = -1; // overwritten from P3StoneNinja below when a ninja actually occupies this slot
            if (hasNinja && nr != null)
            {
                star = Mathf.Clamp(int.Parse(nr["Star"].ToString()), 1, 6);
                // A level that does not parse leaves lv at 0, since TryParse writes 0 on failure.
                int.TryParse(nr["Lv"].ToString(), out lv);
            }
            Image imgCardHead = go.transform.Find("ImageCardHead").GetComponent<Image>();
            Image imgCardFrame = go.transform.Find("ImageCardFrame").GetComponent<Image>();
            go.transform.Find("TextCardPlus").GetComponent<TextMeshProUGUI>().text = "";
            if (hasNinja)
            {
                // The head image path is the ninja image path with "ninja/" turned into
                // "ninja/head/".
                imgCardHead.sprite = ScrCommon.LoadSprite("Images/" + r["NinjaImg"].ToString().Replace("ninja/", "ninja/head/"));
                int tier = 0;
                if (nr != null && nr.Table.Columns.Contains("Tier") && nr["Tier"] != System.DBNull.Value) { int.TryParse(nr["Tier"].ToString(), out tier); }
                UiNinjaCard.Frame(imgCardFrame, imgCardHead, star, tier);
            }
            else
            {
                imgCardHead.sprite = defaultAvatarHead;
                UiNinjaCard.Frame(imgCardFrame, imgCardHead, 0, 0); // empty slot: bare blank frame
            }
            showOpaque(imgCardHead); showOpaque(imgCardFrame);
            int tierCol = 0; if (hasNinja && nr != null && nr.Table.Columns.Contains("Tier") && nr["Tier"] != System.DBNull.Value) { int.TryParse(nr["Tier"].ToString(), out tierCol); }
            bool plain = hasNinja && UiNinjaCard.Plain(star, tierCol);
            UiNinjaCard.Stars(go.transform.Find("CardStars"), hasNinja ? star : 0, tierCol);
            UiNinjaCard.Lv(go.transform.Find("CardLv"), hasNinja ? lv : -1, spLvDigits);
            var cardLock = go.transform.Find("ImageLock");
            if (cardLock != null) { cardLock.gameObject.SetActive(isLocked); }
            stripCards[i] = go.transform;
            // Sparks: the first 3 are the card's own ImageSpark1..3, any more are cloned from ImageSpark1.
            Image[] cardSparks = new Image[hasNinja ? UiNinjaCard.SparkCount(star, tierCol) : 1];
            Transform src = go.transform.Find("ImageSpark1");
            for (int k = 0; k < cardSparks.Length; k++)
            {
                // For example a count of 5 uses ImageSpark1..3 and adds two clones of ImageSpark1
                // to the card.
                Transform tr = k < 3 ? go.transform.Find("ImageSpark" + (k + 1)) : Instantiate(src.gameObject, go.transform).transform;
                cardSparks[k] = tr.GetComponent<Image>();
                cardSparks[k].sprite = UiNinjaCard.Glow();
                // Sparks show only on filled cards that UiNinjaCard.Plain does not mark plain.
                cardSparks[k].gameObject.SetActive(hasNinja && !plain);
            }
            // When fewer than three sparks are used, the card's unused ImageSpark objects are
            // hidden.
            for (int k = cardSparks.Length; k < 3; k++) { go.transform.Find("ImageSpark" + (k + 1)).gameObject.SetActive(false); }
            stripSparks[i] = cardSparks;
            stripSparkColor[i] = hasNinja ? UiNinjaCard.SparkColor(star, tierCol) : Color.white;
            stripSparkPower[i] = UiNinjaCard.SparkPower(star, tierCol);
            int slotCaptured = i;
            bool lockedThisSlot = isLocked;
            // A locked slot shows the notice and is still displayed.
            go.GetComponent<Button>().onClick.AddListener(() => { if (lockedThisSlot) { StartCoroutine(notice(Lang.T("Slot locked!"))); } showSlot(slotCaptured); });
        }
        // The template stays active during the loop so clones come out active, then it is hidden
        // again.
        rootAvatar.SetActive(false);
        RectTransform rtContent = content.GetComponent<RectTransform>();
        float cardWidth = rootAvatar.GetComponent<RectTransform>().sizeDelta.x * 0.8108108f;
        // After the loop x is one step past the last card, so x - stepX is the last card's
        // position; half a scaled card width plus 6 is added for its right half and a margin.
        rtContent.sizeDelta = new Vector2(x - stepX + cardWidth * 0.5f + 6f, rtContent.sizeDelta.y);
    }

    void Update()
    {
        // Every frame, the sparks of all cards animate, with the selected slot passed in.
        UiNinjaCard.AnimateSparks(stripSparks, stripSparkColor, stripSparkPower, selectedSlot);
    }

    void updateStrip(int selected)
    {
        selectedSlot = selected;
        if (stripCards[selected] != null)
        {
            // The previous scroll coroutine is handed to Focus along with the card to bring into
            // view.
            stripScroll = UiNinjaCard.Focus(this, stripScroll, content.GetComponent<RectTransform>(), stripCards[selected].GetComponent<RectTransform>());
        }
    }

    void showSlot(int slot)
    {
        currentSlot = slot;
        // The action panel is closed so it cannot stay over the sockets of a different slot.
        hideGemAction();
        txtSlot.text = Lang.T("Slot ") + slot + "/" + MainSlotCount;
        updateStrip(slot);
        // The row may be null for a slot with no data; it is passed as is to both the weapon and
        // armor detail.
        DataRow r = findRow(slot);
        setEquipDetail(r, true);
        setEquipDetail(r, false);
    }

    // Tap a socket: inlay if empty, filled socket = context actions (see panelGemAction).
    void onGemSlotTap(bool isAtk, int gemSlot)
    {
        DataRow r = findRow(currentSlot);
        string prefix = isAtk ? "EquipAtk" : "EquipDef";
        // Checks run in this order: no ninja, no equipment on that side, socket color 0 meaning no
        // socket, gem 0 meaning an empty socket that opens the picker.
        if (r == null || r["NinjaId"] == System.DBNull.Value)
        {
            StartCoroutine(notice(Lang.T("No ninja in this slot!")));
            return;
        }
        if (r[prefix + "Id"] == System.DBNull.Value)
        {
            StartCoroutine(notice(Lang.T(isAtk ? "This ninja has no Weapon equipped!" : "This ninja has no Armor equipped!")));
            return;
        }
        // Columns are built from the side and socket, so the armor's third socket reads
        // EquipDefGemColor3 and EquipDefGem3.
        int gemColor = r[prefix + "GemColor" + gemSlot] != System.DBNull.Value ? System.Convert.ToInt32(r[prefix + "GemColor" + gemSlot]) : 0;
        if (gemColor == 0)
        {
            StartCoroutine(notice(Lang.T("This gear has no gem socket here - Recast to roll new sockets!")));
            return;
        }
        int gemVal = r[prefix + "Gem" + gemSlot] != System.DBNull.Value ? System.Convert.ToInt32(r[prefix + "Gem" + gemSlot]) : 0;
        if (gemVal == 0)
        {
            StartCoroutine(openGemPicker(isAtk, gemSlot));
            return;
        }
        editingIsAtk = isAtk;
        editingGemSlot = gemSlot;
        editingEquipId = System.Convert.ToInt32(r[prefix + "Id"]);
        RectTransform slotRt = (isAtk ? btnEquipAtkGem : btnEquipDefGem)[gemSlot - 1].GetComponent<RectTransform>();
        // The x clamp to -200..225 keeps the action panel inside its parent even for the outer
        // sockets.
        panelGemAction.GetComponent<RectTransform>().anchoredPosition = new Vector2(Mathf.Clamp(slotRt.anchoredPosition.x, -200f, 225f), slotRt.anchoredPosition.y); // on the tapped socket, x kept within the panel
        panelGemActionCatcher.SetActive(true);
        panelGemAction.SetActive(true);
    }

    void hideGemAction() { panelGemAction.SetActive(false); panelGemActionCatcher.SetActive(false); }

    IEnumerator openGemPicker(bool isAtk, int gemSlot)
    {
        // Both guards exit before isBuildingPicker is set, so a rejected call never leaves the
        // flag on.
        if (isBuildingPicker) { yield break; }
        if (panelGemPicker.activeSelf) { yield break; }
        DataRow r = findRow(currentSlot);
        string prefix = isAtk ? "EquipAtk" : "EquipDef";
        if (r == null || r[prefix + "Id"] == System.DBNull.Value) { yield break; }
        if (r[prefix + "GemColor" + gemSlot] == System.DBNull.Value) { yield break; }
        int gemColor = System.Convert.ToInt32(r[prefix + "GemColor" + gemSlot]);
        if (gemColor == 0) { yield break; } // no socket here
        isBuildingPicker = true;
        try
        {
        editingIsAtk = isAtk;
        editingGemSlot = gemSlot;
        editingEquipId = System.Convert.ToInt32(r[prefix + "Id"]);
        DataTable dtGem = null;
        // The list is asked only for gems of the socket's color.
        yield return Connect.Exec3("EXECUTE dbo.P3StoneGemList @GemColor = " + gemColor, dt => { dtGem = dt; });
        // Old entries from index 1 up are removed; index 0 is kept.
        for (int i = contentGem.childCount - 1; i >= 1; i--) { Destroy(contentGem.GetChild(i).gameObject); }
        rootGemItem.SetActive(false);

        // 3-column grid centered in the content, 16px spacing.
        RectTransform rtRoot = rootGemItem.GetComponent<RectTransform>();
        float fitScale = UiPickerSkin.Fit(contentGem.GetComponent<RectTransform>(), rtRoot, 3);
        ScrCommon.CenteredGrid(contentGem.GetComponent<RectTransform>(), rtRoot, 3, 16f, out float x0, out float y, out float spacingX, out float spacingY, fitScale);
        float x = x0;
        int col = 0, countThisFrame = 0, placedCount = 0;

        if (dtGem != null) foreach (DataRow row in dtGem.Rows)
        {
            GameObject go = Instantiate(rootGemItem);
            go.transform.SetParent(contentGem, false);
            go.SetActive(true);
            go.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
            // Star defaults to 1, and a missing level falls back to the star value; the frame uses
            // the level clamped to 1..6.
            int gemStar = row["Star"] != System.DBNull.Value ? int.Parse(row["Star"].ToString()) : 1;
            int gemLv = row["Lv"] != System.DBNull.Value ? int.Parse(row["Lv"].ToString()) : gemStar;
            Image gemIcon = go.transform.Find("ImageIcon").GetComponent<Image>();
            gemIcon.sprite = ScrCommon.LoadSprite("Images/" + row["Img"]);
            UiCardSparks.ApplyFrame(gemIcon, Mathf.Clamp(gemLv, 1, 6), 0, false, null, false);
            go.transform.Find("TextName").GetComponent<TextMeshProUGUI>().text = "<b><color=#8a2a10>Lv." + row["Lv"] + "</color></b>\n" + ScrCommon.NameOf(row);
            ScrCommon.StyleBadge(go.transform, "PanelQuantityBg", new Color(0.16f, 0.09f, 0.04f, 0.95f));
            go.transform.Find("TextQuantity").GetComponent<TextMeshProUGUI>().text = "x" + row["QuantityAvailable"];
            int gemTypeIdCaptured = int.Parse(row["Gem"].ToString());
            go.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, applyGem(gemTypeIdCaptured))));
            placedCount++;
            if (++col >= 3) { col = 0; x = x0; y -= spacingY; } else { x += spacingX; }
            // After every 12 items the build yields a frame, so a long gem list is spread over
            // several frames.
            if (++countThisFrame >= 12) { countThisFrame = 0; yield return null; }
        }

        // Content height fits the placed rows.
        RectTransform rtContent = contentGem.GetComponent<RectTransform>();
        float s = rtRoot.sizeDelta.y * fitScale;
        int rows = Mathf.CeilToInt(placedCount / 3f);
        // For example 7 gems give 3 rows and a height of 2*spacingY + one scaled item height + 30;
        // with no gems the height is 0.
        rtContent.sizeDelta = new Vector2(rtContent.sizeDelta.x, placedCount > 0 ? (rows - 1) * spacingY + s + 30f : 0);
        // A freshly-opened picker always starts scrolled all the way up.
        ScrollRect scroll = contentGem.GetComponentInParent<ScrollRect>();
        if (scroll != null) { scroll.verticalNormalizedPosition = 1f; }
        // With no matching gems only the notice appears; the picker stays closed, and the finally
        // still clears isBuildingPicker.
        if (placedCount == 0) { StartCoroutine(notice(Lang.T("You have no gem of this color!"))); yield break; }
        panelGemPicker.SetActive(true);
        }
        finally { isBuildingPicker = false; }
    }

    // gemTypeId 0 removes the gem from the socket.
    IEnumerator applyGem(int gemTypeId)
    {
        // Any answer other than "1" is treated as failure, including the initial "0" if the
        // callback never runs; "4" and "5" get their own messages.
        string result = "0";
        yield return Connect.Exec1("EXECUTE dbo.P1StoneSetGem @EquipId = " + editingEquipId + ", @GemSlot = " + editingGemSlot + ", @GemTypeId = " + gemTypeId, r => { result = r; });
        if (result != "1") { StartCoroutine(notice(Lang.T(result == "4" ? "Wrong gem color!" : result == "5" ? "Not enough gem!" : "Failed!"))); yield break; }
        panelGemPicker.SetActive(false);
        // After success both tables are refetched and the current slot is redrawn, so the changed
        // socket and counts show the server's state.
        yield return getData();
        showSlot(currentSlot);
    }

    // deltaX is the drag's net horizontal movement; the detail panel follows it.
    public void OnSwipeDrag(float deltaX)
    {
        // Drag input is ignored while a slide runs, so the panel position is not fought over.
        if (isSwipeAnimating) { return; }
        swipeDragX = deltaX;
        panelDetail.anchoredPosition = new Vector2(deltaX, panelDetail.anchoredPosition.y);
    }

    public void OnSwipeEnd(float deltaX, float threshold)
    {
        if (isSwipeAnimating) { return; }
        // With a threshold of 100, a drag of 150 goes to the previous slot, -150 to the next, and
        // 40 snaps back to 0.
        if (deltaX >= threshold) { StartCoroutine(animateSwipe(-1)); } // dragged right = previous slot
        else if (deltaX <= -threshold) { StartCoroutine(animateSwipe(1)); }
        else { StartCoroutine(animateSnapBack()); }
    }

    IEnumerator animateSnapBack()
    {
        isSwipeAnimating = true;
        try
        {
            yield return slidePanel(swipeDragX, 0);
            swipeDragX = 0;
        }
        finally { isSwipeAnimating = false; }
    }

    // Slide off-screen from the drag's last position, showSlot, slide back in.
    IEnumerator animateSwipe(int direction)
    {
        isSwipeAnimating = true;
        try
        {
            // The panel leaves opposite to the step: going to the next slot it exits to -720 and
            // the new slot enters from +720.
            yield return slidePanel(swipeDragX, -direction * SwipeWidth);
            int next = currentSlot + direction;
            // Wraps both ways
            if (next > MainSlotCount) { next = 1; }
            if (next < 1) { next = MainSlotCount; }
            showSlot(next);
            float startX = direction * SwipeWidth;
            panelDetail.anchoredPosition = new Vector2(startX, panelDetail.anchoredPosition.y);
            yield return slidePanel(startX, 0);
            swipeDragX = 0;
        }
        finally { isSwipeAnimating = false; }
    }

    IEnumerator slidePanel(float from, float to)
    {
        float t = 0f;
        while (t < SwipeAnimDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / SwipeAnimDuration);
            // Smoothstep eases the ends; halfway, at t = 0.075, k is 0.5 and stays 0.5.
            k = k * k * (3f - 2f * k); // smoothstep
            panelDetail.anchoredPosition = new Vector2(Mathf.Lerp(from, to, k), panelDetail.anchoredPosition.y);
            yield return null;
        }
        // The final assignment puts the panel exactly on the target even when the last frame's
        // interpolation fell short.
        panelDetail.anchoredPosition = new Vector2(to, panelDetail.anchoredPosition.y);
    }

    IEnumerator notice(string s)
    {
        // The message is shown through the shared ScrCommon.Notice helper on panelNotice and
        // txtNotice, with 2f passed as its last argument.
        yield return ScrCommon.Notice(panelNotice, txtNotice, s, 2f);
    }
}

/*
 * Runs the beast screen for ten beasts and five summon slots. One server call fills four tables
 * (beasts, owned chips, slots, running merges), and almost every server action ends by reloading
 * them and redrawing the current beast or slot. The beast view shows a scrolling strip of mini
 * cards, a portrait with one chip button per chip placed on a circle, and an upgrade or merge
 * countdown refreshed once a second by Update. Tapping a chip lists the players who hold it.
 * Fighting a holder either loads a replay scene additively, with a callback that reports the
 * outcome, or runs three battles through a report popup. Shared state includes the loaded tables,
 * the current beast and slot ids, the beast and chip chosen for a battle, and per-panel flags that
 * stop a second swipe animation from starting while one runs.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Tails: beast detail (chips around the portrait, upgrade button) + ninja summon (5 slots, 10 beasts).
public class ScrTails : MonoBehaviour
{
    /// <summary>
    /// Grey tint for anything belonging to a beast that is not unlocked: the big portrait, the
    /// beast shown in a summon slot, and each chip's icon and background. The mini strip uses its
    /// own separate grey tints.
    /// </summary>
    private static readonly Color LockedTint = new Color(0.35f, 0.35f, 0.35f, 1);

    // Effect line per beast, shown on the Beast tab of the info popup.
    private static readonly string[] BeastEffect = new string[]
    {
        "- Earth ninjas: Ninjutsu effect up to [g]+50%[/]",
        "- Lightning ninjas: Ninjutsu effect up to [g]+50%[/]",
        "- Water ninjas: Ninjutsu effect up to [g]+50%[/]",
        "- Fire ninjas: Ninjutsu effect up to [g]+50%[/]",
        "- Wind ninjas: Ninjutsu effect up to [g]+50%[/]",
        "- Enemy ATK: up to [g]-20%[/]",
        "- Enemy Ninjutsu rate: up to [g]-10%[/]",
        "- Team DEF: up to [g]+20%[/]",
        "- Team ATK: up to [g]+20%[/]",
        "- Beast skill rate: up to [g]+50%[/]",
    };

    public TextMeshProUGUI txtLevel;
    public TextMeshProUGUI txtBeastName;
    public TextMeshProUGUI txtUpgradeStatus;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtNoticeClose;
    /// <summary>
    /// Indexed by beast id 1..BeastCount, so index 0 is never filled. buildMiniStrip fills it and
    /// updateMiniStrip reads it to mark and scroll to the selected card.
    /// </summary>
    readonly Transform[] miniCards = new Transform[11];
    public Image imgBeastPortrait;
    public Image imgPortraitLock;
    public Image imgSlotLock;
    /// <summary>
    /// Loaded once in Start. It stays null if the sprite is missing, and every user checks for that
    /// before assigning it.
    /// </summary>
    Sprite spLock;
    public RectTransform panelBeastDetail;
    public Transform chipContainer;
    public GameObject rootChip;
    public Button btnUpgrade;
    public Button btnSummon;
    public Button btnSkip;
    public GameObject panelYesNo;
    public TextMeshProUGUI txtYesNo;
    public Button btnYesConfirm;
    public Button btnYesReject;
    public GameObject imageLoading;
    public GameObject panelNotice;
    public GameObject panelNoticeClose;
    public Button btnNoticeClose;
    public GameObject panelSummon;
    public RectTransform panelSlotDetail;
    public Image imgSlotBeast;
    public Sprite spEmptySlotBeast;
    public TextMeshProUGUI txtSlotBeast;
    public TextMeshProUGUI txtSlotIndex;
    public Button btnAssignBeast;
    public Button btnRemoveBeast;
    public Button btnCloseSummon;
    public Button btnSlotBeast;
    public GameObject panelBeastPicker;
    public GameObject rootBeastPickerItem;
    public Sprite spPopupBg;
    public Transform contentBeastPicker;
    public Button btnCloseBeastPicker;
    public GameObject panelChipBattle;
    public GameObject rootRowChipBattle;
    public Transform contentChipBattle;
    public TextMeshProUGUI txtChipBattleTitle;
    public Image imgChipBattleIcon;
    public Button btnCloseChipBattle;
    public TextMeshProUGUI txtChipBattleBeast;
    public TextMeshProUGUI txtChipBattleOwned;
    public TextMeshProUGUI txtChipBattleCost;
    public TextMeshProUGUI txtChipBattleEmpty;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public Button btnInfo;
    public Button btnCloseInfo;
    public Button btnTabBeast;
    public Button btnTabGuide;
    public Button btnNext;
    public Button btnPrevious;
    public Button btnNextDetail;
    public Button btnPreviousDetail;
    public Transform contentMini;
    public GameObject rootAvatar;

    // Animation state
    const float MiniSpacing = 172;                      // avatar step
    /// <summary>
    /// Handle of the running slideMini, kept so a new selection can stop the old tween and start
    /// from the strip's current position.
    /// </summary>
    Coroutine miniScroll;
    
    const int BeastCount = 10;
    const int SlotCount = 5;
    /// <summary>
    /// Distance a detail panel travels off screen during a swipe. Both the beast panel and the slot
    /// panel use it.
    /// </summary>
    const float SwipeWidth = 720f;
    /// <summary>
    /// Length of each half of a swipe in slidePanel. A full swipe (out, then in) takes twice this.
    /// </summary>
    const float SwipeAnimDuration = 0.15f;
    /// <summary>
    /// Distance of every chip's centre from the centre of chipContainer.
    /// </summary>
    const float ChipRadius = 300f;

    /// <summary>
    /// All four tables are replaced together by getData whenever the server returns at least four
    /// tables. A failed reload leaves the previous tables in place.
    /// </summary>
    DataTable dtBeast;
    DataTable dtChip;
    DataTable dtSlot;
    DataTable dtUpgrade;
    float upgradeDataAt;                // Time.realtimeSinceStartup when upgrade data loaded
    /// <summary>
    /// Beast shown in the detail view, kept in 1..BeastCount by the swipe wrap-around. Every
    /// upgrade, skip and info request uses it.
    /// </summary>
    int currentBeastId = 1;
    int currentSlot = 1;
    /// <summary>
    /// Set by openChipBattle, together with pendingChipNo. The target popup and startChipBattle
    /// read both later, after the holder list is already on screen.
    /// </summary>
    int pendingBeastId;
    int pendingChipNo;
    /// <summary>
    /// chipWon, battleWon and goldWon are written before the replay scene loads and read by
    /// afterChipBattle once that scene reports it closed.
    /// </summary>
    bool chipWon;
    bool battleWon;
    long goldWon;

    /// <summary>
    /// While true, the beast Next/Previous buttons, mini cards and drag handlers are ignored, so
    /// two swipes cannot move the panel at once.
    /// </summary>
    bool isSwipeAnimating;
    float swipeDragX;
    bool isSlotSwipeAnimating;
    float slotSwipeDragX;
    /// <summary>
    /// Seconds accumulated since the last countdown refresh in Update.
    /// </summary>
    float upgradeTickTimer;
    /// <summary>
    /// True while refreshAfterFinish is reloading. It stops each one-second tick at zero remaining
    /// time from starting another reload.
    /// </summary>
    bool finishRefreshing;
    /// <summary>
    /// The Summon button's scene x position, used when Upgrade is visible next to it. x = 0 is used
    /// when Summon stands alone.
    /// </summary>
    float summonLeftX;

    /// <summary>
    /// Guards openBeastPicker against re-entry while it is building the grid.
    /// </summary>
    bool isBuildingPicker;
    /// <summary>
    /// The target-details popup, loaded on the first use and reused afterwards.
    /// </summary>
    UiBattleDetail chipTarget;

    /// <summary>
    /// StaminaChanged is static, so without this unsubscribe it would keep a delegate to this
    /// destroyed component and keep calling updateChipBp on it.
    /// </summary>
    void OnDestroy()
    {
        UiStaminaPopup.StaminaChanged -= updateChipBp;
    }

    void Start()
    {
        // Keeps the "Current BP" line in the chip battle panel in step with stamina changes made
        // from other screens.
        UiStaminaPopup.StaminaChanged += updateChipBp;
        // Started without waiting for a result and without reading one. It runs alongside init's
        // data load.
        StartCoroutine(ConnectSv.Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));
        txtInfo.alignment = TextAlignmentOptions.TopLeft;      // control text starts at the top left of its rect
        txtInfo.enableAutoSizing = true;                       // scale down long explanation to fit panel
        txtInfo.fontSizeMin = 20;
        txtInfo.fontSizeMax = 30;
        enlargeInfoPanel();
        // When the lock sprite cannot be loaded, the lock images keep whatever sprite the scene
        // gave them.
        spLock = ScrCommon.LoadSprite("Images/newui/icon_lock_big");
        if (spLock != null)
        {
            imgPortraitLock.sprite = spLock;
            imgSlotLock.sprite = spLock;
        }
        // Server actions are started through ScrCommon.Guarded with this component. The picker and
        // info buttons call their coroutines directly.
        btnUpgrade.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, startUpgrade())); });
        btnSummon.onClick.AddListener(delegate { openSummon(); });
        // Read before any call to updateUpgradeStatusText moves the button, so it is the layout
        // position from the scene.
        summonLeftX = ((RectTransform)btnSummon.transform).anchoredPosition.x;
        Sprite spDiamond = ScrCommon.LoadSprite("Images/newui/diamond");
        if (spDiamond != null) { btnSkip.image.sprite = spDiamond; btnSkip.image.color = Color.white; btnSkip.image.preserveAspect = true; }
        btnSkip.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, askSkip())); });
        // The confirm panel closes before the skip request is sent, so a second tap cannot send it
        // twice.
        btnYesConfirm.onClick.AddListener(delegate { panelYesNo.SetActive(false); StartCoroutine(ScrCommon.Guarded(this, skipUpgrade())); });
        btnYesReject.onClick.AddListener(delegate { panelYesNo.SetActive(false); });
        btnCloseSummon.onClick.AddListener(delegate { panelSummon.SetActive(false); });
        btnAssignBeast.onClick.AddListener(delegate { StartCoroutine(openBeastPicker()); });
        btnSlotBeast.onClick.AddListener(delegate { StartCoroutine(openBeastPicker()); });
        // Removing sends beast id 0 to the same summon procedure that assigns beasts.
        btnRemoveBeast.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, assignSlot(0))); });
        btnCloseBeastPicker.onClick.AddListener(delegate { panelBeastPicker.SetActive(false); });
        btnCloseChipBattle.onClick.AddListener(delegate { panelChipBattle.SetActive(false); });
        btnNoticeClose.onClick.AddListener(delegate { panelNoticeClose.SetActive(false); });
        btnInfo.onClick.AddListener(delegate { panelInfo.SetActive(true); showInfoTab(true); });
        btnCloseInfo.onClick.AddListener(delegate { panelInfo.SetActive(false); });
        btnTabBeast.onClick.AddListener(delegate { showInfoTab(true); });
        btnTabGuide.onClick.AddListener(delegate { showInfoTab(false); });
        // Next steps +1 and Previous -1 with wrap-around. A tap is ignored while a beast swipe is
        // still animating.
        btnNext.onClick.AddListener(delegate { if (!isSwipeAnimating) StartCoroutine(animateBeastSwipe(1)); });
        btnPrevious.onClick.AddListener(delegate { if (!isSwipeAnimating) StartCoroutine(animateBeastSwipe(-1)); });
        // The same pattern for the summon slot panel, with its own flag, so slot and beast swipes
        // do not block each other.
        btnNextDetail.onClick.AddListener(delegate { if (!isSlotSwipeAnimating) StartCoroutine(animateSlotSwipe(1)); });
        btnPreviousDetail.onClick.AddListener(delegate { if (!isSlotSwipeAnimating) StartCoroutine(animateSlotSwipe(-1)); });
        panelSummon.SetActive(false);
        panelBeastPicker.SetActive(false);
        UiPickerSkin.ApplyFlat(panelBeastPicker, spPopupBg, "ButtonCloseBeastPicker",
            contentBeastPicker.GetComponent<RectTransform>());
        panelChipBattle.SetActive(false);
        panelNotice.SetActive(false);
        panelNoticeClose.SetActive(false);
        panelInfo.SetActive(false);
        panelYesNo.SetActive(false);
        btnSkip.gameObject.SetActive(false);          // shown only while merging
        // Hide live content until data has loaded (loading overlay covers the blank scene)
        panelBeastDetail.gameObject.SetActive(false);
        btnUpgrade.gameObject.SetActive(false);
        btnSummon.gameObject.SetActive(false);
        btnInfo.gameObject.SetActive(false);
        txtLevel.gameObject.SetActive(false);
        if (imageLoading != null) imageLoading.SetActive(true);
        // The rest of the setup waits for the server data: init reveals the hidden widgets only
        // after a successful load.
        StartCoroutine(init());
    }

    /// <summary>
    /// Once data exists, the merge countdown is redrawn once a second. The timer is reset to 0
    /// rather than reduced by 1, so any overshoot past the second is dropped.
    /// </summary>
    void Update()
    {
        if (dtBeast == null) return;
        upgradeTickTimer += Time.deltaTime;
        if (upgradeTickTimer >= 1f)
        {
            upgradeTickTimer = 0f;
            updateUpgradeStatusText();
        }
    }

    /// <summary>
    /// Loads data, then reveals the widgets hidden in Start and always opens on beast 1.
    /// </summary>
    IEnumerator init()
    {
        yield return getData();
        if (dtBeast == null) yield break;              // load failed - keep the loading overlay
        if (imageLoading != null) imageLoading.SetActive(false);
        panelBeastDetail.gameObject.SetActive(true);
        btnSummon.gameObject.SetActive(true);
        btnInfo.gameObject.SetActive(true);
        txtLevel.gameObject.SetActive(true);
        showBeast(1);
    }

    /// <summary>
    /// One request returns all screen data. The tables are used only when at least four came back,
    /// and upgradeDataAt is stamped at the same moment so countdowns measure time from this load.
    /// The mini strip is rebuilt on every successful load, so lock states stay current.
    /// </summary>
    IEnumerator getData()
    {
        DataSet ds = null;
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4Tails", delegate (DataSet x) { ds = x; });
        if (ds != null && ds.Tables.Count >= 4)
        {
            dtBeast = ds.Tables[0];
            dtChip = ds.Tables[1];
            dtSlot = ds.Tables[2];
            dtUpgrade = ds.Tables[3];
            upgradeDataAt = Time.realtimeSinceStartup;
            buildMiniStrip();
        }
    }

    void buildMiniStrip()
    {
        if (contentMini == null || rootAvatar == null) return;
        // Deletes from the end down to index 1, keeping child 0. This relies on rootAvatar being
        // the first child of contentMini.
        for (int i = contentMini.childCount - 1; i >= 1; i--)
            Destroy(contentMini.GetChild(i).gameObject);            // keep rootAvatar (prefab source)
        // The prototype is activated so that clones start active. It is hidden again once the
        // strip is built.
        rootAvatar.SetActive(true);
        RectTransform rcProto = rootAvatar.GetComponent<RectTransform>();
        float startX = rcProto.anchoredPosition.x;                   // keep centering if prefab x != 0
        float y = rcProto.anchoredPosition.y;
        // cards scaled to 120 wide, spacing scaled to the card width.
        float cardW = ((RectTransform)rootAvatar.transform.Find("ImageCardFrame")).rect.width;
        // Cards are scaled so the frame is 120 wide, and the spacing is scaled by the same factor.
        // Example: a frame 172 wide gives scale ≈ 0.698 and spacing 172 × 0.698 ≈ 120, so
        // neighbouring cards touch. A 200-wide frame gives scale 0.6 and spacing ≈ 103.
        float scale = 120f / cardW;
        float spacing = MiniSpacing * scale;
        float x = startX;
        for (int beastId = 1; beastId <= BeastCount; beastId++)
        {
            DataRow row = findBeastRow(beastId);
            GameObject card = Instantiate(rootAvatar);
            card.transform.SetParent(contentMini, false);
            card.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
            card.transform.localScale = Vector3.one * scale;
            x += spacing;
            // A beast with no row in the table counts as locked, because isUnlocked returns false
            // for null.
            bool locked = !isUnlocked(row);
            Image head = card.transform.Find("ImageCardHead").GetComponent<Image>();
            head.sprite = ScrCommon.LoadSprite("Images/beast/head/head_" + beastId);
            head.color = locked ? new Color(0.45f, 0.45f, 0.45f, 1) : Color.white;
            head.enabled = head.sprite != null;
            Image frame = card.transform.Find("ImageCardFrame").GetComponent<Image>();
            frame.sprite = ScrCommon.LoadSprite("Images/frame/beast_" + beastId);
            frame.color = locked ? new Color(0.7f, 0.7f, 0.7f, 0.8f) : Color.white;
            frame.enabled = frame.sprite != null;
            Transform plus = card.transform.Find("TextCardPlus");
            if (plus != null) plus.GetComponent<TextMeshProUGUI>().text = "";
            // Prototype decorations this strip does not use are hidden. ImageCardSelected is
            // switched back on later for the selected card by updateMiniStrip.
            foreach (string junk in new string[] { "ImageSpark1", "ImageSpark2", "ImageSpark3", "ImageCardSelected", "CardLv" })
            {
                Transform jt = card.transform.Find(junk);
                if (jt != null) jt.gameObject.SetActive(false);
            }
            Transform lockT = card.transform.Find("ImageLock");
            if (lockT != null && spLock != null) lockT.GetComponent<Image>().sprite = spLock;
            if (lockT != null) lockT.gameObject.SetActive(locked);
            Transform lockTxt = card.transform.Find("TextLock");
            if (lockTxt != null)
            {
                lockTxt.gameObject.SetActive(locked);
                lockTxt.GetComponent<TextMeshProUGUI>().text = locked ? unlockShort(row) : "";
            }
            miniCards[beastId] = card.transform;
            // The for-loop variable is shared by all iterations, so each listener needs its own
            // copy. Without it, every card would open the value beastId holds after the loop.
            int idCaptured = beastId;
            card.GetComponent<Button>().onClick.AddListener(delegate { if (!isSwipeAnimating) showBeast(idCaptured); });
        }
        rootAvatar.SetActive(false);
        // Size the content to the real strip bounds (minis + prototype half).
        RectTransform rcContent = contentMini.GetComponent<RectTransform>();
        // After the loop, x is one spacing past the last card, so x - spacing is the last card's
        // x. Half the scaled prototype width and 6 units are added. Example: startX 0, spacing
        // 120, prototype 172 wide at scale 0.698 gives 1080 + 60 + 6 = 1146.
        rcContent.sizeDelta = new Vector2(x - spacing + rcProto.sizeDelta.x * scale * 0.5f + 6, rcContent.sizeDelta.y);
    }


    /// <summary>
    /// Marks only the selected card, then scrolls the strip so that card sits near the viewport
    /// centre.
    /// </summary>
    void updateMiniStrip(int selected)
    {
        for (int i = 1; i <= BeastCount; i++)
        {
            if (miniCards[i] == null) continue;
            Transform sel = miniCards[i].Find("ImageCardSelected");
            if (sel != null) sel.gameObject.SetActive(i == selected);
        }
        if (miniCards[selected] == null) return;
        RectTransform rcContent = contentMini.GetComponent<RectTransform>();
        RectTransform viewport = rcContent.parent as RectTransform;
        if (viewport == null) return;
        float targetX = miniCards[selected].GetComponent<RectTransform>().anchoredPosition.x;
        // The offset that centres the card is clamped between 0 (strip start) and viewport width
        // minus content width (strip end). Example: viewport 720, content 1146, card at x 600
        // gives 360 - 600 = -240, which is within [-426, 0]. A card at x 60 gives 300, clamped to
        // 0.
        float scrollX = Mathf.Clamp(viewport.rect.width * 0.5f - targetX,
            Mathf.Min(0f, viewport.rect.width - rcContent.rect.width), 0f);
        if (miniScroll != null) StopCoroutine(miniScroll);     // retarget: restart from current pos
        miniScroll = StartCoroutine(slideMini(rcContent, scrollX));
    }

    /// <summary>
    /// Tweens the content x over 0.2 s with smoothstep easing. The final assignment lands exactly
    /// on the target, whatever the last frame's step was.
    /// </summary>
    IEnumerator slideMini(RectTransform rc, float target)
    {
        var sr = rc.GetComponentInParent<ScrollRect>();
        if (sr != null) sr.StopMovement();          // no inertia/elastic fighting the tween
        float from = rc.anchoredPosition.x;
        const float dur = 0.2f;
        float t = 0f;
        while (t < dur)
        {
            // Unscaled time keeps the strip moving even when the game's time scale is changed.
            t += Time.unscaledDeltaTime;             // unaffected by time scale
            float p = Mathf.Clamp01(t / dur);
            p = p * p * (3 - 2 * p);                 // smoothstep
            rc.anchoredPosition = new Vector2(Mathf.Lerp(from, target, p), rc.anchoredPosition.y);
            yield return null;
        }
        rc.anchoredPosition = new Vector2(target, rc.anchoredPosition.y);
        // Cleared only when the tween completes. A stopped tween keeps its handle until
        // updateMiniStrip replaces it.
        miniScroll = null;
    }

    /// <summary>
    /// Linear scan that parses BeastId from its text form. It returns the first matching row, or
    /// null when the table is not loaded or has no such id.
    /// </summary>
    DataRow findBeastRow(int beastId)
    {
        if (dtBeast == null) return null;
        foreach (DataRow row in dtBeast.Rows)
        {
            int id = 0;
            int.TryParse(row["BeastId"].ToString(), out id);
            if (id == beastId) return row;
        }
        return null;
    }

    /// <summary>
    /// Unparseable values and DBNull, whose ToString is empty, both come back as 0.
    /// </summary>
    static int intOf(DataRow row, string col)
    {
        int v = 0;
        int.TryParse(row[col].ToString(), out v);
        return v;
    }

    /// <summary>
    /// Accepts "1" or "true" in any case, so the column may hold a number or a boolean (a boolean's
    /// ToString gives "True"). A null row counts as locked.
    /// </summary>
    static bool isUnlocked(DataRow row)
    {
        if (row == null) return false;
        string v = row["IsUnlocked"].ToString();
        return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Short label for the mini strip: the user level requirement if it is positive, otherwise the
    /// beast level requirement. Example: UnlockUserLv 5 gives "Lv 5". UnlockUserLv 0 and
    /// UnlockBeastLv 3 give "Lv 3".
    /// </summary>
    static string unlockShort(DataRow row)
    {
        int userLv = intOf(row, "UnlockUserLv");
        return Lang.T("Lv ") + (userLv > 0 ? userLv : intOf(row, "UnlockBeastLv"));
    }

    /// <summary>
    /// Long form. If the required previous beast cannot be found, its name is left empty but the
    /// level is still shown.
    /// </summary>
    string unlockText(DataRow row)
    {
        int userLv = intOf(row, "UnlockUserLv");
        if (userLv > 0) return Lang.T("Unlock at Level ") + userLv;
        DataRow prev = findBeastRow(intOf(row, "UnlockBeastId"));
        string prevName = prev != null ? prev["Name"].ToString() : "";
        return Lang.T("Requires ") + prevName + " Lv " + intOf(row, "UnlockBeastLv");
    }

    // ----- Chips -----

    int getChipQuantity(int beastId, int chipNo)
    {
        // Returns 0 when chips are not loaded or no row matches the beast and chip pair. The first
        // matching row wins.
        if (dtChip == null) return 0;
        foreach (DataRow row in dtChip.Rows)
        {
            int b = 0, c = 0;
            int.TryParse(row["BeastId"].ToString(), out b);
            int.TryParse(row["ChipNo"].ToString(), out c);
            if (b == beastId && c == chipNo)
            {
                int q = 0;
                int.TryParse(row["Quantity"].ToString(), out q);
                return q;
            }
        }
        return 0;
    }

    /// <summary>
    /// A row here means a merge is running for that beast. updateUpgradeStatusCore switches from
    /// the Upgrade button to the countdown when one exists.
    /// </summary>
    DataRow findUpgradeRow(int beastId)
    {
        if (dtUpgrade == null) return null;
        foreach (DataRow row in dtUpgrade.Rows)
        {
            int id = 0;
            int.TryParse(row["BeastId"].ToString(), out id);
            if (id == beastId) return row;
        }
        return null;
    }

    /// <summary>
    /// Finds a slot by its Slot number, not by its position in the table. Returns null for unknown
    /// slots.
    /// </summary>
    DataRow findSlotRow(int slot)
    {
        if (dtSlot == null) return null;
        foreach (DataRow row in dtSlot.Rows)
        {
            int s = 0;
            int.TryParse(row["Slot"].ToString(), out s);
            if (s == slot) return row;
        }
        return null;
    }

    // ----- Beast detail -----

    void showBeast(int beastId)
    {
        // Assigned before the lookup, so status text and later server calls target this id even
        // when its row is missing and the redraw is skipped.
        currentBeastId = beastId;
        DataRow row = findBeastRow(beastId);
        if (row == null) return;

        imgBeastPortrait.sprite = ScrCommon.LoadSprite("Images/beast/" + beastId + "_big");
        imgBeastPortrait.enabled = true;
        bool locked = !isUnlocked(row);
        imgBeastPortrait.color = locked ? LockedTint : Color.white;
        imgPortraitLock.gameObject.SetActive(locked);

        txtBeastName.text = Lang.D("beast", row["Name"].ToString());
        txtLevel.text = Lang.T("Level: ") + row["Level"];
        // Highlights and scrolls to the matching mini card every time the shown beast changes,
        // including after swipes and reloads.
        updateMiniStrip(beastId);

        int chipCount = 0;
        // The server's ChipCount decides how many chip buttons are drawn around the portrait.
        int.TryParse(row["ChipCount"].ToString(), out chipCount);
        buildChips(beastId, chipCount);
        updateUpgradeStatusText();
    }

    /// <summary>
    /// Clears all children of chipContainer except child 0, rootChip. rootChip itself becomes chip
    /// 1, and the other chips are clones of it.
    /// </summary>
    void buildChips(int beastId, int chipCount)
    {
        for (int i = chipContainer.childCount - 1; i >= 1; i--)
            Destroy(chipContainer.GetChild(i).gameObject);   // keep rootChip (prefab source)
        bool locked = !isUnlocked(findBeastRow(beastId));
        rootChip.SetActive(true);

        float step = 360f / chipCount;
        // Chips are spaced evenly and placed clockwise from the top. Four chips are turned by half
        // a step so they sit at the diagonals. Example: 3 chips gives angles 90°, -30° and -150°.
        // 4 chips gives step 90 and offset 45, so 45°, -45°, -135° and -225°.
        float offset = chipCount == 4 ? step / 2 : 0f;

        for (int i = 0; i < chipCount; i++)
        {
            int chipNo = i + 1;
            float rad = (90f - offset - step * i) * Mathf.Deg2Rad;
            float px = Mathf.Cos(rad) * ChipRadius;
            float py = Mathf.Sin(rad) * ChipRadius;
            // The first chip reuses rootChip, so the prototype is always visible and placed as
            // chip 1.
            GameObject item = (i == 0) ? rootChip : Instantiate(rootChip);
            item.transform.SetParent(chipContainer, false);
            item.GetComponent<RectTransform>().anchoredPosition = new Vector2(px, py);

            Sprite chipSprite = ScrCommon.LoadSprite(
                "Images/beast/chip/" + beastId + "_" + chipNo);
            Image icon = item.transform.Find("ImageChip").GetComponent<Image>();
            icon.sprite = chipSprite;
            Image bg = item.transform.Find("ImageChipBg").GetComponent<Image>();

            int quantity = getChipQuantity(beastId, chipNo);
            item.transform.Find("TextQuantity").GetComponent<TextMeshProUGUI>().text = quantity.ToString();
            Color tint = locked ? LockedTint : Color.white;
            icon.color = tint;
            bg.color = tint;
            Transform hint = item.transform.Find("ImageChipHint");
            if (hint != null) hint.gameObject.SetActive(!locked);

            int beastIdCaptured = beastId;
            int chipNoCaptured = chipNo;
            Button btn = item.GetComponent<Button>();
            // Chips of a locked beast are shown greyed and cannot be tapped, and their hint marker
            // is hidden.
            btn.interactable = !locked;
            // rootChip keeps its listeners between rebuilds. Without clearing them, a tap would
            // open one chip battle for every earlier rebuild.
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(delegate { StartCoroutine(openChipBattle(beastIdCaptured, chipNoCaptured)); });
        }
    }

    /// <summary>
    /// After the status is set, Summon moves to summonLeftX when Upgrade is visible and to x = 0
    /// when it is hidden.
    /// </summary>
    void updateUpgradeStatusText()
    {
        updateUpgradeStatusCore();
        // Summon sits right beside (optional) Upgrade; alone it keeps the original centered spot.
        RectTransform rt = (RectTransform)btnSummon.transform;
        rt.anchoredPosition = new Vector2(btnUpgrade.gameObject.activeSelf ? summonLeftX : 0, rt.anchoredPosition.y);
    }

    /// <summary>
    /// Speed up is hidden first and shown again only for a running countdown. There are three
    /// states: locked beast (unlock requirement), no merge row (Upgrade button), and merge row
    /// (countdown or finishing).
    /// </summary>
    void updateUpgradeStatusCore()
    {
        btnSkip.gameObject.SetActive(false);

        DataRow beastRow = findBeastRow(currentBeastId);
        if (beastRow != null && !isUnlocked(beastRow))
        {
            btnUpgrade.gameObject.SetActive(false);
            txtUpgradeStatus.text = "<color=#ffb3a7>" + unlockText(beastRow) + "</color>";
            return;
        }

        DataRow row = findUpgradeRow(currentBeastId);
        if (row == null)
        {
            txtUpgradeStatus.text = "";
            // Upgrade is offered without checking chips here. The server's reply in startUpgrade
            // decides whether a merge starts.
            btnUpgrade.gameObject.SetActive(true);
            return;
        }

        btnUpgrade.gameObject.SetActive(false);
        int remain = 0;
        int.TryParse(row["UpgradeRemain"].ToString(), out remain);
        // Remaining time is the server value minus the whole seconds since the load. Example:
        // UpgradeRemain 3600 and 125.7 s since upgradeDataAt give 3600 - 125 = 3475.
        remain -= (int)(Time.realtimeSinceStartup - upgradeDataAt);

        TimeSpan dur = TimeSpan.FromSeconds(remain);
        if (remain <= 0)
        {
            txtUpgradeStatus.text = "<color=#9dff7a>" + Lang.T("Finishing...") + "</color>";
            // At zero the screen reloads once to pick up the finished merge. finishRefreshing
            // blocks the next ticks from starting more reloads while it runs.
            if (!finishRefreshing) StartCoroutine(refreshAfterFinish());
        }
        else
        {
            btnSkip.gameObject.SetActive(true);
            txtUpgradeStatus.text = Lang.T("Merging: ") + "<size=130%><color=#ffd34d>" +
                string.Format("{0:D2}:{1:D2}:{2:D2}", (int)dur.TotalHours, dur.Minutes, dur.Seconds) + "</color></size>";
            // place the Speed up button right after the text (use text bounds, not full width)
            txtUpgradeStatus.ForceMeshUpdate();
            RectTransform rt = (RectTransform)txtUpgradeStatus.transform;
            // Right edge of the visible text is the text's x plus the right edge of its bounds.
            // Speed up goes 40 units past it at the same height.
            float right = rt.anchoredPosition.x + txtUpgradeStatus.textBounds.max.x;
            ((RectTransform)btnSkip.transform).anchoredPosition = new Vector2(right + 40f, rt.anchoredPosition.y);
        }
    }

    /// <summary>
    /// Reloads data and redraws the current beast once a merge reaches zero, then allows the next
    /// refresh.
    /// </summary>
    IEnumerator refreshAfterFinish()
    {
        finishRefreshing = true;
        yield return getData();
        showBeast(currentBeastId);
        finishRefreshing = false;
    }

    /// <summary>
    /// Asks the server for the skip price first. If there is no row or Result is not "1", the
    /// screen is reloaded and redrawn instead of showing the confirm box. A successful quote fills
    /// the confirm text, and its Yes button starts skipUpgrade.
    /// </summary>
    IEnumerator askSkip()
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2(
            "EXECUTE dbo.P2TailsSkipQuote @BeastId = " + currentBeastId,
            delegate (DataRow x) { dr = x; });
        if (dr == null || dr["Result"].ToString() != "1")
        {
            yield return getData();
            showBeast(currentBeastId);
            yield break;
        }
        txtYesNo.text = string.Format(Lang.T("Spend {0} Diamond to finish merging now?"), dr["Price"].ToString());
        panelYesNo.SetActive(true);
    }

    /// <summary>
    /// A missing reply counts as result "0". "1" stores the new diamond count for the main screen
    /// and flags it to reload, then reloads here and announces the new level. "4" means not enough
    /// diamonds. Any other code just reloads and redraws.
    /// </summary>
    IEnumerator skipUpgrade()
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2(
            "EXECUTE dbo.P1TailsUpgradeSkip @BeastId = " + currentBeastId,
            delegate (DataRow x) { dr = x; });
        string result = (dr != null) ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            ScrMain.strDiamond = dr["NewDiamond"].ToString();
            ScrMain.needReload = true;
            yield return getData();
            showBeast(currentBeastId);
            DataRow b = findBeastRow(currentBeastId);
            string msg = "<size=125%>[g]" + Lang.T("Merge finished!") + "[/]</size>";
            if (b != null) msg += "\n" + string.Format(Lang.T("Beast Lv {0}"),
                "<size=130%>[y]" + b["Level"] + "[/]</size>");
            StartCoroutine(noticeBig(msg));
        }
        else if (result == "4")
        {
            StartCoroutine(notice(Lang.T("Not enough Diamond!")));
        }
        else
        {
            yield return getData();
            showBeast(currentBeastId);
        }
    }

    /// <summary>
    /// Exec1 yields a single result code, which stays "0" if none arrives. "1" reloads and
    /// announces the duration, "2" already merging, "3" locked. Every other code, including "0",
    /// shows "Not enough chips!".
    /// </summary>
    IEnumerator startUpgrade()
    {
        string result = "0";
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1TailsUpgradeStart @BeastId = " + currentBeastId,
            delegate (string x) { result = x; });
        if (result == "1")
        {
            yield return getData();
            showBeast(currentBeastId);
            // 3600 is used only when the new merge row cannot be found or parsed. Otherwise the
            // duration is read from the reloaded UpgradeRemain.
            int dur = 3600;                                                  // VIP-adjusted from server
            DataRow up = findUpgradeRow(currentBeastId);
            if (up != null) int.TryParse(up["UpgradeRemain"].ToString(), out dur);
            TimeSpan ts = TimeSpan.FromSeconds(dur);
            string msg = "<size=125%>[g]" + Lang.T("Merging started!") + "[/]</size>\n" +
                string.Format(Lang.T("Done in {0}"), "<size=130%>[y]" +
                    string.Format("{0:D2}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds) + "[/]</size>");
            // Saved minutes are rounded up. Example: a duration of 2870 s saves 730 s, and (730 +
            // 59) / 60 = 13 min. A duration of 2880 s gives exactly 12.
            if (dur < 3600) msg += "\n[b]" + string.Format(Lang.T("VIP saved {0} min"), (3600 - dur + 59) / 60) + "[/]";
            StartCoroutine(noticeBig(msg));
        }
        else if (result == "2")
        {
            StartCoroutine(notice(Lang.T("Already merging!")));
        }
        else if (result == "3")
        {
            StartCoroutine(notice(Lang.T("Beast locked!")));
        }
        else
        {
            StartCoroutine(notice(Lang.T("Not enough chips!")));
        }
    }

    /// <summary>
    /// Moves the panel by the drag offset and keeps that offset, so the release animation starts
    /// where the finger left it.
    /// </summary>
    public void OnBeastSwipeDrag(float deltaX)
    {
        if (isSwipeAnimating) return;
        swipeDragX = deltaX;
        panelBeastDetail.anchoredPosition = new Vector2(deltaX, panelBeastDetail.anchoredPosition.y);
    }

    /// <summary>
    /// A right drag of at least threshold shows the previous beast, a left drag of at least
    /// threshold shows the next one, and anything shorter snaps back.
    /// </summary>
    public void OnBeastSwipeEnd(float deltaX, float threshold)
    {
        if (isSwipeAnimating) return;
        if (deltaX >= threshold)
        {
            StartCoroutine(animateBeastSwipe(-1));
        }
        else if (deltaX <= -threshold)
        {
            StartCoroutine(animateBeastSwipe(1));
        }
        else
        {
            StartCoroutine(animateBeastSnapBack());
        }
    }

    /// <summary>
    /// Slides the panel from the drag offset back to 0 and resets the offset. The finally block
    /// clears the flag on every exit from the try.
    /// </summary>
    IEnumerator animateBeastSnapBack()
    {
        isSwipeAnimating = true;
        try
        {
            yield return slidePanel(panelBeastDetail, swipeDragX, 0f);
            swipeDragX = 0f;
        }
        finally { isSwipeAnimating = false; }
    }

    /// <summary>
    /// With direction 1, the panel slides out to -720, the id steps with 10 wrapping to 1, and
    /// content is swapped while off screen. The panel then jumps to +720 and slides in to 0, so the
    /// new beast enters from the opposite side.
    /// </summary>
    IEnumerator animateBeastSwipe(int direction)
    {
        isSwipeAnimating = true;
        try
        {
            yield return slidePanel(panelBeastDetail, swipeDragX, -direction * SwipeWidth);

            int newBeastId = currentBeastId + direction;
            if (newBeastId > BeastCount) newBeastId = 1;
            if (newBeastId < 1) newBeastId = BeastCount;

            showBeast(newBeastId);

            float startX = direction * SwipeWidth;
            panelBeastDetail.anchoredPosition = new Vector2(startX, panelBeastDetail.anchoredPosition.y);
            yield return slidePanel(panelBeastDetail, startX, 0f);

            swipeDragX = 0f;
        }
        finally { isSwipeAnimating = false; }
    }

    /// <summary>
    /// Smoothstep tween of the x position only, driven by scaled Time.deltaTime, unlike the
    /// unscaled mini strip tween. The last line lands exactly on the target.
    /// </summary>
    IEnumerator slidePanel(RectTransform panel, float from, float to)
    {
        float t = 0;
        while (t < SwipeAnimDuration)
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / SwipeAnimDuration);
            p = p * p * (3 - 2 * p);
            panel.anchoredPosition = new Vector2(Mathf.Lerp(from, to, p), panel.anchoredPosition.y);
            yield return null;
        }
        panel.anchoredPosition = new Vector2(to, panel.anchoredPosition.y);
    }

    // ----- Ninja summon (5 slots) -----

    void openSummon()
    {
        // The summon panel always opens on slot 1.
        panelSummon.SetActive(true);
        showSlot(1);
    }

    void showSlot(int slot)
    {
        // The index label reads like "3/5" for slot 3.
        currentSlot = slot;
        txtSlotIndex.text = slot + "/" + SlotCount;
        DataRow row = findSlotRow(slot);
        // A slot counts as empty when it has no row or its BeastId is DBNull. Otherwise its id is
        // parsed strictly.
        bool hasBeast = row != null && row["BeastId"] != null && row["BeastId"] != System.DBNull.Value;
        if (hasBeast)
        {
            int beastId = int.Parse(row["BeastId"].ToString());
            DataRow beastRow = findBeastRow(beastId);
            imgSlotBeast.sprite = ScrCommon.LoadSprite("Images/beast/" + beastId + "_big");
            imgSlotBeast.enabled = true;
            // The lock is shown only when the beast's row exists and is not unlocked. A missing
            // beast row leaves the portrait untinted and the text empty.
            bool locked = beastRow != null && !isUnlocked(beastRow);
            imgSlotBeast.color = locked ? LockedTint : Color.white;
            imgSlotLock.gameObject.SetActive(locked);
            txtSlotBeast.text = beastRow == null ? "" :
                (Lang.D("beast", beastRow["Name"].ToString()) + " - " + (locked ? unlockText(beastRow) : "Lv " + beastRow["Level"]));
            btnRemoveBeast.gameObject.SetActive(true);
        }
        else
        {
            imgSlotBeast.sprite = spEmptySlotBeast;
            imgSlotBeast.enabled = true;
            imgSlotBeast.color = Color.white;
            imgSlotLock.gameObject.SetActive(false);
            txtSlotBeast.text = "";
            btnRemoveBeast.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Mirrors the beast drag, using the slot panel and its own offset and flag.
    /// </summary>
    public void OnSlotSwipeDrag(float deltaX)
    {
        if (isSlotSwipeAnimating) return;
        slotSwipeDragX = deltaX;
        panelSlotDetail.anchoredPosition = new Vector2(deltaX, panelSlotDetail.anchoredPosition.y);
    }

    /// <summary>
    /// Uses the same threshold rules as OnBeastSwipeEnd, applied to summon slots.
    /// </summary>
    public void OnSlotSwipeEnd(float deltaX, float threshold)
    {
        if (isSlotSwipeAnimating) return;
        if (deltaX >= threshold)
        {
            StartCoroutine(animateSlotSwipe(-1));
        }
        else if (deltaX <= -threshold)
        {
            StartCoroutine(animateSlotSwipe(1));
        }
        else
        {
            StartCoroutine(animateSlotSnapBack());
        }
    }

    /// <summary>
    /// Snaps the slot panel back to centre. The finally block clears the slot flag.
    /// </summary>
    IEnumerator animateSlotSnapBack()
    {
        isSlotSwipeAnimating = true;
        try
        {
            yield return slidePanel(panelSlotDetail, slotSwipeDragX, 0f);
            slotSwipeDragX = 0f;
        }
        finally { isSlotSwipeAnimating = false; }
    }

    /// <summary>
    /// The same two-phase slide as animateBeastSwipe, wrapping slot 5 to 1 and slot 1 to 5.
    /// </summary>
    IEnumerator animateSlotSwipe(int direction)
    {
        isSlotSwipeAnimating = true;
        try
        {
            yield return slidePanel(panelSlotDetail, slotSwipeDragX, -direction * SwipeWidth);

            int newSlot = currentSlot + direction;
            if (newSlot > SlotCount) newSlot = 1;
            if (newSlot < 1) newSlot = SlotCount;

            showSlot(newSlot);

            float startX = direction * SwipeWidth;
            panelSlotDetail.anchoredPosition = new Vector2(startX, panelSlotDetail.anchoredPosition.y);
            yield return slidePanel(panelSlotDetail, startX, 0f);

            slotSwipeDragX = 0f;
        }
        finally { isSlotSwipeAnimating = false; }
    }

    IEnumerator openBeastPicker()
    {
        // A second call is ignored while a build is running or the picker is already open, so
        // repeated taps cannot stack duplicate grids.
        if (isBuildingPicker || panelBeastPicker.activeSelf) yield break;
        isBuildingPicker = true;
        try
        {
        for (int i = contentBeastPicker.childCount - 1; i >= 1; i--)
            Destroy(contentBeastPicker.GetChild(i).gameObject);   // keep prefab
        // The prototype stays hidden. Only the clones are activated.
        rootBeastPickerItem.SetActive(false);

        RectTransform rt = rootBeastPickerItem.GetComponent<RectTransform>();
        float startX = rt.anchoredPosition.x;
        float y = rt.anchoredPosition.y;
        float x = startX;
        float curY = y;
        int col = 0;
        int count = 0;
        // Items are laid out three per row with no gap. Example: a 200×220 prototype at (0, 0)
        // puts items at x 0, 200, 400, then wraps to x 0 at y -220.
        float itemW = rt.sizeDelta.x + 0f;       // 3 across, spacing 0
        float itemH = rt.sizeDelta.y + 0f;

        if (dtBeast != null)
        {
            foreach (DataRow row in dtBeast.Rows)
            {
                int lvNo = 0;
                int.TryParse(row["Level"].ToString(), out lvNo);
                // Locked beasts are left out entirely instead of being shown disabled.
                if (!isUnlocked(row)) continue;   // hide locked beasts instead of disabling
                int beastId = 0;
                int.TryParse(row["BeastId"].ToString(), out beastId);
                string name = Lang.D("beast", row["Name"].ToString());

                bool inuse = false;
                if (dtSlot != null)
                {
                    foreach (DataRow slotRow in dtSlot.Rows)
                    {
                        if (slotRow["BeastId"] == System.DBNull.Value) continue;
                        int slotBeastId = 0, slotNo = 0;
                        int.TryParse(slotRow["BeastId"].ToString(), out slotBeastId);
                        int.TryParse(slotRow["Slot"].ToString(), out slotNo);
                        // A beast already placed in another slot is left out. The beast in the
                        // current slot stays listed.
                        if (slotBeastId == beastId && slotNo != currentSlot) inuse = true;
                    }
                }
                if (inuse) continue;              // hide beasts equipped in other slots

                GameObject item = Instantiate(rootBeastPickerItem);
                item.transform.SetParent(contentBeastPicker, false);
                item.SetActive(true);
                item.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, curY);

                // head art and name
                Image imgBeast = item.transform.Find("ImageBeast").GetComponent<Image>();
                imgBeast.sprite = ScrCommon.LoadSprite("Images/beast/head/head_" + beastId);
                Transform nameT = item.transform.Find("TextNameBest");
                if (nameT != null) nameT.GetComponent<TextMeshProUGUI>().text = "Lv." + lvNo + " " + name;
                int beastIdCaptured = beastId;
                Button btn = item.transform.Find("ImageBeast").GetComponent<Button>();
                btn.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, assignSlot(beastIdCaptured))); });

                count++;                                  // 3-wide grid
                col++;
                if (col >= 3) { col = 0; x = startX; curY -= itemH; }
                else { x += itemW; }
            }
        }
        RectTransform rcContent = contentBeastPicker.GetComponent<RectTransform>();
        float hBottom = rt.sizeDelta.y;
        int rows = Mathf.CeilToInt(count / 3f);
        // Content height is (rows - 1) full rows plus one item height, or 0 with no items.
        // Example: 7 items give 3 rows, so 2 × 220 + 220 = 660.
        rcContent.sizeDelta = new Vector2(rcContent.sizeDelta.x, count > 0 ? (rows - 1) * itemH + hBottom : 0f);
        var sr = contentBeastPicker.GetComponentInParent<ScrollRect>();
        if (sr != null) sr.verticalNormalizedPosition = 1f;   // top

        panelBeastPicker.SetActive(true);
        }
        finally { isBuildingPicker = false; }
        // No yield comes before this point, so the whole build runs inside the StartCoroutine
        // call.
        yield break;
    }

    /// <summary>
    /// beastId 0 is the remove request. On failure the picker stays open and a notice explains it
    /// ("3" means locked). On success the picker closes, data reloads and the current slot is
    /// redrawn.
    /// </summary>
    IEnumerator assignSlot(int beastId)
    {
        string result = "0";
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1TailsSummon @Slot = " + currentSlot + ", @BeastId = " + beastId,
            delegate (string x) { result = x; });
        if (result != "1")
        {
            StartCoroutine(notice(Lang.T(result == "3" ? "Beast locked!" : "Failed!")));
            yield break;
        }
        panelBeastPicker.SetActive(false);
        yield return getData();
        showSlot(currentSlot);
    }

    // ----- Steal chip battle -----

    static Transform rowChild(GameObject row, string name)
    {
        // Direct-child lookup used by the row helpers. Returns null when the name is absent.
        return row.transform.Find(name);
    }

    /// <summary>
    /// Rows lacking the named text child are left unchanged.
    /// </summary>
    static void setRowText(GameObject row, string name, string text)
    {
        Transform t = rowChild(row, name);
        if (t != null) t.GetComponent<TextMeshProUGUI>().text = text;
    }

    // One row per player holding the chip
    void fillChipRows(DataTable dt)
    {
        // Builds one column of rows, each rowH below the previous one, from the prototype's own
        // position. The content height becomes y - curY, which is row count × rowH. Example: four
        // 100-high rows give rowH 108 and a height of 432.
        for (int i = contentChipBattle.childCount - 1; i >= 1; i--)
            Destroy(contentChipBattle.GetChild(i).gameObject);          // keep prefab
        rootRowChipBattle.SetActive(true);                               // template on for proto size

        RectTransform rt = rootRowChipBattle.GetComponent<RectTransform>();
        float y = rt.anchoredPosition.y;                                 // same x as scene layout
        float rowH = rt.sizeDelta.y + 8f;                                // gap so shadows don't overlap
        float curY = y;
        if (dt != null)
        {
            foreach (DataRow row in dt.Rows)
            {
                int userId = intOf(row, "UserId");
                int rank = intOf(row, "RankNo");
                // An empty or null holder name is shown as "-" in the row and in the popups opened
                // from it.
                string name = (row["Name"] == System.DBNull.Value || string.IsNullOrEmpty(row["Name"].ToString()))
                    ? "-" : row["Name"].ToString();
                long power = 0;
                long.TryParse(row["Power"].ToString(), out power);

                GameObject item = Instantiate(rootRowChipBattle, contentChipBattle);
                item.SetActive(true);
                item.GetComponent<RectTransform>().anchoredPosition = new Vector2(rt.anchoredPosition.x, curY);

                setRowText(item, "TextName", name);
                setRowText(item, "TextLv", Lang.T("Lv ") + row["Lv"]);
                setRowText(item, "TextChip", rich("[g]x" + row["ChipQuantity"] + "[/]"));
                // A zero or unparseable power is shown as "-" instead of 0.
                setRowText(item, "TextPower", power > 0 ? ScrCommon.FormatK(power) : "-");

                // head art
                setNinjaImage(item.transform.Find("ImageNinja1").GetComponent<Image>(), row["Img1"]);
                setNinjaImage(item.transform.Find("ImageNinja2").GetComponent<Image>(), row["Img2"]);
                setNinjaImage(item.transform.Find("ImageNinja3").GetComponent<Image>(), row["Img3"]);

                Transform badge = rowChild(item, "ImageRankBadge");
                if (badge != null)
                {
                    // Hat badges exist only for ranks 1–3. Other ranks, or a missing sprite, hide
                    // the badge.
                    Sprite sprHat = (rank >= 1 && rank <= 3)
                        ? ScrCommon.LoadSprite("Images/rank/hat_" + rank) : null;
                    badge.GetComponent<Image>().sprite = sprHat;
                    badge.gameObject.SetActive(sprHat != null);
                }
                Transform btnAttack = rowChild(item, "ButtonFight");
                if (btnAttack != null)
                {
                    Button b = btnAttack.GetComponent<Button>();
                    b.onClick.RemoveAllListeners();
                    // The row, id and name are copied per iteration so each Fight button opens its
                    // own holder.
                    DataRow captured = row;
                    b.onClick.AddListener(delegate { openChipTarget(captured, userId, name); });
                }
                Transform btnVisit = rowChild(item, "ButtonVisit");
                if (btnVisit != null)
                {
                    Button b = btnVisit.GetComponent<Button>();
                    b.onClick.RemoveAllListeners();
                    b.onClick.AddListener(delegate { ScrTeam.OpenVisit(userId, name, null); });
                }
                curY -= rowH;                                            // 1 column
            }
        }
        rootRowChipBattle.SetActive(false);                              // template back to hidden

        // A null table (request failed) and an empty one both show the "no one has this chip"
        // message.
        bool empty = dt == null || dt.Rows.Count == 0;
        if (txtChipBattleEmpty != null)
        {
            txtChipBattleEmpty.gameObject.SetActive(empty);
            txtChipBattleEmpty.text = rich(
                "[h]" + Lang.T("No one has this chip yet") + "[/h]\n" +
                "[d]" + Lang.T("Use Beast Chip items, or try another chip") + "[/]");
        }

        RectTransform rcContent = contentChipBattle.GetComponent<RectTransform>();
        rcContent.sizeDelta = new Vector2(rcContent.sizeDelta.x, y - curY);
        var sr = contentChipBattle.GetComponentInParent<ScrollRect>();
        if (sr != null) sr.verticalNormalizedPosition = 1f;              // top
    }

    /// <summary>
    /// Stores the chosen beast and chip before the request, since the target popup and the battle
    /// read them later. It fills the header, waits for the holder list, builds the rows, and only
    /// then shows the panel.
    /// </summary>
    IEnumerator openChipBattle(int beastId, int chipNo)
    {
        pendingBeastId = beastId;
        pendingChipNo = chipNo;
        DataRow beastRow = findBeastRow(beastId);
        string beastName = beastRow != null ? Lang.D("beast", beastRow["Name"].ToString()) : "";
        txtChipBattleTitle.text = Lang.T("Steal Chip ") + chipNo;
        if (txtChipBattleBeast != null) txtChipBattleBeast.text = beastName;
        imgChipBattleIcon.sprite = ScrCommon.LoadSprite("Images/beast/chip/" + beastId + "_" + chipNo);
        if (txtChipBattleOwned != null)
            txtChipBattleOwned.text = rich(Lang.T("Chips you own: ") + "[g]" + getChipQuantity(beastId, chipNo) + "[/]");
        updateChipBp();

        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3TailsChipHolders @BeastId = " + beastId + ", @ChipNo = " + chipNo,
            delegate (DataTable x) { dt = x; });
        fillChipRows(dt);

        ScrCommon.ShowPanel(this, panelChipBattle);
    }

    /// <summary>
    /// Also runs on every StaminaChanged event. An empty cached BP is shown as "-".
    /// </summary>
    void updateChipBp()
    {
        if (txtChipBattleCost == null) return;
        string bp = string.IsNullOrEmpty(ScrMain.strBP) ? "-" : ScrMain.strBP;
        txtChipBattleCost.text = rich("[d]" + string.Format(Lang.T("Current BP: {0}"), bp) + "[/]");
    }

    /// <summary>
    /// A DBNull or null image hides the slot. Otherwise the path is moved into the head folder.
    /// Example: "ninja/12" becomes "Images/ninja/head/12".
    /// </summary>
    void setNinjaImage(Image img, object imgValue)
    {
        if (imgValue == null || imgValue == System.DBNull.Value)
        {
            img.gameObject.SetActive(false);
            return;
        }
        img.sprite = ScrCommon.LoadSprite("Images/" + imgValue.ToString().Replace("ninja/", "ninja/head/"));
        img.gameObject.SetActive(true);
    }

    // Target details popup: team (Lv/ninjas/chips), Visit, Battle and Battle x3.
    void openChipTarget(DataRow row, int targetUserId, string targetName)
    {
        // Loaded once and cached. If loading gives null, the battle starts at once with no popup
        // and no BP check.
        if (chipTarget == null) chipTarget = UiBattleDetail.Load(this);
        if (chipTarget == null) { StartCoroutine(ScrCommon.Guarded(this, startChipBattle(targetUserId))); return; }
        UiBattleDetail d = chipTarget;
        // The pending ids are copied now, so the three-battle action uses this chip even if
        // another chip is opened before it runs.
        int beast = pendingBeastId, chip = pendingChipNo;

        d.txtName.text = targetName;
        d.txtLv.text = row["Lv"] == System.DBNull.Value ? "" : Lang.T("Lv.") + row["Lv"];
        for (int i = 0; i < d.imgNinja.Length; i++)
            d.SetNinja(i, row["Img" + (i + 1)], 0, 0);

        // belt badge: the chip icon, with the holder's chip quantity
        d.imgBadge.gameObject.SetActive(true);
        // Reuses the icon that openChipBattle loaded, so the badge shows the chip being contested.
        d.imgBadge.sprite = imgChipBattleIcon.sprite;
        d.SetBurst(UiPalette.Gold);                                         // gold burst to match the belt trim
        d.txtValue.transform.parent.gameObject.SetActive(true);             // belt bar on
        d.txtValue.text = "x" + row["ChipQuantity"];
        d.txtHint.text = Lang.T("Win: 50% steal 1 chip + up to 10,000 Gold");

        d.btnVisit.onClick.RemoveAllListeners();
        // The popup closes before the visit screen opens.
        d.btnVisit.onClick.AddListener(delegate { d.Close(); ScrTeam.OpenVisit(targetUserId, targetName, null); });

        d.Layout((targetUserId > 0), true);

        System.Action fight = delegate { StartCoroutine(ScrCommon.Guarded(this, startChipBattle(targetUserId))); };
        // Closes the holder list and hands three battles to UiBattleReport.Run3. Each battle goes
        // through TailsBattle, errors are mapped by chipBattleError, and the data is reloaded at
        // the end.
        System.Action fight3 = delegate
        {
            panelChipBattle.SetActive(false);
            UiBattleReport.Run3(this, Lang.T("Steal Chip ") + chip, targetName,
                cb => ConnectSv.Connect.TailsBattle(targetUserId, beast, chip, cb),
                err => Lang.T(chipBattleError(err)),
                delegate { StartCoroutine(afterChipBattle3()); });
        };
        // Each button closes the popup and needs 1 or 3 BP. If BP is short, the same action is
        // given to the stamina popup to run later.
        d.onBattle = delegate { d.Close(); if (enoughBp(1, fight)) fight(); };
        d.onBattle3 = delegate { d.Close(); if (enoughBp(3, fight3)) fight3(); };

        d.Open();
    }

    // Enough BP now -> true. Otherwise show the stamina popup, which runs onEnough.
    bool enoughBp(int need, System.Action onEnough)
    {
        // An unparseable cached BP counts as 0. Example: BP "2" with need 3 opens the stamina
        // popup and returns false.
        int cur = 0;
        int.TryParse(ScrMain.strBP, out cur);
        if (cur >= need) return true;
        UiStaminaPopup.Show(this, true, need, onEnough);
        return false;
    }

    /// <summary>
    /// Reload after the three-battle run, so chip counts and levels are current.
    /// </summary>
    IEnumerator afterChipBattle3()
    {
        yield return getData();
        showBeast(currentBeastId);
    }

    /// <summary>
    /// Maps server error codes to message keys that callers pass through Lang.T. Empty or unknown
    /// codes give "Battle failed!".
    /// </summary>
    static string chipBattleError(string err)
    {
        switch (err)
        {
            case "NoBP": return "Not enough BP!";
            case "NoNinja": return "Team has no ninja!";
            case "NoTarget": return "Target not available!";
            case "Locked": return "Beast locked!";
            case "NoChip": return "Chip is gone!";
            default: return "Battle failed!";
        }
    }

    /// <summary>
    /// Hides the list and shows the loading overlay during the request. Errors hide the overlay
    /// again: "NoBP" offers a stamina refill that retries this same battle, and other errors show a
    /// notice. A null reply maps to "Battle failed!".
    /// </summary>
    IEnumerator startChipBattle(int targetUserId)
    {
        panelChipBattle.SetActive(false);
        if (imageLoading != null) imageLoading.SetActive(true);

        DataRow drBattle = null;
        yield return ConnectSv.Connect.TailsBattle(targetUserId, pendingBeastId, pendingChipNo,
            delegate (DataRow dr) { drBattle = dr; });
        if (drBattle == null || drBattle["Error"] != System.DBNull.Value)
        {
            if (imageLoading != null) imageLoading.SetActive(false);
            string err = (drBattle != null && drBattle["Error"] != System.DBNull.Value)
                ? drBattle["Error"].ToString() : "";
            if (err == "NoBP")  // out of BP -> offer stamina refill, then retry
            {
                UiStaminaPopup.Show(this, true, 1,
                    delegate { StartCoroutine(ScrCommon.Guarded(this, startChipBattle(targetUserId))); });
                yield break;
            }
            yield return notice(Lang.T(chipBattleError(err)));
            yield break;
        }

        // The flags are compared with "True", the text of a boolean. A stolen chip always counts
        // as a win even if the Win column is absent. Missing or DBNull gold counts as 0.
        chipWon = drBattle["ChipWon"] != System.DBNull.Value && drBattle["ChipWon"].ToString() == "True";
        battleWon = chipWon || (drBattle.Table.Columns.Contains("Win")
            && drBattle["Win"].ToString() == "True");
        goldWon = drBattle.Table.Columns.Contains("GoldWon") && drBattle["GoldWon"] != System.DBNull.Value
            ? Convert.ToInt64(drBattle["GoldWon"]) : 0;
        // Lowers the cached BP by one locally, matching the 1 BP per fight in the guide, and flags
        // the main screen to reload.
        ScrMain.strBP = (int.Parse(ScrMain.strBP) - 1).ToString();
        ScrMain.needReload = true;
        int idGame = 0;
        int.TryParse(drBattle["Id"].ToString(), out idGame);
        BattleContext.IdGame = idGame;
        BattleContext.OnClose = onChipBattleClosed;
        // Loaded additively, so this scene and its fields survive. The replay ends by calling
        // BattleContext.OnClose, which resumes here in onChipBattleClosed.
        SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
    }

    /// <summary>
    /// Removes the loading overlay shown since startChipBattle, then reloads in a coroutine.
    /// </summary>
    void onChipBattleClosed()
    {
        if (imageLoading != null) imageLoading.SetActive(false);
        StartCoroutine(afterChipBattle());
    }

    /// <summary>
    /// Reloads data so the stolen chip shows up, then picks the message: a loss first, then a
    /// stolen chip, then a win without the chip. Gold is appended when above 0. Example: 10000 with
    /// "N0" reads "10,000" under an English culture.
    /// </summary>
    IEnumerator afterChipBattle()
    {
        yield return getData();
        showBeast(currentBeastId);
        string msg;
        if (!battleWon) msg = Lang.T("You lost the battle!");
        else if (chipWon) msg = Lang.T("Successfully stole 1 chip!");
        else msg = Lang.T("Won, but failed to steal the chip!");
        if (goldWon > 0) msg += "\n" + string.Format(Lang.T("Plundered {0} Gold"), goldWon.ToString("N0"));
        showNoticeClose(msg);
    }

    IEnumerator notice(string message)
    {
        // Short-lived notice with a 2f duration argument. Text is passed as given, so bracket
        // markup is not converted here.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }

    IEnumerator noticeBig(string message)
    {
        // Same as notice, but the bracket markup is converted first through rich.
        yield return ScrCommon.Notice(panelNotice, txtNotice, rich(message), 2f);
    }

    void showNoticeClose(string message)
    {
        // This notice stays up until its close button is tapped. Nothing happens if its panel or
        // text is not wired.
        if (panelNoticeClose == null || txtNoticeClose == null) return;
        txtNoticeClose.text = message;
        panelNoticeClose.SetActive(true);
    }

    // ----- Info popup -----

    static string rich(string s)
    {
        // Every bracket-style tag in this file, such as [g] or [h], goes through this one helper
        // before display.
        return UiInfoPopup.Rich(s);
    }

    static string heading(string key)
    {
        // Translated heading key wrapped in [h] tags, followed by a line break so the body starts
        // on the next line.
        return "[h]" + Lang.T(key) + "[/h]\n";
    }

    // Resize the info popup and place its controls.
    void enlargeInfoPanel()
    {
        // Local helper that sets the position and size of a named direct child of the info panel.
        // Missing children are skipped.
        void place(string name, float x, float y, float w, float h)
        {
            Transform t = panelInfo.transform.Find(name);
            if (t == null) return;
            RectTransform r = ((RectTransform)t).GetComponent<RectTransform>();
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }
        // The box is 680×900 at the centre. Title, tabs and close button sit near its top, and the
        // text area fills the middle.
        place("Box",             0,    0,   680, 900);
        place("Title",           0,    390, 520,  64);
        place("ButtonTabBeast",  -150, 305, 280,  62);
        place("ButtonTabGuide",   150, 305, 280,  62);
        place("TextInfo",        0,    -50, 580, 620);
        place("ButtonCloseInfo",  310,  420,  90,  90);
    }

    /// <summary>
    /// The selected tab is white and the other is grey. The Guide tab shows fixed translated text.
    /// The Beast tab shows the current beast's unlock status, its effect line from BeastEffect[id -
    /// 1] (beast 3 uses index 2), and a closing note. An id outside 1..BeastEffect.Length omits the
    /// effect line.
    /// </summary>
    void showInfoTab(bool beastTab)
    {
        btnTabBeast.image.color = beastTab ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1);
        btnTabGuide.image.color = beastTab ? new Color(0.6f, 0.6f, 0.6f, 1) : Color.white;

        Transform titleT = panelInfo.transform.Find("Title");
        string text;
        if (!beastTab)
        {
            if (titleT != null) titleT.GetComponent<TextMeshProUGUI>().text = Lang.T("Guide");
            text =
                heading("Unlock") +
                Lang.T("- Beast 1: character [r]Lv 5[/]") + "\n" +
                Lang.T("- Next Beasts: previous Beast reaches [r]Lv 5[/]") + "\n\n" +
                heading("Get Chips") +
                Lang.T("- Steal from players: [r]1 BP[/] per fight") + "\n" +
                Lang.T("- Win: [g]50%[/] chance to steal 1 chip, plunder up to [g]10,000[/] Gold") + "\n" +
                Lang.T("- Shop and daily gifts: [b]Beast Chip[/] item") + "\n" +
                Lang.T("- Beast 10: steal only") + "\n\n" +
                heading("Upgrade") +
                Lang.T("- Collect [b]1 of every Chip[/], then tap Upgrade") + "\n" +
                Lang.T("- Merging takes [r]1 hour[/], then [g]Lv +1[/]. [b]VIP 1/4/7/10[/] merge [g]10/20/30/50% faster[/]") + "\n" +
                Lang.T("- Tap [b]Speed up[/] to finish now for [y]Diamonds[/] (price by time left)") + "\n" +
                Lang.T("- Chips used in a merge [g]cannot be stolen[/]") + "\n\n" +
                heading("Summon") +
                Lang.T("- Put a Beast ([r]Lv 1+[/]) in 1 of 5 slots") + "\n" +
                Lang.T("- [g]Buffs your whole team[/]; locked Beasts give no buff");
        }
        else
        {
            DataRow br = findBeastRow(currentBeastId);
            if (titleT != null)
                titleT.GetComponent<TextMeshProUGUI>().text = br != null ? Lang.D("beast", br["Name"].ToString()) : Lang.T("This Beast");
            // An unlocked beast shows its level in green. A locked beast shows its unlock
            // requirement, and the line is left empty when the beast row is missing.
            string status = (br != null && isUnlocked(br)) ? "[g]" + Lang.T("Unlocked") + "[/] - Lv " + br["Level"] : "[r]" + (br != null ? unlockText(br) : "") + "[/]";
            text = status + "\n\n" + heading("Effect") +
                ((currentBeastId >= 1 && currentBeastId <= BeastEffect.Length)
                    ? Lang.T(BeastEffect[currentBeastId - 1]) + "\n" : "") +
                Lang.T("- Stronger with each Beast level (up to Lv 10)");
        }
        // Both tabs build bracket markup and convert it in one step here.
        txtInfo.text = rich(text);
    }
}

/*
 * Drives the team screen: it loads the player's team rows, power and lore through stored
 * procedures, builds a horizontal strip of slot cards, and shows the selected slot's ninja, stats,
 * skills, equipment and bonds in a detail panel. Start wires every button once. It then runs
 * either init for the player's own team, or loadVisitTeam for a read-only view of another user,
 * which OpenVisit hands over through static fields. Those loads fill the static tables dtTeam,
 * dtPower and dtLore. Each change (team switch, equip, ninja set, swap) calls a server procedure,
 * then getData reloads the tables and the view is redrawn. showSlot is the one place that reads a
 * slot's row and refreshes the panel; click handlers then rely on the currentSlot and
 * slotActionMode it leaves behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>
/// Most state is per instance, but the data tables and the visit hand-off fields are static, so two
/// live instances would read and overwrite the same dtTeam, dtPower and dtLore.
/// </summary>
public class ScrTeam : MonoBehaviour, ISwipeSlotTarget
{
    /// <summary>
    /// Read only in buildAscendIcons during Start; changing it later has no effect because the ring
    /// is created once or not at all.
    /// </summary>
    public bool showRuneCircle = true;

    /// <summary>
    /// The order must match the ddTeam options, because ddTeam.value is used directly as an index
    /// here and server team codes are mapped back to an index with Array.IndexOf.
    /// </summary>
    private static readonly string[] TeamLetters = { "A", "B", "C" };

    /// <summary>
    /// Other scenes set this before loading this one; init reads it once, falls back to 1 when it
    /// is outside 1..MainSlotCount, then resets it to 1 so a later open starts at the first slot.
    /// </summary>
    public static int InitialSlot = 1;

    public UnityEngine.UI.Image imgPortrait;
    public UnityEngine.UI.Image imgSkill1;
    public UnityEngine.UI.Image imgSkill1Tier;
    public UnityEngine.UI.Image imgSkill2;
    public UnityEngine.UI.Image imgSkill2Tier;
    public UnityEngine.UI.Image imgAttribute;
    public UnityEngine.UI.Image imgStar;
    public UnityEngine.UI.Button btnEquipAtk;
    public UnityEngine.UI.Button btnEquipDef;
    public UnityEngine.UI.Image imgAtkAdd;
    public UnityEngine.UI.Image imgDefAdd;
    public GameObject imgEquipAtkBorder;
    public GameObject imgEquipDefBorder;
    public GameObject imgEquipAtkHint;
    public GameObject imgEquipDefHint;
    public GameObject panelNotice;
    public TextMeshProUGUI txtNotice;
    public UnityEngine.UI.Button btnStone;
    public Canvas canvas;
    public Camera teamCamera;
    public GameObject eventSystem;
    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtLv;
    public TextMeshProUGUI txtSlot;
    public TextMeshProUGUI txtEquipAtkLv;
    public TextMeshProUGUI txtEquipDefLv;
    public TextMeshProUGUI txtAtk;
    public TextMeshProUGUI txtDef;
    public TextMeshProUGUI txtAscend;
    public GameObject panelStats;
    public TextMeshProUGUI txtPower;
    public TextMeshProUGUI txtTotalPower;
    public GameObject panelBond;
    public GameObject panelSkill;
    public GameObject panelLore;
    public UnityEngine.UI.Button btnTabBond;
    public UnityEngine.UI.Button btnTabSkill;
    public UnityEngine.UI.Button btnTabLore;
    public UnityEngine.UI.Image imgTabBond;
    public UnityEngine.UI.Image imgTabSkill;
    public UnityEngine.UI.Image imgTabLore;
    public TextMeshProUGUI txtTabBond;
    public TextMeshProUGUI txtTabSkill;
    public TextMeshProUGUI txtTabLore;
    public TextMeshProUGUI txtSkillRow1;
    public TextMeshProUGUI txtSkillRow2;
    public TextMeshProUGUI txtLore;
    public TextMeshProUGUI txtLoreVi;
    public TextMeshProUGUI txtSub;
    public Sprite spRuneCircle;
    public Sprite spRuneCircle2;
    /// <summary>
    /// Stays null when showRuneCircle is false; showSlot then always shows imgHalo for filled
    /// slots.
    /// </summary>
    private UiNinjaRarityRing rarityRing;
    public UnityEngine.UI.Image imgHalo;
    public Sprite spEmptyWeapon;
    public Sprite spEmptyArmor;
    public TextMeshProUGUI txtTagSkill1;
    public TextMeshProUGUI txtTagSkill2;
    public TextMeshProUGUI txtSkillTitle1;
    public TextMeshProUGUI txtSkillTitle2;
    public TextMeshProUGUI txtLvLabel;
    public GameObject rootLv;
    /// <summary>
    /// One Image per digit position; a level with more digits than entries shows only its leading
    /// digits.
    /// </summary>
    public UnityEngine.UI.Image[] imgLvDigits;
    /// <summary>
    /// Indexed by digit value, so entries 0..9 must be in order; strip cards also use this set
    /// through UiNinjaCard.Lv.
    /// </summary>
    public Sprite[] spLvDigits;
    public Sprite[] spNameLvDigits;   // digits for "NAME Lv.N"
    public Sprite spSkillDefault;
    public TextMeshProUGUI txtCombo1;
    public TextMeshProUGUI txtCombo2;
    public TextMeshProUGUI txtCombo3;
    public TextMeshProUGUI txtCombo4;
    public TextMeshProUGUI txtComboInfo1;
    public TextMeshProUGUI txtComboInfo2;
    public TextMeshProUGUI txtComboInfo3;
    public TextMeshProUGUI txtComboInfo4;
    public TextMeshProUGUI txtComboInfo1Vi;
    public TextMeshProUGUI txtComboInfo2Vi;
    public TextMeshProUGUI txtComboInfo3Vi;
    public TextMeshProUGUI txtComboInfo4Vi;
    public bool bondHeaderOnPaper = false;  // parchment background — dark title instead of gold
    public GameObject rootAvatar;
    public Transform content;
    public Sprite defaultAvatarHead;
    public RectTransform panelDetail;
    public GameObject imageLoading;
    public Sprite spEmptyPortrait;
    public Sprite spEmptyEquip;
    public GameObject panelEquipPicker;
    public GameObject rootEquipItem;
    public Sprite spPopupBg;
    public Transform contentEquip;
    public UnityEngine.UI.Button btnCloseEquipPicker;
    public GameObject panelNinjaPicker;
    public GameObject rootNinjaItem;
    public Transform contentNinja;
    public UnityEngine.UI.Button btnCloseNinjaPicker;
    public UnityEngine.UI.Button btnRemoveNinjaCurrent;
    public GameObject panelEmptyNinja;
    public Transform contentEmptyNinja;
    public TextMeshProUGUI txtEmptyNinjaNone;
    public UnityEngine.UI.Image imgBoard;
    public GameObject panelSlotAction;
    public GameObject panelSlotActionCatcher;
    public UnityEngine.UI.Button btnSwitch;
    public UnityEngine.UI.Button btnGotoUpgrade;
    public UnityEngine.UI.Button btnUnequip;
    public Sprite spUpgrade;
    public Sprite spAscend;
    public GameObject panelSkillInfo;
    public RectTransform rectSkillInfoBox;
    public TextMeshProUGUI txtSkillInfo;
    public TextMeshProUGUI txtSkillInfoVi;
    public TMP_Dropdown ddTeam;
    public UnityEngine.UI.Button btnClose;
    public UnityEngine.UI.Button btnFormation;

    /// <summary>
    /// Shown in the team power line while visiting, in place of a number.
    /// </summary>
    private string visitName = "";

    /// <summary>
    /// Rows are keyed by the Slot column and looked up linearly by findRow; the table is replaced
    /// whole on every reload.
    /// </summary>
    private static System.Data.DataTable dtTeam = null;
    /// <summary>
    /// The row with Slot 0 carries the team total; it stays null in visit mode because
    /// loadVisitTeam never fetches power.
    /// </summary>
    private static System.Data.DataTable dtPower = null;
    private static System.Data.DataTable dtLore = null;
    /// <summary>
    /// Cache for the quick list on an open empty slot; getData and loadVisitTeam clear it so a
    /// changed team refetches it.
    /// </summary>
    private System.Data.DataTable dtFreeNinja = null;
    /// <summary>
    /// The running showEmptyNinjaList; showSlot stops it before starting another, so a list for the
    /// old slot cannot finish over the new one.
    /// </summary>
    private Coroutine emptyListCo = null;

    /// <summary>
    /// Row last shown by showSlot; showSkillInfo reads it instead of looking the slot up again.
    /// </summary>
    private System.Data.DataRow currentRow;
    /// <summary>
    /// Blocks overlapping team loads, and makes the dropdown listener ignore values that are set
    /// from code.
    /// </summary>
    private bool isChangingTeam;
    /// <summary>
    /// A positive value switches the whole screen into read-only visit mode through the visit
    /// property.
    /// </summary>
    private int visitUserId;
    /// <summary>
    /// Read every frame by Update to choose which strip card pulses.
    /// </summary>
    private int selectedSlot;
    private UnityEngine.UI.Image iconPower;
    private UnityEngine.UI.Image iconTotalPower;
    private UiAscendOrbit ascendOrbit;
    private UiAscendAura ascendAura;
    /// <summary>
    /// Handle of the running countPower, kept so setPower can stop it before writing a new value.
    /// </summary>
    private Coroutine powerAnim;
    private UiRarityGlow glowSkill1;
    private UiRarityGlow glowSkill2;
    private UiRarityGlow glowEquipAtk;
    private UiRarityGlow glowEquipDef;
    private UnityEngine.UI.Image slotEquipAtk;
    private UnityEngine.UI.Image slotEquipDef;
    private UnityEngine.UI.Image iconEquipAtk;
    private UnityEngine.UI.Image iconEquipDef;
    /// <summary>
    /// Slots run 1..MainSlotCount; the strip arrays have 11 entries and leave index 0 unused, so a
    /// slot number indexes them directly.
    /// </summary>
    private const int MainSlotCount = 10;

    /// <summary>
    /// -1 means no number is shown; together with shownPowerSlot it decides whether setPower counts
    /// up or jumps.
    /// </summary>
    private long shownPower = -1;
    private int shownPowerSlot = -1;
    private int currentSlot = 1;
    private int editingEquipSlot = 1;

    /// <summary>
    /// Filled by buildAvatarStrip and used for drop hit tests, strip focus and the fly-to target
    /// after a ninja is placed.
    /// </summary>
    private Transform[] stripCards = new Transform[11];
    private UnityEngine.UI.Image[][] stripSparks = new UnityEngine.UI.Image[11][];
    private Color[] stripSparkColor = new Color[11];
    private float[] stripSparkPower = new float[11];
    private System.Action visitClose;

    /// <summary>
    /// OpenVisit writes these before the scene loads, and Start consumes them and resets them, so
    /// only the next ScrTeam to start picks them up.
    /// </summary>
    private static int visitTargetId = 0;
    private static System.Action visitCloseCallback = null;
    private static string visitTargetName = "";

    private static readonly Color TabOn = new Color(1f, 0.85f, 0.35f, 1f);
    private static readonly Color TabOff = new Color(0.62f, 0.46f, 0.30f, 1f);
    private static readonly Color RingOff = new Color(0.55f, 0.4f, 0.28f, 0.6f);
    private static readonly Color BondActive = new Color(0.55f, 1f, 0.5f, 1f);
    private static readonly Color EmptySlotBorder = new Color(0.48f, 0.33f, 0.18f, 1f);
    private static readonly Color EmptySlotFill = new Color(0.93f, 0.82f, 0.62f, 0.95f);
    private static readonly Color FilledSlotFill = new Color(0.3f, 0.12f, 0.06f, 0.88f);
    /// <summary>
    /// Columns handed to UiPickerGroup.Build for ninja lists; the equipment picker passes its own
    /// shorter set of Img, Star and Lv.
    /// </summary>
    private static readonly string[] NinjaGroupKeys = { "Img", "Star", "Lv", "Ascend", "Attribute", "Tier" };

    private bool visit { get { return visitUserId > 0; } }

    /// <summary>
    /// Returns at once while SceneVisit is already loaded, so a second request during a visit is
    /// dropped together with its name and callback.
    /// </summary>
    public static void OpenVisit(int userId, string name = "", System.Action onClose = null)
    {
        if (UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneVisit").isLoaded) return;
        visitTargetId = userId;
        visitTargetName = name ?? "";
        visitCloseCallback = onClose;
        // The additive load keeps the calling scene alive underneath; setupVisit later borrows the
        // caller's camera and hides its bars.
        UnityEngine.SceneManagement.SceneManager.LoadScene(
            "SceneVisit", UnityEngine.SceneManagement.LoadSceneMode.Additive);
    }

    // ---------------- Khởi ----------------
    void Start()
    {
        // Consuming the hand-off here means a SceneTeam opened afterwards sees visitTargetId 0 and
        // starts in owner mode.
        if (visitTargetId > 0)
        {
            visitUserId = visitTargetId;
            visitTargetId = 0;
            visitName = visitTargetName;
            visitTargetName = "";
            visitClose = visitCloseCallback;
            visitCloseCallback = null;
        }
        // Icons, glows and frames are built before any data arrives, because setPower, placeIcon
        // and showSlot expect them to exist or to be null.
        buildPowerIcons();
        buildStatIcons();
        buildAscendIcons();

        // Both picker panels get the same popup skin before they are first shown.
        UiPickerSkin.Apply(panelEquipPicker, spPopupBg);
        UiPickerSkin.Apply(panelNinjaPicker, spPopupBg);

        // mở picker trang bị cho slot đang chọn — chỉ khi slot đã mở, có ninja,
        // và slot đó CHƯA có trang bị đúng loại (vũ khí/giáp) — đã có thì hiện ô thao tác
        btnEquipAtk.onClick.AddListener(delegate ()
        {
            // There are three outcomes: a locked slot shows a notice; an equipped weapon opens the
            // slot action panel in mode 2; otherwise the weapon picker opens with type 1.
            if (isSlotLocked(currentSlot)) { StartCoroutine(notice(Lang.T("Slot locked!"))); return; }
            System.Data.DataRow r = findRow(currentSlot);
            // A missing row falls through to the picker, which exits by itself when the slot has
            // no ninja.
            if (r != null && r["EquipAtkId"] != System.DBNull.Value) { showSlotAction(2, btnEquipAtk.GetComponent<RectTransform>()); return; }
            if (!isSlotLocked(currentSlot)) StartCoroutine(openEquipPicker(1));
        });
        // Same flow for armor: an equipped slot opens the action panel in mode 3, otherwise the
        // picker opens with type 2.
        btnEquipDef.onClick.AddListener(delegate ()
        {
            if (isSlotLocked(currentSlot)) { StartCoroutine(notice(Lang.T("Slot locked!"))); return; }
            System.Data.DataRow r = findRow(currentSlot);
            if (r != null && r["EquipDefId"] != System.DBNull.Value) { showSlotAction(3, btnEquipDef.GetComponent<RectTransform>()); return; }
            if (!isSlotLocked(currentSlot)) StartCoroutine(openEquipPicker(2));
        });

        // "formation" — opens the formation editor for the selected team; hidden while visiting
        if (btnFormation != null)
        {
            // Looks through inactive children too, so the label is translated even when it starts
            // hidden.
            var lbl = btnFormation.GetComponentInChildren<TMP_Text>(true);
            if (lbl != null) lbl.text = Lang.T("Formation");
        }
        // The editor's callback returns a team letter. The dropdown moves only when the letter
        // differs, and setting value (not SetValueWithoutNotify) fires onValueChanged, so
        // applyTeam runs and reloads. The this != null test skips the update once this component
        // has been destroyed. The Clamp keeps an out-of-range dropdown value inside TeamLetters.
        if (btnFormation != null) btnFormation.onClick.AddListener(delegate ()
        { ScrTeam3x3.Open(TeamLetters[Mathf.Clamp(ddTeam.value, 0, 2)], delegate (string t)
        { int i = System.Array.IndexOf(TeamLetters, t); if (this != null && i >= 0 && i != ddTeam.value) ddTeam.value = i; }); });

        // mở Stone (additive), ẩn Canvas hiện tại
        btnStone.onClick.AddListener(delegate ()
        {
            // Stone reads InitialSlot to open on the same slot. This screen's canvas, camera and
            // event system are switched off so only the additive Stone scene renders and takes
            // input; the close callback turns all three back on.
            ScrStone.InitialSlot = currentSlot;
            canvas.enabled = false;
            teamCamera.gameObject.SetActive(false);
            eventSystem.SetActive(false);
            ScrStone.OpenAdditive(delegate ()
            {
                canvas.enabled = true;
                teamCamera.gameObject.SetActive(true);
                eventSystem.SetActive(true);
                // tải lại dữ liệu sau khi đóng Stone
                StartCoroutine(refreshAfterStone());
            });
        });

        // dong popup chon trang bi / ninja
        btnCloseEquipPicker.onClick.AddListener(delegate () { panelEquipPicker.SetActive(false); });
        // The picker panels start hidden; their close buttons only deactivate them and leave their
        // grids built.
        panelEquipPicker.SetActive(false);
        btnCloseNinjaPicker.onClick.AddListener(delegate () { panelNinjaPicker.SetActive(false); });
        // Id 0 with no source tile skips the punch and fly effects in applyNinja and clears the
        // current slot on the server.
        btnRemoveNinjaCurrent.onClick.AddListener(delegate () { StartCoroutine(applyNinja(0)); });
        panelNinjaPicker.SetActive(false);

        // nút "Đổi" trong ô nhỏ: mode 1 = ninja → mở picker, mode 2/3 = trang bị → mở picker tương ứng
        btnSwitch.onClick.AddListener(delegate () {
            // The mode must be read before hideSlotAction, which resets slotActionMode to 0.
            int m = slotActionMode; hideSlotAction();
            if (m == 1) StartCoroutine(openNinjaPicker());
            else if (m == 2) StartCoroutine(openEquipPicker(1));   // vũ khí
            else if (m == 3) StartCoroutine(openEquipPicker(2));   // giáp
        });

        // nút "Tháo ra": chỉ có ở mode 2/3 — setEquip với EquipId=0 xóa ô tương ứng, KHÔNG động tới picker
        btnUnequip.onClick.AddListener(delegate () {
            // Same capture-before-reset as the Switch button; the panel also carries this button
            // in ninja mode, but there it does nothing.
            int m = slotActionMode; hideSlotAction();
            if (m != 2 && m != 3) return;
            // Maps the panel mode to the equipment slot number: mode 2 → 1 (weapon), mode 3 → 2
            // (armor).
            editingEquipSlot = m - 1;
            StartCoroutine(ScrCommon.Guarded(this, applyEquip(0)));
        });

        // nút "Nâng cấp": ninja (mode 1) hoặc trang bị (mode 2/3) → sang scene nâng cấp tương ứng với ID
        btnGotoUpgrade.onClick.AddListener(delegate () {
            int m = slotActionMode;
            // The row is fetched for currentSlot, which hideSlotAction does not change; the mode
            // was captured on the line above.
            System.Data.DataRow r = findRow(currentSlot); hideSlotAction();
            if (r == null) return;
            if (m == 1 && r["NinjaId"] != System.DBNull.Value)
            {
                // pendingSelectId and returnScene tell the target scene which item to preselect
                // and where to return. LoadScene without a mode replaces this scene.
                ScrCommon.pendingSelectId = int.Parse(r["NinjaId"].ToString());
                ScrCommon.returnScene = "SceneTeam";
                // A ninja at the level cap (see isMaxLvNinja) goes to ascend instead of upgrade,
                // the same choice showSlotAction made when labelling this button.
                UnityEngine.SceneManagement.SceneManager.LoadScene(isMaxLvNinja(r) ? "SceneNinjaAscend" : "SceneNinjaUpgrade");
            }
            else if (m == 2 && r["EquipAtkId"] != System.DBNull.Value)
            {
                ScrCommon.pendingSelectId = int.Parse(r["EquipAtkId"].ToString());
                ScrCommon.returnScene = "SceneTeam";
                UnityEngine.SceneManagement.SceneManager.LoadScene("SceneEquipUpgrade");
            }
            else if (m == 3 && r["EquipDefId"] != System.DBNull.Value)
            {
                ScrCommon.pendingSelectId = int.Parse(r["EquipDefId"].ToString());
                ScrCommon.returnScene = "SceneTeam";
                UnityEngine.SceneManagement.SceneManager.LoadScene("SceneEquipUpgrade");
            }
        });
        // dấu "+" → tap mở thẳng Tiềm năng
        wireGotoPotential(imgAtkAdd);
        // Both plus icons lead to the Potential scene for whatever ninja sits in currentSlot at
        // tap time.
        wireGotoPotential(imgDefAdd);
        // tap ra ngoài đóng panel nổi
        if (panelSlotActionCatcher != null)
        {
            // The catcher needs a Button component; any click on it closes the floating action
            // panel and clears slotActionMode.
            panelSlotActionCatcher.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(hideSlotAction);
            panelSlotActionCatcher.SetActive(false);
        }
        panelSlotAction.SetActive(false);

        // ---- skill info popup ----
        imgSkill1.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate () { showSkillInfo(1); });
        // The skill icons need Button components; the popup content depends on currentRow at tap
        // time.
        imgSkill2.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate () { showSkillInfo(2); });

        // vien xa-co cho icon skill + khung cho slot trang bi (tu tao, an cho toi khi co ninja)
        glowSkill1 = makeSkillGlow(imgSkill1);
        glowSkill2 = makeSkillGlow(imgSkill2);
        slotEquipAtk = ScrCommon.AddSlot(btnEquipAtk.gameObject, 0, null, 112f, true);
        slotEquipDef = ScrCommon.AddSlot(btnEquipDef.gameObject, 0, null, 112f, true);
        // shadow cho o trang bi
        addSlotShadow(slotEquipAtk);
        addSlotShadow(slotEquipDef);
        // Mask tròn cho icon trang bi
        iconEquipAtk = makeRoundIcon(btnEquipAtk);
        iconEquipDef = makeRoundIcon(btnEquipDef);
        // vien glow cho o trang bi
        glowEquipAtk = makeEquipGlow(iconEquipAtk);
        glowEquipDef = makeEquipGlow(iconEquipDef);

        // Tapping anywhere on the popup closes it.
        panelSkillInfo.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate () { panelSkillInfo.SetActive(false); });
        panelSkillInfo.SetActive(false);

        // Trim drops the trailing space that the shared "Lv " key carries for inline use.
        txtLvLabel.text = Lang.T("Lv ").Trim();
        txtTabBond.text = Lang.T("Bond");
        txtTabLore.text = Lang.T("Lore");
        txtLore.richText = false;  // Lore mô tả vai có ngoặc <...> — render nguyên văn, không lọc tag
        if (txtLoreVi != null) txtLoreVi.richText = false;

        // Tab indices: 0 = bond, 1 = skills, 2 = lore; the skill tab is optional.
        btnTabBond.onClick.AddListener(delegate () { setTab(0); });
        if (btnTabSkill != null)
        {
            txtTabSkill.text = Lang.T("Skills");
            btnTabSkill.onClick.AddListener(delegate () { setTab(1); });
        }
        btnTabLore.onClick.AddListener(delegate () { setTab(2); });
        // The screen always opens on the bond tab.
        setTab(0);

        // Options are replaced by the team letters, so option i always means TeamLetters[i].
        ddTeam.ClearOptions();
        ddTeam.AddOptions(new List<string>(TeamLetters));
        ddTeam.onValueChanged.AddListener(delegate (int index)
        {
            // Skips changes pushed from code while isChangingTeam is set. In visit mode the other
            // user's team is loaded read-only; in owner mode applyTeam saves the choice on the
            // server.
            if (isChangingTeam) return;
            if (visit) { StartCoroutine(loadVisitTeam(TeamLetters[index])); return; }
            StartCoroutine(applyTeam(index));
        });

        // The detail panel stays hidden behind the loading image until the first load succeeds; a
        // failed first load leaves it hidden.
        panelDetail.gameObject.SetActive(false);
        if (imageLoading != null) imageLoading.SetActive(true);

        if (visit)
        {
            setupVisit();
            // An empty team string asks for the target's current team; loadVisitTeam then syncs
            // the dropdown from the CurTeam column.
            StartCoroutine(loadVisitTeam(""));
        }
        else StartCoroutine(init());
    }

    /// <summary>
    /// Restores the main bars that setupVisit hid, even when the visit scene is unloaded without
    /// pressing btnClose.
    /// </summary>
    void OnDestroy()
    {
        if (visit) ScrMain.SetBarsVisible(true);
    }

    private void setupVisit()
    {
        // Uses the Canvas on this object (the local variable hides the canvas field) and points it
        // at the calling scene's camera, because SceneVisit is additive.
        var canvas = GetComponent<Canvas>();
        canvas.worldCamera = findCallerCamera();

        ScrMain.SetBarsVisible(false);

        if (btnClose != null)
            btnClose.onClick.AddListener(delegate ()
            {
                // The callback runs before the unload starts; the unload is asynchronous, and
                // OnDestroy later calls SetBarsVisible(true) again.
                ScrMain.SetBarsVisible(true);
                if (visitClose != null) visitClose();
                UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync("SceneVisit");
            });

        // read-only: strip mọi thao tác đổi trang bị/ninja
        btnEquipAtk.onClick.RemoveAllListeners();
        btnEquipDef.onClick.RemoveAllListeners();
        btnStone.onClick.RemoveAllListeners();
        // Clears the listeners that wireGotoPotential added, so the plus icons do nothing in visit
        // mode.
        foreach (UnityEngine.UI.Image icon in new UnityEngine.UI.Image[] { imgAtkAdd, imgDefAdd })
            if (icon != null) icon.GetComponent<UnityEngine.UI.Button>().onClick.RemoveAllListeners();
        btnStone.gameObject.SetActive(false);
        if (btnFormation != null) btnFormation.gameObject.SetActive(false);
        // Any popup that is open is closed, and none can be reopened because the handlers that
        // open them check visit or were stripped above.
        foreach (GameObject go in new GameObject[] { panelEquipPicker, panelNinjaPicker, panelSlotAction, panelSlotActionCatcher })
            if (go != null) go.SetActive(false);
    }

    private static Camera findCallerCamera()
    {
        return ScrCommon.FindCallerCamera(default(UnityEngine.SceneManagement.Scene));
    }

    /// <summary>
    /// Unlike getData, fetches only team rows and lore; dtPower stays null, so powerOf returns -1
    /// and no ninja power is shown while visiting.
    /// </summary>
    private IEnumerator loadVisitTeam(string team)
    {
        // Ignores calls while another team load runs, or when not in visit mode.
        if (isChangingTeam || visitUserId <= 0) yield break;
        isChangingTeam = true;
        System.Data.DataTable dt = null;
        // Quotes are doubled so the team letter stays inside the SQL string literal.
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3TeamVisit @TargetUserId = " + visitUserId + ", @Team = '" + team.Replace("'", "''") + "'",
            delegate (System.Data.DataTable d) { dt = d; });
        // The flag covers only the team query and is cleared before the lore query starts.
        isChangingTeam = false;
        // A failed fetch leaves the previous tables and the loading state untouched.
        if (dt == null) yield break;

        dtTeam = dt;
        dtPower = null;            // team đổi → power theo ninja cũ vô nghĩa
        dtFreeNinja = null;
        dtLore = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3TeamLoreVisit @TargetUserId = " + visitUserId + ", @Team = '" + team.Replace("'", "''") + "'",
            delegate (System.Data.DataTable d) { dtLore = d; });

        // Only the first load (team "") syncs the dropdown, using CurTeam from the first row;
        // SetValueWithoutNotify plus the flag prevents a second load.
        if (team == "" && dt.Rows.Count > 0)
        {
            int i = System.Array.IndexOf(TeamLetters, dt.Rows[0]["CurTeam"].ToString());
            if (i >= 0) { isChangingTeam = true; ddTeam.SetValueWithoutNotify(i); isChangingTeam = false; }
        }

        if (imageLoading != null) imageLoading.SetActive(false);
        panelDetail.gameObject.SetActive(true);
        buildAvatarStrip();
        // The first load starts at slot 1; a team switch keeps the slot number being viewed.
        showSlot(team == "" ? 1 : currentSlot);
    }

    // ---------------- Init ----------------
    private IEnumerator init()
    {
        // Falls back to team A when P1GetTeam returns nothing.
        string team = "A";
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1GetTeam",
            delegate (string r) { if (!string.IsNullOrEmpty(r)) team = r; });

        isChangingTeam = true;
        // Sets the dropdown without firing onValueChanged, so applyTeam is not called for the team
        // that was just read.
        ddTeam.SetValueWithoutNotify(System.Array.IndexOf(TeamLetters, team));
        isChangingTeam = false;

        yield return getData();   // sets dtTeam/dtPower/dtLore

        // No team table means the load failed; the loading image stays on and the panel stays
        // hidden.
        if (dtTeam == null) yield break;

        if (imageLoading != null) imageLoading.SetActive(false);
        panelDetail.gameObject.SetActive(true);
        buildAvatarStrip();
        // For example, InitialSlot 4 opens slot 4, while 0 or 12 opens slot 1.
        int first = InitialSlot >= 1 && InitialSlot <= MainSlotCount ? InitialSlot : 1;
        InitialSlot = 1;
        showSlot(first);
    }

    // ---------------- Đổi team ----------------
    private IEnumerator applyTeam(int index)
    {
        // Only a result of "1" reloads; on any other result nothing is refreshed and the dropdown
        // keeps the index the user picked.
        if (isChangingTeam) yield break;
        isChangingTeam = true;

        string team = TeamLetters[index];
        string result = "0";
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1SetTeam @Team = '" + team.Replace("'", "''") + "'",
            delegate (string r) { result = r; });

        if (result == "1")
        {
            yield return getData();
            // The strip is rebuilt because every slot's ninja changes with the team; showSlot
            // keeps the current slot number.
            buildAvatarStrip();
            showSlot(currentSlot);
            // dropdown team đổi ninja NGAY (P1SetTeam) — bar ngoài main phải refresh
            ScrMain.needReloadNinjaBar = true;
        }

        isChangingTeam = false;
    }

    // ---------------- Lấy data ----------------
    private IEnumerator getData()
    {
        // The three queries run one after another, and callers wait for the whole sequence before
        // redrawing. dtPower and dtLore are cleared first, so they stay null if their callbacks
        // never run; dtTeam is replaced only from its own callback.
        dtFreeNinja = null;   // ninja mới / team đổi → list ninja trống phải tải lại
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3Team",
            delegate (System.Data.DataTable dt) { dtTeam = dt; });

        dtPower = null;  // team đổi → power của ninja cũ không còn đúng
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3TeamPower",
            delegate (System.Data.DataTable dt) { dtPower = dt; });

        dtLore = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3TeamLore",
            delegate (System.Data.DataTable dt) { dtLore = dt; });
    }

    // dấu cộng trên avatar ninja → tap thẳng vào Tiềm năng
    private void wireGotoPotential(UnityEngine.UI.Image icon)
    {
        // Adds a Button without a visual transition if none exists, plus UiPressScale for press
        // feedback; each call adds another listener, and Start calls it once per icon.
        if (icon == null) return;
        icon.raycastTarget = true;
        UnityEngine.UI.Button b = icon.GetComponent<UnityEngine.UI.Button>();
        if (b == null) { b = icon.gameObject.AddComponent<UnityEngine.UI.Button>(); b.targetGraphic = icon; b.transition = UnityEngine.UI.Selectable.Transition.None; }
        if (icon.GetComponent<UiPressScale>() == null) icon.gameObject.AddComponent<UiPressScale>();
        b.onClick.AddListener(delegate () { gotoPotential(); });
    }

    private void gotoPotential()
    {
        // Does nothing for an empty slot, so a plus tap there has no effect.
        System.Data.DataRow row = findRow(currentSlot);
        if (row == null || row["NinjaId"] == System.DBNull.Value) return;
        ScrCommon.pendingSelectId = int.Parse(row["NinjaId"].ToString());
        ScrCommon.returnScene = "SceneTeam";
        // TeamSlot is set alongside pendingSelectId before the scene switch.
        ScrPotential.TeamSlot = currentSlot;          // chọn sẵn đúng ninja slot này
        UnityEngine.SceneManagement.SceneManager.LoadScene("ScenePotential");
    }

    // lore cua ninja o slot
    private string loreOf(int slot) { return loreColOf(slot, "Info"); }
    private string loreViOf(int slot) { return loreColOf(slot, "Info", "ninja_info"); }

    // highlight con so + tu khoa stat trong mo ta skill/bond (lore giu nguyen tag dinh san)
    private static readonly Regex reTagName = new Regex(@"<(?!/?(?:color|b|i|u|s|size|sprite|sup|sub|mark|align|font|line-height|indent|lowercase|uppercase|smallcaps|nobr|noparse|link|a|cspace|mspace|pos|rotate|space|style|margin|voffset|width|gradient|page|alpha|material)\b)([^<>]+)>");
    /// <summary>
    /// Signed numbers with an optional dot or comma decimal, followed by %, e.g. "+12.5%", "3,5%"
    /// or "-3 %".
    /// </summary>
    private static readonly Regex rePercent = new Regex(@"([+-]?\d+(?:[.,]\d+)?\s?%)");
    /// <summary>
    /// Stat words only when not part of a longer word: "Defense" matches whole, while "Default" and
    /// "Defender" match nothing, because \p{L} lookarounds reject any adjacent letter.
    /// </summary>
    private static readonly Regex reStat = new Regex(@"(?<!\p{L})(ATK|DEF|Atk|Def|Attack|Defense|Công|Thủ)(?!\p{L})");
    private static readonly Color StatDefColor = new Color(0.15f, 0.35f, 0.72f);
    /// <summary>
    /// Frame counts must match the asset names exactly, because loadFrames returns null when any
    /// frame from 00 up to count-1 is missing.
    /// </summary>
    private const int PowerFireFrames = 24;
    private const int AtkAnimFrames = 20;
    private const int DefAnimFrames = 24;
    private const float StatIconSize = 60f;
    private const float AtkSpinSpeed = 240f;

    /// <summary>
    /// The first row with a matching Slot wins; a missing table, a missing slot or DBNull all give
    /// "". The regex removes only one tag at the very start, e.g. "&lt;Tank&gt; Holds the line" → "
    /// Holds the line".
    /// </summary>
    private static string loreColOf(int slot, string col, string langSection = null)
    {
        if (dtLore == null) return "";
        foreach (System.Data.DataRow r in dtLore.Rows)
            if (int.Parse(r["Slot"].ToString()) == slot)
            {
                if (r[col] == System.DBNull.Value) return "";
                return System.Text.RegularExpressions.Regex.Replace(langSection != null ? Lang.D(langSection, r[col].ToString()) : r[col].ToString(), @"^<[^>]+>", "");   // bỏ tag header tên vai ở đầu
            }
        return "";
    }

    /// <summary>
    /// Null or empty input comes back unchanged. Tags already in the text survive because reTagName
    /// skips known tag names, and the later passes add only &lt;color&gt; tags. Example: "ATK +20%"
    /// → "&lt;color=#FF8FA3&gt;ATK&lt;/color&gt; &lt;color=#FFC857&gt;+20%&lt;/color&gt;".
    /// </summary>
    private static string highlight(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        s = reTagName.Replace(s, "<color=#7FDBFF>$1</color>");
        s = rePercent.Replace(s, "<color=#FFC857>$1</color>");
        return reStat.Replace(s, "<color=#FF8FA3>$1</color>");
    }

    // hiện cấp ninja: digit sprites nếu có, fallback text cũ nếu không
    private void showLv(int lv)
    {
        // ưu tiên spNameLvDigits → spLvDigits
        Sprite[] digits = spNameLvDigits != null && spNameLvDigits.Length >= 10 && spNameLvDigits[0] != null
            ? spNameLvDigits : spLvDigits;
        // Digit images are used only when a full 0..9 set with a non-null first sprite exists and
        // there are digit slots. Otherwise the level is appended to txtName as small text, which
        // relies on showSlot having just set txtName.
        bool useImg = digits != null && digits.Length >= 10 && digits[0] != null
            && imgLvDigits != null && imgLvDigits.Length > 0;
        rootLv.SetActive(useImg);
        if (!useImg) { txtName.text += " <size=55%>" + Lang.T("Lv ") + lv + "</size>"; return; }
        // Negative levels are shown as 0.
        string s = Mathf.Max(0, lv).ToString();
        for (int i = 0; i < imgLvDigits.Length; i++)
        {
            bool on = i < s.Length;
            imgLvDigits[i].gameObject.SetActive(on);
            if (on)
            {
                // s[i] - '0' turns the character into a sprite index, e.g. level 47 → sprites 4
                // and 7.
                Sprite d = digits[s[i] - '0'];
                imgLvDigits[i].sprite = d;
                RectTransform rt = imgLvDigits[i].rectTransform;
                // The width follows the sprite's aspect at the slot's current height: a 30×40
                // sprite in a 60-high slot becomes 45 wide.
                rt.sizeDelta = new Vector2(rt.sizeDelta.y * d.rect.width / d.rect.height, rt.sizeDelta.y);
            }
        }
    }

    // icon power (+ flame) cho Power và Team Power
    private void buildPowerIcons()
    {
        // Without the base sprite no icons are made; iconPower and iconTotalPower stay null and
        // the power texts keep their translated labels.
        Sprite baseLeaf = ScrCommon.LoadSprite("Images/newui/icon_power");
        if (baseLeaf == null) return;
        Sprite[] flame = loadFrames("Images/newui/icon_power_fire_", PowerFireFrames);
        // Flame frames enlarge the icon by 1.4: 44 → 61.6 for Power and 36 → 50.4 for team power.
        float scale = flame != null ? 1.4f : 1f;
        iconPower = makeIcon(txtPower.transform, "IconPower", baseLeaf, 44f * scale, flame);
        iconTotalPower = makeIcon(txtTotalPower.transform, "IconPower", baseLeaf, 36f * scale, flame);
    }

    // tải chuỗi frame prefix00..; thiếu frame nào → null
    private static Sprite[] loadFrames(string prefix, int count)
    {
        // All or nothing: one missing frame returns null, so callers keep their static art. Names
        // use two-digit indices, e.g. prefix + "07".
        Sprite[] frames = new Sprite[count];
        for (int i = 0; i < count; i++)
        {
            frames[i] = ScrCommon.LoadSprite(prefix + i.ToString("00"));
            if (frames[i] == null) return null;
        }
        return frames;
    }

    private void buildStatIcons()
    {
        // The Atk text takes txtPower's color as it is during Start; Def uses the fixed
        // StatDefColor.
        UnityEngine.UI.Image atkImg = animateStatChip(txtAtk, loadFrames("Images/newui/icon_atk_anim_", AtkAnimFrames), txtPower.color);
        animateStatChip(txtDef, loadFrames("Images/newui/icon_def_anim_", DefAnimFrames), StatDefColor);
        // Atk: xoay tròn liên tục 240°/s
        if (atkImg != null)
            UiIdleFx.Add(atkImg.gameObject, UiIdleFx.Mode.Spin, AtkSpinSpeed, 0f, 0f);
    }

    // hiện [0|Icon 60px|text]: thay Icon (layout sẵn trong scene) bằng anim,
    // text cùng font/màu chỉ số chính (Power) gốc. Trả về Image Icon để chỉnh quay
    private UnityEngine.UI.Image animateStatChip(TMP_Text txt, Sprite[] frames, Color textColor)
    {
        // Returns null without changing anything when the row has no "Icon" child, no frames were
        // loaded, or the Icon has no Image; Atk then gets no spin.
        Transform row = txt.transform.parent;
        Transform icon = row.Find("Icon");
        if (icon == null || frames == null) return null;
        UnityEngine.UI.Image img = icon.GetComponent<UnityEngine.UI.Image>();
        if (img == null) return null;
        UnityEngine.UI.Image rowImg = row.GetComponent<UnityEngine.UI.Image>();
        if (rowImg != null) rowImg.enabled = false;              // gỡ nền của chip

        // to cả khung Icon (preferred + min + sizeDelta cùng 60) để layout nào cũng chừa đủ chỗ
        UnityEngine.UI.LayoutElement le = icon.GetComponent<UnityEngine.UI.LayoutElement>();
        // Sets the width and height values of the layout element to 60, so any layout group leaves
        // room for the enlarged icon.
        if (le != null) le.preferredWidth = le.preferredHeight = le.minWidth = le.minHeight = StatIconSize;
        ((RectTransform)icon).sizeDelta = new Vector2(StatIconSize, StatIconSize);
        img.preserveAspect = true;

        txt.font = txtPower.font;                                // giống text chỉ số "Power"
        txt.fontSharedMaterial = txtPower.fontSharedMaterial;
        txt.color = textColor;

        img.sprite = frames[0];
        SpriteFrameAnimator anim = icon.gameObject.AddComponent<SpriteFrameAnimator>();
        anim.frames = frames; anim.fps = 12f;
        anim.crossfade = true; anim.fadePortion = 1f;
        return img;
    }

    /// <summary>
    /// Makes a centred, non-raycast icon under parent that starts inactive; placeIcon turns it on
    /// once the text is non-empty. With flame frames, the first flame replaces the base sprite.
    /// </summary>
    private UnityEngine.UI.Image makeIcon(Transform parent, string name, Sprite sp, float size, Sprite[] flame = null)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(size, size);
        UnityEngine.UI.Image img = go.GetComponent<UnityEngine.UI.Image>();
        img.sprite = sp;
        img.preserveAspect = true;
        img.raycastTarget = false;
        if (flame != null)
        {
            SpriteFrameAnimator anim = go.AddComponent<SpriteFrameAnimator>();
            anim.frames = flame;
            anim.fps = 12f;
            anim.crossfade = true;
            anim.fadePortion = 1f;
            img.sprite = flame[0];
        }
        go.SetActive(false);
        return img;
    }

    /// <summary>
    /// For example 1234567 → "1,234,567" with an icon, or the translated "Power " label plus the
    /// number without one; separators follow the current culture.
    /// </summary>
    private void setPowerText(long v)
    {
        // có icon → bỏ nhãn "Power ", icon đặt cạnh số (xem placeIcon)
        txtPower.text = (iconPower != null ? "" : Lang.T("Power ")) + v.ToString("N0");
        placeIcon(txtPower, iconPower);
    }

    // dat icon kế bên text chỉ số, áp sát phía trước text (text đã CENTER trên dòng)
    private void placeIcon(TMP_Text t, UnityEngine.UI.Image icon)
    {
        // The icon is hidden when the text is empty. Otherwise it sits left of centre by half the
        // text's preferred width, half its own width and a 4-unit gap: text 200 wide with a 44
        // icon → x = -100 - 22 - 4 = -126.
        if (icon == null) return;
        bool on = !string.IsNullOrEmpty(t.text);
        icon.gameObject.SetActive(on);
        if (!on) return;
        float w = t.GetPreferredValues(t.text).x;
        icon.rectTransform.anchoredPosition = new Vector2(-w / 2f - icon.rectTransform.sizeDelta.x / 2f - 4f, 0f);
    }

    // ninja ascend (+N): orbit + aura theo mức ascend; vòng rune theo độ hiếm
    private void buildAscendIcons()
    {
        // Orbit and aura hang off the portrait; the rune ring hangs off imgHalo, and showSlot
        // hides the halo while the ring reports active.
        ascendOrbit = UiAscendOrbit.Create(imgPortrait.rectTransform, 34f, -40f, 158f, 30f);
        ascendAura = UiAscendAura.Attach(imgPortrait);
        if (showRuneCircle)
            rarityRing = UiNinjaRarityRing.Create(imgHalo.rectTransform, spRuneCircle, spRuneCircle2, 400f);
    }

    /// <summary>
    /// Empty slots pass 0 here, which clears both effects.
    /// </summary>
    private void setAscendIcons(int n)
    {
        if (ascendOrbit != null) ascendOrbit.SetCount(n);
        if (ascendAura != null) ascendAura.SetLevel(n);
    }

    private static string fmtPower(long p)
    {
        if (p >= 1000000) return (p / 1000000f).ToString("0.##", CultureInfo.InvariantCulture) + "M";
        if (p >= 1000) return (p / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
        return p.ToString();
    }

    /// <summary>
    /// 5 stars and up share gold; 4 purple; 3 blue; anything lower, including 0, green; all at 0.9
    /// alpha.
    /// </summary>
    private static Color haloColor(int star)
    {
        if (star >= 5) return new Color(1f, 0.8f, 0.3f, 0.9f);
        if (star == 4) return new Color(0.63f, 0.42f, 0.88f, 0.9f);
        if (star == 3) return new Color(0.35f, 0.55f, 0.85f, 0.9f);
        return new Color(0.4f, 0.7f, 0.4f, 0.9f);
    }

    // cùng slot mà power đổi → đếm mượt từ số cũ lên số mới
    private void setPower(int slot, long power, bool hasNinja)
    {
        // Any running count is stopped first, so two coroutines never write txtPower at once.
        if (powerAnim != null) { StopCoroutine(powerAnim); powerAnim = null; }
        // Empty slots and unknown power (-1) clear the text and the icon, and mark nothing as
        // shown, so the next value for this slot jumps instead of counting.
        if (!hasNinja || power < 0)
        {
            txtPower.text = ""; placeIcon(txtPower, iconPower);
            shownPower = -1; shownPowerSlot = slot;
            return;
        }
        if (shownPowerSlot == slot && shownPower >= 0 && shownPower != power)
            powerAnim = StartCoroutine(countPower(shownPower, power));
        else
            setPowerText(power);
        shownPower = power; shownPowerSlot = slot;
    }

    /// <summary>
    /// Linear in elapsed time: at t = 0.2 s, a count from 1,000 to 2,000 shows 1,500. The final
    /// call always lands exactly on the target.
    /// </summary>
    private IEnumerator countPower(long from, long to)
    {
        const float dur = 0.4f;
        float t = 0f;
        while (t < dur)
        {
            t += Time.deltaTime;
            long v = from + (long)((to - from) * Mathf.Clamp01(t / dur));
            setPowerText(v);
            yield return null;
        }
        setPowerText(to);
        // Clearing the handle keeps setPower from stopping a coroutine that has already ended.
        powerAnim = null;
    }

    // ---------------- DetailStarRow: hàng sao ở panel chi tiết ----------------
    // tạo 1 lần cạnh imgStar, pivot/anchor giữa
    private void showDetailStars(int star, int tier)
    {
        // The static imgStar is always hidden; a DetailStarRow sibling is made on first use and
        // found by name afterwards.
        imgStar.enabled = false;
        Transform row = imgStar.transform.parent.Find("DetailStarRow");
        if (row == null)
        {
            GameObject go = new GameObject("DetailStarRow", typeof(RectTransform));
            go.transform.SetParent(imgStar.transform.parent, false);
            row = go.transform;
            RectTransform frt = (RectTransform)row;
            frt.pivot = frt.anchorMax = frt.anchorMin = new Vector2(0.5f, 0.5f);
        }
        // Moved to the last sibling so it draws above the other children of the star's parent.
        row.SetAsLastSibling();
        UiCardSparks.StarRow(row, star, tier, 44f, 40f);
        ((RectTransform)row).anchoredPosition = new Vector2(0f, -126f);
        // Hidden for star 0, which is what empty slots pass.
        row.gameObject.SetActive(star > 0);
    }

    // ---------------- Card thumbnail (star/lv) ----------------
    private void setCardStars(Transform root, int n, int tier = 0) { UiNinjaCard.Stars(root, n, tier); }
    /// <summary>
    /// Strip cards use spLvDigits, not the spNameLvDigits set that the detail panel prefers.
    /// </summary>
    private void setCardLv(Transform root, int lv) { UiNinjaCard.Lv(root, lv, spLvDigits); }


    private void focusStrip(int slot)
    {
        // Ignored while the strip has no card for the slot; otherwise the scroll coroutine handle
        // in stripScroll is passed in and replaced by the result.
        if (stripCards[slot] == null) return;
        stripScroll = UiNinjaCard.Focus(this, stripScroll,
            content.GetComponent<RectTransform>(), stripCards[slot].GetComponent<RectTransform>());
    }

    private static Sprite getGlowSprite() { return UiNinjaCard.Glow(); }


    private Coroutine stripScroll;

    // chạy mỗi frame: animate glow/spark của các card trên strip
    void Update() { UiNinjaCard.AnimateSparks(stripSparks, stripSparkColor, stripSparkPower, selectedSlot); }

    private void updateStrip(int selected)
    {
        // Only records the selection and scrolls the strip; the card visuals change in the next
        // Update.
        selectedSlot = selected;           // Update() handles pulse + swirl animation
        focusStrip(selected);
    }

    // ---------------- Lấy power của 1 slot từ dtPower ----------------
    private long powerOf(int slot)
    {
        // -1 means unknown (not loaded, as in visit mode) and makes setPower hide the number; a
        // missing slot gives 0, which is shown as a real power of 0.
        if (dtPower == null) return -1;
        foreach (System.Data.DataRow r in dtPower.Rows)
            if (int.Parse(r["Slot"].ToString()) == slot)
            {
                return System.Convert.ToInt64(r["Power"]);
            }
        return 0; // nếu không tìm thấy (ví dụ slot chưa có ninja)
    }

    // ---------------- Tabs ----------------
    private const int SkillTabIndex = 1;

    /// <summary>
    /// The skill panel and its tab image are optional; without them, tab 1 shows no panel at all.
    /// </summary>
    private void setTab(int tab)
    {
        panelBond.SetActive(tab == 0);
        if (panelSkill != null) panelSkill.SetActive(tab == SkillTabIndex);
        panelLore.SetActive(tab == 2);
        imgTabBond.color = tab == 0 ? TabOn : TabOff;
        if (imgTabSkill != null) imgTabSkill.color = tab == SkillTabIndex ? TabOn : TabOff;
        imgTabLore.color = tab == 2 ? TabOn : TabOff;
    }

    // Tab Skill: tên + mô tả (EN, hoặc VI nếu có)
    private void showSkillRows(System.Data.DataRow row)
    {
        // txtSkillTitle1 decides for the whole skills tab: if it is unassigned, neither row is
        // filled.
        if (txtSkillTitle1 == null) return;
        setSkillRow(txtSkillTitle1, txtSkillRow1, row, "Skill1Name", "Skill1Info", "Skill1InfoVi");
        setSkillRow(txtSkillTitle2, txtSkillRow2, row, "Skill2Name", "Skill2Info", "Skill2InfoVi");
    }

    private void setSkillRow(TextMeshProUGUI txtTitle, TextMeshProUGUI txt, System.Data.DataRow row,
        string nameCol, string infoCol, string infoViCol)
    {
        // A row without a skill name blanks both texts. The Vietnamese column replaces English
        // only when the language is Vietnamese and that column is not null; the result goes
        // through highlight.
        if (row == null || row[nameCol] == System.DBNull.Value)
        {
            txtTitle.text = ""; txt.text = ""; return;
        }
        txtTitle.text = Lang.D("skill", row[nameCol].ToString());
        string info = row[infoCol] != System.DBNull.Value ? row[infoCol].ToString() : "";
        if (Lang.IsVietnamese && row[infoViCol] != System.DBNull.Value) info = row[infoViCol].ToString();
        txt.text = highlight(info);
    }

    private IEnumerator refreshAfterStone()
    {
        // Reloads all tables and redraws the detail panel, but does not rebuild the strip.
        yield return getData();
        showSlot(currentSlot);
    }

    // ---------------- Tìm row theo slot ----------------
    private System.Data.DataRow findRow(int slot)
    {
        // Linear scan; Slot is compared after parsing its string form, so any numeric column type
        // works. The first match wins.
        if (dtTeam == null) return null;
        foreach (System.Data.DataRow r in dtTeam.Rows)
            if (int.Parse(r["Slot"].ToString()) == slot) return r;
        return null;
    }

    // alpha = 1 và bật Image
    private static void showOpaque(UnityEngine.UI.Image img)
    {
        // Needed because images may have been faded or disabled by an earlier state.
        Color c = img.color; c.a = 1f; img.color = c;
        img.enabled = true;
    }

    // ---------------- Avatar strip ----------------
    private void buildAvatarStrip()
    {
        // Does nothing without dtTeam, so an older strip stays on screen.
        if (dtTeam == null) return;

        // Xoa card cu (giu child index 0)
        for (int i = content.childCount - 1; i >= 1; i--)
            Destroy(content.GetChild(i).gameObject);

        // Clones are made while rootAvatar is active so they start active; it is switched off
        // again after the loop.
        rootAvatar.SetActive(true);
        float px = rootAvatar.GetComponent<RectTransform>().anchoredPosition.x, py = rootAvatar.GetComponent<RectTransform>().anchoredPosition.y;
        // Cards run left to right from the template's own position, one step apart: slot 3 sits at
        // px + 2 × step.
        const float step = 139.459457f;
        float pen = px;
        // The arrays are replaced instead of cleared, so nothing still points at destroyed cards;
        // index 0 stays null.
        stripCards = new Transform[11];
        stripSparks = new UnityEngine.UI.Image[11][];

        for (int i = 1; i <= MainSlotCount; i++)
        {
            // Slots the server did not return have a null row and are drawn as empty.
            System.Data.DataRow r = findRow(i);
            GameObject go = Instantiate(rootAvatar);
            go.transform.SetParent(content, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(pen, py);
            rt.localScale = Vector3.one * (135f / 166.5f);   // card 166.5px thu về 135px
            pen += step;

            bool has = r != null && r["NinjaId"] != System.DBNull.Value;
            bool locked = isSlotLocked(i);

            UnityEngine.UI.Image head = go.transform.Find("ImageCardHead").GetComponent<UnityEngine.UI.Image>();
            UnityEngine.UI.Image frame = go.transform.Find("ImageCardFrame").GetComponent<UnityEngine.UI.Image>();
            Transform stars = go.transform.Find("CardStars");
            TextMeshProUGUI plusTxt = go.transform.Find("TextCardPlus").GetComponent<TextMeshProUGUI>();

            int tierCard = 0;

            if (has)
            {
                // Head art lives in a head subfolder: for example "ninja/abc" loads
                // "Images/ninja/head/abc".
                string imgPath = r["NinjaImg"].ToString().Replace("ninja/", "ninja/head/");
                head.sprite = ScrCommon.LoadSprite("Images/" + imgPath);
                showOpaque(head);
                // Stars are clamped to 1..6 for card visuals, whatever value is stored.
                int star = Mathf.Clamp(int.Parse(r["Star"].ToString()), 1, 6);
                // Tier is an optional column; a missing column, a null or a failed parse all leave
                // tierCard at 0.
                if (r.Table.Columns.Contains("Tier") && r["Tier"] != System.DBNull.Value) int.TryParse(r["Tier"].ToString(), out tierCard);
                UiNinjaCard.Frame(frame, head, star, tierCard);
                plusTxt.text = "";
                setCardStars(stars, star, tierCard);
            }
            else
            {
                head.sprite = defaultAvatarHead;
                showOpaque(head);
                UiNinjaCard.Frame(frame, head, 0, 0);
                // The "+" invites adding a ninja; it shows only on open slots of one's own team.
                plusTxt.text = locked || visit ? "" : "+";
                setCardStars(stars, 0, 0);
            }

            showOpaque(frame);

            // Empty slots use star 1 only to size the spark settings below; their sparks end up
            // hidden.
            int starCard = has ? Mathf.Clamp(int.Parse(r["Star"].ToString()), 1, 6) : 1;

            // plain card → không hiện spark
            bool plainCard = has && UiNinjaCard.Plain(starCard, tierCard);

            // CardLv: cấp dưới icon ninja
            int lvCard = -1;
            // lvCard stays -1 for empty slots; a failed parse gives 0.
            if (has) int.TryParse(r["Lv"].ToString(), out lvCard);
            setCardLv(go.transform.Find("CardLv"), lvCard);

            Transform lockObj = go.transform.Find("ImageLock");
            if (lockObj != null) lockObj.gameObject.SetActive(locked);

            stripCards[i] = go.transform;

            // Empty slots still get one spark Image, so stripSparks[i] is never null for a built
            // card.
            int sparkCount = has ? UiNinjaCard.SparkCount(starCard, tierCard) : 1;

            UnityEngine.UI.Image[] sparks = new UnityEngine.UI.Image[sparkCount];
            Transform sparkSrc = go.transform.Find("ImageSpark1");
            for (int ci = 0; ci < sparks.Length; ci++)
            {
                // The first three sparks reuse ImageSpark1..3 from the template; extra ones are
                // clones of ImageSpark1. For example, 5 sparks → the three built-ins plus two
                // clones.
                Transform s = ci < 3 ? go.transform.Find("ImageSpark" + (ci + 1))
                    : Instantiate(sparkSrc.gameObject, go.transform).transform;   // quá 3: nhân bản thêm
                sparks[ci] = s.GetComponent<UnityEngine.UI.Image>();
                sparks[ci].sprite = getGlowSprite();
                sparks[ci].gameObject.SetActive(has && !plainCard);
            }
            // Built-in sparks beyond the needed count are hidden, e.g. one spark hides ImageSpark2
            // and ImageSpark3.
            for (int ci = sparks.Length; ci < 3; ci++)
                go.transform.Find("ImageSpark" + (ci + 1)).gameObject.SetActive(false);
            stripSparks[i] = sparks;
            // Colour and strength are read every frame by Update through
            // UiNinjaCard.AnimateSparks.
            stripSparkColor[i] = has ? UiNinjaCard.SparkColor(starCard, tierCard) : Color.white;
            stripSparkPower[i] = UiNinjaCard.SparkPower(starCard, tierCard);
            // A per-iteration copy, because a C# for loop shares one variable across iterations;
            // without it every card's closure would see the final value of i.
            int slotCaptured = i;
            // kéo card thả lên slot khác để hoán đổi
            if (has && !locked && !visit)
            {
                // Only filled, unlocked own slots can be dragged; the ScrollRect is passed so a
                // drag can be told apart from scrolling the strip.
                UiDragSwap drag = go.AddComponent<UiDragSwap>();
                drag.scroll = content.GetComponentInParent<UnityEngine.UI.ScrollRect>();
                drag.onDrop = delegate (UnityEngine.EventSystems.PointerEventData e) { dropCard(slotCaptured, e); };
            }
            // Tapping works on every card, including locked ones, which then show their unlock
            // level.
            go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate ()
            {
                showSlot(slotCaptured);
            });
        }

        rootAvatar.SetActive(false);
        // content rộng tới giữa card cuối + nửa card + 6
        RectTransform cRt = content.GetComponent<RectTransform>();
        float cardW = rootAvatar.GetComponent<RectTransform>().sizeDelta.x * (135f / 166.5f);   // thu nhỏ theo localScale của card
        // Content ends at the last card's position, plus half a card, plus 6: with 10 cards, (px +
        // 9 × step) + cardW / 2 + 6.
        cRt.sizeDelta = new Vector2((pen - step) + cardW * 0.5f + 6f, cRt.sizeDelta.y);
    }

    // ---------------- Bond 1-4: tên + mô tả; bond active tô màu BondActive ----------------
    private void showCombos(System.Data.DataRow row)
    {
        // The four bond rows are driven by parallel arrays; index 0..3 maps to the Bond1..Bond4
        // columns.
        TextMeshProUGUI[] txts = { txtCombo1, txtCombo2, txtCombo3, txtCombo4 };
        TextMeshProUGUI[] infos = { txtComboInfo1, txtComboInfo2, txtComboInfo3, txtComboInfo4 };
        TextMeshProUGUI[] infosVi = { txtComboInfo1Vi, txtComboInfo2Vi, txtComboInfo3Vi, txtComboInfo4Vi };
        string[] nameCols = { "Bond1Name", "Bond2Name", "Bond3Name", "Bond4Name" };
        string[] infoCols = { "Bond1Info", "Bond2Info", "Bond3Info", "Bond4Info" };
        string[] activeCols = { "Bond1Active", "Bond2Active", "Bond3Active", "Bond4Active" };

        // The scene's text colours are captured on the first call, before any row is recoloured,
        // so inactive bonds can return to them.
        if (comboDefaultColor == null)
        {
            comboDefaultColor = new Color[txts.Length];
            comboInfoDefaultColor = new Color[txts.Length];
            for (int i = 0; i < txts.Length; i++)
            {
                comboDefaultColor[i] = txts[i].color;
                comboInfoDefaultColor[i] = infos[i].color;
            }
        }

        bool vi = Lang.IsVietnamese;
        for (int i = 0; i < txts.Length; i++)
        {
            // The language decides which info text is visible; both are filled anyway.
            if (infos[i] != null) infos[i].gameObject.SetActive(!vi);
            if (infosVi[i] != null) infosVi[i].gameObject.SetActive(vi);
            // A null row or an empty bond name clears all three texts but keeps the colours from
            // the last filled row.
            if (row != null && row[nameCols[i]] != System.DBNull.Value)
            {
                txts[i].text = Lang.D("bond", row[nameCols[i]].ToString());
                // English info is highlighted as stored; the Vietnamese text is the same column
                // translated through Lang.D's "bond_info" section, then highlighted.
                infos[i].text = highlight(row[infoCols[i]] != System.DBNull.Value
                    ? row[infoCols[i]].ToString() : "");
                if (infosVi[i] != null) infosVi[i].text = highlight(row[infoCols[i]] != System.DBNull.Value
                    ? Lang.D("bond_info", row[infoCols[i]].ToString()) : "");
                // A bond is active only when the column prints as "True", as a boolean true does.
                bool act = row[activeCols[i]] != System.DBNull.Value && row[activeCols[i]].ToString() == "True";
                txts[i].color = act ? BondActive : comboDefaultColor[i];
                Color c = act ? BondActive : comboInfoDefaultColor[i];
                infos[i].color = c;
                if (infosVi[i] != null) infosVi[i].color = c;
            }
            else
            {
                txts[i].text = ""; infos[i].text = ""; if (infosVi[i] != null) infosVi[i].text = "";
            }
        }
        // Layout runs after the texts are set, because the grouped layout clears the titles again.
        layoutBondGroups(row, txts, infos, infosVi);
    }

    private Color[] comboDefaultColor;
    private Color[] comboInfoDefaultColor;

    // Bond rows are sorted by type and grouped under a header
    // (Deploy together / Equipment / Tailed Beast).
    private const float BondRowPitch = 52f;
    private const float BondRowH = 48f;
    private const float BondHeaderH = 26f;
    private float[] bondInfoX;     // per-slot info x and width
    private float[] bondInfoW;
    /// <summary>
    /// One header per row position, indexed by the row's sorted position, not by bond number.
    /// </summary>
    private TMPro.TextMeshProUGUI[] bondGroupHeaders;
    /// <summary>
    /// The original y of each bond title, captured once; grouped layout always starts from
    /// bondBaseY[0].
    /// </summary>
    private float[] bondBaseY;
    private const float BondInfoWidth = 584f;

    /// <summary>
    /// Types other than 1..3, including 0 for a null type, give "", so such rows get no header.
    /// </summary>
    private static string bondGroupTitle(int type)
    {
        switch (type)
        {
            case 3: return Lang.T("Tailed Beast");
            case 2: return Lang.T("Equipment");
            case 1: return Lang.T("Deploy together");
        }
        return "";
    }

    // slot mở nhưng chưa có ninja: list ninja còn trống để chọn nhanh
    private System.Collections.IEnumerator showEmptyNinjaList(int slot)
    {
        // Title and "none" message are reset before the possibly slow fetch.
        if (txtEmptyNinjaNone != null) txtEmptyNinjaNone.gameObject.SetActive(false);
        Transform ttl = panelEmptyNinja.transform.Find("TextEmptyNinjaTitle");
        if (ttl != null) ttl.GetComponent<TMPro.TextMeshProUGUI>().text = Lang.T("Choose a ninja");

        // The free list is fetched only once and then reused from dtFreeNinja until a reload
        // clears it.
        if (dtFreeNinja == null)
        {
            System.Data.DataTable dt = null;
            yield return ConnectSv.Connect.Exec3(
                "EXECUTE dbo.P3TeamNinjaList", delegate (System.Data.DataTable r) { dt = r; });
            // If the user moved to another slot during the fetch, the result is dropped without
            // being cached.
            if (slot != currentSlot) yield break;
            dtFreeNinja = dt;
        }

        int placed = 0;
        // placed is set by buildNinjaGrid's callback when it finishes; with templateInContent
        // false, every child of the content is cleared first.
        yield return buildNinjaGrid(contentEmptyNinja, dtFreeNinja, false, delegate (int n) { placed = n; });
        if (slot != currentSlot) yield break;

        if (txtEmptyNinjaNone != null)
        {
            txtEmptyNinjaNone.text = Lang.T("No ninja available");
            // The "No ninja available" text shows only when no cards were placed.
            txtEmptyNinjaNone.gameObject.SetActive(placed == 0);
        }
        emptyListCo = null;
    }

    /// <summary>
    /// Two layouts. If the row has a Bond1Type column, named bonds are sorted by type under group
    /// headers, with widened info texts. Otherwise only the info texts' original x and width are
    /// restored.
    /// </summary>
    private void layoutBondGroups(System.Data.DataRow row, TMPro.TextMeshProUGUI[] titles,
        TMPro.TextMeshProUGUI[] infos, TMPro.TextMeshProUGUI[] infosVi)
    {
        int n = titles.Length;
        // The first call captures the scene positions and makes the headers by cloning the first
        // title, so it must run before any row has been moved.
        if (bondBaseY == null)
        {
            bondBaseY = new float[n];
            bondInfoX = new float[n];
            bondInfoW = new float[n];
            for (int i = 0; i < n; i++)
            {
                bondBaseY[i] = ((RectTransform)titles[i].transform).anchoredPosition.y;
                RectTransform ir = (RectTransform)infos[i].transform;
                bondInfoX[i] = ir.anchoredPosition.x;
                bondInfoW[i] = ir.sizeDelta.x;
            }
            // group header rows (Equipment / Deploy together / Tailed Beast)
            bondGroupHeaders = new TMPro.TextMeshProUGUI[n];
            for (int i = 0; i < n; i++)
            {
                TMPro.TextMeshProUGUI h = Instantiate(titles[0], titles[0].transform.parent);
                h.name = "TextBondGroup" + (i + 1);
                h.alignment = TMPro.TextAlignmentOptions.MidlineLeft;
                h.enableAutoSizing = false;
                h.fontSize = 30f;
                h.fontStyle = TMPro.FontStyles.Bold;
                // No outline on the parchment background; otherwise a thin dark outline around
                // gold text.
                h.outlineWidth = bondHeaderOnPaper ? 0f : 0.25f;
                h.outlineColor = new Color32(0x46, 0x1E, 0x05, 255);
                h.overflowMode = TMPro.TextOverflowModes.Overflow;
                h.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                h.color = bondHeaderOnPaper ? UiPalette.Wood : new Color(1f, 0.9f, 0.35f, 1f);   // paper → dark wood, else gold
                h.raycastTarget = false;
                ((RectTransform)h.transform).sizeDelta = new Vector2(BondInfoWidth, 30f);
                h.gameObject.SetActive(false);
                bondGroupHeaders[i] = h;
            }
        }
        // Every header is hidden first and then re-shown only where a group starts.
        for (int i = 0; i < n; i++) bondGroupHeaders[i].gameObject.SetActive(false);

        bool wide = row != null && row.Table.Columns.Contains("Bond1Type");
        for (int i = 0; i < n; i++) setBondInfoWide(infos[i], infosVi[i], i, wide);
        if (!wide) return;

        int[] slotType = new int[n];
        List<int> slots = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // Bonds without a name are skipped entirely, so they are neither sorted nor moved.
            if (row["Bond" + (i + 1) + "Name"] == System.DBNull.Value) continue;
            object t = row["Bond" + (i + 1) + "Type"];
            // A null type counts as 0, so such rows sort first and get no header.
            slotType[i] = t != System.DBNull.Value ? System.Convert.ToInt32(t) : 0;
            slots.Add(i);
        }
        // Sorted by type, then by original bond index. Example: types [2,1,2,0] for bonds 1..4 →
        // bond4 (0), bond2 (1), bond1 (2), bond3 (2).
        slots.Sort(delegate (int a, int b)
        { return slotType[a] != slotType[b] ? slotType[a].CompareTo(slotType[b]) : a.CompareTo(b); });

        // Starts at int.MinValue so the first row always opens a group.
        int groupOf = int.MinValue;
        int headers = 0;
        for (int r = 0; r < slots.Count; r++)
        {
            int i = slots[r];
            bool newGroup = slotType[i] != groupOf;
            groupOf = slotType[i];
            string title = newGroup ? bondGroupTitle(slotType[i]) : "";
            if (title != "") headers++;
            // Each row drops one pitch per row plus one header height per header so far. Example
            // with types 1, 1, 2: y = base − 26, base − 78, base − 156.
            float y = bondBaseY[0] - BondRowPitch * r - BondHeaderH * headers;
            // Every named row loses its title text in this layout, not only the first row of each
            // group.
            titles[i].text = "";                 // replaced by the group header row
            moveBondRow(titles[i], infos[i], infosVi[i], i, y);
            if (title != "")
            {
                // The header index is the sorted position r, so up to n headers never share one
                // object.
                TMPro.TextMeshProUGUI h = bondGroupHeaders[r];
                h.text = title;
                // header sits above the row
                ((RectTransform)h.transform).anchoredPosition = new Vector2(0, (y + 24f) + BondHeaderH / 2f);
                h.gameObject.SetActive(true);
            }
        }
    }

    // grouped layout: info widens to BondInfoWidth at x=0; otherwise original x/width
    private void setBondInfoWide(TMPro.TextMeshProUGUI info, TMPro.TextMeshProUGUI infoVi, int i, bool wide)
    {
        // Wide layout example: an info text at x 120, width 400 becomes x 0, width 584; non-wide
        // restores 120 and 400 from the captured arrays.
        foreach (TMPro.TextMeshProUGUI t in new TMPro.TextMeshProUGUI[] { info, infoVi })
        {
            if (t == null) continue;
            RectTransform rt = (RectTransform)t.transform;
            rt.anchoredPosition = new Vector2(wide ? 0f : bondInfoX[i], rt.anchoredPosition.y);
            rt.sizeDelta = new Vector2(wide ? BondInfoWidth : bondInfoW[i], rt.sizeDelta.y);
        }
    }

    private void moveBondRow(TMPro.TextMeshProUGUI title, TMPro.TextMeshProUGUI info,
        TMPro.TextMeshProUGUI infoVi, int i, float y)
    {
        // Moves the optional RowBond background, the title and both info texts to the same y,
        // keeping each x; the background is also set to BondRowH tall.
        Transform parent = title.transform.parent;
        Transform row = parent.Find("RowBond" + (i + 1));
        if (row != null)
        {
            RectTransform rr = (RectTransform)row;
            rr.sizeDelta = new Vector2(rr.sizeDelta.x, BondRowH);
        }
        foreach (Transform t in new Transform[] { row, title.transform,
            info != null ? info.transform : null, infoVi != null ? infoVi.transform : null })
        {
            if (t == null) continue;
            RectTransform rt = (RectTransform)t;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
        }
    }

    // mode 1=ninja, 2=vũ khí, 3=giáp
    private int slotActionMode = 0;
    private const float SlotActionHeight2 = 150f;   // ninja
    private const float SlotActionHeight3 = 210f;   // trang bị (+ btnUnequip)
    /// <summary>
    /// Shared by both pickers, so only one grid is built at a time; both clear it in a finally
    /// block.
    /// </summary>
    private bool isBuildingPicker = false;

    private void showSlotAction(int mode, RectTransform anchor)
    {
        // The mode is kept so the panel's buttons know whether they act on the ninja, the weapon
        // or the armor.
        slotActionMode = mode;
        RectTransform rt = panelSlotAction.GetComponent<RectTransform>();
        // Placed 80 units left of the tapped element, in world position.
        rt.position = anchor.position + new Vector3(-80f, 0, 0);
        panelSlotAction.SetActive(true);
        if (panelSlotActionCatcher != null) panelSlotActionCatcher.SetActive(true);

        // Equipment modes show Unequip, use the taller panel, and put Switch at y 60 and Upgrade
        // at 0; ninja mode uses the shorter panel with buttons at +40 and −40.
        bool pair = mode == 2 || mode == 3;                  // trang bị: thêm btnUnequip + xếp chồng
        btnUnequip.gameObject.SetActive(pair);
        rt.sizeDelta = new Vector2(rt.sizeDelta.x, pair ? SlotActionHeight3 : SlotActionHeight2);
        ((RectTransform)btnSwitch.transform).anchoredPosition = new Vector2(0f, pair ? 60f : 40f);
        ((RectTransform)btnGotoUpgrade.transform).anchoredPosition = new Vector2(0f, pair ? 0f : -40f);

        // ninja Lv đỉnh → nút dưới đổi "Nâng cấp" thành "Đột phá"
        TextMeshProUGUI label = btnGotoUpgrade.GetComponentInChildren<TextMeshProUGUI>(true);
        // Equipment modes always read Upgrade, because only mode 1 can be max.
        bool max = mode == 1 && isMaxLvNinja(findRow(currentSlot));
        if (label != null) label.text = Lang.T(max ? "Ascend" : "Upgrade");
        Sprite ic = max ? spAscend : spUpgrade;
        Transform icon = btnGotoUpgrade.transform.Find("Icon");
        if (ic != null && icon != null) icon.GetComponent<UnityEngine.UI.Image>().sprite = ic;
    }

    // ninja Lv >= 60 và >= 5 sao → Đột phá; còn lại Nâng cấp
    private bool isMaxLvNinja(System.Data.DataRow row)
    {
        // For example, Lv 60 at 4 stars still upgrades, Lv 60 at 5 stars ascends, and values that
        // fail to parse count as not max.
        int lv, star;
        return row != null && row["NinjaId"] != System.DBNull.Value
            && int.TryParse(row["Lv"].ToString(), out lv) && lv >= 60
            && int.TryParse(row["Star"].ToString(), out star) && star >= 5;
    }

    private void hideSlotAction()
    {
        // Reset to 0 so a late button click with the panel closed does nothing.
        slotActionMode = 0;
        panelSlotAction.SetActive(false);
        if (panelSlotActionCatcher != null) panelSlotActionCatcher.SetActive(false);
    }

    // ---------------- Hiển thị 1 slot ----------------
    private void showSlot(int slot)
    {
        // currentSlot is set first; pickers, equipment handlers and gotoPotential all act on it
        // afterwards.
        currentSlot = slot;
        txtSlot.text = slot + "/" + MainSlotCount;
        // Popups that belong to the previous slot are closed.
        panelSkillInfo.SetActive(false);
        hideSlotAction();

        System.Data.DataRow row = findRow(slot);
        currentRow = row;
        bool has = row != null && row["NinjaId"] != System.DBNull.Value;

        if (has)
        {
            imgPortrait.sprite = ScrCommon.LoadSprite("Images/" + row["NinjaImg"].ToString());
            imgPortrait.enabled = true;
            // txtName must be set before showLv, which may append the level to it.
            txtName.text = Lang.Ninja(row["NinjaName"].ToString());
            txtLv.text = Lang.T("Lv ") + row["Lv"].ToString();
            int lv; int.TryParse(row["Lv"].ToString(), out lv);
            txtAtk.text = Convert.ToInt64(row["TotalAtk"]).ToString("N0");
            txtDef.text = Convert.ToInt64(row["TotalDef"]).ToString("N0");
            imgAttribute.sprite = ScrCommon.LoadAttributeSprite(row);
            imgAttribute.enabled = true;
            int tier = 0;
            if (row.Table.Columns.Contains("Tier") && row["Tier"] != System.DBNull.Value) int.TryParse(row["Tier"].ToString(), out tier);
            showDetailStars(int.Parse(row["Star"].ToString()), tier);
            int ascend; int.TryParse(row["Ascend"].ToString(), out ascend);
            // The numeric "+N" text is used only when the orbit could not be created.
            txtAscend.text = ascendOrbit != null ? "" : (ascend > 0 ? "+" + ascend : "");
            setAscendIcons(ascend);
            int ringTier; int.TryParse(row["Tier"].ToString(), out ringTier);
            showLv(lv);
            txtSub.text = "";  // power hiện ở txtPower với icon
            imgHalo.color = haloColor(int.Parse(row["Star"].ToString()));
            if (rarityRing != null) rarityRing.SetRarity(int.Parse(row["Star"].ToString()), ringTier);
            // The halo shows only when there is no rune ring or the ring reports inactive, so the
            // two are not drawn together.
            imgHalo.enabled = rarityRing == null || !rarityRing.Active;
        }
        else
        {
            imgPortrait.sprite = spEmptyPortrait;
            imgPortrait.enabled = true;
            // The unlock level comes from ScrMain.slotUnlockLv, indexed by slot number; it is 0
            // when that table is missing.
            int unl = ScrMain.slotUnlockLv != null && slot >= 1
                && slot <= MainSlotCount ? ScrMain.slotUnlockLv[slot] : 0;
            // The name line doubles as the unlock hint on locked slots and stays blank on open
            // empty ones.
            txtName.text = isSlotLocked(slot) ? Lang.T("Unlock at Level ") + unl : "";
            txtLv.text = ""; txtAtk.text = ""; txtDef.text = "";
            imgAttribute.enabled = false;
            showDetailStars(0, 0);
            txtAscend.text = "";
            setAscendIcons(0);
            txtSub.text = "";
            rootLv.SetActive(false);
            imgHalo.enabled = false;
            if (rarityRing != null) rarityRing.SetRarity(0, 0);
        }

        // lore: hiện bản EN hoặc VI theo ngôn ngữ
        bool vi = Lang.IsVietnamese;
        txtLore.gameObject.SetActive(!vi);
        if (txtLoreVi != null) txtLoreVi.gameObject.SetActive(vi);
        txtLore.text = has ? loreOf(slot) : "";
        if (txtLoreVi != null) txtLoreVi.text = has ? loreViOf(slot) : "";

        // Scrolls the strip to the slot and records it for the pulse in Update.
        updateStrip(slot);

        if (panelStats != null) panelStats.SetActive(has);
        // Passes -1 in visit mode, so the ninja power line stays empty there.
        setPower(slot, powerOf(slot), has);
        if (visit)
        {
            txtTotalPower.text = visitName;
            if (iconTotalPower != null) iconTotalPower.gameObject.SetActive(false);
        }
        else
        {
            long totalPower = powerOf(0);  // sql sets Slot=0 for team total row
            // For example 12345 → "12,345" next to the icon, or the translated "Team Power " label
            // plus the number without an icon; -1 leaves it empty.
            txtTotalPower.text = totalPower >= 0 ? (iconTotalPower != null ? "" : Lang.T("Team Power ")) + totalPower.ToString("N0") : "";
            placeIcon(txtTotalPower, iconTotalPower);
        }

        // ---------------- tên + icon skill ----------------
        setSkillTag(txtTagSkill1, row, "Skill1Name");
        setSkillTag(txtTagSkill2, row, "Skill2Name");
        setSkill(imgSkill1, imgSkill1Tier, glowSkill1, row, "Skill1Img", "Skill1TierImg", "Skill1Tier");
        setSkill(imgSkill2, imgSkill2Tier, glowSkill2, row, "Skill2Img", "Skill2TierImg", "Skill2Tier");

        // Stone is offered only for filled slots on one's own team.
        btnStone.gameObject.SetActive(has && !visit);
        btnEquipAtk.gameObject.SetActive(has);
        btnEquipDef.gameObject.SetActive(has);
        slotEquipAtk.gameObject.SetActive(has);
        slotEquipDef.gameObject.SetActive(has);
        // border khung trang bị tắt cùng slot trống
        if (imgEquipAtkBorder != null) imgEquipAtkBorder.SetActive(has);
        if (imgEquipDefBorder != null) imgEquipDefBorder.SetActive(has);
        // hasNinja is passed as has && !visit, so the empty-equipment hints never show while
        // visiting.
        setEquip(btnEquipAtk, txtEquipAtkLv, imgEquipAtkHint, glowEquipAtk, slotEquipAtk, iconEquipAtk, spEmptyWeapon, has && !visit, row, "EquipAtkId", "EquipAtkImg", "EquipAtkLv", "EquipAtkStar");
        setEquip(btnEquipDef, txtEquipDefLv, imgEquipDefHint, glowEquipDef, slotEquipDef, iconEquipDef, spEmptyArmor, has && !visit, row, "EquipDefId", "EquipDefImg", "EquipDefLv", "EquipDefStar");

        // Bond + tab Skill
        showCombos(row);
        showSkillRows(row);

        // slot mở nhưng chưa có ninja: tắt board, hiện list ninja trống (dtFreeNinja)
        bool emptyOpen = !has && !isSlotLocked(slot) && !visit;
        // The board background is hidden while the free ninja list covers the panel.
        if (imgBoard != null) imgBoard.enabled = !emptyOpen;

        // Any list still loading for the previous slot is stopped before a new one may start.
        if (emptyListCo != null) { StopCoroutine(emptyListCo); emptyListCo = null; }
        if (panelEmptyNinja != null)
        {
            panelEmptyNinja.SetActive(emptyOpen);
            if (emptyOpen) emptyListCo = StartCoroutine(showEmptyNinjaList(slot));
        }
    }

    private void showSkillInfo(int skillNum)
    {
        // Uses currentRow, so it reflects the slot last shown. Without English info nothing opens,
        // even if the Vietnamese column has text. Both texts are shown raw, without highlight.
        if (currentRow == null) return;
        string infoCol = skillNum == 1 ? "Skill1Info" : "Skill2Info";
        string infoViCol = skillNum == 1 ? "Skill1InfoVi" : "Skill2InfoVi";

        if (currentRow[infoCol] == System.DBNull.Value) return;

        bool vi = Lang.IsVietnamese;
        if (txtSkillInfo != null) txtSkillInfo.gameObject.SetActive(!vi);
        if (txtSkillInfoVi != null) txtSkillInfoVi.gameObject.SetActive(vi);
        if (txtSkillInfo != null)
            txtSkillInfo.text = currentRow[infoCol].ToString();              // EN column
        if (txtSkillInfoVi != null)
            txtSkillInfoVi.text = currentRow[infoViCol] != System.DBNull.Value
                ? currentRow[infoViCol].ToString() : "";                       // VI column

        // popup đặt cạnh icon skill vừa tap
        Transform anchorSlot = (skillNum == 1 ? imgSkill1 : imgSkill2).transform;
        // The box goes 70 units to the right of the tapped icon, in world position.
        rectSkillInfoBox.position = anchorSlot.position + new Vector3(70, 0, 0);
        panelSkillInfo.SetActive(true);
    }

    // nhãn tên kỹ năng dưới icon skill: ẩn cả hàng cha khi không có skill
    private static void setSkillTag(TextMeshProUGUI txt, System.Data.DataRow row, string nameCol)
    {
        // Hides the whole parent row, not just the label, when there is no skill.
        bool has = row != null && row[nameCol] != System.DBNull.Value;
        txt.text = has ? Lang.D("skill", row[nameCol].ToString()) : "";
        txt.transform.parent.gameObject.SetActive(has);
    }

    // glow dưới icon skill (sibling ngay trước icon, cùng anchor), ẩn tới khi setSkill
    private UiRarityGlow makeSkillGlow(UnityEngine.UI.Image icon)
    {
        // The glow is inserted at the icon's sibling index, which pushes the icon one place later
        // so the glow draws underneath. It copies anchors, pivot and position but uses a fixed 116
        // size.
        GameObject go = new GameObject(icon.name + "Glow", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        RectTransform rt = go.GetComponent<RectTransform>();
        RectTransform ir = icon.rectTransform;
        rt.SetParent(ir.parent, false);
        rt.SetSiblingIndex(ir.GetSiblingIndex());
        rt.anchorMin = ir.anchorMin; rt.anchorMax = ir.anchorMax; rt.pivot = ir.pivot;
        rt.anchoredPosition = ir.anchoredPosition;
        rt.sizeDelta = new Vector2(116f, 116f);
        UnityEngine.UI.Image gi = go.GetComponent<UnityEngine.UI.Image>();
        gi.sprite = spEmptyEquip;
        gi.raycastTarget = false;
        go.SetActive(false);
        return go.AddComponent<UiRarityGlow>();
    }

    // icon + tier skill; glow theo tier (màu + số spark); không có skill → ẩn
    private void setSkill(UnityEngine.UI.Image img, UnityEngine.UI.Image imgTier, UiRarityGlow glow,
        System.Data.DataRow row, string imgCol, string tierImgCol, string tierCol)
    {
        // Missing skill art falls back to spSkillDefault; tier art has no fallback.
        if (row != null && row[imgCol] != System.DBNull.Value)
        {
            Sprite sp = ScrCommon.LoadSprite("Images/" + row[imgCol].ToString());
            img.sprite = sp != null ? sp : spSkillDefault;
            showOpaque(img);
            Sprite spt = ScrCommon.LoadSprite("Images/" + row[tierImgCol].ToString());
            imgTier.sprite = spt;
            showOpaque(imgTier);

            // Tier is an optional column; an empty string goes to UiRarityGlow when it is absent.
            string tierStr = row.Table.Columns.Contains(tierCol) && row[tierCol] != System.DBNull.Value
                ? row[tierCol].ToString() : "";
            glow.Setup(UiRarityGlow.TierColor(tierStr), 2, getGlowSprite(), UiRarityGlow.TierSparks(tierStr));
        }
        else
        {
            // Disables both images instead of hiding the object, so showOpaque can bring them
            // back.
            img.enabled = false;
            imgTier.enabled = false;
            glow.Hide();
        }
    }

    // glow full-bleed quanh icon trang bị
    private UiRarityGlow makeEquipGlow(UnityEngine.UI.Image icon)
    {
        // As a child of the IconMask it is clipped to the disc like the icon, and since it is
        // added after Icon it draws over it.
        GameObject go = new GameObject("EquipGlow", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(icon.transform.parent, false);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;   // full-bleed khung visual
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        UnityEngine.UI.Image gi = go.GetComponent<UnityEngine.UI.Image>();
        gi.sprite = spEmptyEquip;
        gi.raycastTarget = false;
        go.SetActive(false);
        return go.AddComponent<UiRarityGlow>();
    }

    // shadow nhẹ dưới ô trang bị
    private void addSlotShadow(UnityEngine.UI.Image slot)
    {
        // A shadow 5 units straight down at 55% black.
        UnityEngine.UI.Shadow sh = slot.gameObject.AddComponent<UnityEngine.UI.Shadow>();
        sh.effectColor = new Color(0f, 0f, 0f, 0.55f);
        sh.effectDistance = new Vector2(0f, -5f);
    }

    // icon trang bị trong mask tròn: IconMask (sibling của btn, cùng rect) chứa Icon full;
    // ảnh của btn chuyển trong suốt
    private UnityEngine.UI.Image makeRoundIcon(UnityEngine.UI.Button btn)
    {
        // The mask copies the button's anchors, pivot, position and size, and takes the button's
        // sibling index so it draws just below the button. The button's own image turns clear so
        // only the masked icon shows, and showMaskGraphic false hides the disc itself.
        RectTransform hostRt = (RectTransform)btn.transform;
        GameObject maskGo = new GameObject("IconMask", typeof(RectTransform),
            typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Mask));
        RectTransform crtMask = (RectTransform)maskGo.transform;
        crtMask.SetParent(hostRt.parent, false);            // sibling của btn
        crtMask.anchorMin = hostRt.anchorMin; crtMask.anchorMax = hostRt.anchorMax; crtMask.pivot = hostRt.pivot;
        crtMask.anchoredPosition = hostRt.anchoredPosition; crtMask.sizeDelta = hostRt.sizeDelta;
        UnityEngine.UI.Image mask = maskGo.GetComponent<UnityEngine.UI.Image>();
        mask.sprite = UiShapes.Disc();
        mask.raycastTarget = false;
        maskGo.GetComponent<UnityEngine.UI.Mask>().showMaskGraphic = false;
        crtMask.SetSiblingIndex(hostRt.GetSiblingIndex());
        GameObject io = new GameObject("Icon", typeof(RectTransform), typeof(UnityEngine.UI.Image));
        RectTransform crt = (RectTransform)io.transform;
        crt.SetParent(crtMask, false);
        crt.anchorMin = Vector2.zero; crt.anchorMax = Vector2.one;   // fill mask box
        crt.offsetMin = crt.offsetMax = Vector2.zero;
        UnityEngine.UI.Image img = io.GetComponent<UnityEngine.UI.Image>();
        img.raycastTarget = false;
        btn.GetComponent<UnityEngine.UI.Image>().color = Color.clear;
        return img;
    }

    private void setEquip(UnityEngine.UI.Button btn, TextMeshProUGUI txtLvEquip, GameObject hint,
        UiRarityGlow glow, UnityEngine.UI.Image slot, UnityEngine.UI.Image icon, Sprite spEmpty, bool hasNinja,
        System.Data.DataRow row, string idCol, string imgCol, string lvCol, string starCol)
    {
        UnityEngine.UI.Image img = icon;
        ((RectTransform)icon.transform.parent).gameObject.SetActive(btn.gameObject.activeSelf);
        bool has = row != null && row[idCol] != System.DBNull.Value;
        if (has)
        {
            img.sprite = ScrCommon.LoadSprite("Images/" + row[imgCol].ToString());
            // A sprite that fails to load hides the image instead of drawing a blank.
            img.enabled = img.sprite != null;
            txtLvEquip.text = Lang.T("Lv ") + row[lvCol].ToString();
        }
        else
        {
            // Uses the per-type empty sprite (weapon or armor), falling back to the generic empty
            // one.
            img.sprite = spEmpty != null ? spEmpty : spEmptyEquip;
            img.enabled = img.sprite != null;
            txtLvEquip.text = "";
        }
        // màu khung theo sao trang bị
        int star = 0;
        if (has && starCol != null && row.Table.Columns.Contains(starCol) && row[starCol] != System.DBNull.Value)
            int.TryParse(row[starCol].ToString(), out star);
        slot.color = has ? ScrCommon.StarColor(star) : EmptySlotBorder;
        // Expects a "Fill" child inside the slot frame; filled slots get a dark fill, empty ones a
        // light parchment fill.
        slot.transform.Find("Fill").GetComponent<UnityEngine.UI.Image>().color = has ? FilledSlotFill : EmptySlotFill;
        // glow theo sao + band Lv; slot trống → tắt
        if (glow != null)
        {
            if (has)
            {
                // Star defaults to 1 when absent. Sparks are 1 up to 3 stars, then star − 2: 4★ →
                // 2, 5★ → 3, 6★ → 4.
                int st = 1, lv = 0;
                if (starCol != null && row.Table.Columns.Contains(starCol) && row[starCol] != System.DBNull.Value)
                    int.TryParse(row[starCol].ToString(), out st);
                if (row[lvCol] != System.DBNull.Value) int.TryParse(row[lvCol].ToString(), out lv);
                st = Mathf.Clamp(st, 1, 6); int sparks = st <= 3 ? 1 : st - 2;
                glow.Setup(UiRarityGlow.StarColor(st), UiRarityGlow.LvBand(lv), getGlowSprite(),
                    sparks);
            }
            else { glow.Stop(RingOff); glow.gameObject.SetActive(false); }
        }
        // hint chỉ hiện khi có ninja mà slot chưa có đồ
        if (hint != null) hint.SetActive(hasNinja && !has);
    }

    // ---------------- Picker Trang bị ----------------
    private IEnumerator openEquipPicker(int equipSlotType)
    {
        // There are three guards (a build already running, the panel already open, a locked slot),
        // and the slot must hold a ninja; the finally clears isBuildingPicker even if the body
        // throws.
        if (isBuildingPicker) yield break;
        if (panelEquipPicker.activeSelf) yield break;
        if (isSlotLocked(currentSlot)) { yield return notice(Lang.T("Slot locked!")); yield break; }
        System.Data.DataRow row = findRow(currentSlot);
        if (row == null || row["NinjaId"] == System.DBNull.Value) yield break;
        isBuildingPicker = true;
        try
        {
        // Recorded before the fetch so that taps on the new tiles reach applyEquip with the right
        // slot.
        editingEquipSlot = equipSlotType;

        System.Data.DataTable dtEquip = null;
        // 1 asks for weapons, 2 for armor.
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3TeamEquipList @EquipType = " + equipSlotType,
            delegate (System.Data.DataTable dt) { dtEquip = dt; });

        // Xoa item cu (giu template o index 0)
        for (int i = contentEquip.childCount - 1; i >= 1; i--)
            Destroy(contentEquip.GetChild(i).gameObject);

        // The template is hidden and kept at index 0 for the next build.
        rootEquipItem.SetActive(false);

        // Luoi căn giữa 3 cột theo bề rộng thật của panel trong scene
        RectTransform rtRoot = rootEquipItem.GetComponent<RectTransform>();
        float itemScale = UiPickerSkin.Fit(contentEquip.GetComponent<RectTransform>(), rtRoot, 3);
        float dx = rtRoot.sizeDelta.x * itemScale + 0f;
        float dy = rtRoot.sizeDelta.y * itemScale + 0f;
        // x0 centres three columns in the content width and adds the pivot offset: content 900,
        // item 280 at scale 1, pivot 0.5 → (900 − 840) / 2 + 140 = 170.
        float x0 = (contentEquip.GetComponent<RectTransform>().rect.width - 3 * dx) / 2f + rtRoot.sizeDelta.x * itemScale * rtRoot.pivot.x;
        float y0 = rtRoot.anchoredPosition.y;

        float x = x0, y = y0;
        int col = 0;
        int countThisFrame = 0;
        int placedCount = 0;

        if (dtEquip != null)
        {
            // The predicate is true for items not already equipped (IsEquip null or not "True");
            // each group gets one tile with a count badge.
            foreach (UiPickerGroup.Group eg in UiPickerGroup.Build(dtEquip,
                delegate(System.Data.DataRow r) { return r["IsEquip"] == System.DBNull.Value || r["IsEquip"].ToString() != "True"; },
                "Img", "Star", "Lv"))
            {
                System.Data.DataRow r = eg.row;
                GameObject go = Instantiate(rootEquipItem);
                go.transform.SetParent(contentEquip, false);
                go.SetActive(true);
                go.transform.localScale = Vector3.one * itemScale;
                UiPickerGroup.Badge(go.transform, eg.count, 0, 1f);
                go.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);

                int star = r.Table.Columns.Contains("Star") && r["Star"] != System.DBNull.Value ? int.Parse(r["Star"].ToString()) : 0;

                UnityEngine.UI.Image img = go.transform.Find("ImageIcon").GetComponent<UnityEngine.UI.Image>();
                img.sprite = ScrCommon.LoadSprite("Images/" + r["Img"].ToString());
                // khung theo sao
                UiCardSparks.ApplyFrame(img, Mathf.Max(star, 1), 0, false, null, false);

                TextMeshProUGUI txtLvName = go.transform.Find("TextName").GetComponent<TextMeshProUGUI>();
                // A gold bold "Lv.N" line sits above the item name.
                txtLvName.text = "<b><color=#f3c14a>Lv." + r["Lv"].ToString() + "</color></b>\n" + ScrCommon.NameOf(r);
                txtLvName.color = Color.white;

                // Each tile captures its own id; a tap applies that item to editingEquipSlot for
                // currentSlot.
                int equipIdCaptured = int.Parse(r["Id"].ToString());
                go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate ()
                {
                    StartCoroutine(applyEquip(equipIdCaptured));
                });

                placedCount++;
                col++;
                // After every third tile the next row starts at x0, one dy lower.
                if (col >= 3) { col = 0; x = x0; y -= dy; }
                else { x += dx; }

                countThisFrame++;
                // Yields a frame after every 12 tiles to spread instantiation across frames.
                if (countThisFrame >= 12) { countThisFrame = 0; yield return null; }
            }
        }

        RectTransform crt = contentEquip.GetComponent<RectTransform>();
        float itemH = rtRoot.sizeDelta.y * itemScale;
        int rows = Mathf.CeilToInt(placedCount / (float)3);
        // Height fits all rows plus 30: 7 items → 3 rows → 2 × dy + itemH + 30; no items → 0.
        crt.sizeDelta = new Vector2(crt.sizeDelta.x, placedCount > 0 ? (rows - 1) * dy + itemH + 30f : 0);

        UnityEngine.UI.ScrollRect scroll = contentEquip.GetComponentInParent<UnityEngine.UI.ScrollRect>();
        // Each open starts scrolled to the top.
        if (scroll != null) scroll.verticalNormalizedPosition = 1f;

        panelEquipPicker.SetActive(true);
        }
        finally { isBuildingPicker = false; }
    }

    private IEnumerator applyEquip(int equipId)
    {
        // Result codes 2, 3 and 4 get specific notices; any other non-"1" result shows "Failed!"
        // and leaves the picker open.
        string result = "0";
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1TeamSetEquip @Slot = " + currentSlot + ", @EquipSlot = " + editingEquipSlot + ", @EquipId = " + equipId,
            delegate (string r) { result = r; });

        if (result != "1")
        {
            StartCoroutine(notice(Lang.T(result == "2" ? "Already in another slot!" : result == "3" ? "Wrong equip type!" : result == "4" ? "Slot locked!" : "Failed!")));
            yield break;
        }

        // On success the picker closes and all tables reload before the slot is redrawn; the strip
        // is not rebuilt.
        panelEquipPicker.SetActive(false);
        yield return getData();
        showSlot(currentSlot);
    }

    // ---------------- Picker Ninja (empty portrait + slot action + drag-swap) ----------------
    public void OnPortraitTap()
    {
        if (visit) return;   // view-only: ngăn mở ninja picker / ninja-action panel
        // A filled slot opens the ninja action panel (mode 1); an open empty slot opens the ninja
        // picker.
        if (isSlotLocked(currentSlot)) { StartCoroutine(notice(Lang.T("Slot locked!"))); return; }
        System.Data.DataRow row = findRow(currentSlot);
        if (row != null && row["NinjaId"] != System.DBNull.Value)
            showSlotAction(1, imgPortrait.GetComponent<RectTransform>());
        else if (!isSlotLocked(currentSlot)) StartCoroutine(openNinjaPicker());
    }

    private bool isSlotLocked(int slot)
    {
        if (visit) return false;   // visiting: all slots fully readable
        // Slots above min(MainSlotCount, ScrMain.unlockedSlots) are locked: with 4 unlocked, slots
        // 5 to 10 are locked.
        int open = Mathf.Min(MainSlotCount, ScrMain.unlockedSlots);
        return slot > open;
    }

    private IEnumerator openNinjaPicker()
    {
        // Same guards as the equipment picker, except that an empty slot is allowed; the list is
        // refetched every time instead of read from dtFreeNinja.
        if (isBuildingPicker) yield break;
        if (panelNinjaPicker.activeSelf) yield break;
        if (isSlotLocked(currentSlot)) { yield return notice(Lang.T("Slot locked!")); yield break; }
        isBuildingPicker = true;
        try
        {
        System.Data.DataTable dtNinja = null;
        yield return ConnectSv.Connect.Exec3(
            "EXECUTE dbo.P3TeamNinjaList",
            delegate (System.Data.DataTable dt) { dtNinja = dt; });

        // templateInContent true gives three columns, a fitted scale and a kept template; the
        // count callback is not needed here.
        yield return buildNinjaGrid(contentNinja, dtNinja, true, delegate (int placed) { });

        ScrCommon.ShowPanel(this, panelNinjaPicker);
        }
        finally { isBuildingPicker = false; }
    }

    // vẽ 1 ô ninja trong picker; trả màu glow theo tier (hoặc theo sao khi tier <= 0)
    private Color paintNinjaPick(GameObject item, System.Data.DataRow row, bool onDark)
    {
        // Star and Tier are optional columns that default to 0; Lv and Ascend must parse.
        int star = row.Table.Columns.Contains("Star") && row["Star"] != System.DBNull.Value ? int.Parse(row["Star"].ToString()) : 0;
        int tier = row.Table.Columns.Contains("Tier") && row["Tier"] != System.DBNull.Value ? int.Parse(row["Tier"].ToString()) : 0;
        int lv = int.Parse(row["Lv"].ToString()), asc = int.Parse(row["Ascend"].ToString());
        UnityEngine.UI.Image head = item.transform.Find("ImageIcon").GetComponent<UnityEngine.UI.Image>();
        head.sprite = ScrCommon.LoadSprite("Images/" + row["Img"].ToString().Replace("ninja/", "ninja/head/"));
        UiNinjaCard.Fit(head, 120f, item.transform.localScale.x);
        UiCardSparks.ApplyFrame(head, star, tier, tier > 0, null, true);
        UiNinjaCard.LvBadge(head, lv, null);
        Transform atrBadge = item.transform.Find("ImageAttribute");                // ẩn badge thuộc tính
        if (atrBadge != null) atrBadge.gameObject.SetActive(false);
        TextMeshProUGUI nameText = item.transform.Find("TextName").GetComponent<TextMeshProUGUI>();
        UiNinjaCard.PlaceNameBelow(nameText.rectTransform, head, 6f);
        UiPickerSkin.StyleName(nameText);
        // onDark is true for the free list on an empty slot, where the grid sits on a dark
        // background.
        if (onDark) nameText.color = new Color(1f, 0.95f, 0.8f); // nền tối → chữ kem
        nameText.text = Lang.Ninja(row["Name"].ToString()) + UiPickerFx.TierTag(tier, onDark);
        ScrCommon.ShrinkToFit(nameText, 0.65f);
        ScrCommon.ShowAscendBadge(item.transform.Find("TextAscend"), asc);
        if (tier <= 0) return UiRarityGlow.StarColor(Mathf.Clamp(star, 1, 6));
        return UiRarityGlow.NinjaTierColor(tier);
    }

    // Dựng lưới ninja (picker: 3 cột, template trong content; list trống: 4 cột, căn giữa);
    // onCount báo số ninja đã đặt
    private IEnumerator buildNinjaGrid(Transform contentT, System.Data.DataTable dt,
        bool templateInContent, System.Action<int> onCount)
    {
        // Xoa item cu (giu template o index 0 neu template nam trong content)
        for (int i = contentT.childCount - 1; i >= (templateInContent ? 1 : 0); i--)
            Destroy(contentT.GetChild(i).gameObject);

        // After clearing, the template is hidden; for the free list it lives outside contentT, so
        // every child was destroyed.
        rootNinjaItem.SetActive(false);

        RectTransform rtRoot = rootNinjaItem.GetComponent<RectTransform>();
        int perRow = templateInContent ? 3 : 4;
        float itemScale = templateInContent
            ? UiPickerSkin.Fit(contentT.GetComponent<RectTransform>(), rtRoot, perRow) : 1f;
        if (!templateInContent)   // list trống: template giữ scale 1
            rootNinjaItem.transform.localScale = Vector3.one;
        float dx = rtRoot.sizeDelta.x * itemScale + 0f;
        float dy = rtRoot.sizeDelta.y * itemScale + 0f;
        float topPad = 16f;
        float yStart = rtRoot.anchoredPosition.y - topPad;

        // Groups are built once here only to count them for centring, then again in the placing
        // loop.
        int total = dt != null ? UiPickerGroup.Build(dt,
            delegate(System.Data.DataRow r) { return r["IsEquip"] == System.DBNull.Value || r["IsEquip"].ToString() != "True"; },
            NinjaGroupKeys).Count : 0;
        float panelW = templateInContent ? 0f : ((RectTransform)contentT.parent).rect.width;

        // list trống: căn giữa lưới theo chiều dọc
        float offsetY = 0f;
        if (!templateInContent)
        {
            // Vertical centring example: 6 ninja, 4 per row → 2 rows; with item and dy of 200,
            // tall = 200 + 200 + 30 = 430; a parent 630 high gives offsetY = 100.
            int rows = Mathf.CeilToInt(total / (float)perRow);
            float tall = rows > 0 ? (rows - 1) * dy + rtRoot.sizeDelta.y + 30f : 0f;
            offsetY = Mathf.Max(0f, (((RectTransform)contentT.parent).rect.height - tall) * 0.5f);
            yStart -= offsetY;
        }

        // The picker centres its full row width; the free list centres only the columns in use,
        // e.g. 2 ninja → width 2 × dx.
        float x0 = templateInContent
            ? (contentT.GetComponent<RectTransform>().rect.width - perRow * dx) / 2f + rtRoot.sizeDelta.x * itemScale * rtRoot.pivot.x
            : (panelW - Mathf.Min(perRow, total) * dx) * 0.5f;
        float x = x0, y = yStart;
        int col = 0, countThisFrame = 0, placedCount = 0;

        if (dt != null)
        {
            foreach (UiPickerGroup.Group eg in UiPickerGroup.Build(dt, delegate(System.Data.DataRow r)
                { return r["IsEquip"] == System.DBNull.Value || r["IsEquip"].ToString() != "True"; },
                NinjaGroupKeys))
            {
                System.Data.DataRow r = eg.row;
                GameObject go = Instantiate(rootNinjaItem);
                go.transform.SetParent(contentT, false);
                go.SetActive(true);
                go.transform.localScale = Vector3.one * itemScale;
                go.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                UiPickerGroup.Badge(go.transform, eg.count, 0, 1f);
                // The returned glow colour is passed on to the fly animation when the tile is
                // tapped.
                Color tierGlow = paintNinjaPick(go, r, !templateInContent);
                UiPickerFx.StaggerIn(this, go.transform, placedCount);

                int ninjaIdCaptured = int.Parse(r["Id"].ToString());
                Transform itemCaptured = go.transform;
                // The tile, its icon and its glow are captured so applyNinja can punch the tile
                // and fly its icon.
                UnityEngine.UI.Image iconCaptured = go.transform.Find("ImageIcon").GetComponent<UnityEngine.UI.Image>();
                go.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(delegate ()
                {
                    StartCoroutine(ScrCommon.Guarded(this, applyNinja(ninjaIdCaptured, itemCaptured, iconCaptured, tierGlow)));
                });

                placedCount++;
                col++;
                if (col >= perRow) { col = 0; x = x0; y -= dy; }
                else { x += dx; }

                countThisFrame++;
                if (countThisFrame >= 12) { countThisFrame = 0; yield return null; }
            }
        }

        RectTransform crt = contentT.GetComponent<RectTransform>();
        float itemH = rtRoot.sizeDelta.y * itemScale;
        int rowsUsed = Mathf.CeilToInt(placedCount / (float)perRow);
        // offsetY and topPad are added so the scroll height covers the shifted grid.
        crt.sizeDelta = new Vector2(crt.sizeDelta.x, placedCount > 0 ? (rowsUsed - 1) * dy + itemH + 30f + offsetY + topPad : 0);

        UnityEngine.UI.ScrollRect scroll = contentT.GetComponentInParent<UnityEngine.UI.ScrollRect>();
        if (scroll != null) scroll.verticalNormalizedPosition = 1f;
        // The count is reported after layout, so callers see the final number of cards placed.
        onCount(placedCount);
    }

    // thả card lên slot khác (đã có ninja, không khoá) → hoán đổi
    private void dropCard(int from, UnityEngine.EventSystems.PointerEventData e)
    {
        // Hit-tests the pointer against every other strip card, and the first hit decides; a drop
        // outside every card does nothing.
        for (int i = 1; i <= MainSlotCount; i++)
        {
            if (i == from || stripCards[i] == null) continue;
            if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)stripCards[i], e.position, e.pressEventCamera)) continue;
            System.Data.DataRow r = findRow(i);
            if (r == null || r["NinjaId"] == System.DBNull.Value || isSlotLocked(i)) return;   // slot khoá = drop fail
            StartCoroutine(ScrCommon.Guarded(this, swapSlots(from, i)));
            return;
        }
    }

    // hoán đổi rồi load lại
    private IEnumerator swapSlots(int from, int to)
    {
        // A code of "4" shows the lock notice and any other failure "Failed!"; on success
        // everything reloads and the view follows the dragged ninja to slot to.
        string result = "0";
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1TeamSwap @SlotA = " + from + ", @SlotB = " + to,
            delegate (string r) { result = r; });
        if (result != "1") { StartCoroutine(notice(Lang.T(result == "4" ? "Slot locked!" : "Failed!"))); yield break; }
        ScrMain.needReloadNinjaBar = true;   // hoán đổi đổi lineup ninja → bar main tải lại
        yield return getData();
        buildAvatarStrip();
        showSlot(to);
    }

    private IEnumerator applyNinja(int ninjaId, Transform from = null, UnityEngine.UI.Image fromIcon = null, Color glow = default(Color))
    {
        // The punch on the tapped tile runs first; the remove button passes no tile and skips it.
        if (from != null) yield return UiPickerFx.Punch(from);
        // chụp icon/vị trí TRƯỚC khi lưới bị dựng lại
        Sprite flySprite = fromIcon != null ? fromIcon.sprite : null;
        Vector3 flyFrom = fromIcon != null ? fromIcon.transform.position : Vector3.zero;
        // The icon's on-screen width: rect width × world scale.
        float flySize = fromIcon != null ? ((RectTransform)fromIcon.transform).rect.width * fromIcon.transform.lossyScale.x : 0f;

        string result = "0";
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1TeamSetNinja @Slot = " + currentSlot + ", @NinjaId = " + ninjaId,
            delegate (string r) { result = r; });

        if (result != "1")
        {
            StartCoroutine(notice(Lang.T(result == "2" ? "Already in another slot!" : result == "4" ? "Slot locked!" : "Failed!")));
            yield break;
        }
        ScrMain.needReloadNinjaBar = true;   // set ninja vào slot (kể cả clear, ninjaId=0) → bar main tải lại

        // The picker closes before the reload, so the fly animation starts over the strip.
        panelNinjaPicker.SetActive(false);
        yield return getData();
        buildAvatarStrip();
        showSlot(currentSlot);

        // icon bay từ lưới tới card slot mới trên strip
        if (flySprite != null && ninjaId != 0 && currentSlot >= 1 && currentSlot < stripCards.Length && stripCards[currentSlot] != null)
        {
            // The root canvas is used as the overlay, so the flying icon is not clipped by the
            // picker or the strip.
            RectTransform overlay = (RectTransform)canvasRootOf(panelNinjaPicker.transform);
            if (overlay != null)
                StartCoroutine(UiPickerFx.FlyTo(overlay, flySprite, flyFrom, (RectTransform)stripCards[currentSlot], glow, flySize));
        }
    }

    private static Transform canvasRootOf(Transform t)
    {
        // Returns null when t has no Canvas above it.
        Canvas c = t.GetComponentInParent<Canvas>();
        return c != null ? c.rootCanvas.transform : null;
    }

    // Swipe panel chi tiết: kéo theo tay, thả quá ngưỡng → trượt sang slot kế (vòng 1..MainSlotCount)
    private bool isSwipeAnimating = false;
    private float swipeDragX = 0f;
    /// <summary>
    /// Off-screen distance for slides; each half of a swipe takes 0.15 s, so a full slot change
    /// takes about 0.3 s.
    /// </summary>
    private const float SwipeWidth = 720f;
    private const float SwipeAnimDuration = 0.15f;

    public void OnSwipeDrag(float deltaX)
    {
        // The panel follows the finger 1:1; the last delta is kept so the release animation starts
        // from there.
        if (isSwipeAnimating) return;
        swipeDragX = deltaX;
        panelDetail.anchoredPosition = new Vector2(deltaX, panelDetail.anchoredPosition.y);
    }

    public void OnSwipeEnd(float deltaX, float threshold)
    {
        if (isSwipeAnimating) return;
        // A right swipe past the threshold (positive delta) goes to the previous slot, a left
        // swipe to the next; shorter drags snap back.
        if (deltaX >= threshold) StartCoroutine(animateSwipe(-1));
        else if (deltaX <= -threshold) StartCoroutine(animateSwipe(1));
        else StartCoroutine(animateSnapBack());
    }

    private IEnumerator animateSnapBack()
    {
        isSwipeAnimating = true;
        try
        {
            // Slides from the released drag position back to 0.
            yield return slidePanel(swipeDragX, 0f);
            swipeDragX = 0f;
        }
        finally { isSwipeAnimating = false; }
    }

    private IEnumerator animateSwipe(int direction)
    {
        isSwipeAnimating = true;
        try
        {
            // trượt ra khỏi màn theo chiều vuốt
            yield return slidePanel(swipeDragX, -direction * SwipeWidth);

            // slot kế, vòng 1..MainSlotCount
            int newSlot = currentSlot + direction;
            // Wraps around: slot 10 + 1 → 1, and slot 1 − 1 → 10.
            if (newSlot > MainSlotCount) newSlot = 1;
            if (newSlot < 1) newSlot = MainSlotCount;

            // The new slot is drawn while the panel is off-screen.
            showSlot(newSlot);

            // đặt panel ở phía đối diện rồi trượt vào
            float start = direction * SwipeWidth;
            panelDetail.anchoredPosition = new Vector2(start, panelDetail.anchoredPosition.y);

            yield return slidePanel(start, 0f);

            swipeDragX = 0f;
        }
        finally { isSwipeAnimating = false; }
    }

    private IEnumerator slidePanel(float from, float to)
    {
        float t = 0f;
        while (t < SwipeAnimDuration)
        {
            t += Time.deltaTime;
            float p = Mathf.Clamp01(t / SwipeAnimDuration);
            // Smoothstep easing: p 0.5 stays 0.5, and p 0.25 becomes about 0.156.
            p = p * p * (3 - 2 * p);  // Smooth step
            float curX = Mathf.Lerp(from, to, p);
            panelDetail.anchoredPosition = new Vector2(curX, panelDetail.anchoredPosition.y);
            yield return null;
        }
        // Snaps to the exact end position once the time is up.
        panelDetail.anchoredPosition = new Vector2(to, panelDetail.anchoredPosition.y);
    }

    private IEnumerator notice(string s)
    {
        // Some callers start this as a separate coroutine and carry on, while the pickers yield on
        // it and stop only after it ends.
        yield return ScrCommon.Notice(panelNotice, txtNotice, s, 2f);
    }
}

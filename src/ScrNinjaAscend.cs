/*
 * Runs the ascend screen, where a max-level 5-star ninja is picked and upgraded for soul and gold.
 * Start wires the buttons, then buildLayout creates the stage, progress dots, info card, toggle
 * and banner in code before clearSelected puts the screen into its empty state. Picking a ninja
 * from the server-filled picker calls selectNinja, which shows the art and then loads chance and
 * costs through loadInfo into applyInfo. Pressing ascend runs a charge-up, sends the request and,
 * depending on the result code, plays the success orbit or reveal, the fail effect, or a notice.
 * refreshProgress and Update keep the stage, dots and pulses in line with the shared selection
 * fields.
 */
using System.Collections;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// 연마 (5성 만렙닌자 상위 재생산). Flow: pick a Lv.60 5★ ninja -> chance comes
/// into view -> tap ASCEND -> success animation / fail FX.
/// </summary>
public class ScrNinjaAscend : MonoBehaviour
{
    /// <summary>
    /// Palette shared by the stage, progress dots and cost chips; applyInfo colours the chance ring
    /// with Good at 60% or more, Gold from 20% and Bad below that.
    /// </summary>
    private static readonly Color Gold = new Color(0.95f, 0.76f, 0.29f);
    private static readonly Color Ink = new Color(0.35f, 0.22f, 0.10f);
    private static readonly Color Dim = new Color(0.42f, 0.30f, 0.18f);
    private static readonly Color Good = new Color(0.25f, 0.80f, 0.35f);
    private static readonly Color Bad = new Color(1f, 0.38f, 0.32f);

    public GameObject panelPicker;
    public GameObject rootPickerItem;
    public GameObject panelInfo;
    public GameObject panelAscendYesNo;
    public GameObject panelReveal, panelNotice, panelNoticeClose;

    public Sprite spPopupBg;                // popup panel background

    public Transform contentPicker;
    public Image imgSelected;
    public Image imgRevealBg, imgRevealIcon;
    public TextMeshProUGUI txtSelectedName, txtSelectedLv, txtInfo, txtAscendYesNo, txtRevealLabel, txtNotice, txtNoticeClose;
    public TextMeshProUGUI txtChance, txtSoul, txtGold;

    public TMP_FontAsset fontTitle, fontName, fontLv;
    public Material matTitle, matName, matLv;

    public Button btnOpenPicker, btnClosePicker, btnInfo, btnCloseInfo, btnBack;
    public Button btnAscend, btnAscendConfirm, btnAscendReject, btnNoticeClose;

    /// <summary>
    /// Selection state: selectedId 0 means nothing is loaded, and refreshProgress, Update and the
    /// ascend button all check it.
    /// </summary>
    string selectedImg = "";
    string selectedName = "";
    int selectedId = 0;
    /// <summary>
    /// Costs and holdings from the last server reply; applyInfo enables the ascend button only when
    /// both holdings cover both costs.
    /// </summary>
    int soulOwned = 0, soul = 0, gold = 0;
    long goldOwned = 0;
    int curAscend = 0;
    /// <summary>
    /// chance is a whole percent; failBonus is the extra percent already earned from failures and
    /// failStep is the percent each further failure adds.
    /// </summary>
    int chance = 0, failBonus = 0, failStep = 0;
    Sprite defaultSelectedSprite;
    Sprite defaultAttributeSprite;
    /// <summary>
    /// Highest rank: it sizes nine dots (ranks 0 to 8), eight links between them and sixteen gain
    /// icons.
    /// </summary>
    const int MaxAscend = 8;

    // ---- field-guide state (runtime UI, one per scene) ----
    const float StageY = 272f;
    /// <summary>
    /// The stage group sits at y 0 when a ninja is loaded and drops by 102 units when empty, while
    /// the ascend button moves from ButtonY to EmptyButtonY.
    /// </summary>
    const float EmptyShiftY = -102f; // name/progress slide down while nothing is selected
    const float ButtonY = -407f;
    const float EmptyButtonY = -305f;
    RectTransform stageSpin, stageSpin2, stageBg;
    Image imgGlow, imgFlash, imgChanceFill, gainNewest;
    /// <summary>
    /// Dot i stands for rank i; link i joins dot i and dot i+1 and turns gold once the rank is past
    /// i.
    /// </summary>
    readonly Image[] dots = new Image[MaxAscend + 1];
    readonly Image[] links = new Image[MaxAscend];
    /// <summary>
    /// Holds room for 2N+1 icons when the current rank is N: N old icons, an arrow, then N+1 new
    /// ones.
    /// </summary>
    readonly Image[] gainIcons = new Image[MaxAscend * 2];
    readonly TextMeshProUGUI[] dotNums = new TextMeshProUGUI[MaxAscend + 1];
    RectTransform gainRow;
    TextMeshProUGUI txtGainArrow;
    Sprite spAscendIcon;
    TextMeshProUGUI txtTitle, txtGain, txtNext, txtReason;
    GameObject groupInfo;
    /// <summary>
    /// Set by ascend during the 0.9-second charge-up and read each frame by Update to scale, wobble
    /// and brighten the stage.
    /// </summary>
    float boost;                       // 0..1, drives the charge-up intensity
    RectTransform stageGroup;          // icon + name + progress, slides together when picking
    UiAscendOrbit ascendOrbit;         // orbit path around the icon, plays the success animation
    UiAscendAura ascendAura;           // flame rings rising around the selected ninja's body
    bool bodyArt;                      // flame rings only on the real body art, not the head fallback
    UiAscendConfirm confirm;           // confirmation before a risky attempt
    TextMeshProUGUI txtSuccess;        // success banner
    /// <summary>
    /// While true, refreshProgress leaves the orbit count alone so the success animation is not
    /// reset halfway.
    /// </summary>
    bool ascendFx;                     // a success coroutine owns the orbit right now
    TMP_FontAsset lvFontDefault;
    /// <summary>
    /// Taken from the baked name text before any font override, so makeText can fall back to it for
    /// texts built later.
    /// </summary>
    TMP_FontAsset baseFont;            // default font, captured before any override lands
    Material lvMatDefault;
    TextMeshProUGUI txtEmpty, txtBonus;
    Toggle tglAuto;
    const string AutoPref = "AscendAuto";
    /// <summary>
    /// Picker grid column count used by openPicker for placement and for the content height.
    /// </summary>
    const int PerRow = 3;

    void Start()
    {
        // Default sprites are stored before anything changes them, because clearSelected puts them
        // back each time the selection is dropped.
        defaultSelectedSprite = imgSelected.sprite;
        Transform attrT = imgSelected.transform.Find("ImageAttribute");
        if (attrT != null) defaultAttributeSprite = attrT.GetComponent<Image>().sprite;

        // Every popup starts hidden; the picker is also reskinned with the popup background here.
        panelPicker.SetActive(false);
        UiPickerSkin.Apply(panelPicker, spPopupBg);
        panelInfo.SetActive(false);
        panelAscendYesNo.SetActive(false);
        panelReveal.SetActive(false);
        panelNotice.SetActive(false);
        panelNoticeClose.SetActive(false);

        btnOpenPicker.onClick.AddListener(() => StartCoroutine(openPicker()));
        btnClosePicker.onClick.AddListener(() => panelPicker.SetActive(false));
        btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
        // Goes back to the scene stored in ScrCommon.returnScene, or SceneMain when none is set,
        // and resets the stored value so a later visit does not reuse it.
        btnBack.onClick.AddListener(() =>
        {
            string back = string.IsNullOrEmpty(ScrCommon.returnScene) ? "SceneMain" : ScrCommon.returnScene;
            ScrCommon.returnScene = "SceneMain";
            SceneManager.LoadScene(back);
        });
        btnNoticeClose.onClick.AddListener(() => panelNoticeClose.SetActive(false));

        // A sure attempt (chance 100 or more) runs at once; any lower chance first opens the
        // confirmation with the costs and the auto-retry state.
        btnAscend.onClick.AddListener(() =>
        {
            if (selectedId == 0 || !btnAscend.interactable) return;
            if (chance >= 100)
                StartCoroutine(ScrCommon.Guarded(this, ascend()));
            else
                confirm.Show(selectedName, curAscend, chance, soul, gold, tglAuto.isOn);
        });
        // The yes/no panel path closes the panel and runs the same guarded ascend coroutine as the
        // direct path.
        btnAscendConfirm.onClick.AddListener(() =>
        {
            panelAscendYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this, ascend()));
        });
        btnAscendReject.onClick.AddListener(() => panelAscendYesNo.SetActive(false));

        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Reincarnate a max-Lv 5-Star ninja for greater power[/h]\n" +
            "[*] Cost: [b]Ninja Soul[/] + [y]Gold[/]\n" +
            "[*] Success: [g]Ascend rank rises[/] ([g]stats rise right away, Lv is kept[/])\n" +
            "[*] Fail: [r]only the materials are lost[/]"));

        // buildLayout must come before clearSelected, because clearSelected goes through showInfo
        // and refreshProgress, which use the group, dots and texts built here.
        buildLayout();
        clearSelected();

        // The pending id is read and zeroed before the coroutine starts, so it applies to this
        // visit only.
        if (ScrCommon.pendingSelectId != 0)
        {
            int pick = ScrCommon.pendingSelectId;
            ScrCommon.pendingSelectId = 0;
            StartCoroutine(loadPendingSelect(pick));
        }
    }

    // ============ Picker ============
    IEnumerator openPicker()
    {
        DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P3NinjaAscendPicker",
            (d) => dt = d);

        // destroy previous spawned items (keep template)
        for (int i = contentPicker.childCount - 1; i >= 1; i--)
            Destroy(contentPicker.GetChild(i).gameObject);

        // The template is switched on only while it is being cloned and switched off again after
        // the loop, so clones start active and the template stays hidden.
        rootPickerItem.SetActive(true);
        RectTransform rootRt = rootPickerItem.GetComponent<RectTransform>();
        // Cells are spaced by the template size times the fitted zoom; for example, a
        // 200-unit-wide template at zoom 0.9 gives a 180-unit column step.
        float zoom = UiPickerSkin.Fit((RectTransform)contentPicker, rootRt, PerRow);
        float stepX = rootRt.sizeDelta.x * zoom;
        float stepY = rootRt.sizeDelta.y * zoom;
        float originX = UiPickerSkin.X0((RectTransform)contentPicker, rootRt, PerRow, zoom);
        float originYTop = rootRt.anchoredPosition.y - 16f;
        int col = 0, row = 0, spawned = 0;
        if (dt != null)
        {
            // Rows are grouped on image, level, attribute, rank and tier, so identical ninjas
            // share one cell whose badge shows the group count.
            foreach (UiPickerGroup.Group grp in UiPickerGroup.Build(dt, "Img", "Lv", "Attribute", "Ascend", "Tier"))
            {
                DataRow dr = grp.row;
                int id = int.Parse(dr["Id"].ToString());
                string img = dr["Img"].ToString();
                string name = Lang.Ninja(dr["Name"].ToString());
                // Lv, Attribute and Tier columns are optional; when missing they become 60, 0 and
                // 0.
                int lv = dr.Table.Columns.Contains("Lv") ? int.Parse(dr["Lv"].ToString()) : 60;
                byte ascend = byte.Parse(dr["Ascend"].ToString());
                byte attribute = dr.Table.Columns.Contains("Attribute") ? byte.Parse(dr["Attribute"].ToString()) : (byte)0;
                byte tier = dr.Table.Columns.Contains("Tier") ? byte.Parse(dr["Tier"].ToString()) : (byte)0;
                float px = originX + col * stepX;
                float py = originYTop - row * stepY;

                GameObject go = Instantiate(rootPickerItem);
                go.transform.SetParent(contentPicker, false);
                go.GetComponent<RectTransform>().anchoredPosition = new Vector2(px, py);
                go.SetActive(true);
                UiPickerFx.StaggerIn(this, go.transform, spawned);
                UiPickerGroup.Badge(go.transform, grp.count);

                // The grid shows the head art, found by inserting "head/" after the "ninja/"
                // folder in the image path.
                string iconImg = img.Replace("ninja/", "ninja/head/");
                Image icon = go.transform.Find("ImageIcon").GetComponent<Image>();
                icon.sprite = ScrCommon.LoadSprite("Images/" + iconImg);
                UiNinjaCard.Fit(icon, 120f, zoom);
                applyFrame(icon, 5, tier);
                UiNinjaCard.LvBadge(icon, lv);

                Transform trName = go.transform.Find("TextName");
                if (trName != null)
                {
                    UiNinjaCard.PlaceNameBelow((RectTransform)trName, icon);
                }
                if (trName != null)
                {
                    trName.GetComponent<TextMeshProUGUI>().text = name + UiPickerFx.TierTag(tier, false);
                    UiPickerSkin.StyleName(trName.GetComponent<TextMeshProUGUI>());
                }
                Transform trAsc = go.transform.Find("TextAscend");
                if (trAsc != null) trAsc.gameObject.SetActive(false);   // shown on the picked slot instead
                Transform trAttr = go.transform.Find("ImageAttribute");
                if (trAttr != null) trAttr.gameObject.SetActive(false);

                // The handler captures this row's values, so each cell selects its own ninja.
                go.GetComponent<Button>().onClick.AddListener(() =>
                    selectNinja(id, img, name, lv, ascend, attribute, tier));
                spawned++;
                col++;
                // After PerRow cells the column resets and the next row starts one stepY lower.
                if (col >= PerRow) { col = 0; row++; }
            }
        }
        rootPickerItem.SetActive(false);

        RectTransform contentRt = (RectTransform)contentPicker;
        // Content height covers all rows plus a margin of 56 units; for example, 7 items make 3
        // rows, so with a 180 step and a 200-unit item the height is 2*180+200+56 = 616, and an
        // empty list gets height 0.
        int rows = spawned > 0 ? Mathf.CeilToInt(spawned / (float)PerRow) : 0;
        float spH = rootRt.sizeDelta.y * rootRt.transform.localScale.y;
        contentRt.sizeDelta = new Vector2(contentRt.sizeDelta.x,
            spawned > 0 ? (rows - 1) * stepY + spH + 40f + 16f : 0f);
        ScrollRect sr = contentPicker.GetComponentInParent<ScrollRect>();
        if (sr != null) sr.verticalNormalizedPosition = 1f;
        ScrCommon.ShowPanel(this, panelPicker);
    }

    /// <summary>
    /// Stores the pick, shows the body art with a head-art fallback, hides the picker and info
    /// card, and starts loadInfo to fetch chance and costs.
    /// </summary>
    void selectNinja(int id, string img, string name, int lv, byte ascend, byte attribute, byte tier)
    {
        selectedId = id;
        selectedImg = img;
        selectedName = name;
        curAscend = ascend;

        Sprite full = ScrCommon.LoadSprite("Images/" + img);
        // Full body art is preferred; when it does not load, the head art is used and framed as a
        // 5-star card instead of frame 0.
        imgSelected.sprite = full != null ? full : ScrCommon.LoadSprite("Images/" + img.Replace("ninja/", "ninja/head/"));
        imgSelected.color = Color.white;
        applyFrame(imgSelected, full != null ? 0 : 5, tier);
        // The flame aura follows body art only, so the head fallback gets level 0 in
        // refreshProgress.
        bodyArt = full != null;
        txtSelectedName.text = name;
        txtSelectedLv.text = Lang.T("Lv ") + lv;

        // When the orbit exists it shows the rank itself, so the badge is given 0 and hidden
        // behind it.
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), ascendOrbit != null ? 0 : ascend);
        Transform attr = imgSelected.transform.Find("ImageAttribute");
        if (attr != null) attr.gameObject.SetActive(false);

        panelPicker.SetActive(false);
        showInfo(false);
        // The rank from the picker is shown right away; loadInfo replaces curAscend with the
        // server value once it returns.
        refreshProgress();
        StartCoroutine(loadInfo());
    }

    /// <summary>
    /// Gets the server view of the selected ninja; an error or a missing row drops the selection,
    /// and a null chance means the ninja is at max rank.
    /// </summary>
    IEnumerator loadInfo()
    {
        if (selectedId == 0) yield break;
        DataRow dr = null;
        yield return Connect.NinjaAscendInfo(selectedId, (d) => dr = d);
        if (dr == null || dr["Error"] != System.DBNull.Value)
        {
            clearSelected();
            yield break;
        }
        curAscend = int.Parse(dr["Ascend"].ToString());
        refreshProgress();

        // A null chance marks the top rank: the info card stays hidden, a gold notice is shown
        // instead, and the button is disabled.
        if (dr["Chance"] == System.DBNull.Value)
        {
            showInfo(false);
            txtReason.gameObject.SetActive(true);
            txtReason.text = Lang.T("Max Ascend reached");
            txtReason.color = Gold;
            btnAscend.interactable = false;
            yield break;
        }
        // Both fail columns are optional and count as 0 when absent or null.
        failBonus = dr.Table.Columns.Contains("FailBonus") && dr["FailBonus"] != System.DBNull.Value
            ? int.Parse(dr["FailBonus"].ToString()) : 0;
        failStep = dr.Table.Columns.Contains("FailStep") && dr["FailStep"] != System.DBNull.Value
            ? int.Parse(dr["FailStep"].ToString()) : 0;
        applyInfo(int.Parse(dr["Chance"].ToString()), int.Parse(dr["Soul"].ToString()),
                  int.Parse(dr["SoulOwned"].ToString()), int.Parse(dr["Gold"].ToString()),
                  long.Parse(dr["GoldOwned"].ToString()));
    }

    /// <summary>
    /// Copies the server figures into fields and draws the info card; the ascend button turns on
    /// only if soul and gold both cover their costs.
    /// </summary>
    void applyInfo(int chance, int soul, int soulOwned, int gold, long goldOwned)
    {
        this.chance = chance;
        this.soul = soul;
        this.soulOwned = soulOwned;
        this.gold = gold;
        this.goldOwned = goldOwned;

        showInfo(true);
        refreshGain();
        txtNext.text = string.Format(Lang.T("Next: +{0}"), curAscend + 1);
        txtChance.text = chance + "%";
        txtChance.color = Color.white;   // keep the % readable over every fill color
        // With no bonus yet, the line tells how much each failure will add; once there is a bonus
        // it shows the bonus total and the step.
        txtBonus.text = failBonus > 0
            ? string.Format(Lang.T("+{0}% from failures (+{1}% per fail)"), failBonus, failStep)
            : string.Format(Lang.T("Each failure adds +{0}% next time"), failStep);
        txtBonus.color = failBonus > 0 ? Good : new Color(0.85f, 0.72f, 0.45f);

        // A 45% chance, for example, fills 0.45 of the ring in Gold; values above 100 are clamped
        // to a full ring.
        imgChanceFill.fillAmount = Mathf.Clamp01(chance / 100f);
        imgChanceFill.color = chance >= 60 ? Good : (chance >= 20 ? Gold : Bad);

        txtSoul.text = ScrCommon.FormatK(soulOwned) + " / " + ScrCommon.FormatK(soul);
        // A holding under its cost turns red; for example, 20 owned against 30 needed also leaves
        // the button disabled.
        txtSoul.color = soulOwned >= soul ? Color.white : Bad;
        txtGold.text = ScrCommon.FormatK(goldOwned) + " / " + ScrCommon.FormatK(gold);
        txtGold.color = goldOwned >= gold ? Color.white : Bad;

        bool ok = soulOwned >= soul && goldOwned >= gold;
        btnAscend.interactable = ok;
        txtReason.gameObject.SetActive(false);
    }

    // ============ Ascend ============
    IEnumerator ascend()
    {
        if (selectedId == 0) yield break;
        StartCoroutine(ScrCommon.Shake(imgSelected.rectTransform, 6f, 0.9f));
        // Unscaled time keeps the charge-up running even when the game time scale is changed.
        for (float t = 0; t < 0.9f; t += Time.unscaledDeltaTime)
        {
            boost = t / 0.9f;
            yield return null;
        }

        DataRow dr = null;
        yield return Connect.NinjaAscend(selectedId,
            tglAuto.isOn ? 1 : 0, (d) => dr = d);
        // The charge glow is reset as soon as the server answers, before any result effect plays.
        boost = 0f;

        // No reply is treated as result "0", which falls through to the not-enough-materials
        // notice; Attempts counts as 1 when the column is missing.
        string result = dr != null ? dr["Result"].ToString() : "0";
        int attempts = dr != null && dr.Table.Columns.Contains("Attempts") ? int.Parse(dr["Attempts"].ToString()) : 1;
        int failStepNow = dr != null && dr.Table.Columns.Contains("FailBonus") ? int.Parse(dr["FailBonus"].ToString()) : 0;
        // Result "1" is a success. It uses the orbit animation when the orbit exists, otherwise a
        // white flash plus a reveal of the body art labelled with the new rank, and clears the
        // selection afterwards.
        if (result == "1")
        {
            int newAscend = int.Parse(dr["Ascend"].ToString());
            if (ascendOrbit != null)
                yield return playAscendSuccess(newAscend, attempts);
            else
            {
                StartCoroutine(flash(Color.white, 0.9f));
                yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel,
                    ScrCommon.LoadSprite("Images/" + selectedImg), "+" + newAscend, 1.2f, UiHalo.Style.Fire);
            }
            clearSelected();
        }
        else if (result == "2")
        {
            string msg = attempts > 1
                ? string.Format(Lang.T("Failed {0} times! Next +{1}%"), attempts, failStepNow)
                : Lang.T("Ascend failed!");
            yield return UiAscendFail.Play(GetComponent<Canvas>(),
                imgSelected.rectTransform.position, fontTitle, matTitle, msg);
            yield return loadInfo();
        }
        else
        {
            StartCoroutine(notice(Lang.T("Not enough materials!")));
        }
    }

    // The orbit plays the step from the old to the new rank with a flash,
    // then the success banner pops in for a moment.
    IEnumerator playAscendSuccess(int newAscend, int attempts)
    {
        // Blocks refreshProgress from touching the orbit while it animates; curAscend changes only
        // after the orbit finishes, so the orbit gets old and new ranks in order.
        ascendFx = true;
        yield return ascendOrbit.PlayAscend(curAscend, newAscend, () =>
            StartCoroutine(flash(Color.white, 0.85f, 1.2f)));
        curAscend = newAscend;
        refreshProgress();
        txtSuccess.text = attempts > 1
            ? string.Format(Lang.T("Ascend success after {0} tries!"), attempts)
            : Lang.T("Ascend success!");
        Transform banner = txtSuccess.transform.parent;
        banner.gameObject.SetActive(true);
        yield return ScrCommon.PopIn(banner);
        // The banner stays up for 1.4 real seconds after popping in and is hidden before the flag
        // is released, so the clearSelected that follows in ascend can reset the orbit to 0.
        yield return new WaitForSecondsRealtime(1.4f);
        banner.gameObject.SetActive(false);
        ascendFx = false;
    }

    /// <summary>
    /// Resets every selection and cost field, restores the default art and frame, and disables the
    /// button; refreshProgress then collapses the stage into its empty layout.
    /// </summary>
    void clearSelected()
    {
        selectedId = 0;
        selectedImg = "";
        selectedName = "";
        curAscend = 0;
        chance = 0;
        failBonus = 0;
        failStep = 0;
        soul = 0;
        soulOwned = 0;
        gold = 0;
        goldOwned = 0;
        imgSelected.sprite = defaultSelectedSprite;
        imgSelected.color = Color.white;
        applyFrame(imgSelected, 0);
        txtSelectedName.text = "";
        txtSelectedLv.text = Lang.T("Choose a 5-Star Lv.60 ninja");
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), 0);
        if (defaultAttributeSprite != null)
        {
            Transform attr = imgSelected.transform.Find("ImageAttribute");
            if (attr != null) attr.GetComponent<Image>().sprite = defaultAttributeSprite;
        }
        showInfo(false);
        refreshProgress();
        btnAscend.interactable = false;
    }

    // ============ Field-guide layout (built once at runtime) ============
    void buildLayout()
    {
        RectTransform page = (RectTransform)btnBack.transform.parent;
        int anchor = imgSelected.transform.GetSiblingIndex();
        baseFont = txtSelectedName.font;     // baked default font

        var g = new GameObject("StageGroup", typeof(RectTransform));
        g.transform.SetParent(page, false);
        // The stage group takes the icon's old sibling slot, so it draws at the depth where the
        // icon was.
        g.transform.SetSiblingIndex(anchor);
        stageGroup = g.GetComponent<RectTransform>();
        stageGroup.anchorMin = stageGroup.anchorMax = new Vector2(0.5f, 0.5f);
        stageGroup.sizeDelta = Vector2.zero;
        stageGroup.anchoredPosition = Vector2.zero;

        imgGlow = makeImage(stageGroup, "StageGlow", UiShapes.Disc(), new Color(0.95f, 0.76f, 0.29f, 0.16f),
            new Vector2(0f, StageY), new Vector2(264f, 264f));

        // With the background sprite the stage breathes in Update; without it two counter-rotating
        // rings are built and animated instead.
        Sprite bg = ScrCommon.LoadSprite("Images/newui/bg_ascend");
        if (bg != null)
        {
            Image img = makeImage(stageGroup, "StageBg", bg, Color.white, new Vector2(0f, StageY), new Vector2(380f, 380f));
            img.preserveAspect = true;
            stageBg = img.rectTransform;
        }
        else
        {
            stageSpin = makeImage(stageGroup, "StageSpin", UiShapes.Ring(), new Color(0.95f, 0.76f, 0.29f, 0.85f),
                new Vector2(0f, StageY), new Vector2(340f, 340f)).rectTransform;
            stageSpin2 = makeImage(stageGroup, "StageSpin2", UiShapes.Ring(), new Color(0.95f, 0.76f, 0.29f, 0.4f),
                new Vector2(0f, StageY), new Vector2(300f, 300f)).rectTransform;
        }

        // setParent with false keeps local values, so anchors, size and position are set again for
        // the new parent.
        imgSelected.transform.SetParent(stageGroup, false);
        RectTransform iconRt = imgSelected.rectTransform;
        iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
        iconRt.sizeDelta = new Vector2(280f, 280f);
        // The button's press tween captured rest scale earlier; setParent does not rebase it.
        UiPressScale press = imgSelected.GetComponent<UiPressScale>();
        if (press != null) press.enabled = false;
        iconRt.localScale = Vector3.one;
        if (press != null) press.enabled = true;
        iconRt.anchoredPosition = new Vector2(0f, StageY);
        imgSelected.preserveAspect = true;
        placeChild(imgSelected.transform, "TextAscend", new Vector2(78f, -82f), new Vector2(90f, 56f), 36f);
        placeChild(imgSelected.transform, "ImageAttribute", new Vector2(-78f, -82f), new Vector2(64f, 64f), 0f);
        // The orbit and aura hang off the icon, so they move with the stage group when it shifts.
        ascendOrbit = UiAscendOrbit.Create(iconRt, 44f, -70f, 165f, 30f);
        ascendAura = UiAscendAura.Attach(imgSelected);

        txtTitle = makeText(page, "TextTitle", 44f, Color.white, new Vector2(0, 520),
            new Vector2(320, 70), fontTitle, matTitle);
        txtTitle.text = Lang.T("Ascend");
        txtSelectedName.transform.SetParent(stageGroup, false);
        txtSelectedLv.transform.SetParent(stageGroup, false);
        // The Lv label's prefab font and material are stored so refreshProgress can return to them
        // when nothing is selected.
        lvFontDefault = txtSelectedLv.font;
        lvMatDefault = txtSelectedLv.fontSharedMaterial;
        styleText(txtSelectedName, 34f, Color.white, new Vector2(0, 74), new Vector2(640, 44));
        styleText(txtSelectedLv, 28f, Color.white, new Vector2(0, 36), new Vector2(640, 36));
        txtSelectedName.fontStyle = txtSelectedLv.fontStyle = FontStyles.Normal;
        if (fontName != null)
        {
            txtSelectedName.font = fontName;                         // kanji font for ninja names
            if (matName != null) txtSelectedName.fontSharedMaterial = matName;
        }

        var pg = new GameObject("AscendProgress", typeof(RectTransform));
        pg.transform.SetParent(stageGroup, false);
        RectTransform progRt = pg.GetComponent<RectTransform>();
        progRt.anchorMin = progRt.anchorMax = new Vector2(0.5f, 0.5f);
        progRt.sizeDelta = new Vector2(600f, 44f);
        progRt.anchoredPosition = new Vector2(0f, -26f);
        // Dots sit 66 units apart from x -264 to 264, and each link sits halfway between two dots;
        // for example, link 0 is at -231.
        for (int i = 0; i < MaxAscend; i++)
            links[i] = makeImage(progRt, "Link" + i, UiShapes.Round(), Dim,
                new Vector2(-264f + 66f * (i + 0.5f), 0f), new Vector2(36f, 6f));
        for (int i = 0; i <= MaxAscend; i++)
        {
            float d = i == MaxAscend ? 46f : 36f;    // enlarged final node
            dots[i] = makeImage(progRt, "Dot" + i, UiShapes.Disc(), Dim,
                new Vector2(-264f + 66f * i, 0f), new Vector2(d, d));
            // Each dot carries its rank number, with no outline so it stays readable on the gold
            // fill.
            dotNums[i] = makeText(dots[i].transform, "Num", 18f, Ink, Vector2.zero, new Vector2(d, d));
            dotNums[i].text = i.ToString();
            dotNums[i].outlineWidth = 0f;
        }

        txtNext = makeText(stageGroup, "TextNext", 18f, Dim, new Vector2(0, -65), new Vector2(400, 26));
        txtNext.outlineWidth = 0f;
        txtEmpty = makeText(page, "TextEmpty", 22f, Ink, new Vector2(0, -204), new Vector2(560, 60));
        txtEmpty.text = Lang.T("5-Star ninjas at Lv.60 can ascend up to +8 for a big power boost.");
        txtEmpty.textWrappingMode = TextWrappingModes.Normal;
        txtEmpty.outlineWidth = 0f;
        txtEmpty.fontStyle = FontStyles.Normal;

        groupInfo = new GameObject("AscendInfo", typeof(RectTransform));
        groupInfo.transform.SetParent(page, false);
        RectTransform infoRt = groupInfo.GetComponent<RectTransform>();
        infoRt.anchorMin = infoRt.anchorMax = new Vector2(0.5f, 0.5f);
        infoRt.sizeDelta = new Vector2(660, 330);
        infoRt.anchoredPosition = new Vector2(0, -248f);

        // Dark rounded card behind the gain strip, framed by a gold outline.
        Image card = makeImage(infoRt, "Card", UiShapes.Round(), new Color(0.23f, 0.15f, 0.08f, 0.94f),
            new Vector2(0, 75f), new Vector2(640, 150f));
        card.type = Image.Type.Sliced;
        Outline cardEdge = card.gameObject.AddComponent<Outline>();
        cardEdge.effectColor = new Color(0.95f, 0.76f, 0.29f, 0.7f);
        cardEdge.effectDistance = new Vector2(2, -2);
        txtGain = makeText(infoRt, "TextGain", 22f, Gold, new Vector2(-95f, 75f), new Vector2(420f, 120f));
        txtGain.richText = true;
        txtGain.textWrappingMode = TextWrappingModes.Normal;
        txtBonus = makeText(infoRt, "TextBonus", 20f, Dim, new Vector2(-70f, 14f), new Vector2(470f, 26f));
        txtBonus.outlineWidth = 0f;

        // Icon strip; the last icon is the newest bonus.
        var gr = new GameObject("GainIcons", typeof(RectTransform));
        gr.transform.SetParent(infoRt, false);
        gainRow = gr.GetComponent<RectTransform>();
        gainRow.anchorMin = gainRow.anchorMax = new Vector2(0.5f, 0.5f);
        gainRow.sizeDelta = new Vector2(470f, 60f);
        gainRow.anchoredPosition = new Vector2(-70f, 95f);
        spAscendIcon = ScrCommon.LoadSprite("Images/newui/icon_ascend");
        for (int i = 0; i < gainIcons.Length; i++)
        {
            gainIcons[i] = makeImage(gainRow, "Icon" + i, spAscendIcon, Color.white,
                Vector2.zero, new Vector2(36f, 36f));
            gainIcons[i].preserveAspect = true;
        }
        txtGainArrow = makeText(gainRow, "Arrow", 30f, Gold, Vector2.zero, new Vector2(40f, 40f));
        txtGainArrow.text = ">";

        // The dark ring and the gold fill share one spot; moving the ring and then the fill to the
        // end draws the fill over the ring and both over the card.
        Image ring = makeImage(infoRt, "ChanceBg", UiShapes.Ring(), new Color(0.08f, 0.06f, 0.05f, 0.9f),
            new Vector2(250f, 75f), new Vector2(112f, 112f));
        imgChanceFill = makeImage(infoRt, "ChanceFill", UiShapes.Ring(), Gold, new Vector2(250f, 75f), new Vector2(112f, 112f));
        imgChanceFill.type = Image.Type.Filled;
        imgChanceFill.fillMethod = Image.FillMethod.Radial360;
        imgChanceFill.fillOrigin = (int)Image.Origin360.Top;
        imgChanceFill.fillClockwise = true;
        ring.rectTransform.SetAsLastSibling();
        imgChanceFill.rectTransform.SetAsLastSibling();
        // The existing soul and gold texts are moved into new chips so they keep their prefab
        // references.
        buildCostCell(infoRt, "Soul", "Images/item/54", new Vector2(-165f, -54f), txtSoul);
        buildCostCell(infoRt, "Gold", "Images/newui/gold", new Vector2(165f, -54f), txtGold);
        txtReason = makeText(page, "TextReason", 20f, Dim, new Vector2(0, -520), new Vector2(640, 26));
        txtReason.outlineWidth = 0f;

        buildAutoToggle(page);

        RectTransform br = btnAscend.GetComponent<RectTransform>();
        br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
        br.sizeDelta = new Vector2(320, 90);
        br.anchoredPosition = new Vector2(0, ButtonY);
        Transform label = btnAscend.transform.Find("Text");
        if (label != null)
        {
            TextMeshProUGUI lt = label.GetComponent<TextMeshProUGUI>();
            lt.fontSize = 36f;
            lt.enableAutoSizing = false;
        }

        // Full-page white overlay that starts transparent; flash animates its alpha.
        imgFlash = makeImage(page, "Flash", UiShapes.Round(), new Color(1f, 1f, 1f, 0f), Vector2.zero, Vector2.zero);
        imgFlash.rectTransform.anchorMin = Vector2.zero;
        imgFlash.rectTransform.anchorMax = Vector2.one;
        imgFlash.rectTransform.offsetMin = imgFlash.rectTransform.offsetMax = Vector2.zero;

        // The chance text is moved last into the info group so it draws over the fill ring.
        txtChance.transform.SetParent(infoRt, false);
        styleText(txtChance, 32f, Color.white, new Vector2(250f, 75f), new Vector2(104f, 50f));
        txtChance.transform.SetAsLastSibling();

        // Label and result copy stay above stage, icon, progress, and panels.
        txtSelectedName.transform.SetAsLastSibling();
        txtSelectedLv.transform.SetAsLastSibling();
        btnAscend.transform.SetAsLastSibling();
        imgFlash.transform.SetAsLastSibling();

        var ban = makeImage(page, "SuccessBanner", UiShapes.Round(), new Color(0.12f, 0.07f, 0.03f, 0.88f),
            new Vector2(0, 122), new Vector2(560, 72));
        Outline banEdge = ban.gameObject.AddComponent<Outline>();
        banEdge.effectColor = new Color(0.95f, 0.76f, 0.29f, 0.8f);
        banEdge.effectDistance = new Vector2(2, -2);
        txtSuccess = makeText(ban.transform, "TextSuccess", 36f, Gold, Vector2.zero, new Vector2(540, 60));
        if (matTitle != null) txtSuccess.fontSharedMaterial = matTitle;
        // The banner starts hidden; playAscendSuccess shows it through its text's parent.
        ban.gameObject.SetActive(false);

        confirm = UiAscendConfirm.Attach(panelAscendYesNo, txtAscendYesNo,
            new UiAscendConfirm.Fonts { vi = fontTitle, viTitleMat = matTitle, name = fontName, nameMat = matName, num = fontName, numMat = matName },
            ScrCommon.LoadSprite("Images/item/54"),
            ScrCommon.LoadSprite("Images/newui/gold"));
    }

    // Auto-retry toggle below the button; its state is kept in PlayerPrefs.
    void buildAutoToggle(Transform parent)
    {
        var go = new GameObject("ToggleAuto", typeof(RectTransform), typeof(Toggle));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(360, 44);
        rt.anchoredPosition = new Vector2(0, -484f);

        Image box = makeImage(rt, "Box", UiShapes.Round(), new Color(0.08f, 0.06f, 0.05f, 0.9f),
            new Vector2(-150f, 0f), new Vector2(36f, 36f));
        // makeImage turns raycasts off, so the box is switched back on to let the toggle receive
        // taps.
        box.raycastTarget = true;
        Image tick = makeImage(box.transform, "Tick", UiShapes.Disc(), Gold, Vector2.zero, new Vector2(20f, 20f));

        TextMeshProUGUI txt = makeText(rt, "Label", 24f, Color.white, new Vector2(30f, 0f), new Vector2(300f, 40f));
        txt.text = Lang.T("Auto retry until success");
        txt.alignment = TextAlignmentOptions.MidlineLeft;

        tglAuto = go.GetComponent<Toggle>();
        tglAuto.targetGraphic = box;
        tglAuto.graphic = tick;
        bool on = false;
        // PlayerPrefs errors are swallowed; a failed read leaves the toggle off.
        try { on = PlayerPrefs.GetInt(AutoPref, 0) == 1; } catch { }
        // isOn is set before the listener is added, so loading the saved value does not write it
        // back.
        tglAuto.isOn = on;
        tglAuto.onValueChanged.AddListener((b) =>
        {
            try { PlayerPrefs.SetInt(AutoPref, b ? 1 : 0); } catch { }
        });
    }

    // Soul / Gold value chips — icon badge + bold value text.
    void buildCostCell(Transform parent, string name, string iconPath, Vector2 pos, TextMeshProUGUI txt)
    {
        Image chip = makeImage(parent, "Cost" + name, UiShapes.Round(), new Color(0.08f, 0.06f, 0.05f, 0.85f),
            pos, new Vector2(310f, 76f));
        Outline chipEdge = chip.gameObject.AddComponent<Outline>();
        chipEdge.effectColor = new Color(0.95f, 0.76f, 0.29f, 0.5f);
        chipEdge.effectDistance = new Vector2(2, -2);
        Image icon = makeImage(chip.transform, "Icon", null, Color.white, new Vector2(-105f, 0f), new Vector2(54, 54));
        icon.sprite = ScrCommon.LoadSprite(iconPath);
        icon.preserveAspect = true;
        // When the icon sprite does not load, the icon image is disabled so no blank square shows.
        icon.enabled = icon.sprite != null;
        txt.transform.SetParent(chip.transform, false);
        styleText(txt, 30f, Color.white, new Vector2(25f, 0f), new Vector2(200f, 56f));
    }

    /// <summary>
    /// Shows the step from rank N to N+1 as N icons, an arrow and N+1 icons, centred in the row;
    /// without the icon sprite it falls back to large "+N &gt; +N+1" text.
    /// </summary>
    void refreshGain()
    {
        string statsNote = "<size=18><color=#d8b878>" + Lang.T("Stats rise right after ascending") + "</color></size>";
        gainNewest = null;
        if (spAscendIcon == null)
        {
            gainRow.gameObject.SetActive(false);
            txtGain.text = "<size=44>+" + curAscend + "  >  +" + (curAscend + 1) + "</size>\n" + statsNote;
            return;
        }

        gainRow.gameObject.SetActive(true);
        int oldCount = curAscend;
        int total = curAscend * 2 + 1;
        // For rank 2, total is 5 and step is min(46, 430/5-2) = 46, so icons are 48 wide and the
        // row starts at -(5*48+40)/2 = -140. Rank 7 gives 15 icons at about 28.7 units, which
        // fills the 470-unit row.
        float step = Mathf.Min(46f, (gainRow.sizeDelta.x - 40f) / total - 2f);
        float iconSize = step + 2f;
        float left = -(total * iconSize + 40f) / 2f;
        for (int i = 0; i < gainIcons.Length; i++)
        {
            Image icon = gainIcons[i];
            icon.gameObject.SetActive(i < total);
            if (i >= total) continue;
            // The arrow takes a 40-unit gap just before the first icon of the new rank; at rank 0
            // it comes before the single icon.
            if (i == oldCount)
            {
                txtGainArrow.rectTransform.anchoredPosition = new Vector2(left + 20f, 0f);
                left += 40f;
            }
            icon.rectTransform.sizeDelta = new Vector2(step, step);
            icon.rectTransform.anchoredPosition = new Vector2(left + iconSize / 2f, 0f);
            // Scale is reset here because Update pulses the newest icon, and an icon can stop
            // being the newest after a redraw.
            icon.rectTransform.localScale = Vector3.one;
            left += iconSize;
        }
        // The last visible icon is stored so Update can pulse it as the rank about to be gained.
        gainNewest = gainIcons[total - 1];
        txtGain.rectTransform.anchoredPosition = new Vector2(-70f, 48f);
        txtGain.rectTransform.sizeDelta = new Vector2(470f, 30f);
        txtGain.text = statsNote;
    }

    /// <summary>
    /// Shows or hides the info card, toggle and next-rank text together; the reason text is only
    /// ever hidden from here.
    /// </summary>
    void showInfo(bool on)
    {
        groupInfo.SetActive(on);
        // Checked for null because the toggle is built inside buildLayout.
        if (tglAuto != null) tglAuto.gameObject.SetActive(on);
        txtNext.gameObject.SetActive(on);
        if (!on) txtReason.gameObject.SetActive(false);
    }

    // The stage dims and collapses while no ninja is loaded for ascending.
    void refreshProgress()
    {
        bool loaded = selectedId != 0;
        // The orbit shows the current rank only when a ninja is loaded and no success animation
        // owns it; the aura also needs body art.
        if (ascendOrbit != null && !ascendFx)
            ascendOrbit.SetCount(loaded ? curAscend : 0);
        if (ascendAura != null)
            ascendAura.SetLevel(loaded && bodyArt ? curAscend : 0);
        stageGroup.anchoredPosition = new Vector2(0f, loaded ? 0f : EmptyShiftY);
        txtEmpty.gameObject.SetActive(!loaded);

        // Lv label: custom font and material once a ninja is loaded, default otherwise.
        if (loaded && fontLv != null)
        {
            txtSelectedLv.font = fontLv;
            if (matLv != null) txtSelectedLv.fontSharedMaterial = matLv;
            txtSelectedLv.fontSize = 28f;
            txtSelectedLv.color = Color.white;   // material supplies the stroke
            txtSelectedLv.fontStyle = FontStyles.Normal;
        }
        else
        {
            txtSelectedLv.font = lvFontDefault;
            txtSelectedLv.fontSharedMaterial = lvMatDefault;
            txtSelectedLv.fontSize = 26f;
            txtSelectedLv.color = Color.black;
            txtSelectedLv.fontStyle = FontStyles.Bold;
        }
        ((RectTransform)btnAscend.transform).anchoredPosition = new Vector2(0f, loaded ? ButtonY : EmptyButtonY);

        // Dots up to and including the current rank turn gold and links below it too; for example,
        // rank 3 lights dots 0 to 3 and links 0 to 2. Scales are reset because Update pulses the
        // next dot.
        for (int i = 0; i <= MaxAscend; i++)
        {
            bool reached = loaded && i <= curAscend;
            dots[i].gameObject.SetActive(true);
            dots[i].color = reached ? Gold : Dim;
            dots[i].transform.localScale = Vector3.one;
            dotNums[i].color = reached ? Ink : new Color(0.85f, 0.74f, 0.55f);
            if (i < MaxAscend) links[i].color = (loaded && i < curAscend) ? Gold : new Color(0.25f, 0.18f, 0.10f);
        }
        // The next-rank text is hidden at the top rank, where there is no next step.
        txtNext.gameObject.SetActive(loaded && curAscend < MaxAscend);
    }

    /// <summary>
    /// Unscaled time drives the resting animation and the charge-up, which boost scales from 0 to
    /// 1.
    /// </summary>
    void Update()
    {
        float dt = Time.unscaledDeltaTime;
        // Resting stage dressing: breathing background, or rotating gold rings as fallback.
        if (stageBg != null)
        {
            // At rest the background breathes between 0.98 and 1.02; at full boost it grows by
            // 0.10 more and wobbles by up to 3 degrees.
            float breathe = 1f + 0.02f * Mathf.Sin(Time.unscaledTime * 2f) + 0.10f * boost;
            stageBg.localScale = new Vector3(breathe, breathe, 1f);
            stageBg.localRotation = Quaternion.Euler(0f, 0f, boost * 3f * Mathf.Sin(Time.unscaledTime * 30f));
            Color gc = imgGlow.color;
            gc.a = 0.16f + 0.4f * boost;
            imgGlow.color = gc;
        }

        if (stageSpin != null)
        {
            // The rings turn at 18 degrees a second at rest and 438 at full boost, the inner ring
            // the other way at 0.6 times the speed, and both shrink by up to 12%.
            float speed = 18f + 420f * boost;                  // ease-in surge
            stageSpin.Rotate(0f, 0f, -speed * dt);
            stageSpin2.Rotate(0f, 0f, speed * 0.6f * dt);
            float squash = 1f - 0.12f * boost;                 // charge squash
            stageSpin2.localScale = stageSpin.localScale = new Vector3(squash, squash, 1f);
            Color gc = imgGlow.color;
            gc.a = 0.16f + 0.4f * boost;
            imgGlow.color = gc;
        }
        // Pulses the next rank's dot up to 1.18 times its size, the newest gain icon to 1.20 and,
        // if usable, the button to 1.03; the guard keeps curAscend+1 within the nine dots.
        if (selectedId != 0 && curAscend < MaxAscend)
        {
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
            dots[curAscend + 1].transform.localScale = Vector3.one * (1f + 0.18f * pulse);
            if (gainNewest != null)
                gainNewest.transform.localScale = Vector3.one * (1f + 0.20f * pulse);
            if (btnAscend.interactable)
                btnAscend.transform.localScale = Vector3.one * (1f + 0.03f * pulse);
        }
    }

    /// <summary>
    /// Fades the overlay from peak alpha to 0 over dur real seconds, then sets alpha 0 so no trace
    /// is left from the last frame.
    /// </summary>
    IEnumerator flash(Color c, float peak, float dur = 0.45f)
    {
        for (float t = 0; t < dur; t += Time.unscaledDeltaTime)
        {
            Color fc = c; fc.a = Mathf.Lerp(peak, 0f, t / dur);
            imgFlash.color = fc;
            yield return null;
        }
        imgFlash.color = new Color(c.r, c.g, c.b, 0f);
    }

    // ============ Runtime UI helpers ============
    Image makeImage(Transform parent, string name, Sprite sp, Color color, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        Image img = go.GetComponent<Image>();
        img.sprite = sp;
        img.color = color;
        img.raycastTarget = false;
        if (sp == UiShapes.Round()) img.type = Image.Type.Sliced;
        return img;
    }

    // `mat` overrides only the shared material of runtime-built texts,
    // and only when a custom font is given.
    TextMeshProUGUI makeText(Transform parent, string name, float size, Color color,
        Vector2 pos, Vector2 sz, TMP_FontAsset font = null, Material mat = null)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI tx = go.GetComponent<TextMeshProUGUI>();
        tx.font = font != null ? font : baseFont;   // baked asset, no per-text cloning
        if (font != null && mat != null) tx.fontSharedMaterial = mat;
        tx.fontStyle = FontStyles.Bold;
        tx.alignment = TextAlignmentOptions.Center;
        tx.textWrappingMode = TextWrappingModes.NoWrap;
        tx.raycastTarget = false;
        tx.outlineWidth = 0.25f;
        tx.outlineColor = Color.black;
        styleText(tx, size, color, pos, sz);
        tx.text = "";
        return tx;
    }

    /// <summary>
    /// Applies layout and style to both prefab and runtime texts; it also resets alignment and
    /// wrapping to centred and no-wrap, so callers that need wrapping set it again afterwards.
    /// </summary>
    void styleText(TextMeshProUGUI tx, float size, Color color, Vector2 pos, Vector2 sz)
    {
        RectTransform rt = tx.rectTransform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = sz;
        rt.anchoredPosition = pos;
        tx.fontSize = size;
        tx.enableAutoSizing = false;
        tx.color = color;
        tx.alignment = TextAlignmentOptions.Center;
        tx.textWrappingMode = TextWrappingModes.NoWrap;
    }

    // Restyle a prefab child that already exists on imgSelected.
    void placeChild(Transform parent, string name, Vector2 pos, Vector2 sz, float fontSize)
    {
        Transform t = parent.Find(name);
        if (t == null) return;
        RectTransform rt = (RectTransform)t;
        rt.sizeDelta = sz;
        rt.anchoredPosition = pos;
        TextMeshProUGUI tx = t.GetComponent<TextMeshProUGUI>();
        if (tx != null && fontSize > 0) { tx.fontSize = fontSize; tx.enableAutoSizing = false; }
    }

    /// <summary>
    /// Runs when another scene asked for a ninja to be preselected: it reloads the picker list and
    /// selects the row whose Id matches, and leaves the screen empty if none does.
    /// </summary>
    IEnumerator loadPendingSelect(int id)
    {
        DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P3NinjaAscendPicker",
            (d) => dt = d);
        if (dt == null) yield break;
        foreach (DataRow dr in dt.Rows)
        {
            if (dr["Id"].ToString() == id.ToString())
            {
                // Uses the same optional-column defaults as openPicker, so a preselected ninja
                // looks the same as one tapped in the picker.
                int lv = dr.Table.Columns.Contains("Lv") ? int.Parse(dr["Lv"].ToString()) : 60;
                byte ascend = byte.Parse(dr["Ascend"].ToString());
                byte attribute = dr.Table.Columns.Contains("Attribute") ? byte.Parse(dr["Attribute"].ToString()) : (byte)0;
                byte tier = dr.Table.Columns.Contains("Tier") ? byte.Parse(dr["Tier"].ToString()) : (byte)0;
                selectNinja(id, dr["Img"].ToString(), Lang.Ninja(dr["Name"].ToString()), lv, ascend, attribute, tier);
                break;
            }
        }
    }

    /// <summary>
    /// Wraps the shared notice so it can be started as a coroutine without the caller waiting on
    /// it.
    /// </summary>
    IEnumerator notice(string message)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, message);
    }

    /// <summary>
    /// The last flag tells the frame helper whether the icon is the large stage icon or a picker
    /// cell.
    /// </summary>
    void applyFrame(Image icon, int star, int tier = 0)
    {
        UiCardSparks.ApplyFrame(icon, star, tier,
            icon == imgSelected, null);
    }
}

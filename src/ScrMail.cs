/*
 * Runs the mail screen. It fetches the player's mail as one DataSet from a stored procedure and
 * fills three chip-selected lists (gift/system mail, battle logs, world-war reports), plus a chat
 * list reached only through its old row button. It builds each list by writing a template row's
 * labels and then cloning it. A list rebuilds only while its needReload flag is set, and GetData
 * raises all four flags after any fetch that returns at least four tables, so tab switches between
 * fetches only toggle panels. Clicking a system row stores its id, text and clone in shared fields
 * that the detail popup, claim and delete coroutines read later. Claim and delete-all refetch and
 * then redraw the gift list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Public fields are wired in the scene. Start hides the old tab row and the template rows, builds
/// the chips, skin and delete-all button in code, and then starts the first fetch.
/// </summary>
public class ScrMail : MonoBehaviour
{
    public Button btnSendMail;
    public Button btnCloseMail;
    public Button btnConfirm;
    public Button btnReject;
    public Button btnShowDelete;
    public Button btnCloseDetail;
    public Button btnShowMail;
    public Button btnClaim;
    public Button btnClaimAll;
    public GameObject btnBattle;
    public GameObject btnSystem;
    public GameObject btnChat;
    public GameObject btnWorldWar;
    public GameObject tabBattle;
    public GameObject tabSystem;
    public GameObject tabChat;
    public GameObject tabWorldWar;
    public GameObject panelDelete;
    public GameObject panelMail;
    public GameObject panelNotice;
    public GameObject panelDetail;
    public GameObject itemSystem;
    public GameObject itemChat;
    public GameObject itemBattle;
    public GameObject itemWorldWar;
    /// <summary>
    /// Clone of the last opened system row (or whatever setItem received); Delete destroys it once
    /// the server call returns.
    /// </summary>
    private GameObject item;
    public Transform panelBattle;
    public Transform panelSystem;
    public Transform panelChat;
    public Transform panelWorldWar;
    public TextMeshProUGUI idBattle;
    public TextMeshProUGUI idSystem;
    public TextMeshProUGUI idChat;
    public TextMeshProUGUI idS1;
    public TextMeshProUGUI nameS1;
    public TextMeshProUGUI createdAt;
    public TextMeshProUGUI createdAtSystem;
    public TextMeshProUGUI contentChat;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI nameBattle;
    public TextMeshProUGUI atBattle;
    public TextMeshProUGUI contentBattle;
    public TextMeshProUGUI contentSystem;
    public TextMeshProUGUI contentSystem2;
    public TextMeshProUGUI idWorldWar;
    public TextMeshProUGUI contentWorldWar;
    public TextMeshProUGUI contentWorldWar2;
    public GameObject scrollViewGift;
    public GameObject rootGift;
    public RectTransform contentGift;
    private string s1;
    public TMP_InputField content;
    /// <summary>
    /// Id of the mail the detail popup shows. Row clicks and setMailId set it, ClaimGift and Delete
    /// send it, and LoadGifts compares against it to drop a reply that arrives after another mail
    /// was opened.
    /// </summary>
    private string mailId = "0";
    private DataSet ds;
    /// <summary>
    /// Tables 0 to 3 of the fetched set, in this order. A fetch with fewer than four tables leaves
    /// the previous ones in place.
    /// </summary>
    private DataTable dtBattle;
    private DataTable dtSystem;
    private DataTable dtChat;
    private DataTable dtWorldWar;
    /// <summary>
    /// One flag per list (1 battle, 2 system, 3 chat, 4 world war). A list rebuilds only while its
    /// flag is true and clears the flag when it does. Only needReload4 starts true, so the gift
    /// list first draws only after GetData raises all four.
    /// </summary>
    private bool needReload1;
    private bool needReload2;
    private bool needReload3;
    private bool needReload4 = true;
    /// <summary>
    /// Layout cursor shared by all four list builders. x0,y0 is the template row's world position,
    /// y steps down 210 per row, and y0 - y becomes the content height.
    /// </summary>
    private float x0;
    private float y0;
    private float x;
    private float y;
    //popup words on the gift page
    private RectTransform popRibbon;
    private ScrollRect popBodyScroll;
    /// <summary>
    /// Popup body's y as first found by EnsurePopupExtras. LayoutDetail clamps from this value
    /// every time, so the popup never drifts from its previous placement.
    /// </summary>
    private float popBaseY;
    /// <summary>
    /// The popup's centre is clamped so that the body stays between these two y values. Their span,
    /// 350 - (-500) = 850, equals PopMaxH, which caps the height LayoutDetail works with and also
    /// sets the tab panels' height.
    /// </summary>
    private const float PopTop = 350f;
    private const float PopBottom = -500f;
    private const float PopMaxH = 850f;
    private const float PopBodyW = 460f;
    /// <summary>
    /// Chip tints applied by SetChips: gold for the selected chip, brown for the rest.
    /// </summary>
    private static readonly Color TabOn = new Color(1f, 0.85f, 0.35f, 1f);
    private static readonly Color TabOff = new Color(0.62f, 0.46f, 0.3f, 1f);
    /// <summary>
    /// Label copied from the system button. NewLabel takes its font and material from this label,
    /// so buildChips must set it before any label is made.
    /// </summary>
    private TextMeshProUGUI uiStyle;
    private Image chipGiftBg, chipBattleBg, chipWorldWarBg;
    private TextMeshProUGUI dotTxt;
    private TextMeshProUGUI popTitle, popBody;
    private GameObject giftDot, emptySystem, emptyBattle, emptyWorldWar;
    private Button btnDeleteAll;
    /// <summary>
    /// Chooses which coroutine the shared Confirm button runs. AskDelete sets it and DeleteAllMails
    /// clears it.
    /// </summary>
    private bool deleteAll;
    /// <summary>
    /// Body text of the opened system mail in the language picked when its row was built.
    /// LayoutDetail shows it, and showDetail reuses whatever was stored last.
    /// </summary>
    private string mailText = "";
    private TextMeshProUGUI deleteLabel;
    /// <summary>
    /// English wording of the dialog's own prompt, kept so a single delete can restore it after a
    /// delete-all prompt.
    /// </summary>
    private string deleteLabelEn = "";
    private Vector2 detailCloseHome;
    /// <summary>
    /// Gift grid metrics: 120×150 cards with 16 gaps, four per row. LayoutDetail and FillGifts both
    /// use them, so the popup height matches the grid.
    /// </summary>
    const float GiftCardW = 120f, GiftCardH = 150f, GiftGap = 16f;
    const int GiftCols = 4;

    void Start()
    {
        itemBattle.SetActive(false);
        itemSystem.SetActive(false);
        itemChat.SetActive(false);
        itemWorldWar.SetActive(false);

        //the chips replace the old tab row and carry the unread marks
        btnChat.SetActive(false);
        // The old chat and world-war row buttons and the chat tab stay hidden. World war is
        // reached through its chip instead.
        btnWorldWar.SetActive(false);
        tabChat.SetActive(false);
        tabWorldWar.SetActive(false);
        // Copies of those buttons are looked up by name under the same parent, and any name that
        // isn't found is skipped.
        foreach (string name in new string[] { "ButtonChat0", "ButtonWorldWar0" })
        {
            var t = btnChat.transform.parent.Find(name);
            if (t != null) t.gameObject.SetActive(false);
        }
        buildChips();
        buildSkin();
        sharpenImages();
        // The compose field keeps typed tags as literal characters instead of styling them.
        content.richText = false;

        StartCoroutine(init());

        btnBattle.GetComponent<Button>().onClick.AddListener(() => Battle());
        btnSystem.GetComponent<Button>().onClick.AddListener(() => system());
        btnChat.GetComponent<Button>().onClick.AddListener(() => Chat());
        btnWorldWar.GetComponent<Button>().onClick.AddListener(() => WorldWar());

        detailCloseHome = ((RectTransform)btnCloseDetail.transform).anchoredPosition;
        btnCloseDetail.onClick.AddListener(() => panelDetail.SetActive(false));
        btnShowMail.onClick.AddListener(() => panelMail.SetActive(true));
        // Send, confirm and claim each start a coroutine passed through ScrCommon.Guarded.
        btnSendMail.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,SendMail())));
        btnCloseMail.onClick.AddListener(() => panelMail.SetActive(false));
        btnShowDelete.onClick.AddListener(() => AskDelete(false));
        // deleteAll is read at click time, so the one Confirm button runs either the single or the
        // delete-all coroutine, whichever AskDelete last chose.
        btnConfirm.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,deleteAll ? DeleteAllMails() : Delete())));
        btnReject.onClick.AddListener(() => panelDelete.SetActive(false));
        btnClaim.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,ClaimGift())));

        SetupClaimAll();
    }

    //close buttons get a fixed size; bordered sprites are drawn sliced
    void sharpenImages()
    {
        foreach (var b in new Button[] { btnCloseDetail, btnCloseMail })
            if (b != null) ((RectTransform)b.transform).sizeDelta = new Vector2(71, 70);
        // Only Simple images whose sprite has a nonzero border switch to Sliced, so borderless art
        // still stretches whole. The true argument reaches inactive children too, such as the
        // template rows and popups.
        foreach (var im in GetComponentsInChildren<Image>(true))
        {
            var sp = im.sprite;
            if (sp == null || im.type != Image.Type.Simple || sp.border == Vector4.zero) continue;
            im.type = Image.Type.Sliced;
        }
    }

    //three chips over the list replace the old tab row;
    //the row buttons go, their panels stay
    void buildChips()
    {
        // Read before any NewLabel call, because every label built in code copies this one's font.
        uiStyle = btnSystem.GetComponentInChildren<TextMeshProUGUI>(true);
        var root = btnSystem.transform.parent;
        foreach (string name in new string[] { "ButtonSystem", "ButtonSystem0", "ButtonBattle", "ButtonBattle0" })
        {
            var t = root.Find(name);
            if (t != null) t.gameObject.SetActive(false);
        }
        // Chips sit at x -224, 0 and 224 with y 400, each 208 wide, leaving 16 between them. Their
        // order (gift, battle, world war) is the index order SetChips uses.
        var chipGift = MakeChip(root, "ChipGift", "Gifts", -224, out chipGiftBg);
        var chipBattle = MakeChip(root, "ChipBattle", "Battles", 0, out chipBattleBg);
        var chipWorldWar = MakeChip(root, "ChipWorldWar", "World War", 224, out chipWorldWarBg);
        chipGift.GetComponent<Button>().onClick.AddListener(() => system());
        chipBattle.GetComponent<Button>().onClick.AddListener(() => Battle());
        chipWorldWar.GetComponent<Button>().onClick.AddListener(() => WorldWar());
        //red dot with the gift-mail count
        var dot = ScrCommon.NewImage("Dot", chipGift, UiShapes.Disc(), UiPalette.Red, new Vector2(88, 22), new Vector2(36, 36), false);
        giftDot = dot.gameObject;
        dotTxt = NewLabel(dot.transform, "", 22, Color.white, Vector2.zero, new Vector2(36, 36));
        // Stays hidden until RefreshGiftDot counts at least one gifted row.
        giftDot.SetActive(false);
    }

    //brown framed panels for tabs and rows
    void buildSkin()
    {
        // All three tab panels get the same scale, size and offset, so each list lines up under
        // the chips.
        foreach (var tab in new GameObject[] { tabSystem, tabBattle, tabWorldWar })
        {
            var rt = (RectTransform)tab.transform;
            rt.localScale = new Vector3(0.94f, 0.94f, 1);
            rt.sizeDelta = new Vector2(720, PopMaxH);
            rt.anchoredPosition = new Vector2(0, -60);
        }
        // Each template row gets a darker fill inset 3 units over a lighter rounded base, which
        // leaves a visible border. Clones made later inherit it, and DecorateRow finds the child
        // by the name Fill.
        foreach (GameObject it in new GameObject[] { itemSystem, itemBattle, itemWorldWar })
        {
            var img = it.GetComponent<Image>();
            img.sprite = UiShapes.Round();
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 1.5f;
            img.color = new Color(0.46f, 0.31f, 0.16f, 1f);
            var fill = ScrCommon.NewImage("Fill", it.transform, UiShapes.Round(),
                new Color(0.24f, 0.155f, 0.09f, 1f), Vector2.zero, Vector2.zero, true);
            Stretch(fill.transform as RectTransform);
            var rt = fill.transform as RectTransform;
            rt.offsetMin = new Vector2(3, 3);
            rt.offsetMax = new Vector2(-3, -3);
            fill.transform.SetAsFirstSibling();     //under the text objects
        }
        foreach (TextMeshProUGUI t in new[] { contentSystem, contentSystem2, contentBattle, nameBattle, contentWorldWar, contentWorldWar2 })
            if (t != null) t.color = UiPalette.TextOnDark;
        foreach (TextMeshProUGUI t in new[] { createdAtSystem, atBattle })
            if (t != null) t.color = UiPalette.SubOnDark;
        // Called here so the delete-all button exists before RefreshGiftDot positions the footer.
        BuildDeleteAll();
    }

    /// <summary>
    /// Makes the rect fill its parent exactly; callers then set offsets to inset it.
    /// </summary>
    static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Builds one chip on the button row's parent at (x, 400) and returns its rect. The background
    /// goes out through bg so SetChips can tint it later.
    /// </summary>
    RectTransform MakeChip(Transform root, string name, string label, float x, out Image bg)
    {
        var rt = ScrCommon.NewRect(name, root, new Vector2(x, 400), new Vector2(208, 64));
        // Taking the battle tab's sibling index puts the chip just before that tab in draw order,
        // so the panels draw over it.
        rt.SetSiblingIndex(tabBattle.transform.GetSiblingIndex());    //behind the panels
        bg = rt.gameObject.AddComponent<Image>();
        bg.sprite = btnShowMail.image.sprite;   //the skin's gold panel art
        bg.type = Image.Type.Sliced;
        rt.gameObject.AddComponent<Button>().targetGraphic = bg;
        rt.gameObject.AddComponent<UiPressScale>();
        //one line, auto-fitted; TMP word-wraps by default and stacks words
        var t = NewLabel(rt, Lang.T(label), 28, Color.white, new Vector2(10, 0), new Vector2(160, 56));
        t.enableAutoSizing = true;
        t.fontSizeMin = 18; t.fontSizeMax = 28;
        return rt;
    }

    /// <summary>
    /// Index 0 is gift, 1 battle, 2 world war. Any other value leaves all three chips in the off
    /// tint.
    /// </summary>
    void SetChips(int tab)
    {
        var chips = new[] { chipGiftBg, chipBattleBg, chipWorldWarBg };
        for (int i = 0; i < 3; i++) chips[i].color = i == tab ? TabOn : TabOff;
    }

    /// <summary>
    /// Labels come out bold, centred and unwrapped, and they ignore raycasts so they never block
    /// the button under them.
    /// </summary>
    TextMeshProUGUI NewLabel(Transform parent, string text, float size, Color color, Vector2 pos, Vector2 box)
    {
        var t = ScrCommon.NewRect("Text", parent, pos, box).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = uiStyle.font; t.fontSharedMaterial = uiStyle.fontSharedMaterial;
        t.fontStyle = FontStyles.Bold;
        t.text = text; t.fontSize = size; t.color = color;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// A row counts as gifted when any of Gift1 to Gift6 parses above zero. For example, Gift1 = 0
    /// and Gift2 = 3 returns true at the second column. Each column must hold an integer, because
    /// int.Parse throws otherwise.
    /// </summary>
    static bool RowHasGift(DataRow row)
    {
        for (int i = 1; i <= 6; i++)
            if (int.Parse(row["Gift" + i].ToString()) > 0) return true;
        return false;
    }

    //claimable mails first
    List<DataRow> OrderedSystem()
    {
        // Two passes keep table order within each group. For example, rows A (no gift), B (gift)
        // and C (gift) come out as B, C, A.
        var list = new List<DataRow>();
        if (dtSystem == null) return list;
        foreach (DataRow r in dtSystem.Rows) if (RowHasGift(r)) list.Add(r);
        foreach (DataRow r in dtSystem.Rows) if (!RowHasGift(r)) list.Add(r);
        return list;
    }

    /// <summary>
    /// Counts gifted rows. The dot shows only when the count is above zero and reads 9+ past nine,
    /// so 12 shows as 9+. The same count decides the footer layout through PlaceActions.
    /// </summary>
    void RefreshGiftDot()
    {
        int n = 0;
        if (dtSystem != null) foreach (DataRow r in dtSystem.Rows) if (RowHasGift(r)) n++;
        giftDot.SetActive(n > 0);
        dotTxt.text = n > 9 ? "9+" : n.ToString();
        PlaceActions(n > 0);
    }

    //the two actions share the footer: gifted mail puts them side by side,
    //the plain one centres a lone button
    void PlaceActions(bool claim)
    {
        // With gifts, claim-all sits at x 140 and delete-all at -140. Without gifts, claim-all
        // hides and delete-all centres at 0. Delete-all shows in both cases, and each button is
        // skipped when it is absent.
        bool both = claim;
        if (btnClaimAll != null)
        {
            btnClaimAll.gameObject.SetActive(claim);
            ((RectTransform)btnClaimAll.transform).anchoredPosition = new Vector2(both ? 140 : 0, -8);
        }
        if (btnDeleteAll != null)
        {
            btnDeleteAll.gameObject.SetActive(true);
            ((RectTransform)btnDeleteAll.transform).anchoredPosition = new Vector2(both ? -140 : 0, -8);
        }
    }

    //a second button next to the claim-all one
    void BuildDeleteAll()
    {
        // Without a claim-all button nothing is built and btnDeleteAll stays null, which
        // PlaceActions tolerates.
        if (btnClaimAll == null) return;
        // The clone copies claim-all's look and size. RemoveAllListeners drops any code-added
        // listeners it carried, and the delete-all handler is attached at the end.
        var go = Object.Instantiate(btnClaimAll.gameObject, btnClaimAll.transform.parent);
        go.name = "ButtonDeleteAll";
        ((RectTransform)btnClaimAll.transform).sizeDelta = new Vector2(260, 68);
        ((RectTransform)go.transform).sizeDelta = new Vector2(260, 68);
        btnDeleteAll = go.GetComponent<Button>();
        btnDeleteAll.onClick.RemoveAllListeners();
        var dimg = go.GetComponent<Image>();
        dimg.sprite = btnShowDelete.image.sprite;
        dimg.color = Color.white;
        var t = go.GetComponentInChildren<TextMeshProUGUI>(true);
        var src = btnShowDelete.GetComponentInChildren<TextMeshProUGUI>(true);
        if (src != null) t.color = src.color;      //same plate as Delete
        t.rectTransform.offsetMin = new Vector2(10, 4);
        t.rectTransform.offsetMax = new Vector2(-10, -4);
        // When the label has a LocalizedText component, its english value is replaced so it keeps
        // this wording. The text is then set directly as well.
        var loc = t.GetComponent<LocalizedText>();
        if (loc != null) loc.english = "Delete all";
        else t.text = Lang.T("Delete all");
        //the shared dialog serves both buttons, its words are set at click
        t.text = Lang.T("Delete all");
        // The prompt is the first text in panelDelete that is not inside a button. Its English
        // wording is saved so single delete can restore it. Without a LocalizedText component the
        // saved wording is "Delete?".
        foreach (var tx in panelDelete.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (tx.GetComponentInParent<Button>() == null)
            {
                deleteLabel = tx;
                var loc2 = tx.GetComponent<LocalizedText>();
                deleteLabelEn = loc2 != null ? loc2.english : "Delete?";
                break;
            }
        btnDeleteAll.onClick.AddListener(() => AskDelete(true));
    }

    /// <summary>
    /// Rewrites the shared prompt on every open because one dialog serves both buttons. The flag
    /// set here decides what Confirm runs.
    /// </summary>
    void AskDelete(bool all)
    {
        deleteAll = all;
        if (deleteLabel != null)
        {
            var loc = deleteLabel.GetComponent<LocalizedText>();
            string en = all ? "Delete all mails without gifts?" : deleteLabelEn;
            if (loc != null) loc.english = en;
            deleteLabel.text = Lang.T(en);
        }
        panelDelete.SetActive(true);
    }

    //claimable mails get a gold border, a pulsing gift icon, an edge bar and a ribbon
    void DecorateRow(GameObject it, bool hasGift)
    {
        // Plain rows keep the skin from buildSkin. Gifted rows rely on the Fill and ImageGift
        // children that clones of the skinned system template carry.
        if (!hasGift) return;
        it.GetComponent<Image>().color = new Color(0.85f, 0.62f, 0.2f, 1f);
        it.transform.Find("Fill").GetComponent<Image>().color = new Color(0.34f, 0.21f, 0.08f, 1f);
        UiIdleFx.Add(it.transform.Find("ImageGift").gameObject, UiIdleFx.Mode.Pulse, 0.8f, 0.08f, 0);
        // An 8-wide bar anchored down the left edge, spanning the row's height less 28 and inset
        // 10 from the edge.
        var edge = ScrCommon.NewRect("Edge", it.transform, Vector2.zero, new Vector2(8, -28));
        edge.anchorMin = new Vector2(0, 0); edge.anchorMax = new Vector2(0, 1); edge.pivot = new Vector2(0, 0.5f);
        edge.anchoredPosition = new Vector2(10, 0);
        var bar = edge.gameObject.AddComponent<Image>();
        bar.color = UiPalette.Gold; bar.raycastTarget = false;
        var rib = ScrCommon.NewImage("Ribbon", it.transform, UiShapes.Round(),
            UiPalette.Gold, new Vector2(-250, 66), new Vector2(150, 36), true);
        NewLabel(rib.transform, Lang.T("Has gift"), 20, UiPalette.Ink, Vector2.zero, new Vector2(146, 32));
    }

    //a tab with no mail holds a centred placeholder instead of nothing
    GameObject ShowEmpty(GameObject tab, GameObject slot, bool show)
    {
        // Creates the placeholder label on the first call and returns it, so the caller keeps one
        // label per tab. Later calls only toggle it.
        if (slot == null)
            slot = NewLabel(tab.transform, Lang.T("No mail"), 32, UiPalette.Dim,
                Vector2.zero, new Vector2(500, 80)).gameObject;
        slot.SetActive(show);
        return slot;
    }

    void SetupClaimAll()
    {
        if (btnClaimAll == null) return;
        btnClaimAll.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,ClaimAll())));
    }

    /// <summary>
    /// Result 1 reports the claimed count, plus a full-slot note when Full parses above zero.
    /// Result 2 reports a full slot. A missing row or any other value reports nothing to claim. In
    /// every case the popup closes and the gift list redraws after a refetch.
    /// </summary>
    IEnumerator ClaimAll()
    {
        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P1MailClaimAll",
            (DataRow d) => { dr = d; });
        // A missing reply row is treated as result 0.
        string r = dr != null ? dr["Result"].ToString() : "0";
        if (r == "1")
        {
            int full = 0; int.TryParse(dr["Full"].ToString(), out full);
            StartCoroutine(Notice(Lang.T("Claimed gifts from ") + dr["Claimed"] + Lang.T(" mails")
                + (full > 0 ? "\n" + Lang.T("Full slot!") : "")));
        }
        else if (r == "2") StartCoroutine(Notice(Lang.T("Full slot!")));
        else StartCoroutine(Notice(Lang.T("No gifts to claim")));
        panelDetail.SetActive(false);
        ScrMain.NeedReloadMail = true;
        // Raised before GetData, so the gift list redraws even if the fetch returns fewer than
        // four tables.
        needReload2 = true;
        yield return GetData();
        system();
    }

    /// <summary>
    /// First fetch, then the gift tab opens as the default view.
    /// </summary>
    IEnumerator init()
    {
        yield return GetData();
        system();
    }

    //the server hands over the battle log; a V9 log opens the replay scene
    IEnumerator OpenWorldWar(int battleId)
    {
        // Fetches the world-war log by battle id. Only a log starting with "V9|" loads the replay
        // scene, with the log, side and round preset in BattleContext. A missing, null or other
        // log ends the coroutine with only IdGame and OnClose changed.
        BattleContext.IdGame = battleId;
        BattleContext.OnClose = null;
        DataRow dr = null;
        yield return Connect.Exec2("EXECUTE dbo.P2BattleWorldWarLog @Id = " + battleId,
            (DataRow r) => { dr = r; });
        string log = dr != null && dr.Table.Columns.Contains("Log")
            && dr["Log"] != System.DBNull.Value ? dr["Log"].ToString() : "";
        if (log.StartsWith("V9|"))
        {
            // MeAtk defaults to "1" when the column is absent or null. "0" or "False" maps to team
            // 2, and anything else to team 1.
            string me = dr.Table.Columns.Contains("MeAtk")
                && dr["MeAtk"] != System.DBNull.Value ? dr["MeAtk"].ToString() : "1";
            BattleContext.PresetLog = log;
            BattleContext.PresetMeTeam = (me == "0" || me == "False") ? 2 : 1;
            // Round falls back to 0 when the column is missing or its value doesn't parse.
            BattleContext.PresetRound = dr.Table.Columns.Contains("Round")
                && int.TryParse(dr["Round"].ToString(), out int rd) ? rd : 0;
            SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
            yield break;
        }
    }

    /// <summary>
    /// Picks the 9vs9 procedure when BattleContext.Is9vs9 is set. The set must hold the battle,
    /// system, chat and world-war tables in that order. On null or fewer than four tables, the old
    /// tables, flags and dot stay as they were.
    /// </summary>
    IEnumerator GetData()
    {
        yield return Connect.Exec4(
            BattleContext.Is9vs9 ? "EXECUTE dbo.P4Mail_9vs9" : "EXECUTE dbo.P4Mail",
            (DataSet d) => { ds = d; });
        if (ds != null && ds.Tables.Count >= 4)
        {
            dtBattle = ds.Tables[0];
            dtSystem = ds.Tables[1];
            dtChat = ds.Tables[2];
            dtWorldWar = ds.Tables[3];
            needReload1 = needReload2 = needReload3 = needReload4 = true;
            RefreshGiftDot();
        }
    }

    /// <summary>
    /// Shows the battle tab. The list rebuilds only when needReload1 is set.
    /// </summary>
    void Battle()
    {
        SetChips(1);
        tabBattle.SetActive(true);
        tabSystem.SetActive(false);
        tabChat.SetActive(false);
        tabWorldWar.SetActive(false);

        if (!needReload1) return;
        needReload1 = false;
        // The template is switched on so its clones come out active, then switched off again after
        // the loop.
        itemBattle.SetActive(true);

        // The template's world position seeds the cursor. Each clone is placed in world space and
        // then y drops by 210.
        x0 = itemBattle.transform.position.x;
        y0 = itemBattle.transform.position.y;
        x = x0;
        y = y0;

        // Child 0 is the template and is kept; the rest are destroyed. Destroy takes effect at the
        // end of the frame, so childCount doesn't shrink during the loop.
        for (int i = 1; i < panelBattle.childCount; i++)
            Destroy(panelBattle.GetChild(i).gameObject);
        if (dtBattle != null)
        {
            foreach (DataRow r in dtBattle.Rows)
            {
                // Copied to a local so each replay listener captures its own row's id. int.Parse
                // requires Id to hold an integer.
                int battleId = int.Parse(r["Id"].ToString());
                bool win = r["Win"] != System.DBNull.Value && r["Win"].ToString() == "True";
                // The template's own labels are written before each Instantiate, so every clone
                // carries its row's text.
                idBattle.text = r["Id"].ToString();
                nameBattle.text = Lang.T("From: ") + r["Name"].ToString() + Lang.T(" Attack");
                atBattle.text = Lang.T("At: ") + r["CreatedAt"].ToString();
                contentBattle.text = Lang.T(win ? "You lose" : "You win");

                GameObject o = Instantiate(itemBattle);
                o.transform.SetParent(panelBattle.transform, false);
                o.transform.position = new Vector2(x, y);
                // Replay sets the battle id, clears OnClose and loads the replay scene additively
                // over this screen.
                o.transform.Find("ButtonReplay").GetComponent<Button>().onClick.AddListener(() =>
                {
                    BattleContext.IdGame = battleId;
                    BattleContext.OnClose = null;
                    SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
                });

                y -= 210;
            }
        }
        itemBattle.SetActive(false);
        emptyBattle = ShowEmpty(tabBattle, emptyBattle, dtBattle == null || dtBattle.Rows.Count == 0);
        // The content height is the total drop, so three rows give y0 - y = 630.
        panelBattle.GetComponent<RectTransform>().sizeDelta = new Vector2(0, y0 - y);
    }

    /// <summary>
    /// Gift-tab builder. It uses the same cursor and template scheme as Battle, but takes rows from
    /// OrderedSystem and gives each clone a click handler that opens the detail popup. It refreshes
    /// the red dot after every rebuild.
    /// </summary>
    void system()
    {
        SetChips(0);
        tabBattle.SetActive(false);
        tabSystem.SetActive(true);
        tabChat.SetActive(false);
        tabWorldWar.SetActive(false);

        if (!needReload2) return;
        needReload2 = false;
        itemSystem.SetActive(true);

        x0 = itemSystem.transform.position.x;
        y0 = itemSystem.transform.position.y;
        x = x0;
        y = y0;

        for (int i = 1; i < panelSystem.childCount; i++)
            Destroy(panelSystem.GetChild(i).gameObject);
        if (dtSystem != null)
        {
            foreach (DataRow r in OrderedSystem())
            {
                string rowMailId = r["Id"].ToString();
                bool hasGift = RowHasGift(r);
                // The popup text: Content2 when the game is in Vietnamese and Content2 is present,
                // otherwise Content.
                string body = (Lang.IsVietnamese && r["Content2"] != System.DBNull.Value
                    ? r["Content2"] : r["Content"]).ToString();

                idSystem.text = rowMailId;
                createdAtSystem.text = Lang.T("At: ") + r["CreatedAt"].ToString();
                //<noparse>: mail text is shown as written, not as rich text
                contentSystem.text = "<noparse>" + r["Content"].ToString() + "</noparse>";
                // Both language labels are filled, and only the one for the current language stays
                // visible.
                contentSystem2.text = "<noparse>" + (r["Content2"] != System.DBNull.Value
                    ? r["Content2"].ToString() : r["Content"].ToString()) + "</noparse>";
                contentSystem.gameObject.SetActive(!Lang.IsVietnamese);
                contentSystem2.gameObject.SetActive(Lang.IsVietnamese);

                GameObject newItem = Instantiate(itemSystem);
                newItem.transform.SetParent(panelSystem.transform, false);
                newItem.transform.position = new Vector2(x, y);
                newItem.transform.Find("ImageGift").gameObject.SetActive(hasGift);
                DecorateRow(newItem, hasGift);
                // Captures this row's id, text, gift flag and clone, and writes them to the shared
                // fields that LayoutDetail, ClaimGift and Delete read. Gifted mail shows Claim and
                // the gift grid, plain mail shows Delete, and the reply button stays hidden.
                newItem.GetComponent<Button>().onClick.AddListener(() =>
                {
                    mailId = rowMailId;
                    mailText = body;
                    item = newItem;
                    btnShowMail.gameObject.SetActive(false);
                    btnClaim.gameObject.SetActive(hasGift);
                    btnShowDelete.gameObject.SetActive(!hasGift);
                    scrollViewGift.SetActive(hasGift);
                    LayoutDetail(hasGift ? 1 : 0);  //size it before the cards land on it
                    // LoadGifts lays the popup out again once the real gift count is known.
                    if (hasGift) StartCoroutine(LoadGifts(rowMailId));
                    panelDetail.SetActive(true);
                });

                y -= 210;
            }
        }
        itemSystem.SetActive(false);
        // The placeholder shows when the table is null or has no rows.
        emptySystem = ShowEmpty(tabSystem, emptySystem, dtSystem == null || dtSystem.Rows.Count == 0);
        RefreshGiftDot();
        panelSystem.GetComponent<RectTransform>().sizeDelta = new Vector2(0, y0 - y);
    }

    /// <summary>
    /// Chat-list builder. It toggles the old row buttons instead of the chips and has no empty
    /// placeholder. Names and content go through ScrChat.esc and are wrapped in noparse.
    /// </summary>
    void Chat()
    {
        btnBattle.SetActive(true);
        btnSystem.SetActive(true);
        btnChat.SetActive(false);
        btnWorldWar.SetActive(true);
        tabBattle.SetActive(false);
        tabSystem.SetActive(false);
        tabChat.SetActive(true);
        tabWorldWar.SetActive(false);

        if (!needReload3) return;
        needReload3 = false;
        itemChat.SetActive(true);

        x0 = itemChat.transform.position.x;
        y0 = itemChat.transform.position.y;
        x = x0;
        y = y0;

        for (int i = 1; i < panelChat.childCount; i++)
            Destroy(panelChat.GetChild(i).gameObject);
        if (dtChat != null)
        {
            foreach (DataRow r in dtChat.Rows)
            {
                idChat.text = r["Id"].ToString();
                idS1.text = r["S1"].ToString();
                nameS1.text = Lang.T("From: ") + "<noparse>" + ScrChat.esc(r["Name"].ToString()) + "</noparse>";
                createdAt.text = Lang.T("At: ") + r["CreatedAt"].ToString();
                contentChat.text = "<noparse>" + ScrChat.esc(r["Content"].ToString()) + "</noparse>";

                GameObject o = Instantiate(itemChat);
                o.transform.SetParent(panelChat.transform, false);
                o.transform.position = new Vector2(x, y);

                y -= 210;
            }
        }
        itemChat.SetActive(false);
        panelChat.GetComponent<RectTransform>().sizeDelta = new Vector2(0, y0 - y);
    }

    void WorldWar()
    {
        SetChips(2);
        tabBattle.SetActive(false);
        tabSystem.SetActive(false);
        tabChat.SetActive(false);
        tabWorldWar.SetActive(true);

        if (!needReload4) return;
        needReload4 = false;
        itemWorldWar.SetActive(true);

        x0 = itemWorldWar.transform.position.x;
        y0 = itemWorldWar.transform.position.y;
        x = x0;
        y = y0;

        for (int i = 1; i < panelWorldWar.childCount; i++)
            Destroy(panelWorldWar.GetChild(i).gameObject);
        if (dtWorldWar != null)
        {
            foreach (DataRow r in dtWorldWar.Rows)
            {
                // The replay uses BattleId, not the mail's Id. It is captured per row.
                int battleId = int.Parse(r["BattleId"].ToString());
                idWorldWar.text = r["Id"].ToString();
                contentWorldWar.text = "<noparse>" + r["Content"].ToString() + "</noparse>";
                contentWorldWar2.text = "<noparse>" + (r["Content2"] != System.DBNull.Value
                    ? r["Content2"].ToString() : r["Content"].ToString()) + "</noparse>";
                contentWorldWar.gameObject.SetActive(!Lang.IsVietnamese);
                contentWorldWar2.gameObject.SetActive(Lang.IsVietnamese);

                GameObject o = Instantiate(itemWorldWar);
                o.transform.SetParent(panelWorldWar.transform, false);
                o.transform.position = new Vector2(x, y);
                // Replay runs OpenWorldWar for this row's battle through ScrCommon.Guarded.
                o.transform.Find("ButtonReplay").GetComponent<Button>().onClick.AddListener(
                    () => StartCoroutine(ScrCommon.Guarded(this,OpenWorldWar(battleId))));
                y -= 210;
            }
        }
        itemWorldWar.SetActive(false);
        emptyWorldWar = ShowEmpty(tabWorldWar, emptyWorldWar,
            dtWorldWar == null || dtWorldWar.Rows.Count == 0);
        panelWorldWar.GetComponent<RectTransform>().sizeDelta = new Vector2(0, y0 - y);
    }

    /// <summary>
    /// Takes the id from a label's text and writes the same field a system-row click writes.
    /// </summary>
    public void setMailId(TextMeshProUGUI id)
    {
        mailId = id.text;
    }

    public void setItem(GameObject it)
    {
        item = it;
    }

    /// <summary>
    /// Opens the popup in reply mode. s1 comes from the label, the gift grid and Claim are hidden,
    /// and reply and Delete show. The layout uses whatever mailText was stored last.
    /// </summary>
    public void showDetail(TextMeshProUGUI id)
    {
        s1 = id.text;
        scrollViewGift.SetActive(false);
        LayoutDetail(0);
        btnShowMail.gameObject.SetActive(true);
        btnClaim.gameObject.SetActive(false);
        btnShowDelete.gameObject.SetActive(true);
        panelDetail.SetActive(true);
    }

    /// <summary>
    /// Empty input sends nothing. The recipient and text go through Sql.Str into the call.
    /// Afterwards the field clears, the panel closes and "Sent" shows; the call's outcome is never
    /// read.
    /// </summary>
    IEnumerator SendMail()
    {
        if (content.text == "") yield break;
        yield return Connect.Exec0("EXECUTE dbo.P0SendMail @S2 = " + Sql.Str(s1) + ", @Content = " + Sql.Str(content.text));
        content.text = "";
        panelMail.SetActive(false);
        StartCoroutine(Notice(Lang.T("Sent")));
    }

    /// <summary>
    /// Clears old cards (child 0 is kept as the template), hides the template, then fetches. If
    /// another mail was opened while waiting, mailId no longer equals forMailId and the reply is
    /// dropped, so cards never land under the wrong mail.
    /// </summary>
    IEnumerator LoadGifts(string forMailId)
    {
        for (int i = contentGift.childCount - 1; i >= 1; i--)
            Destroy(contentGift.GetChild(i).gameObject);
        rootGift.SetActive(false);
        DataTable dtGift = null;
        yield return Connect.Exec3("EXECUTE dbo.P3MailGift @MailId = " + Sql.Str(forMailId),
            (DataTable d) => { dtGift = d; });
        if (dtGift == null || mailId != forMailId) yield break;
        FillGifts(dtGift);
    }

    /// <summary>
    /// Resizes the popup for the real count, then places one rootGift clone per row on the grid
    /// UiClaimPopup computes, shifted right by half the panel width.
    /// </summary>
    void FillGifts(DataTable dtGift)
    {
        int n = dtGift.Rows.Count;
        LayoutDetail(n);
        var grt = rootGift.GetComponent<RectTransform>();   //prefab cell widget
        var sizes = UiClaimPopup.RowSizes(n, GiftCols);
        // Card-to-card steps: 136 across and 166 down.
        float pitch = GiftCardW + GiftGap, rowPitch = GiftCardH + GiftGap;
        float panelW = ((RectTransform)scrollViewGift.transform).sizeDelta.x;
        int idx = 0;
        foreach (DataRow r in dtGift.Rows)
        {
            GameObject it = Instantiate(rootGift, contentGift);
            it.SetActive(true);
            it.GetComponent<RectTransform>().anchoredPosition =
                UiClaimPopup.GridPos(idx, sizes, pitch, rowPitch) + new Vector2(panelW * 0.5f, 0);
            idx++;

            LayoutCard(it.transform);
            string img = r["Img"].ToString();
            // Type 1 art loads from the head subfolder: a path containing "ninja/" becomes
            // "ninja/head/".
            if (r["GiftType"].ToString() == "1") img = img.Replace("ninja/", "ninja/head/");
            int star = 0; int.TryParse(r["Star"].ToString(), out star);
            int giftType = 0; int.TryParse(r["GiftType"].ToString(), out giftType);
            // Only types 1 and 2 with a star above zero get a card frame; every other gift sits in
            // a UiClaimPopup slot.
            bool hasCard = (giftType == 1 || giftType == 2) && star > 0;
            var head = it.transform.Find("ImageCardHead").GetComponent<Image>();
            SetCardImage(head, ScrCommon.LoadSprite("Images/" + img));
            FitNative(head, hasCard ? 96 : 84);     //never upscale the pixel art
            it.transform.Find("ImageCardFrame").gameObject.SetActive(false);
            if (hasCard) UiCardSparks.ApplyFrame(head, star, 0, false, null, true);
            else UiClaimPopup.Slot(it.transform,
                ((RectTransform)head.transform).anchoredPosition, 108f);

            long qty;
            var qn = it.transform.Find("Quantity/Text (TMP)").GetComponent<TextMeshProUGUI>();
            // A quantity that parses as a long is shortened by ScrCommon.FormatK; otherwise the
            // raw text shows.
            qn.text = long.TryParse(r["Quantity"].ToString(), out qty)
                ? ScrCommon.FormatK(qty) : r["Quantity"].ToString();
            //quantity-1 rewards read cleaner without the tag
            it.transform.Find("Quantity").gameObject.SetActive(!hasCard || r["Quantity"].ToString() != "1");
            // In Vietnamese the name comes from ScrCommon.DbName with Name2; otherwise both labels
            // get Name.
            string nEn = r["Name"].ToString();
            string nVi = Lang.IsVietnamese ? ScrCommon.DbName(nEn, r["Name2"]) : nEn;
            var tEn = it.transform.Find("TextName_en").GetComponent<TextMeshProUGUI>();
            var tVi = it.transform.Find("TextName_vi").GetComponent<TextMeshProUGUI>();
            tEn.text = nEn; tVi.text = nVi;
            tEn.gameObject.SetActive(!Lang.IsVietnamese);
            tVi.gameObject.SetActive(Lang.IsVietnamese);
        }
        // The template stays hidden and only its clones show.
        rootGift.SetActive(false);
        //the content is as wide as the gift panel
        contentGift.sizeDelta = new Vector2(panelW, contentGift.sizeDelta.y);
    }

    //--- detail popup

    //title ribbon and scrolling body, created once
    void EnsurePopupExtras()
    {
        // popTitle doubles as the built flag, so later calls return at once. The body is the claim
        // button's parent, and its y on the first call becomes popBaseY.
        if (popTitle != null) return;
        var body = (RectTransform)btnClaim.transform.parent;
        popBaseY = body.anchoredPosition.y;
        var pop = body.gameObject.AddComponent<UiPopup>();
        pop.dim = panelDetail.GetComponent<Image>();
        pop.dimAlpha = 0.6f;
        //gold ribbon holding the title
        var rib = ScrCommon.NewImage("Ribbon", body, UiShapes.Round(),
            UiPalette.Gold, Vector2.zero, new Vector2(380, 64), true);
        var fill = ScrCommon.NewImage("Fill", rib.transform, UiShapes.Round(),
            new Color(0.24f, 0.155f, 0.09f, 1f), Vector2.zero, Vector2.zero, true);
        Stretch(fill.transform as RectTransform);
        var rt = fill.transform as RectTransform;
        rt.offsetMin = new Vector2(4, 4); rt.offsetMax = new Vector2(-4, -4);
        popRibbon = (RectTransform)rib.transform;
        popTitle = NewLabel(rib.transform, "", 32, UiPalette.Gold, Vector2.zero, new Vector2(370, 56));
        popTitle.enableVertexGradient = true;
        var hi = new Color(1f, 0.9f, 0.55f); var lo = new Color(0.95f, 0.65f, 0.15f);
        popTitle.colorGradient = new VertexGradient(hi, hi, lo, lo);
        // The body text lives in a masked, fixed-width ScrollRect. LayoutDetail sets its height
        // and turns vertical scrolling on only when the text is taller.
        var sv = ScrCommon.NewRect("BodyScroll", body, Vector2.zero, new Vector2(PopBodyW, 84));
        sv.gameObject.AddComponent<Image>().color = Color.clear;
        sv.gameObject.AddComponent<RectMask2D>();
        popBodyScroll = sv.gameObject.AddComponent<ScrollRect>();
        popBodyScroll.horizontal = false;
        popBodyScroll.movementType = ScrollRect.MovementType.Clamped;
        popBodyScroll.viewport = sv;
        popBody = NewLabel(sv, "", 28, UiPalette.Ink, Vector2.zero, new Vector2(PopBodyW, 84));
        popBody.fontStyle = FontStyles.Normal;
        popBody.textWrappingMode = TextWrappingModes.Normal;
        popBody.overflowMode = TextOverflowModes.Overflow;
        popBody.lineSpacing = 10;
        var brt = popBody.rectTransform;    //full-width top strip: measured height
        brt.anchorMin = new Vector2(0, 1); brt.anchorMax = new Vector2(1, 1);
        brt.pivot = new Vector2(0.5f, 1);
        brt.anchoredPosition = Vector2.zero;
        popBodyScroll.content = brt;
    }

    //sizes the popup to the text and the gift grid, then places the buttons
    void LayoutDetail(int giftCount)
    {
        // Height is fixed parts plus the text. With 5 gifts: nRows = (5+3)/4 = 2, gridH = 2·150+16
        // = 316, workFixed = 116+316+108 = 540, so the text area is clamped to 32..310 and h = 540
        // plus it. Without gifts workFixed is 208 and h is at least 260.
        EnsurePopupExtras();
        var body = (RectTransform)btnClaim.transform.parent;
        var close = (RectTransform)btnCloseDetail.transform;
        popTitle.text = Lang.T("System mail");
        string words = "<noparse>" + mailText + "</noparse>";
        popBody.text = words;
        float textH = popBody.GetPreferredValues(words, PopBodyW, 0).y;
        bool hasCards = giftCount > 0;
        // Text measuring at most 60 high is centred; taller text aligns top left.
        popBody.alignment = textH <= 60 ? TextAlignmentOptions.Center : TextAlignmentOptions.TopLeft;
        int nRows = hasCards ? (giftCount + GiftCols - 1) / GiftCols : 0;
        float gridH = hasCards ? nRows * GiftCardH + (nRows - 1) * GiftGap : 0;
        float workFixed = hasCards ? 116 + gridH + 108 : 208;
        float wordsNeed = Mathf.Clamp(textH, 32f, PopMaxH - workFixed);
        float h = hasCards ? workFixed + wordsNeed
            : Mathf.Max(260f, workFixed + wordsNeed);
        body.sizeDelta = new Vector2(600, h);
        // The centre is clamped so the box stays between PopBottom and PopTop. With h = 600 the
        // centre lies in -200..50.
        body.anchoredPosition = new Vector2(body.anchoredPosition.x,
            Mathf.Clamp(popBaseY, PopBottom + h * 0.5f, PopTop - h * 0.5f));
        popRibbon.anchoredPosition = new Vector2(0, h * 0.5f - 45);
        var bsrt = (RectTransform)popBodyScroll.transform;
        // The scroll view is exactly wordsNeed high while the text strip keeps its full measured
        // height. Scrolling is on only when textH exceeds the clamped area.
        bsrt.sizeDelta = new Vector2(PopBodyW, wordsNeed);
        bsrt.anchoredPosition = new Vector2(0, h * 0.5f - 100 - wordsNeed * 0.5f);
        popBody.rectTransform.sizeDelta = new Vector2(0, Mathf.Max(textH, wordsNeed));
        popBodyScroll.vertical = textH > wordsNeed;
        // Stopping the movement and zeroing the strip start each opened mail at its top.
        popBodyScroll.StopMovement();
        popBody.rectTransform.anchoredPosition = Vector2.zero;
        if (hasCards)
        {
            var grt = (RectTransform)scrollViewGift.transform;
            grt.sizeDelta = new Vector2(540, gridH);
            // The grid sits right below the text area, and Claim sits 56 above the bottom edge.
            grt.anchoredPosition = new Vector2(0, h * 0.5f - 116 - wordsNeed - gridH * 0.5f);
            ((RectTransform)btnClaim.transform).anchoredPosition = new Vector2(0, -h * 0.5f + 56);
            var sr = scrollViewGift.GetComponent<ScrollRect>();
            sr.horizontal = sr.vertical = false;
            var gimg = scrollViewGift.GetComponent<Image>();
            if (gimg != null) gimg.color = Color.clear;
        }
        else
        {
            ((RectTransform)btnShowDelete.transform).anchoredPosition = new Vector2(0, -h * 0.5f + 56);
            ((RectTransform)btnShowMail.transform).anchoredPosition = new Vector2(0, -h * 0.5f + 136);
        }
        // The close button follows the body, at x +284 and 12 below its top edge.
        close.anchoredPosition = body.anchoredPosition + new Vector2(284, h * 0.5f - 12);
    }

    //lays out one gift card widget
    static void LayoutCard(Transform card)
    {
        // Repositions a cloned card's children by name; every named child must exist on the card.
        foreach (string n in new[] { "ImageCardHead", "ImageCardFrame" })
            ((RectTransform)card.Find(n)).anchoredPosition = new Vector2(0, 20);
        var qty = (RectTransform)card.Find("Quantity");
        qty.sizeDelta = UiClaimPopup.QtySize; qty.anchoredPosition = UiClaimPopup.QtyPos;
        var qbg = (RectTransform)qty.Find("ImageCardLvBg");
        qbg.sizeDelta = UiClaimPopup.QtySize;
        qbg.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.65f);
        var qn = qty.Find("Text (TMP)").GetComponent<TextMeshProUGUI>();
        UiClaimPopup.FitQty(qn); qn.color = Color.white;
        foreach (string n in new[] { "TextName_en", "TextName_vi" })
        {
            var rt = (RectTransform)card.Find(n);
            rt.sizeDelta = new Vector2(GiftCardW, 40); rt.anchoredPosition = new Vector2(0, -54);
            var t = rt.GetComponent<TextMeshProUGUI>();
            t.enableAutoSizing = true; t.fontSizeMin = 14; t.fontSizeMax = 20;
            t.alignment = TextAlignmentOptions.Center; t.color = UiPalette.Ink;
        }
    }

    //centred, sized to the art (no enlargement: these are
    //retro pixel sprites and native size is the sharp one)
    static void FitNative(Image im, float maxSide)
    {
        // The side is the sprite's larger pixel dimension capped at maxSide. A 64×48 sprite with
        // max 96 gets 64, and a 128×100 one gets 96. preserveAspect keeps the shape inside the
        // square.
        if (im.sprite == null) return;
        im.preserveAspect = true;
        var r = im.sprite.rect;
        float s = Mathf.Min(maxSide, Mathf.Max(r.width, r.height));
        var rt = (RectTransform)im.transform;
        var c = new Vector2(0.5f, 0.5f); rt.anchorMin = c; rt.anchorMax = c;
        rt.sizeDelta = new Vector2(s, s);
    }

    /// <summary>
    /// A missing sprite turns the image clear instead of drawing a white block.
    /// </summary>
    static void SetCardImage(Image im, Sprite sp)
    {
        im.sprite = sp;
        im.color = sp != null ? Color.white : Color.clear;
    }

    /// <summary>
    /// Sends mailId. Result "1" shows Received, and anything else, including null, shows Failed.
    /// The popup closes before the refetch, and the gift list redraws after it.
    /// </summary>
    IEnumerator ClaimGift()
    {
        string r = null;
        yield return Connect.Exec1("EXECUTE dbo.P1MailClaim @MailId = " + Sql.Str(mailId), (string x) => { r = x; });
        btnClaim.gameObject.SetActive(false);
        panelDetail.SetActive(false);
        StartCoroutine(Notice(Lang.T(r == "1" ? "Received" : "Failed!")));
        ScrMain.NeedReloadMail = true;

        needReload2 = true;
        yield return GetData();
        system();
    }

    /// <summary>
    /// Clears deleteAll so the next Confirm defaults to single delete. The notice shows only after
    /// the redraw.
    /// </summary>
    IEnumerator DeleteAllMails()
    {
        yield return Connect.Exec0("EXECUTE dbo.P0DeleteMailAll");
        deleteAll = false;
        panelDelete.SetActive(false);
        panelDetail.SetActive(false);
        yield return GetData();
        system();
        StartCoroutine(Notice(Lang.T("Deleted")));
    }

    /// <summary>
    /// Destroys the stored row clone right after the call, then refetches. GetData raises the
    /// reload flags, so the next tab switch redraws from fresh data.
    /// </summary>
    IEnumerator Delete()
    {
        yield return Connect.Exec0("EXECUTE dbo.P0DeleteMail @MailId = " + Sql.Str(mailId));
        panelDelete.SetActive(false);
        panelDetail.SetActive(false);
        Destroy(item);

        yield return GetData();

        StartCoroutine(Notice(Lang.T("Deleted")));
    }

    /// <summary>
    /// Shows the text on panelNotice for 2 seconds through ScrCommon.Notice. Callers start it as
    /// its own coroutine so they don't wait on it.
    /// </summary>
    IEnumerator Notice(string notice)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2f);
    }
}

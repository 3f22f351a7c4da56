/*
 * Drives a friends, requests, rivals and search screen in Unity. Start hides the template rows,
 * builds a back button and wires the buttons, then init loads the relationship dataset and shows
 * the friend tab. getData fills three tables and sets per-tab reload flags; showTab rebuilds a
 * list only when its flag is set, and buildList turns each row into a card through UiFriendRow
 * while wireRow attaches its actions. Every action first stores the chosen player id in s2 and the
 * row object in itemRe, then runs a server procedure; afterChange shrinks that row, reloads the
 * data and redraws the current tab before a notice appears.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using ConnectSv;

public class ScrRelationship : MonoBehaviour
{
    [Header("Buttons")]
    public Button btnInfo, btnCloseInfo;

    [Header("UI Elements")]
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public Button btnSearchEnter, btnCloseDetail, btnShowMail, btnSendMail, btnCloseMail;
    public Button btnShowUn, btnUnFriend1, btnUnFriend2, btnUnRival1, btnUnRival2, btnBattle;
    public GameObject btnFriend, btnRequest, btnRival, btnSearch;
    public GameObject tabFriend, tabRequest, tabRival, tabSearch;
    public GameObject itemFriend, itemRequest, itemRival, itemSearch;
    public GameObject panelDetail, panelUnFriend, panelUnRival, panelNotice, panelMail, imageLoading;
    /// <summary>
    /// Row object that afterChange shrinks away after an action; row handlers, openCard and setItem
    /// set it.
    /// </summary>
    private GameObject itemRe;

    [Header("Input Fields")]
    public TMP_InputField ipfSearch, content;

    [Header("Panels")]
    public Transform panelFriend;
    public Transform panelRequest, panelRival, panelSearch;

    [Header("Text Elements")]
    public TextMeshProUGUI nameFriend, lvFriend, vipFriend, rankFriend, idFriend;
    public TextMeshProUGUI nameRequest, lvRequest, vipRequest, rankRequest, idRequest;
    public TextMeshProUGUI nameRival, lvRival, vipRival, rankRival, idRival;
    public TextMeshProUGUI nameSearch, lvSearch, vipSearch, rankSearch, idUserSearch;
    public TextMeshProUGUI txtNotice;

    [Header("Images")]
    public Image imgNinja1Friend, imgNinja2Friend, imgNinja3Friend;
    public Image imgNinja1Rival, imgNinja2Rival, imgNinja3Rival;

    [Header("Fonts and Sprites")]
    public TMP_FontAsset fontUI, fontTitle;
    public Sprite sprBack, sprRow, sprTip, sprGreen, sprRed, sprOrange, sprYellow, sprClose;

    [Header("Info Popup")]
    private GameObject card;
    /// <summary>
    /// Index 0 to 3 last passed to showTab; afterChange redraws this tab once the reload finishes.
    /// </summary>
    private int curTab;

    public Button btnShowChat;

    /// <summary>
    /// Selected player's id as text, starting at "0". sqlId, the chat button and startBattle read
    /// it, so it must be set before any of them runs.
    /// </summary>
    string s2 = "0";

    /// <summary>
    /// Filled from every row that buildList creates, keyed by the Id column; chat looks up the
    /// display name here. Entries are never removed, so names from earlier lists and searches stay.
    /// </summary>
    private readonly Dictionary<string, string> nameById = new Dictionary<string, string>();

    private float x0, y0, x, y;

    void Start()
    {
        if (btnInfo != null && panelInfo != null)
        {
            btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
            if (btnCloseInfo != null) btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
            panelInfo.SetActive(false);
            UiInfoPopup.Setup(btnInfo, txtInfo,
                Lang.T("[h]Friends and rivals[/h]\n[*] [b]Search[/] a player by name, then add as Friend or Rival\n[*] [b]Request[/]: accept or reject friend requests\n[*] Tap a player to [g]message, chat or battle[/] them\n[*] Mark [b]Rivals[/] to keep track of players you want to beat"));
        }

        // The templates are hidden first so they never show up beside the generated rows.
        itemFriend.SetActive(false);
        itemRequest.SetActive(false);
        itemRival.SetActive(false);
        itemSearch.SetActive(false);

        buildChrome();

        // The data load and the team battle refresh run as separate coroutines, so neither waits
        // for the other.
        StartCoroutine(init());
        StartCoroutine(Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));

        btnFriend.GetComponent<Button>().onClick.AddListener(friend);
        btnRequest.GetComponent<Button>().onClick.AddListener(request);
        btnRival.GetComponent<Button>().onClick.AddListener(rival);
        btnSearch.GetComponent<Button>().onClick.AddListener(search);

        btnSearchEnter.onClick.AddListener(() => StartCoroutine(enterSearch()));
        btnCloseDetail.onClick.AddListener(() => panelDetail.SetActive(false));
        btnShowMail.onClick.AddListener(() => panelMail.SetActive(true));
        if (btnShowChat != null)
            btnShowChat.onClick.AddListener(() =>
            {
                panelDetail.SetActive(false);
                // Chat goes to whichever id s2 holds, so the detail panel must have set s2 first.
                chat(s2);
            });
        btnSendMail.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, sendMail())));
        btnCloseMail.onClick.AddListener(() => panelMail.SetActive(false));
        // isRival follows the tab shown, so the confirmation that opens depends on the active tab,
        // not on the player.
        btnShowUn.onClick.AddListener(() => { if (!isRival) panelUnFriend.SetActive(true); else panelUnRival.SetActive(true); });
        btnUnFriend1.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, unFriend())));
        btnUnFriend2.onClick.AddListener(() => panelUnFriend.SetActive(false));
        btnUnRival1.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, unRival())));
        btnBattle.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, startBattle())));
        btnUnRival2.onClick.AddListener(() => panelUnRival.SetActive(false));
    }

    /// <summary>
    /// True only while tab 2 (rivals) is shown; showTab sets it.
    /// </summary>
    bool isRival;

    IEnumerator init()
    {
        yield return getData();
        // The friend tab is shown only after getData has finished, so needReload1 is already set
        // and the first list is built from loaded data.
        friend();
    }

    bool needReload1;
    bool needReload2;
    /// <summary>
    /// Only the rival flag starts true: before any load, opening the rival tab builds from a null
    /// table and shows "No rivals yet", while the friend and request tabs wait for data.
    /// </summary>
    bool needReload3 = true;

    DataSet ds;
    DataTable dtFriend;
    DataTable dtRequest;
    DataTable dtRival;
    /// <summary>
    /// Filled only by enterSearch; getData never touches it.
    /// </summary>
    DataTable dtSearch;

    IEnumerator getData()
    {
        // The result set is read by position: table 0 friends, 1 requests, 2 rivals. If ds is null
        // after the call, the tables and flags stay as they were.
        yield return Connect.Exec4("EXECUTE dbo.P4Relationship", d => ds = d);
        if (ds != null)
        {
            dtFriend = ds.Tables[0];
            dtRequest = ds.Tables[1];
            dtRival = ds.Tables[2];
            // All three flags are set so each tab rebuilds from the new tables the next time
            // showTab selects it.
            needReload1 = true;
            needReload2 = true;
            needReload3 = true;
            // Refreshed here so the count appears even if the request tab is never opened.
            updateRequestBadge();
        }
    }

    // player id as a plain number, safe to put into a query
    string sqlId()
    {
        int v;
        // For example "123" gives "123", while "12a" or "" gives "0". The result is appended
        // directly to the procedure text.
        return int.TryParse(s2, out v) ? v.ToString() : "0";
    }

    // --- Info card -----------------------------------------------------------

    void openCard(DataRow row, string id, GameObject rowGo)
    {
        // s2 and itemRe are set before the actions are built, so battle, mail and remove act on
        // this player and row.
        s2 = id;
        itemRe = rowGo;
        // Any earlier card is destroyed first, so at most one card exists at a time.
        closeCard();
        var actions = new UiFriendCard.Actions
        {
            battle = () => StartCoroutine(ScrCommon.Guarded(this, startBattle())),
            chat = () => chat(id),
            mail = () => panelMail.SetActive(true),
            visit = () => visit(id, row["Name"].ToString()),
            remove = () => { (isRival ? panelUnRival : panelUnFriend).SetActive(true); },
        };
        // The card goes into panelDetail's parent at panelDetail's sibling index, taking its place
        // in draw order.
        card = UiFriendCard.Show(this, panelDetail.transform.parent,
            panelDetail.transform.GetSiblingIndex(), fontUI, fontTitle,
            row, actions);
    }

    void closeCard()
    {
        panelDetail.SetActive(false);
        if (card != null) Destroy(card);
        card = null;
    }

    // --- Chrome --------------------------------------------------------------

    void buildChrome()
    {
        Transform parent = tabFriend.transform.parent;
        // The sprites are stored statically on UiFriendRow before any row is built, because Make
        // and ActionButton read them from there.
        UiFriendRow.SprRow = sprRow;
        UiFriendRow.SprTip = sprTip;
        UiFriendRow.SprGreen = sprGreen;
        UiFriendRow.SprRed = sprRed;
        UiFriendRow.SprOrange = sprOrange;
        UiFriendRow.SprYellow = sprYellow;
        UiFriendRow.SprClose = sprClose;
        // Without sprBack no back button is made, but the row sprites above are still assigned.
        if (sprBack == null) return;
        Image back = UiFriendRow.NewImage("ButtonBack", parent, sprBack, Color.white, false);
        RectTransform br = back.rectTransform;
        br.anchorMin = br.anchorMax = new Vector2(0.5f, 0.5f);
        br.anchoredPosition = new Vector2(-290f, 500f);
        br.sizeDelta = new Vector2(72f, 68f);
        // The negative x scale mirrors the back sprite horizontally.
        br.localScale = new Vector3(-1f, 1f, 1f);
        Button btn = back.gameObject.AddComponent<Button>();
        btn.targetGraphic = back;
        back.gameObject.AddComponent<UiPressScale>();
        btn.onClick.AddListener(() => SceneManager.LoadScene("SceneMain"));
    }

    // --- Tabs ----------------------------------------------------------------

    void friend() { showTab(0); }
    void request() { showTab(1); }
    void rival() { showTab(2); }
    void search() { showTab(3); }

    /// <summary>
    /// The active tab's button is hidden and the others are shown. Lists are rebuilt only when
    /// flagged, so returning to a tab reuses its rows. Tab 3 is never rebuilt here; only
    /// enterSearch fills it.
    /// </summary>
    void showTab(int tab)
    {
        curTab = tab;
        btnFriend.SetActive(tab != 0);
        btnRequest.SetActive(tab != 1);
        btnRival.SetActive(tab != 2);
        btnSearch.SetActive(tab != 3);
        tabFriend.SetActive(tab == 0);
        tabRequest.SetActive(tab == 1);
        tabRival.SetActive(tab == 2);
        tabSearch.SetActive(tab == 3);
        isRival = tab == 2;

        if (tab == 0 && needReload1)
        {
            needReload1 = false;
            buildList(panelFriend, dtFriend, 0);
        }
        if (tab == 1 && needReload2)
        {
            needReload2 = false;
            buildList(panelRequest, dtRequest, 1);
        }
        if (tab == 2 && needReload3)
        {
            needReload3 = false;
            buildList(panelRival, dtRival, 2);
        }
    }

    // Rebuild tab rows as styled cards; mode: 0 friend, 1 request, 2 rival, 3 search
    void buildList(Transform panel, DataTable dt, int mode)
    {
        // the hidden prefab items are templates only
        itemFriend.SetActive(false);
        itemRequest.SetActive(false);
        itemRival.SetActive(false);
        itemSearch.SetActive(false);
        // Children are removed from the end down to index 1, so the first child stays in place.
        for (int i = panel.childCount - 1; i >= 1; i--) Destroy(panel.GetChild(i).gameObject);
        // Each row is 178 units below the last, starting at 6. With three rows they sit at -6,
        // -184 and -362, and y ends at 540, so the panel height becomes 546.
        float y = 6f;
        int n = 0;
        if (dt != null)
            foreach (DataRow row in dt.Rows)
            {
                string id = row["Id"].ToString();
                nameById[id] = row["Name"].ToString();
                UiFriendRow.Row r = UiFriendRow.Make(panel, fontUI, fontTitle, row);
                r.root.anchoredPosition = new Vector2(0f, -y);
                wireRow(r, id, mode, row);
                // Rows start at zero scale and pop in with a delay of 0.05 s per row; the third
                // row (n = 2) waits 0.1 s.
                r.root.localScale = Vector3.zero;
                StartCoroutine(ScrCommon.PopRow(r.root, n * 0.05f));
                y += 178f;
                n++;
            }
        if (n == 0) showEmpty(panel, mode);
        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, y + 6f);
        // A rebuilt request list also updates the badge count.
        if (mode == 1) updateRequestBadge();
    }

    // row buttons: visit / chat / battle / accept / reject / add friend / add rival
    void wireRow(UiFriendRow.Row r, string id, int mode, DataRow row)
    {
        GameObject go = r.root.gameObject;
        // p0 is the upper action slot, p1 the lower one, and sz the size shared by both buttons.
        Vector2 p0 = new Vector2(2f, -22f), p1 = new Vector2(2f, -90f), sz = new Vector2(100f, 58f);
        // Every slot button on the row opens a visit to this row's player.
        foreach (Button s in r.slots)
            s.onClick.AddListener(() => visit(id, row["Name"].ToString()));

        if (mode == 0 || mode == 2)
        {
            // Only friend and rival rows open the info card when clicked.
            r.card.onClick.AddListener(() => openCard(row, id, go));
            UiFriendRow.ActionButton(r.actions, fontUI, Lang.T("Chat"),
                UiFriendRow.SprYellow, p0, sz, () => chat(id), 26f);
            UiFriendRow.ActionButton(r.actions, fontUI, Lang.T("Battle"),
                UiFriendRow.SprRed, p1, sz,
                () => { s2 = id; itemRe = go; StartCoroutine(ScrCommon.Guarded(this, startBattle())); }, 26f);
        }
        else if (mode == 1)
        {
            UiFriendRow.ActionButton(r.actions, fontUI, Lang.T("Accept"),
                UiFriendRow.SprGreen, p0, sz,
                () => { s2 = id; itemRe = go; StartCoroutine(requestCoroutine(1)); }, 26f);
            UiFriendRow.ActionButton(r.actions, fontUI, Lang.T("Reject"),
                UiFriendRow.SprRed, p1, sz,
                () => { s2 = id; itemRe = go; StartCoroutine(requestCoroutine(0)); }, 26f);
        }
        else
        {
            UiFriendRow.ActionButton(r.actions, fontUI, Lang.T("Add Friend"),
                UiFriendRow.SprOrange, p0, sz,
                () => { s2 = id; itemRe = go; StartCoroutine(addFriendCoroutine()); }, 26f);
            UiFriendRow.ActionButton(r.actions, fontUI, Lang.T("Add Rival"),
                UiFriendRow.SprRed, p1, sz,
                () => { s2 = id; itemRe = go; StartCoroutine(addRivalCoroutine()); }, 26f);
        }
    }

    void visit(string id, string name)
    {
        // Ids that are not numbers, or not greater than zero, are ignored.
        if (int.TryParse(id, out int uid) && uid > 0) ScrTeam.OpenVisit(uid, name);
    }

    // chat overlay with the player id wired through
    void chat(string id)
    {
        // Non-numeric and non-positive ids are ignored here as they are in visit.
        if (!int.TryParse(id, out int uid) || uid <= 0) return;
        // If the id never appeared in a built list, the name is passed as an empty string.
        ScrChat.Open(3, uid,
            nameById.TryGetValue(id, out string nm) ? nm : "");
    }

    // empty state message per tab
    void showEmpty(Transform panel, int mode)
    {
        // Indexed by the same mode as buildList: 0 friends, 1 requests, 2 rivals, 3 search.
        string[] txt = {
            "No friends yet. Find ninjas in the Search tab!",
            "No friend requests",
            "No rivals yet",
            "No results" };
        GameObject go = new GameObject("Empty", typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(panel, false);
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        if (fontUI != null) t.font = fontUI;
        t.fontSize = 30f;
        t.color = UiPalette.Dim;
        t.alignment = TextAlignmentOptions.Center;
        t.text = Lang.T(txt[mode]);
        t.raycastTarget = false;
        UiFriendRow.TopCenter(t.rectTransform, new Vector2(0f, -90f), new Vector2(560f, 140f));
    }

    // Red count badge on the request tab button
    void updateRequestBadge()
    {
        int c = dtRequest != null ? dtRequest.Rows.Count : 0;
        // The badge is built on the first call and found by its name on later calls.
        Transform t = btnRequest.transform.Find("Badge");
        if (t == null)
        {
            GameObject go = new GameObject("Badge", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(btnRequest.transform, false);
            Image img = go.GetComponent<Image>();
            img.sprite = UiShapes.Disc();
            img.color = UiPalette.Red;
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(-6f, -6f);
            rt.sizeDelta = new Vector2(38f, 38f);
            GameObject txtGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            txtGo.transform.SetParent(go.transform, false);
            TextMeshProUGUI txt = txtGo.GetComponent<TextMeshProUGUI>();
            if (fontUI != null) txt.font = fontUI;
            txt.fontSize = 22f;
            txt.fontStyle = FontStyles.Bold;
            txt.color = Color.white;
            txt.alignment = TextAlignmentOptions.Center;
            txt.raycastTarget = false;
            RectTransform trt = txt.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = trt.offsetMax = Vector2.zero;
            t = go.transform;
        }
        t.gameObject.SetActive(c > 0);
        // For example, 12 requests show "9+" and 0 hides the badge; the true argument lets the
        // text be found even while the badge is inactive.
        t.GetComponentInChildren<TextMeshProUGUI>(true).text = c > 9 ? "9+" : c.ToString();
    }

    // --- Search (search by name)
    //  ipfSearch -> search result panel
    IEnumerator enterSearch()
    {
        // Only an empty string is rejected; text made only of spaces is still sent.
        if (ipfSearch.text == "")
        {
            StartCoroutine(notice(Lang.T("Please enter a name!")));
            yield break;
        }
        // The typed name goes through Sql.Str before it is added to the procedure text.
        yield return Connect.Exec3(
            "EXECUTE dbo.P3Search @Name = " + Sql.Str(ipfSearch.text),
            dt => dtSearch = dt);
        // A null result table is shown as "No results".
        buildList(panelSearch, dtSearch, 3);
    }

    // Row being resolved shrinks away instead of vanishing in one frame
    IEnumerator vanish(GameObject go)
    {
        if (go == null) yield break;
        Transform t = go.transform;
        // At about 60 frames per second this takes roughly 11 frames.
        float duration = 0.18f, elapsed = 0f;
        // elapsed / duration is clamped, so a long frame cannot push the scale below zero.
        while (elapsed < duration)
        {
            // Stops if the row is destroyed mid-animation, for example by a list rebuild.
            if (t == null) yield break;
            elapsed += Time.deltaTime;
            float k = 1f - Mathf.Clamp01(elapsed / duration);
            t.localScale = new Vector3(k, k, 1f);
            yield return null;
        }
        if (go != null) Destroy(go);
    }

    IEnumerator afterChange()
    {
        // The row shrinks before the reload and the redraw; if itemRe is null, vanish returns at
        // once and the reload follows.
        yield return vanish(itemRe);
        yield return getData();
        showTab(curTab);
    }

    /// <summary>
    /// Lets other code choose which row afterChange shrinks.
    /// </summary>
    public void setItem(GameObject item)
    {
        itemRe = item;
    }

    // --- Shared popup actions --------------------------------------------

    // add friend to list
    public void addFriend(TextMeshProUGUI id)
    {
        // The public entry points take the id from a label's text; text that is not a number
        // becomes "0" in sqlId.
        s2 = id.text;
        StartCoroutine(addFriendCoroutine());
    }

    IEnumerator addFriendCoroutine()
    {
        yield return Connect.Exec0("EXECUTE dbo.P0AddFriend @S2 = " + sqlId());
        yield return afterChange();
        StartCoroutine(notice(Lang.T("Added")));
    }

    // add rival
    public void addRival(TextMeshProUGUI id)
    {
        s2 = id.text;
        StartCoroutine(addRivalCoroutine());
    }

    IEnumerator addRivalCoroutine()
    {
        yield return Connect.Exec0("EXECUTE dbo.P0AddRival @S2 = " + sqlId());
        yield return afterChange();
        StartCoroutine(notice(Lang.T("Added")));
    }

    // reject friend request
    public void request0(TextMeshProUGUI id)
    {
        s2 = id.text;
        StartCoroutine(requestCoroutine(0));
    }

    // accept friend request
    public void request1(TextMeshProUGUI id)
    {
        s2 = id.text;
        StartCoroutine(requestCoroutine(1));
    }

    IEnumerator requestCoroutine(int reply)
    {
        // The reply value is appended as the @Reply number.
        yield return Connect.Exec0("EXECUTE dbo.P0Request @S2 = " + sqlId() + ", @Reply = " + reply);
        yield return afterChange();
        StartCoroutine(notice(Lang.T("Done")));
    }

    // show detail panel for the player
    public void showDetail(TextMeshProUGUI id)
    {
        s2 = id.text;
        panelDetail.SetActive(true);
    }

    // show mail panel for the player
    public void showMail(TextMeshProUGUI idUser)
    {
        s2 = idUser.text;
        panelMail.SetActive(true);
    }

    IEnumerator sendMail()
    {
        // With empty content nothing is sent and the mail panel stays open.
        if (content.text == "")
            yield break;
        yield return Connect.Exec0(
            "EXECUTE dbo.P0SendMail @S2 = " + sqlId() + ", @Content = " + Sql.Str(content.text));
        // The field is cleared and the panel closed only after the call returns.
        content.text = "";
        panelMail.SetActive(false);
        StartCoroutine(notice(Lang.T("Sent")));
    }

    IEnumerator unFriend()
    {
        yield return Connect.Exec0("EXECUTE dbo.P0UnFriend @S2 = " + sqlId());
        // The confirmation and card close before the reload, so the removed player is not left on
        // screen while data loads.
        panelUnFriend.SetActive(false);
        closeCard();
        yield return afterChange();
        StartCoroutine(notice(Lang.T("Deleted")));
    }

    IEnumerator unRival()
    {
        yield return Connect.Exec0("EXECUTE dbo.P0UnRival @S2 = " + sqlId());
        panelUnRival.SetActive(false);
        closeCard();
        yield return afterChange();
        StartCoroutine(notice(Lang.T("Deleted")));
    }

    IEnumerator notice(string notice)
    {
        // The notice stays up for two seconds.
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2f);
    }

    IEnumerator startBattle()
    {
        // The loading image stays up until a failure below or until resetAfterBattle runs.
        imageLoading.SetActive(true);
        DataRow drBattle = null;
        yield return Connect.Battle(int.Parse(s2), false, dr => drBattle = dr);
        // A missing row or a non-null Error column counts as a failed battle.
        if (drBattle == null || drBattle["Error"] != System.DBNull.Value)
        {
            imageLoading.SetActive(false);
            string err = drBattle != null && drBattle["Error"] != System.DBNull.Value
                ? drBattle["Error"].ToString() : "";
            // out of the needed stamina: offer a refill
            if (err == "NoBP" || err == "NoEnergy")
            {
                // The flag is true for "NoBP" and false for "NoEnergy"; the callback retries
                // startBattle after a refill.
                UiStaminaPopup.Show(this, err == "NoBP", 1,
                    () => StartCoroutine(ScrCommon.Guarded(this, startBattle())));
                yield break;
            }
            string msg;
            switch (err)
            {
                case "NoBP": msg = "Not enough BP!"; break;
                case "NoEnergy": msg = "Not enough Energy!"; break;
                case "NoNinja": msg = "Team has no ninja!"; break;
                case "NoTarget": msg = "Target not available!"; break;
                default: msg = "Battle failed!"; break;
            }
            yield return notice(Lang.T(msg));
            yield break;
        }
        // The game id and the close callback go to BattleContext before the replay scene loads, so
        // closing it hides the loading image and the card.
        BattleContext.IdGame = int.Parse(drBattle["Id"].ToString());
        BattleContext.OnClose = resetAfterBattle;
        // Loaded additively, so this scene and its state, such as s2 and the built lists, remain
        // underneath.
        SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
    }

    void resetAfterBattle()
    {
        imageLoading.SetActive(false);
        closeCard();
    }
}

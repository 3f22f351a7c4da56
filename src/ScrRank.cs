/*
 * Drives a two-tab leaderboard screen: one tab lists players by rank and the other by gold
 * plundered. Start hides the template rows, wires the tab buttons, then loads whichever tab
 * openPlunderTab selects. Each load coroutine queries the server through Exec4 and expects two
 * tables: the list in table 0 and the player's own info in table 1. buildList then clones the
 * template row once per record, and a card method pins the player's own row at a fixed spot above
 * the list. fillRow is shared by list rows and the own rank card, so highlighting, badges and
 * visit buttons match.
 */
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Rank scene - two tabs: Rank and Plunder (total gold stolen)
public class ScrRank : MonoBehaviour
{
    public GameObject btnRank;
    public GameObject btnPlunder;
    public GameObject panelRank;
    public GameObject panelPlunder;
    public TextMeshProUGUI txtMyRank;   // "My Rank"     (Rank tab)
    public TextMeshProUGUI txtMyRank2;  // gold stolen   (Plunder tab)
    public RectTransform contentRank;
    public RectTransform contentPlunder;
    public GameObject panelVisit;       // visit panel

    /// <summary>
    /// Cleared as soon as a load starts rather than when it succeeds, and never set back to true
    /// here. A failed or short query is therefore not retried while this component lives.
    /// </summary>
    private bool needReloadRank = true;
    private bool needReloadPlunder = true;

    // Open the Plunder tab instead of the default Rank tab on first show
    public static bool openPlunderTab = false;

    /// <summary>
    /// Name colors chosen by colorForRank: ranks 1, 2 and 3 each get their own, ranks up to 10
    /// share rankColor10, and the rest use rankColorRest.
    /// </summary>
    private static readonly Color rankColor1 = new Color32(229, 57, 53, 255);
    private static readonly Color rankColor2 = new Color32(251, 140, 0, 255);
    private static readonly Color rankColor3 = new Color32(249, 168, 37, 255);
    private static readonly Color rankColor10 = new Color32(21, 101, 192, 255);
    private static readonly Color rankColorRest = new Color32(55, 71, 79, 255);
    private static readonly Color rankNumberColor = new Color32(230, 81, 0, 255);

    // fixed positions of the "My" row above the list
    private const float MyLabelY = 452f;   // "My Rank" label
    private const float MyCardY = 376f;    // own player row

    /// <summary>
    /// Template rows taken from child 0 of each content; they stay inactive and are only cloned.
    /// </summary>
    private GameObject rootRowRank, rootRowPlunder;
    /// <summary>
    /// Own-row cards; each is destroyed and recreated whenever its tab rebuilds.
    /// </summary>
    private GameObject myCard, myCardPlunder;

    private IEnumerator Start()
    {
        // Child 0 must be the template, because buildList keeps index 0 and deletes every child
        // after it.
        rootRowRank = contentRank.GetChild(0).gameObject;
        rootRowPlunder = contentPlunder.GetChild(0).gameObject;
        rootRowRank.SetActive(false);
        rootRowPlunder.SetActive(false);

        // "Rank" button: show the rank list
        btnRank.GetComponent<Button>().onClick.AddListener(() =>
        {
            btnRank.SetActive(false);
            btnPlunder.SetActive(true);
            panelPlunder.SetActive(false);
            panelRank.SetActive(true);
            StartCoroutine(loadRank());
        });

        // "Plunder" button: show the plunder list
        btnPlunder.GetComponent<Button>().onClick.AddListener(() =>
        {
            btnPlunder.SetActive(false);
            btnRank.SetActive(true);
            panelRank.SetActive(false);
            panelPlunder.SetActive(true);
            StartCoroutine(loadPlunder());
        });

        if (panelVisit != null)
            panelVisit.SetActive(false);

        // The static flag is reset after use, so later entries to this scene open the Rank tab
        // unless it is set again.
        if (openPlunderTab)
        {
            openPlunderTab = false;
            btnPlunder.SetActive(false);
            btnRank.SetActive(true);
            panelRank.SetActive(false);
            panelPlunder.SetActive(true);
            // Yielding the coroutine runs the load inside Start's own coroutine instead of
            // starting a separate one.
            yield return loadPlunder();
        }
        else
        {
            yield return loadRank();
        }
    }

    // ---------- db4: RankTop20 (loaded once) ----------
    private IEnumerator loadRank()
    {
        if (!needReloadRank)
            yield break;
        needReloadRank = false;

        DataSet ds = null;
        // ds is filled only through the callback and stays null if none arrives.
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P2RankTop20", d => ds = d);
        // Both tables are required; otherwise the list stays empty and, because the flag is
        // already cleared, it is not fetched again.
        if (ds == null || ds.Tables.Count < 2)
            yield break;

        DataTable infoTable = ds.Tables[1];   // own rank: 1 row

        // A value of 0 means unranked or unknown, since TryParse leaves 0 when parsing fails.
        int myRank = 0;
        if (infoTable.Rows.Count > 0)
            int.TryParse(infoTable.Rows[0]["RankNo"].ToString(), out myRank);

        // Shared by the list rows and the own card so the level text is identical; a null Lv gives
        // empty text.
        System.Action<DataRow, GameObject> setDetailRank = (row, item) =>
        {
            item.transform.Find("txtLv").GetComponent<TextMeshProUGUI>().text =
                row["Lv"] == System.DBNull.Value ? "" : Lang.T("Lv: ") + row["Lv"];
        };

        // Marks the row whose RankNo equals myRank and is not a bot, so a bot holding the same
        // rank number is never highlighted.
        buildList(contentRank, rootRowRank, ds.Tables[0], setDetailRank,
            row => myRank > 0 && !isBotRow(row) && int.TryParse(row["RankNo"].ToString(), out int rn) && rn == myRank);

        showMyCard(ds.Tables[0], myRank, setDetailRank);
    }

    // ---------- db4: PlunderTop20 (loaded once; queried when switching tabs) ----------
    private IEnumerator loadPlunder()
    {
        if (!needReloadPlunder)
            yield break;
        needReloadPlunder = false;

        DataSet ds = null;
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P2PlunderTop20", d => ds = d);
        if (ds == null || ds.Tables.Count < 2)
            yield break;

        DataTable infoTable = ds.Tables[1];   // own gold stolen today: 1 row, MyTotalGold

        // Falls back to "0" when the info table has no row.
        string todayGold = infoTable.Rows.Count > 0 ? infoTable.Rows[0]["MyTotalGold"].ToString() : "0";
        txtMyRank2.text = Lang.T("Today: ") + todayGold;

        // The txtLv slot is reused for gold, and no isMe predicate is passed, so no plunder row is
        // highlighted.
        buildList(contentPlunder, rootRowPlunder, ds.Tables[0],
            (row, item) => item.transform.Find("txtLv").GetComponent<TextMeshProUGUI>().text =
                row["TotalGold"] == System.DBNull.Value ? "" : row["TotalGold"].ToString());

        showPlunderCard(todayGold);
    }

    private static bool isBotRow(DataRow row)
    {
        // Tables without an IsBot column treat every row as a real player; a null IsBot counts as
        // not a bot.
        return row.Table.Columns.Contains("IsBot") && row["IsBot"] != System.DBNull.Value &&
               System.Convert.ToBoolean(row["IsBot"]);
    }

    // ---------- rank icon: top 5 get a hat; the rest show a number ----------
    private static void setRankBadge(GameObject item, int rankNo)
    {
        TextMeshProUGUI rank = item.transform.Find("TextRank").GetComponent<TextMeshProUGUI>();
        Image hat = item.transform.Find("imgHat").GetComponent<Image>();

        // Ranks 1 to 5 load hat_1 to hat_5. Any other rank shows its number, and 0 or a negative
        // rank shows "-".
        if (rankNo >= 1 && rankNo <= 5)
        {
            rank.gameObject.SetActive(false);
            hat.gameObject.SetActive(true);
            hat.sprite = ScrCommon.LoadSprite("Images/rank/hat_" + rankNo);
        }
        else
        {
            hat.gameObject.SetActive(false);
            rank.gameObject.SetActive(true);
            rank.text = rankNo > 0 ? rankNo.ToString() : "-";
            rank.color = rankNumberColor;
        }
    }

    // ---------- build the ranking list ----------
    // content[0] is the template row; content[1..] are the ranking items
    private void buildList(RectTransform content, GameObject rootRow, DataTable dt,
                           System.Action<DataRow, GameObject> setDetail, System.Func<DataRow, bool> isMe = null)
    {
        // Removes clones from earlier builds while keeping the template at index 0.
        for (int i = content.childCount - 1; i >= 1; i--)
            Destroy(content.GetChild(i).gameObject);

        RectTransform t = rootRow.GetComponent<RectTransform>();
        float startY = t.anchoredPosition.y;    // first row at the template's position
        float step = 120f;                      // equal spacing between rows
        float y = startY;

        // Rank used for each row: a RankNo that parses within 1 to 999999 is taken, otherwise the
        // previous rank plus one. For RankNo values 1, 2, null, 5 the rows get 1, 2, 3, 5.
        int fallback = 1;
        foreach (DataRow row in dt.Rows)
        {
            GameObject item = Instantiate(rootRow, content);
            item.SetActive(true);
            item.GetComponent<RectTransform>().anchoredPosition = new Vector2(t.anchoredPosition.x, y);

            int rankNo;
            if (dt.Columns.Contains("RankNo") && row["RankNo"] != System.DBNull.Value &&
                int.TryParse(row["RankNo"].ToString(), out rankNo) && rankNo > 0 && rankNo < 1000000)
                fallback = rankNo;

            fillRow(item, dt, row, fallback, isMe != null && isMe(row), setDetail);
            fallback++;

            y -= step;
        }

        // After n rows y has dropped by n times 120, so 20 rows give a content height of 2400.
        content.sizeDelta = new Vector2(content.sizeDelta.x, startY - y);
        // Scrolls back to the top after every rebuild.
        content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0f);
    }

    private static void fillRow(GameObject item, DataTable dt, DataRow row, int rankNo, bool mine,
                                System.Action<DataRow, GameObject> setDetail)
    {
        Image bg = item.GetComponent<Image>();
        // Rows that are not the player's keep the template's background color.
        if (mine && bg != null)
            bg.color = new Color32(255, 234, 160, 255);  // highlight own row

        Color nameColor = colorForRank(rankNo);
        setRankBadge(item, rankNo);

        // Null or empty names show "-"; the same value is passed to the visit call.
        string name = row["Name"] == System.DBNull.Value || string.IsNullOrEmpty(row["Name"].ToString())
            ? "-" : row["Name"].ToString();
        TextMeshProUGUI txtName = item.transform.Find("txtName").GetComponent<TextMeshProUGUI>();
        txtName.text = mine ? name + Lang.T(" (You)") : name;
        txtName.color = nameColor;

        setDetail(row, item);

        // Vip badge (level 1~10) and visit button (robots have no user id and hide the button)
        object vipValue = dt.Columns.Contains("Vip") ? row["Vip"] : System.DBNull.Value;
        Image imgVipBadge = item.transform.Find("imgVipBadge").GetComponent<Image>();
        if (vipValue == System.DBNull.Value)
        {
            imgVipBadge.gameObject.SetActive(false);
        }
        else
        {
            // Any non-null Vip shows a badge, clamped to 1..10, so 0 loads vip_1 and 15 loads
            // vip_10.
            int vipNum = Mathf.Clamp(System.Convert.ToInt32(vipValue), 1, 10);
            imgVipBadge.gameObject.SetActive(true);
            imgVipBadge.sprite = ScrCommon.LoadSprite("Images/rank/vip_" + vipNum);
        }

        bool isBot = dt.Columns.Contains("IsBot") && row["IsBot"] != System.DBNull.Value &&
                     System.Convert.ToBoolean(row["IsBot"]);
        object uidValue = dt.Columns.Contains("UserId") ? row["UserId"] : System.DBNull.Value;
        Button btnVisit = item.transform.Find("btnVisit").GetComponent<Button>();
        int visitUserId;
        // The visit button appears only for non-bot rows whose UserId parses as an integer.
        if (isBot || uidValue == System.DBNull.Value || !int.TryParse(uidValue.ToString(), out visitUserId))
        {
            btnVisit.gameObject.SetActive(false);
        }
        else
        {
            btnVisit.gameObject.SetActive(true);
            // The listener is added to a fresh clone, so listeners do not pile up across rebuilds.
            btnVisit.onClick.AddListener(() => ScrTeam.OpenVisit(visitUserId, name, null));
        }
    }

    // ---------- own card: pinned at a fixed position in the panel ----------
    private static GameObject spawnCard(GameObject template, Transform panel, RectTransform content)
    {
        GameObject card = Instantiate(template, panel);
        card.SetActive(true);
        // Expects content to sit two levels below the rect whose width and x position the card
        // copies.
        RectTransform panelRt = content.parent.parent as RectTransform;
        RectTransform t = card.GetComponent<RectTransform>();
        // Center anchors and pivot make MyCardY an offset from the parent's center.
        t.anchorMax = t.anchorMin = new Vector2(0.5f, 0.5f);
        t.pivot = new Vector2(0.5f, 0.5f);
        t.sizeDelta = new Vector2(panelRt.rect.width, template.GetComponent<RectTransform>().sizeDelta.y);
        t.anchoredPosition = new Vector2(panelRt.anchoredPosition.x, MyCardY);
        return card;
    }

    /// <summary>
    /// The plunder card always shows "You" and today's gold, with no rank badge, because table 1
    /// here carries only MyTotalGold.
    /// </summary>
    private void showPlunderCard(string todayGold)
    {
        if (myCardPlunder != null)
            Destroy(myCardPlunder);

        myCardPlunder = spawnCard(rootRowPlunder, panelPlunder.transform, contentPlunder);
        myCardPlunder.GetComponent<Image>().color = new Color32(255, 234, 160, 255);
        myCardPlunder.transform.Find("TextRank").gameObject.SetActive(false);
        myCardPlunder.transform.Find("imgHat").gameObject.SetActive(false);

        TextMeshProUGUI txtName = myCardPlunder.transform.Find("txtName").GetComponent<TextMeshProUGUI>();
        txtName.text = Lang.T("You");
        txtName.color = rankColor10;

        myCardPlunder.transform.Find("txtLv").GetComponent<TextMeshProUGUI>().text = Lang.T("Today: ") + todayGold;
        myCardPlunder.transform.Find("imgVipBadge").gameObject.SetActive(false);
        myCardPlunder.transform.Find("btnVisit").gameObject.SetActive(false);

        // the plunder card carries the "You" label, so the TextMyRank2 labels are hidden
        txtMyRank2.gameObject.SetActive(false);
        // Also hides the sibling named TextMyRank2 under the same parent, since the card now shows
        // the total.
        txtMyRank2.transform.parent.Find("TextMyRank2").gameObject.SetActive(false);
    }

    private void showMyCard(DataTable top, int myRank, System.Action<DataRow, GameObject> setDetail)
    {
        if (myCard != null)
            Destroy(myCard);

        myCard = spawnCard(rootRowRank, panelRank.transform, contentRank);

        // find own row inside the Top20 list
        DataRow found = null;
        // Uses the same test as the isMe predicate in loadRank, so the card matches the
        // highlighted list row.
        foreach (DataRow row in top.Rows)
        {
            if (myRank > 0 && !isBotRow(row) && int.TryParse(row["RankNo"].ToString(), out int rn) && rn == myRank)
            {
                found = row;
                break;
            }
        }

        if (found != null)
        {
            // Copies the player's list row, passing myRank so badge and name color agree with it.
            fillRow(myCard, top, found, myRank, true, setDetail);
        }
        else
        {
            // Fallback card: "Outside Top 20" when a rank is known but absent from the list, "Not
            // ranked yet" when myRank is 0.
            myCard.GetComponent<Image>().color = new Color32(255, 234, 160, 255);
            setRankBadge(myCard, myRank);

            TextMeshProUGUI txtName = myCard.transform.Find("txtName").GetComponent<TextMeshProUGUI>();
            txtName.text = Lang.T("You");
            txtName.color = rankColor10;
            myCard.transform.Find("txtLv").GetComponent<TextMeshProUGUI>().text =
                myRank > 0 ? Lang.T("Outside Top 20") : Lang.T("Not ranked yet");
            myCard.transform.Find("imgVipBadge").gameObject.SetActive(false);
            myCard.transform.Find("btnVisit").gameObject.SetActive(false);
        }

        txtMyRank.text = myRank > 0 ? myRank.ToString() : "-";

        // pin the "My Rank" label and its number to the fixed row above the list
        RectTransform labelT = txtMyRank.transform.parent.Find("TextMyRank") as RectTransform;
        foreach (RectTransform rt in new[] { labelT, txtMyRank.rectTransform })
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, MyLabelY);
    }

    private static Color colorForRank(int rankNo)
    {
        // Rank 7 gets rankColor10, and so do 0 and negative ranks, since they are also at most 10;
        // ranks of 11 and above get rankColorRest.
        if (rankNo == 1)
            return rankColor1;
        if (rankNo == 2)
            return rankColor2;
        if (rankNo == 3)
            return rankColor3;
        if (rankNo <= 10)
            return rankColor10;
        return rankColorRest;
    }
}

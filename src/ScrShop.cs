/*
 * Runs a three-tab shop screen (items, battle items, VIP items) whose grids are built from
 * stored-procedure results fetched through Connect. Each tab coroutine hides the quick-buy action,
 * resets the cell-to-action map, toggles which tab and tab button are visible, loads its rows, and
 * clones a template cell per row into a grid of four columns. A click selects a cell and shows the
 * quick-buy button; a double click or that button opens a quantity popup whose confirm starts the
 * matching purchase coroutine. The x0/y0/x/y layout fields and the buyOpen map are shared by all
 * three grid builders, and each builder resets them before use.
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
/// Most fields are scene references set in the inspector; the three DataTable caches, selection
/// fields and VIP references are declared near the end of the class.
/// </summary>
public class ScrShop : MonoBehaviour
{
    public Transform panel;
    public Transform panelBattle;
    public GameObject rootItem;
    public GameObject rootItemBattle;
    public GameObject panelNotice;
    public GameObject imagePrice;
    public GameObject imagePriceBattle;
    public GameObject tabItem;
    public GameObject tabBattle;
    public GameObject btnItemTab;
    public GameObject btnBattleTab;
    public GameObject imgItemSelected;
    public GameObject imgBattleSelected;
    /// <summary>
    /// Written for each row just before rootItem is instantiated, so each clone takes whatever
    /// these texts hold at that moment.
    /// </summary>
    public TextMeshProUGUI txtId;
    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtQuantity;
    public TextMeshProUGUI txtPrice;
    public TextMeshProUGUI txtGold;
    public TextMeshProUGUI txtDiamond;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtIdBattle;
    public TextMeshProUGUI txtNameBattle;
    public TextMeshProUGUI txtQuantityBattle;
    public TextMeshProUGUI txtPriceBattle;
    public TextMeshProUGUI txtFame;
    public TextMeshProUGUI txtNameVi;
    public TextMeshProUGUI txtNameBattleVi;
    public Image imgPrice;
    public Image imgPriceBattle;
    public UiQuantityPopup popupQuantity;
    public GameObject panelInfo;
    public GameObject btnCloseInfo;
    public TextMeshProUGUI txtInfo;
    public UiCellAction cellAction;
    public Button btnBuyQuick;
    /// <summary>
    /// Cell the quick-buy button currently refers to; set by showBuy, set to null by hideBuy.
    /// </summary>
    GameObject actionCell;
    public GameObject panelReveal;
    public Image imgRevealBg;
    public Image imgRevealIcon;
    public TextMeshProUGUI txtRevealLabel;

    /// <summary>
    /// x0/y0 hold the template's world position and x/y the next cell's position; after a grid is
    /// built, y is read again to size the scroll content.
    /// </summary>
    float x0;
    float y0;
    float x;
    float y;

    /// <summary>
    /// Maps each buyable cell to the action that opens its popup, so the quick-buy button and
    /// double clicks share one code path. Each grid rebuild clears it, and locked VIP cells get no
    /// entry, so quick-buy does nothing for them.
    /// </summary>
    Dictionary<GameObject, System.Action> buyOpen = new Dictionary<GameObject, System.Action>();

    /// <summary>
    /// Hides the overlays, wires the buttons, then opens the item tab as the first view.
    /// </summary>
    void Start()
    {
        panelReveal.SetActive(false);
        if (panelInfo != null) panelInfo.SetActive(false);
        if (btnCloseInfo != null) btnCloseInfo.GetComponent<Button>().onClick.AddListener(() => { panelInfo.SetActive(false); });
        cellAction.gameObject.SetActive(false);
        btnBuyQuick.GetComponentInChildren<TextMeshProUGUI>(true).text = Lang.T("Buy");
        var vbtn = imgVipBadge.GetComponent<Button>();
        // Tapping the VIP badge leaves this scene for "SceneVip".
        if (vbtn != null) vbtn.onClick.AddListener(() => { UnityEngine.SceneManagement.SceneManager.LoadScene("SceneVip"); });
        btnBuyQuick.onClick.AddListener(() => {
            System.Action act;
            // Runs the stored open action for the highlighted cell; it does nothing when no cell
            // is highlighted or the cell has no entry.
            if (actionCell != null && buyOpen.TryGetValue(actionCell, out act)) act();
        });
        btnItemTab.GetComponent<Button>().onClick.AddListener(() =>
        {
            StartCoroutine(item());
        });

        btnBattleTab.GetComponent<Button>().onClick.AddListener(() =>
        {
            StartCoroutine(battle());
        });

        btnVipTab.GetComponent<Button>().onClick.AddListener(() =>
        {
            StartCoroutine(vip());
        });

        StartCoroutine(item());
    }

    /// <summary>
    /// Shows the item tab, loads the item rows once, then rebuilds the item grid with a buy action
    /// per cell.
    /// </summary>
    IEnumerator item()
    {
        hideBuy();
        buyOpen.Clear();
        tabItem.SetActive(true);
        tabBattle.SetActive(false);
        tabVip.SetActive(false);
        imgItemSelected.SetActive(true);
        btnItemTab.SetActive(false);
        imgBattleSelected.SetActive(false);
        btnBattleTab.SetActive(true);
        imgVipSelected.SetActive(false);
        btnVipTab.SetActive(true);

        // The item table is queried only on the first visit; later visits redraw from the cached
        // rows.
        if (dtItem == null)
        {
            yield return Connect.Exec3("EXECUTE dbo.P3Shop", (DataTable dt) =>
            {
                dtItem = dt;
            });
        }

        txtGold.text = ScrCommon.ShortNumber(ScrMain.strGold);
        txtDiamond.text = ScrCommon.ShortNumber(ScrMain.strDiamond);

        // Starting at index 1 keeps child 0 and destroys every other cell from the previous build.
        for (int i = 1; i < panel.childCount; i++)
        {
            Destroy(panel.GetChild(i).gameObject);
        }

        // The template must be active while cloning so the clones are active; it is hidden again
        // after the loop.
        rootItem.SetActive(true);

        x0 = rootItem.transform.position.x;
        y0 = rootItem.transform.position.y;

        x = x0;
        y = y0;

        if (dtItem != null)
        {
            // Count starts at 1, so every fourth cell wraps the row. With 6 rows, cells sit at x0,
            // x0+150, x0+300, x0+450 on y0, then x0 and x0+150 on y0-210; y ends at y0-210, giving
            // a content height of 410.
            int count = 1;

            foreach (DataRow dr in dtItem.Rows)
            {
                // capture loop's per-iteration values into locals so the
                // long-lived listeners below don't all close over the loop vars
                bool payGold = dr["ImgPrice"].ToString() == "newui/gold";
                string cellName = ScrCommon.NameOf(dr);
                // Non-numeric prices become 0, which later makes the popup maximum 0.
                int cellPrice = parseInt(dr["Price"].ToString());
                string cellId = dr["Id"].ToString();

                txtId.text = dr["Id"].ToString();
                // Only one of the two name labels is shown, chosen by the current language.
                bool vi = Lang.IsVietnamese;
                txtName.gameObject.SetActive(!vi);
                txtName.text = dr["Name"].ToString();
                if (txtNameVi != null)
                {
                    txtNameVi.gameObject.SetActive(vi);
                    if (vi) txtNameVi.text = ScrCommon.NameOf(dr);
                }
                txtQuantity.text = dr["Quantity"].ToString();
                txtPrice.text = dr["Price"].ToString();

                Sprite spritePrice = ScrCommon.LoadSprite("Images/" + dr["ImgPrice"].ToString());
                imgPrice.sprite = spritePrice;
                imagePrice.SetActive(true);

                GameObject newItem = Instantiate(rootItem);
                newItem.transform.SetParent(panel.transform, false);
                // SetParent with false keeps local values, then the cell is moved to the grid slot
                // in world space.
                newItem.transform.position = new Vector2(x, y);

                // The rate button is offered only when the optional HasRate column exists and
                // holds 1.
                bool hasRate = dr.Table.Columns.Contains("HasRate") && parseInt(dr["HasRate"].ToString()) == 1;
                string cellItem = dr["Item"].ToString();

                // Star count comes from the optional Star column, defaulting to 0.
                ScrCommon.AddSlot(newItem, shopStar(dr), null);
                Sprite sp = ScrCommon.LoadSprite("Images/" + dr["Img"].ToString());
                newItem.GetComponent<Image>().sprite = sp;
                ScrCommon.StyleBadge(newItem.transform, "ImageQuantity", new Color(0.35f, 0.1f, 0.05f, 0.95f));
                ScrCommon.StyleBadge(newItem.transform, "ImagePrice", new Color(0.2f, 0.07f, 0.03f, 0.92f));

                // SalePct: >0 = sale pct, 0 or NULL = none.
                if (dr.Table.Columns.Contains("SalePct") && dr["SalePct"] != System.DBNull.Value &&
                    parseInt(dr["SalePct"].ToString()) > 0)
                {
                    addSaleBadge(newItem.transform, parseInt(dr["SalePct"].ToString()));
                }

                // The maximum is worked out when the popup opens, from the wallet at that moment.
                // For example, gold "1000" and price 300 give 1000/300 = 3; a price of 0 gives 0.
                // The total is multiplied as long, so 2,000,000 × 2,000 does not overflow int.
                System.Action open = () =>
                {
                    int have = parseInt(payGold ? ScrMain.strGold : ScrMain.strDiamond);
                    openBuyPopup(sp, cellName, cellPrice > 0 ? have / cellPrice : 0,
                        q => Lang.T("Total: ") + (((long)cellPrice) * q).ToString(),
                        qty => StartCoroutine(ScrCommon.Guarded(this, buy(cellId, qty))),
                        !hasRate ? (System.Action)null : () => StartCoroutine(showRate(cellItem, cellName)));
                };

                buyOpen[newItem] = open;
                // One click selects and shows quick-buy; a second click on the same cell within
                // the double-click window opens the popup directly.
                newItem.GetComponent<Button>().onClick.AddListener(() =>
                {
                    select(newItem);
                    showBuy(newItem);
                    if (isDoubleClick(newItem)) open();
                });

                if (count % 4 == 0)
                {
                    x = x0;
                    y = y - 210;
                }
                else
                {
                    x = x + 150;
                }

                count++;
            }
        }

        rootItem.SetActive(false);

        panel.GetComponent<RectTransform>().sizeDelta = new Vector2(0, y0 - y + 200);
    }

    // red sale badge at the cell's top-left, displaying e.g. "-30%"
    void addSaleBadge(Transform cell, int pct)
    {
        // Pivot and anchors sit at the top-left corner, and the -6/6 offset pushes the badge
        // slightly outside the cell's corner.
        var go = new GameObject("ImageSale", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(cell, false);
        var rt = go.GetComponent<RectTransform>();
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(78, 30);
        rt.anchoredPosition = new Vector2(-6f, 6f);
        var img = go.GetComponent<Image>();
        img.sprite = ScrCommon.LoadSprite("Images/newui/bg_round_white");
        img.type = Image.Type.Sliced;
        img.color = new Color(0.82f, 0.10f, 0.10f, 0.96f);
        // Badge and text ignore raycasts so taps still reach the cell's Button.
        img.raycastTarget = false;

        var txt = new GameObject("TextSale", typeof(RectTransform), typeof(TextMeshProUGUI));
        txt.transform.SetParent(go.transform, false);
        var trt = txt.GetComponent<RectTransform>();
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.offsetMin = trt.offsetMax = Vector2.zero;
        var t = txt.GetComponent<TextMeshProUGUI>();
        // Borrows the price label's font so the badge matches the cell text.
        t.font = txtPrice.font;
        t.enableWordWrapping = false;
        t.raycastTarget = false;
        t.color = Color.white;
        t.alignment = TextAlignmentOptions.Center;
        t.fontSize = 22;
        t.text = "-" + pct.ToString() + "%";
    }

    /// <summary>
    /// Shows the battle tab; rows are priced in fame and cached after the first successful load.
    /// </summary>
    IEnumerator battle()
    {
        hideBuy();
        buyOpen.Clear();
        tabItem.SetActive(false);
        tabBattle.SetActive(true);
        tabVip.SetActive(false);
        imgItemSelected.SetActive(false);
        btnItemTab.SetActive(true);
        imgBattleSelected.SetActive(true);
        btnBattleTab.SetActive(false);
        imgVipSelected.SetActive(false);
        btnVipTab.SetActive(true);

        if (dtBattle == null)
        {
            // set 0 = fame (first row), set 1 = battle items
            yield return Connect.Exec4("EXECUTE dbo.P3ShopBattle", (DataSet ds) =>
            {
                // Both tables must be present; otherwise dtBattle stays null and the next visit
                // queries again.
                if (ds != null && ds.Tables.Count >= 2)
                {
                    dtBattle = ds.Tables[1];
                    // Fame is updated only when the first table returns a row; otherwise the
                    // previous value is kept.
                    if (ds.Tables[0].Rows.Count > 0) ScrMain.strFame = ds.Tables[0].Rows[0]["Fame"].ToString();
                }
            });
        }

        txtFame.text = ScrMain.strFame;

        for (int i = 1; i < panelBattle.childCount; i++)
        {
            Destroy(panelBattle.GetChild(i).gameObject);
        }

        rootItemBattle.SetActive(true);

        x0 = rootItemBattle.transform.position.x;
        y0 = rootItemBattle.transform.position.y;

        x = x0;
        y = y0;

        if (dtBattle != null)
        {
            int count = 1;

            foreach (DataRow dr in dtBattle.Rows)
            {
                txtIdBattle.text = dr["Id"].ToString();
                bool vi = Lang.IsVietnamese;
                txtNameBattle.gameObject.SetActive(!vi);
                txtNameBattle.text = dr["Name"].ToString();
                if (txtNameBattleVi != null)
                {
                    txtNameBattleVi.gameObject.SetActive(vi);
                    if (vi) txtNameBattleVi.text = ScrCommon.NameOf(dr);
                }
                txtQuantityBattle.text = dr["Quantity"].ToString();
                txtPriceBattle.text = dr["Price"].ToString();

                // Every battle cell shows the boss icon as its price currency.
                Sprite spritePrice = ScrCommon.LoadSprite("Images/newui/icon_boss");
                imgPriceBattle.sprite = spritePrice;
                imagePriceBattle.SetActive(true);

                GameObject newItem = Instantiate(rootItemBattle);
                newItem.transform.SetParent(panelBattle.transform, false);
                newItem.transform.position = new Vector2(x, y);

                ScrCommon.AddSlot(newItem, 0, null);
                Sprite sp = ScrCommon.LoadSprite("Images/" + dr["Img"].ToString());
                newItem.GetComponent<Image>().sprite = sp;
                ScrCommon.StyleBadge(newItem.transform, "ImageQuantity", new Color(0.35f, 0.1f, 0.05f, 0.95f));
                ScrCommon.StyleBadge(newItem.transform, "ImagePrice", new Color(0.2f, 0.07f, 0.03f, 0.92f));

                string cellName = ScrCommon.NameOf(dr);
                int cellPrice = parseInt(dr["Price"].ToString());
                string cellId = dr["Id"].ToString();

                // Maximum quantity is fame divided by price at open time, with 0 for a zero or
                // unparsable price. For example, fame "950" and price 200 give 4.
                System.Action open = () => openBuyPopup(sp, cellName,
                    cellPrice > 0 ? (parseInt(ScrMain.strFame) / cellPrice) : 0,
                    q => Lang.T("Total: ") + (((long)cellPrice) * q).ToString(),
                    qty => StartCoroutine(ScrCommon.Guarded(this, buyBattle(cellId, qty))));
                buyOpen[newItem] = open;
                newItem.GetComponent<Button>().onClick.AddListener(() =>
                {
                    selectBattle(newItem);
                    showBuy(newItem);
                    if (isDoubleClick(newItem)) open();
                });

                if (count % 4 == 0)
                {
                    x = x0;
                    y = y - 210;
                }
                else
                {
                    x = x + 150;
                }

                count++;
            }
        }

        rootItemBattle.SetActive(false);

        panelBattle.GetComponent<RectTransform>().sizeDelta = new Vector2(0, y0 - y + 200);
    }

    /// <summary>
    /// Unlike the other tabs, the VIP tab queries its rows again on every visit, so Locked and
    /// Claimed flags stay current.
    /// </summary>
    IEnumerator vip()
    {
        hideBuy();
        tabItem.SetActive(false);
        tabBattle.SetActive(false);
        tabVip.SetActive(true);
        imgItemSelected.SetActive(false);
        btnItemTab.SetActive(true);
        imgBattleSelected.SetActive(false);
        btnBattleTab.SetActive(true);
        imgVipSelected.SetActive(true);
        btnVipTab.SetActive(false);

        yield return loadVip();
    }

    // (re)load the VIP shop rows and rebuild the grid to refresh Locked/Claimed + the lock labels.
    IEnumerator loadVip()
    {
        yield return Connect.Exec3("EXECUTE dbo.P3ShopVip", (DataTable dt) => { dtVip = dt; });

        applyVipHeader();
        buildVipGrid();
    }

    /// <summary>
    /// Clamping keeps the badge sprite between vip_1 and vip_10. A VIP level of 0 shows vip_1
    /// tinted grey; a level of 12 shows vip_10 at full colour.
    /// </summary>
    void applyVipHeader()
    {
        txtDiamondVip.text = ScrCommon.ShortNumber(ScrMain.strDiamond);
        imgVipBadge.gameObject.SetActive(true);
        imgVipBadge.sprite = ScrCommon.LoadSprite("Images/rank/vip_" + Mathf.Clamp(ScrMain.vip, 1, 10).ToString());
        imgVipBadge.color = ScrMain.vip >= 1 ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
    }

    /// <summary>
    /// Resets the VIP selection before rebuilding, because the old cells are destroyed.
    /// </summary>
    void buildVipGrid()
    {
        hideBuy();
        buyOpen.Clear();
        selectItemVip = null;
        itemIdVip = "0";

        for (int i = 1; i < contentVip.childCount; i++)
        {
            Destroy(contentVip.GetChild(i).gameObject);
        }

        rootVipItem.SetActive(true);

        x0 = rootVipItem.transform.position.x;
        y0 = rootVipItem.transform.position.y;

        x = x0;
        y = y0;

        // resolve the template's texts ONCE from the root; each row fills them before it is cloned.
        TextMeshProUGUI txtIdVip = rootVipItem.transform.Find("TextId").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI txtNameVip = rootVipItem.transform.Find("TextName").GetComponent<TextMeshProUGUI>();
        // TextName2 is optional; the other template children are looked up without null checks.
        TextMeshProUGUI txtNameVipVi = rootVipItem.transform.Find("TextName2")?.GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI txtQuantityVip = rootVipItem.transform.Find("TextQuantity").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI txtPriceVip = rootVipItem.transform.Find("TextPrice").GetComponent<TextMeshProUGUI>();
        Image imgPriceVip = rootVipItem.transform.Find("ImageTypePrice").GetComponent<Image>();
        GameObject imagePriceVip = rootVipItem.transform.Find("ImagePrice").gameObject;

        int count = 1;

        // instantiate VIP cell + lock overlay onto contentVip
        void AddVipCell(string id, string iconPath, string name, string quantity, string price,
                        int lockVipLevel, string lockText, string lockNotice, string name2 = null)
        {
            txtIdVip.text = id;
            // The Vietnamese label is used only when a second name exists; otherwise the cell
            // falls back to the primary name.
            bool vi = Lang.IsVietnamese && !string.IsNullOrEmpty(name2);
            txtNameVip.gameObject.SetActive(!vi);
            txtNameVip.text = name; // cell title = item name
            if (txtNameVipVi != null)
            {
                txtNameVipVi.gameObject.SetActive(vi);
                if (vi) txtNameVipVi.text = name2;
            }
            txtQuantityVip.text = quantity;
            txtPriceVip.text = price; // price in panel at bottom

            imgPriceVip.sprite = ScrCommon.LoadSprite("Images/newui/diamond");
            imagePriceVip.SetActive(true);

            // The local function updates the enclosing x, y and count, so cells flow across calls
            // the same way as in the other grids.
            GameObject newItem = Instantiate(rootVipItem);
            newItem.transform.SetParent(contentVip.transform, false);
            newItem.transform.position = new Vector2(x, y);
            ScrCommon.AddSlot(newItem, 0, null);

            newItem.GetComponent<Image>().sprite = ScrCommon.LoadSprite("Images/" + iconPath); // item icon
            ScrCommon.StyleBadge(newItem.transform, "ImageQuantity", new Color(0.35f, 0.1f, 0.05f, 0.95f));
            ScrCommon.StyleBadge(newItem.transform, "ImagePrice", new Color(0.2f, 0.07f, 0.03f, 0.92f));

            GameObject imageLock = newItem.transform.Find("ImageLock").gameObject;
            Image imageLockBadge = newItem.transform.Find("ImageLockBadge").GetComponent<Image>();
            TextMeshProUGUI textLock = newItem.transform.Find("TextLock").GetComponent<TextMeshProUGUI>();

            // A cell is locked by a VIP requirement or by a lock text. The VIP case shows a vip_N
            // badge and hides the text. The text case (such as "Bought") shows the text only. When
            // both apply, the badge takes priority.
            bool isLocked = lockVipLevel > 0 || !string.IsNullOrEmpty(lockText);
            imageLock.SetActive(isLocked);
            imageLockBadge.gameObject.SetActive(lockVipLevel > 0);
            textLock.gameObject.SetActive(isLocked && lockVipLevel <= 0);

            if (isLocked)
            {
                if (lockVipLevel > 0)
                    imageLockBadge.sprite = ScrCommon.LoadSprite("Images/rank/vip_" + lockVipLevel.ToString());
                else
                    textLock.text = lockText;
                // Locked cells only show their notice and get no buyOpen entry, so neither double
                // click nor quick-buy can purchase them.
                newItem.GetComponent<Button>().onClick.AddListener(() => { hideBuy(); StartCoroutine(notice(lockNotice)); });
            }
            else
            {
                // Read after the icon is assigned, so the popup shows the cell's item icon.
                Sprite cellSprite = newItem.GetComponent<Image>().sprite;
                System.Action open = () => openVipPopup(id, cellSprite, name, name2, price);
                buyOpen[newItem] = open;
                newItem.GetComponent<Button>().onClick.AddListener(() =>
                {
                    selectVip(newItem);
                    showBuy(newItem);
                    if (isDoubleClick(newItem)) open();
                });
            }

            if (count % 4 == 0)
            {
                x = x0;
                y = y - 210;
            }
            else
            {
                x = x + 150;
            }

            count++;
        }

        if (dtVip != null)
        {
            foreach (DataRow dr in dtVip.Rows)
            {
                // Flags count as set only when their text is exactly "1".
                bool locked = dr["Locked"].ToString() == "1";
                bool claimed = dr["Claimed"].ToString() == "1";
                int reqVip = int.Parse(dr["RequireVip"].ToString());

                string nameStr = ScrCommon.NameOf(dr);

                // A locked row passes its required level and the requirement notice. A claimed but
                // unlocked row passes 0, the "Bought" text and the monthly notice. A row that is
                // neither is buyable.
                AddVipCell(dr["Id"].ToString(), dr["Img"].ToString(), dr["Name"].ToString(),
                    dr["Quantity"].ToString(), dr["PriceDiamond"].ToString(),
                    locked ? reqVip : 0,
                    claimed ? Lang.T("Bought") : "",
                    locked ? Lang.T("Requires VIP ") + reqVip.ToString() : Lang.T("Claimed this month"),
                    nameStr);
            }
        }

        rootVipItem.SetActive(false);

        contentVip.GetComponent<RectTransform>().sizeDelta = new Vector2(0, y0 - y + 200);
    }

    /// <summary>
    /// Shows quick-buy on the tapped cell; cellAction receives the button it should place there.
    /// </summary>
    void showBuy(GameObject cell)
    {
        actionCell = cell;
        cellAction.Show(cell, btnBuyQuick);
    }

    /// <summary>
    /// The null check allows a call before or after cellAction is destroyed.
    /// </summary>
    void hideBuy()
    {
        actionCell = null;
        if (cellAction != null) cellAction.Hide();
    }

    // "Star" column (missing or invalid = 0) -> star count for ScrCommon.AddSlot.
    static int shopStar(DataRow row)
    {
        int v;
        return row.Table.Columns.Contains("Star") && int.TryParse(row["Star"].ToString(), out v) ? v : 0;
    }

    // double-click within 350ms on the same cell
    GameObject lastClickItem;
    float lastClickTime;

    /// <summary>
    /// Time.unscaledTime ignores timeScale. For example, a click at 10.0 stores the cell, and a
    /// click on it at 10.2 returns true and clears lastClickItem, so a click at 10.4 starts a new
    /// pair instead of counting as another double click.
    /// </summary>
    bool isDoubleClick(GameObject cell)
    {
        bool dbl = lastClickItem == cell && Time.unscaledTime - lastClickTime < 0.35f;
        lastClickItem = dbl ? null : cell;
        lastClickTime = Time.unscaledTime;
        return dbl;
    }

    /// <summary>
    /// Returns 0 for null, non-numeric or out-of-range text instead of throwing.
    /// </summary>
    static int parseInt(string v) { int n; return int.TryParse(v, out n) ? n : 0; }

    void openBuyPopup(Sprite icon, string itemName, int max, System.Func<int, string> info,
                      System.Action<int> onConfirm, System.Action rate = null)
    {
        // Always labels the confirm button "Buy"; the two nulls are passed through unchanged.
        popupQuantity.Open(icon, itemName, max, info, Lang.T("Buy"), onConfirm, null, null, rate);
    }

    IEnumerator showRate(string item, string itemName)
    {
        // Hands back UiItemRate's coroutine, routing its messages to the shared notice panel.
        return UiItemRate.Show(item, itemName, panelInfo, txtInfo, s => notice(s));
    }

    void openVipPopup(string id, Sprite icon, string name, string name2, string price)
    {
        // item name + price only (P2BuyVip always buys one)
        string shown = (Lang.IsVietnamese && !string.IsNullOrEmpty(name2)) ? name2 : name;
        // Maximum is 1, and the total shows the raw price text whatever quantity is chosen.
        openBuyPopup(icon, shown, 1,
            q => Lang.T("Total: ") + price,
            qty => StartCoroutine(ScrCommon.Guarded(this, buyVip(id))));
    }

    /// <summary>
    /// Relies on the cell layout: child 0 is the highlight and child 1 holds the id text. The
    /// previous cell's highlight is switched off first.
    /// </summary>
    public void select(GameObject item)
    {
        if (selectItem != null)
        {
            selectItem.transform.GetChild(0).gameObject.SetActive(false);
        }

        selectItem = item;
        selectItem.transform.GetChild(0).gameObject.SetActive(true);

        itemId = selectItem.transform.GetChild(1).gameObject.GetComponent<TextMeshProUGUI>().text;
    }

    public void selectBattle(GameObject item)
    {
        if (selectItemBattle != null)
        {
            selectItemBattle.transform.GetChild(0).gameObject.SetActive(false);
        }

        selectItemBattle = item;
        selectItemBattle.transform.GetChild(0).gameObject.SetActive(true);

        itemIdBattle = selectItemBattle.transform.GetChild(1).gameObject.GetComponent<TextMeshProUGUI>().text;
    }

    public void selectVip(GameObject item)
    {
        if (selectItemVip != null)
        {
            selectItemVip.transform.GetChild(0).gameObject.SetActive(false);
        }

        selectItemVip = item;
        selectItemVip.transform.GetChild(0).gameObject.SetActive(true);

        itemIdVip = selectItemVip.transform.GetChild(1).gameObject.GetComponent<TextMeshProUGUI>().text;
    }

    /// <summary>
    /// Written by the select methods; the purchase paths use ids captured per cell when the grid is
    /// built.
    /// </summary>
    string itemId = "0";
    string itemIdBattle = "0";
    string itemIdVip = "0";

    // Buy shop item from qty popup (Result 0 = failed, 2 = not enough currency, else wallet)
    IEnumerator buy(string id, int qty)
    {
        // "0" is the unselected default, and a quantity below 1 means nothing to buy.
        if (id == "0" || qty < 1) yield break;

        int idNum;
        // Only a parsed int is formatted into the command text.
        if (!int.TryParse(id, out idNum)) yield break;

        DataRow drReturn = null;

        yield return Connect.Exec2("EXECUTE dbo.P2BuyItemQty @Buy = " + idNum.ToString() + ", @Quantity = " + qty.ToString(), (dr) => {
            drReturn = dr;
        });

        // A missing result row ends the purchase with no message.
        if (drReturn != null)
        {
            if (drReturn["Result"].ToString() == "0")
            {
                StartCoroutine(notice(Lang.T("Buy Failed!")));
            }
            else if (drReturn["Result"].ToString() == "2")
            {
                StartCoroutine(notice(Lang.T("Not enough Gold/Diamond!")));
            }
            else
            {
                txtGold.text = ScrCommon.ShortNumber(drReturn["Gold"].ToString());
                txtDiamond.text = ScrCommon.ShortNumber(drReturn["Diamond"].ToString());
                ScrMain.strGold = drReturn["Gold"].ToString();
                ScrMain.strDiamond = drReturn["Diamond"].ToString();
                // The wallet strings in ScrMain and needReload are updated together with this
                // screen's labels.
                ScrMain.needReload = true;
                // Name and image come from the cached item row; the quantity comes from the server
                // result.
                DataRow srow = findShopRow(dtItem, id);
                if (srow != null)
                {
                    Sprite spr = ScrCommon.LoadSprite("Images/" + srow["Img"].ToString());
                    StartCoroutine(ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel,
                        spr, rewardLabel(srow["Name"], (srow.Table.Columns.Contains("Name2") ? srow["Name2"] : null)) + " X" + drReturn["Quantity"].ToString()));
                }
            }
        }
    }

    // Buy battle item (Result 0 = failed, 2 = not enough fame, 3 = full slot, else reward + fame)
    IEnumerator buyBattle(string id, int qty)
    {
        // Same flow as buy, but the result row is taken through Exec2Last and charged in fame.
        if (id == "0" || qty < 1) yield break;

        int idNum;
        if (!int.TryParse(id, out idNum)) yield break;

        DataRow drReturn = null;

        yield return Connect.Exec2Last("EXECUTE dbo.P2BuyBattleQty @Buy = " + idNum.ToString() + ", @Quantity = " + qty.ToString(), (dr) => {
            drReturn = dr;
        });

        if (drReturn != null)
        {
            if (drReturn["Result"].ToString() == "0")
            {
                StartCoroutine(notice(Lang.T("Buy Failed!")));
            }
            else if (drReturn["Result"].ToString() == "2")
            {
                StartCoroutine(notice(Lang.T("Not enough Fame!")));
            }
            else if (drReturn["Result"].ToString() == "3")
            {
                StartCoroutine(notice(Lang.T("Full slot!")));
            }
            else
            {
                txtFame.text = drReturn["Fame"].ToString();
                ScrMain.strFame = drReturn["Fame"].ToString();
                // reward image uses the head sprite path
                string battleImg = drReturn["RewardImg"].ToString().Replace("ninja/", "ninja/head/");
                Sprite spr = ScrCommon.LoadSprite("Images/" + battleImg);
                StartCoroutine(ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel,
                    spr, rewardLabel(drReturn["RewardName"], (drReturn.Table.Columns.Contains("RewardName2") ? drReturn["RewardName2"] : null)) + " X" + drReturn["Quantity"].ToString()));
            }
        }
    }

    // Buy VIP item by shop Id (Result 0/2/3/4/5 + wallet/reward)
    IEnumerator buyVip(string id)
    {
        // VIP purchases take no quantity; only the shop id is sent.
        if (id == "0") yield break;

        int idNum;
        if (!int.TryParse(id, out idNum)) yield break;

        DataRow drReturn = null;

        yield return Connect.Exec2("EXECUTE dbo.P2BuyVip @Buy = " + idNum.ToString(), (dr) => {
            drReturn = dr;
        });

        if (drReturn == null) yield break;

        string res = drReturn["Result"].ToString();

        // Notices and the reveal are awaited in turn here, so the grid reload below starts only
        // after the reveal finishes.
        if (res == "0")
        {
            yield return notice(Lang.T("Buy Failed!"));
        }
        else if (res == "2")
        {
            yield return notice(Lang.T("VIP level too low!"));
        }
        else if (res == "3")
        {
            yield return notice(Lang.T("Claimed this month"));
        }
        else if (res == "4")
        {
            yield return notice(Lang.T("Not enough Diamond!"));
        }
        else if (res == "5")
        {
            yield return notice(Lang.T("Full slot!"));
        }
        else
        {
            // Updates only the VIP tab's diamond label; the item tab reads ScrMain.strDiamond
            // again the next time it opens.
            txtDiamondVip.text = ScrCommon.ShortNumber(drReturn["Diamond"].ToString());
            ScrMain.strDiamond = drReturn["Diamond"].ToString();
            ScrMain.needReload = true;

            string vipBuyImg = drReturn["RewardImg"].ToString().Replace("ninja/", "ninja/head/");
            Sprite spr = ScrCommon.LoadSprite("Images/" + vipBuyImg);
            yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel,
                spr, rewardLabel(drReturn["RewardName"], (drReturn.Table.Columns.Contains("RewardName2") ? drReturn["RewardName2"] : null)) + " X" + drReturn["Quantity"].ToString());

            // re-query so Locked/Claimed + the VIP-level gates refresh
            dtVip = null;
            yield return loadVip();
        }
    }

    // reward label in the player's language (Name2 on VI)
    string rewardLabel(object name, object name2)
    {
        return ScrCommon.DbName(name, name2);
    }

    // shop row lookup by cell id, to reveal the purchased item's icon + name
    DataRow findShopRow(DataTable dt, string id)
    {
        if (dt == null) return null;
        foreach (DataRow row in dt.Rows)
            if (row["Id"].ToString() == id) return row;
        return null;
    }

    /// <summary>
    /// Caches for the three tabs; a null value means the next visit queries again.
    /// </summary>
    DataTable dtItem;
    DataTable dtBattle;
    DataTable dtVip;

    IEnumerator notice(string notice)
    {
        // Shows the message on the shared notice panel for 2 seconds.
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2f);
    }

    /// <summary>
    /// Currently highlighted cell per tab, so its highlight can be switched off when another cell
    /// is selected.
    /// </summary>
    GameObject selectItem;
    GameObject selectItemBattle;
    GameObject selectItemVip;

    /// <summary>
    /// VIP tab references; Start uses btnVipTab and imgVipBadge, so these must be assigned in the
    /// inspector.
    /// </summary>
    public GameObject tabVip;
    public GameObject btnVipTab;
    public GameObject imgVipSelected;
    public GameObject rootVipItem;
    public RectTransform contentVip;
    public TextMeshProUGUI txtDiamondVip;
    public Image imgVipBadge;
}

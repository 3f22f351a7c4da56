/*
 * Runs a four-tab bag screen for items, ninja, equipment and gems. Each tab method shows its own
 * panel, clears the selection and, only when that tab's reload flag is set, starts a coroutine
 * that fetches a DataSet from the server and hands the row table to a builder. The builder clones
 * a hidden template cell into a grid, using layout cursor fields that all the builders share.
 * Clicking a cell selects it and records the id shown on it in itemId; a second quick click, or
 * the floating quick-action button, opens the use popup or the detail panel. Use, sell and extract
 * send that id to the server, then set reload flags and re-enter a tab method so the lists are
 * rebuilt.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using System.Data;

/// <summary>
/// Most references are assigned in the Inspector. Start dereferences cellAction, btnDetailQuick and
/// btnUseQuick (declared at the end of the class) without null checks, so those must be set in the
/// scene.
/// </summary>
public class ScrBag : MonoBehaviour
{
    //bien
    //bien button
    public GameObject imgStar2;
    /// <summary>
    /// Star banner template for the equipment panel, used the same way by buildEquip but grouped by
    /// star only.
    /// </summary>
    public GameObject imgStar3;
    /// <summary>
    /// Tab buttons. Each tab method hides its own button and shows the other three, so the hidden
    /// button marks the active tab.
    /// </summary>
    public GameObject btnItem;
    public GameObject btnNinja;
    public GameObject btnEquip;
    public GameObject btnGem;
    //bien panel
    public GameObject panelItem;
    public GameObject panelNinja;
    public GameObject panelEquip;
    public GameObject panelGem;
    //bien item
    public GameObject rootItem1;
    public GameObject rootItem2;
    public GameObject rootItem3;
    public GameObject rootItem4;
    //panel detail
    public GameObject panelRevealKeep;
    public GameObject panelReveal;
    public GameObject panelDetail;
    public GameObject panelSell;
    public GameObject panelNotice;
    public GameObject panelSellYesNo;
    public GameObject panelDisassembleYesNo;
    public GameObject imgBgBond;
    //panel item
    public Transform panel1;
    public Transform panel2;
    public Transform panel3;
    public Transform panel4;
    //img detail
    public Image imgStar2Detail;
    public Image imgStar3Detail;
    public Image imgRevealKeepIcon;
    public Image imgRevealBg;
    public Image imgRevealIcon;
    public Image imgDetailImg;
    public Image imgDetailFrame;
    public Image imgDetailAttribute;
    public Image imgDetailStar;
    //text
    public TextMeshProUGUI txtGold;
    public TextMeshProUGUI txtDiamond;
    /// <summary>
    /// Builders write these labels just before cloning a template, so each clone carries the
    /// current row's values; select later reads the id back from the clone's TextId child.
    /// </summary>
    public TextMeshProUGUI txtId1;
    public TextMeshProUGUI txtName1;
    public TextMeshProUGUI txtQuantity1;
    public TextMeshProUGUI txtId2;
    public TextMeshProUGUI txtName2;
    public TextMeshProUGUI txtQuantity2;
    public TextMeshProUGUI txtId3;
    public TextMeshProUGUI txtName3;
    public TextMeshProUGUI txtQuantity3;
    public TextMeshProUGUI txtId4;
    public TextMeshProUGUI txtName4;
    public TextMeshProUGUI txtQuantity4;
    public TextMeshProUGUI txtInfoShowDetail;
    public TextMeshProUGUI txtSkill2;
    public TextMeshProUGUI txtSkillVi;
    public TextMeshProUGUI txtSkill2Vi;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtRevealKeepLabel;
    public TextMeshProUGUI txtRevealLabel;
    public TextMeshProUGUI txtDetailName;
    public TextMeshProUGUI txtDetailLv;
    public TextMeshProUGUI txtDetailAtk;
    public TextMeshProUGUI txtDetailDef;
    public TextMeshProUGUI txtAscendDetail;
    public TextMeshProUGUI txtSell;
    public TextMeshProUGUI txtSellYesNo;
    public TextMeshProUGUI txtDisassembleYesNo;
    public TextMeshProUGUI txtComboInfo1;
    public TextMeshProUGUI txtComboInfo2;
    public TextMeshProUGUI txtComboInfo3;
    public TextMeshProUGUI txtComboInfo4;
    public TextMeshProUGUI txtComboInfo1Vi;
    public TextMeshProUGUI txtComboInfo2Vi;
    public TextMeshProUGUI txtComboInfo3Vi;
    public TextMeshProUGUI txtComboInfo4Vi;
    public TextMeshProUGUI txtName1Vi;
    public TextMeshProUGUI txtName4Vi;
    public GameObject imageBgIfno;
    //button
    public Button btnRevealKeep;
    public Button btnCloseDetail;
    public Button sell1;
    public Button sell2;
    public Button btnSellClose;
    public Button btnSell1;
    public Button btnSell2;
    public Button btnSell3;
    public Button btnSellDetail;
    public Button btnSellConfirm;
    public Button btnSellReject;
    public Button btnDisassemble;
    public Button btnDisassembleConfirm;
    public Button btnDisassembleReject;
    public Button btnUpgradeGoto;
    public Button btnAscendGoto;
    public Button extractAll1;
    public Button extractAll2;
    /// <summary>
    /// Quantity popup opened by openUsePopup for usable items.
    /// </summary>
    public UiQuantityPopup popupQuantity;
    public GameObject panelInfo;
    public GameObject btnCloseInfo;
    public TextMeshProUGUI txtInfo;
    /// <summary>
    /// One flag per tab. A tab method loads only while its flag is true and clears it before
    /// starting the load; use, sell and extract set the flags again so the next visit refetches.
    /// </summary>
    private bool needReload1 = true;
    private bool needReload2 = true;
    private bool needReload3 = true;
    private bool needReload4 = true;
    /// <summary>
    /// Id text of the selected cell, with "0" meaning nothing is selected. Detail, use, sell and
    /// extract parse it into the id they send to the server.
    /// </summary>
    private string itemId = "0";
    /// <summary>
    /// Set by btnRevealKeep; showReturns clears it for each reward and waits until a click sets it
    /// again.
    /// </summary>
    private bool revealKeepClicked = false;
    /// <summary>
    /// Open action of each item cell, rebuilt by buildItem. Both the double-click handler and the
    /// quick Use button run these.
    /// </summary>
    private Dictionary<GameObject, Action> itemOpen = new Dictionary<GameObject, Action>();
    /// <summary>
    /// Item cells whose UseType is 0. showActions shows no quick button for them.
    /// </summary>
    private HashSet<GameObject> itemUnusable = new HashSet<GameObject>();

    /// <summary>
    /// Holds the most recent DataSet from any load coroutine; each loader reads it right after its
    /// own request returns.
    /// </summary>
    private DataSet ds;
    private DataTable dtItem;
    private DataTable dtNinja;
    private DataTable dtEquip;
    private DataTable dtGem;
    private GameObject selectItem;
    /// <summary>
    /// Grid cursor shared by all builders: x0/y0 is the template's world position and x/y is where
    /// the next clone goes.
    /// </summary>
    private float x0, y0, x, y;
    private byte typeSell = 0;
    /// <summary>
    /// Type of the last detail request (1 ninja, 2 equip). Sell-from-detail, the disassemble prompt
    /// and the choice of upgrade scene all read it.
    /// </summary>
    private byte detailType = 0;
    private bool detailIsEquip = false;
    /// <summary>
    /// Gold value from the last detail row, shown in the sell confirmation text.
    /// </summary>
    private int detailSell = 0;
    /// <summary>
    /// Star of the last detail row. It selects the soul range shown in the disassemble prompt.
    /// </summary>
    private byte detailStar = 0;
    /// <summary>
    /// Carries the ninja/equip type from an extract prompt to the confirm button's handler.
    /// </summary>
    private byte pendingExtractType = 0;

    //ham
    private void Start()
    {
        // Opens the item tab first, so it is the visible tab and its first load starts
        // immediately.
        item();
        panelRevealKeep.SetActive(false);
        btnRevealKeep.onClick.AddListener(delegate ()
        {
            revealKeepClicked = true;
        });
        if (panelInfo != null) panelInfo.SetActive(false);
        if (btnCloseInfo != null)
            btnCloseInfo.GetComponent<Button>().onClick.AddListener(delegate ()
            {
                panelInfo.SetActive(false);
            });
        // The quick-action bar starts hidden and only appears once showActions places it on a
        // selected cell.
        cellAction.gameObject.SetActive(false);
        // actionType is set by showActions to 1 or 2 for ninja or equipment cells, so detail
        // receives the tab of the selected cell.
        btnDetailQuick.onClick.AddListener(delegate () { StartCoroutine(detail(actionType)); });
        btnUseQuick.GetComponentInChildren<TextMeshProUGUI>(true).text = Lang.T("Use");
        // Runs the open action registered for the selected item cell. Cells with no entry, such as
        // cleared ones, do nothing.
        btnUseQuick.onClick.AddListener(delegate ()
        {
            Action a;
            if (actionCell != null && itemOpen.TryGetValue(actionCell, out a)) a();
        });
        btnCloseDetail.onClick.AddListener(delegate ()
        {
            panelDetail.SetActive(false);
        });
        btnSellDetail.onClick.AddListener(delegate ()
        {
            // Uses the name and detailSell from the last loaded detail, so the prompt matches the
            // panel currently shown.
            txtSellYesNo.text = Lang.T("Sell ") + txtDetailName.text + Lang.T(", receive ") + detailSell.ToString() + Lang.T(" Gold?");
            panelSellYesNo.SetActive(true);
        });
        btnSellConfirm.onClick.AddListener(delegate ()
        {
            panelSellYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this, sellDetail()));
        });
        btnSellReject.onClick.AddListener(delegate ()
        {
            panelSellYesNo.SetActive(false);
        });
        panelSellYesNo.SetActive(false);
        btnDisassemble.onClick.AddListener(delegate ()
        {
            // Extract from the detail panel uses the detail's own type rather than the current
            // tab.
            pendingExtractType = detailType;
            // Only the prompt text depends on the star: 5 shows "6-8" and any other star shows
            // "2-4"; the amount actually gained comes back from the server in extractSelected.
            string soul = detailStar == 5 ? "6-8" : "2-4";
            txtDisassembleYesNo.text = Lang.T("Extract, receive ") + soul + Lang.T(" Ninja Soul?");
            panelDisassembleYesNo.SetActive(true);
        });
        btnDisassembleConfirm.onClick.AddListener(delegate ()
        {
            panelDisassembleYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this, extractSelected(pendingExtractType)));
        });
        btnDisassembleReject.onClick.AddListener(delegate ()
        {
            panelDisassembleYesNo.SetActive(false);
        });
        panelDisassembleYesNo.SetActive(false);
        btnUpgradeGoto.onClick.AddListener(delegate ()
        {
            // Hands the selected id and the return scene to the next scene through static fields.
            // detailType 1 opens the ninja upgrade scene and anything else opens the equipment
            // upgrade scene.
            ScrCommon.pendingSelectId = int.Parse(itemId);
            ScrCommon.returnScene = "SceneBag";
            SceneManager.LoadScene(detailType == 1 ? "SceneNinjaUpgrade" : "SceneEquipUpgrade");
        });
        btnAscendGoto.onClick.AddListener(delegate ()
        {
            ScrCommon.pendingSelectId = int.Parse(itemId);
            ScrCommon.returnScene = "SceneBag";
            SceneManager.LoadScene("SceneNinjaAscend");
        });
        btnSell1.onClick.AddListener(delegate ()
        {
            // The number passed is the star value sent to the clear procedure. The panel closes
            // right away while the request runs.
            StartCoroutine(ScrCommon.Guarded(this, sell(1)));
            panelSell.SetActive(false);
        });
        btnSell2.onClick.AddListener(delegate ()
        {
            StartCoroutine(ScrCommon.Guarded(this, sell(2)));
            panelSell.SetActive(false);
        });
        btnSell3.onClick.AddListener(delegate ()
        {
            StartCoroutine(ScrCommon.Guarded(this, sell(3)));
            panelSell.SetActive(false);
        });
        sell1.onClick.AddListener(delegate ()
        {
            // typeSell decides which list sell clears and which tab is rebuilt afterwards.
            txtSell.text = Lang.T("Sell all ninja?");
            typeSell = 1;
            panelSell.SetActive(true);
        });
        sell2.onClick.AddListener(delegate ()
        {
            txtSell.text = Lang.T("Sell all equip?");
            typeSell = 2;
            panelSell.SetActive(true);
        });
        btnSellClose.onClick.AddListener(delegate ()
        {
            panelSell.SetActive(false);
        });
        extractAll1.onClick.AddListener(delegate ()
        {
            // Acts on the currently selected ninja only, through the same check and prompt as the
            // equipment variant below.
            confirmExtractSelected(1);
        });
        extractAll2.onClick.AddListener(delegate ()
        {
            confirmExtractSelected(2);
        });
        // panelReveal stays hidden until extractSelected plays its reveal on it.
        panelReveal.SetActive(false);
    }

    /// <summary>
    /// Reads only the first row of the player table. A null or empty table leaves every value
    /// untouched.
    /// </summary>
    private void setInfo(DataTable dt)
    {
        if (dt == null || dt.Rows.Count == 0)
            return;
        // The labels get the shortened form; the static ScrMain fields keep the full strings, and
        // ScrMain.needReload marks that screen for a refresh.
        txtGold.text = ScrCommon.ShortNumber(dt.Rows[0]["Gold"].ToString());
        txtDiamond.text = ScrCommon.ShortNumber(dt.Rows[0]["Diamond"].ToString());
        ScrMain.strGold = dt.Rows[0]["Gold"].ToString();
        ScrMain.strDiamond = dt.Rows[0]["Diamond"].ToString();
        ScrMain.strEnergy = dt.Rows[0]["Energy"].ToString();
        ScrMain.strBP = dt.Rows[0]["BP"].ToString();
        ScrMain.needReload = true;
    }

    //load data
    private IEnumerator loadItem()
    {
        // Table 0 carries player currencies and table 1 carries the list. If fewer than two tables
        // arrive, dtItem keeps its previous contents and buildItem redraws those.
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4BagItem", delegate (DataSet d) { ds = d; });
        if (ds != null && ds.Tables.Count >= 2)
        {
            setInfo(ds.Tables[0]);
            dtItem = ds.Tables[1];
        }
        buildItem();
    }

    //load data
    private IEnumerator loadNinja()
    {
        // Same two-table contract as loadItem, filling dtNinja for buildNinja.
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4BagNinjaStack", delegate (DataSet d) { ds = d; });
        if (ds != null && ds.Tables.Count >= 2)
        {
            setInfo(ds.Tables[0]);
            dtNinja = ds.Tables[1];
        }
        buildNinja();
    }

    //load data
    private IEnumerator loadEquip()
    {
        // Same two-table contract, filling dtEquip for buildEquip.
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4BagEquipStack", delegate (DataSet d) { ds = d; });
        if (ds != null && ds.Tables.Count >= 2)
        {
            setInfo(ds.Tables[0]);
            dtEquip = ds.Tables[1];
        }
        buildEquip();
    }

    //load data
    private IEnumerator loadGem()
    {
        // Same two-table contract, filling dtGem for buildGem.
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4BagGem", delegate (DataSet d) { ds = d; });
        if (ds != null && ds.Tables.Count >= 2)
        {
            setInfo(ds.Tables[0]);
            dtGem = ds.Tables[1];
        }
        buildGem();
    }
    //item
    public void item()
    {
        // Switching tabs always hides the detail panel and the quick-action bar and drops the
        // selection, even when no reload follows.
        btnItem.SetActive(false);
        btnNinja.SetActive(true);
        btnEquip.SetActive(true);
        btnGem.SetActive(true);
        panelItem.SetActive(true);
        panelNinja.SetActive(false);
        panelEquip.SetActive(false);
        panelGem.SetActive(false);
        panelDetail.SetActive(false);
        hideActions();
        if (selectItem != null)
        {
            // Clears the previous cell's highlight by hiding its first child, then forgets that
            // cell.
            selectItem.transform.GetChild(0).gameObject.SetActive(false);
            selectItem = null;
        }
        // With itemId back at "0", actions that need a selection refuse until a new cell is
        // picked.
        itemId = "0";

        if (!needReload1)
            return;
        // The flag is cleared before the coroutine starts, so pressing the tab again during a load
        // does not start a second one.
        needReload1 = false;

        StartCoroutine(loadItem());
    }

    /// <summary>
    /// Clears the open actions and unusable set together with the old clones, so neither map keeps
    /// destroyed cells.
    /// </summary>
    private void buildItem()
    {
        hideActions();
        itemOpen.Clear();
        itemUnusable.Clear();
        // Iterates from the last child down to index 1, keeping child 0 (the template) while the
        // clones are removed.
        for (int i = panel1.childCount - 1; i >= 1; i--)
            Destroy(panel1.GetChild(i).gameObject);
        rootItem1.SetActive(true);
        x0 = rootItem1.transform.position.x;
        y0 = rootItem1.transform.position.y;
        x = x0;
        y = y0;
        if (dtItem != null)
        {
            int i = 1;
            foreach (DataRow dr in dtItem.Rows)
            {
                txtId1.text = dr["Item"].ToString();
                bool vi = Lang.IsVietnamese;
                txtName1.gameObject.SetActive(!vi);
                txtName1.text = dr["Name"].ToString();
                // In Vietnamese mode the English name is hidden and the Vietnamese label shows the
                // name from ScrCommon.NameOf.
                if (txtName1Vi != null) { txtName1Vi.gameObject.SetActive(vi); if (vi) txtName1Vi.text = ScrCommon.NameOf(dr); }
                txtQuantity1.text = dr["Quantity"].ToString();

                GameObject newItem = Instantiate(rootItem1);
                newItem.transform.SetParent(panel1.transform, false);
                newItem.transform.position = new Vector2(x, y);
                ScrCommon.AddSlot(newItem, 0, null, 142f, false);
                // The same sprite is passed to the use popup, so the popup shows this row's icon.
                Sprite sprite = ScrCommon.LoadSprite("Images/" + dr["Img"].ToString());
                newItem.GetComponent<Image>().sprite = sprite;
                ScrCommon.StyleBadge(newItem.transform, "ImageQuantity", new Color(0.35f, 0.1f, 0.05f, 0.95f));
                string itemName = ScrCommon.NameOf(dr);
                // use condition: effect + amount from the row, shown beside the name
                if (dr.Table.Columns.Contains("UseType") && dr.Table.Columns.Contains("UseValue")
                    && dr["UseType"] != DBNull.Value && dr["UseValue"] != DBNull.Value)
                {
                    // UseType 1 maps to Gold, 3 to Energy and 4 to BP; other types get no suffix.
                    // For example, UseType 1 with UseValue 5000 gives "Name (5,000 Gold)", with
                    // invariant digit grouping.
                    int useType = Convert.ToInt32(dr["UseType"]);
                    int useValue = Convert.ToInt32(dr["UseValue"]);
                    string effect = useType == 1 ? "Gold" : useType == 3 ? "Energy" : useType == 4 ? "BP" : null;
                    if (effect != null && useValue > 0)
                        itemName = itemName + " (" + useValue.ToString("N0", CultureInfo.InvariantCulture) + " " + Lang.T(effect) + ")";
                }
                // A missing UseType column or a null value counts as usable; only an explicit 0
                // marks a material.
                bool usable = !dr.Table.Columns.Contains("UseType") || dr["UseType"] == DBNull.Value
                              || Convert.ToInt32(dr["UseType"]) != 0;   // 0 = material / not usable
                // Declared inside the loop, so each cell's closure captures its own item id and
                // not the last row's.
                string rateItem = dr["Item"].ToString();
                bool hasRate = dr.Table.Columns.Contains("HasRate") && dr["HasRate"] != DBNull.Value
                               && Convert.ToInt32(dr["HasRate"]) == 1;
                // The action is chosen once per cell: usable items open the quantity popup (with a
                // rate view when HasRate is 1), and materials show a notice instead.
                Action open = usable
                    ? () => openUsePopup(newItem, sprite, itemName, hasRate ? rateItem : null)
                    : () => StartCoroutine(notice(Lang.T("This item is a material and can't be used directly")));
                itemOpen[newItem] = open;
                if (!usable) itemUnusable.Add(newItem);
                // A single click only selects the cell; open runs only when isDoubleClick reports
                // a second quick click on the same cell.
                newItem.GetComponent<Button>().onClick.AddListener(delegate ()
                {
                    select(newItem);
                    if (isDoubleClick(newItem)) open();
                });
                // Four cells per row, 150 apart with rows 210 apart. Cells 1 to 4 sit at x0,
                // x0+150, x0+300 and x0+450; after the 4th, x returns to x0 and y drops to y0-210
                // for cell 5.
                if (i % 4 == 0)
                {
                    x = x0;
                    y = y - 210f;
                }
                else
                {
                    x = x + 150f;
                }
                i++;
            }
        }
        // Hidden after cloning so the template itself does not appear as an extra entry.
        rootItem1.SetActive(false);
        // Height is the distance the cursor moved plus 200. With 3 rows y stays at y0, giving 200;
        // with 4 or 5 rows y is y0-210, giving 410.
        panel1.GetComponent<RectTransform>().sizeDelta = new Vector2(0, (y0 - y) + 200);
    }

    //ninja
    public void ninja()
    {
        btnItem.SetActive(true);
        btnNinja.SetActive(false);
        btnEquip.SetActive(true);
        btnGem.SetActive(true);
        panelItem.SetActive(false);
        panelNinja.SetActive(true);
        panelEquip.SetActive(false);
        panelGem.SetActive(false);
        panelDetail.SetActive(false);
        // Same tab switch as item(), for the ninja panel.
        hideActions();
        if (selectItem != null)
        {
            selectItem.transform.GetChild(0).gameObject.SetActive(false);
            selectItem = null;
        }
        itemId = "0";

        if (!needReload2)
            return;
        needReload2 = false;

        StartCoroutine(loadNinja());
    }

    // Shows the +N ascend badge on a star banner; hidden when not ascended.
    private static void showGroupAscend(Transform textAscend, int ascend)
    {
        // The badge is hidden for ascend 0 or less; styling is applied only when there is a level
        // to show.
        if (textAscend == null) return;
        textAscend.gameObject.SetActive(ascend > 0);
        if (ascend <= 0) return;

        var txt = textAscend.GetComponent<TextMeshProUGUI>();
        if (txt == null) return;
        txt.text = "+" + ascend.ToString();
        txt.color = new Color(1f, 0.82f, 0.25f, 1f);
        txt.fontStyle = FontStyles.Bold;
        txt.textWrappingMode = TextWrappingModes.NoWrap;
        txt.overflowMode = TextOverflowModes.Overflow;
        txt.outlineWidth = 0.28f;
        txt.outlineColor = new Color(0.25f, 0.08f, 0f, 1f);
    }

    /// <summary>
    /// Starts a new banner whenever star or ascend differs from the previous row, so the rows must
    /// arrive grouped by those two values; an interleaved order would produce repeated banners.
    /// </summary>
    private void buildNinja()
    {
        hideActions();
        // Keep only the first two children: imgStar2 (background) + rootItem2 (template)
        for (int i = panel2.childCount - 1; i >= 2; i--)
            Destroy(panel2.GetChild(i).gameObject);
        rootItem2.SetActive(true);
        // The banner template is shown even when it may end up unused; the i == 1 check at the end
        // hides it when there were no rows.
        imgStar2.SetActive(true);
        x0 = rootItem2.transform.position.x;
        y0 = rootItem2.transform.position.y;
        x = x0;
        y = y0;
        if (dtNinja != null)
        {
            int i = 1;
            // prevStar 0 means no row seen yet; stars are taken to start at 1, so a star of 0
            // would be treated as the first row again.
            byte star = 0;
            byte prevStar = 0;
            byte ascend = 0;     // current group's ascend level
            byte prevAscend = 0; // previous row's ascend level
            // Forces the banner template fully opaque; each cloned banner gets the same treatment
            // below.
            Image image = imgStar2.GetComponent<Image>();
            Color color = image.color;
            color.a = 1f;
            image.color = color;
            foreach (DataRow dr in dtNinja.Rows)
            {
                // Star and Ascend must parse as bytes (0 to 255), or byte.Parse throws and the
                // build stops partway.
                star = byte.Parse(dr["Star"].ToString());
                ascend = byte.Parse(dr["Ascend"].ToString());
                if (prevStar == 0) // first row: fill the template header
                {
                    Sprite sprite = ScrCommon.LoadSprite("Images/star/" + star.ToString());
                    imgStar2Detail.sprite = sprite;
                    showGroupAscend(imgStar2.transform.Find("TextAscend"), ascend);
                }
                // new header when star OR ascend changes, so every ascend level
                // gets its own banner with its own img and badge
                if (star != prevStar || ascend != prevAscend)
                {
                    // Later group: move 175 below the previous cell row, place a cloned banner at
                    // x0, then move another 105 down so the group's first cell sits under its
                    // banner. i reset to 1 and incremented to 2 puts the next cell at x0.
                    if (prevStar != 0)
                    {
                        x = x0;
                        y = y - 175f;
                        i = 1;
                        GameObject starBanner = Instantiate(imgStar2);
                        Sprite sprite = ScrCommon.LoadSprite("Images/star/" + star.ToString());
                        starBanner.transform.GetChild(0).gameObject.GetComponent<Image>().sprite = sprite;
                        showGroupAscend(starBanner.transform.Find("TextAscend"), ascend);
                        starBanner.transform.SetParent(panel2.transform, false);
                        starBanner.transform.position = new Vector2(x, y);
                        Image image2 = starBanner.GetComponent<Image>();
                        Color color2 = image2.color;
                        color2.a = 1f;
                        image2.color = color2;
                        y = y - 105f;
                    }
                    else
                    {
                        // With prevStar 0 this branch only runs for the first row, where i is 1,
                        // so neither step applies and the first cell stays at the template
                        // position.
                        if (i == 2 || i == 3 || i == 4)
                            x = x + 150f;
                        if (i == 5)
                        {
                            x = x0;
                            y = y - 210f;
                            i = 1;
                        }
                    }
                    i++;
                }
                else
                {
                    // Same row logic as buildItem, counted differently: i holds the next column
                    // plus one. At 2 to 4 it steps 150 right, and at 5 it wraps to x0, drops 210
                    // and restarts, giving four cells per row.
                    if (i == 2 || i == 3 || i == 4)
                        x = x + 150f;
                    if (i == 5)
                    {
                        x = x0;
                        y = y - 210f;
                        i = 1;
                    }
                    i++;
                }
                prevStar = star;
                prevAscend = ascend;
                txtId2.text = dr["Id"].ToString();
                txtName2.text = Lang.Any(dr["Name"].ToString());
                // IsEquip is compared as lowercase text, so both "True" and "true" count as
                // equipped.
                txtQuantity2.text = dr["IsEquip"].ToString().ToLower() == "true" ? "0" : "1";
                GameObject newItem = Instantiate(rootItem2);
                newItem.transform.SetParent(panel2.transform, false);
                newItem.transform.position = new Vector2(x, y);
                newItem.GetComponent<Button>().onClick.AddListener(delegate
                {
                    select(newItem);
                    if (isDoubleClick(newItem)) StartCoroutine(detail(1));
                });
                // icon: show the head portrait instead of the full card
                string headName = dr["Img"].ToString().Replace("ninja/", "ninja/head/");
                Sprite spriteItem = ScrCommon.LoadSprite("Images/" + headName);
                newItem.GetComponent<Image>().sprite = spriteItem;
                var newImgAttr = newItem.transform.Find("ImageAttribute");
                if (newImgAttr != null) newImgAttr.gameObject.SetActive(false);
                // the ascend level lives in the star banner above, so hide the per-icon copy
                var newTxtAsc = newItem.transform.Find("TextAscend");
                if (newTxtAsc != null) newTxtAsc.gameObject.SetActive(false);
                // Tier defaults to 0 when the column is missing, null or not numeric, and is
                // passed to the frame styling.
                int nTier = 0;
                if (dr.Table.Columns.Contains("Tier") && dr["Tier"] != DBNull.Value)
                    int.TryParse(dr["Tier"].ToString(), out nTier);
                // size the card first, then hang the name just under it and fit the frame
                Image nImg = newItem.GetComponent<Image>();
                UiNinjaCard.Fit(nImg, 120f, 1f);
                Transform nName = newItem.transform.Find("TextName");
                if (nName != null) UiNinjaCard.PlaceNameBelow((RectTransform)nName, nImg);
                // The frame uses both star and tier, so two ninja with the same star can get
                // different frames.
                UiCardSparks.ApplyFrame(nImg, star, nTier);
                UiNinjaCard.LvBadge(nImg, int.Parse(dr["Lv"].ToString()));
                // level lives in the Lv badge: hide the old small copies
                foreach (string n in new string[] { "ImageLevel", "TextLevel" })
                {
                    var t = newItem.transform.Find(n);
                    if (t != null) t.gameObject.SetActive(false);
                }
                // Cnt is the stack size for the row; only stacks of more than one show the count
                // badge.
                setCount(newItem.transform, int.Parse(dr["Cnt"].ToString()));
            }
            // i becomes at least 2 after any row, so this hides the banner template only when the
            // table has no rows.
            if (i == 1)
                imgStar2.SetActive(false);
        }
        rootItem2.SetActive(false);
        // The extra 300 leaves room for the first banner and last row below the cursor.
        panel2.GetComponent<RectTransform>().sizeDelta = new Vector2(0, (y0 - y) + 300);
    }

    //equip
    public void equip()
    {
        btnItem.SetActive(true);
        btnNinja.SetActive(true);
        btnEquip.SetActive(false);
        btnGem.SetActive(true);
        panelItem.SetActive(false);
        panelNinja.SetActive(false);
        panelEquip.SetActive(true);
        panelGem.SetActive(false);
        panelDetail.SetActive(false);
        // Same tab switch as item(), for the equipment panel.
        hideActions();
        if (selectItem != null)
        {
            selectItem.transform.GetChild(0).gameObject.SetActive(false);
            selectItem = null;
        }
        itemId = "0";

        if (!needReload3)
            return;
        needReload3 = false;
        
                StartCoroutine(loadEquip());
    }

    /// <summary>
    /// Groups rows by star only; ascend plays no part for equipment.
    /// </summary>
    private void buildEquip()
    {
        hideActions();
        for (int i = panel3.childCount - 1; i >= 2; i--)
            Destroy(panel3.GetChild(i).gameObject);
        rootItem3.SetActive(true);
        imgStar3.SetActive(true);
        x0 = rootItem3.transform.position.x;
        y0 = rootItem3.transform.position.y;
        x = x0;
        y = y0;
        if (dtEquip != null)
        {
            int i = 1;
            byte star = 0;
            byte prevStar = 0;
            Image image = imgStar3.GetComponent<Image>();
            Color color = image.color;
            color.a = 1f;
            image.color = color;
            foreach (DataRow dr in dtEquip.Rows)
            {
                star = byte.Parse(dr["Star"].ToString());
                // The first row only sets the template banner's star sprite; it falls through to
                // the else branch with i at 1, so it takes the template position.
                if (prevStar == 0)
                {
                    Sprite sprite = ScrCommon.LoadSprite("Images/star/" + star.ToString());
                    imgStar3Detail.sprite = sprite;
                }
                // New star group: the banner sits 155 below the previous row (ninja uses 175) and
                // cells start 105 below it.
                if (star != prevStar && prevStar != 0)
                {
                    x = x0;
                    y = y - 155f;
                    i = 1;
                    GameObject starBanner = Instantiate(imgStar3);
                    Sprite sprite = ScrCommon.LoadSprite("Images/star/" + star.ToString());
                    starBanner.transform.GetChild(0).gameObject.GetComponent<Image>().sprite = sprite;
                    starBanner.transform.SetParent(panel3.transform, false);
                    starBanner.transform.position = new Vector2(x, y);
                    Image image2 = starBanner.GetComponent<Image>();
                    Color color2 = image2.color;
                    color2.a = 1f;
                    image2.color = color2;
                    y = y - 105f;
                }
                else
                {
                    if (i == 2 || i == 3 || i == 4)
                        x = x + 150f;
                    if (i == 5) //5+
                    {
                        x = x0;
                        y = y - 210f;
                        i = 1;
                    }
                }
                // Incremented after both branches, unlike buildNinja, with the same result: the
                // group's first cell is at x0 and i is 2 for the next one.
                i++;
                prevStar = star;
                txtId3.text = dr["Id"].ToString();
                txtName3.text = ScrCommon.NameOf(dr);
                txtQuantity3.text = dr["IsEquip"].ToString().ToLower() == "true" ? "0" : "1";
                GameObject newItem = Instantiate(rootItem3);
                newItem.transform.SetParent(panel3.transform, false);
                newItem.transform.position = new Vector2(x, y);
                // Unlike items and gems, the slot is given the row's star.
                ScrCommon.AddSlot(newItem, star, null, 142f, false);
                newItem.GetComponent<Button>().onClick.AddListener(delegate
                {
                    select(newItem);
                    if (isDoubleClick(newItem)) StartCoroutine(detail(2));
                });
                Sprite spriteItem = ScrCommon.LoadSprite("Images/" + dr["Img"].ToString());
                newItem.GetComponent<Image>().sprite = spriteItem;
                // Equipped cells get a gold level badge and unequipped ones a dark red badge;
                // setLevel below applies the same colours.
                ScrCommon.StyleBadge(newItem.transform, "ImageLevel",
                    dr["IsEquip"].ToString().ToLower() == "true"
                        ? new Color(0.75f, 0.5f, 0f, 0.95f)
                        : new Color(0.35f, 0.1f, 0.05f, 0.95f));
                setCount(newItem.transform, int.Parse(dr["Cnt"].ToString()));
                setLevel(newItem.transform, int.Parse(dr["Lv"].ToString()), dr["IsEquip"].ToString().ToLower() == "true");
            }
            // Same empty-table check as buildNinja.
            if (i == 1)
                imgStar3.SetActive(false);
        }
        rootItem3.SetActive(false);
        panel3.GetComponent<RectTransform>().sizeDelta = new Vector2(0, (y0 - y) + 300);
    }

    //gem
    public void gem()
    {
        btnItem.SetActive(true);
        btnNinja.SetActive(true);
        btnEquip.SetActive(true);
        btnGem.SetActive(false);
        panelItem.SetActive(false);
        panelNinja.SetActive(false);
        panelEquip.SetActive(false);
        panelGem.SetActive(true);
        panelDetail.SetActive(false);
        // Same tab switch as item(), for the gem panel.
        hideActions();
        if (selectItem != null)
        {
            selectItem.transform.GetChild(0).gameObject.SetActive(false);
            selectItem = null;
        }
        itemId = "0";

        if (!needReload4)
            return;
        needReload4 = false;

        StartCoroutine(loadGem());
    }

    /// <summary>
    /// Same four-per-row layout as buildItem, without use actions.
    /// </summary>
    private void buildGem()
    {
        for (int i = panel4.childCount - 1; i >= 1; i--)
            Destroy(panel4.GetChild(i).gameObject);
        rootItem4.SetActive(true);
        x0 = rootItem4.transform.position.x;
        y0 = rootItem4.transform.position.y;
        x = x0;
        y = y0;
        if (dtGem != null)
        {
            int i = 1;
            foreach (DataRow dr in dtGem.Rows)
            {
                txtId4.text = dr["Gem"].ToString();
                bool vi = Lang.IsVietnamese;
                txtName4.gameObject.SetActive(!vi);
                // The English label is prefixed with the gem level and translated through
                // Lang.Ninja; the Vietnamese label uses ScrCommon.NameOf with the same prefix.
                txtName4.text = "Lv." + dr["Lv"].ToString() + " " + Lang.Ninja(dr["Name"].ToString());
                if (txtName4Vi != null) { txtName4Vi.gameObject.SetActive(vi); if (vi) txtName4Vi.text = "Lv." + dr["Lv"].ToString() + " " + ScrCommon.NameOf(dr); }
                txtQuantity4.text = dr["Quantity"].ToString();
                GameObject newItem = Instantiate(rootItem4);
                newItem.transform.SetParent(panel4.transform, false);
                newItem.transform.position = new Vector2(x, y);
                ScrCommon.AddSlot(newItem, 0, null, 142f, false);
                // Gem cells only select: with the gem panel active, showActions finds no matching
                // tab and shows no quick button.
                newItem.GetComponent<Button>().onClick.AddListener(delegate
                {
                    select(newItem);
                });
                Sprite sprite = ScrCommon.LoadSprite("Images/" + dr["Img"].ToString());
                newItem.GetComponent<Image>().sprite = sprite;
                ScrCommon.StyleBadge(newItem.transform, "ImageQuantity", new Color(0.35f, 0.1f, 0.05f, 0.95f));
                if (i % 4 == 0)
                {
                    x = x0;
                    y = y - 210f;
                }
                else
                {
                    x = x + 150f;
                }
                i++;
            }
        }
        rootItem4.SetActive(false);
        panel4.GetComponent<RectTransform>().sizeDelta = new Vector2(0, (y0 - y) + 200);
    }

    /// <summary>
    /// If the cell has no ImageCount child, the method returns before touching the count text.
    /// </summary>
    private void setCount(Transform cell, int count)
    {
        var stack = cell.Find("ImageCount");
        if (stack == null) return;
        stack.gameObject.SetActive(count > 1);
        var txt = cell.Find("TextCount");
        if (txt != null)
        {
            // A count of 1 hides the badge; 3 shows "x3".
            txt.gameObject.SetActive(count > 1);
            txt.GetComponent<TextMeshProUGUI>().text = "x" + count.ToString();
        }
    }

    private void setLevel(Transform cell, int lv, bool equipped)
    {
        // Level 1 unequipped shows no badge; level 1 equipped shows a gold "Lv.1"; level 5
        // unequipped shows a dark "Lv.5".
        bool show = lv > 1 || equipped;
        ScrCommon.StyleBadge(cell, "ImageLevel",
            equipped ? new Color(0.75f, 0.5f, 0f, 0.95f)
                     : new Color(0.35f, 0.1f, 0.05f, 0.95f));
        var img = cell.Find("ImageLevel");
        var txt = cell.Find("TextLevel");
        if (img != null) img.gameObject.SetActive(show);
        if (txt != null)
        {
            txt.gameObject.SetActive(show);
            txt.GetComponent<TextMeshProUGUI>().text = Lang.T("Lv.") + lv.ToString();
        }
    }

    private void hideActions()
    {
        // Clearing actionCell also disables the quick Use button's lookup until a new cell is
        // selected.
        actionCell = null;
        if (cellAction != null) cellAction.Hide();
    }

    private void showActions(GameObject cell)
    {
        // 1 ninja/slot, 2 equip/slot, 3 item/slot; gem has no row
        byte t = panelNinja.activeSelf ? (byte)1
               : (panelEquip.activeSelf ? (byte)2
               : (panelItem.activeSelf ? (byte)3 : (byte)0));
        hideActions();
        if (t == 0) return;
        actionType = t;
        actionCell = cell;
        // For a material, the cell stays recorded but no quick button appears, since it could only
        // show a notice.
        if (t == 3 && itemUnusable.Contains(cell)) return;
        // Item cells get the Use button and ninja/equipment cells get the Detail button.
        cellAction.Show(cell, t == 3 ? btnUseQuick : btnDetailQuick);
    }

    private bool isDoubleClick(GameObject cell)
    {
        // Uses unscaled time, so a paused or slowed time scale does not change the 0.35 s window.
        bool dbl = lastClickItem == cell && Time.unscaledTime - lastClickTime < 0.35f;
        // After a double click the cell is forgotten, so a third click starts a new pair. For
        // example, clicks at 1.00 and 1.20 s return true, and a third at 1.30 s returns false.
        lastClickItem = dbl ? null : cell;
        lastClickTime = Time.unscaledTime;
        return dbl;
    }

    //select
    public void select(GameObject item)
    {
        // Clicking the selected cell again changes nothing, so the quick-action bar is not rebuilt
        // on every click.
        if (selectItem == item)
            return;
        if (item == null)
        {
            Debug.LogError("Cannot select a null bag item.");
            return;
        }
        Transform border = item.transform.Find("ImageBorder");
        Transform textId = item.transform.Find("TextId");
        TextMeshProUGUI textIdLabel = textId != null ? textId.GetComponent<TextMeshProUGUI>() : null;
        // A cell without both children is rejected before any state changes, so the previous
        // selection stays as it was.
        if (border == null || textIdLabel == null)
        {
            Debug.LogError("Bag item is missing ImageBorder or TextId TextMeshProUGUI.", item);
            return;
        }
        if (selectItem != null)
        {
            Transform prevBorder = selectItem.transform.Find("ImageBorder");
            if (prevBorder != null)
                prevBorder.gameObject.SetActive(false);
        }
        border.gameObject.SetActive(true);
        selectItem = item;
        // itemId is taken from the cell's label text, which buildX set from the row's id before
        // cloning.
        itemId = textIdLabel.text;
        showActions(item);
    }
    /// <summary>
    /// The owned count is read back from the cell's TextQuantity label; a non-numeric value or one
    /// below 1 opens nothing. use(qty) relies on itemId, which the click or quick button selected
    /// just before this call.
    /// </summary>
    private void openUsePopup(GameObject cell, Sprite icon, string itemName, string rateItem = null)
    {
        int owned;
        if (!int.TryParse(cell.transform.Find("TextQuantity").GetComponent<TextMeshProUGUI>().text, out owned) || owned < 1)
            return;
        // The rate action is passed only when a rate item id exists; otherwise the popup receives
        // null for it.
        popupQuantity.Open(icon, itemName, owned,
            q => Lang.T("Owned: ") + owned.ToString(),
            Lang.T("Use"), qty => StartCoroutine(ScrCommon.Guarded(this, use(qty))),
            null, null,
            rateItem != null ? (Action)(() => StartCoroutine(
                UiItemRate.Show(rateItem, itemName, panelInfo, txtInfo, s => notice(s)))) : null);
    }

    //lẤY MẢNH HOẶC NGỌC
    private IEnumerator use(int qty)
    {
        // Result codes handled: 0 failed, 3 full slot, 4 no tailed beast, 5 daily limit, 6 full
        // (UseType 4 shows BP, else Energy), 1 consumable summary; any other value lists the
        // returned rows as rewards.
        if (itemId != "0")
        {
            DataTable dtReturn = null;
            // A null or empty result table is treated like code 0.
            yield return ConnectSv.Connect.UseItem(int.Parse(itemId), qty, delegate (DataTable dt) { dtReturn = dt; });
            if (dtReturn == null || dtReturn.Rows.Count == 0)
            {
                StartCoroutine(notice(Lang.T("Use Failed!")));
                yield break;
            }
            string getReturn = dtReturn.Rows[0]["Result"].ToString();
            if (getReturn == "0")
            {
                StartCoroutine(notice(Lang.T("Use Failed!")));
                yield break;
            }
            else if (getReturn == "3")
            {
                StartCoroutine(notice(Lang.T("Full slot!")));
                yield break;
            }
            else if (getReturn == "4")
            {
                StartCoroutine(notice(Lang.T("No unlocked tailed beast yet!")));
                yield break;
            }
            else if (getReturn == "5")
            {
                StartCoroutine(notice(Lang.T("Daily use limit reached! Higher VIP can use more.")));
                yield break;
            }
            else if (getReturn == "6")
            {
                StartCoroutine(notice(dtReturn.Rows[0]["UseType"].ToString() == "4" ? Lang.T("BP is full!") : Lang.T("Energy is full!")));
                yield break;
            }
            // Status 1 = a consumable (gold/diamond/energy/BP use) — no package to open.
            if (getReturn == "1")
            {
                // UseType 1 to 4 maps to Gold, Diamond, Energy and BP; any other type leaves just
                // " +" and the amount. For example, UseType 1 and Gained 500 gives "Gold +500",
                // followed by "Used today: 2/5" when PerDay is set.
                if (dtReturn.Columns.Contains("UseType") && dtReturn.Columns.Contains("Gained"))
                {
                    string gained = dtReturn.Rows[0]["Gained"].ToString();
                    string effect = dtReturn.Rows[0]["UseType"].ToString() == "1" ? "Gold"
                                  : dtReturn.Rows[0]["UseType"].ToString() == "2" ? "Diamond"
                                  : dtReturn.Rows[0]["UseType"].ToString() == "3" ? "Energy"
                                  : dtReturn.Rows[0]["UseType"].ToString() == "4" ? "BP" : "";
                    string msg = (effect == "" ? "" : Lang.T(effect)) + " +" + gained;
                    // daily cap, when the item has one
                    if (dtReturn.Columns.Contains("UsedToday") && dtReturn.Columns.Contains("PerDay")
                        && dtReturn.Rows[0]["PerDay"] != DBNull.Value)
                        msg = msg + "\n" + Lang.T("Used today: ") + dtReturn.Rows[0]["UsedToday"]?.ToString()
                            + "/" + dtReturn.Rows[0]["PerDay"]?.ToString();
                    StartCoroutine(notice(msg));
                }
                else
                    StartCoroutine(notice(Lang.T("Done")));
            }
            else
                yield return showReturns(dtReturn);

            // Any use may change every list, so all four tabs are marked stale and the item tab is
            // rebuilt at once.
            needReload1 = true;
            needReload2 = true;
            needReload3 = true;
            needReload4 = true;
            item();
        }
    }

    /// <summary>
    /// Shows the returned rows one at a time. Each row waits for a btnRevealKeep click before the
    /// next replaces it, and the panel closes after the last.
    /// </summary>
    private IEnumerator showReturns(DataTable dtReturn)
    {
        panelRevealKeep.SetActive(true);
        foreach (DataRow dr in dtReturn.Rows)
        {
            Sprite sprite = ScrCommon.LoadSprite("Images/" + dr["Img"].ToString());
            imgRevealKeepIcon.sprite = sprite;
            txtRevealKeepLabel.text = ScrCommon.WithQty(ScrCommon.NameOf(dr), Convert.ToInt64(dr["Quantity"]));
            StartCoroutine(ScrCommon.PopIn(imgRevealKeepIcon.transform));
            // Reset before waiting, so a click from an earlier row does not skip this one.
            revealKeepClicked = false;
            yield return new WaitUntil(() => revealKeepClicked);
        }
        panelRevealKeep.SetActive(false);
    }

    //DETAIL
    private IEnumerator detail(byte type)
    {
        // Nothing happens unless itemId is a number other than "0".
        int detailId;
        if (itemId != "0" && int.TryParse(itemId, out detailId))
        {
            // Stored before the request, so detailType follows this call even if no row comes back
            // and the panel stays closed.
            detailType = type;
            DataRow drDetail = null;
            yield return ConnectSv.Connect.Exec2(
                "EXECUTE dbo.P2Detail @Detail = " + detailId.ToString()
                + ", @Type = " + type.ToString(), delegate (DataRow dr) { drDetail = dr; });
            if (drDetail != null)
            {
                // the tier tag is shown only on ninja: [Super] for tier 1, [Kage] for tier 2
                string tierTag = "";
                if (type == 1 && drDetail.Table.Columns.Contains("Tier") && drDetail["Tier"] != DBNull.Value)
                {
                    // Tier 1 adds [Super] and tier 2 adds [Kage]; other values add nothing.
                    int tierStars = int.Parse(drDetail["Tier"].ToString());
                    if (tierStars == 1) tierTag = " [" + Lang.T("Super") + "]";
                    else if (tierStars == 2) tierTag = " [" + Lang.T("Kage") + "]";
                }
                txtDetailName.text = ScrCommon.NameOf(drDetail) + tierTag;
                txtDetailLv.text = "Lv." + drDetail["Lv"].ToString();
                txtDetailAtk.text = drDetail["Atk"].ToString();
                txtDetailDef.text = drDetail["Def"].ToString();
                bool viLang = Lang.IsVietnamese;
                if (txtInfoShowDetail != null) txtInfoShowDetail.gameObject.SetActive(!viLang);
                if (txtSkill2 != null) txtSkill2.gameObject.SetActive(!viLang);
                if (txtSkillVi != null) txtSkillVi.gameObject.SetActive(viLang);
                if (txtSkill2Vi != null) txtSkill2Vi.gameObject.SetActive(viLang);
                // Only ninja fill the skill texts; any other type clears them and hides the info
                // background.
                if (type == 1)
                {
                    if (imageBgIfno != null) imageBgIfno.SetActive(true);
                    if (txtInfoShowDetail != null)
                        txtInfoShowDetail.text = drDetail["Skill1Info"].Equals(DBNull.Value)
                            ? "" : Lang.T("Skill 1: ") + drDetail["Skill1Info"].ToString();
                    if (txtSkill2 != null)
                        txtSkill2.text = drDetail["Skill2Info"].Equals(DBNull.Value)
                            ? "" : Lang.T("Skill 2: ") + drDetail["Skill2Info"].ToString();
                    if (txtSkillVi != null)
                        txtSkillVi.text = drDetail["Skill1InfoVi"].Equals(DBNull.Value)
                            ? "" : Lang.T("Skill 1: ") + drDetail["Skill1InfoVi"].ToString();
                    if (txtSkill2Vi != null)
                        txtSkill2Vi.text = drDetail["Skill2InfoVi"].Equals(DBNull.Value)
                            ? "" : Lang.T("Skill 2: ") + drDetail["Skill2InfoVi"].ToString();
                }
                else
                {
                    if (imageBgIfno != null) imageBgIfno.SetActive(false);
                    if (txtInfoShowDetail != null) txtInfoShowDetail.text = "";
                    if (txtSkill2 != null) txtSkill2.text = "";
                    if (txtSkillVi != null) txtSkillVi.text = "";
                    if (txtSkill2Vi != null) txtSkill2Vi.text = "";
                }
                int ascendValue = int.Parse(drDetail["Ascend"].ToString());
                ScrCommon.ShowAscendBadge(txtAscendDetail.transform, ascendValue);
                Sprite spriteImg = ScrCommon.LoadSprite("Images/" + drDetail["Img"].ToString());
                imgDetailImg.sprite = spriteImg;
                Sprite spriteFrame = ScrCommon.LoadSprite("Images/frame/" + drDetail["Star"].ToString());
                imgDetailFrame.sprite = spriteFrame;
                Sprite spriteStar = ScrCommon.LoadSprite("Images/star/" + drDetail["Star"].ToString());
                imgDetailStar.sprite = spriteStar;
                Sprite spriteAtt = ScrCommon.LoadAttributeSprite(drDetail);
                imgDetailAttribute.sprite = spriteAtt;
                // A row converted from a boolean gives "True", so both spellings are accepted.
                detailIsEquip = drDetail["IsEquip"].ToString() == "True" || drDetail["IsEquip"].ToString() == "true";
                detailSell = int.Parse(drDetail["Sell"].ToString());
                detailStar = byte.Parse(drDetail["Star"].ToString());
                bool canUp = drDetail["CanUpgrade"].ToString() == "1";
                bool canDisasm = drDetail["CanDisassemble"].ToString() == "1";
                bool canAscend = type == 1 && drDetail["CanAscend"].ToString() == "1";
                // Equipped units cannot be sold or disassembled from here.
                btnSellDetail.gameObject.SetActive(!detailIsEquip);
                btnDisassemble.gameObject.SetActive(!detailIsEquip && canDisasm);
                // Upgrade and ascend are exclusive. For example, CanUpgrade 1 with CanAscend 1
                // shows only ascend; CanAscend is ignored for equipment because type must be 1.
                btnUpgradeGoto.gameObject.SetActive(canUp && !canAscend);
                btnAscendGoto.gameObject.SetActive(canAscend);
                if (imgBgBond != null) imgBgBond.SetActive(type == 1);
                TextMeshProUGUI[] en = { txtComboInfo1, txtComboInfo2, txtComboInfo3, txtComboInfo4 };
                TextMeshProUGUI[] vi = { txtComboInfo1Vi, txtComboInfo2Vi, txtComboInfo3Vi, txtComboInfo4Vi };
                string[] nameCols = { "Bond1Name", "Bond2Name", "Bond3Name", "Bond4Name" };
                string[] cols = { "Bond1Info", "Bond2Info", "Bond3Info", "Bond4Info" };
                string[] cols2 = { "Bond1Info2", "Bond2Info2", "Bond3Info2", "Bond4Info2" };
                bool vi2 = Lang.IsVietnamese;
                // All four bond slots are handled: each shows only when the type is ninja and its
                // BondNName column exists and is not null; otherwise both language labels are
                // cleared.
                for (int ci = 0; ci < cols.Length; ci++)
                {
                    if (en[ci] != null) en[ci].gameObject.SetActive(!vi2);
                    if (vi[ci] != null) vi[ci].gameObject.SetActive(vi2);
                    // show a bond only for ninja rows that have one
                    if (type == 1 && drDetail.Table.Columns.Contains(nameCols[ci]) && drDetail[nameCols[ci]] != DBNull.Value)
                    {
                        en[ci].text = drDetail[cols[ci]].ToString();
                        if (vi[ci] != null) vi[ci].text = drDetail[cols2[ci]] != DBNull.Value ? drDetail[cols2[ci]].ToString() : "";
                    }
                    else
                    {
                        en[ci].text = "";
                        if (vi[ci] != null) vi[ci].text = "";
                    }
                }
                // Opened only after every field is filled, so it never shows half-updated values.
                panelDetail.SetActive(true);
            }
        }
    }

    //-----------EXTRACT--------------//

    private void confirmExtractSelected(byte type)
    {
        // Checks the selection and local eligibility before prompting; the confirm button then
        // runs extractSelected with the type stored below.
        if (itemId == "0")
        {
            StartCoroutine(notice(type == 1 ? Lang.T("Select a ninja first!") : Lang.T("Select an equip first!")));
            return;
        }
        byte star;
        // For example, a selected unequipped 5-star ninja with ascend 0 passes with star 5, so the
        // prompt shows "6-8".
        if (!trySelectedExtractable(type, out star))
        {
            StartCoroutine(notice(type == 1 ? Lang.T("Only unequipped, non-ascended 4-5 star ninja can be extracted!") : Lang.T("Only unequipped 4-5 star equip can be extracted!")));
            return;
        }
        pendingExtractType = type;
        string soul = star == 5 ? "6-8" : "2-4";
        txtDisassembleYesNo.text = Lang.T("Extract, receive ") + soul + Lang.T(" Ninja Soul?");
        panelDisassembleYesNo.SetActive(true);
    }

    /// <summary>
    /// Scans the cached list for the first row whose Id matches itemId. A missing table or no match
    /// returns false with star 0.
    /// </summary>
    private bool trySelectedExtractable(byte type, out byte star)
    {
        star = 0;
        DataTable dt = type == 1 ? dtNinja : dtEquip;
        if (dt == null)
            return false;
        foreach (DataRow dr in dt.Rows)
        {
            if (dr["Id"].ToString() != itemId)
                continue;
            star = byte.Parse(dr["Star"].ToString());
            bool isEquip = dr["IsEquip"].ToString() == "True" || dr["IsEquip"].ToString() == "true";
            // Equipment rows have no Ascend value here, so they are treated as 0.
            byte ascend = type == 1 ? byte.Parse(dr["Ascend"].ToString()) : (byte)0;
            // Eligible only when star is 4 or 5, the unit is not equipped and ascend is 0.
            return star >= 4 && star <= 5 && !isEquip && ascend == 0;
        }
        return false;
    }

    private IEnumerator extractSelected(byte type)
    {
        int extractId;
        if (itemId == "0" || !int.TryParse(itemId, out extractId))
        {
            StartCoroutine(notice(type == 1 ? Lang.T("Ninja cannot be extracted!") : Lang.T("Equip cannot be extracted!")));
            yield break;
        }
        DataRow drResult = null;
        yield return ConnectSv.Connect.Exec2(
            "EXECUTE dbo.P1Disassemble @Id = " + extractId.ToString()
            + ", @Type = " + type.ToString(), delegate (DataRow dr) { drResult = dr; });
        // Only Result "1" counts as success; a missing row or any other value shows the failure
        // notice.
        if (drResult != null && drResult["Result"].ToString() == "1")
        {
            panelDetail.SetActive(false);
            Sprite sprite = ScrCommon.LoadSprite("Images/" + drResult["Img"].ToString());
            // The reveal runs as its own coroutine, so the tab rebuild below proceeds while it
            // plays.
            StartCoroutine(ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, sprite, Lang.Ninja(drResult["Name"].ToString()) + " +" + drResult["SoulGained"].ToString(), 1.2f, UiHalo.Style.Burst));
            // Extract changes the items and gems lists as well as the source list, so those are
            // marked stale; re-entering the tab method also clears itemId.
            needReload1 = true;
            needReload4 = true;
            if (type == 1)
            {
                needReload2 = true;
                ninja();
            }
            else
            {
                needReload3 = true;
                equip();
            }
        }
        else
        {
            StartCoroutine(notice(type == 1 ? Lang.T("Ninja cannot be extracted!") : Lang.T("Equip cannot be extracted!")));
        }
    }

    /// <summary>
    /// The star argument comes from the button pressed, and the ninja/equip list comes from
    /// typeSell; success is the string "1".
    /// </summary>
    private IEnumerator sell(byte star)
    {
        string getReturn = null;
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1Clear @Star = " + star.ToString()
            + ", @Type = " + typeSell.ToString(), delegate (string r) { getReturn = r; });
        if (getReturn == "1")
        {
            StartCoroutine(notice(Lang.T("Done")));
            // Gems and the sold type's tab are marked stale, and that tab is re-entered to
            // rebuild.
            needReload4 = true;
            if (typeSell == 1)
            {
                needReload2 = true;
                ninja();
            }
            else
            {
                needReload3 = true;
                equip();
            }
        }
        else
        {
            StartCoroutine(notice(Lang.T("Sell Failed!")));
        }
    }

    private IEnumerator sellDetail()
    {
        int sellId;
        if (itemId == "0" || !int.TryParse(itemId, out sellId))
            yield break;
        string getReturn = null;
        yield return ConnectSv.Connect.Exec1(
            "EXECUTE dbo.P1Sell @Id = " + sellId.ToString()
            + ", @Type = " + detailType.ToString(), delegate (string r) { getReturn = r; });
        if (getReturn == "1")
        {
            panelDetail.SetActive(false);
            StartCoroutine(notice(Lang.T("Done")));
            needReload4 = true;
            if (detailType == 1)
            {
                needReload2 = true;
                ninja();
            }
            else
            {
                needReload3 = true;
                equip();
            }
        }
        else
        {
            StartCoroutine(notice(Lang.T("Sell Failed!")));
        }
    }

    /// <summary>
    /// Wraps ScrCommon.Notice so callers can start it with just the message.
    /// </summary>
    IEnumerator notice(string notice)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice);
    }
    //bien RIENG
    public UiCellAction cellAction;
    public Button btnDetailQuick;
    public Button btnUseQuick;
    /// <summary>
    /// Cell the quick-action bar belongs to, or null when hidden; the quick Use handler looks it up
    /// in itemOpen.
    /// </summary>
    private GameObject actionCell;
    /// <summary>
    /// Tab type (1 ninja, 2 equip, 3 item) recorded by showActions for the Detail button.
    /// </summary>
    private byte actionType;
    /// <summary>
    /// Last clicked cell and its unscaled time, used by isDoubleClick to detect a second click
    /// within 0.35 s.
    /// </summary>
    private GameObject lastClickItem;
    private float lastClickTime;
}

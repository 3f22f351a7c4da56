/*
 * Runs a gem-fusion screen. The player opens a picker filled from a server query and taps a gem.
 * The screen then fetches that gem's success chance, fee and owned Gold, which it shows and uses
 * to gate the upgrade button. Confirming runs the upgrade call through ScrCommon.Guarded and
 * branches on the returned result code: it plays a reveal, shows a failure notice, shows the
 * level-cap message or reports missing materials. The button handlers, overCap and refreshState
 * all read the shared selection fields plus gold and goldOwned; a selectedGem of 0 means nothing
 * is selected, and clearSelected restores that state.
 */
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ConnectSv;

public class ScrStoneUpgrade : MonoBehaviour
{
    public GameObject panelPicker;
    public GameObject rootPickerItem;
    public GameObject panelInfo;
    public GameObject panelUpgradeYesNo;
    public GameObject panelReveal;
    public GameObject panelNotice;
    public GameObject panelNoticeClose;
    public Sprite spPopupBg;

    public Transform contentPicker;

    public Image imgSelected;
    public Image imgRevealBg;
    public Image imgRevealIcon;

    public TextMeshProUGUI txtSelectedName;
    public TextMeshProUGUI txtInfo;
    public TextMeshProUGUI txtUpgradeYesNo;
    public TextMeshProUGUI txtRevealLabel;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtNoticeClose;
    public TextMeshProUGUI txtChance;
    public TextMeshProUGUI txtGold;
    public TextMeshProUGUI txtPrompt;
    public TextMeshProUGUI txtReason;
    public TextMeshProUGUI txtWarn;
    public TextMeshProUGUI txtChanceLabel;

    public Button btnOpenPicker;
    public Button btnClosePicker;
    public Button btnInfo;
    public Button btnCloseInfo;
    public Button btnUpgrade;
    public Button btnUpgradeConfirm;
    public Button btnUpgradeReject;
    public Button btnNoticeClose;

    /// <summary>
    /// Id of the chosen gem. A value of 0 means no selection, which the upgrade button handler,
    /// loadInfo, upgrade and refreshState all check before doing anything.
    /// </summary>
    int selectedGem = 0;
    /// <summary>
    /// Fee per try, filled by loadInfo and zeroed by clearSelected. Comparing it with goldOwned
    /// decides whether the button is enabled and which reason text is shown.
    /// </summary>
    int gold = 0;
    long goldOwned = 0;
    /// <summary>
    /// Captured in Start before anything changes imgSelected, so clearSelected can restore the
    /// empty-slot look.
    /// </summary>
    Sprite defaultSelectedSprite;
    Color defaultSelectedColor;

    static readonly Color FilledSlotFill = new Color(0.30f, 0.12f, 0.06f, 0.88f);

    /// <summary>
    /// Columns in the picker grid. It is used both to lay out items and to count rows for the
    /// content height.
    /// </summary>
    const int PerRow = 3;

    int selectedLv;
    string selectedImg = "";
    string selectedName = "";

    void Start()
    {
        defaultSelectedSprite = imgSelected.sprite;
        defaultSelectedColor = imgSelected.color;

        var title = panelPicker.transform.Find("ScrollViewEquipPicker/TextTitle");
        if (title != null)
        {
            title.GetComponent<TextMeshProUGUI>().text = Lang.T("Select Gem");
        }

        // Every popup starts hidden; the listeners below open and close them.
        panelPicker.SetActive(false);
        UiPickerSkin.Apply(panelPicker, spPopupBg);
        panelInfo.SetActive(false);
        panelUpgradeYesNo.SetActive(false);
        panelReveal.SetActive(false);
        panelNotice.SetActive(false);
        panelNoticeClose.SetActive(false);

        // The picker is rebuilt from the server each time it opens, so the list shows current
        // quantities.
        btnOpenPicker.onClick.AddListener(() => StartCoroutine(openPicker()));
        btnClosePicker.onClick.AddListener(() => panelPicker.SetActive(false));

        btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));

        btnNoticeClose.onClick.AddListener(() => panelNoticeClose.SetActive(false));

        btnUpgrade.onClick.AddListener(() =>
        {
            // Without a selection the confirm dialog is never shown, so upgrade cannot be reached
            // from this button.
            if (selectedGem == 0)
            {
                return;
            }
            txtUpgradeYesNo.text = Lang.T("Upgrade ") + selectedName + "?";
            panelUpgradeYesNo.SetActive(true);
        });
        btnUpgradeConfirm.onClick.AddListener(() =>
        {
            panelUpgradeYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this, upgrade()));
        });
        btnUpgradeReject.onClick.AddListener(() => panelUpgradeYesNo.SetActive(false));

        UiInfoPopup.Setup(btnInfo, txtInfo,
        Lang.T("[h]Fuse [y]2 gems[/] of the same color and level into 1 gem of the next level[/h]\n" +
        "[*] Cost: [y]10,000 Gold[/] per try\n" +
        "[*] The success rate is shown first; [r]a fail loses both gems and the Gold[/]\n" +
        "[*] [d]Only gems you own at least 2 of can be picked[/]"));

        txtPrompt.text = "+";
        txtWarn.text = Lang.T("Failure loses 2 gems and the Gold");
        txtChanceLabel.text = Lang.T("Success rate");

        // Puts the slot, texts and button into the no-selection state, which also runs
        // refreshState.
        clearSelected();
    }

    /// <summary>
    /// Queries the picker list, rebuilds the grid using rootPickerItem as the template, sizes the
    /// scroll content to fit, then shows the panel. The panel appears only after the query has
    /// returned.
    /// </summary>
    IEnumerator openPicker()
    {
        // Only gems the player owns at least 2 of can be fused
        DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P3StoneUpgradePicker",
        d => { dt = d; });

        // The loop stops at index 1, so the first child stays; every later child left from a
        // previous opening is destroyed.
        for (int i = contentPicker.childCount - 1; i >= 1; i--)
        {
            Destroy(contentPicker.GetChild(i).gameObject);
        }
        // The template is enabled only for the cloning loop and disabled again afterwards, so the
        // template itself never shows in the list.
        rootPickerItem.SetActive(true);

        var itemRect = rootPickerItem.GetComponent<RectTransform>();
        var contentRect = contentPicker.GetComponent<RectTransform>();
        // The returned scale is passed to CenteredGrid, which gives the first cell's position and
        // the column and row spacing. The same scale is used again for the content height.
        float cellScale = UiPickerSkin.Fit(contentRect, itemRect, PerRow);
        float startX, startY, colWidth, rowHeight, itemHeight;
        ScrCommon.CenteredGrid(contentRect, itemRect, PerRow, 16f,
            out startX, out startY, out colWidth, out rowHeight, cellScale);

        int col = 0, row = 0, count = 0;
        if (dt != null)
        {
            foreach (DataRow dr in dt.Rows)
            {
                int gem = int.Parse(dr["Id"].ToString());
                string img = dr["Img"].ToString();
                string name = ScrCommon.ItemName(dr["Name"].ToString());
                int lv = int.Parse(dr["Lv"].ToString());
                int quantity = int.Parse(dr["Quantity"].ToString());

                // For col 2 and row 1, x = startX + 2 * colWidth and y = startY - rowHeight, so
                // rows go downward.
                float x = startX + col * colWidth;
                float y = startY - row * rowHeight;

                var item = Instantiate(rootPickerItem);
                item.transform.SetParent(contentPicker, false);
                item.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                item.SetActive(true);

                var frame = item.transform.Find("ImageIcon").GetComponent<Image>();
                frame.sprite = ScrCommon.LoadSprite("Images/" + img);
                // The frame style takes the level clamped to 1..6, so a Lv.9 gem gets the same
                // frame as a Lv.6 gem.
                UiCardSparks.ApplyFrame(frame, Mathf.Clamp(lv, 1, 6), 0, false, null, false);

                var itemName = item.transform.Find("TextName");
                if (itemName != null)
                {
                    itemName.GetComponent<TextMeshProUGUI>().text =
                        "<b><color=#8a2a10>Lv." + lv.ToString() + "</color></b>\n" + name;
                }

                ScrCommon.StyleBadge(item.transform, "PanelQuantityBg",
                new Color(0.16f, 0.09f, 0.04f, 0.95f));
                var itemQuantity = item.transform.Find("TextQuantity");
                if (itemQuantity != null)
                {
                    itemQuantity.GetComponent<TextMeshProUGUI>().text = "x" + quantity.ToString();
                }

                // gem, img, name and lv are declared inside the loop body, so each listener
                // captures its own row's values.
                item.GetComponent<Button>().onClick.AddListener(() => selectGem(gem, img, name, lv));
                count++;

                // Wraps after PerRow items, so the 4th item lands at col 0, row 1.
                col++;
                if (col >= PerRow)
                {
                    col = 0;
                    row++;
                }
            }
        }

        rootPickerItem.SetActive(false);

        var rt = contentPicker.GetComponent<RectTransform>();
        // With 7 items, rows = ceil(7/3) = 3 and the height is 2 * rowHeight + itemHeight + 40. An
        // empty list collapses the height to 0.
        int rows = count > 0 ? Mathf.CeilToInt(count / (float)PerRow) : 0;
        itemHeight = itemRect.sizeDelta.y * cellScale;
        rt.sizeDelta = new Vector2(rt.sizeDelta.x,
        count > 0 ? (rows - 1) * rowHeight + itemHeight + 40f : 0f);

        // Start at the top so the player can see what can be fused
        var picker = contentPicker.GetComponentInParent<ScrollRect>();
        if (picker != null)
        {
            picker.verticalNormalizedPosition = 1f;
        }

        panelPicker.SetActive(true);
    }

    // Highest gem level allowed: one more for every 10 character levels
    static int MaxGemLv
    {
        get
        {
            int userLv;
            int.TryParse(ScrMain.strLv, out userLv);
            return Mathf.Max(1, userLv) / 10 + 1;
        }
    }

    /// <summary>
    /// Inverse of MaxGemLv: gem Lv.3 needs (3-1) * 10 = 20, and MaxGemLv at character level 20 is
    /// 3.
    /// </summary>
    static int NeedUserLv(int gemLv)
    {
        return (gemLv - 1) * 10;
    }

    /// <summary>
    /// True when the fused result, selectedLv + 1, would exceed MaxGemLv. For example, at character
    /// level 15 MaxGemLv is 2, so selecting Lv.2 gems (which make Lv.3) is over cap.
    /// </summary>
    bool overCap
    {
        get
        {
            return selectedGem != 0 && selectedLv + 1 > MaxGemLv;
        }
    }

    /// <summary>
    /// Stores the choice, shows it in the slot, closes the picker and starts loadInfo. The upgrade
    /// button keeps its previous state until loadInfo finishes.
    /// </summary>
    void selectGem(int gem, string img, string name, int lv)
    {
        selectedGem = gem;
        selectedLv = lv;
        selectedImg = img;
        selectedName = name;

        imgSelected.sprite = ScrCommon.LoadSprite("Images/" + img);
        imgSelected.color = Color.white;

        txtSelectedName.text = name;
        txtSelectedName.color = new Color32(0x5a, 0x3a, 0x1a, 0xff);

        panelPicker.SetActive(false);

        StartCoroutine(loadInfo());
    }

    /// <summary>
    /// Fetches the chance, fee and owned Gold for selectedGem and applies them to the texts and the
    /// button.
    /// </summary>
    IEnumerator loadInfo()
    {
        if (selectedGem == 0)
        {
            yield break;
        }

        DataRow dr = null;
        yield return Connect.Exec2(
        "EXECUTE dbo.P2StoneUpgradeInfo @Gem = " + selectedGem.ToString(),
        d => { dr = d; });

        // A missing row or a row with an Error column drops the selection entirely.
        if (dr == null || dr.Table.Columns.Contains("Error"))
        {
            clearSelected();
            yield break;
        }

        // A chance of 70 or more shows green, 40 to 69 orange, and below 40 red; for example, 55
        // shows orange.
        int chance = int.Parse(dr["Chance"].ToString());
        gold = int.Parse(dr["Gold"].ToString());
        goldOwned = long.Parse(dr["GoldOwned"].ToString());

        txtChance.text = chance.ToString() + "%";
        txtChance.color =
        chance >= 70 ? new Color32(0x2f, 0x8f, 0x3a, 0xff) :
        chance >= 40 ? new Color32(0xd9, 0x82, 0x2b, 0xff) :
        new Color32(0xc0, 0x39, 0x2b, 0xff);

        // Red when the player can't afford the fee
        txtGold.text = ScrCommon.ShortNumber(goldOwned) + " / " + ScrCommon.ShortNumber(gold);
        txtGold.color = goldOwned >= gold ? (Color)new Color32(0x22, 0x8b, 0x22, 0xff) : Color.red;

        // The button needs both enough Gold and a result level within the cap.
        btnUpgrade.interactable = goldOwned >= gold && !overCap;

        refreshState();
        // refreshState already shows the cap reason in txtReason; the timed notice repeats it as a
        // popup.
        if (overCap)
        {
            StartCoroutine(notice(capMessage()));
        }
    }

    string capMessage()
    {
        return string.Format(Lang.T("Need character Lv.{0} to fuse Lv.{1} gems!"),
        NeedUserLv(selectedLv + 1), selectedLv + 1);
    }

    /// <summary>
    /// Toggles the prompt and warning texts by selection, then picks one reason in priority order:
    /// no selection, then level cap, then Gold. When none applies, the reason text is cleared.
    /// </summary>
    void refreshState()
    {
        bool has = selectedGem != 0;
        txtPrompt.gameObject.SetActive(!has);
        txtWarn.gameObject.SetActive(has);
        txtChanceLabel.gameObject.SetActive(has);

        if (!has)
        {
            txtReason.text = Lang.T("Select a gem first");
            txtReason.color = new Color32(0x8a, 0x6a, 0x42, 0xff);
        }
        else if (overCap)
        {
            txtReason.text = capMessage();
            txtReason.color = new Color32(0xc0, 0x39, 0x2b, 0xff);
        }
        else if (goldOwned < gold)
        {
            txtReason.text = Lang.T("Not enough Gold");
            txtReason.color = new Color32(0xc0, 0x39, 0x2b, 0xff);
        }
        else
        {
            txtReason.text = "";
        }
    }

    /// <summary>
    /// Sends the upgrade for selectedGem and branches on the Result column compared as text.
    /// </summary>
    IEnumerator upgrade()
    {
        if (selectedGem == 0)
        {
            yield break;
        }

        DataRow dr = null;
        yield return Connect.Exec2(
        "EXECUTE dbo.P1StoneUpgrade @Gem = " + selectedGem.ToString(),
        d => { dr = d; });

        // With no row returned, result becomes "0" and falls through to the last branch.
        string result = dr != null ? dr["Result"].ToString() : "0";

        // For result 1, the row also carries the new gem's Img and Name for the reveal. loadInfo
        // then refreshes the numbers for the gem that is still selected.
        if (result == "1")
        {
            string img = dr["Img"].ToString();
            string name = ScrCommon.ItemName(dr["Name"].ToString());
            var spRevealIcon = ScrCommon.LoadSprite("Images/" + img);

            yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, spRevealIcon, name, 1.2f, UiHalo.Style.Fire);

            yield return loadInfo();
        }
        else if (result == "3")
        {
            // Result 3 shows the cap message and does not reload the shown values.
            StartCoroutine(notice(capMessage()));
        }
        else if (result == "2")
        {
            // Result 2 shows the closable failure notice, then reloads info so the shown Gold and
            // state reflect the attempt.
            txtNoticeClose.text = Lang.T("Upgrade failed!");
            panelNoticeClose.SetActive(true);

            yield return loadInfo();
        }
        else
        {
            // Any other value, including the "0" used when no row came back, is reported as
            // missing materials.
            StartCoroutine(notice(Lang.T("Not enough materials!")));
        }
    }

    /// <summary>
    /// Resets every selection field and both Gold values so that overCap and refreshState read the
    /// empty state, and disables the button.
    /// </summary>
    void clearSelected()
    {
        selectedGem = 0;
        selectedLv = 0;
        selectedImg = "";
        selectedName = "";
        gold = 0;
        goldOwned = 0;

        imgSelected.sprite = defaultSelectedSprite;
        imgSelected.color = defaultSelectedColor;

        txtSelectedName.text = Lang.T("Tap to select a gem");
        txtSelectedName.color = new Color32(0x8a, 0x6a, 0x42, 0xff);
        txtChance.text = "";
        txtGold.text = "";

        btnUpgrade.interactable = false;

        refreshState();
    }

    /// <summary>
    /// Shows the message in panelNotice for 2 seconds through ScrCommon.Notice.
    /// </summary>
    IEnumerator notice(string message)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }
}

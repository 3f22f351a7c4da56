/*
 * Runs the Senjutsu (Sage) upgrade screen. A picker lists ninjas from a server procedure, and
 * choosing one stores its id and look. loadInfo then fetches the current and max level plus the
 * material rows needed for the next level. Upgrade is enabled only below max with every material
 * row covered; confirming calls the upgrade procedure and, on success, plays a reveal and reloads
 * the info. selectedId, selectedImg, selectedName, sjLv and maxLv carry state between these steps,
 * with selectedId 0 meaning nothing chosen, and clearSelected restores that empty state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ScrSenjutsu : MonoBehaviour
{
    public GameObject panelPicker;
    public GameObject rootPickerItem;
    public GameObject panelInfo;
    public GameObject panelUpgradeYesNo;
    public GameObject panelReveal;
    public GameObject panelNotice;
    public Sprite spPopupBg;

    public Transform contentPicker;

    public Image imgSelected;
    public Image imgRevealBg;
    public Image imgRevealIcon;
    public Image imgItem55;
    public Image imgItem56;
    public Image imgItem57;

    public TextMeshProUGUI txtSelectedName;
    public TextMeshProUGUI txtSelectedLv;
    public TextMeshProUGUI txtInfo;
    public TextMeshProUGUI txtUpgradeYesNo;
    public TextMeshProUGUI txtRevealLabel;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtQuantity55;
    public TextMeshProUGUI txtQuantity56;
    public TextMeshProUGUI txtQuantity57;

    public Button btnOpenPicker;
    public Button btnClosePicker;
    public Button btnInfo;
    public Button btnCloseInfo;
    public Button btnBack;
    public Button btnUpgrade;
    public Button btnUpgradeConfirm;
    public Button btnUpgradeReject;

    /// <summary>
    /// Text color for any material count that is below what is needed.
    /// </summary>
    private static readonly Color Bad = new Color(1f, 0.38f, 0.32f, 1f);
    /// <summary>
    /// Column count for the picker grid, used both for scale fitting and for placing cells.
    /// </summary>
    private const int PerRow = 3;

    private int selectedId;
    private string selectedImg = "";
    private string selectedName = "";
    private int sjLv;
    /// <summary>
    /// Overwritten by loadInfo from the MaxLv column, together with sjLv.
    /// </summary>
    private int maxLv = 5;
    private Sprite defaultSelectedSprite;
    private Sprite defaultAttributeSprite;

    void Start()
    {
        // Captured before anything changes the card, so clearSelected can put the placeholder art
        // back.
        defaultSelectedSprite = imgSelected.sprite;
        Transform attr = imgSelected.transform.Find("ImageAttribute");
        if (attr != null) defaultAttributeSprite = attr.GetComponent<Image>().sprite;

        panelPicker.SetActive(false);
        UiPickerSkin.Apply(panelPicker, spPopupBg);
        panelInfo.SetActive(false);
        panelUpgradeYesNo.SetActive(false);
        panelReveal.SetActive(false);
        panelNotice.SetActive(false);

        btnOpenPicker.onClick.AddListener(delegate { StartCoroutine(openPicker()); });
        btnClosePicker.onClick.AddListener(delegate { panelPicker.SetActive(false); });
        btnInfo.onClick.AddListener(delegate { panelInfo.SetActive(true); });
        btnCloseInfo.onClick.AddListener(delegate { panelInfo.SetActive(false); });
        btnBack.onClick.AddListener(delegate
        {
            // Trả về đúng scene đã gọi
            string back = string.IsNullOrEmpty(ScrCommon.returnScene) ? "SceneMain" : ScrCommon.returnScene;
            ScrCommon.returnScene = "SceneMain";  // mặc định: mở lại không kẹt scene cũ
            SceneManager.LoadScene(back);
        });
        btnUpgrade.onClick.AddListener(askUpgrade);
        btnUpgradeConfirm.onClick.AddListener(delegate
        {
            panelUpgradeYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this, upgrade()));
        });
        btnUpgradeReject.onClick.AddListener(delegate { panelUpgradeYesNo.SetActive(false); });

        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Senjutsu (Sage Mode)[/h]\n" +
            "[*] Collect [b]Sage materials[/] in [y]Training[/] mode\n" +
            "[*] Each level gives the ninja [g]+2% HP[/] and every other ninja in the team [g]+1% HP[/]\n" +
            "[*] Up to [y]Lv.5[/], higher levels need more materials\n" +
            "[*] Counted separately from [b]Bonds[/]"));

        // Starts in the empty state: upgrade disabled and every quantity shown as a dash until a
        // ninja is picked.
        clearSelected();
    }

    // Picker: danh sách Ninja do server trả về cho Senjutsu.
    IEnumerator openPicker()
    {
        DataTable dt = null;
        // Everything below runs only after the request completes. With a null table the picker
        // still opens, just empty.
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3SenjutsuPicker", delegate (DataTable d) { dt = d; });

        // Runs down to index 1 and removes every child except the first, clearing cells from the
        // previous opening.
        for (int i = contentPicker.childCount - 1; i >= 1; i--)
            Destroy(contentPicker.GetChild(i).gameObject);

        // The template stays active while it is cloned and measured, and is hidden again after the
        // loop.
        rootPickerItem.SetActive(true);
        RectTransform rootRT = rootPickerItem.GetComponent<RectTransform>();
        RectTransform contentRT = contentPicker.GetComponent<RectTransform>();
        float scale = UiPickerSkin.Fit(contentRT, rootRT, PerRow);
        float itemW = rootRT.sizeDelta.x * scale;
        float itemH = rootRT.sizeDelta.y * scale;
        float startX = UiPickerSkin.X0(contentRT, rootRT, PerRow, scale);
        float startY = rootRT.anchoredPosition.y - 16f;
        int idx = 0, row = 0, col = 0;

        if (dt != null)
        {
            // Nhiều Slot cùng Ninja gốc → gộp 1 ô kèm số lượng
            foreach (UiPickerGroup.Group g in UiPickerGroup.Build(dt, "Img", "Lv", "Star", "Attribute", "Ascend", "Tier", "SenjutsuLv"))
            {
                DataRow dr = g.row;
                int id = int.Parse(dr["Id"].ToString());
                string img = dr["Img"].ToString();
                string name = Lang.Ninja(dr["Name"].ToString());
                int lv = int.Parse(dr["Lv"].ToString());
                byte star = byte.Parse(dr["Star"].ToString());
                byte ascend = byte.Parse(dr["Ascend"].ToString());
                byte attribute = byte.Parse(dr["Attribute"].ToString());
                byte tier = byte.Parse(dr["Tier"].ToString());
                int senjutsuLv = int.Parse(dr["SenjutsuLv"].ToString());

                GameObject obj = Instantiate(rootPickerItem, contentPicker);
                // Cell n goes to column n mod 3 and row n div 3. For example, idx 4 is column 1,
                // row 1, at (startX + itemW, startY - itemH).
                obj.GetComponent<RectTransform>().anchoredPosition = new Vector2(startX + col * itemW, startY - row * itemH);
                obj.SetActive(true);
                UiPickerFx.StaggerIn(this, obj.transform, idx);

                UiPickerGroup.Badge(obj.transform, g.count);

                Image icon = obj.transform.Find("ImageIcon").GetComponent<Image>();
                // The portrait path is rewritten into the ninja/head/ folder; selectNinja applies
                // the same rewrite.
                icon.sprite = ScrCommon.LoadSprite("Images/" + img.Replace("ninja/", "ninja/head/"));
                UiNinjaCard.Fit(icon, 120f, scale);  // mặt giữ 120px (item đã phóng theo scale)
                UiCardSparks.ApplyFrame(icon, star, tier, false);
                UiNinjaCard.LvBadge(icon, lv);
                Transform tn = obj.transform.Find("TextName");
                if (tn != null) UiNinjaCard.PlaceNameBelow((RectTransform)tn, icon);
                // The label joins the name, the tier tag and, when senjutsuLv is above 0, the
                // level in brackets, e.g. "Name  [3]".
                if (tn != null) { TextMeshProUGUI t = tn.GetComponent<TextMeshProUGUI>(); t.text = name + UiPickerFx.TierTag(tier, false) + (senjutsuLv > 0 ? "  [" + senjutsuLv + "]" : ""); UiPickerSkin.StyleName(t); }
                Transform ta = obj.transform.Find("TextAscend");
                if (ta != null) ScrCommon.ShowAscendBadge(ta, ascend);
                Transform tat = obj.transform.Find("ImageAttribute");
                if (tat != null) tat.gameObject.SetActive(false);

                // Every value captured here is declared inside the loop body, so each cell's click
                // selects its own ninja.
                obj.GetComponent<Button>().onClick.AddListener(delegate
                {
                    selectNinja(id, img, name, lv, star, ascend, attribute, tier);
                });

                idx++;
                col++;
                if (col >= PerRow)
                {
                    col = 0;
                    row++;
                }
            }
        }

        rootPickerItem.SetActive(false);
        // Content không tự co giãn — phải tự set chiều cao đúng số hàng
        RectTransform contentRt2 = contentPicker.GetComponent<RectTransform>();
        // Rows are ceil(count/3): 7 cells give 3 rows, and 0 cells give a height of 0.
        int totalRows = idx > 0 ? Mathf.CeilToInt(idx / (float)PerRow) : 0;
        // Height is every row but the last at scaled item height, plus the template's height times
        // its local scale, plus 56 of margin. With 7 cells that is 2*itemH + template height + 56.
        contentRt2.sizeDelta = new Vector2(contentRt2.sizeDelta.x, idx > 0 ? (totalRows - 1) * itemH + rootRT.sizeDelta.y * rootRT.localScale.y + 40f + 16f : 0f);
        // Cuộn lên trên cùng mỗi lần mở
        ScrollRect sr = contentPicker.GetComponentInParent<ScrollRect>();
        // A value of 1 is the top, so each opening starts scrolled up.
        if (sr != null) sr.verticalNormalizedPosition = 1f;
        ScrCommon.ShowPanel(this, panelPicker);
    }

    /// <summary>
    /// Stores the picked identity and redraws the large card at 196 px with the selected frame
    /// style. It then closes the picker and loads level and materials for that id.
    /// </summary>
    private void selectNinja(int id, string img, string name, int lv, byte star, byte ascend, byte attribute, byte tier)
    {
        selectedId = id;
        selectedImg = img;
        selectedName = name;

        imgSelected.sprite = ScrCommon.LoadSprite("Images/" + img.Replace("ninja/", "ninja/head/"));
        imgSelected.color = Color.white;
        UiNinjaCard.Fit(imgSelected, 196f, UiNinjaCard.ScaleInCanvas(imgSelected.transform));
        UiCardSparks.ApplyFrame(imgSelected, star, tier, true);
        UiNinjaCard.LvBadge(imgSelected, lv);
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), ascend);
        Transform attr = imgSelected.transform.Find("ImageAttribute");
        if (attr != null) attr.gameObject.SetActive(false);
        txtSelectedName.text = name;
        panelPicker.SetActive(false);

        StartCoroutine(loadInfo());
    }

    // Info = level hiện tại + nguyên liệu yêu cầu/đang có cho lần lên kế tiếp.
    IEnumerator loadInfo()
    {
        // Nothing to fetch while no ninja is chosen.
        if (selectedId == 0) yield break;

        DataSet ds = null;
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4SenjutsuInfo @NinjaId = " + selectedId, delegate (DataSet d) { ds = d; });
        // Needs a level table with at least one row and a second materials table. Anything less
        // resets the screen to the empty state.
        if (ds == null || ds.Tables.Count < 2 || ds.Tables[0].Rows.Count == 0)
        {
            clearSelected();
            yield break;
        }

        DataRow row = ds.Tables[0].Rows[0];
        sjLv = int.Parse(row["SenjutsuLv"].ToString());
        maxLv = int.Parse(row["MaxLv"].ToString());
        // Two lines: current and max Sage level, then the self and team HP percentages taken
        // straight from the row.
        txtSelectedLv.text = string.Format(Lang.T("Sage Lv {0}/{1}"), sjLv, maxLv) + "\n" +
            string.Format(Lang.T("Self +{0}% HP, team +{1}% HP"), row["SelfPct"], row["GivePct"]);

        // Starts as below max and is cleared by any short material row. With no material rows,
        // only the level decides.
        bool canUp = sjLv < maxLv;
        // Reset first so that a slot with no row this time shows a dash instead of the previous
        // ninja's numbers.
        resetQuantity(txtQuantity55);
        resetQuantity(txtQuantity56);
        resetQuantity(txtQuantity57);

        foreach (DataRow r in ds.Tables[1].Rows)
        {
            int item = int.Parse(r["Item"].ToString());
            int need = int.Parse(r["Need"].ToString());
            int owned = int.Parse(r["Owned"].ToString());

            // Items 55 and 56 have their own slots; any other item id uses the 57 slot.
            TextMeshProUGUI qty = (item == 55 ? txtQuantity55 : (item == 56 ? txtQuantity56 : txtQuantity57));
            Image icon = (item == 55 ? imgItem55 : (item == 56 ? imgItem56 : imgItem57));

            Sprite s = ScrCommon.LoadSprite("Images/" + r["Img"].ToString());
            // If the sprite does not load, the icon already in place is kept.
            if (s != null) icon.sprite = s;
            // Shown as owned / need, each formatted by FormatK.
            qty.text = ScrCommon.FormatK(owned) + " / " + ScrCommon.FormatK(need);
            qty.color = (owned >= need ? Color.white : Bad);
            if (owned < need) canUp = false;
        }

        // Set only after every material row is checked.
        btnUpgrade.interactable = canUp;
    }
    private void resetQuantity(TextMeshProUGUI txt)
    {
        txt.text = "-";
        txt.color = Color.white;
    }

    private void askUpgrade()
    {
        // Both checks run before the confirm panel, so that panel only asks about a real next
        // level.
        if (selectedId == 0)
        {
            StartCoroutine(notice(Lang.T("Select a ninja first!")));
            return;
        }
        if (sjLv >= maxLv)
        {
            StartCoroutine(notice(Lang.T("Max level reached!")));
            return;
        }
        // Offers the next level, e.g. at level 2 it asks about Sage Lv 3.
        txtUpgradeYesNo.text = string.Format(Lang.T("Upgrade {0} to Sage Lv {1}?"), selectedName, sjLv + 1);
        panelUpgradeYesNo.SetActive(true);
    }

    IEnumerator upgrade()
    {
        if (selectedId == 0) yield break;

        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P1SenjutsuUpgrade @NinjaId = " + selectedId, delegate (DataRow d) { dr = d; });
        // A null row is read as result 0 and falls to generic failure. Code 1 is success with
        // NewLv, 2 is already at max, and 3 is not enough materials.
        string r = dr != null ? dr["Result"].ToString() : "0";

        if (r == "1")
        {
            int newLv = int.Parse(dr["NewLv"].ToString());
            Sprite s = ScrCommon.LoadSprite("Images/" + selectedImg);
            // The reveal uses the full image path, not the head, with the label name +newLv. The
            // reload afterwards makes counts and the button reflect the spent materials.
            yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel,
                s, selectedName + " +" + newLv, 1.2f, UiHalo.Style.Burst);
            yield return loadInfo();
        }
        else if (r == "2")
        {
            // Notices here are awaited, not started in parallel, so a following loadInfo runs only
            // after the notice ends.
            yield return notice(Lang.T("Max level reached!"));
        }
        else if (r == "3")
        {
            yield return notice(Lang.T("Not enough materials!"));
            // Reloads so the counts show what the server actually holds.
            yield return loadInfo();
        }
        else
        {
            yield return notice(Lang.T("Upgrade Failed!"));
        }
    }

    private void clearSelected()
    {
        // maxLv is left at its last loaded value; loadInfo rewrites it before it matters again.
        selectedId = 0;
        selectedImg = "";
        selectedName = "";
        sjLv = 0;

        imgSelected.sprite = defaultSelectedSprite;
        imgSelected.color = Color.white;
        UiCardSparks.ApplyFrame(imgSelected, 0, 0, false);  // về khung mặc định
        UiNinjaCard.LvBadge(imgSelected, -1);
        ScrCommon.ShowAscendBadge(imgSelected.transform.Find("TextAscend"), 0);
        // The attribute art is restored only if Start found a default to capture.
        if (defaultAttributeSprite != null)
        {
            Transform attr = imgSelected.transform.Find("ImageAttribute");
            if (attr != null) attr.GetComponent<Image>().sprite = defaultAttributeSprite;
        }

        txtSelectedName.text = "";
        txtSelectedLv.text = "";

        resetQuantity(txtQuantity55);
        resetQuantity(txtQuantity56);
        resetQuantity(txtQuantity57);

        btnUpgrade.interactable = false;
    }

    IEnumerator notice(string message)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, message);
    }
}

/*
 * Drives a gear socket re-roll screen. Start hides the panels, wires the buttons and resets the
 * selection. The picker coroutine runs a server query and lays the returned gear out as a grid of
 * cards. Tapping a card stores the choice in selectedId, selectedImg and selectedName and shows
 * its socket colours. The confirm button then runs the recasting coroutine, which calls the server
 * and updates the sockets and ScrMain.strDiamond. selectedId and that shared balance string
 * decide, through refreshButtonState, whether a roll can start.
 */
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ConnectSv;

// Equipment socket re-roll screen. Pick a gear, pay 100 Diamond, and the
// server rerolls the colours of its four gem sockets.
public class ScrEquipRecasting : MonoBehaviour {

    public GameObject panelPicker;
    public GameObject rootPickerItem;
    public GameObject panelInfo;
    public GameObject panelUpgradeYesNo;
    public GameObject panelNotice;
    public Sprite spPopupBg;

    public Transform contentPicker;

    public Image imgSelected;
    public TextMeshProUGUI txtSelectedName;
    public TextMeshProUGUI txtInfo;
    public TextMeshProUGUI txtUpgradeYesNo;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtDiamond;
    public TextMeshProUGUI txtPrompt;
    public TextMeshProUGUI txtReason;
    public TextMeshProUGUI txtWarn;

    public Button btnOpenPicker;
    public Button btnClosePicker;
    public Button btnInfo;
    public Button btnCloseInfo;
    public Button btnRecasting;
    public Button btnUpgradeConfirm;
    public Button btnUpgradeReject;

    /// <summary>
    /// Zero means nothing is selected. It blocks the Recasting button, the confirm prompt and the
    /// recasting coroutine.
    /// </summary>
    private int selectedId;
    /// <summary>
    /// Holds the placeholder look of imgSelected, so clearSelected can restore it after a gear has
    /// been shown.
    /// </summary>
    private Sprite defaultSelectedSprite;
    private Color defaultSelectedColor;

    private const int PerRow = 3;

    void Start () {
        // These captures must come before clearSelected near the end of Start, or clearing would
        // copy back whatever the image held afterwards.
        defaultSelectedSprite = imgSelected.sprite;
        defaultSelectedColor = imgSelected.color;

        Transform titleT = panelPicker.transform.Find ("ScrollViewEquipPicker/TextTitle");
        if (titleT != null) titleT.GetComponent<TextMeshProUGUI> ().text = Lang.T ("Select Equip");
        panelPicker.SetActive (false);
        UiPickerSkin.Apply (panelPicker, spPopupBg);
        panelInfo.SetActive (false);
        panelUpgradeYesNo.SetActive (false);
        panelNotice.SetActive (false);

        // Opening the picker is a coroutine because the card list is only built once the server
        // query answers.
        btnOpenPicker.onClick.AddListener (() => { StartCoroutine (openPicker ()); });
        btnClosePicker.onClick.AddListener (() => { panelPicker.SetActive (false); });
        btnInfo.onClick.AddListener (() => { panelInfo.SetActive (true); });
        btnCloseInfo.onClick.AddListener (() => { panelInfo.SetActive (false); });
        btnRecasting.onClick.AddListener (() => {
            // With no gear chosen the tap does nothing, even if the button is somehow
            // interactable.
            if (selectedId == 0) return;
            txtUpgradeYesNo.text = Lang.T ("Recasting ") + selectedName + "?";
            panelUpgradeYesNo.SetActive (true);
        });
        btnUpgradeConfirm.onClick.AddListener (() => {
            // The dialog closes before the request starts, and the roll is wrapped in
            // ScrCommon.Guarded.
            panelUpgradeYesNo.SetActive (false);
            StartCoroutine (ScrCommon.Guarded (this, recasting ()));
        });
        btnUpgradeReject.onClick.AddListener (() => { panelUpgradeYesNo.SetActive (false); });

        UiInfoPopup.Setup (btnInfo, txtInfo, Lang.T (
            "[h]Reroll the 4 sockets of a gear[/h]\n" +
            "[*] The gear must have [r]no gems inlaid[/] - remove them first\n" +
            "[*] Cost: [y]100 Diamond[/] per roll\n" +
            "[*] Each socket becomes [r]Red[/], [b]Blue[/], [y]Yellow[/] or Empty at random\n" +
            "[*] [d]Roll again until you like the result[/]"));

        // The "+" prompt is only visible while nothing is selected, and the warning only once
        // something is, as refreshButtonState toggles them.
        txtPrompt.text = "+";
        txtWarn.text = Lang.T ("Sockets may become Empty");

        clearSelected ();
        refreshDiamond ();
    }

    /// <summary>
    /// Four socket images, indexed 0 to 3 for GemColor1 to GemColor4. setGemBoders writes all four,
    /// so each slot must be assigned.
    /// </summary>
    public Image[] imgGemBoder = new Image[4];

    IEnumerator openPicker () {
        DataTable dt = null;
        yield return Connect.Exec3 ("EXECUTE dbo.P3EquipRecastingPicker",
            (d) => { dt = d; });

        // Every child except the first is removed, so the first child of contentPicker survives
        // each rebuild.
        for (int i = contentPicker.childCount - 1; i >= 1; i--)
            Destroy (contentPicker.GetChild (i).gameObject);
        // The template is switched on only while it is cloned and switched off again after the
        // loop, so only the clones show.
        rootPickerItem.SetActive (true);

        RectTransform rootRt = rootPickerItem.GetComponent<RectTransform> ();
        RectTransform gridRt = contentPicker.GetComponent<RectTransform> ();

        // Fit returns the card scale. CenteredGrid uses it to give the first column's x, the top
        // row's y and the step between columns and rows.
        float cellScale = UiPickerSkin.Fit (gridRt, rootRt, PerRow);
        float firstColX, top, colStep, rowStep;
        ScrCommon.CenteredGrid (gridRt, rootRt, PerRow, 16f, out firstColX, out top, out colStep, out rowStep, cellScale);

        int col = 0, row = 0, shown = 0;
        // If the query yields no table, no cards are made and the picker opens empty with zero
        // content height.
        if (dt != null) {
            // Stacks of the same gear collapse into one card with a count badge.
            foreach (UiPickerGroup.Group g in UiPickerGroup.Build (dt,
                new string[] { "Img", "Star", "Lv", "GemColor1", "GemColor2", "GemColor3", "GemColor4" })) {
                DataRow dr = g.row;
                // These fields go through int.Parse, so a value that is not an integer throws. The
                // coroutine would then stop before the panel opens.
                int id = int.Parse (dr["Id"].ToString ());
                string img = dr["Img"].ToString ();
                string name = ScrCommon.NameOf (dr);
                int gc1 = int.Parse (dr["GemColor1"].ToString ());
                int gc2 = int.Parse (dr["GemColor2"].ToString ());
                int gc3 = int.Parse (dr["GemColor3"].ToString ());
                int gc4 = int.Parse (dr["GemColor4"].ToString ());
                int plusLv = int.Parse (dr["Lv"].ToString ());

                // For the fifth card, col is 1 and row is 1. It lands at firstColX plus colStep
                // and top minus rowStep.
                float colX = firstColX + col * colStep;
                float rowY = top - row * rowStep;

                GameObject go = Instantiate (rootPickerItem);
                go.transform.SetParent (contentPicker, false);
                go.GetComponent<RectTransform> ().anchoredPosition = new Vector2 (colX, rowY);
                go.SetActive (true);
                UiPickerGroup.Badge (go.transform, g.count);

                // The star level falls back to 1 when the table has no Star column or the value is
                // DBNull.
                int gStar = dr.Table.Columns.Contains ("Star") && dr["Star"] != System.DBNull.Value ? int.Parse (dr["Star"].ToString ()) : 1;
                Image gIcon = go.transform.Find ("ImageIcon").GetComponent<Image> ();
                gIcon.sprite = ScrCommon.LoadSprite ("Images/" + img);
                UiCardSparks.ApplyFrame (gIcon, gStar);

                Transform nameT = go.transform.Find ("TextName");
                if (nameT != null) nameT.GetComponent<TextMeshProUGUI> ().text = "<b><color=#8a2a10>Lv." + plusLv + "</color></b>\n" + name;

                // id, img, name and the colours are declared inside the loop, so each card's
                // listener keeps its own values.
                go.GetComponent<Button> ().onClick.AddListener (() => {
                    selectEquip (id, img, name, gc1, gc2, gc3, gc4);
                });

                shown++;
                col++;
                // Wrapping after PerRow cards starts a new row, giving three cards per row.
                if (col >= PerRow) { col = 0; row++; }
            }
        }
        rootPickerItem.SetActive (false);

        RectTransform content = contentPicker.GetComponent<RectTransform> ();
        // Seven cards give ceil(7/3) = 3 rows. The height is then 2 × rowStep + the scaled card
        // height + 40.
        int totalRows = shown > 0 ? Mathf.CeilToInt (shown / (float)PerRow) : 0;
        float cellH = rootRt.sizeDelta.y * cellScale;
        content.sizeDelta = new Vector2 (content.sizeDelta.x, shown > 0 ? (totalRows - 1) * rowStep + cellH + 40f : 0f);

        ScrollRect sr = contentPicker.GetComponentInParent<ScrollRect> ();
        // Jumps the list back to the top each time the picker opens.
        if (sr != null) sr.verticalNormalizedPosition = 1f;

        panelPicker.SetActive (true);
    }

    /// <summary>
    /// Records the tapped gear, shows its icon, name and sockets, closes the picker, and re-checks
    /// whether a roll can start.
    /// </summary>
    void selectEquip (int id, string img, string name, int c1, int c2, int c3, int c4) {
        selectedId = id;
        selectedImg = img;
        selectedName = name;
        imgSelected.sprite = ScrCommon.LoadSprite ("Images/" + img);
        imgSelected.color = Color.white;
        txtSelectedName.text = name;
        txtSelectedName.color = new Color32 (0x5a, 0x3a, 0x1a, 255);
        panelPicker.SetActive (false);
        setGemBoders (c1, c2, c3, c4);
        refreshButtonState ();
    }

    /// <summary>
    /// If the balance string fails to parse, TryParse leaves d at 0. It then shows as 0 / 100 in
    /// red, and refreshButtonState disables the roll.
    /// </summary>
    void refreshDiamond () {
        long d = 0;
        long.TryParse (ScrMain.strDiamond, out d);
        txtDiamond.text = ScrCommon.ShortNumber (d) + " / 100";
        txtDiamond.color = d >= 100 ? (Color)new Color32 (0x22, 0x8b, 0x22, 255) : (Color)new Color32 (0xdc, 0x31, 0x32, 255);
        refreshButtonState ();
    }

    void refreshButtonState () {
        long d = 0;
        long.TryParse (ScrMain.strDiamond, out d);
        // A roll is allowed only with a selection and at least 100 Diamond, the cost shown in the
        // info text.
        btnRecasting.interactable = selectedId != 0 && d >= 100;
        txtPrompt.gameObject.SetActive (selectedId == 0);
        txtWarn.gameObject.SetActive (selectedId != 0);

        // A missing selection is reported ahead of a low balance. When both checks pass the reason
        // line is blank.
        if (selectedId == 0) {
            txtReason.text = Lang.T ("Select a gear first");
            txtReason.color = new Color32 (0x8a, 0x6a, 0x42, 255);
        } else if (d < 100) {
            txtReason.text = Lang.T ("Not enough Diamond!");
            txtReason.color = new Color32 (0xc0, 0x39, 0x2b, 255);
        } else {
            txtReason.text = "";
        }
    }

    void setGemBoders (int c1, int c2, int c3, int c4) {
        int[] cs = { c1, c2, c3, c4 };
        for (int i = 0; i < 4; i++) {
            int c = cs[i];
            // Colour 0 is an empty socket, with no sprite and alpha 0. Any other value loads a
            // numbered sprite; 3 loads "Images/newui/GemColor3".
            imgGemBoder[i].sprite = c == 0 ? null : ScrCommon.LoadSprite ("Images/newui/GemColor" + c);
            Color col = imgGemBoder[i].color;
            col.a = c == 0 ? 0f : 1f;
            imgGemBoder[i].color = col;
        }
    }

    IEnumerator recasting () {
        // Guards again, since the coroutine can be started apart from the button check.
        if (selectedId == 0) yield break;
        DataRow dr = null;
        yield return Connect.Exec2 (
            "EXECUTE dbo.P1EquipRecasting @Id = " + selectedId,
            (d) => { dr = d; });

        // A missing row counts as result "0". Every result other than "1" shows the "Not enough
        // Diamond!" notice, whatever the server's reason.
        string result = dr != null ? dr["Result"].ToString () : "0";
        if (result == "1") {
            // On success the new socket colours come from the returned row. The selection stays in
            // place, so the player can roll again right away.
            int gc1 = int.Parse (dr["GemColor1"].ToString ());
            int gc2 = int.Parse (dr["GemColor2"].ToString ());
            int gc3 = int.Parse (dr["GemColor3"].ToString ());
            int gc4 = int.Parse (dr["GemColor4"].ToString ());

            setGemBoders (gc1, gc2, gc3, gc4);
            // The balance shown comes from the server's row, not from subtracting 100 locally.
            // refreshDiamond then re-checks the button against it.
            ScrMain.strDiamond = dr["Diamond"].ToString ();
            ScrMain.needReload = true;
            refreshDiamond ();
            StartCoroutine (notice (Lang.T ("Recasting Success!")));
        } else {
            StartCoroutine (notice (Lang.T ("Not enough Diamond!")));
        }
    }

    /// <summary>
    /// Returns the screen to its no-selection state: placeholder image and text, all sockets
    /// hidden, roll disabled.
    /// </summary>
    void clearSelected () {
        selectedId = 0;
        selectedImg = "";
        selectedName = "";
        imgSelected.sprite = defaultSelectedSprite;
        imgSelected.color = defaultSelectedColor;
        txtSelectedName.text = Lang.T ("Tap to select gear");
        txtSelectedName.color = new Color32 (0x8a, 0x6a, 0x42, 255);
        setGemBoders (0, 0, 0, 0);
        refreshButtonState ();
    }

    /// <summary>
    /// Wraps ScrCommon.Notice so the recasting coroutine can start it with StartCoroutine and not
    /// wait for it.
    /// </summary>
    IEnumerator notice (string message) {
        yield return ScrCommon.Notice (panelNotice, txtNotice, message);
    }

    private string selectedImg = "";
    /// <summary>
    /// selectedName is shown in the confirm prompt. It is set by selectEquip and reset to empty by
    /// clearSelected.
    /// </summary>
    private string selectedName = "";

    private static readonly Color FilledSlotFill = new Color (0.30f, 0.12f, 0.06f, 0.88f);
}

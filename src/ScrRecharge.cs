// Top-up page scene script. Source: SceneRecharge.unity
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

/// <summary>
/// Top-up page with four tabs: three bank-transfer regions and one card form. Bank and card choices
/// come from the static arrays below, and bank account rows and rates are loaded from the server.
/// Each submit is staged as an unstarted coroutine in pendingSubmit and runs only after the yes/no
/// dialog is confirmed.
/// </summary>
public class ScrRecharge : MonoBehaviour
{
    // The top-up page opens additively over the current game scene,
    // which stays loaded underneath.
    private static bool openedAdditive = false;
    /// <summary>
    /// Set by OpenAdditive and read and cleared in Start of the newly loaded page instance. It is
    /// static so it survives from the caller's call into the scene loaded afterwards.
    /// </summary>
    private static Action onCloseCallback = null;
    // Makes the caller scene invisible + non-interactive while the overlay is
    // open; returns an undo that restores exactly the things it disabled.
    private static Action hideCallerScene(Scene scene)
    {
        // Each undo closure restores the value recorded just before disabling, so anything the
        // caller already had disabled stays disabled after closing.
        var undo = new List<Action>();
        foreach (var root in scene.GetRootGameObjects())
        {
            // The true argument also finds EventSystems under inactive objects. activeSelf is
            // recorded rather than activeInHierarchy, so the undo puts back the object's own flag.
            foreach (var es in root.GetComponentsInChildren<UnityEngine.EventSystems.EventSystem>(true))
            {
                var go = es.gameObject; bool was = go.activeSelf; go.SetActive(false);
                // Unity's overloaded null check treats destroyed objects as null, so an object
                // destroyed while the overlay is open is skipped instead of throwing.
                undo.Add(() => { if (go != null) go.SetActive(was); });
            }
            foreach (var cam in root.GetComponentsInChildren<Camera>(true))
            {
                var c = cam; bool was = c.enabled; c.enabled = false;
                undo.Add(() => { if (c != null) c.enabled = was; });
                // A camera keeps its AudioListener; only one listener per scene
                // may stay active, so drop the caller scene's while we're up.
                var al = c.GetComponent<AudioListener>();
                if (al != null) { bool alWas = al.enabled; al.enabled = false;
                    undo.Add(() => { if (al != null) al.enabled = alWas; }); }
            }
            foreach (var canvas in root.GetComponentsInChildren<Canvas>(true))
                if (canvas.isRootCanvas) { var c = canvas; bool was = c.enabled; c.enabled = false;
                    undo.Add(() => { if (c != null) c.enabled = was; }); }
        }
        // Every entry restores an independent flag, so the order the entries run in does not
        // change the result.
        return () => { foreach (var a in undo) a(); };
    }

    public static void OpenAdditive(Action onClose = null)
    {
        // If the page is already loaded, nothing changes: the caller isn't hidden a second time
        // and the new onClose is never stored or called.
        if (SceneManager.GetSceneByName("SceneRecharge").isLoaded) return;
        // Read once by the next Start of this class to show the close menu.
        openedAdditive = true;
        // An additive load does not change the active scene, so this still refers to the caller at
        // this point.
        var undo = hideCallerScene(SceneManager.GetActiveScene());
        // The caller scene is restored first, then the caller's own onClose runs.
        onCloseCallback = () => { undo(); onClose?.Invoke(); };
        // The additive load finishes in a later frame, and Start of the loaded page then consumes
        // the two static fields set above.
        SceneManager.LoadScene("SceneRecharge", LoadSceneMode.Additive);
    }

    /// <summary>
    /// Each region has a normal button, which gets the click listener, and a "0" variant shown
    /// while that tab is active. showTab swaps the two.
    /// </summary>
    [Header("Buttons")]
    public GameObject btnIndo;
    public GameObject btnIndo0;
    public GameObject btnTL;
    public GameObject btnTL0;
    public GameObject btnVN;
    public GameObject btnVN0;
    public GameObject btnVNCard;
    public GameObject btnVNCard0;

    [Header("Buttons (panels)")]
    public GameObject tabIndo;
    public GameObject tabTL;
    public GameObject tabVN;
    public GameObject tabVNCard;

    [Header("86 - Panels")]
    public GameObject panelNotice;
    public GameObject panelYesNo;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtYesNo;
    public Button btnYesNoConfirm;
    public Button btnYesNoReject;

    [Header("Buttons (panels) (?)")]
    public Button btnAccount;
    public GameObject btnInfo;
    public GameObject btnCloseInfoPanel;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public GameObject panelMenuClose;
    public Button btnCloseMenu;

    // while a form confirmation dialog is open
    private IEnumerator pendingSubmit;
    /// <summary>
    /// Base for the account page and for per-row QR links built in loadBankList.
    /// </summary>
    private const string WebBase = "https://topup.example";
    /// <summary>
    /// Cache keyed by row label so repeated bank-list loads reuse the same Copy/QR buttons instead
    /// of creating more.
    /// </summary>
    private readonly Dictionary<TextMeshProUGUI, Button[]> rowButtons = new Dictionary<TextMeshProUGUI, Button[]>();

    // page-local choice catalogs
    private static readonly string[] BankIndo = { "Bank Central Asia (BCA)", "Bank Mandiri", "Bank Rakyat Indonesia (BRI)", "Bank Negara Indonesia (BNI)", "CIMB Niaga", "Bank Danamon", "Bank Permata", "Bank OCBC NISP", "Bank Panin", "Maybank Indonesia" };
    private static readonly string[] BankTL = { "Bangkok Bank", "Kasikornbank (KBank)", "Siam Commercial Bank (SCB)", "Krungthai Bank (KTB)", "Bank of Ayudhya (Krungsri)", "TMBThanachart Bank (TTB)", "Kiatnakin Phatra Bank", "CIMB Thailand", "UOB Thailand", "Government Savings Bank (GSB)" };
    private static readonly string[] BankVN = { "Vietcombank", "Techcombank", "BIDV", "VietinBank", "Agribank", "ACB", "MB Bank", "VPBank", "Sacombank", "TPBank" };
    private static readonly string[] CardTypes = { "VCOIN", "ZING CARD", "GATE", "VIETTEL", "VINAPHONE", "MOBIFONE" };
    /// <summary>
    /// Indices must stay aligned with ddCardPrice options built in Start, because submitCard looks
    /// the price up by dropdown index.
    /// </summary>
    private static readonly int[] CardPrices = { 50000, 100000, 200000, 300000, 500000, 1000000, 2000000, 5000000 };

    public TMP_Dropdown ddBankIndo;
    public TMP_Dropdown ddBankTL;
    public TMP_Dropdown ddBankVN;
    public TMP_Dropdown ddCardType;
    public TMP_Dropdown ddCardPrice;

    [Header("Input fields")]
    public TMP_InputField ipfNameIndo;
    public TMP_InputField ipfNumberIndo;
    public TMP_InputField ipfPriceIndo;
    public TMP_InputField ipfNameTL;
    public TMP_InputField ipfNumberTL;
    public TMP_InputField ipfPriceTL;
    public TMP_InputField ipfNameVN;
    public TMP_InputField ipfNumberVN;
    public TMP_InputField ipfPriceVN;
    public TMP_InputField ipfSeri;
    public TMP_InputField ipfPin;

    public Button btnSubmitIndo;
    public Button btnSubmitTL;
    public Button btnSubmitVN;
    public Button btnSubmitCard;

    public TextMeshProUGUI bankRow1Indo;
    public TextMeshProUGUI bankRow2Indo;
    public TextMeshProUGUI bankRow3Indo;

    public TextMeshProUGUI bankRow1TL;
    public TextMeshProUGUI bankRow2TL;
    public TextMeshProUGUI bankRow3TL;

    public TextMeshProUGUI bankRow1VN;
    public TextMeshProUGUI bankRow2VN;
    public TextMeshProUGUI bankRow3VN;

    // ------------------------------------------------------------------

    void Start()
    {
        // The close menu appears only when the page came from OpenAdditive; a direct load leaves
        // the flag false.
        panelMenuClose.SetActive(openedAdditive);
        if (openedAdditive)
        {
            // Resetting the statics means a later direct load won't show the close menu. The
            // callback is copied to a local first because the static is cleared here.
            openedAdditive = false;
            var onClose = onCloseCallback;
            onCloseCallback = null;
            btnCloseMenu.onClick.AddListener(() =>
            {
                // If no unload operation is returned, the callback is invoked directly so the
                // caller scene is still restored.
                var op = SceneManager.UnloadSceneAsync("SceneRecharge");
                if (op != null) op.completed += _ => { onClose?.Invoke(); };
                else onClose?.Invoke();
            });
        }

        // Listeners go on the normal buttons only; the "0" variants stay without a handler here.
        btnIndo.GetComponent<Button>().onClick.AddListener(() => showTab(tabIndo));
        btnTL.GetComponent<Button>().onClick.AddListener(() => showTab(tabTL));
        btnVN.GetComponent<Button>().onClick.AddListener(() => showTab(tabVN));
        btnVNCard.GetComponent<Button>().onClick.AddListener(() => showTab(tabVNCard));

        // choice lists come from the page's own catalogs
        fillDropdown(ddBankIndo, BankIndo);
        fillDropdown(ddBankTL, BankTL);
        fillDropdown(ddBankVN, BankVN);
        fillDropdown(ddCardType, CardTypes);
        var prices = new string[CardPrices.Length];
        // "N0" groups digits by the current culture, e.g. 50000 becomes "50,000 VNĐ" under an
        // English culture.
        for (int i = 0; i < CardPrices.Length; i++) prices[i] = CardPrices[i].ToString("N0") + " VNĐ";
        fillDropdown(ddCardPrice, prices);

        // The last argument is passed to the query as @SubAdmin; null for the VN tab becomes SQL
        // NULL in submitBank.
        btnSubmitIndo.onClick.AddListener(() => confirmSubmitBank(ddBankIndo, ipfNameIndo, ipfNumberIndo, ipfPriceIndo, "01"));
        btnSubmitTL.onClick.AddListener(() => confirmSubmitBank(ddBankTL, ipfNameTL, ipfNumberTL, ipfPriceTL, "02"));
        btnSubmitVN.onClick.AddListener(() => confirmSubmitBank(ddBankVN, ipfNameVN, ipfNumberVN, ipfPriceVN, null));
        btnSubmitCard.onClick.AddListener(() => confirmSubmitCard());

        // The stored enumerator only starts running here, so a rejected dialog never sends a
        // query. Clearing it afterwards makes a repeated click do nothing.
        btnYesNoConfirm.onClick.AddListener(() =>
        {
            panelYesNo.SetActive(false);
            if (pendingSubmit != null) StartCoroutine(ScrCommon.Guarded(this, pendingSubmit));
            pendingSubmit = null;
        });
        btnYesNoReject.onClick.AddListener(() =>
        {
            panelYesNo.SetActive(false);
            pendingSubmit = null;
        });

        btnAccount.onClick.AddListener(() => Application.OpenURL(WebBase + "/account"));
        panelInfo.SetActive(false);
        btnInfo.GetComponent<Button>().onClick.AddListener(() => { panelInfo.SetActive(true); });
        btnCloseInfoPanel.GetComponent<Button>().onClick.AddListener(() => { panelInfo.SetActive(false); });

        // The three loads run concurrently, each filling only its own three rows.
        StartCoroutine(loadBankList(1, "ID", bankRow1Indo, bankRow2Indo, bankRow3Indo));
        StartCoroutine(loadBankList(2, "TL", bankRow1TL, bankRow2TL, bankRow3TL));
        StartCoroutine(loadBankList(3, "VN", bankRow1VN, bankRow2VN, bankRow3VN));
        StartCoroutine(loadInfoText());
    }

    /// <summary>
    /// Rates stay 0 when the table is null or lacks a region, which shows 0 Diamond for that
    /// region.
    /// </summary>
    private IEnumerator loadInfoText()
    {
        DataTable table = null;
        yield return ConnectSv.Connect0.Exec3("EXECUTE dbo.P3CurrencyRate",
            t => table = t);
        decimal rateId = 0, rateTl = 0;
        if (table != null)
            foreach (DataRow r in table.Rows)
            {
                string loc = r["Location"].ToString();
                // decimal.Parse uses the current culture; a value that doesn't parse throws and
                // ends this coroutine before the info popup is set up.
                decimal rate = decimal.Parse(r["RateToVnd"].ToString());
                if (loc == "ID") rateId = rate; else if (loc == "TL") rateTl = rate;
            }
        // each region's package = 1000 local units, worth `rate` vnd each;
        // diamond is granted at 10 vnd per diamond
        long diaId = (long)(1000 * rateId * 0.1m);
        long diaTl = (long)(1000 * rateTl * 0.1m);
        // Same formula with a rate of 1: 1000 × 1 × 0.1 = 100.
        const long diaVn = 100; // 1000 vnd = 100 diamond directly

        // Lang.T receives only fixed fragments; the computed numbers are appended outside it, so
        // the translated keys don't vary with the rates.
        UiInfoPopup.Setup(btnInfo, txtInfo,
            Lang.T("[h]Submit your top-up request[/h]\n[*] Once confirmed, [g]your Diamond is credited[/] shortly")
            + "\n\n[h]" + Lang.T("Rate:") + "[/h]\n1000 IDR = [y]" + diaId + Lang.T(" Diamond") + "[/]\n1000 THB = [y]" + diaTl + Lang.T(" Diamond") + "[/]\n1000 VND = [y]" + diaVn + Lang.T(" Diamond") + "[/]"
            + "\n" + "[d]" + Lang.T("Note: all top-up amounts are converted to Diamond") + "[/]");
    }

    private void fillDropdown(TMP_Dropdown dd, string[] options)
    {
        // Clearing first makes a refill replace the options rather than append, so a dropdown
        // value maps to the position in the given array.
        dd.ClearOptions();
        dd.AddOptions(new List<string>(options));
    }

    private void showTab(GameObject activeTab)
    {
        // Passing one of the four tabs shows exactly that tab. Any other object hides all tabs and
        // shows every normal button.
        tabIndo.SetActive(activeTab == tabIndo);
        tabTL.SetActive(activeTab == tabTL);
        tabVN.SetActive(activeTab == tabVN);
        tabVNCard.SetActive(activeTab == tabVNCard);

        // Toggle tab buttons (active ↔ inactive style).
        btnIndo.SetActive(activeTab != tabIndo);
        btnIndo0.SetActive(activeTab == tabIndo);
        btnTL.SetActive(activeTab != tabTL);
        btnTL0.SetActive(activeTab == tabTL);
        btnVN.SetActive(activeTab != tabVN);
        btnVN0.SetActive(activeTab == tabVN);
        btnVNCard.SetActive(activeTab != tabVNCard);
        btnVNCard0.SetActive(activeTab == tabVNCard);
    }

    private IEnumerator loadBankList(int tab, string location,
        TextMeshProUGUI row1, TextMeshProUGUI row2, TextMeshProUGUI row3)
    {
        TextMeshProUGUI[] rows = { row1, row2, row3 };
        DataTable table = null;
        yield return ConnectSv.Connect0.Exec3(
            "EXECUTE dbo.P3BankList @Tab = " + tab + ", @Location = N'" + location + "'",
            t => table = t);

        // Always walks the three rows: extra table rows are ignored, and missing rows or a null
        // table blank the row and hide its buttons.
        for (int i = 0; i < rows.Length; i++)
        {
            Button[] btns = ensureRowButtons(rows[i]);
            // Cached buttons keep their listeners between loads, so they are cleared before
            // re-adding to avoid stacked copy or QR handlers.
            btns[0].onClick.RemoveAllListeners();
            btns[1].onClick.RemoveAllListeners();

            if (table != null && i < table.Rows.Count)
            {
                DataRow row = table.Rows[i];
                // Declared inside the loop, so each copy button's closure captures its own row's
                // number.
                string number = row["account_number"].ToString();
                rows[i].text = row["bank_code"] + " - " + number + " - " + row["account_name"];
                // Both columns must exist. "True" in any letter case or "1" counts as true; e.g.
                // "0" or an empty value gives false.
                bool hasQr = table.Columns.Contains("HasQr") && table.Columns.Contains("Id")
                    && (row["HasQr"].ToString().ToLower() == "true" || row["HasQr"].ToString() == "1");
                string qrUrl = hasQr ? WebBase + "/qr/" + row["Id"] : "";

                // A DBNull account number becomes an empty string, which also hides the copy
                // button.
                btns[0].gameObject.SetActive(number != "");
                btns[1].gameObject.SetActive(hasQr);

                btns[0].onClick.AddListener(() => { UiClipboard.Copy(number); StartCoroutine(notice(Lang.T("Copied"))); });
                btns[1].onClick.AddListener(() => Application.OpenURL(qrUrl));
            }
            else
            {
                rows[i].text = "";
                btns[0].gameObject.SetActive(false);
                btns[1].gameObject.SetActive(false);
            }
        }
    }

    // Each bank row gets [Copy] + [QR Code] pill buttons next to it; the
    // widgets are created once per row at runtime and reused afterwards.
    private Button[] ensureRowButtons(TextMeshProUGUI row)
    {
        // The layout changes below shift the row left by 110 each time they run, so the cache
        // return must come first to keep this once per row.
        Button[] existing;
        if (rowButtons.TryGetValue(row, out existing)) return existing;

        // free enough horizontal room by shifting the account text left, so
        // the two pill buttons have a lane without overlapping the number
        RectTransform rt = row.transform as RectTransform;
        rt.sizeDelta = new Vector2(400f, rt.sizeDelta.y);
        rt.anchoredPosition = new Vector2(rt.anchoredPosition.x - 110f, rt.anchoredPosition.y);
        row.textWrappingMode = TextWrappingModes.NoWrap;
        // long account lines overrun the button lanes at full size --
        // shrink-to-fit keeps the full account layout.
        row.enableAutoSizing = true;
        // The maximum is the current size, so auto-sizing only shrinks the text, down to 16.
        row.fontSizeMax = row.fontSize;
        row.fontSizeMin = 16f;

        // The buttons are siblings of the row under its parent, so their positions share the row's
        // coordinate space and sit at its vertical position.
        float cy = rt.anchoredPosition.y;
        Button[] btns = new Button[]
        {
            makeRowButton(row, "ButtonCopy", Lang.T("Copy"), UiPalette.Wood, new Vector2(146, cy), new Vector2(92, 34)),
            makeRowButton(row, "ButtonQr", Lang.T("QR Code"), UiPalette.Blue, new Vector2(262, cy), new Vector2(112, 34)),
        };
        rowButtons[row] = btns;
        return btns;
    }

    private static Button makeRowButton(TextMeshProUGUI row, string name, string label, Color color, Vector2 pos, Vector2 size)
    {
        // Parenting to the row's parent keeps the buttons outside the row, unaffected by its width
        // change and text auto-sizing.
        Image img = ScrCommon.NewImage(name, row.transform.parent, UiShapes.Round(), color, pos, size, true);
        // The image takes clicks for the Button, while the label below has raycasts off so clicks
        // pass through to the image.
        img.raycastTarget = true;
        Button b = img.gameObject.AddComponent<Button>();
        // No colour transition is used; a UiPressScale component is added to the same object
        // instead.
        b.transition = Selectable.Transition.None;
        img.gameObject.AddComponent<UiPressScale>();

        TextMeshProUGUI txt = ScrCommon.NewRect("Text", img.transform, Vector2.zero, size)
            .gameObject.AddComponent<TextMeshProUGUI>();
        // The label reuses the row's font and material so both match.
        txt.font = row.font;
        txt.fontSharedMaterial = row.fontSharedMaterial;
        txt.fontStyle = FontStyles.Bold;
        txt.fontSize = UiTypography.Size(UiTypography.Style.Chip);
        txt.color = Color.white;
        txt.alignment = TextAlignmentOptions.Center;
        txt.textWrappingMode = TextWrappingModes.NoWrap;
        txt.overflowMode = TextOverflowModes.Overflow;
        txt.raycastTarget = false;
        txt.text = label;
        txt.gameObject.AddComponent<UiTextRole>().style = UiTypography.Style.Chip;
        return b;
    }

    private void confirmSubmitBank(TMP_Dropdown dd, TMP_InputField name, TMP_InputField number, TMP_InputField price, string subAdmin)
    {
        // Name and number must be non-empty, though whitespace passes. The price must parse as a
        // positive int: "0" and "1,000" both fail and show the notice.
        if (string.IsNullOrEmpty(name.text) || string.IsNullOrEmpty(number.text) || !int.TryParse(price.text, out int priceValue) || priceValue <= 0)
        {
            StartCoroutine(notice(Lang.T("Please fill all fields!")));
            return;
        }
        // The parsed price is fixed now, but the bank choice and the name and number texts are
        // read only when the coroutine runs after confirmation.
        pendingSubmit = submitBank(dd, name, number, price, subAdmin, priceValue);
        txtYesNo.text = Lang.T("Confirm submit this top-up request?");
        panelYesNo.SetActive(true);
    }

    private IEnumerator submitBank(TMP_Dropdown dd, TMP_InputField name, TMP_InputField number, TMP_InputField price, string subAdmin, int priceValue)
    {
        // The bank is sent as its display text, not as the dropdown index.
        string bank = dd.options[dd.value].text;
        // Null becomes the literal NULL; "01" becomes N'01'.
        string sa = subAdmin == null ? "NULL" : ("N'" + subAdmin + "'");
        string sql = "EXECUTE dbo.P1Pay @UName = " + ConnectSv.Sql.Str(ConnectSv.Session.UName)
            + ", @PayType = 2, @Card = " + ConnectSv.Sql.Str(bank)
            + ", @Seri = " + ConnectSv.Sql.Str(name.text)
            + ", @Pin = " + ConnectSv.Sql.Str(number.text)
            + ", @Price = " + priceValue
            + ", @SubAdmin = " + sa
            + ", @ServerId = " + ScrSelectSv.SvValue;
        string result = null;
        yield return ConnectSv.Connect0.Exec1(sql, r => result = r);
        // Only the exact string "1" counts as success; a null or any other result shows the error.
        // Fields are cleared only on success, so the user can correct them.
        if (result == "1")
        {
            name.text = ""; number.text = ""; price.text = "";
            // Yielding the notice enumerator makes this coroutine wait until the notice finishes.
            yield return notice(Lang.T("Recorded. Please wait for approval."));
        }
        else yield return notice(Lang.T("Invalid information!"));
    }

    private void confirmSubmitCard()
    {
        // Only serial and PIN are checked; type and price always come from the dropdowns.
        if (string.IsNullOrEmpty(ipfSeri.text) || string.IsNullOrEmpty(ipfPin.text))
        {
            StartCoroutine(notice(Lang.T("Please fill all fields!")));
            return;
        }
        pendingSubmit = submitCard();
        txtYesNo.text = Lang.T("Confirm submit this top-up request?");
        panelYesNo.SetActive(true);
    }

    private IEnumerator submitCard()
    {
        string card = ddCardType.options[ddCardType.value].text;
        // E.g. dropdown index 2 gives 200000.
        int price = CardPrices[ddCardPrice.value];
        string sql = "EXECUTE dbo.P1Pay @UName = " + ConnectSv.Sql.Str(ConnectSv.Session.UName)
            + ", @PayType = 1, @Card = " + ConnectSv.Sql.Str(card)
            + ", @Seri = " + ConnectSv.Sql.Str(ipfSeri.text)
            + ", @Pin = " + ConnectSv.Sql.Str(ipfPin.text)
            + ", @Price = " + price
            + ", @SubAdmin = NULL"
            + ", @ServerId = " + ScrSelectSv.SvValue;
        string result = null;
        yield return ConnectSv.Connect0.Exec1(sql, r => result = r);
        if (result == "1")
        {
            ipfSeri.text = ""; ipfPin.text = "";
            yield return notice(Lang.T("Recorded. Please wait for approval."));
        }
        else yield return notice(Lang.T("Invalid information!"));
    }

    /// <summary>
    /// Every notice on this page uses the same panel and text with a 2-second duration.
    /// </summary>
    private IEnumerator notice(string s)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, s, 2.0f);
    }
}

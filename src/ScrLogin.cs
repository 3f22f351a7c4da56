using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ScrLogin : MonoBehaviour
{
    // Contact popup toggle (showContact). Off while false.
    private const bool AskContactEnabled = false;

    public GameObject panelLogin;
    public GameObject panelFogot;
    public GameObject panelRegister;
    public GameObject panelNotice;

    public TMP_InputField ipfUNameL;
    public TMP_InputField ipfPassL;
    public TMP_InputField ipfUNameR;
    public TMP_InputField ipfPassR;
    public TMP_InputField ipfPass2R;

    public Toggle tglRememberL;

    public Button btnLoginL;
    public Button btnRegisterL;
    public Button btnFogotL;
    public Button btnLoginF;
    public Button btnRegisterR;
    public Button btnLoginR;

    public TextMeshProUGUI txtNotice;

    // Language picker (English / Tiếng Việt).
    public TMP_Dropdown ddLanguage;

    // Eye icon on the login password field.
    public PasswordEyeToggle eyeToggleL;

    // Shown instead of the real password once one is remembered. The real
    // saved password is never written into the field, it only exists
    // internally (rememberedToken/Hash/Pass).
    private const string FakePassPlaceholder = "********";
    private bool usingRememberedPass;

    private string rememberedToken = "";
    private string rememberedHash = "";
    private string rememberedPassword = "";

    private bool hasRemembered =>
        rememberedToken != "" || rememberedHash != "" || rememberedPassword != "";

    void Start()
    {
        // Auto-copy typed text between the main field and its eye clone.
        UiInputMirror.Attach(ipfUNameL, ipfPassL, ipfUNameR, ipfPassR, ipfPass2R);

        // Enter submits the panel's filled field (see UiInputChain).
        UiInputChain.Link(btnLoginL, ipfUNameL, ipfPassL);
        UiInputChain.Link(btnRegisterR, ipfUNameR, ipfPassR, ipfPass2R);

        // Session expired from another place: say it here.
        if (ConnectSv.Session.Expired)
        {
            ConnectSv.Session.Expired = false;
            StartCoroutine(notice(Lang.T("Session expired, please login again!")));
        }

        ipfUNameL.text = PlayerPrefs.GetString("UName");

        // Restore remembered credentials so the tick persists across
        // sessions/scenes.
        rememberedToken = PlayerPrefs.GetString("RememberToken");
        // A saved token takes precedence: when one exists, "Pass" is not read at all, so only one
        // of token, hash or password is ever loaded.
        if (rememberedToken == "")
        {
            // "PassIsHash" set to 1 marks the stored "Pass" as a hash; any other value, including
            // a missing key, reads it as a plain password.
            if (PlayerPrefs.GetInt("PassIsHash") == 1)
                rememberedHash = PlayerPrefs.GetString("Pass");
            else
                rememberedPassword = PlayerPrefs.GetString("Pass");
        }
        if (hasRemembered)
        {
            usingRememberedPass = true;
            ipfPassL.SetTextWithoutNotify(FakePassPlaceholder);

            if (eyeToggleL != null)
                eyeToggleL.SetVisible(false);
        }
        // The tick is only restored when both a name and some remembered credential exist; a name
        // alone leaves it off.
        tglRememberL.isOn = ipfUNameL.text != "" && hasRemembered;

        // First focus in the password field swaps the placeholder
        // out for real input (with the eye shown again).
        ipfPassL.onSelect.AddListener(_ =>
        {
            // Runs on every focus, but only the first focus after the placeholder is shown clears
            // it; later focuses keep what the user typed.
            if (!usingRememberedPass)
                return;
            usingRememberedPass = false;
            ipfPassL.SetTextWithoutNotify("");
            if (eyeToggleL != null)
                eyeToggleL.SetVisible(true);
        });
        ipfPassL.onDeselect.AddListener(_ =>
        {
            // Puts the placeholder back only when the user left the field empty and credentials
            // are still held, so typed text is never overwritten.
            if (usingRememberedPass || !hasRemembered || ipfPassL.text != "")
                return;
            usingRememberedPass = true;
            ipfPassL.SetTextWithoutNotify(FakePassPlaceholder);
            if (eyeToggleL != null)
                eyeToggleL.SetVisible(false);
        });

        // Changing the account name drops the remembered credentials —
        // they belonged to the old name.
        ipfUNameL.onValueChanged.AddListener(newName =>
        {
            if (!hasRemembered)
                return;
            // Retyping the exact saved name keeps the credentials; any other value, even a partial
            // edit on the way back, drops them for good.
            if (newName == PlayerPrefs.GetString("UName"))
                return;
            forgetRemembered();
        });

        // Language picker.
        ddLanguage.SetValueWithoutNotify(Lang.IsVietnamese ? 1 : 0);
        ddLanguage.onValueChanged.AddListener(index =>
        {
            bool wantVietnamese = index == 1;
            // The scene is reloaded only on a real change, so setting the same language does
            // nothing.
            if (wantVietnamese == Lang.IsVietnamese)
                return;
            Lang.SetVietnamese(wantVietnamese);
            // Reloading the current scene rebuilds every text in the new language.
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        });

        btnFogotL.onClick.AddListener(() =>
        {
            panelLogin.SetActive(false);
            ScrCommon.ShowPanel(this, panelFogot);
        });

        btnRegisterL.onClick.AddListener(() =>
        {
            panelLogin.SetActive(false);
            ScrCommon.ShowPanel(this, panelRegister);
        });

        btnLoginL.onClick.AddListener(() =>
        {
            string uname = ipfUNameL.text.TrimEnd();
            string pass = ipfPassL.text.TrimEnd();

            if (uname == "" || (pass == "" && !hasRemembered))
            {
                StartCoroutine(notice(Lang.T("Login failed!")));
                StartCoroutine(ScrCommon.Shake(panelLogin.GetComponent<RectTransform>(), 12f, 0.35f));
                return;
            }
            // An empty password field with saved credentials also counts as using them, so
            // clearing the placeholder and pressing login still signs in with the remembered
            // token, hash or password.
            bool useSaved = usingRememberedPass || pass == "";
            string sendPass = useSaved ? rememberedPassword : pass;

            StartCoroutine(ConnectSv.Connect0.Login(uname, sendPass,
                useSaved ? rememberedToken : "", useSaved ? rememberedHash : "",
                tglRememberL.isOn, getReturn =>
            {
                if (getReturn == "0")  // Login failed.
                {
                    // A failed login with saved credentials means they are no longer accepted, so
                    // they are dropped from memory and from PlayerPrefs to avoid retrying them
                    // next start.
                    if (useSaved)
                    {
                        forgetRemembered();
                        clearSavedPass();
                        PlayerPrefs.Save();
                    }
                    StartCoroutine(notice(Lang.T("Login failed!")));
                    StartCoroutine(ScrCommon.Shake(panelLogin.GetComponent<RectTransform>(), 12f, 0.35f));
                }
                else if (getReturn == "429") // Login spam.
                    StartCoroutine(notice(Lang.T("Too many attempts, please wait a minute!")));
                else if (getReturn == "net") // No connection.
                    StartCoroutine(notice(Lang.T("Can't connect server!")));
                else if (getReturn == "2") // Account locked.
                    StartCoroutine(notice(Lang.T("Account is locked!")));
                else // Login success.
                {
                    ConnectSv.Session.UName = uname;
                    // Any older saved password or hash is removed on success; only a fresh token
                    // from the session is written back when remembering.
                    clearSavedPass();

                    if (tglRememberL.isOn)
                    {
                        PlayerPrefs.SetString("UName", uname);
                        // If the server returned no token, nothing is remembered for the password
                        // even with the tick on, so the next start needs the password again.
                        if (!string.IsNullOrEmpty(ConnectSv.Session.RememberToken))
                            PlayerPrefs.SetString("RememberToken", ConnectSv.Session.RememberToken);
                    }
                    else
                        PlayerPrefs.SetString("UName", "");

                    PlayerPrefs.Save();
                    SceneManager.LoadScene("SceneSelectSv");
                }
            }));
        });

        btnLoginF.onClick.AddListener(() =>
        {
            panelFogot.SetActive(false);
            panelLogin.SetActive(true);
        });

        btnLoginR.onClick.AddListener(() =>
        {
            panelRegister.SetActive(false);
            panelLogin.SetActive(true);
        });

        btnRegisterR.onClick.AddListener(() =>   // "SIGN UP"
        {
            string uname = ipfUNameR.text.TrimEnd();
            string pass = ipfPassR.text.TrimEnd();
            string pass2 = ipfPass2R.text.TrimEnd();

            // Mismatched or empty entries are rejected locally before any request is sent.
            if (pass != pass2 || uname == "" || pass == "" || pass2 == "")
            {
                StartCoroutine(notice(Lang.T("Register failed!")));
                StartCoroutine(ScrCommon.Shake(panelRegister.GetComponent<RectTransform>(), 12f, 0.35f));
                return;
            }

            StartCoroutine(ConnectSv.Connect0.Register(uname, pass, getReturn =>
            {
                if (getReturn == "1") // Register Success.
                {
                    // The new account replaces any remembered one, and the real new password is
                    // put in the login field so the user can sign in straight away.
                    forgetRemembered();
                    ipfUNameL.text = uname;
                    ipfPassL.text = pass;
                    panelRegister.SetActive(false);
                    panelLogin.SetActive(true);
                    StartCoroutine(notice(Lang.T("Registered!")));
                }
                else if (getReturn == "2") // Register failed.
                {
                    StartCoroutine(notice(Lang.T("This account name already exists!")));
                    StartCoroutine(ScrCommon.Shake(panelRegister.GetComponent<RectTransform>(), 12f, 0.35f));
                }
                else if (getReturn == "429") // Register spam.
                    StartCoroutine(notice(Lang.T("Too many attempts, please wait a minute!")));
                else if (getReturn == "net") // No connection.
                    StartCoroutine(notice(Lang.T("Can't connect server!")));
                else
                {
                    StartCoroutine(notice(Lang.T("Register failed!")));
                    StartCoroutine(ScrCommon.Shake(panelRegister.GetComponent<RectTransform>(), 12f, 0.35f));
                }
            }));
        });
    }

    /// <summary>
    /// Clears all three remembered values together, because hasRemembered is true while any one of
    /// them is set.
    /// </summary>
    private void forgetRemembered()
    {
        rememberedToken = rememberedHash = rememberedPassword = "";
        // The field is only reset when it still shows the placeholder; real typed input is left
        // alone.
        if (!usingRememberedPass)
            return;

        // Leave the fake placeholder and show real (empty) input.
        usingRememberedPass = false;
        ipfPassL.SetTextWithoutNotify("");
        if (eyeToggleL != null)
            eyeToggleL.SetVisible(true);
    }

    private static void clearSavedPass()
    {
        // Only PlayerPrefs is changed here; the caller decides when to call Save.
        PlayerPrefs.DeleteKey("RememberToken");
        PlayerPrefs.DeleteKey("Pass");
        PlayerPrefs.DeleteKey("PassIsHash");
    }

    IEnumerator notice(string notice)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2f);
    }

    // "Ask for contact" popup, skippable. Built by cloning the register
    // panel, so positions, sizes, colors and font size are inherited from it.
    // Email and phone fields, one Confirm button and one Skip button.
    private void showContact()
    {
        // The clone copies the register panel with its current layout, so changes to that panel's
        // children or names affect this popup.
        var panel = Instantiate(panelRegister, panelRegister.transform.parent);
        panel.name = "PanelContact";
        // Every text in the clone decided by code, not whatever the clone carries.
        foreach (var lt in panel.GetComponentsInChildren<LocalizedText>(true))
            DestroyImmediate(lt);
        foreach (var c in panel.GetComponentsInChildren<UiInputChain>(true))
            DestroyImmediate(c);
        // Place the clone at the notice panel's position in the hierarchy.
        if (panelNotice.transform.parent == panel.transform.parent)
            panel.transform.SetSiblingIndex(panelNotice.transform.GetSiblingIndex());

        Transform t = panel.transform;
        t.Find("Title").GetComponent<TextMeshProUGUI>().text = Lang.T("Account security");

        var ipfEmail = t.Find("InputFieldUNameR").GetComponent<TMP_InputField>();
        var ipfPhone = t.Find("InputFieldPassR").GetComponent<TMP_InputField>();
        // Drop the eye button from the second field.
        DestroyImmediate(t.Find("InputFieldPassR/BtnEyeR").gameObject);

        contactField(ipfEmail, Lang.T("Email"),
            TMP_InputField.ContentType.EmailAddress, TouchScreenKeyboardType.EmailAddress, 100);
        contactField(ipfPhone, Lang.T("Phone number"),
            TMP_InputField.ContentType.Standard, TouchScreenKeyboardType.PhonePad, 20);
        UiInputMirror.Attach(ipfEmail, ipfPhone);

        // The confirm row only makes sense for passwords; email and phone
        // are independent, so it is hidden.
        var row2 = (RectTransform)t.Find("InputFieldPass2R");
        row2.gameObject.SetActive(false);

        // An info text in place of the hidden row, sized to the row's width
        // so the text can wrap.
        var title = t.Find("Title").gameObject;
        TextMeshProUGUI info = Instantiate(title, t).GetComponent<TextMeshProUGUI>();
        info.rectTransform.anchoredPosition = row2.anchoredPosition;
        info.rectTransform.sizeDelta = new Vector2(row2.sizeDelta.x, row2.sizeDelta.y * 1.6f);
        info.fontSize = 22f;
        info.enableAutoSizing = false;
        info.textWrappingMode = TMPro.TextWrappingModes.Normal;
        info.text = Lang.T("Add your Email or Phone number to recover your password later.");

        // The clone's submit button becomes Confirm on the right; a copy of it
        // becomes Skip on the left, both at the same size.
        var oldConfirm = t.Find("ButtonRegisterR").GetComponent<Button>();
        Button skip = Instantiate(oldConfirm.gameObject, t).GetComponent<Button>();
        var rConfirm = (RectTransform)oldConfirm.transform;
        var rSkip = (RectTransform)skip.transform;
        // Example: with a 300 wide button each becomes 288 wide and moves 156 sideways, leaving a
        // 24 gap between them.
        float w = rConfirm.sizeDelta.x;   // the panel's original single-button width
        var btnSize = new Vector2(w * 0.96f, rConfirm.sizeDelta.y);
        rSkip.sizeDelta = rConfirm.sizeDelta = btnSize;
        rSkip.anchoredPosition = rConfirm.anchoredPosition - new Vector2(w * 0.52f, 0f);
        rConfirm.anchoredPosition += new Vector2(w * 0.52f, 0f);
        oldConfirm.GetComponentInChildren<TextMeshProUGUI>().text = Lang.T("Confirm");
        skip.GetComponentInChildren<TextMeshProUGUI>().text = Lang.T("Skip");
        // Skip takes the login button's image sprite and type.
        skip.image.sprite = btnLoginL.image.sprite;
        skip.image.type = btnLoginL.image.type;

        var oldClose = t.Find("ButtonClose").GetComponent<Button>();
        // Strip listeners inherited from the register panel clone.
        foreach (var b in new[] { oldConfirm, skip, oldClose })
            b.onClick.RemoveAllListeners();
        skip.onClick.AddListener(() => SceneManager.LoadScene("SceneSelectSv"));
        oldClose.onClick.AddListener(() => SceneManager.LoadScene("SceneSelectSv"));
        oldConfirm.onClick.AddListener(() =>   // the clone's own "SIGN UP" button
            StartCoroutine(ScrCommon.Guarded(this, saveContact(panel, ipfEmail.text, ipfPhone.text))));
        // Enter = Confirm, the clone's own button.
        UiInputChain.Link(oldConfirm, ipfEmail, ipfPhone);

        // Login panel out, contact panel in.
        panelLogin.SetActive(false);
        panel.SetActive(true);
    }

    private static void contactField(TMP_InputField f, string placeholder,
        TMP_InputField.ContentType type, TouchScreenKeyboardType keyboard, int limit)
    {
        // The text is cleared before the content type changes so leftover register input is not
        // kept in the new field.
        f.SetTextWithoutNotify("");
        f.contentType = type;
        f.keyboardType = keyboard;
        f.characterLimit = limit;
        f.ForceLabelUpdate();
        if (f.placeholder is TMP_Text ph)
            ph.text = placeholder;
    }

    private IEnumerator saveContact(GameObject panel, string email, string phone)
    {
        string res = null;
        yield return ConnectSv.Connect0.SaveContact(email, phone, r => res = r);
        // Both "1" and "2" continue to server selection; any other result keeps the popup open
        // with a message.
        if (res == "1" || res == "2")   // "2" = already had contact details
        {
            SceneManager.LoadScene("SceneSelectSv");
            yield break;
        }
        string msg = res == "0" ? Lang.T("Enter Email or Phone number!") :
            res == "3" ? Lang.T("Invalid Email!") :
            res == "4" ? Lang.T("Invalid phone number!") :
            res == "429" ? Lang.T("Too many attempts, please wait a minute!") :
            res == "net" ? Lang.T("Can't connect server!") : Lang.T("Error!");
        StartCoroutine(notice(msg));
        StartCoroutine(ScrCommon.Shake(panel.GetComponent<RectTransform>(), 12f, 0.35f));
    }
}

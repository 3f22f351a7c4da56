using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.Collections;

/// Cài đặt + Tài khoản (Mobile 2026).
///   - Âm nhạc/Hiệu ứng: slider volume + icon mute (toggle mute, nhớ giá trị trước).
///   - Ngôn ngữ: EN/VI (Lang.SetVietnamese + reload scene).
///   - Mã code nhận thưởng: EXECUTE dbo.P1Code (getReturn 1=đã nhận, 2=đã dùng).
///   - Đăng xuất: Logout + Clear session → SceneLogin.
///   - Tên lấy từ session login; hiện phiên bản.
public class ScrSetting : MonoBehaviour
{
    // ===== Panel Nhạc/Âm thanh =====
    [Header("Nhac/Am thanh")]
    public Slider sldMusic;
    public Slider sldSound;
    public TextMeshProUGUI txtMusic;
    public TextMeshProUGUI txtSound;
    public Button btnMusicIcon;
    public Button btnSoundIcon;
    public GameObject imgMusicMute;
    public GameObject imgSoundMute;

    // ===== Panel Ngôn ngữ (EN/VI) =====
    [Header("Ngon ngu")]
    public Button btnLangEn;
    public Button btnLangVi;
    public GameObject panelLangEnOn;
    public GameObject panelLangViOn;

    // ===== Tab Hỗ trợ: Mã code =====
    [Header("Ma code / Tai khoan")]
    public Button btnCode;
    public TMP_InputField ipfCode;
    public Button btnLogout;

    // ===== Header Tài khoản (tên) + Phiên bản =====
    [Header("Tai khoan header")]
    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtVersion;
    public TextMeshProUGUI txtNotice;
    public GameObject panelNotice;

    string getReturn = "0";
    float musicBeforeMute = 1f, soundBeforeMute = 1f;

    void Start()
    {
        UiInputMirror.Attach(ipfCode);

        bindVolume(sldMusic, txtMusic, btnMusicIcon, imgMusicMute, GameAudio.MusicVolume,
            GameAudio.SetMusicVolume, () => musicBeforeMute, v => musicBeforeMute = v);
        bindVolume(sldSound, txtSound, btnSoundIcon, imgSoundMute, GameAudio.SoundVolume,
            GameAudio.SetSoundVolume, () => soundBeforeMute, v => soundBeforeMute = v);

        btnCode.onClick.AddListener(() =>
        {
            // An empty code sends no request.
            if (ipfCode.text != "") StartCoroutine(ScrCommon.Guarded(this, redeemCode()));
        });
        btnLogout.onClick.AddListener(() => logout());

        showLanguage();
        btnLangEn.onClick.AddListener(() => setLanguage(false));
        btnLangVi.onClick.AddListener(() => setLanguage(true));

        if (txtName != null)
            txtName.text = string.IsNullOrEmpty(ConnectSv.Session.UName) ? "-" : ConnectSv.Session.UName;
        if (txtVersion != null) txtVersion.text = string.Format(Lang.T("Version {0}"), "26.11.04");
    }

    // Slider volume + icon mute (mặc định volume đang lưu; bấm icon toggle mute,
    // nhớ giá trị cũ để bật lại).
    void bindVolume(Slider slider, TextMeshProUGUI label, Button icon, GameObject mute,
        float initial, System.Action<float> apply, System.Func<float> getBefore, System.Action<float> setBefore)
    {
        // Only an audible starting level is remembered; at 0 the remembered value stays at its
        // default of 1, so unmuting gives 100%.
        if (initial > 0f) setBefore(initial);   // icon bấm lên = mute/untoggle nhớ đúng giá trị
        // Sets the start value without firing onValueChanged, so opening the screen does not call
        // apply.
        slider.SetValueWithoutNotify(initial);
        refreshVolume(label, mute, initial);
        slider.onValueChanged.AddListener(v =>
        {
            apply(v);
            // Dragging to 0 keeps the last level above 0, so the icon can restore it.
            if (v > 0f) setBefore(v);
            refreshVolume(label, mute, v);
        });
        icon.onClick.AddListener(() =>
        {
            // value AddListener xử lý giao diện + lưu qua apply
            slider.value = slider.value > 0f ? 0f : Mathf.Max(getBefore(), 0.1f);
        });
    }

    void refreshVolume(TextMeshProUGUI label, GameObject mute, float v)
    {
        // Rounds to a whole percent, e.g. 0.456 shows "46%".
        label.text = Mathf.RoundToInt(v * 100f) + "%";
        mute.SetActive(v <= 0f);
    }

    void showLanguage()
    {
        panelLangEnOn.SetActive(!Lang.IsVietnamese);
        panelLangViOn.SetActive(Lang.IsVietnamese);
    }

    void setLanguage(bool wantVietnamese)
    {
        // Picking the current language does nothing, so the scene is not reloaded for no change.
        if (wantVietnamese == Lang.IsVietnamese) return;
        Lang.SetVietnamese(wantVietnamese);
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);   // reload để mọi label áp ngôn ngữ mới
    }

    IEnumerator redeemCode()
    {
        yield return ConnectSv.Connect.Exec1("EXECUTE dbo.P1Code @Code = " + ConnectSv.Sql.Str(ipfCode.text), r => getReturn = r);
        if (getReturn == "2") StartCoroutine(notice(Lang.T("Previously used code!")));
        else if (getReturn == "1") StartCoroutine(notice(Lang.T("Received")));
        else StartCoroutine(notice(Lang.T("Failed!")));
    }

    public void logout()
    {
        // The server logout runs only when a token exists, and it starts before the session is
        // cleared.
        if (!string.IsNullOrEmpty(ConnectSv.Session.Token)) StartCoroutine(ConnectSv.Connect.Logout());
        ConnectSv.Session.Clear();
        ScrSelectSv.SvValue = 0;
        if (AudioPlayerManager.bgAudio2 != null) AudioPlayerManager.bgAudio2.Stop();
        // Menu music restarts unless the "music" pref is 1.
        if (PlayerPrefs.GetInt("music") != 1 && AudioPlayerManager.bgAudio != null) AudioPlayerManager.bgAudio.Play();
        ScrMain.ResetSingleton();
        SceneManager.LoadScene("SceneLogin");
    }

    IEnumerator notice(string notice)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2f);
    }
}

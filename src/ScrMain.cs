/*
 * Runs the persistent main-screen canvas of the game. The first instance survives scene loads,
 * shows its gameplay panel only while SceneMain is loaded, and reloads player data by running
 * stored procedures through the Connect coroutines. Backend rows go through ApplyMainRow into
 * static fields (level, currencies, caps, VIP and shop quotes) that other code reads. applyMainUi
 * and applyBarText then push those fields into the HUD text, the slider and the notice badges.
 * Static flags such as needReload, needReloadNinjaBar, NeedReloadMail and NeedReloadMission ask
 * for refreshes, which Update or the 30-second polling loop carry out.
 */
using System.Collections;
using System.Data;
using ConnectSv;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Only one instance is kept. Later copies disable and destroy themselves in Awake, and the static
/// members reach the surviving copy through instance.
/// </summary>
public class ScrMain : MonoBehaviour {
    public Image bgDay;
    public Sprite spNight;
    /// <summary>
    /// Start copies this from bgDay's scene sprite, so the day artwork can be put back after
    /// spNight has been shown.
    /// </summary>
    private Sprite spDay;

    void applyDayNight() {
        // The spDay check matters because OnSceneLoaded can call this before Start has captured
        // the day sprite; without it that call would assign null.
        if (bgDay == null || spDay == null) return;
        // The hour comes from UTC shifted by seven hours, not from the device's local clock, so
        // the switch does not depend on the device's time zone.
        System.DateTime now = System.DateTime.UtcNow.AddHours(7);
        int h = now.Hour;
        // Night covers hours 18 through 5. For example, h=5 gives night, h=6 gives day and h=18
        // gives night. If spNight is unassigned, the day sprite stays.
        Sprite want = (h >= 18 || h < 6) && spNight != null ? spNight : spDay;
        if (bgDay.sprite != want) bgDay.sprite = want;
    }

    void Start() {
        // ResetSingleton later destroys this whole object through canvasMain.
        canvasMain = gameObject;
        // The polling loop runs for the life of the persistent object. The direct checkBroadcast
        // call makes the first ticker fetch happen without waiting 30 seconds.
        StartCoroutine(mailReloadTimer());
        StartCoroutine(checkBroadcast());
        ChatClient.StartIfNeeded();
        if (AudioPlayerManager.bgAudio != null) AudioPlayerManager.bgAudio.Stop();
        // bgAudio2 plays unless the stored "music" preference equals 1. A missing key reads as 0,
        // so the music plays.
        if (PlayerPrefs.GetInt("music") != 1 && AudioPlayerManager.bgAudio2 != null)
            AudioPlayerManager.bgAudio2.Play();

        // This must come before applyDayNight, which otherwise returns early because spDay is
        // null.
        if (bgDay != null) spDay = bgDay.sprite;
        applyDayNight();
        // InvokeRepeating looks the method up by its string name, so renaming applyDayNight would
        // silently stop the minute-by-minute re-check.
        InvokeRepeating("applyDayNight", 60, 60);
        if (panelEventCatcher != null) {
            // A tap on the catcher behind the event panel closes the notice. The catcher stays
            // hidden until OpenPanelNotice shows it.
            panelEventCatcher.GetComponent<Button>().onClick.AddListener(delegate { ClosePanelNotice(); });
            panelEventCatcher.SetActive(false);
        }

        // Each house button starts house(n), which shows that house's Enter button for a limited
        // time.
        btnHouse1.onClick.AddListener(delegate { StartCoroutine(house(1)); });
        btnHouse2.onClick.AddListener(delegate { StartCoroutine(house(2)); });
        btnHouse3.onClick.AddListener(delegate { StartCoroutine(house(3)); });
        btnHouse4.onClick.AddListener(delegate { StartCoroutine(house(4)); });
        btnHouse5.onClick.AddListener(delegate { StartCoroutine(house(5)); });

        // The Enter buttons behave differently: 1 and 3 load scenes, 2 opens panelHouse2, and 4
        // and 5 claim energy and BP from the server.
        btnEnter1.GetComponent<Button>().onClick.AddListener(delegate {
            SceneManager.LoadScene("SceneHouse1");
        });
        btnEnter2.GetComponent<Button>().onClick.AddListener(delegate {
            panelHouse2.SetActive(true);
        });
        btnClosePanel2.onClick.AddListener(delegate {
            panelHouse2.SetActive(false);
        });

        // All three stone close buttons and btnClosePanel3 do the same thing: they hide
        // panelHouse3.
        btnClosePanel3Stone1.onClick.AddListener(delegate { panelHouse3.SetActive(false); });
        btnClosePanel3Stone2.onClick.AddListener(delegate { panelHouse3.SetActive(false); });
        btnClosePanel3Stone3.onClick.AddListener(delegate { panelHouse3.SetActive(false); });
        btnEnter3.GetComponent<Button>().onClick.AddListener(delegate {
            SceneManager.LoadScene("SceneStone");
        });

        btnClosePanel3.onClick.AddListener(delegate {
            panelHouse3.SetActive(false);
        });

        btnEnter4.GetComponent<Button>().onClick.AddListener(delegate {
            StartCoroutine(getEnergy());
        });
        btnEnter5.GetComponent<Button>().onClick.AddListener(delegate {
            StartCoroutine(getBP());
        });

        btnScratch.onClick.AddListener(delegate { SceneManager.LoadScene("SceneScratch"); });
        btnGiftDay.onClick.AddListener(delegate {
            SceneManager.LoadScene("SceneGiftDay");
        });
        btnLegendary.onClick.AddListener(delegate {
            SceneManager.LoadScene("SceneLegendary");
        });
        btnAccount.onClick.AddListener(delegate {
            SceneManager.LoadScene("SceneRecharge");
        });

        // The scene's original bar sprites are saved before any team data arrives. applyTeamUi
        // restores empty slots from these arrays, so this must run before initMain.
        defaultNinjaBarSprite = new Sprite[imgNinjaBar.Length];
        for (int i = 0; i < imgNinjaBar.Length; i++)
            defaultNinjaBarSprite[i] = imgNinjaBar[i].sprite;
        defaultNinjaBarBorderSprite = new Sprite[imgNinjaBarBorder.Length];
        for (int i = 0; i < imgNinjaBarBorder.Length; i++)
            defaultNinjaBarBorderSprite[i] = imgNinjaBarBorder[i].sprite;
        // The bar is laid out once, before data loads. Later team refreshes change only sprites
        // and colors, not positions.
        layoutNinjaBar();
        // The first load uses the combined P4MainLoad call. OnSceneLoaded skips its own loadData
        // on this first visit.
        StartCoroutine(initMain());
    }

    // Lays the bottom-bar cards out at a fixed spacing around one common center,
    // moving the artwork together with its frame and lock overlays.
    void layoutNinjaBar() {
        // With no cards there is nothing to lay out, and returning here avoids indexing element 0
        // below.
        int n = imgNinjaBar.Length;
        if (n == 0) return;
        const float spacing = 104f;
        RectTransform barRect = (RectTransform)imgNinjaBar[0].transform.parent;
        // Use one common center so the measured spacing and applied centers match.
        float firstX0 = imgNinjaBar[0].rectTransform.anchoredPosition.x;
        float lastX0 = imgNinjaBar[n - 1].rectTransform.anchoredPosition.x;
        // The current average gap is measured from the first and last cards. With a single card it
        // is taken to equal spacing, so the parent width does not change.
        float originalSpacing = n > 1 ? (lastX0 - firstX0) / (n - 1) : spacing;
        // Example: five cards at x=0 and x=400 give originalSpacing 100 and center 200. The new
        // positions become 0, 104, 200, 304 and 408 (see the next comment), and the parent grows
        // by (104-100)*4 = 16.
        float center = (firstX0 + lastX0) * 0.5f;
        for (int i = 0; i < n; i++) {
            // The cards spread symmetrically around center. With n=5 the offsets are -2, -1, 0, 1
            // and 2 times spacing, so index 2 sits exactly on center.
            float x = center + (i - (n - 1) * 0.5f) * spacing;
            RectTransform avatar = imgNinjaBar[i].rectTransform;
            UiNinjaCard.Fit(imgNinjaBar[i], 88f, 1f);
            avatar.anchoredPosition = new Vector2(x, avatar.anchoredPosition.y);
            // The border and lock arrays may be shorter than the artwork array. Only the indices
            // that exist are moved.
            if (i < imgNinjaBarBorder.Length) {
                RectTransform frame = imgNinjaBarBorder[i].rectTransform;
                frame.sizeDelta = Vector2.one * 96f;
                frame.anchoredPosition = new Vector2(x, frame.anchoredPosition.y);
            }
            if (imgNinjaBarLock != null && i < imgNinjaBarLock.Length && imgNinjaBarLock[i] != null) {
                RectTransform lock_ = imgNinjaBarLock[i].transform as RectTransform;
                lock_.anchoredPosition = new Vector2(x, lock_.anchoredPosition.y);
            }
        }
        // Resize the parent by the change in total spacing.
        barRect.sizeDelta = new Vector2(barRect.sizeDelta.x + (spacing - originalSpacing) * (n - 1),
                                        barRect.sizeDelta.y);
    }

    IEnumerator initMain() {
        DataSet ds = null;
        // One call returns three tables: the main row, the slot unlock levels and the team. They
        // are read at indices 0, 1 and 2.
        yield return StartCoroutine(Connect.Exec4(
            "EXECUTE dbo.P4MainLoad",
            delegate (DataSet v) { ds = v; }));
        // A missing result or fewer than three tables leaves the screen unfilled. This coroutine
        // does not retry.
        if (ds == null || ds.Tables.Count < 3) yield break;
        drMain = ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        if (drMain == null) yield break;
        ApplyMainRow(drMain);
        // checkNotice is true here, so the first load may open or close the event notice. Later
        // loadData calls pass false by default.
        applyMainUi(true);
        // slotUnlockLv is static, so the unlock levels are read only once per process, whichever
        // load path fills them first.
        if (slotUnlockLv == null) applySlotUnlock(ds.Tables[1]);
        applyTeamUi(ds.Tables[2]);
        yield return StartCoroutine(recheckMissionNotice());
    }

    IEnumerator recheckMissionNotice() {
        // The flag is forced on so checkMissionNotice queries even when an earlier check has
        // already cleared it.
        NeedReloadMission = true;
        yield return StartCoroutine(checkMissionNotice());
    }

    IEnumerator loadNinjaBar() {
        DataTable dtTeam = null;
        // Only the team table is fetched. Update runs this when another part of the code sets
        // needReloadNinjaBar.
        yield return StartCoroutine(Connect.Exec3(
            "EXECUTE dbo.P3Team",
            delegate (DataTable v) { dtTeam = v; }));

        if (dtTeam == null) yield break;
        applyTeamUi(dtTeam);
    }

    void applyTeamUi(DataTable dtTeam) {
        // Bar index i shows team slot i+1. The rows are searched linearly, and the first row with
        // a matching Slot wins. A Slot value that is not an integer makes int.Parse throw.
        for (int i = 0; i < imgNinjaBar.Length; i++) {
            int slot = i + 1;
            DataRow row = null;
            foreach (DataRow r in dtTeam.Rows) {
                if (int.Parse(r["Slot"].ToString()) == slot) {
                    row = r;
                    break;
                }
            }

            // A lock overlay shows for every slot above unlockedSlots. For example, with
            // unlockedSlots=3, slots 4 and up are locked.
            if (imgNinjaBarLock != null && i < imgNinjaBarLock.Length && imgNinjaBarLock[i] != null)
                imgNinjaBarLock[i].SetActive(slot > unlockedSlots);

            if (row != null && row["NinjaId"] != System.DBNull.Value) {
                // The artwork path gains a head subfolder. For example, "ninja/x" loads from
                // "Images/ninja/head/x".
                string imgName = row["NinjaImg"].ToString().Replace("ninja/", "ninja/head/");
                imgNinjaBar[i].sprite = ScrCommon.LoadSprite("Images/" + imgName);

                // Star is parsed strictly and is required. Tier and Lv are optional columns; when
                // absent or null they default to 0 and -1.
                int star = int.Parse(row["Star"].ToString());
                int tierRow = 0;
                if (row.Table.Columns.Contains("Tier") && row["Tier"] != System.DBNull.Value)
                    int.TryParse(row["Tier"].ToString(), out tierRow);
                // The color is reset to white because an empty slot leaves the frame with a grey
                // translucent tint, and a reused slot would keep it.
                imgNinjaBarBorder[i].color = Color.white;
                UiCardSparks.ApplyFrame(imgNinjaBar[i], star, tierRow, false, imgNinjaBarBorder[i], true);
                int lvRow = -1;
                if (row.Table.Columns.Contains("Lv") && row["Lv"] != System.DBNull.Value)
                    int.TryParse(row["Lv"].ToString(), out lvRow);
                // When the Lv column is absent, the badge gets the same -1 that the empty-slot
                // branch passes.
                UiNinjaCard.LvBadge(imgNinjaBar[i], lvRow, imgNinjaBarBorder[i]);
            } else {
                // An empty slot gets the scene's original artwork and the FrameSprite(1,0) frame,
                // or the original frame if that returns null. It is tinted grey and has its sparks
                // and stars cleared.
                imgNinjaBar[i].sprite = defaultNinjaBarSprite[i];
                Sprite blank = UiNinjaCard.FrameSprite(1, 0);
                imgNinjaBarBorder[i].sprite = blank != null ? blank : defaultNinjaBarBorderSprite[i];
                imgNinjaBarBorder[i].color = new Color(0.7f, 0.7f, 0.7f, 0.8f);
                UiNinjaCard.LvBadge(imgNinjaBar[i], -1, imgNinjaBarBorder[i]);
                UiCardSparks.ApplyFrame(imgNinjaBar[i], 0, 0, false, null, true);
                UiCardSparks.HideStars(imgNinjaBarBorder[i].transform);
            }

            int slotCaptured = slot;
            // Listeners are removed first because this runs on every team reload. Otherwise each
            // reload would stack another scene-load handler on the button.
            btnNinjaBar[i].onClick.RemoveAllListeners();
            btnNinjaBar[i].onClick.AddListener(delegate {
                // ScrTeam receives the 1-based slot number, not the array index.
                ScrTeam.InitialSlot = slotCaptured;
                SceneManager.LoadScene("SceneTeam");
            });
        }
    }

    void Update() {
        // Other code sets the static flag; the refresh happens here on the next frame. The flag is
        // cleared first, so a request that arrives during the refresh is not lost.
        if (needReload) {
            needReload = false;
            sliderEx.value = flPercent;
            applyBarText();
        }

        // The flag is cleared before the request starts. If it is set again while the request is
        // running, another load starts on a later frame.
        if (needReloadNinjaBar) {
            needReloadNinjaBar = false;
            StartCoroutine(loadNinjaBar());
        }
    }

    IEnumerator mailReloadTimer() {
        WaitForSeconds wait = new WaitForSeconds(30f);
        // forcedAt tracks the last forced mail recheck, which happens every 300 seconds.
        float forcedAt = Time.unscaledTime;
        while (true) {
            yield return wait;
            bool onMain = panelMainContent != null && panelMainContent.activeInHierarchy;
            // A ping is sent when no request has gone out for 30 seconds while the main panel is
            // visible, or 60 seconds elsewhere. For example, on another scene with the last
            // request 45 seconds ago, no ping is sent.
            if (Time.unscaledTime - ConnectSv.Notify.LastRequestAt > (onMain ? 30f : 60f))
                yield return ConnectSv.Connect.Ping();
            // Changes reported by Notify only set flags here. The matching checks run later,
            // below, when the main panel is visible.
            if (ConnectSv.Notify.TakeChanged())
                NeedReloadMail = true;
            if (ConnectSv.Notify.TakeBroadcastChanged())
                needReloadBroadcast = true;
            // Mail is rechecked every 300 seconds even when Notify reports nothing.
            if (Time.unscaledTime - forcedAt > 300f) {
                NeedReloadMail = true;
                forcedAt = Time.unscaledTime;
            }
            // While another scene is showing, the flags stay set until the main panel is visible
            // again on a later tick.
            if (onMain) {
                StartCoroutine(checkBroadcast());
                StartCoroutine(checkMailNotice());
            }
        }
    }

    private int lastBroadcastId = 0;
    /// <summary>
    /// This starts true so the first call from Start fetches broadcasts.
    /// </summary>
    private bool needReloadBroadcast = true;
    /// <summary>
    /// This guard stops overlapping fetches when Start and the polling loop both call
    /// checkBroadcast.
    /// </summary>
    private bool checkingBroadcast = false;
    public TMP_FontAsset fontTicker;
    public UnityEngine.Sprite spriteTicker;
    private UiBroadcastTicker ticker;

    IEnumerator checkBroadcast() {
        if (!needReloadBroadcast || checkingBroadcast) yield break;
        if (panelMainContent == null) yield break;
        checkingBroadcast = true;

        DataTable dt = null;
        yield return StartCoroutine(Connect.Exec3(
            "EXECUTE dbo.P4BroadcastNotice @LastId=" + lastBroadcastId,
            delegate (DataTable v) { dt = v; }));
        // The busy flag is cleared before the null check, so a failed request still allows a
        // retry. needReloadBroadcast stays true in that case, so the next tick tries again.
        checkingBroadcast = false;
        if (dt == null) yield break;
        needReloadBroadcast = false;
        // An empty result still clears needReloadBroadcast. Nothing is fetched again until Notify
        // reports a broadcast change.
        if (dt.Rows.Count == 0) yield break;

        // The ticker is created only once broadcast rows arrive. It sits under the main content,
        // anchored at (0, 344), with a size of 720 by 32.
        if (ticker == null)
            ticker = UiBroadcastTicker.Create(panelMainContent.transform, fontTicker, spriteTicker,
                new Vector2(0f, 344f), new Vector2(720f, 32f));
        foreach (DataRow dr in dt.Rows) {
            int id = System.Convert.ToInt32(dr["Id"]);
            if (id > lastBroadcastId) lastBroadcastId = id;
            // The noparse wrapper makes TextMeshPro show any rich-text tags in the broadcast text
            // literally instead of applying them.
            ticker.Enqueue("<noparse>" + System.Convert.ToString(dr["Text"]) + "</noparse>");
        }
    }

    private bool checkingMail = false;
    IEnumerator checkMailNotice() {
        // This follows the same pattern as checkBroadcast. It needs both the reload flag and the
        // badge object, and a busy flag prevents overlapping queries.
        if (!NeedReloadMail || checkingMail) yield break;
        if (imageNoticeGift == null) yield break;
        checkingMail = true;
        string result = null;
        yield return StartCoroutine(Connect.Exec1(
            "EXECUTE dbo.P1MailHasGift",
            delegate (string v) { result = v; }));
        checkingMail = false;
        if (result == null) yield break;
        // Only the exact string "1" shows the gift badge; any other non-null reply hides it.
        imageNoticeGift.SetActive(result == "1");
        // The flag is cleared only after a non-null reply, so a failed query is retried on the
        // next poll.
        NeedReloadMail = false;
    }

    System.Collections.IEnumerator checkMissionNotice() {
        // This mirrors checkMailNotice for the mission badge. recheckMissionNotice sets the flag
        // before calling it.
        if (!NeedReloadMission || checkingMission) yield break;
        if (imageNoticeMission == null) yield break;
        checkingMission = true;
        string result = null;
        yield return StartCoroutine(Connect.Exec1(
            "EXECUTE dbo.P1MissionHasReward",
            delegate (string v) { result = v; }));
        checkingMission = false;
        if (result == null) yield break;
        imageNoticeMission.SetActive(result == "1");
        NeedReloadMission = false;
    }

    // Shared formatter for the main-row currency/caps used by every scene's HUD.
    public static void ApplyMainRow(DataRow dr) {
        // A failed TryParse leaves the field at 0, so a non-numeric Lv shows as level 0 in flLv.
        // strLv still holds the raw text.
        float.TryParse(dr["Lv"].ToString(), out flLv);
        float.TryParse(dr["LvExp"].ToString(), out flEx);
        float.TryParse(dr["LvFullExp"].ToString(), out flFullEx);
        // Example: LvExp 250 and LvFullExp 1000 give 0.25 and strEx "25%". When LvFullExp is 0 or
        // missing, the bar is full and the text is the translated "MAX".
        flPercent = flFullEx > 0 ? flEx / flFullEx : 1f;
        strLv = dr["Lv"].ToString();
        strEx = flFullEx > 0 ? Mathf.FloorToInt(flPercent * 100) + "%" : Lang.T("MAX");
        strGold = dr["Gold"].ToString();
        strDiamond = dr["Diamond"].ToString();
        strEnergy = dr["Energy"].ToString();
        strBP = dr["BP"].ToString();
        // The caps change only when their columns exist. Rows without them keep the previous caps.
        if (dr.Table.Columns.Contains("EnergyCap"))
            int.TryParse(dr["EnergyCap"].ToString(), out energyCap);
        if (dr.Table.Columns.Contains("BpCap"))
            int.TryParse(dr["BpCap"].ToString(), out bpCap);
        // UnlockedSlots is a required column. A non-numeric value becomes 0, which makes
        // applyTeamUi lock every slot.
        int.TryParse(dr["UnlockedSlots"].ToString(), out unlockedSlots);
        ApplyVipRow(dr);
    }

    // Copies the VIP, auto-skip and shop purchase fields of a P2Main-shaped row
    // onto the static state; rows without a Vip column are ignored.
    public static void ApplyVipRow(DataRow dr) {
        if (!dr.Table.Columns.Contains("Vip")) return;
        // Each optional column that is absent leaves its static field unchanged from the last row
        // that had it.
        int.TryParse(dr["Vip"].ToString(), out vip);
        if (dr.Table.Columns.Contains("VipExp"))
            long.TryParse(dr["VipExp"].ToString(), out vipExp);
        // A null NextVipPoint keeps the previous value instead of resetting it to 0.
        if (dr.Table.Columns.Contains("NextVipPoint") && dr["NextVipPoint"] != System.DBNull.Value)
            int.TryParse(dr["NextVipPoint"].ToString(), out nextVipPoint);
        string a = dr.Table.Columns.Contains("AutoSkip") ? dr["AutoSkip"].ToString() : "";
        // Auto-skip is true only for "1", "True" or "true". A missing column sets it to false.
        autoSkip = a == "1" || a == "True" || a == "true";
        if (dr.Table.Columns.Contains("SushiBoughtToday"))
            int.TryParse(dr["SushiBoughtToday"].ToString(), out sushiBoughtToday);
        if (dr.Table.Columns.Contains("SushiMaxToday"))
            int.TryParse(dr["SushiMaxToday"].ToString(), out sushiMaxToday);
        if (dr.Table.Columns.Contains("SushiPrice"))
            int.TryParse(dr["SushiPrice"].ToString(), out sushiPrice);
        if (dr.Table.Columns.Contains("BpBoughtToday"))
            int.TryParse(dr["BpBoughtToday"].ToString(), out bpBoughtToday);
        if (dr.Table.Columns.Contains("BpMaxToday"))
            int.TryParse(dr["BpMaxToday"].ToString(), out bpMaxToday);
        if (dr.Table.Columns.Contains("BpPrice"))
            int.TryParse(dr["BpPrice"].ToString(), out bpPrice);
    }

    IEnumerator loadData(bool checkNotice = false) {
        // P2Main returns only the main row. Unlike initMain, this does not refresh the team bar;
        // needReloadNinjaBar does that.
        yield return StartCoroutine(Connect.Exec2(
            "EXECUTE dbo.P2Main",
            delegate (DataRow dr) { drMain = dr; }));
        if (drMain == null) yield break;
        ApplyMainRow(drMain);
        applyMainUi(checkNotice);

        // Slot unlock levels are fetched separately only when neither initMain nor an earlier
        // loadData stored them.
        if (slotUnlockLv == null) {
            DataTable dtSlotUnlock = null;
            yield return StartCoroutine(Connect.Exec3(
                "EXECUTE dbo.P3SlotUnlock",
                delegate (DataTable v) { dtSlotUnlock = v; }));
            applySlotUnlock(dtSlotUnlock);
        }
        yield return StartCoroutine(recheckMissionNotice());
    }

    void applySlotUnlock(DataTable dtSlotUnlock) {
        if (dtSlotUnlock == null) return;
        // The array is indexed directly by slot count, so index 0 stays 0. Rows outside 1 to 10
        // are dropped, and for duplicate Slots the last row wins. For example, Slots=4 and Lv=20
        // sets levels[4]=20.
        int[] levels = new int[11];
        foreach (DataRow r in dtSlotUnlock.Rows) {
            int slots;
            int.TryParse(r["Slots"].ToString(), out slots);
            int lv;
            int.TryParse(r["Lv"].ToString(), out lv);
            if (slots >= 1 && slots <= 10) levels[slots] = lv;
        }
        slotUnlockLv = levels;
    }

    public static bool HousePanelOpen {
        // This static property lets code outside this instance ask whether either house panel is
        // showing. Without a live instance it returns false.
        get { return instance != null && ((instance.panelHouse2 != null && instance.panelHouse2.activeSelf)
                                       || (instance.panelHouse3 != null && instance.panelHouse3.activeSelf)); }
    }

    public static bool CloseHousePanels() {
        // This returns false and changes nothing when neither panel is open; otherwise it hides
        // both and returns true.
        if (!HousePanelOpen) return false;
        if (instance.panelHouse2 != null) instance.panelHouse2.SetActive(false);
        if (instance.panelHouse3 != null) instance.panelHouse3.SetActive(false);
        return true;
    }

    public static bool BarsVisible {
        // Only panelMenu decides visibility. panelInfo is toggled together with it in
        // SetBarsVisible but is not checked here.
        get { return instance != null && instance.panelMenu != null && instance.panelMenu.activeSelf; }
    }

    public static void SetBarsVisible(bool on) {
        if (instance == null) return;
        if (instance.panelMenu != null) instance.panelMenu.SetActive(on);
        if (instance.panelInfo != null) instance.panelInfo.SetActive(on);
    }

    // ScrMain lives in the root canvas while only SceneMain's gameplay panel is
    // enabled.
    void Awake() {
        // The first instance keeps itself across scenes and finds its child objects by path. A
        // missing child leaves that field null, and every use below checks for null.
        if (instance == null) {
            instance = this;
            DontDestroyOnLoad(gameObject);
            // Both badge checks are armed, so the first visit to the main panel queries the mail
            // and mission state.
            NeedReloadMission = true;
            NeedReloadMail = true;
            Transform content = transform.Find("PanelMainContent");
            panelMainContent = content != null ? content.gameObject : null;
            if (panelMainContent != null) {
                Transform icon8 = panelMainContent.transform.Find("PanelIcon/ImageIcon8");
                imageIcon8 = icon8 != null ? icon8.gameObject : null;
                Transform gift = panelMainContent.transform.Find("PanelIcon/ImageIcon5/ImageNoticeGift");
                imageNoticeGift = gift != null ? gift.gameObject : null;
                Transform mission = panelMainContent.transform.Find("PanelIcon/ImageIcon6/ImageNoticeMission");
                imageNoticeMission = mission != null ? mission.gameObject : null;
            }
            {
                Transform menu = transform.Find("PanelMenu");
                panelMenu = menu != null ? menu.gameObject : null;
            }
            {
                Transform info = transform.Find("PanelInfo");
                panelInfo = info != null ? info.gameObject : null;
            }
            // Only the surviving instance subscribes, so each scene load is handled once.
            SceneManager.sceneLoaded += OnSceneLoaded;
        } else {
            if (instance == this) return;
            // Disabling the duplicate before it is destroyed stops its Start from running. That
            // Start would otherwise wire buttons and start a second set of polling coroutines.
            enabled = false;
            Destroy(gameObject);
        }
    }

    void OnDestroy() {
        // Duplicates never subscribed, and removing a handler that is not attached does nothing,
        // so this is harmless for them.
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    public static void ResetSingleton() {
        // The whole canvas is destroyed and both static references are cleared, so the next
        // ScrMain that wakes becomes the instance. Static player data such as drMain is not
        // cleared.
        if (canvasMain != null) Destroy(canvasMain);
        instance = null;
        canvasMain = null;
    }

    void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
        // Additive overlays for the tutorial and chat leave the main panel as it is.
        if (scene.name == "SceneNewbie" && mode == LoadSceneMode.Additive) return;
        if (scene.name == "SceneChat" && mode == LoadSceneMode.Additive) return;
        bool isMain = scene.name == "SceneMain";
        if (panelMainContent != null) panelMainContent.SetActive(isMain);
        if (isMain) {
            needReload = false; // about to loadData; avoid double-render flicker
            applyDayNight();
            StartCoroutine(checkMailNotice());
            // Start's initMain already loads data on the first visit, so only later visits call
            // loadData.
            if (!firstLoadDone) {
                firstLoadDone = true; // already loaded in Start before this fires
                return;
            }
            StartCoroutine(loadData());
        } else {
            // panelHouse2 stays open while one of the Panel2Scenes loads. Any other non-main scene
            // hides it, and panelHouse3 is always hidden.
            if (panelHouse2 != null && System.Array.IndexOf(Panel2Scenes, scene.name) < 0)
                panelHouse2.SetActive(false);
            if (panelHouse3 != null)
                panelHouse3.SetActive(false);
        }
    }

    static readonly string[] Panel2Scenes = { "SceneNinjaUpgrade", "SceneNinjaAscend", "SceneNinjaAttribute", "ScenePotential", "SceneSenjutsu" };
    private UnityEngine.GameObject imageNoticeGift = null;
    private UnityEngine.GameObject imageNoticeMission = null;
    private UnityEngine.GameObject panelMenu = null;
    private UnityEngine.GameObject panelInfo = null;
    /// <summary>
    /// This is static so ResetSingleton can destroy the canvas without an instance reference.
    /// </summary>
    public static UnityEngine.GameObject canvasMain = null;
    private UnityEngine.GameObject panelMainContent = null;
    private UnityEngine.GameObject imageIcon8 = null;
    /// <summary>
    /// This is false until the first SceneMain load has been seen. From then on, each SceneMain
    /// load reloads data.
    /// </summary>
    private bool firstLoadDone = false;

    private static ScrMain instance = null;

    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtLv;
    public TextMeshProUGUI txtEx;
    public TextMeshProUGUI txtGold;
    public TextMeshProUGUI txtDiamond;
    public TextMeshProUGUI txtEnergy;
    public TextMeshProUGUI txtBP;
    public TextMeshProUGUI txtNoticeEvent;
    public TextMeshProUGUI txtNoticeEventVietnam;
    public TextMeshProUGUI txtTimeEnergy;
    public TextMeshProUGUI txtTimeBP;
    public TextMeshProUGUI txtNotice;

    // Energy/BP caps, exported by the backend. 0 = not yet loaded, so the
    // display falls back to the plain current value.
    public static int energyCap = 0;
    public static int bpCap = 0;

    // "5/30", or just "5" while the cap is still unknown.
    public static string EnergyText(string cur) {
        return energyCap > 0 ? cur + "/" + energyCap : cur;
    }

    public static string BpText(string cur) {
        return bpCap > 0 ? cur + "/" + bpCap : cur;
    }

    public GameObject scrollViewEnglish;
    public GameObject scrollViewVietnam;
    public Button btnHouse1;
    public Button btnHouse2;
    public Button btnHouse3;
    public Button btnHouse4;
    public Button btnHouse5;
    public Button btnClosePanel2Stone1;
    public Button btnClosePanel2Stone2;
    public Button btnClosePanel2Stone3;
    public Button btnClosePanel2;
    public Button btnClosePanel3Stone1;
    public Button btnClosePanel3Stone2;
    public Button btnClosePanel3Stone3;
    public Button btnClosePanel3;
    public Button btnScratch;
    public Button btnGiftDay;
    public Button btnLegendary;
    public Button btnAccount;
    public GameObject btnEnter1;
    public GameObject btnEnter2;
    public GameObject btnEnter3;
    public GameObject btnEnter4;
    public GameObject btnEnter5;
    public GameObject panelHouse2;
    public GameObject panelHouse3;
    public GameObject panelHouse4;
    public GameObject panelHouse5;
    public GameObject panelNotice;
    public GameObject panelTool;
    public GameObject panelActivity;
    public GameObject panelEvent;
    public GameObject panelEventCatcher;
    public GameObject panelHideTool;
    public GameObject panelHideActivity;
    public GameObject btnOpenTool;
    public GameObject panelNoticeNo2;
    public GameObject panelNoticeNo3;
    public GameObject panelNoticeNo8;
    public GameObject panelNoticeNoTotal;
    public GameObject panelNoticeNoTool;
    public GameObject panelNoticeNoFriend;
    public TextMeshProUGUI txtNo3;
    public TextMeshProUGUI txtNo8;
    public TextMeshProUGUI txtNoTotal;
    public TextMeshProUGUI txtNoTool;
    public TextMeshProUGUI txtNoFriend;
    private int noticeCount2 = 0;
    private int noticeCount3 = 0;
    private int noticeCount8 = 0;
    private bool checkingMission = false;
    public UnityEngine.UI.Image[] imgNinjaBar;
    public UnityEngine.UI.Image[] imgNinjaBarBorder;
    public UnityEngine.UI.Button[] btnNinjaBar;
    public UnityEngine.GameObject[] imgNinjaBarLock;
    private UnityEngine.Sprite[] defaultNinjaBarSprite;
    private UnityEngine.Sprite[] defaultNinjaBarBorderSprite;
    /// <summary>
    /// Three slots count as unlocked until ApplyMainRow reads UnlockedSlots.
    /// </summary>
    public static int unlockedSlots = 3;
    public static int[] slotUnlockLv = null; // 1..10 -> required Lv, from P3SlotUnlock
    // Synced from the backend by P2Main.
    public static int vip = 0;
    public static long vipExp = 0;
    public static int nextVipPoint = 0;
    // Per-account Auto skip toggle.
    public static bool autoSkip = false;
    // Sushi purchase quote for the shop, exported by P2Main.
    public static int sushiBoughtToday = 0;
    public static int sushiMaxToday = 0;
    /// <summary>
    /// The prices default to 10 until a P2Main row with these columns arrives.
    /// </summary>
    public static int sushiPrice = 10;
    // BP purchase quote for the shop, exported by P2Main.
    public static int bpBoughtToday = 0;
    public static int bpMaxToday = 0;
    public static int bpPrice = 10;
    // Last main row loaded from the backend.
    private static DataRow drMain = null;
    /// <summary>
    /// The notice tabs data is cached across scenes together with noticeEventDay, which records the
    /// date and language it was fetched for.
    /// </summary>
    private static DataTable dtNoticeEvent = null;
    private static string noticeEventDay = null;
    public static float flLv;
    public static float flEx;
    public static float flFullEx;
    public static float flPercent = 0;
    public static string strName;
    public static string strLv;
    public static string strEx;
    public static string strGold;
    public static string strDiamond;
    public static string strEnergy;
    public static string strBP;
    public static string strFame;
    /// <summary>
    /// Other code sets needReload after changing the static values; Update then redraws the slider
    /// and bar text.
    /// </summary>
    public static bool needReload = false;
    public static bool needReloadNinjaBar = false;

    // Set when the mail icon may have changed; SceneMain polls every 30s.
    public static bool NeedReloadMail = true;
    public static bool NeedReloadMission = true;
    // Suppresses the event notice on the next main load.
    public static bool skipEventNoticeOnce = false;
    private UiNoticeTabs noticeTabs = null;

    IEnumerator loadNoticeTabs() {
        // The cache key is the local yyyyMMdd date followed by True or False for the language. The
        // data is fetched again when either the day or the language changes.
        string day = System.DateTime.Now.ToString("yyyyMMdd") + Lang.IsVietnamese;
        if (dtNoticeEvent == null || noticeEventDay != day) {
            DataTable dt = null;
            yield return StartCoroutine(Connect.Exec3(
                "EXECUTE dbo.P3NoticeEvent",
                delegate (DataTable d) { dt = d; }));
            // A failed or empty fetch keeps the old cache and tabs. The scroll views then stay as
            // applyMainUi set them.
            if (dt == null || dt.Rows.Count == 0) yield break;
            dtNoticeEvent = dt;
            noticeEventDay = day;
            // The old tabs are destroyed so they are rebuilt from the new table below.
            if (noticeTabs != null) {
                Destroy(noticeTabs.gameObject);
                noticeTabs = null;
            }
        }
        if (noticeTabs == null)
            noticeTabs = UiNoticeTabs.Build(panelEvent.GetComponent<RectTransform>(), txtName,
                txtNoticeEvent, dtNoticeEvent, Lang.IsVietnamese);
        // If Build returns null, the plain language scroll views remain visible.
        if (noticeTabs == null) yield break;
        if (scrollViewEnglish != null) scrollViewEnglish.SetActive(false);
        if (scrollViewVietnam != null) scrollViewVietnam.SetActive(false);
    }

    void applyMainUi(bool checkNotice) {
        // drMain must already be set. Both callers return before reaching this when it is null.
        strName = drMain["Name"].ToString();
        sliderEx.value = flPercent;
        applyBarText();
        txtNoticeEvent.text = drMain["Notice"].ToString();
        txtNoticeEventVietnam.text = drMain["Notice2"].ToString();
        if (scrollViewEnglish != null)
            scrollViewEnglish.SetActive(!Lang.IsVietnamese);
        if (scrollViewVietnam != null)
            scrollViewVietnam.SetActive(Lang.IsVietnamese);
        StartCoroutine(loadNoticeTabs());

        if (checkNotice) {
            // The one-shot skip closes the notice whatever ShowNoticeOnMain says, and it is reset
            // in either case.
            if (skipEventNoticeOnce) ClosePanelNotice();
            else if (drMain["ShowNoticeOnMain"].ToString() == "1") OpenPanelNotice();
            skipEventNoticeOnce = false;
        }
        if (imageIcon8 != null)
            imageIcon8.SetActive(drMain["CatOpen"].ToString() == "1");

        // The scratch badge counts at most 1, from a "1" flag. The two gift counts are parsed as
        // numbers, and unparseable values become 0.
        noticeCount2 = drMain["ScratchFreeAvailable"].ToString() == "1" ? 1 : 0;
        if (panelNoticeNo2 != null) panelNoticeNo2.SetActive(noticeCount2 > 0);

        int.TryParse(drMain["GiftDayUnclaimedCount"].ToString(), out noticeCount3);
        if (panelNoticeNo3 != null) panelNoticeNo3.SetActive(noticeCount3 > 0);
        if (txtNo3 != null) txtNo3.text = noticeCount3.ToString();

        int.TryParse(drMain["GiftUnclaimedCount"].ToString(), out noticeCount8);
        if (panelNoticeNo8 != null) panelNoticeNo8.SetActive(noticeCount8 > 0);
        if (txtNo8 != null) txtNo8.text = noticeCount8.ToString();

        // The total badge sums only the scratch and gift counts. The GiftDay count appears only on
        // its own badge.
        updateNoticeTotal();
        StartCoroutine(loadToolNotice());

        startNewbieChapter();
    }

    void updateNoticeTotal() {
        // Example: noticeCount2=1 and noticeCount8=3 show a total of 4.
        int total = noticeCount2 + noticeCount8;
        if (panelNoticeNoTotal != null) panelNoticeNoTotal.SetActive(total > 0);
        if (txtNoTotal != null) txtNoTotal.text = total.ToString();
    }

    public static void HideScratchNotice() {
        // The scratch count is cleared and the total recomputed without waiting for the next main
        // reload.
        if (instance == null) return;
        if (instance.panelNoticeNo2 != null) instance.panelNoticeNo2.SetActive(false);
        instance.noticeCount2 = 0;
        instance.updateNoticeTotal();
    }

    // Pending friend requests.
    IEnumerator loadToolNotice() {
        string res = null;
        yield return StartCoroutine(Connect.Exec1(
            "EXECUTE dbo.P1RelationshipPending",
            delegate (string r) { res = r; }));
        int pending;
        // A null or non-numeric reply parses to 0, which hides both friend-request badges.
        int.TryParse(res, out pending);
        if (panelNoticeNoTool != null) panelNoticeNoTool.SetActive(pending > 0);
        if (txtNoTool != null) txtNoTool.text = pending.ToString();
        if (panelNoticeNoFriend != null) panelNoticeNoFriend.SetActive(pending > 0);
        if (txtNoFriend != null) txtNoFriend.text = pending.ToString();
    }

    void startNewbieChapter() {
        // Nothing happens while a tutorial instance is already running.
        if (ScrNewbie.Instance != null) return;
        // The key joins name and level with ":". SceneNewbie therefore loads at most once per name
        // and level pair, and a level-up produces a new key that triggers another check.
        string key = drMain["Name"] + ":" + strLv;
        if (key == ScrNewbie.LastChecked) return;
        ScrNewbie.LastChecked = key;
        ScrNewbie.FromMain = true;
        SceneManager.LoadScene("SceneNewbie", LoadSceneMode.Additive);
    }

    public void RecheckNewbie() {
        StartCoroutine(recheckNewbie());
    }

    IEnumerator recheckNewbie() {
        // This waits one frame before checking, then does nothing if no main row has loaded yet or
        // SceneMain is not loaded.
        yield return null;
        if (drMain == null) yield break;
        if (UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneMain").isLoaded) startNewbieChapter();
    }

    public Slider sliderEx;
    // Compact K/M/B display with 1dp floor; short values (<10000) pass through.
    public static string ShortNum(string raw) {
        long v;
        if (!long.TryParse(raw, out v)) return raw;
        // Examples: 9999 returns "9999". 12345 becomes 12.345, which is floored to 12.3 and
        // returns "12.3K". 1999999 returns "1.9M", and 2000000 returns "2M" because "0.#" drops a
        // trailing zero. Text that is not numeric is returned unchanged.
        if (v < 10000) return v.ToString();
        double d; string u;
        if (v >= 1000000000L) { d = v / 1000000000.0; u = "B"; }
        else if (v >= 1000000L) { d = v / 1000000.0; u = "M"; }
        else { d = v / 1000.0; u = "K"; }
        d = System.Math.Floor(d * 10) / 10;
        return d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + u;
    }

    public static void RefreshBars() {
        if (instance != null) instance.applyBarText();
    }

    private void applyBarText() {
        // An empty name leaves the existing label as it is, so a reload before Name is read does
        // not blank it.
        if (!string.IsNullOrEmpty(strName)) txtName.text = strName;
        txtLv.text = strLv;
        txtEx.text = strEx;
        txtGold.text = ShortNum(strGold);
        txtDiamond.text = ShortNum(strDiamond);
        txtEnergy.text = EnergyText(strEnergy);
        // BP is shortened before the cap is appended. Energy is shown without shortening.
        txtBP.text = BpText(ShortNum(strBP));
    }

    public void OpenPanelTool() {
        statePanelTool = !statePanelTool;
        panelTool.SetActive(statePanelTool);
        panelHideTool.SetActive(statePanelTool);
        // The toggle button's arrow points to -180 degrees when the tool panel is open and -90
        // when it is closed.
        btnOpenTool.transform.localRotation = Quaternion.Euler(0, 0, (statePanelTool ? -180 : -90));
    }

    private bool statePanelTool = false;
    private bool statePanelActivity = false;

    public void OpenPanelActivity() {
        statePanelActivity = !statePanelActivity;
        panelActivity.SetActive(statePanelActivity);
        panelHideActivity.SetActive(statePanelActivity);
    }

    public void OpenPanelNotice() {
        panelEvent.SetActive(true);
        if (panelEventCatcher != null) panelEventCatcher.SetActive(true);
    }

    public void ClosePanelNotice() {
        panelEvent.SetActive(false);
        if (panelEventCatcher != null) panelEventCatcher.SetActive(false);
    }

    // Keeps a house entrance up for 5 seconds, or up to 120 seconds while the
    // tutorial runs, as long as SceneMain stays loaded.
    private static IEnumerator waitEnter() {
        float max = ScrNewbie.Instance != null ? 120f : 5f;
        float t = 0;
        // The timer uses Time.deltaTime, so it follows Time.timeScale. It also ends as soon as
        // SceneMain is no longer loaded, for example after an Enter button loads another scene.
        while (t < max && UnityEngine.SceneManagement.SceneManager.GetSceneByName("SceneMain").isLoaded) {
            t += Time.deltaTime;
            yield return null;
        }
    }

    IEnumerator house(byte i) {
        // The house button is disabled while its Enter button shows, so repeated taps cannot start
        // overlapping coroutines. Both are restored when waitEnter ends.
        if (i == 1) {
            btnHouse1.enabled = false;
            btnEnter1.SetActive(true);
            yield return waitEnter();
            btnEnter1.SetActive(false);
            btnHouse1.enabled = true;
        }

        if (i == 2) {
            btnHouse2.enabled = false;
            btnEnter2.SetActive(true);
            yield return waitEnter();
            btnEnter2.SetActive(false);
            btnHouse2.enabled = true;
        }

        if (i == 3) {
            btnHouse3.enabled = false;
            btnEnter3.SetActive(true);
            yield return waitEnter();
            btnEnter3.SetActive(false);
            btnHouse3.enabled = true;
        }

        if (i == 4) {
            btnHouse4.enabled = false;
            btnEnter4.SetActive(true);
            yield return waitEnter();
            btnEnter4.SetActive(false);
            btnHouse4.enabled = true;
        }

        if (i == 5) {
            btnHouse5.enabled = false;
            btnEnter5.SetActive(true);
            yield return waitEnter();
            btnEnter5.SetActive(false);
            btnHouse5.enabled = true;
        }
    }

    private IEnumerator getEnergy() {
        DataRow drEnergy = null;
        yield return StartCoroutine(Connect.Exec2(
            "EXECUTE dbo.P2GetEnergy",
            delegate (DataRow dr) { drEnergy = dr; }));
        if (drEnergy == null) yield break;
        // Only a Result of "1" counts as a successful claim. Any other value shows the reason from
        // emptyText.
        if (drEnergy["Result"].ToString() == "1") {
            long goldBefore = 0;
            long goldAfter = 0;
            // The gold gained is the returned Gold minus the current strGold, never below 0. For
            // example, 1000 before and 1500 after shows +500 Gold.
            long.TryParse(strGold, out goldBefore);
            long.TryParse(drEnergy["Gold"].ToString(), out goldAfter);
            StartCoroutine(notice(houseText(drEnergy, Lang.T("Energy"), System.Math.Max(0L, goldAfter - goldBefore))));
            // The static strings are updated before redrawing, so other scenes reading them see
            // the new balances.
            strEnergy = drEnergy["Energy"].ToString();
            strGold = drEnergy["Gold"].ToString();
            applyBarText();
        } else {
            StartCoroutine(notice(emptyText(drEnergy)));
        }
    }

    private IEnumerator getBP() {
        DataRow drBP = null;
        yield return StartCoroutine(Connect.Exec2(
            "EXECUTE dbo.P2GetBP",
            delegate (DataRow dr) { drBP = dr; }));
        if (drBP == null) yield break;
        if (drBP["Result"].ToString() == "1") {
            // Gold is passed as 0, so no gold line is shown even though strGold is updated from
            // the reply.
            StartCoroutine(notice(houseText(drBP, "BP", 0)));
            strBP = drBP["BP"].ToString();
            strGold = drBP["Gold"].ToString();
            applyBarText();
        } else {
            StartCoroutine(notice(emptyText(drBP)));
        }
    }

    // House result line; Saved>0 means already at cap (nothing to take), else not enough time.
    private static string houseText(DataRow dr, string unit, long goldGained) {
        int gained = 0;
        int.TryParse(dr["Gained"].ToString(), out gained);
        // Example: Gained 5 with 200 gold gives "+5 Energy   +200 Gold", with the gold amount
        // formatted by ScrCommon.ShortNumber. When both are zero, the reason from emptyText is
        // shown instead.
        string s = gained > 0 ? "+" + gained + " " + unit : "";
        if (goldGained > 0)
            s += (s == "" ? "" : "   ") + "+" + ScrCommon.ShortNumber(goldGained) + " " + Lang.T("Gold");
        return s != "" ? s : emptyText(dr);
    }

    private static string emptyText(DataRow dr) {
        int saved = 0;
        // Saved is optional. When it is missing or not positive, the message is "Not enough time".
        if (dr.Table.Columns.Contains("Saved")) int.TryParse(dr["Saved"].ToString(), out saved);
        return Lang.T(saved > 0 ? "Already full" : "Not enough time");
    }

    IEnumerator notice(string notice) {
        // The message is shown on panelNotice through ScrCommon.Notice, with 2f passed along with
        // the text.
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2f);
    }
}

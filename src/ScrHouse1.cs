using System.Collections;
using System.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;


// Ninja House (Auto).
// Packs: 1K, 5K, 30K, 80K Gold. Each draw may unlock the next pack at random;
// the 80K pack reveals a 3..5 star ninja.
// A cost above the player's Gold returns the "Not enough Gold" notice;
// a full ninja slot returns the "Full slot" notice.
// Server swap: ConnectSv.Connect.HouseDraw.
public class ScrHouse1 : MonoBehaviour
{
    public GameObject btn1;
    public GameObject btn2;
    public GameObject btn3;
    public GameObject btn4;

    public GameObject panelNotice;

    public Image img1;
    public Image img2;
    public Image img3;
    public Image img4;

    public Image imgGet1;
    public Image imgGet2;
    public Image imgGet3;
    public Image imgGet4;
    public Image imgGet5;

    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI txtGold;

    // Bulk draws: keep drawing until the 80K pack opens / 10 in a row.
    // Start() finds them by name when they are not assigned.
    public GameObject btnGoto80k;
    public GameObject btn10Time;

    // Shown while bulk draws run.
    public GameObject btnStop;

    // How to Play popup (ButtonInfo -> PrefabPanelInfo) and the
    // confirmation panel (PanelScratchYesNo); found by name when not assigned.
    public GameObject btnInfo;
    public GameObject btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public GameObject panelYesNo;
    public Button btnYesNoConfirm;
    public Button btnYesNoReject;
    public TextMeshProUGUI txtYesNo;

    private byte[] starGet = new byte[5];   // ninja stars, newest first
    private Sprite sp;
    private string lastResult = "";

    private const float StepDelay = 0.6f;   // pause between auto draws
    private const int MaxAutoDraws = 300;   // safety cap for Go to 80K
    private const int BurstCount = 10;      // 10 Bursts
    private const float FlyTime = 0.9f;     // ninja fly-in duration

    private bool stopRequested;

    void Start()
    {
        txtGold.text = ScrCommon.ShortNumber(ScrMain.strGold);
        foreach (Image icon in new Image[] { imgGet1, imgGet2, imgGet3, imgGet4, imgGet5 })
        {
            UiNinjaCard.Fit(icon, 120f, 1f);
        }

        btn1.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, pressHouse(1))));
        btn2.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, pressHouse(2))));
        btn3.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, pressHouse(3))));
        btn4.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, pressHouse(4))));

        if (btnGoto80k == null) btnGoto80k = findChild("ButtonGoto80k");
        if (btn10Time == null) btn10Time = findChild("Button10Time");
        if (btnStop == null) btnStop = findChild("ButtonStop");
        if (btnGoto80k != null)
            btnGoto80k.GetComponent<Button>().onClick.AddListener(askGoto80k);
        if (btn10Time != null)
            btn10Time.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, runAuto(burst()))));
        if (btnStop != null)
        {
            TextMeshProUGUI stopLabel = btnStop.GetComponentInChildren<TextMeshProUGUI>(true);
            if (stopLabel != null)
            {
                LocalizedText stopLoc = stopLabel.GetComponent<LocalizedText>();
                // Sets the English key so a later language refresh shows "Stop" and not the
                // prefab's text.
                if (stopLoc != null) stopLoc.english = "Stop";
                stopLabel.text = Lang.T("Stop");
            }
            btnStop.SetActive(false);
            btnStop.GetComponent<Button>().onClick.AddListener(() =>
            {
                // Only sets a flag. Auto loops check it after each draw and during the pause, so a
                // draw already sent still completes.
                stopRequested = true;
                btnStop.GetComponent<Button>().interactable = false;
            });
        }

        setupYesNo();
        setupInfo();
    }

    // "This may cost a lot of Gold. Are you sure?" before Go to 80K.
    private void setupYesNo()
    {
        if (panelYesNo == null) panelYesNo = findChild("PanelScratchYesNo");
        // Without this panel the confirm and reject listeners are never added.
        if (panelYesNo == null) return;                 // optional prefab

        if (txtYesNo == null)
        {
            Transform t = findIn(panelYesNo.transform, "TextUpgradeYesNo");
            if (t != null) txtYesNo = t.GetComponent<TextMeshProUGUI>();
        }
        if (btnYesNoConfirm == null)
        {
            Transform t = findIn(panelYesNo.transform, "ButtonUpgradeConfirm");
            if (t != null) btnYesNoConfirm = t.GetComponent<Button>();
        }
        if (btnYesNoReject == null)
        {
            Transform t = findIn(panelYesNo.transform, "ButtonUpgradeReject");
            if (t != null) btnYesNoReject = t.GetComponent<Button>();
        }

        panelYesNo.SetActive(false);
        if (btnYesNoConfirm != null)
            btnYesNoConfirm.onClick.AddListener(() =>
        {
            // Hide the panel before starting, so the panel cannot start a second run while this
            // one is going.
            panelYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this, runAuto(goto80k())));
        });
        if (btnYesNoReject != null)
            btnYesNoReject.onClick.AddListener(() => panelYesNo.SetActive(false));
    }

    // Go to 80K: confirm first, then run the auto draw.
    private void askGoto80k()
    {
        // Busy refers to ScrCommon's draw guard. A blocked click opens no confirm panel.
        if (ScrCommon.Busy) return;         // ignore clicks mid-draw
        // Without the confirm panel, Go to 80K starts straight away.
        if (panelYesNo == null || btnYesNoConfirm == null)
        {
            StartCoroutine(ScrCommon.Guarded(this, runAuto(goto80k())));
            return;
        }
        if (txtYesNo != null)
            txtYesNo.text = Lang.T("This may cost a lot of Gold. Are you sure?");
        panelYesNo.SetActive(true);
    }

    // ----- How to Play popup -----
    // Button open: btnInfo. Button close: the X inside the panel.
    private void setupInfo()
    {
        if (btnInfo == null) btnInfo = findChild("ButtonInfo");
        if (panelInfo == null) panelInfo = findChild("PrefabPanelInfo");
        // Info needs both the panel and its open button; if either is missing, nothing is wired.
        if (panelInfo == null || btnInfo == null) return;   // optional prefab

        if (txtInfo == null)
        {
            Transform t = findIn(panelInfo.transform, "TextInfo");
            if (t != null) txtInfo = t.GetComponent<TextMeshProUGUI>();
        }
        if (btnCloseInfo == null)
        {
            Transform t = findIn(panelInfo.transform, "ButtonCloseInfo");
            if (t != null) btnCloseInfo = t.gameObject;
        }

        panelInfo.SetActive(false);
        btnInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(true));
        if (btnCloseInfo != null)
            btnCloseInfo.GetComponent<Button>().onClick.AddListener(() => panelInfo.SetActive(false));
        UiInfoPopup.Setup(btnInfo, txtInfo,
            Lang.T("[h]Ninja House: spend Gold to recruit ninjas[/h]\n[*] Packs [y]1K[/], [y]5K[/], [y]30K[/] and [y]80K[/] Gold; the 80K pack gives [g]3-5 Star[/] ninjas\n[*] Each draw may unlock the [b]next pack[/] at random\n[*] [b]Go to 80K[/]: draws automatically until the 80K pack opens, then stops so you can press it yourself\n[*] [b]10 Bursts[/]: 10 draws in a row, each with the [y]highest open pack[/] (including 80K)\n[*] [r]Auto draws stop when you run out of Gold or your ninja slots are full[/]"));
    }

    // ----- draws -----

    // One draw. After the yield, starGet[0] holds the new ninja's star
    // when lastResult is "1" (set by the synchronous Connect callback).
    private IEnumerator drawOnce(int btn)
    {
        lastResult = "0";
        string rNext = null;
        string rNinja = null;
        byte rStar = 0;

        // The callback sets rNext only on Result "1"; rNext stays null on every failure path,
        // which is how the code after this yield detects a failed draw.
        yield return ConnectSv.Connect.HouseDraw(btn, (DataRow dr) =>
        {
            if (dr == null) { StartCoroutine(notice(Lang.T("Failed!"))); return; }
            lastResult = dr["Result"].ToString();
            if (lastResult == "2") { StartCoroutine(notice(Lang.T("Not enough Gold!"))); return; }
            if (lastResult == "3") { StartCoroutine(notice(Lang.T("Full slot!"))); return; }
            if (lastResult != "1") { StartCoroutine(notice(Lang.T("Failed!"))); return; }

            // Gold is refreshed only on success; on "2", "3" or a null row the shown total is left
            // as it was.
            UpdateGold(dr["Gold"].ToString());
            // Vanish the pressed button (the 1K pack always stays).
            if (btn == 2) { btn2.SetActive(false); img2.enabled = false; }
            else if (btn == 3) { btn3.SetActive(false); img3.enabled = false; }
            else if (btn == 4) { btn4.SetActive(false); img4.enabled = false; }

            rNext = dr["NextBtn"].ToString();
            rNinja = dr["Ninja"].ToString();
            // byte.Parse throws if Star is not an integer in 0..255, so the callback fails before
            // ActiveBtn runs.
            rStar = byte.Parse(dr["Star"].ToString());
        });

        // Failed draw: no gallery shift and no pack reveal. lastResult already holds the failure
        // code for the auto loops.
        if (rNext == null) yield break;

        // A ninja from the 80K pack flies from the pack into gallery slot 1.
        if (btn == 4 && rNinja != "0")
            yield return flyToSlot1(rNinja, rStar);

        // Reveal the next pack and shift the gallery only after a successful draw.
        ActiveBtn(rNext, rNinja, rStar);
    }

    // Animated acquisition into slot 1: the ninja's portrait flies from the
    // 80K pack to the first gallery slot while spinning, then fades its halo.
    private IEnumerator flyToSlot1(string ninja, int star)
    {
        Sprite head = ScrCommon.LoadSprite("Images/ninja/head/" + ninja);
        // No sprite or missing images: skip the animation. ActiveBtn still adds the ninja to the
        // gallery.
        if (head == null || imgGet1 == null || img4 == null) yield break;

        Canvas rootCanvas = imgGet1.canvas.rootCanvas;
        GameObject go = new GameObject("FlyNinja", typeof(RectTransform));
        RectTransform rt = go.GetComponent<RectTransform>();
        // Parented to the root canvas so position uses the same world space as img4 and imgGet1,
        // which can sit under different parents.
        rt.SetParent(rootCanvas.transform, false);
        rt.SetAsLastSibling();                       // over the whole house UI
        Vector2 size = imgGet1.rectTransform.rect.size;
        rt.sizeDelta = size;
        // Star-rarity glow behind the flying card.
        UiHalo halo = UiHalo.Add(rt, UiHalo.ForStar(star), Vector2.zero,
                                 Mathf.Max(size.x, size.y) * 1.7f, 0.85f);
        Image icon = ScrCommon.NewImage("Head", rt, head, Color.white, Vector2.zero, size, false);
        icon.preserveAspect = true;                  // uniform scale, never stretch the face
        halo.spin = 40f;                             // sparks spin alongside the tumbling card

        Vector3 from = img4.transform.position;
        Vector3 to = imgGet1.transform.position;
        float t = 0f;
        // Ease-out n -> 1-(1-n)^2. At n = 0.5, e = 0.75, so the card has gone three quarters of
        // the way, turned -540 degrees and scaled to 1.15.
        while (t < FlyTime)
        {
            // Unscaled time keeps the 0.9 s flight length independent of Time.timeScale.
            t += Time.unscaledDeltaTime;
            float n = Mathf.Clamp01(t / FlyTime);
            float e = 1f - (1f - n) * (1f - n);      // ease-out
            rt.position = Vector3.Lerp(from, to, e);
            rt.localRotation = Quaternion.Euler(0f, 0f, -720f * e);
            float s = Mathf.Lerp(1.6f, 1f, e);
            rt.localScale = new Vector3(s, s, 1f);
            yield return null;
        }
        rt.localRotation = Quaternion.identity;
        rt.localScale = Vector3.one;
        t = 0f;
        // The halo fades linearly from 0.85 to 0 over 0.5 s. At t = 0.25 the alpha is 0.425.
        while (t < 0.5f)
        {
            halo.alpha = 0.85f * (1f - t / 0.5f);
            yield return null;
            t += Time.unscaledDeltaTime;
        }

        Destroy(go);
    }

    private IEnumerator pressHouse(int btn)
    {
        yield return drawOnce(btn);
    }

    // ----- auto draws -----

    // Runs body under the bulk-draw UI: swaps btnGoto80k/btn10Time for the Stop button
    // and re-enables them whenever the auto run ends, by any path.
    private IEnumerator runAuto(IEnumerator body)
    {
        // Clear Stop before each run so an earlier press does not end this run at once.
        stopRequested = false;
        setAutoMode(true);
        // The finally block restores the bulk buttons even when body ends early or the coroutine
        // is stopped. The "Stopped" notice runs only on a normal finish.
        try { yield return body; }
        finally { setAutoMode(false); }
        if (stopRequested) StartCoroutine(notice(Lang.T("Stopped")));
    }

    private void setAutoMode(bool on)
    {
        if (btnGoto80k != null) btnGoto80k.SetActive(!on);
        if (btn10Time != null) btn10Time.SetActive(!on);
        if (btnStop != null)
        {
            btnStop.SetActive(on);
            // Stop is made clickable again on every mode switch, because pressing it disables it.
            btnStop.GetComponent<Button>().interactable = true;
        }
    }

    // Pause between auto draws; ends early on Stop.
    private IEnumerator pause()
    {
        // Unscaled time keeps the 0.6 s gap the same when Time.timeScale is 0 or changed. The loop
        // exits on the first frame after Stop.
        for (float t = 0f; t < StepDelay && !stopRequested; t += Time.unscaledDeltaTime)
            yield return null;
    }

    // Highest pack still open: 80K (if allowed), 30K, 5K, else 1K.
    private int highestOpen(bool include80k)
    {
        // 80K comes first only when allowed. Go to 80K passes false and 10 Bursts passes true.
        if (include80k && btn4.activeSelf) return 4;
        if (btn3.activeSelf) return 3;
        if (btn2.activeSelf) return 2;
        return 1;
    }

    // Go to 80K: auto draws until the 80K pack is open, then stops.
    private IEnumerator goto80k()
    {
        if (btn4.activeSelf)
        {
            StartCoroutine(notice(Lang.T("The 80K pack is already open!")));
            yield break;
        }
        // Capped at 300 draws so the run ends even if the 80K pack never opens. With the 0.6 s
        // pause that is at least 3 minutes.
        for (int i = 0; i < MaxAutoDraws && !btn4.activeSelf; i++)
        {
            // 80K is excluded, so this run never spends on the top pack. It draws the costliest
            // pack below it.
            yield return drawOnce(highestOpen(false));
            if (lastResult != "1" || stopRequested) yield break;   // Gold or slots ran out, or Stop
            // Breaks before the pause so the run ends as soon as 80K opens.
            if (btn4.activeSelf) break;
            yield return pause();
            if (stopRequested) yield break;
        }
        // Also false when the 300 cap is reached, so a capped run ends without the notice.
        if (btn4.activeSelf)
            StartCoroutine(notice(Lang.T("The 80K pack is open!")));
    }

    // 10 Bursts: 10 draws in a row, highest open pack each time (80K included).
    private IEnumerator burst()
    {
        int done = 0;
        for (int i = 0; i < BurstCount; i++)
        {
            yield return drawOnce(highestOpen(true));
            // done counts only successful draws. A failure ends the burst without the "Done"
            // notice; the failure notice was already shown by drawOnce.
            if (lastResult != "1") yield break;      // Gold or slots ran out
            done++;
            if (stopRequested) yield break;
            // No pause after the last draw, so 10 draws have 9 gaps, about 5.4 s of waiting.
            if (i < BurstCount - 1)
            {
                yield return pause();
                if (stopRequested) yield break;
            }
        }
        StartCoroutine(notice(string.Format(Lang.T("Done: {0} draws"), done)));
    }

    // ----- UI -----

    private void UpdateGold(string gold)
    {
        txtGold.text = ScrCommon.ShortNumber(gold);
        // Other screens read strGold. needReload flags the change for them.
        ScrMain.strGold = gold;
        ScrMain.needReload = true;
    }

    private IEnumerator notice(string notice)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2f);
    }

    // btn: next button to reveal ("2"/"3"/"4"), ninja: revealed ninja no,
    // star: got star.
    private void ActiveBtn(string btn, string ninja, byte star)
    {
        GetNinja(ninja, star);
        if (btn == "2")
        {
            btn2.SetActive(true);
            img2.enabled = true;
        }
        if (btn == "3")
        {
            btn3.SetActive(true);
            img3.enabled = true;
        }
        if (btn == "4")
        {
            btn4.SetActive(true);
            img4.enabled = true;
        }
    }

    // Shift the 5-slot gallery right and put the new ninja in slot 0.
    // star: got star.
    private void GetNinja(string ninja, byte star)
    {
        // A sprite that fails to load still takes slot 1 and pushes out slot 5.
        sp = ScrCommon.LoadSprite("Images/ninja/head/" + ninja);
        imgGet5.sprite = imgGet4.sprite;
        imgGet4.sprite = imgGet3.sprite;
        imgGet3.sprite = imgGet2.sprite;
        imgGet2.sprite = imgGet1.sprite;
        imgGet1.sprite = sp;

        starGet[4] = starGet[3];
        starGet[3] = starGet[2];
        starGet[2] = starGet[1];
        starGet[1] = starGet[0];
        starGet[0] = star;
        // Every slot is reframed because each card moved one place. starGet must shift in step
        // with the sprites, or frames will not match portraits.
        applyFrame(imgGet1, starGet[0]);
        applyFrame(imgGet2, starGet[1]);
        applyFrame(imgGet3, starGet[2]);
        applyFrame(imgGet4, starGet[3]);
        applyFrame(imgGet5, starGet[4]);
    }

    // Star-rarity frame with sparks around a gallery card.
    private void applyFrame(Image icon, int star, int tier = 0)
    {
        UiCardSparks.ApplyFrame(icon, star, tier, false, null, true);
    }

    // Transform.Find only looks at direct children, so search recursively.
    // The house bulk buttons are optional: Start() tolerates a missing one.
    private GameObject findChild(string name)
    {
        Transform t = findIn(transform, name);
        return t != null ? t.gameObject : null;
    }

    private static Transform findIn(Transform root, string name)
    {
        // Depth-first in child order, so the first match by name wins when names repeat.
        foreach (Transform c in root)
        {
            if (c.name == name) return c;
            Transform r = findIn(c, name);
            if (r != null) return r;
        }
        return null;
    }
}

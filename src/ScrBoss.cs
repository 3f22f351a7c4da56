/*
 * Drives the boss event screen. On start it wires the buttons and pulls one status row from the
 * server, turning its seconds-until-open and seconds-until-close into absolute DateTime deadlines.
 * Update calls refreshClock four times a second; refreshClock enables or grays the battle button,
 * shows the opening or cooldown text, lays out the closing countdown, and starts a full status
 * reload once a deadline passes. A battle click sends one attack request; a successful reply is
 * stored in the pending fields, a replay scene is loaded additively, and its close callback shows
 * the HP bar, the report popup and the item reveals before reloading status.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Boss Event stage: timed daily windows, one shared server HP bar, damage ranking.
public class ScrBoss : MonoBehaviour
{
    public TextMeshProUGUI txtFrom, txtTo, txtCurentBeast, txtTime, txtFame, txtDame, txtTopDame, txtInfo, txtNotice;
    public Image imageBeast;
    public GameObject imageAtk, imageDef, btnViewRank, btnBattle, btnInfo;
    public GameObject btnCloseRank, panelRank, panelInfo, btnCloseInfoPanel, panelNotice;
    public RectTransform content;

    private static readonly Color ColGold = new Color32(243, 193, 74, 255);
    /// <summary>
    /// Neutral countdown color; refreshClock swaps it for ColCountdownWarn once the time left drops
    /// to BlinkBelowSeconds or less.
    /// </summary>
    private static readonly Color ColCountdown = new Color32(243, 193, 74, 255);
    private static readonly Color ColCountdownWarn = new Color32(255, 74, 58, 255);
    private const double BlinkBelowSeconds = 600; // 10 min
    private static readonly Color ColOrange = new Color32(217, 83, 30, 255);
    private static readonly Color ColRed = new Color32(192, 57, 43, 255);
    private static readonly Color ColInk = new Color32(90, 58, 26, 255);

    /// <summary>
    /// Always the first child of content; openRank destroys every later child and clones this one
    /// per row.
    /// </summary>
    private GameObject rootRow;         // template row from the scene
    public TextMeshProUGUI txtMyRank;

    public TextMeshProUGUI txtTier;
    public TextMeshProUGUI txtHp, txtCountdown;
    public Image imgHpFill;

    // Personal battle report popup, shown after the battle replay is closed.
    public GameObject panelReward, btnCloseReward;
    public TextMeshProUGUI txtRewardTitle, txtRewardDame, txtRewardFame, txtRewardLastHit;
    public GameObject imgGiftBox;
    public TextMeshProUGUI txtGiftMail;
    public GameObject panelReveal;
    public Image imgRevealBg, imgRevealIcon;
    public TextMeshProUGUI txtRevealLabel;
    /// <summary>
    /// Set by attack on a successful hit and cleared by afterBattle before use, so each hit's
    /// report is shown once.
    /// </summary>
    private bool hasPending;
    private long pendingDame, pendingHp, pendingMaxHp;
    private int pendingFameGain;
    private bool pendingLastHit;
    /// <summary>
    /// pendingDrops holds entries split by ';', each with fields split by '|': field 1 is the
    /// quantity, field 2 the item name, field 3 the image path, and entries with fewer than four
    /// fields are skipped.
    /// </summary>
    private string pendingDrops = "", pendingGiftName = "", pendingGiftImg = "";
    private int pendingGiftItem, pendingGiftQty;

    /// <summary>
    /// Indexed by the server Tier minus one, clamped, so tier 0 or an unparsable tier shows white
    /// and anything above 4 shows gold.
    /// </summary>
    private static readonly Color[] TierColors = new Color[]
    {
        new Color32(230, 230, 230, 255), // normal   - white
        new Color32(127, 196, 255, 255), // rare     - blue
        new Color32(201, 157, 255, 255), // epic     - purple
        new Color32(243, 193, 74, 255),  // nemesis  - gold
    };

    /// <summary>
    /// Refreshed by every loadStatus; refreshClock reads them to pick the button text and the
    /// countdown mode.
    /// </summary>
    private bool eventOpen, defeated, isTomorrow;
    /// <summary>
    /// Absolute local times, so each tick computes remaining seconds from the clock instead of
    /// decrementing a counter.
    /// </summary>
    private DateTime cooldownEndAt, openAt, closeAt;
    private bool onCooldown;
    private Button btnBattleButton;
    private float tickTimer;
    private bool reloading;       // prevents reload spam while an open/close transition happens
    /// <summary>
    /// True only while the closing countdown is at or under BlinkBelowSeconds; Update pulses the
    /// countdown alpha only while it is set.
    /// </summary>
    private bool blinking;

    // --- Start: load window, beast, my stats ---
    IEnumerator Start()
    {
        // Started as its own coroutine and not awaited, so it runs alongside the status load at
        // the end of Start.
        StartCoroutine(Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));
        rootRow = content.GetChild(0).gameObject;
        rootRow.SetActive(false);                          // template row, hidden in game

        btnBattleButton = btnBattle.GetComponent<Button>();
        panelRank.SetActive(false);
        panelInfo.SetActive(false);
        panelNotice.SetActive(false);
        imageAtk.SetActive(false);
        imageDef.SetActive(false);
        if (panelReward != null) panelReward.SetActive(false);
        if (panelReveal != null) panelReveal.SetActive(false);

        btnViewRank.GetComponentInChildren<TextMeshProUGUI>().text = Lang.T("Rank");
        btnViewRank.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(openRank()));
        btnCloseRank.GetComponent<Button>().onClick.AddListener(() => { panelRank.SetActive(false); });

        txtInfo.richText = true;
        // --- Stage information popup ---
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[*] [h]When:[/h] [y]12:00-13:00[/] and [y]20:00-22:00[/] daily; no Energy or Gold, [r]20s cooldown[/] between hits\n" +
            "[*] [h]The Beast:[/h] one HP bar for the whole server; [r]night is stronger than noon, weekend strongest[/]\n" +
            "[*] [h]Each hit:[/h] [g]Fame[/] and maybe [g]items[/]; one hit takes only about [r]1-2%[/] of its HP\n" +
            "[*] [h]Final blow:[/h] [g]huge bonus Fame + a Gift Box[/] by Mail (random: Ninja Eggs, Ninja 4*/5*, gear or Diamonds)\n" +
            "[*] [h]Top 10 damage:[/h] when the window ends, [g]Fame + gifts[/] by Mail"));
        btnInfo.GetComponent<Button>().onClick.AddListener(() => { panelInfo.SetActive(true); });
        btnCloseInfoPanel.GetComponent<Button>().onClick.AddListener(() => { panelInfo.SetActive(false); });

        // Each click starts a new coroutine; the button is interactable only when refreshClock
        // found the event open, the beast alive and no cooldown.
        btnBattleButton.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, attack())));
        // Close button of the personal battle report popup.
        if (btnCloseReward != null)
            btnCloseReward.GetComponent<Button>().onClick.AddListener(() => { panelReward.SetActive(false); });
        // Start finishes only after the first status load, so the flags and deadlines are filled
        // before the first full tick.
        yield return loadStatus();
    }

    // Pulls window / next beast / my stats; re-run after an attack or a window change.
    IEnumerator loadStatus()
    {
        // If the callback never sets a row, the method stops and every flag, deadline and label
        // keeps its previous value.
        DataRow me = null;
        yield return Connect.Exec2("EXECUTE dbo.P2BossInfo", (dr) => me = dr);
        if (me == null) yield break;

        // Flags are compared as the string "1"; any other value, including DBNull (which prints as
        // an empty string), reads as false.
        eventOpen = me["EventOpen"].ToString() == "1";
        defeated = me["Defeated"].ToString() == "1";
        isTomorrow = me["IsTomorrow"].ToString() == "1";
        startText = me["StartText"].ToString();

        // A null BeastIndex means no beast is set yet: the image is hidden and the name shows "-".
        bool beastReady = me["BeastIndex"] != DBNull.Value;
        imageBeast.gameObject.SetActive(beastReady);
        if (beastReady)
        {
            txtCurentBeast.text = ScrCommon.ItemName(me["BeastName"].ToString());
            imageBeast.sprite = ScrCommon.LoadSprite("Images/" + me["BeastImg"]);
            // A defeated beast is tinted to a quarter brightness but still shown.
            imageBeast.color = defeated ? new Color(0.25f, 0.25f, 0.25f, 1f) : Color.white;
            int atkOrDef;
            // 2 shows the attack icon and 1 the defense icon; any other value, or a failed parse
            // leaving 0, hides both.
            int.TryParse(me["BeastAtkOrDef"].ToString(), out atkOrDef);
            imageAtk.SetActive(atkOrDef == 2);
            imageDef.SetActive(atkOrDef == 1);
        }
        else
        {
            txtCurentBeast.text = "-";
            imageAtk.SetActive(false);
            imageDef.SetActive(false);
        }

        int tier;
        int.TryParse(me["Tier"].ToString(), out tier);
        if (txtTier != null)
        {
            txtTier.text = Lang.T(me["TierName"].ToString());
            // Example: tier 3 gives index 2, purple; tier 0 clamps to index 0, white.
            txtTier.color = TierColors[Mathf.Clamp(tier - 1, 0, TierColors.Length - 1)];
        }
        long hp, maxHp;
        // A failed parse leaves 0, so showHp draws an empty bar and "0%".
        long.TryParse(me["HP"].ToString(), out hp);
        long.TryParse(me["MaxHP"].ToString(), out maxHp);
        showHp(hp, maxHp);

        int secondsToOpen, secondsToClose;
        int.TryParse(me["SecondsToOpen"].ToString(), out secondsToOpen);
        int.TryParse(me["SecondsToClose"].ToString(), out secondsToClose);
        // Zero or negative seconds put the deadline at or before now, so the next tick already
        // counts it as passed.
        openAt = DateTime.Now.AddSeconds(secondsToOpen);       // absolute deadline, no drift
        closeAt = DateTime.Now.AddSeconds(secondsToClose);

        txtFrom.text = Lang.T("Window: ") + startText + " - " + me["EndText"].ToString();

        ScrMain.strFame = me["Fame"].ToString();
        txtFame.text = stat(Lang.T("Fame: "), ScrMain.strFame);
        txtDame.text = stat(Lang.T("Dame: "), n0(me["Dame"].ToString()));
        int myRankNo;
        int.TryParse(me["MyRank"].ToString(), out myRankNo);
        // myRank and myDame are kept for the rank panel footer, which reads them without asking
        // the server again.
        myRank = myRankNo;
        myDame = me["Dame"].ToString();
        txtTopDame.text = stat(Lang.T("Top: "), myRank > 0 ? myRank.ToString() : "-");

        int cooldownSecs;
        // cooldownEndAt is only overwritten when the server reports time left; otherwise
        // onCooldown alone blocks nothing.
        int.TryParse(me["CooldownRemain"].ToString(), out cooldownSecs);
        onCooldown = cooldownSecs > 0;
        if (onCooldown) cooldownEndAt = DateTime.Now.AddSeconds(cooldownSecs);

        tickTimer = 1f; // force an immediate line refresh
        refreshClock();
    }

    /// <summary>
    /// 0 means unranked and is displayed as "-".
    /// </summary>
    private int myRank;

    // --- Single HP bar: width ratio plus "x / max (pct%)" ---
    private void showHp(long hp, long maxHp)
    {
        // The fill width is anchorMax.x: 250 HP of 1000 gives 0.25; a zero max gives an empty bar
        // instead of dividing by zero.
        if (imgHpFill != null)
            imgHpFill.rectTransform.anchorMax = new Vector2(
                maxHp > 0 ? Mathf.Clamp01((float)hp / maxHp) : 0f, 1f);
        if (txtHp != null)
        {
            // Rounded up so any HP left shows at least 1%: 1 of 1000 is 0.1, shown as 1%; only
            // exactly 0 HP shows 0%.
            int pct = maxHp > 0 ? (int)Math.Ceiling(100.0 * hp / maxHp) : 0;
            txtHp.text = n0(hp.ToString()) + " / " + n0(maxHp.ToString()) + "  (" + pct + "%)";
        }
    }

    // --- Update: countdown blink, clock refresh four times per second ---
    private void Update()
    {
        // Alpha swings between 0.35 and 1.0 following |sin(5t)|, one pulse about every 0.63 s, on
        // unscaled time so a paused timescale does not stop it.
        if (txtCountdown != null && blinking)
            txtCountdown.alpha = 0.35f + 0.65f *
                Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f)); // alpha blink

        // Resetting to 0 instead of subtracting drops the leftover, so refreshes land roughly
        // every 0.25 s.
        tickTimer += Time.deltaTime;
        if (tickTimer < 0.25f) return;
        tickTimer = 0f;
        refreshClock();
    }

    // --- refreshClock: line 1 cooldown (open) or start text (closed);
    //     line 2 closing clock with its own color + blink below 10 min ---
    private void refreshClock()
    {
        DateTime now = DateTime.Now;
        // The cooldown expires lazily here, not by a timer.
        if (onCooldown && now >= cooldownEndAt) onCooldown = false;

        // Crossing an open/close boundary reloads the whole page - the boss may change.
        if (!reloading && ((!eventOpen && !defeated && now >= openAt) ||
                           ( eventOpen && now >= closeAt)))
        {
            // reloading stays true until reload finishes, so ticks during the server round trip do
            // not start more reloads; a closed, defeated stage never reloads at openAt.
            reloading = true;
            StartCoroutine(reload());
        }

        string start;
        bool canAttack = false;
        // Order matters: defeated overrides everything, then closed, then cooldown; only the last
        // branch enables the button.
        if (defeated)
        {
            start = ""; // the beast is dead - clock hidden
        }
        else if (!eventOpen)
        {
            double toOpen = (openAt - now).TotalSeconds;
            // Between openAt passing and the reload returning, "Event Closed!" shows briefly.
            start = toOpen > 0 ? Lang.T("Opens in ") + clock(toOpen) : Lang.T("Event Closed!");
        }
        else if (onCooldown)
        {
            // Whole seconds rounded up: 12.3 s left shows "13S".
            start = ((int)Math.Ceiling((cooldownEndAt - now).TotalSeconds)) + "S";
        }
        else
        {
            start = ""; // open and hittable: no text under the battle button
            canAttack = true;
        }
        txtTime.text = start;
        btnBattleButton.interactable = canAttack; // grayed when there is nothing to attack

        // Closing clock: TxtTo holds the label, the clock sits in its own label beside it.
        bool showCountdown = eventOpen && !defeated;
        if (txtCountdown != null)
        {
            // Countdown mode makes the label 330 px wide, shifted 175 px left and right-aligned
            // next to the clock; otherwise it is a 640 px centered line.
            RectTransform line = txtTo.rectTransform;
            // Width + X follow the mode: wide centered line, or a 330px slot next to the clock.
            line.sizeDelta = new Vector2(showCountdown ? 330f : 640f, line.sizeDelta.y);
            // Captured only once from the scene position, so the offset alignCenterY adds never
            // stacks on itself.
            if (float.IsNaN(countdownBaseY)) countdownBaseY = line.anchoredPosition.y; // set once
            line.anchoredPosition = new Vector2(showCountdown ? -175f : 0f, countdownBaseY);
            txtTo.alignment = showCountdown
                ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.Midline;
            txtCountdown.gameObject.SetActive(showCountdown);
        }

        if (showCountdown)
        {
            // toClose can go negative after closeAt until the reload lands; clock clamps it to
            // 00:00.
            double toClose = (closeAt - now).TotalSeconds;
            if (txtCountdown != null)
            {
                txtTo.text = Lang.T("Closes in ");
                txtCountdown.text = clock(toClose);
                // Example: 600 s left blinks, 601 s does not.
                blinking = toClose <= BlinkBelowSeconds;
                txtCountdown.color = blinking ? ColCountdownWarn : ColCountdown;
                // Update stops writing alpha when not blinking, so it is reset here to avoid
                // freezing at a dim value.
                if (!blinking) txtCountdown.alpha = 1f;
                alignCenterY(); // visual center of both labels on the same line
            }
            else
            {
                txtTo.text = Lang.T("Closes in ") + clock(toClose);
            }
        }
        else
        {
            blinking = false;
            // With the window closed or the beast dead, the line shows the tomorrow notice or
            // stays empty.
            txtTo.text = isTomorrow ? Lang.T("Next fight tomorrow") : "";
        }
    }

    // Reload after a boundary crossing; loadStatus re-computes openAt/closeAt/eventOpen.
    private IEnumerator reload()
    {
        // reloading is cleared even when loadStatus finds no row, so a later tick can try again.
        yield return loadStatus();
        reloading = false;
    }

    // Line-center alignment: shift TxtTo until its visual center matches the clock's.
    private void alignCenterY()
    {
        // Mesh updates make textInfo and textBounds match the text set earlier in this same tick.
        txtTo.ForceMeshUpdate();
        txtCountdown.ForceMeshUpdate();
        if (txtTo.textInfo.lineCount == 0) return;
        TMP_LineInfo line = txtTo.textInfo.lineInfo[0];
        var face = txtTo.font.faceInfo;
        // The font's mean line scaled from font units to the current size; baseline plus half of
        // it approximates the middle of the lowercase letters.
        float meanLine = face.meanLine * (txtTo.fontSize / face.pointSize) * face.scale;
        float toCenter = line.baseline + meanLine * 0.5f;          // label's visual center, local
        float clockCenter = txtCountdown.textBounds.center.y;      // label's visual center, local
        RectTransform rt = txtTo.rectTransform;
        // The shift is applied to countdownBaseY, not the current position, so repeated calls give
        // the same result.
        rt.anchoredPosition = new Vector2(rt.anchoredPosition.x,
                                          countdownBaseY + (clockCenter - toCenter));
    }

    // MM:SS while there is under an hour left, H:MM:SS above that.
    private static string clock(double seconds)
    {
        // Rounded up and clamped at 0: 59.2 s shows "01:00", 3725 s shows "1:02:05", negative time
        // shows "00:00".
        int total = Math.Max(0, (int)Math.Ceiling(seconds));
        if (total < 3600) return string.Format("{0:00}:{1:00}", total / 60, total % 60);
        return string.Format("{0}:{1:00}:{2:00}", total / 3600, (total / 60) % 60, total % 60);
    }

    // --- Attack: the server response branches into cooldown / busy / closed /
    //     replay-play, every reply carries a toast line ---
    private IEnumerator attack()
    {
        DataRow dr = null;
        yield return Connect.BossBattle((r) => dr = r);
        // No reply row means nothing changes and no notice is shown.
        if (dr == null) yield break;

        string result = dr["Result"].ToString();
        if (result == "2") // Result 2 = cooldown still counting down
        {
            onCooldown = true;
            // The server's remaining cooldown replaces the local one, so the text under the button
            // corrects itself.
            cooldownEndAt = DateTime.Now.AddSeconds(int.Parse(dr["CooldownRemain"].ToString()));
            StartCoroutine(notice(Lang.T("On Cooldown!")));
        }
        else if (result == "4")
        {
            // Results 4 and 5 reload status so the flags and button catch up with the server.
            StartCoroutine(notice(Lang.T("Event Closed!")));
            yield return loadStatus();
        }
        else if (result == "5")
        {
            StartCoroutine(notice(Lang.T("Beast Defeated!")));
            yield return loadStatus();
        }
        else if (result != "1")
        {
            // Any other result except 1: the Error value "Busy" gets the retry text, every other
            // value gets "No Team!".
            string err = dr["Error"] == DBNull.Value ? "" : dr["Error"].ToString();
            StartCoroutine(notice(Lang.T(err == "Busy" ? "Server busy, try again!" : "No Team!")));
        }
        else
        {
            // A failed parse leaves 0, and a null Drops or gift field becomes an empty string.
            long.TryParse(dr["Dame"].ToString(), out pendingDame);
            long.TryParse(dr["HP"].ToString(), out pendingHp);
            long.TryParse(dr["MaxHP"].ToString(), out pendingMaxHp);
            int.TryParse(dr["FameGain"].ToString(), out pendingFameGain);
            pendingLastHit = dr["LastHit"].ToString() == "1";
            pendingDrops = dr["Drops"] == DBNull.Value ? "" : dr["Drops"].ToString();
            int.TryParse(dr["GiftItem"].ToString(), out pendingGiftItem);
            int.TryParse(dr["GiftQty"].ToString(), out pendingGiftQty);
            pendingGiftName = dr["GiftName"] == DBNull.Value ? "" : dr["GiftName"].ToString();
            pendingGiftImg = dr["GiftImg"] == DBNull.Value ? "" : dr["GiftImg"].ToString();
            hasPending = true; // popup + reveals run after the replay closes

            // BattleContext is filled before the scene loads; additive loading keeps this scene
            // and its pending fields alive until OnClose fires.
            BattleContext.IdGame = int.Parse(dr["Id"].ToString());
            BattleContext.OpponentName = txtCurentBeast.text;
            // Example: 12345 damage gives "-12,345 HP" using the current culture's group
            // separator.
            BattleContext.EndTitle = pendingLastHit
                ? Lang.T("FINAL BLOW!") : "-" + n0(pendingDame.ToString()) + " HP";
            BattleContext.OnClose = onBattleClosed;
            SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
        }
    }

    // --- afterBattle: once the replay is closed, battle report popup first, then status reload ---
    private void onBattleClosed()
    {
        StartCoroutine(afterBattle());
    }

    private IEnumerator afterBattle()
    {
        // The flag is cleared before anything yields, so a second close callback skips the popup
        // and only reloads.
        if (hasPending)
        {
            hasPending = false;
            // Shows the HP from the attack reply at once; loadStatus later overwrites it with
            // fresh server data.
            showHp(pendingHp, pendingMaxHp);
            yield return showReward(); // popup + reveal chain
        }
        yield return loadStatus();
    }

    private IEnumerator showReward()
    {
        // Without the popup panel, a short notice replaces the report and no reveals play.
        if (panelReward == null)
        {
            StartCoroutine(notice(Lang.T("Dame: ") + n0(pendingDame.ToString()) + "  +" +
                                  pendingFameGain + " " + Lang.T("Fame")));
            yield break;
        }

        if (txtRewardTitle != null)
            txtRewardTitle.text = Lang.T(pendingLastHit ? "BEAST SLAIN!" : "Hit landed!");
        if (txtRewardDame != null)
            txtRewardDame.text = Lang.T("Dame: ") + n0(pendingDame.ToString());
        if (txtRewardFame != null)
            txtRewardFame.text = "+" + pendingFameGain + " " + Lang.T("Fame");
        if (txtRewardLastHit != null)
        {
            txtRewardLastHit.gameObject.SetActive(pendingLastHit);
            txtRewardLastHit.text = Lang.T("Final blow bonus!");
        }
        // The gift counts only with the final blow and a positive item id.
        bool hasGift = pendingLastHit && pendingGiftItem > 0;
        if (imgGiftBox != null) imgGiftBox.SetActive(hasGift);
        if (txtGiftMail != null)
        {
            txtGiftMail.gameObject.SetActive(hasGift);
            txtGiftMail.text = Lang.T("Gift box sent to your mail!");
        }
        layoutReward(hasGift);

        ScrCommon.ShowPanel(this, panelReward);

        // Reward reveals: per-drop reveals, then the Final Blow gift box reveal.
        if (panelReveal == null || imgRevealBg == null || imgRevealIcon == null) yield break;
        if (!string.IsNullOrEmpty(pendingDrops))
        {
            // Each yield waits for one reveal, so they play one after another; e.g. "a|3|Name|img"
            // reveals Name with quantity 3, an unparsable quantity falls back to 1 and an empty
            // image gives no icon.
            foreach (string piece in pendingDrops.Split(';'))
            {
                string[] f = piece.Split('|');
                if (f.Length < 4) continue;
                Sprite icon = f[3].Length > 0 ? ScrCommon.LoadSprite("Images/" + f[3]) : null;
                long q;
                yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel,
                    icon, ScrCommon.WithQty(ScrCommon.ItemName(f[2]), long.TryParse(f[1], out q) ? q : 1),
                    1.2f, UiHalo.Style.Burst);
            }
        }
        if (hasGift)
        {
            Sprite gift = pendingGiftImg.Length > 0 ? ScrCommon.LoadSprite("Images/" + pendingGiftImg) : null;
            yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, gift,
                Lang.T("Gift Box: ") + ScrCommon.WithQty(ScrCommon.ItemName(pendingGiftName), pendingGiftQty),
                1.2f, UiHalo.Style.Burst);
        }
    }

    // The gift box only exists for the Final Blow: with the box shown the panel is
    // taller, and every row keeps its distance from the top edge.
    private void layoutReward(bool hasGift)
    {
        // Without the gift top is 175: box height 350, title at 110, damage 25, fame -35,
        // final-blow line -85, close button 160; with the gift top is 310 and the box grows to
        // 620.
        float top = hasGift ? 310f : 175f; // half the box height
        setY(panelReward.transform, "Box",               0f, top * 2f);
        setY(panelReward.transform, "Title",             top - 65f);
        setY(panelReward.transform, "TextRewardDame",    top - 150f);
        setY(panelReward.transform, "TextRewardFame",    top - 210f);
        setY(panelReward.transform, "TextRewardLastHit", top - 260f);
        setY(panelReward.transform, "ButtonCloseInfo",   top - 15f);
    }

    /// <summary>
    /// A missing child is skipped; the height changes only when positive, so the default -1 keeps
    /// the size.
    /// </summary>
    private static void setY(Transform parent, string child, float y, float height = -1f)
    {
        Transform t = parent.Find(child);
        if (t == null) return;
        RectTransform rt = t.GetComponent<RectTransform>();
        rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
        if (height > 0f) rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
    }

    // --- Rank panel: one row per hitter clone of the template, my row gold-tinted ---
    private IEnumerator openRank()
    {
        DataTable dt = null;
        // A null table still clears the old rows and opens an empty panel.
        yield return Connect.Exec3("EXECUTE dbo.P3BossFightRank", (d) => dt = d);

        for (int i = content.childCount - 1; i >= 1; i--) // drop the previous rows, never the template
            Destroy(content.GetChild(i).gameObject);

        RectTransform tmpl = rootRow.GetComponent<RectTransform>();
        float x = tmpl.anchoredPosition.x;
        float top = tmpl.anchoredPosition.y;
        // Rows sit 8 px apart: with a 100 px template they go at top, top-108, top-216.
        float height = tmpl.sizeDelta.y + 8f;
        float y = top;
        if (dt != null)
        {
            foreach (DataRow row in dt.Rows)
            {
                int rankNo;
                int.TryParse(row["RankNo"].ToString(), out rankNo);
                bool isMe = row["IsMe"].ToString() == "1";
                GameObject item = Instantiate(rootRow, content); // clone the hidden template row
                item.SetActive(true);
                item.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, y);
                buildRankRow(item, rankNo, row, isMe);
                y -= height;
            }
        }
        // Content height equals rows times step, e.g. 3 rows of 108 give 324, so the scroll view
        // fits the list.
        content.sizeDelta = new Vector2(content.sizeDelta.x, top - y);

        if (txtMyRank != null)
            txtMyRank.text = Lang.T("My Rank: ") + (myRank > 0 ? myRank.ToString() : "-") + "    " +
                             Lang.T("Dame: ") + abbr(myDame);

        panelRank.SetActive(true);
        Transform title = panelRank.transform.Find("Title");
        if (title != null) title.GetComponent<TextMeshProUGUI>().text =
            Lang.T("Damage Ranking");
    }

    // Fills one row clone of the hidden template.
    private static void buildRankRow(GameObject item, int rankNo, DataRow row, bool isMe)
    {
        Transform t = item.transform;

        // The player's own row gets a pale yellow background; all others are white.
        Image bg = item.GetComponent<Image>();
        if (bg != null) bg.color = isMe
            ? (Color)new Color32(255, 234, 160, 255)
            : Color.white;

        Color[] colMedal = new Color[] // #1-#3 gem badges
        {
            new Color32(243, 193, 74, 255), // gold
            new Color32(200, 204, 212, 255), // silver
            new Color32(205, 127, 50, 255), // bronze
        };

        Transform badge = t.Find("ImageBadge");
        if (badge != null)
        {
            // Gem badges exist only for ranks 1 to 3; colMedal is indexed by rank minus one.
            badge.gameObject.SetActive(rankNo >= 1 && rankNo <= 3);
            if (rankNo >= 1 && rankNo <= 3)
                badge.GetComponent<Image>().color = colMedal[rankNo - 1];
        }
        TextMeshProUGUI number = t.Find("TextRank").GetComponent<TextMeshProUGUI>();
        number.text = rankNo.ToString();
        number.color = rankNo <= 3 ? Color.white : ColOrange; // numeral on top of the gem

        TextMeshProUGUI nameText = t.Find("TextName").GetComponent<TextMeshProUGUI>();
        nameText.text = row["Name"].ToString();
        nameText.color = isMe ? ColOrange : (Color)new Color32(50, 50, 50, 255);
        t.Find("TextLv").GetComponent<TextMeshProUGUI>().text =
            row["Lv"] == DBNull.Value ? "" : Lang.T("Lv: ") + row["Lv"];
        t.Find("TextDame").GetComponent<TextMeshProUGUI>().text =
            abbr(row["Dame"].ToString());

        // Ninja ids are comma-separated with empties dropped; at most three heads are shown,
        // unused slots are hidden and ids past the third are ignored.
        string[] ninjaIds = row["Ninjas"] == DBNull.Value
            ? new string[0]
            : row["Ninjas"].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < 3; i++)
        {
            Transform head = t.Find("ImageNinja" + i);
            if (head == null) continue;
            head.gameObject.SetActive(i < ninjaIds.Length);
            if (i < ninjaIds.Length)
                head.GetComponent<Image>().sprite =
                    ScrCommon.LoadSprite("Images/ninja/head/" + ninjaIds[i]);
        }
    }

    // --- Stat cells: small pale label over the gold value ---
    private static string stat(string label, string value)
    {
        // Trailing spaces and colons are trimmed, so "Fame: " becomes a small "Fame" above the
        // value.
        return "<size=60%><color=#fff2d0>" + label.TrimEnd(' ', ':') + "</color></size>\n" +
             "<color=#f3c14a>" + value + "</color>";
    }

    // --- Rank-row number shortening: raw dame in the DB, display only rounds it ---
    private static string abbr(string number)
    {
        long n;
        // Non-numeric input comes back as is; values under 1000 print in full. Example: 12345
        // gives "12.3K", 1500000000 gives "1.5B".
        if (!long.TryParse(number, out n)) return number;
        if (n >= 1000000000) return trim(n / 1e9) + "B";
        if (n >= 1000000) return trim(n / 1e6) + "M";
        if (n >= 1000) return trim(n / 1e3) + "K";
        return n.ToString();
    }

    private static string trim(double d)
    {
        // From 100 up the fraction is cut off, so 999999 gives "999K"; below that one decimal is
        // rounded, so 99.96 prints "100", with a dot in any culture.
        return d >= 100 ? ((long)d).ToString()
                        : d.ToString("0.#", CultureInfo.InvariantCulture); // "12.3K"
    }

    // --- Thousands-separated number: raw int in, formatted string out ---
    private static string n0(string number)
    {
        long n;
        // Grouped with the current culture's separator; non-numeric input, such as an empty
        // string, comes back unchanged.
        return long.TryParse(number, out n) ? n.ToString("N0") : number;
    }

    /// <summary>
    /// myDame starts at "0" so the rank footer has a number before the first status load.
    /// </summary>
    private string startText = "", myDame = "0";
    /// <summary>
    /// NaN marks that the base Y of the closing label is not captured yet.
    /// </summary>
    private float countdownBaseY = float.NaN;

    // --- Notice: fade-in, hold, fade-out ---
    private IEnumerator notice(string text)
    {
        // Callers start this without waiting, so the flow that raised the notice carries on while
        // it shows.
        yield return ScrCommon.Notice(panelNotice, txtNotice, text, 2f);
    }
}

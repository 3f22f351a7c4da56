/*
 * Replays one stored battle from a database row on a Unity UI canvas, then shows a result screen
 * with team totals, per-fighter damage and knockouts, and beast tabs. Start wires the buttons and
 * calls init, which reads the one-shot BattleContext values, loads the row through loadBattleData
 * and passes it to playResult. playResult turns the semicolon-separated log into a LogInfo of Ev
 * records with parseLog and maps attacker and defender onto the top and bottom views from MeAtk.
 * It then plays each event through playLog's handlers, and applyFinalState and showEnd draw the
 * settled state. Each timed loop in this class advances by Time.deltaTime times speed and stops
 * early once skipRequested is set, so the speed and skip buttons reach every running animation at
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.U2D;
using TMPro;

public class ScrReplay : MonoBehaviour
{
    /// <summary>
    /// References for one side of the battle area, top or bottom. assignViews decides on each
    /// replay which side is the attacker, so the same SideView can be attacker in one run and
    /// defender in the next. home is excluded from serialization; Start captures it and it is later
    /// used to reset positions, place the clash cut-in and anchor stat popups.
    /// </summary>
    [Serializable]
    public class SideView
    {
        public RectTransform rect;
        public Image img;
        public Image imgSkill;
        public Image imgPlatform;
        public Image imgElem;
        public Image imgStar;
        public Image imgStatIcon;
        public Image imgCard;
        public Image imgFx;
        public Image imgElemBg;
        public Image imgBar;
        public Image imgElemDisc;
        public TextMeshProUGUI txtStat;
        public TextMeshProUGUI txtCount;
        public TextMeshProUGUI txtRole;
        public TextMeshProUGUI txtName;
        public TextMeshProUGUI txtLv;
        /// <summary>
        /// refreshSlots walks slotHead.Length and indexes slotFrame, slotLv and slotGlow with the
        /// same index, so those arrays must be at least as long as slotHead; slotElem is
        /// bounds-checked separately.
        /// </summary>
        public Image[] imgLvDigits = new Image[3];
        public Image[] slotElem = new Image[3];
        public Image[] slotHead = new Image[3];
        public Image[] slotFrame = new Image[3];
        public Image[] slotGlow = new Image[3];
        public TextMeshProUGUI[] slotLv = new TextMeshProUGUI[3];
        /// <summary>
        /// refreshBeasts fills these in order from the team list and hides any icon past the list's
        /// end.
        /// </summary>
        public Image[] imgBeast = new Image[5];
        [NonSerialized]
        public Vector2 home;
    }
    /// <summary>
    /// Result-screen level digits and beast-tab icons, filled in showEnd through setLvDigits and
    /// fillBeastTab.
    /// </summary>
    public Image[] imgLvDigitsMe = new Image[3];
    public Image[] imgLvDigitsEnemy = new Image[3];
    public Image[] imgTabBeastMe = new Image[5];
    public Image[] imgTabBeastEnemy = new Image[5];

    /// <summary>
    /// statPopup colours a gain with ColAtk, a loss with ColDef and a loss that killed with
    /// ColDeath; name, revive and hook popups use ColRevive.
    /// </summary>
    static readonly Color ColAtk = new Color32(76, 217, 100, 255);
    static readonly Color ColDef = new Color32(255, 159, 28, 255);
    static readonly Color ColDeath = new Color32(255, 59, 48, 255);
    static readonly Color ColRevive = new Color32(255, 214, 10, 255);
    /// <summary>
    /// Lineup strings encode roster index i as the letter base + i: attacker index 2 is 'C' and
    /// defender index 2 is 'M'; refreshSlots only tests whether each letter is present.
    /// </summary>
    const char AtkLetter = 'A', DefLetter = 'K';
    const float BeastDimAlpha = 0.35f;
    /// <summary>
    /// Seconds at speed 1; because loops add deltaTime * speed, speed 3 finishes a 1.2 s skill in
    /// about 0.4 s.
    /// </summary>
    const float SkillDuration = 1.2f, PopupDuration = 0.7f, SmokeDuration = 0.6f;
    /// <summary>
    /// Keyed by resource path and static, so frames loaded for one replay are reused by the next;
    /// getFrames checks cached arrays for destroyed sprites before returning them.
    /// </summary>
    static readonly Dictionary<string, Sprite[]> frameCache = new Dictionary<string, Sprite[]>();
    public GameObject panelBattle, panelEnd;
    public Button buttonSkip, buttonSpeed, buttonReplay, buttonClose;
    public NinjaClashAnimator clashAnimator;
    public SideView viewTop, viewBottom;
    public TextMeshProUGUI txtSpeed, txtPopupTemplate;
    public Sprite[] spSpeed;

    public TextMeshProUGUI textWinLose, textIdGame;
    public TextMeshProUGUI txtSumMe, txtSumEnemy, txtLeftMe, txtLeftEnemy;
    public TextMeshProUGUI txtLvMe, txtLvEnemy, txtNameMe, txtNameEnemy, txtTurns;
    public GameObject imageWin, imageLose;
    public RectTransform contentStats;
    public Image imgVs, imgVsEnd, imgBannerGlow;

    public Image imgBg, imgIntroVs, imgIntroStart, imgPowerRing, imgBannerWin, imgBannerLose;
    public Sprite sprBg, sprBgDark, sprBarAtk, sprBarDef;
    public Sprite[] spLvDigits; // ảnh số Lv 0-9
    /// <summary>
    /// Indexed directly by beast id 1..10, so entry 0 is blank; playBeast checks the id range
    /// before indexing.
    /// </summary>
    static readonly string[] BeastNames = { "", "Shukaku", "Matatabi", "Isobu", "Son Goku", "Kokuo", "Saiken",
        "Chomei", "Gyuki", "Kurama", "Jubi" };

    public Image imgClashAtk, imgClashDef, imgClashKunai, imgFlash;
    public TextMeshProUGUI txtCounter;

    const float DayBgTint = 0.6f;
    /// <summary>
    /// ClashSpreadX/Y place the two cut-in images either side of the clash centre, and ClashPush is
    /// how far the defender image is knocked along the clash direction.
    /// </summary>
    const float ClashSpreadX = 220f, ClashSpreadY = 62f, ClashPush = 22f;
    const float ClashIn = 0.15f, ClashFly = 0.25f, ClashHold = 0.6f, ClashFade = 0.2f;
    const float FlashIn = 0.06f, FlashOut = 0.2f, FlashAlpha = 0.55f;
    /// <summary>
    /// True while a panel shake runs; shakeBattle ignores new requests until runThen clears it.
    /// </summary>
    bool shaking;

    public Sprite sprTabOn, sprTabOff;
    public Sprite[] spLvGold; // digits of result badges, striped gold
    static readonly Color ColAtkPaper = new Color32(46, 158, 62, 255);
    static readonly Color ColDefPaper = new Color32(224, 122, 0, 255);
    static readonly Color ColBrown = new Color32(74, 42, 18, 255);
    static readonly Color ColBrownSoft = new Color32(138, 106, 74, 255);
    public TextMeshProUGUI txtResultTitle;
    public Image imgBestNinja;
    public GameObject goMvp;
    public TextMeshProUGUI txtMvpName, txtMvpDmg, txtMvpKills;
    public Button btnTabSummary, btnTabNinja, btnTabBeast, btnStronger, btnSummon;
    public GameObject panelTabSummary, panelTabNinja, panelTabBeast;

    const float StatPopupBeside = 220f, StatPopupUp = 40f, StatPopupStep = 40f;
    const float StatPopupHold = 0.9f, StatPopupFade = 0.25f;
    /// <summary>
    /// Set on the first call so applyOutlines styles the texts once; texts that are inactive at
    /// that moment are skipped by outline and stay unstyled.
    /// </summary>
    bool outlinesApplied;
    const float StatRoll = 0.3f;

    /// <summary>
    /// Taken from the row's Id column so the replay button can reload the same battle.
    /// </summary>
    int currentIdGame;
    /// <summary>
    /// Playback multiplier, always 1, 2 or 3; clamped when read from PlayerPrefs and cycled by
    /// cycleSpeed.
    /// </summary>
    int speed = 1;
    bool skipRequested;
    bool meAtk = true;
    LogInfo info;
    SideView viewAtk, viewDef;
    readonly List<TextMeshProUGUI> popups = new List<TextMeshProUGUI>();
    readonly Dictionary<Image, Vector2> aniDefaultSize = new Dictionary<Image, Vector2>();
    /// <summary>
    /// Values last passed to setStat; deltas for popups are measured against these, so they must
    /// change only through setStat.
    /// </summary>
    int curAtkVal, curDefVal;
    /// <summary>
    /// Running roll coroutines: index 0 for the attacker stat text, 1 for the defender.
    /// </summary>
    readonly Coroutine[] statRoll = new Coroutine[2];
    string meName, enemyName, opponentName, endTitle;
    int meLv, enemyLv;
    GameObject[] hudObjects;
    /// <summary>
    /// Shared by the close button and leaveTo so a second tap cannot start a second scene change.
    /// </summary>
    bool closing;

    /// <summary>
    /// Runs at subsystem registration, before any scene loads, so cached sprite arrays from a
    /// previous play session are dropped when statics survive between sessions.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void resetStatics()
    {
        frameCache.Clear();
    }

    void Start()
    {
        // The canvas renders with the camera ScrCommon finds for the calling scene.
        GetComponent<Canvas>().worldCamera = findCallerCamera();
        ScrMain.SetBarsVisible(false);
        if (AudioPlayerManager.bgAudio2 != null) AudioPlayerManager.bgAudio2.Stop();

        // Replay runs through ScrCommon.Guarded and reloads the row by currentIdGame instead of
        // reusing the parsed log.
        buttonReplay.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, replayBattle())));
        buttonSkip.onClick.AddListener(() => { skipRequested = true; });
        if (buttonSpeed != null) buttonSpeed.onClick.AddListener(cycleSpeed);
        // The first tap sets closing, restores the bars, notifies BattleContext.OnClose and
        // unloads this additive scene; later taps return at once.
        buttonClose.onClick.AddListener(() =>
        {
            if (closing) return;
            closing = true;
            ScrMain.SetBarsVisible(true);
            BattleContext.OnClose?.Invoke();
            SceneManager.UnloadSceneAsync("SceneReplay");
        });
        if (btnTabSummary != null) btnTabSummary.onClick.AddListener(() => selectTab(0));
        if (btnTabNinja != null) btnTabNinja.onClick.AddListener(() => selectTab(1));
        if (btnTabBeast != null) btnTabBeast.onClick.AddListener(() => selectTab(2));
        if (btnStronger != null) btnStronger.onClick.AddListener(() => leaveTo("SceneTeam"));
        if (btnSummon != null) btnSummon.onClick.AddListener(() => leaveTo("SceneHouse1"));

        // A stored value outside the range is clamped, so 0 plays at x1 and 5 at x3.
        speed = Mathf.Clamp(PlayerPrefs.GetInt("replaySpeed", 1), 1, 3);
        refreshSpeedText();
        // home must be captured here, before resetBattleUI or any animation moves the rects,
        // because every later reset returns to it.
        viewTop.home = viewTop.rect.anchoredPosition;
        viewBottom.home = viewBottom.rect.anchoredPosition;
        // The template is only cloned by statPopup and popup, so the original stays hidden.
        if (txtPopupTemplate != null) txtPopupTemplate.gameObject.SetActive(false);
        if (imgVs != null) imgVs.sprite = ScrCommon.LoadSprite("Images/battle/vs");
        setSprite(imgVsEnd, ScrCommon.LoadSprite("Images/battle/vs"));
        // Hidden until playResult starts an animated playback.
        buttonSkip.gameObject.SetActive(false);

        StartCoroutine(init());
    }

    void OnDestroy()
    {
        // Restores the bars even when the scene goes away without the close button, and resumes
        // bgAudio2 unless the "music" preference is 1.
        ScrMain.SetBarsVisible(true);
        if (PlayerPrefs.GetInt("music") != 1 && AudioPlayerManager.bgAudio2 != null)
            AudioPlayerManager.bgAudio2.Play();
    }

    IEnumerator init()
    {
        // Each BattleContext value is read and then cleared, so a later opening of this scene does
        // not inherit the skip flag, opponent name or end title.
        bool skipAnimation = BattleContext.SkipAnimation;
        BattleContext.SkipAnimation = false;
        opponentName = BattleContext.OpponentName;
        BattleContext.OpponentName = null;
        endTitle = BattleContext.EndTitle;
        BattleContext.EndTitle = null;
        // The animation table is loaded before any event looks up a code in it.
        if (!AniTable.Loaded) yield return AniTable.Load();
        DataRow dr = null;
        yield return loadBattleData(BattleContext.IdGame, r => dr = r);
        // With no row the battle panel is hidden and the end panel shows a load-failure message
        // with every summary field blanked and the replay button hidden.
        if (dr == null)
        {
            panelBattle.SetActive(false);
            textWinLose.text = Lang.T("Load failed!");
            textIdGame.text = "";
            imageWin.SetActive(false);
            imageLose.SetActive(false);
            setText(txtLvMe, "");
            setText(txtLvEnemy, "");
            setText(txtNameMe, "");
            setText(txtNameEnemy, "");
            setText(txtSumMe, "");
            setText(txtSumEnemy, "");
            setText(txtLeftMe, "");
            setText(txtLeftEnemy, "");
            setText(txtTurns, "");
            setActive(btnStronger, false);
            setActive(btnSummon, false);
            setActive(btnTabBeast, false);
            selectTab(0);
            buttonReplay.gameObject.SetActive(false);
            panelEnd.SetActive(true);
            yield break;
        }
        yield return playResult(dr, skipAnimation);
    }

    /// <summary>
    /// Reloads the battle by currentIdGame and always animates it; a null row leaves the current
    /// screen as it is.
    /// </summary>
    IEnumerator replayBattle()
    {
        DataRow dr = null;
        yield return loadBattleData(currentIdGame, r => dr = r);
        if (dr != null) yield return playResult(dr, false);
    }

    IEnumerator loadBattleData(int idGame, Action<DataRow> callback)
    {
        // The callback receives the row; both callers treat a null row as a failed load.
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P4BattleLog @Id = " + idGame, callback);
    }

    IEnumerator playResult(DataRow dr, bool skipAnim)
    {
        // Win is true only when the column text is exactly "True"; DBNull or any other text counts
        // as a loss, and a DBNull log becomes an empty string.
        currentIdGame = int.Parse(dr["Id"].ToString());
        bool win = dr["Win"] != DBNull.Value && dr["Win"].ToString() == "True";
        string log = dr["Log"] != DBNull.Value ? dr["Log"].ToString() : "";
        // MeAtk per-client (không lưu trong log) → serve nào cũng đúng ai là mình.
        string meAtkStr = col(dr, "MeAtk");
        // A missing or DBNull MeAtk column yields null, so the player is then treated as the
        // attacker.
        meAtk = meAtkStr == null || meAtkStr == "1" || meAtkStr == "True";
        string atkName = col(dr, "AtkName"), defName = col(dr, "DefName");
        int atkLv = parseInt(col(dr, "AtkLv")), defLv = parseInt(col(dr, "DefLv"));
        // Names and levels are stored per role; these lines map them to me and enemy by meAtk.
        meName = meAtk ? atkName : defName;
        meLv = meAtk ? atkLv : defLv;
        enemyName = meAtk ? defName : atkName;
        enemyLv = meAtk ? defLv : atkLv;
        // The enemy name falls back first to the opponent name from BattleContext, then to the
        // localized "Enemy"; an empty own name becomes "You".
        if (string.IsNullOrEmpty(enemyName)) enemyName = opponentName;
        if (string.IsNullOrEmpty(enemyName)) enemyName = Lang.T("Enemy");
        if (string.IsNullOrEmpty(meName)) meName = Lang.T("You");
        info = parseLog(log);
        assignViews();

        // Skip and leftover popups are cleared before a replay, otherwise a skip from the previous
        // run would cut the new one short.
        skipRequested = false;
        clearPopups();
        panelBattle.SetActive(true);
        applyOutlines();
        resetBattleUI();
        // Animation runs only when not asked to skip and the log produced events; otherwise the
        // code goes straight to the final state and result screen.
        if (!skipAnim && info.events.Count > 0)
        {
            panelEnd.SetActive(false);
            buttonSkip.gameObject.SetActive(true);
            yield return playIntro();
            if (!skipRequested) yield return playLog();
            // The log is not played when skip was pressed during the intro, but applyFinalState
            // still draws the outcome.
            buttonSkip.gameObject.SetActive(false);
        }

        applyFinalState();
        showEnd(win);
    }

    /// <summary>
    /// Credits each side with the drop in the opponent's value since the previous record, never a
    /// negative amount: if prevDef is 500 and e.defVal is 320, the attacker slot gains 180, and a
    /// rise in the value adds 0.
    /// </summary>
    static void credit(long[] atkDmg, long[] defDmg, int atkSlot, int defSlot,
        int prevAtk, int prevDef, Ev e)
    {
        atkDmg[atkSlot] += Math.Max(0, prevDef - e.defVal); // atk hit def
        defDmg[defSlot] += Math.Max(0, prevAtk - e.atkVal); // def hit atk
    }

    // ---------------- Log parsing ----------------

    static LogInfo parseLog(string log)
    {
        // Records are separated by ';' and fields by ':'. The first field picks the kind, and
        // records with too few fields or an unknown kind are skipped. Each kept event carries a
        // snapshot of remaining counts, slot states, lineup and cast beasts, so playback and the
        // final state read them directly without recomputing.
        var info = new LogInfo();
        if (string.IsNullOrEmpty(log)) return info;
        // prev is the last K record and decides when an F brings in a new fighter;
        // lastEvWithLineup lets an L record update the event just before it.
        Ev prev = null, lastEvWithLineup = null;
        string lastLineup = null;
        // These arrays are replaced by withBeast, never changed in place, so events that took a
        // reference keep their own snapshot.
        int[] atkBeasts = new int[0], defBeasts = new int[0];
        int atkLeft = 0, defLeft = 0;
        // Slot state per side: 0 = chưa dùng, 1 = đang dùng, 2 = chết.
        int[] curAtkSlots = null, curDefSlots = null;
        // -1 means no fighter of that side is on the field; damage is credited only while both
        // slots are set.
        int curAtkSlot = -1, curDefSlot = -1;
        long[] atkDmg = null, defDmg = null;
        int[] atkKills = null, defKills = null;
        int prevAtk = 0, prevDef = 0;
        foreach (string raw in log.Split(';'))
        {
            if (string.IsNullOrEmpty(raw)) continue;
            string[] p = raw.Split(':');
            Ev evv = null;
            switch (p[0])
            {
                case "R": // initial roster: R:..:..:atkRoster:defRoster, fighter = ninja|orig|lv|star|attr|name[|tier|beast]
                    // A roster needs at least five fields. hasRoster requires fighters on both
                    // sides, the team sums add each fighter's orig value, and the per-slot arrays
                    // are sized here, so any record before R sees them as null.
                    if (p.Length < 5) break;
                    parseRoster(p[3], info.atk);
                    parseRoster(p[4], info.def);
                    info.hasRoster = info.atk.Count > 0 && info.def.Count > 0;
                    foreach (Fighter f in info.atk) info.atkSum += f.orig;
                    foreach (Fighter f in info.def) info.defSum += f.orig;
                    atkLeft = info.atk.Count;
                    defLeft = info.def.Count;
                    curAtkSlots = new int[info.atk.Count];
                    curDefSlots = new int[info.def.Count];
                    atkDmg = new long[info.atk.Count];
                    defDmg = new long[info.def.Count];
                    atkKills = new int[info.atk.Count];
                    defKills = new int[info.def.Count];
                    break;
                case "F": // opening frame: F:atkNinja:defNinja:atkHp:defHp:...
                case "K": // kill frame:    K:atkNinja:defNinja:atkHp:defHp:...
                    // Fight and kill records need at least eleven fields; only the ninja ids and
                    // the two values after the record are read.
                    if (p.Length < 11) break;
                    evv = new Ev
                    {
                        kind = p[0],
                        atkNinja = parseInt(p[1]),
                        defNinja = parseInt(p[2]),
                        atkVal = parseInt(p[3]),
                        defVal = parseInt(p[4])
                    };
                    if (p[0] == "F")
                    {
                        // A side counts as new on the first F, or when the last K left its value
                        // at 0; prev is only set by K records.
                        evv.atkNew = prev == null || prev.atkVal == 0;
                        evv.defNew = prev == null || prev.defVal == 0;
                        // First appearance is queueing, not necessarily the ninja's real slot.
                        if (evv.atkNew && curAtkSlots != null) { curAtkSlot = nextQueuedSlot(curAtkSlots); if (curAtkSlot >= 0) curAtkSlots[curAtkSlot] = 1; }
                        if (evv.defNew && curDefSlots != null) { curDefSlot = nextQueuedSlot(curDefSlots); if (curDefSlot >= 0) curDefSlots[curDefSlot] = 1; }
                        // An F resets the damage baselines to the incoming fighters' values.
                        prevAtk = evv.atkVal;
                        prevDef = evv.defVal;
                    }
                    else
                    {
                        // Damage and kills are credited only when a roster exists and both sides
                        // currently hold a slot.
                        if (curAtkSlots != null && curAtkSlot >= 0 && curDefSlot >= 0)
                        {
                            credit(atkDmg, defDmg, curAtkSlot, curDefSlot, prevAtk, prevDef, evv);
                            // A defender value of 0 credits a kill to the attacker slot and marks
                            // the defender slot dead (2); the attacker case is symmetric.
                            if (evv.defVal == 0) { atkKills[curAtkSlot]++; curDefSlots[curDefSlot] = 2; }
                            if (evv.atkVal == 0) { defKills[curDefSlot]++; curAtkSlots[curAtkSlot] = 2; }
                        }
                        prevAtk = evv.atkVal;
                        prevDef = evv.defVal;
                        // A side that drops to 0 loses one from its remaining count and its slot
                        // is cleared, so the next F queues the next unused slot.
                        if (evv.atkVal == 0) { atkLeft--; curAtkSlot = -1; }
                        if (evv.defVal == 0) { defLeft--; curDefSlot = -1; }
                        prev = evv;
                    }
                    if (curAtkSlots != null)
                    {
                        // Cloned because later records keep mutating the live slot arrays; without
                        // the copy every event would show the final state.
                        evv.atkSlotState = (int[])curAtkSlots.Clone();
                        evv.defSlotState = (int[])curDefSlots.Clone();
                    }
                    break;
                case "S1":
                case "S2": // skill: S1:skill:atkHp:defHp:...:bapic:reviveCount
                    // Skill records need ten fields; the field holding bapic and the revive count
                    // is read only when at least twelve are present.
                    if (p.Length < 10) break;
                    evv = new Ev
                    {
                        kind = p[0],
                        aniCode = aniCodeOf(p[1]),
                        atkVal = parseInt(p[2]),
                        defVal = parseInt(p[3])
                    };
                    if (p.Length >= 12)
                    {
                        evv.bapic = parseInt(p[10]);
                        evv.reviveCount = parseInt(p[11]);
                    }
                    // With twelve or more fields a record revives when bapic is 17 or 18; shorter
                    // records revive when the skill token is "4".
                    evv.revive = p.Length >= 12 ? evv.bapic == 17 || evv.bapic == 18 : p[1] == "4";
                    if (atkDmg != null && curAtkSlot >= 0 && curDefSlot >= 0)
                        credit(atkDmg, defDmg, curAtkSlot, curDefSlot, prevAtk, prevDef, evv);
                    prevAtk = evv.atkVal;
                    prevDef = evv.defVal;
                    if (evv.revive)
                    {
                        // A revive count of 0 or missing is taken as 1. Each unit returns the
                        // first dead slot to unused, so [2,1,2] with one revive becomes [0,1,2]
                        // and a later F can queue that slot again.
                        int amt = evv.reviveCount > 0 ? evv.reviveCount : 1;
                        if (p[0] == "S1")
                        {
                            atkLeft += amt;
                            if (curAtkSlots != null)
                                for (int k = 0; k < amt; k++) reviveFirstDead(curAtkSlots);
                        }
                        else
                        {
                            defLeft += amt;
                            if (curDefSlots != null)
                                for (int k = 0; k < amt; k++) reviveFirstDead(curDefSlots);
                        }
                    }
                    if (curAtkSlots == null) break;
                    evv.atkSlotState = (int[])curAtkSlots.Clone();
                    evv.defSlotState = (int[])curDefSlots.Clone();
                    break;
                case "C2":
                case "C": // clash: C:atk%:def%:atkHp:defHp:...:aniCode:extraAni...
                    // Clash records need nine fields; C2 marks the defender as the winner.
                    if (p.Length < 9) break;
                    evv = new Ev
                    {
                        kind = p[0],
                        clashAtkPct = parseInt(p[1]),
                        clashDefPct = parseInt(p[2]),
                        atkVal = parseInt(p[3]),
                        defVal = parseInt(p[4]),
                        clashDefWins = p[0] == "C2" // winner là defender
                    };
                    // The animation code comes only from field 11 when it is two characters and
                    // not "--"; otherwise it stays null and the cut-in is skipped.
                    if (p.Length >= 12 && p[11].Length == 2 && p[11] != "--")
                        evv.aniCode = p[11];
                    // Every two-character field from index 12 on becomes an extra animation played
                    // after the clash; other fields there are ignored.
                    if (p.Length >= 13)
                    {
                        var extra = new List<string>();
                        for (int k = 12; k < p.Length; k++)
                            if (p[k].Length == 2) extra.Add(p[k]);
                        evv.extraAni = extra.ToArray();
                    }
                    // Clash records move the baselines but credit no damage and leave slot states
                    // untouched.
                    prevAtk = evv.atkVal;
                    prevDef = evv.defVal;
                    break;
                case "B1":
                case "B2": // linh thú: B1:beastId:skillType:atkHp:defHp:...
                    // Beast records need ten fields.
                    if (p.Length < 10) break;
                    evv = new Ev
                    {
                        kind = p[0],
                        beastId = parseInt(p[1]),
                        beastSkillType = parseInt(p[2]),
                        atkVal = parseInt(p[3]),
                        defVal = parseInt(p[4])
                    };
                    // A two-character field 12 wins; otherwise ids 1..9 map to "B1".."B9" and id
                    // 10 to "BT", and out-of-range ids get no code.
                    if (p.Length >= 13 && p[12].Length == 2) evv.aniCode = p[12];
                    else if (evv.beastId >= 1 && evv.beastId <= 10)
                        evv.aniCode = evv.beastId == 10 ? "BT" : "B" + evv.beastId;
                    if (evv.beastId >= 1 && evv.beastId <= 10)
                    {
                        // The beast is added to that side's cast list once; a repeat cast keeps
                        // the same array.
                        if (p[0] == "B1") atkBeasts = withBeast(atkBeasts, evv.beastId);
                        else defBeasts = withBeast(defBeasts, evv.beastId);
                    }
                    prevAtk = evv.atkVal;
                    prevDef = evv.defVal;
                    if (curAtkSlots == null) break;
                    evv.atkSlotState = (int[])curAtkSlots.Clone();
                    evv.defSlotState = (int[])curDefSlots.Clone();
                    break;
                case "H1":
                case "H2": // hook: H1:bapic:...
                    // Hook records only carry kind and bapic, so their values, counts and slot
                    // states stay at the defaults.
                    if (p.Length < 3) break;
                    evv = new Ev { kind = p[0], hookBapic = parseInt(p[1]) };
                    break;
                case "V": // linh thú của 2 bên: V:atkBeastsCsv:defBeastsCsv
                    if (p.Length < 3) break;
                    // Full team beast lists; when absent, refreshBeasts falls back to the beasts
                    // cast so far.
                    info.teamBeastsAtk = parseIds(p[1]);
                    info.teamBeastsDef = parseIds(p[2]);
                    break;
                case "L":
                    // The lineup is stored on the event just before it and on every event after it
                    // until the next L, and the first one seen becomes the starting lineup.
                    lastLineup = p.Length >= 2 ? p[1] : "";
                    if (info.startLineup == null) info.startLineup = lastLineup;
                    if (lastEvWithLineup != null) lastEvWithLineup.lineup = lastLineup;
                    break;
            }
            // Every kept event gets the running counts, current lineup and cast beast lists at the
            // moment it was read.
            if (evv != null)
            {
                evv.atkLeft = atkLeft;
                evv.defLeft = defLeft;
                evv.lineup = lastLineup;
                evv.beastsAtk = atkBeasts;
                evv.beastsDef = defBeasts;
                info.events.Add(evv);
                lastEvWithLineup = evv;
            }
        }
        // Stats tích luỹ từng combat step.
        for (int i = 0; i < info.atk.Count; i++)
            info.statsAtk.Add(new LogInfo.StatRow { fighter = info.atk[i], dmg = atkDmg[i], kills = atkKills[i] });
        // Like the attacker rows above, these run only when a roster was parsed; with no R record
        // the counts are zero and the null arrays are never touched.
        for (int i = 0; i < info.def.Count; i++)
            info.statsDef.Add(new LogInfo.StatRow { fighter = info.def[i], dmg = defDmg[i], kills = defKills[i] });
        return info;
    }

    static int[] parseIds(string list)
    {
        var ids = new List<int>();
        foreach (string x in list.Split(','))
            if (x.Length > 0) ids.Add(parseInt(x));
        return ids.ToArray();
    }

    static int[] withBeast(int[] list, int id)
    {
        // Returns the same array when the id is present, otherwise a new array one longer with the
        // id at the end.
        if (Array.IndexOf(list, id) >= 0) return list;
        var arr = new int[list.Length + 1];
        list.CopyTo(arr, 0);
        arr[list.Length] = id;
        return arr;
    }

    static int nextQueuedSlot(int[] state)
    {
        // First unused slot in roster order, or -1 when every slot is in use or dead.
        for (int i = 0; i < state.Length; i++)
            if (state[i] == 0) return i;
        return -1;
    }

    static void reviveFirstDead(int[] state)
    {
        // Returns only the first dead slot to unused; with no dead slot nothing changes.
        for (int i = 0; i < state.Length; i++)
            if (state[i] == 2) { state[i] = 0; return; }
    }

    static void parseRoster(string list, List<Fighter> into)
    {
        // Entries are comma separated and fields are '|' separated; entries with fewer than six
        // fields are dropped, and tier and beast stay 0 unless eight fields are present.
        if (string.IsNullOrEmpty(list)) return;
        foreach (string f in list.Split(','))
        {
            string[] x = f.Split('|');
            if (x.Length < 6) continue;
            var fighter = new Fighter
            {
                ninja = parseInt(x[0]), orig = parseInt(x[1]), lv = parseInt(x[2]),
                star = parseInt(x[3]), attr = parseInt(x[4]), name = x[5]
            };
            if (x.Length >= 8)
            {
                fighter.tier = parseInt(x[6]);
                fighter.beast = parseInt(x[7]);
            }
            into.Add(fighter);
        }
    }

    void assignViews()
    {
        // The player is always drawn at the bottom, so the attacker sits at the bottom only when
        // meAtk.
        viewAtk = meAtk ? viewBottom : viewTop;
        viewDef = meAtk ? viewTop : viewBottom;
        // The name is appended only when it differs from the localized default, avoiding labels
        // like "You - You".
        setText(viewBottom.txtRole, Lang.T("You") + (meName != Lang.T("You") ? " - " + meName : ""));
        setText(viewTop.txtRole, Lang.T("Enemy") + (enemyName != Lang.T("Enemy") ? " - " + enemyName : ""));
        // Bar stat no longer tints red/green by Atk/Def; keep default white text.
        if (viewAtk.txtStat != null) viewAtk.txtStat.color = Color.white;
        if (viewDef.txtStat != null) viewDef.txtStat.color = Color.white;
        if (viewAtk.imgBar != null && sprBarAtk != null) viewAtk.imgBar.sprite = sprBarAtk;
        if (viewDef.imgBar != null && sprBarDef != null) viewDef.imgBar.sprite = sprBarDef;
        setSprite(viewAtk.imgStatIcon, null);
        setSprite(viewDef.imgStatIcon, null);
        setSprite(viewAtk.imgPlatform, ScrCommon.LoadSprite("Images/battle/platform_atk"));
        setSprite(viewDef.imgPlatform, ScrCommon.LoadSprite("Images/battle/platform_def"));
        // Remaining-count texts show only when both rosters were parsed.
        setActive(viewTop.txtCount, info.hasRoster);
        setActive(viewBottom.txtCount, info.hasRoster);
    }

    // Battle HUD is shown during playback and hidden on the result screen.
    void setHudVisible(bool on)
    {
        // The HUD list is built once on first use and cached; names that
        // panelBattle.transform.Find cannot resolve are skipped.
        if (hudObjects == null)
        {
            var list = new List<GameObject>();
            foreach (string n in new[] { "ImageTopBar", "ImageBottomBar", "ImagePillTop",
                     "ImagePillBottom", "ImageElemWheel" })
            {
                Transform t = panelBattle.transform.Find(n);
                if (t != null) list.Add(t.gameObject);
            }
            foreach (SideView v in new[] { viewTop, viewBottom })
            {
                if (v.txtRole != null) list.Add(v.txtRole.gameObject);
                if (v.txtCount != null) list.Add(v.txtCount.gameObject);
                foreach (Image im in v.slotFrame) if (im != null) list.Add(im.gameObject);
                foreach (Image im in v.slotHead) if (im != null) list.Add(im.gameObject);
                foreach (TextMeshProUGUI t in v.slotLv) if (t != null) list.Add(t.gameObject);
                foreach (Image im in v.imgBeast) if (im != null) list.Add(im.gameObject);
            }
            if (buttonSpeed != null) list.Add(buttonSpeed.gameObject);
            hudObjects = list.ToArray();
        }
        foreach (GameObject o in hudObjects)
            if (o != null) o.SetActive(on);
        // Glows are hidden separately because refreshSlots turns them on and they are not part of
        // the cached list.
        if (!on)
            foreach (SideView v in new[] { viewTop, viewBottom })
                foreach (Image g in v.slotGlow) setActive(g, false);
    }

    void resetBattleUI()
    {
        // Puts both views back at home, hides ninjas and effects, and shows every slot as unused
        // with full counts before the intro starts.
        setHudVisible(true);
        foreach (SideView v in new[] { viewTop, viewBottom })
        {
            v.rect.anchoredPosition = v.home;
            setAlpha(v.img, 1f);
            v.img.gameObject.SetActive(false);
            if (v.imgSkill != null) { v.imgSkill.enabled = false; v.imgSkill.gameObject.SetActive(false); }
            if (v.imgFx != null) setActive(v.imgFx, false);
            if (v.imgCard != null) setActive(v.imgCard, false);
            setText(v.txtStat, "");
            setActive(v.imgStatIcon, false);
            setFighterInfo(v, null, 0);
        }
        applyBackground();
        setActive(imgIntroVs, false);
        setActive(imgIntroStart, false);
        hideClashFx();
        setActive(imgFlash, false);
        stopStatRoll(0);
        stopStatRoll(1);
        // No beasts cast yet, so team beasts start dimmed when the team list is known.
        refreshBeasts(viewAtk, info.teamBeastsAtk, new int[0]);
        refreshBeasts(viewDef, info.teamBeastsDef, new int[0]);
        refreshSlots(viewAtk, info.atk, new int[info.atk.Count], info.startLineup, AtkLetter);
        refreshSlots(viewDef, info.def, new int[info.def.Count], info.startLineup, DefLetter);
        curAtkVal = 0;
        curDefVal = 0;
        setCount(viewAtk, info.atk.Count, info.atk.Count);
        setCount(viewDef, info.def.Count, info.def.Count);
        // The animator gets the current views because attacker and defender can swap sides between
        // replays.
        clashAnimator.Setup(viewAtk.rect, viewAtk.img, viewDef.rect, viewDef.img);
    }

    IEnumerator playLog()
    {
        // Each handler is awaited, so events play strictly one after another and the loop stops at
        // the first event after skip.
        foreach (Ev e in info.events)
        {
            if (skipRequested) break;
            switch (e.kind)
            {
                case "F":
                    yield return playF(e);
                    break;
                case "S1":
                    yield return playS(e, true);
                    break;
                case "S2":
                    yield return playS(e, false);
                    break;
                case "K":
                    yield return playK(e);
                    break;
                case "C2":
                case "C":
                    yield return playClash(e);
                    break;
                case "B1":
                    yield return playBeast(e, true);
                    break;
                case "B2":
                    yield return playBeast(e, false);
                    break;
                case "H1":
                    yield return playHook(e, true);
                    break;
                case "H2":
                    yield return playHook(e, false);
                    break;
            }
        }
    }

    // ---------------- Background ----------------

    void applyBackground()
    {
        // Day uses sprBg darkened to 60 % grey; night uses sprBgDark at full colour.
        if (imgBg == null) return;
        bool day = isDayVN();
        Sprite sp = day ? sprBg : sprBgDark;
        if (sp != null) imgBg.sprite = sp;
        imgBg.color = day ? new Color(DayBgTint, DayBgTint, DayBgTint, 1f) : Color.white;
    }

    static bool isDayVN()
    {
        // Day is from 06:00 up to but not including 18:00 on a clock of UTC plus seven hours.
        DateTime vn = DateTime.UtcNow.AddHours(7);
        int h = vn.Hour;
        return h >= 6 && h < 18;
    }

    // ---------------- Intro: VS → Fight ----------------

    IEnumerator playIntro()
    {
        // The VS frames stay on their last frame for a 0.3 s pause before being hidden, then the
        // start image pops in for PopupDuration unless skip was pressed.
        if (imgIntroVs != null)
        {
            yield return playFrames(imgIntroVs, getFrames("Images/battlefx/vs"), PopupDuration, false);
            yield return waitSkippable(0.3f);
            setActive(imgIntroVs, false);
        }
        if (imgIntroStart != null && !skipRequested)
        {
            imgIntroStart.gameObject.SetActive(true);
            StartCoroutine(ScrCommon.PopIn(imgIntroStart.transform));
            yield return waitSkippable(PopupDuration);
            setActive(imgIntroStart, false);
        }
    }

    // ---------------- Event handlers ----------------

    IEnumerator playF(Ev ev)
    {
        // Sprites, fighter cards, slots and stats are updated first, so a continuing fighter needs
        // no entrance and the method returns early.
        viewAtk.img.sprite = loadNinjaSprite(ev.atkNinja);
        viewDef.img.sprite = loadNinjaSprite(ev.defNinja);
        clashAnimator.ShowNinjas();
        hideIfNoSprite(viewAtk.img);
        hideIfNoSprite(viewDef.img);
        setActive(viewAtk.imgPlatform, viewAtk.imgPlatform != null && viewAtk.imgPlatform.sprite != null);
        setActive(viewDef.imgPlatform, viewDef.imgPlatform != null && viewDef.imgPlatform.sprite != null);
        setActive(viewAtk.imgCard, true);
        setActive(viewDef.imgCard, true);
        setFighterInfo(viewAtk, info.atk, ev.atkNinja);
        setFighterInfo(viewDef, info.def, ev.defNinja);
        refreshSlots(viewAtk, info.atk, ev.atkSlotState, ev.lineup, AtkLetter);
        refreshSlots(viewDef, info.def, ev.defSlotState, ev.lineup, DefLetter);
        setStat(true, ev.atkVal);
        setStat(false, ev.defVal);
        if (!ev.atkNew && !ev.defNew) yield break;
        // Both entrances run in parallel; running counts unfinished ones and the loop waits until
        // it is back to zero.
        int running = 0;
        if (ev.atkNew)
        {
            running++;
            StartCoroutine(runThen(appear(viewAtk, true), () => running--));
            if (viewAtk.txtStat != null) StartCoroutine(ScrCommon.PopIn(viewAtk.txtStat.transform));
        }
        if (ev.defNew)
        {
            running++;
            StartCoroutine(runThen(appear(viewDef, false), () => running--));
            if (viewDef.txtStat != null) StartCoroutine(ScrCommon.PopIn(viewDef.txtStat.transform));
        }
        while (running > 0) yield return null;
        yield return waitSkippable(0.5f);
    }

    /// <summary>
    /// When smoke frames and an fx image exist, the ninja fades in under the smoke: alpha is (t/0.6
    /// − 0.2)/0.3, so it stays 0 until t = 0.12 s and is fully opaque by 0.3 s. Otherwise the
    /// animator's slide-in runs.
    /// </summary>
    IEnumerator appear(SideView v, bool isAtk)
    {
        var frames = getFrames("Images/battlefx/smoke");
        if (v.imgFx == null || frames == null || frames.Length == 0)
        {
            yield return clashAnimator.SlideIn(isAtk, () => speed, () => skipRequested);
            yield break;
        }
        setAlpha(v.img, 0f);
        StartCoroutine(playFrames(v.imgFx, frames, SmokeDuration));
        float t = 0f;
        while (t < SmokeDuration && !skipRequested)
        {
            setAlpha(v.img, Mathf.Clamp01((t / SmokeDuration - 0.2f) / 0.3f));
            t += Time.deltaTime * speed;
            yield return null;
        }
        setAlpha(v.img, 1f);
    }

    IEnumerator playFrames(Image img, Sprite[] frames, float duration, bool hideAfter = true)
    {
        // The frame index is t / duration × frame count, clamped: 10 frames over 0.6 s show frame
        // 5 at t = 0.33. With hideAfter false the last frame stays visible unless playback was
        // skipped.
        if (img == null || frames == null || frames.Length == 0) yield break;
        img.gameObject.SetActive(true);
        img.enabled = true;
        int last = -1;
        float t = 0f;
        while (t < duration && !skipRequested)
        {
            int idx = Mathf.Clamp((int)(t / duration * frames.Length), 0, frames.Length - 1);
            if (idx != last)
            {
                last = idx;
                img.sprite = frames[idx];
            }
            t += Time.deltaTime * speed;
            yield return null;
        }
        if (hideAfter || skipRequested) img.gameObject.SetActive(false);
    }

    IEnumerator playS(Ev ev, bool isAtk)
    {
        // The caster is the attacker for S1 and the defender for S2; the skill's values are
        // applied at the midpoint through applySkill.
        SideView v = isAtk ? viewAtk : viewDef;
        yield return playAni(ev.aniCode, v, isAtk ? viewDef : viewAtk,
            pop => applySkill(ev, v, pop));
    }

    // Animation chạy trước, áp dụng skill ở giữa: hai frame set, một set hoặc không animation.
    bool lastAniPlayed;
    /// <summary>
    /// Plays the caster and target frame sets together for SkillDuration and calls onMid once at
    /// the halfway point with true, so numbers change when the hit lands. With no frames, or when
    /// skipped before halfway, onMid runs after the loop with !skipRequested, so values still apply
    /// but popups are suppressed. lastAniPlayed tells callers whether to add their own pause.
    /// </summary>
    IEnumerator playAni(string code, SideView caster, SideView target, Action<bool> onMid, float size = 0f)
    {
        AniTable.Row a = AniTable.Get(code);
        Sprite[] f1 = a != null ? getFrames(a.img1) : null;
        Sprite[] f2 = a != null ? getFrames(a.img2) : null;
        bool has1 = f1 != null && f1.Length > 0 && caster.imgSkill != null;
        bool has2 = f2 != null && f2.Length > 0 && target.imgSkill != null;
        lastAniPlayed = has1 || has2;
        bool applied = false;
        if (lastAniPlayed)
        {
            // A set's frame count is at least its sprite count; a larger table count makes the
            // animation reach the last sprite early and hold it.
            int n1 = has1 ? Mathf.Max(a.frame1, f1.Length) : 0,
                n2 = has2 ? Mathf.Max(a.frame2, f2.Length) : 0;
            if (has1) showAni(caster.imgSkill, f1);
            if (has2) showAni(target.imgSkill, f2);
            if (size > 0)
            {
                if (has1) setAniSize(caster.imgSkill, size);
                if (has2) setAniSize(target.imgSkill, size);
            }
            // 0.6 ≈ giữa animation → số nổ đúng lúc đòn chạm.
            float t = 0f;
            int last1 = -1, last2 = -1;
            while (t < SkillDuration && !skipRequested)
            {
                if (has1) stepAni(caster.imgSkill, f1, n1, t, ref last1);
                if (has2) stepAni(target.imgSkill, f2, n2, t, ref last2);
                if (!applied && t >= SkillDuration * 0.5f) { applied = true; onMid(true); }
                t += Time.deltaTime * speed;
                yield return null;
            }
            if (has1) hideAni(caster.imgSkill);
            if (has2) hideAni(target.imgSkill);
        }
        if (!applied) onMid(!skipRequested);
    }

    void showAni(Image img, Sprite[] frames)
    {
        img.gameObject.SetActive(true);
        img.enabled = true;
        img.sprite = frames[0];
        // Single-frame effects get a pop-in instead of frame stepping.
        if (frames.Length == 1) StartCoroutine(ScrCommon.PopIn(img.transform));
    }

    void stepAni(Image img, Sprite[] frames, int count, float t, ref int lastIdx)
    {
        // With count 20 and 10 sprites, the index reaches the last sprite at about 0.54 s and
        // stays clamped there until the effect ends.
        int idx = Mathf.Clamp((int)(t / SkillDuration * count), 0, frames.Length - 1);
        if (idx == lastIdx) return;
        lastIdx = idx;
        img.sprite = frames[idx];
    }

    void setAniSize(Image img, float size)
    {
        // The original size is stored once per image so hideAni can restore it after a resized
        // effect.
        if (!aniDefaultSize.ContainsKey(img)) aniDefaultSize[img] = img.rectTransform.sizeDelta;
        img.rectTransform.sizeDelta = new Vector2(size, size);
    }

    void hideAni(Image img)
    {
        if (aniDefaultSize.TryGetValue(img, out Vector2 size)) img.rectTransform.sizeDelta = size;
        img.enabled = false;
        img.gameObject.SetActive(false);
    }

    // Số màu + delta lên panel (popup nhỏ bên cạnh panel stat).
    void applySkill(Ev ev, SideView caster, bool showPopup)
    {
        // Deltas are taken against curAtkVal and curDefVal before setStat overwrites them;
        // reversing the order would make every delta zero.
        int dA = ev.atkVal - curAtkVal, dD = ev.defVal - curDefVal;
        if (showPopup)
        {
            statPopup(viewAtk, "ATK", dA);
            statPopup(viewDef, "DEF", dD);
            if (ev.revive) popup(caster, Lang.T("Revive!"), ColRevive);
        }
        setStat(true, ev.atkVal);
        setStat(false, ev.defVal);
        refreshSlots(viewAtk, info.atk, ev.atkSlotState, ev.lineup, AtkLetter);
        refreshSlots(viewDef, info.def, ev.defSlotState, ev.lineup, DefLetter);
        // Remaining counts change only on a revive, and the caster's count text pops in.
        if (!ev.revive) return;
        setCount(viewAtk, ev.atkLeft, info.atk.Count);
        setCount(viewDef, ev.defLeft, info.def.Count);
        if (caster.txtCount != null) StartCoroutine(ScrCommon.PopIn(caster.txtCount.transform));
    }

    IEnumerator playClash(Ev ev)
    {
        // Giá trị trước clash, chỉ áp dụng SAU impact → stat lật đúng lúc chạm.
        int dA = ev.atkVal - curAtkVal, dD = ev.defVal - curDefVal;
        Action applyStat = () => { setStat(true, ev.atkVal); setStat(false, ev.defVal); };
        AniTable.Row row = AniTable.Get(ev.aniCode);
        Sprite[] frames1 = row != null ? getFrames(row.img1) : null;
        Sprite[] frames2 = row != null ? getFrames(row.img2) : null;
        if (imgClashAtk != null && imgClashDef != null && frames1 != null && frames1.Length > 0 &&
            frames2 != null && frames2.Length > 0)
            yield return clashCutIn(frames1[0], frames2[0], ev.clashDefWins, applyStat);
        else
            applyStat();
        statPopup(viewAtk, "ATK", dA);
        statPopup(viewDef, "DEF", dD);
        yield return waitSkippable(0.4f);
        foreach (string code in ev.extraAni)
        {
            // B7 plays on the clash winner's side and any other extra code on the loser's side;
            // the popup name uses BeastNames[7] for B7 and BeastNames[6] otherwise.
            bool onAtk = (code == "B7") != ev.clashDefWins;
            SideView owner = onAtk ? viewAtk : viewDef;
            string name = code == "B7" ? BeastNames[7] : BeastNames[6];
            yield return playAni(code, owner, onAtk ? viewDef : viewAtk,
                pop => { if (pop) popup(owner, name + "!", ColRevive); });
            if (!lastAniPlayed) yield return waitSkippable(0.3f);
        }
    }

    IEnumerator clashCutIn(Sprite atkSp, Sprite defSp, bool defWins, Action onHit)
    {
        // The atk and def cut-in images grow in from 1.6× scale and alpha 0 over ClashIn, a kunai
        // flies from the attacker image to the defender image, onHit fires, then the defender
        // image is knocked back while both fade.
        RectTransform ra = imgClashAtk.rectTransform, rd = imgClashDef.rectTransform;
        imgClashAtk.sprite = atkSp;
        imgClashDef.sprite = defSp;
        imgClashAtk.color = imgClashDef.color = Color.white;
        // Chiều clash theo layout card battle. Counter: defender lao về phía attacker.
        Vector2 dirHome = defWins ? viewDef.home - viewAtk.home : viewAtk.home - viewDef.home;
        // Mathf.Sign returns 1 for 0, so views stacked vertically still spread along +x. With the
        // attacker home at (0,-300), the defender at (0,300) and no counter, dirHome is (0,-600)
        // and spread is (220,-62).
        Vector2 spread = new Vector2(Mathf.Sign(dirHome.x) * ClashSpreadX,
            Mathf.Sign(dirHome.y) * ClashSpreadY);
        // Tâm theo Y card thay vì chính giữa.
        Vector2 center = viewAtk.imgCard != null && viewDef.imgCard != null
            ? new Vector2(0f, (viewAtk.imgCard.rectTransform.anchoredPosition.y + viewDef.imgCard.rectTransform.anchoredPosition.y) * 0.5f)
            : (viewAtk.home + viewDef.home) * 0.5f;
        // The attacker image sits at centre + spread and the defender at centre − spread; dir
        // points from attacker image to defender image.
        Vector2 aPos = center + spread, dPos = center - spread;
        Vector2 dir = (dPos - aPos).normalized;
        ra.anchoredPosition = aPos;
        rd.anchoredPosition = dPos;
        imgClashAtk.gameObject.SetActive(true);
        imgClashDef.gameObject.SetActive(true);
        float t = 0f;
        while (t < ClashIn && !skipRequested)
        {
            float k = Mathf.Clamp01(t / ClashIn);
            ra.localScale = rd.localScale = Vector3.one * Mathf.Lerp(1.6f, 1f, k);
            setAlpha(imgClashAtk, k);
            setAlpha(imgClashDef, k);
            t += Time.deltaTime * speed;
            yield return null;
        }
        ra.localScale = rd.localScale = Vector3.one;
        setAlpha(imgClashAtk, 1f);
        setAlpha(imgClashDef, 1f);

        Sprite[] kunai = getFrames("Images/battlefx/kunai");
        RectTransform rk = imgClashKunai != null ? imgClashKunai.rectTransform : null;
        if (rk != null && kunai != null && kunai.Length > 0 && !skipRequested)
        {
            imgClashKunai.gameObject.SetActive(true);
            // Rotation follows the flight direction plus 180°.
            rk.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 180f);
            float half = rk.rect.width * 0.5f;
            // The kunai starts just outside the attacker glyph and stops three quarters of its
            // half-width short of the defender glyph; lerping with k² makes it speed up.
            Vector2 kA = aPos + dir * (glyphHalf(imgClashAtk) + half);
            Vector2 kD = dPos - dir * (glyphHalf(imgClashDef) + half * 0.75f);
            t = 0f;
            while (t < ClashFly && !skipRequested)
            {
                float k = Mathf.Clamp01(t / ClashFly);
                rk.anchoredPosition = Vector2.Lerp(kA, kD, k * k);
                imgClashKunai.sprite = kunai[Mathf.Min(kunai.Length - 1, (int)(t / ClashFly * kunai.Length))];
                t += Time.deltaTime * speed;
                yield return null;
            }
            rk.anchoredPosition = kD;
        }

        // onHit is called even after a skip, so the clash values are always applied.
        onHit();
        if (!skipRequested)
        {
            shakeBattle(8f, 0.2f);
            imgClashDef.color = new Color(FlashAlpha, FlashAlpha, FlashAlpha, 1f);
            if (txtCounter != null)
            {
                txtCounter.text = Lang.T("COUNTER");
                txtCounter.rectTransform.anchoredPosition = (aPos + dPos) * 0.5f + new Vector2(0f, 78f);
                txtCounter.gameObject.SetActive(true);
                txtCounter.alpha = 1f;
                StartCoroutine(ScrCommon.PopIn(txtCounter.transform));
            }
        }
        t = 0f;
        while (t < ClashHold + ClashFade && !skipRequested)
        {
            // The knock-back is a sine bump that peaks at 0.09 s and is back at rest by 0.18 s.
            float bump = Mathf.Sin(Mathf.Clamp01(t / 0.18f) * Mathf.PI);
            rd.anchoredPosition = dPos + dir * ClashPush * bump;
            // Everything holds full alpha for ClashHold, then fades linearly: at t = 0.7 alpha is
            // 0.5.
            float a = t > ClashHold ? 1f - (t - ClashHold) / ClashFade : 1f;
            setAlpha(imgClashAtk, a);
            setAlpha(imgClashDef, a);
            if (imgClashKunai != null) setAlpha(imgClashKunai, a);
            if (txtCounter != null) txtCounter.alpha = a;
            t += Time.deltaTime * speed;
            yield return null;
        }
        hideClashFx();
    }

    static float glyphHalf(Image img)
    {
        // Sprites named "7" or ending in "s" use a width fraction of 0.9 (the StatPopupHold
        // value), others 0.72; the "(Clone)" suffix is stripped first.
        string sName = img.sprite != null ? img.sprite.name.Replace("(Clone)", "") : "";
        float frac = sName == "7" || sName.EndsWith("s") ? StatPopupHold : 0.72f;
        return img.rectTransform.rect.width * 0.5f * frac;
    }

    void hideClashFx()
    {
        // Kunai alpha is reset after hiding so the next cut-in starts visible.
        setActive(imgClashKunai, false);
        if (imgClashKunai != null) setAlpha(imgClashKunai, 1f);
        setActive(imgClashAtk, false);
        setActive(imgClashDef, false);
        setActive(txtCounter, false);
    }

    void impactFx()
    {
        // Passed to clashAnimator.PlayClash as the impact callback in playK.
        shakeBattle(14f, 0.3f);
        if (imgFlash != null) StartCoroutine(flashRoutine());
    }

    void shakeBattle(float amp, float dur)
    {
        // While a shake runs, new requests are ignored rather than stacked.
        if (shaking || panelBattle == null) return;
        StartCoroutine(runThen(ScrCommon.Shake((RectTransform)panelBattle.transform, amp, dur), () => shaking = false));
        shaking = true;
    }

    IEnumerator flashRoutine()
    {
        // A black overlay ramps to 0.55 alpha over 0.06 s and back to 0 over 0.2 s.
        imgFlash.gameObject.SetActive(true);
        float t = 0f;
        while (t < FlashIn + FlashOut && !skipRequested)
        {
            float a = t < FlashIn ? t / FlashIn : 1f - (t - FlashIn) / FlashOut;
            imgFlash.color = new Color(0f, 0f, 0f, FlashAlpha * Mathf.Clamp01(a));
            t += Time.deltaTime * speed;
            yield return null;
        }
        imgFlash.gameObject.SetActive(false);
    }

    // Animation linh thú nổ trên caster kèm popup tên; cập nhật dim toàn team + lineup.
    IEnumerator playBeast(Ev ev, bool isAtk)
    {
        SideView caster = isAtk ? viewAtk : viewDef;
        // Ids 1..10 get a localized beast name; anything else gets the generic "Beast" text.
        string name = ev.beastId >= 1 && ev.beastId <= 10 ? Lang.D("beast", BeastNames[ev.beastId]) : Lang.T("Beast");
        yield return playAni(ev.aniCode, caster, isAtk ? viewDef : viewAtk,
            pop =>
            {
                if (pop) popup(caster, name + "!", ColRevive);
                setStat(true, ev.atkVal);
                setStat(false, ev.defVal);
            });
        // Team lists stay fixed while cast lists grow, so the newly cast beast's icon brightens
        // here.
        refreshBeasts(viewAtk, info.teamBeastsAtk, ev.beastsAtk);
        refreshBeasts(viewDef, info.teamBeastsDef, ev.beastsDef);
        // Zoom bật lên ô linh thú vừa trở thành active: theo vị trí trong team nếu có,
        // không thì ô cuối mảng cast.
        SideView beaster = isAtk ? viewAtk : viewDef;
        int[] all = isAtk ? info.teamBeastsAtk : info.teamBeastsDef;
        int[] cast = isAtk ? ev.beastsAtk : ev.beastsDef;
        // The slot is the beast's position in the team when that list is known, else the last cast
        // entry: team [3,7,9] with beast 7 gives slot 1, and cast [2,5] without a team gives 1.
        int slot = cast.Length == 0 ? -1 : all != null ? Array.IndexOf(all, ev.beastId) : cast.Length - 1;
        if (slot >= 0 && slot < beaster.imgBeast.Length && beaster.imgBeast[slot] != null && beaster.imgBeast[slot].gameObject.activeSelf)
            StartCoroutine(ScrCommon.PopIn(beaster.imgBeast[slot].transform));
        if (ev.lineup != null)
        { refreshSlots(viewAtk, info.atk, ev.atkSlotState, ev.lineup, AtkLetter); refreshSlots(viewDef, info.def, ev.defSlotState, ev.lineup, DefLetter); }
        // When no animation frames played, a short pause keeps the popup readable.
        if (!lastAniPlayed) yield return waitSkippable(0.4f);
    }

    // H1/H2: bapic 103 là curse (popup + animation B3); còn lại là hồi, popup Recovered.
    IEnumerator playHook(Ev ev, bool isAtk)
    {
        // Hook bapic 103 shows the curse text and plays the B3 animation; every other value shows
        // "Recovered!".
        SideView side = isAtk ? viewAtk : viewDef;
        string msg = ev.hookBapic == 103 ? Lang.T("Beast's Curse") : Lang.T("Recovered!");
        popup(side, msg, ColRevive);
        if (ev.hookBapic == 103)
            yield return playAni("B3", side, isAtk ? viewDef : viewAtk, pop => { });
        yield return waitSkippable(0.3f);
    }

    IEnumerator playK(Ev ev)
    {
        bool atkDied = ev.atkVal == 0, defDied = ev.defVal == 0;
        // Losses are measured from the current stats, so a value falling from 1,000 to 800 shows a
        // popup of -200, coloured as a death when the value reached 0.
        int lossA = curAtkVal - ev.atkVal, lossD = curDefVal - ev.defVal;
        // Số nổ + stat đập xuống lúc ninja chém, đồng bộ với clash.
        Action beat = () =>
        {
            statPopup(viewAtk, "ATK", -lossA, atkDied);
            statPopup(viewDef, "DEF", -lossD, defDied);
            setStat(true, ev.atkVal);
            setStat(false, ev.defVal);
        };
        // Speed and skip are passed as getters so the animator reads live values; beat updates
        // popups and stats, and impactFx adds shake and flash.
        yield return clashAnimator.PlayClash(atkDied, defDied, () => speed, () => skipRequested, beat, impactFx);
        // Dead fighters lose their platform and their side's count text pops in with the new
        // remaining count.
        if (atkDied) setActive(viewAtk.imgPlatform, false);
        if (defDied) setActive(viewDef.imgPlatform, false);
        if (atkDied)
        {
            setCount(viewAtk, ev.atkLeft, info.atk.Count);
            if (viewAtk.txtCount != null) StartCoroutine(ScrCommon.PopIn(viewAtk.txtCount.transform));
        }
        if (defDied)
        {
            setCount(viewDef, ev.defLeft, info.def.Count);
            if (viewDef.txtCount != null) StartCoroutine(ScrCommon.PopIn(viewDef.txtCount.transform));
        }
        refreshSlots(viewAtk, info.atk, ev.atkSlotState, ev.lineup, AtkLetter);
        refreshSlots(viewDef, info.def, ev.defSlotState, ev.lineup, DefLetter);
    }

    // ---------------- End result ----------------

    void applyFinalState()
    {
        // Runs after a full playback or a skip and clears every overlay before drawing the state
        // after the last event.
        clearPopups();
        foreach (SideView v in new[] { viewTop, viewBottom })
        {
            if (v.imgSkill != null) { v.imgSkill.enabled = false; v.imgSkill.gameObject.SetActive(false); }
            setActive(v.imgFx, false);
            setActive(v.imgCard, true);
        }
        setActive(imgIntroVs, false);
        setActive(imgIntroStart, false);
        hideClashFx();
        setActive(imgFlash, false);
        clashAnimator.ResetPositions();
        if (info.events.Count == 0) return;
        Ev last = info.events[info.events.Count - 1];
        Ev lastFight = null;
        // Only F and K records carry ninja ids, so the last of them decides which fighters are
        // shown.
        for (int i = info.events.Count - 1; i >= 0 && lastFight == null; i--)
            if (info.events[i].kind == "F" || info.events[i].kind == "K") lastFight = info.events[i];
        if (lastFight != null)
        {
            viewAtk.img.sprite = loadNinjaSprite(lastFight.atkNinja);
            viewDef.img.sprite = loadNinjaSprite(lastFight.defNinja);
            setFighterInfo(viewAtk, info.atk, lastFight.atkNinja);
            setFighterInfo(viewDef, info.def, lastFight.defNinja);
        }
        clashAnimator.ShowNinjas();
        // A fighter is hidden as dead only when the log ends on a kill record that left its value
        // at 0.
        if (last.kind == "K") // chết → ẩn
        {
            if (last.atkVal == 0) { viewAtk.img.gameObject.SetActive(false); setActive(viewAtk.imgPlatform, false); }
            if (last.defVal == 0) { viewDef.img.gameObject.SetActive(false); setActive(viewDef.imgPlatform, false); }
        }
        setStat(true, last.atkVal);
        setStat(false, last.defVal);
        refreshBeasts(viewAtk, info.teamBeastsAtk, last.beastsAtk);
        refreshBeasts(viewDef, info.teamBeastsDef, last.beastsDef);
        refreshSlots(viewAtk, info.atk, last.atkSlotState, last.lineup, AtkLetter);
        refreshSlots(viewDef, info.def, last.defSlotState, last.lineup, DefLetter);
        setCount(viewAtk, last.atkLeft, info.atk.Count);
        setCount(viewDef, last.defLeft, info.def.Count);
    }

    void showEnd(bool win)
    {
        // The HUD is hidden for the result screen; resetBattleUI shows it again on replay.
        setHudVisible(false);
        // Banner images are used only when there is no custom end title and both banners are
        // assigned; otherwise the text title and glow are shown.
        bool banner = string.IsNullOrEmpty(endTitle) && imgBannerWin != null && imgBannerLose != null;
        setActive(imgBannerWin, banner && win);
        setActive(imgBannerLose, banner && !win);
        setActive(textWinLose, !banner);
        setActive(imgBannerGlow, !banner);
        textWinLose.text = string.IsNullOrEmpty(endTitle) ? Lang.T(win ? "WIN" : "FAIL") : endTitle;
        if (!string.IsNullOrEmpty(endTitle))
        {
            // Tiêu đề riêng: tự co chữ trên một dòng.
            textWinLose.enableAutoSizing = true;
            textWinLose.fontSizeMin = 24;
            textWinLose.fontSizeMax = textWinLose.fontSize;
            textWinLose.textWrappingMode = TextWrappingModes.NoWrap;
        }
        styleBanner(win);
        textIdGame.text = Lang.T("ID: ") + currentIdGame;
        imageWin.SetActive(win);
        imageLose.SetActive(!win);
        // Gold digit sprites show the level beside a plain "Lv" label; without them the text falls
        // back to "Lv 37". Both are hidden when the level is 0 or missing.
        setText(txtLvMe, setLvDigits(imgLvDigitsMe, meLv > 0 ? meLv : -1, spLvGold) ? "Lv" : "Lv " + meLv);
        setActive(txtLvMe, meLv > 0);
        setText(txtLvEnemy, setLvDigits(imgLvDigitsEnemy, enemyLv > 0 ? enemyLv : -1, spLvGold) ? "Lv" : "Lv " + enemyLv);
        setActive(txtLvEnemy, enemyLv > 0);
        setText(txtNameMe, stripRich(meName));
        setText(txtNameEnemy, stripRich(enemyName));
        // Totals, counts and remaining fighters are swapped into mine and enemy by meAtk.
        long mySum = meAtk ? info.atkSum : info.defSum;
        long enemyTeamSum = meAtk ? info.defSum : info.atkSum;
        int myCount = meAtk ? info.atk.Count : info.def.Count;
        int enemyCount = meAtk ? info.def.Count : info.atk.Count;
        int myAlive = 0, enemyAlive = 0;
        if (info.events.Count > 0)
        {
            Ev last = info.events[info.events.Count - 1];
            myAlive = meAtk ? last.atkLeft : last.defLeft;
            enemyAlive = meAtk ? last.defLeft : last.atkLeft;
        }
        setText(txtSumMe, (meAtk ? Lang.T("Total ATK") : Lang.T("Total DEF")) + " " + n0(mySum));
        setText(txtSumEnemy, (meAtk ? Lang.T("Total DEF") : Lang.T("Total ATK")) + " " + n0(enemyTeamSum));
        if (txtSumMe != null) txtSumMe.color = meAtk ? ColAtkPaper : ColDefPaper;
        if (txtSumEnemy != null) txtSumEnemy.color = meAtk ? ColDefPaper : ColAtkPaper;
        // Remaining counts are clamped at 0.
        setText(txtLeftMe, Lang.T("Left: ") + Mathf.Max(0, myAlive) + "/" + myCount);
        setText(txtLeftEnemy, Lang.T("Left: ") + Mathf.Max(0, enemyAlive) + "/" + enemyCount);
        setActive(txtSumMe, info.hasRoster);
        setActive(txtSumEnemy, info.hasRoster);
        setActive(txtLeftMe, info.hasRoster);
        setActive(txtLeftEnemy, info.hasRoster);
        int turns = 0;
        // Turns are the number of kill records.
        foreach (Ev e in info.events) if (e.kind == "K") turns++;
        setText(txtTurns, Lang.T("Turns: ") + turns);
        setActive(txtTurns, info.hasRoster);
        // Stats theo bên mình, enemy cột phải.
        List<LogInfo.StatRow> mine = meAtk ? info.statsAtk : info.statsDef;
        buildStatList(mine, meAtk ? info.statsDef : info.statsAtk);
        fillResultTab(win, mine);
        int[] myBeasts = meAtk ? info.teamBeastsAtk : info.teamBeastsDef;
        int[] enemyBeasts = meAtk ? info.teamBeastsDef : info.teamBeastsAtk;
        fillBeastTab(imgTabBeastMe, myBeasts);
        fillBeastTab(imgTabBeastEnemy, enemyBeasts);
        // The beast tab appears only when either side lists a beast; with it the three tabs sit at
        // −205, 0 and 205, without it the two remaining tabs sit at −100 and 100.
        bool hasBeasts = myBeasts != null && enemyBeasts != null && myBeasts.Length + enemyBeasts.Length > 0;
        setActive(btnTabBeast, hasBeasts);
        setTabX(btnTabSummary, hasBeasts ? -205f : -100f);
        setTabX(btnTabNinja, hasBeasts ? 0f : 100f);
        setTabX(btnTabBeast, 205f);
        // Leaving to team or summon scenes is offered only after a loss, when a close handler
        // exists and no ScrNewbie instance is active.
        bool leaveAllowed = !win && BattleContext.OnClose != null && ScrNewbie.Instance == null;
        setActive(btnStronger, leaveAllowed);
        setActive(btnSummon, leaveAllowed);
        selectTab(0);
        buttonReplay.gameObject.SetActive(true);
        ScrCommon.ShowPanel(this, panelEnd);
        if (banner) StartCoroutine(ScrCommon.PopIn((win ? imgBannerWin : imgBannerLose).transform));
        setActive(imgPowerRing, win);
        outline(textWinLose, 0.3f);
    }

    void fillResultTab(bool win, List<LogInfo.StatRow> mine)
    {
        // The best fighter is the one with the most damage, with the first row winning ties;
        // knockouts are summed over all own rows.
        setText(txtResultTitle, Lang.T(win ? "A well-earned victory!" : "Strengthen your team and fight again!"));
        LogInfo.StatRow best = null;
        int kills = 0;
        foreach (LogInfo.StatRow s in mine)
        {
            kills += s.kills;
            if (best == null || s.dmg > best.dmg) best = s;
        }
        bool mvp = win && best != null;
        if (goMvp != null) goMvp.SetActive(mvp);
        Sprite head = mvp ? loadNinjaSprite(best.fighter.ninja) : null;
        setSprite(imgBestNinja, head);
        // The generic win image shows only when a win has no MVP head sprite.
        if (imageWin != null) imageWin.SetActive(win && head == null);
        if (!mvp) return;
        setText(txtMvpName, stripRich(Lang.Ninja(best.fighter.name)));
        setText(txtMvpDmg, n0(best.dmg));
        setText(txtMvpKills, Lang.T("Knockouts") + " x" + kills);
        if (goMvp != null) StartCoroutine(ScrCommon.PopIn(goMvp.transform));
    }

    // Header result = win/lose gradient + glow color.
    void styleBanner(bool win)
    {
        // The top two vertex colours are light and the bottom two saturated, giving a vertical
        // gradient, with a matching translucent glow.
        if (textWinLose == null) return;
        textWinLose.color = Color.white;
        textWinLose.enableVertexGradient = true;
        textWinLose.colorGradient = win
            ? new VertexGradient(new Color32(255, 246, 168, 255), new Color32(255, 246, 168, 255),
                                 new Color32(255, 164, 0, 255), new Color32(255, 164, 0, 255))
            : new VertexGradient(new Color32(228, 238, 255, 255), new Color32(228, 238, 255, 255),
                                 new Color32(63, 124, 255, 255), new Color32(63, 124, 255, 255));
        if (imgBannerGlow != null)
            imgBannerGlow.color = win
                ? new Color(1f, 0.7f, 0f, 0.35f)
                : new Color(0.25f, 0.45f, 1f, 0.35f);
    }

    // Tên có thể chứa tag <color>: nơi không rich text phải strip tag để khỏi lộ ra.
    static string stripRich(string name)
    {
        // Removes opening and closing color tags, so "<color=red>Name</color>" becomes "Name";
        // null and empty names are returned as they are.
        return string.IsNullOrEmpty(name) ? name : Regex.Replace(name, "</?color[^>]*>", "");
    }

    void buildStatList(List<LogInfo.StatRow> me, List<LogInfo.StatRow> enemy)
    {
        // The first child of the content is the row template and stays hidden; older clones are
        // destroyed before rebuilding. Rows step down by height + 6: a 60-high template at y = 0
        // with four rows gives pitch 66, ends at y = -264 and sets the content height to 274.
        if (contentStats == null || contentStats.childCount == 0) return;
        // Mẫu = row đầu trong Content; mỗi lần xoá clone cũ rồi sinh lại.
        GameObject template = contentStats.GetChild(0).gameObject;
        template.SetActive(false);
        for (int i = contentStats.childCount - 1; i >= 1; i--)
            Destroy(contentStats.GetChild(i).gameObject);
        var tRow = template.GetComponent<RectTransform>();
        float top = tRow.anchoredPosition.y;
        float pitch = tRow.sizeDelta.y + 6f;
        float y = top;
        int n = Mathf.Max(me.Count, enemy.Count);
        for (int i = 0; i < n; i++)
        {
            GameObject row = Instantiate(template, contentStats);
            row.SetActive(true);
            row.GetComponent<RectTransform>().anchoredPosition = new Vector2(tRow.anchoredPosition.x, y);
            Image bg = find<Image>(row.transform, "ImageRowBg");
            if (bg != null) bg.color = i % 2 == 1 ? new Color(0.94f, 0.90f, 0.84f, 1f) : Color.white;
            fillStatHalf(row.transform.Find("Me"), i < me.Count ? me[i] : null);
            fillStatHalf(row.transform.Find("Enemy"), i < enemy.Count ? enemy[i] : null);
            y -= pitch;
        }
        contentStats.sizeDelta = new Vector2(contentStats.sizeDelta.x, top - y + 10f);
        contentStats.anchoredPosition = new Vector2(contentStats.anchoredPosition.x, 0f);
    }

    void fillStatHalf(Transform half, LogInfo.StatRow stat)
    {
        // A half without a stat row is hidden, so the shorter team leaves blanks.
        if (half == null) return;
        half.gameObject.SetActive(stat != null);
        if (stat == null) return;
        Fighter f = stat.fighter;
        Image head = find<Image>(half, "ImageHead");
        setSprite(head, loadHeadSprite(f.ninja));
        // The icon frame and element badge are applied only when the head sprite loaded.
        applyNinjaIcon(head != null && head.gameObject.activeSelf ? head : null,
            find<Image>(half, "ImageElem"), f);
        setText(find<TextMeshProUGUI>(half, "TextName"), stripRich(Lang.Ninja(f.name)));
        setSprite(find<Image>(half, "ImageStar"),
            f.star >= 1 && f.star <= 5 ? ScrCommon.LoadSprite("Images/star/" + f.star) : null);
        setText(find<TextMeshProUGUI>(half, "TextDmg"), fmt(stat.dmg));
        setText(find<TextMeshProUGUI>(half, "TextKills"), stat.kills.ToString());
    }

    void fillBeastTab(Image[] slots, int[] ids)
    {
        if (slots == null) return;
        // Icons are centred on x = 0 at 120 apart: three beasts sit at −120, 0 and 120; slots past
        // the list are hidden.
        int n = ids != null ? Mathf.Min(ids.Length, slots.Length) : 0;
        for (int i = 0; i < slots.Length; i++)
        {
            setSprite(slots[i], i < n ? ScrCommon.LoadSprite("Images/beast/head_battle/fight_head_" + ids[i]) : null);
            if (i < n && slots[i] != null)
            {
                // Row căn giữa động quanh x=0, pitch 120.
                RectTransform rt = slots[i].rectTransform;
                rt.anchoredPosition = new Vector2((i - (n - 1) * 0.5f) * 120f, rt.anchoredPosition.y);
            }
        }
    }

    void selectTab(int tab)
    {
        // The chosen panel is shown; tabs use on/off sprites when both exist, else a grey tint,
        // and labels switch brown shades.
        GameObject[] panels = { panelTabSummary, panelTabNinja, panelTabBeast };
        Button[] tabs = { btnTabSummary, btnTabNinja, btnTabBeast };
        for (int i = 0; i < panels.Length; i++)
        {
            if (panels[i] != null) panels[i].SetActive(i == tab);
            if (tabs[i] == null) continue;
            bool on = i == tab;
            if (sprTabOn != null && sprTabOff != null) tabs[i].image.sprite = on ? sprTabOn : sprTabOff;
            else tabs[i].image.color = on ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
            TextMeshProUGUI label = tabs[i].GetComponentInChildren<TextMeshProUGUI>();
            if (label != null) label.color = on ? ColBrown : ColBrownSoft;
        }
    }

    static void setTabX(Button b, float x)
    {
        if (b == null) return;
        RectTransform rt = (RectTransform)b.transform;
        rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
    }

    void leaveTo(string scene)
    {
        // Shares the closing flag with the close button and loads the target scene in place of the
        // current ones.
        if (closing) return;
        closing = true;
        ScrMain.SetBarsVisible(true);
        SceneManager.LoadScene(scene);
    }

    static T find<T>(Transform row, string name) where T : Component
    {
        Transform t = row.Find(name);
        return t != null ? t.GetComponent<T>() : null;
    }

    // ---------------- Pop-ups ----------------

    // ±delta popup next to the stat panel: green = up, orange = down, red = died.
    void statPopup(SideView v, string stat, int delta, bool died = false)
    {
        // Zero deltas and skipped playback make no popup. Text is sign, label and number: -1500
        // gives "-DEF1500" and 2,300,000 gives "+ATK2.3M".
        if (delta == 0 || txtPopupTemplate == null || skipRequested) return;
        TextMeshProUGUI p = Instantiate(txtPopupTemplate, txtPopupTemplate.transform.parent);
        p.text = (delta > 0 ? "+" : "-") + stat + popupNum(Math.Abs(delta));
        p.color = died ? ColDeath : (delta > 0 ? ColAtk : ColDef);
        int n = 0;
        // Popups are named by the view's hash code, so a view's live popups are counted and each
        // new one sits 40 units lower.
        foreach (TextMeshProUGUI q in popups)
            if (q != null && q.name == "Stat" + v.GetHashCode()) n++;
        p.name = "Stat" + v.GetHashCode();
        // A view left of centre puts its popups 220 units to the right, one on the right puts them
        // to the left.
        float side = v.home.x < 0 ? 1f : -1f;
        p.rectTransform.anchoredPosition = v.home + new Vector2(side * StatPopupBeside,
            StatPopupUp - n * StatPopupStep);
        p.gameObject.SetActive(true);
        popups.Add(p);
        StartCoroutine(ScrCommon.PopIn(p.transform));
        StartCoroutine(statPopupRoutine(p));
    }

    // Popup delta: <1M số nguyên thẳng, từ 1M → dạng rút gọn.
    static string popupNum(long v)
    {
        // Below one million the digits are written plainly, without grouping.
        return v < 1000000 ? v.ToString(CultureInfo.InvariantCulture) : fmt(v);
    }

    IEnumerator statPopupRoutine(TextMeshProUGUI p)
    {
        // Holds for 0.9 s then fades over 0.25 s; a skip or destruction of the text ends the loop,
        // and a surviving text is removed from the list and destroyed.
        float t = 0f;
        while (t < StatPopupHold + StatPopupFade && p != null && !skipRequested)
        {
            if (t > StatPopupHold)
            {
                Color c = p.color;
                c.a = 1f - (t - StatPopupHold) / StatPopupFade;
                p.color = c;
            }
            t += Time.deltaTime * speed;
            yield return null;
        }
        if (p != null)
        {
            popups.Remove(p);
            Destroy(p.gameObject);
        }
    }

    void popup(SideView v, string text, Color c)
    {
        if (txtPopupTemplate == null || skipRequested) return;
        TextMeshProUGUI p = Instantiate(txtPopupTemplate, txtPopupTemplate.transform.parent);
        p.text = text;
        p.color = c;
        // Placed 110 units above the view's current position, not its home.
        p.rectTransform.anchoredPosition = v.rect.anchoredPosition + new Vector2(0f, 110f);
        p.gameObject.SetActive(true);
        outline(p, 0.25f);
        popups.Add(p);
        StartCoroutine(popupRoutine(p, p.rectTransform.anchoredPosition));
    }

    IEnumerator popupRoutine(TextMeshProUGUI p, Vector2 start)
    {
        float t = 0f;
        while (t < PopupDuration && p != null && !skipRequested)
        {
            // Rises 80 units over the duration with alpha 1 − k²: halfway it is 40 up at alpha
            // 0.75.
            float k = t / PopupDuration;
            p.rectTransform.anchoredPosition = start + new Vector2(0f, 80f * k);
            Color c = p.color;
            c.a = 1f - k * k;
            p.color = c;
            t += Time.deltaTime * speed;
            yield return null;
        }
        if (p != null)
        {
            popups.Remove(p);
            Destroy(p.gameObject);
        }
    }

    void applyOutlines()
    {
        if (outlinesApplied) return;
        outlinesApplied = true;
        foreach (SideView v in new[] { viewTop, viewBottom })
        {
            foreach (TextMeshProUGUI t in new[] { v.txtStat, v.txtCount, v.txtRole, v.txtLv })
                outline(t, 0.2f);
            outline(v.txtName, 0.28f);
        }
    }

    static void outline(TextMeshProUGUI t, float width)
    {
        if (t == null || !t.gameObject.activeInHierarchy) return;
        t.outlineWidth = width;
        t.outlineColor = Color.black;
    }

    void clearPopups()
    {
        // Running popup coroutines see the destroyed text as null and stop.
        foreach (TextMeshProUGUI p in popups)
            if (p != null) Destroy(p.gameObject);
        popups.Clear();
    }

    // ---------------- Utils ----------------

    IEnumerator runThen(IEnumerator inner, Action done)
    {
        // Waits for the inner routine to finish, then runs done; used to count finished entrances
        // and to clear the shake flag.
        yield return inner;
        done();
    }

    IEnumerator waitSkippable(float seconds)
    {
        float t = 0f;
        // Scaled time, so 0.5 s at speed 2 ends after 0.25 real seconds, and it ends at once when
        // skip is requested.
        while (t < seconds && !skipRequested)
        {
            t += Time.deltaTime * speed;
            yield return null;
        }
    }

    void cycleSpeed()
    {
        // Cycles 1 → 2 → 3 → 1 and saves the choice for the next replay.
        speed = speed % 3 + 1;
        PlayerPrefs.SetInt("replaySpeed", speed);
        PlayerPrefs.Save();
        refreshSpeedText();
    }

    void refreshSpeedText()
    {
        setText(txtSpeed, "x" + speed);
        // The button sprite changes only when spSpeed has a non-null entry for the speed.
        if (spSpeed != null && spSpeed.Length >= speed && spSpeed[speed - 1] != null)
            buttonSpeed.image.sprite = spSpeed[speed - 1];
    }

    // Stat roll-up từ giá trị cũ tới giá trị mới.
    void setStat(bool isAtk, int val)
    {
        // The stored value changes at once, so the next delta is measured from the target even
        // while the text is still rolling. The text is set directly when skipped, unchanged or
        // inactive; otherwise it rolls over StatRoll.
        SideView v = isAtk ? viewAtk : viewDef;
        int from = isAtk ? curAtkVal : curDefVal;
        if (isAtk) curAtkVal = val; else curDefVal = val;
        string prefix = ""; // label "ATK"/"DEF" đã nằm sẵn ở bar stat — không lặp lại khi đánh số
        int pi = isAtk ? 0 : 1;
        stopStatRoll(pi);
        if (skipRequested || from == val || v.txtStat == null || !v.txtStat.gameObject.activeInHierarchy)
        {
            setText(v.txtStat, prefix + fmt(val));
            return;
        }
        statRoll[pi] = StartCoroutine(rollStat(v.txtStat, prefix, from, val));
    }

    void stopStatRoll(int i)
    {
        // Stops the running roll so two rolls never write the same text.
        if (statRoll[i] != null) StopCoroutine(statRoll[i]);
        statRoll[i] = null;
    }

    IEnumerator rollStat(TextMeshProUGUI txt, string prefix, int from, int to)
    {
        float t = 0f;
        while (t < StatRoll && !skipRequested)
        {
            // Linear count-up: rolling from 1,000 to 2,000 shows 1,500 at t = 0.15.
            txt.text = prefix + fmt((long)Mathf.Lerp(from, to, t / StatRoll));
            t += Time.deltaTime * speed;
            yield return null;
        }
        txt.text = prefix + fmt(to);
    }

    void setCount(SideView v, int left, int total)
    {
        // Shows remaining over total, with negative counts clamped to 0.
        setText(v.txtCount, Mathf.Max(0, left) + "/" + total);
    }

    const float LvBadgeBgAlpha = 0.35f;

    // Điền thẻ stats: tên + element badge + Lv.
    void setFighterInfo(SideView v, List<Fighter> list, int ninja)
    {
        // The fighter is looked up by ninja id in that side's roster; with no match the name,
        // level and element badge are hidden.
        Fighter f = list != null ? findFighter(list, ninja) : null;
        if (f == null)
        {
            setActive(v.txtName, false);
            setActive(v.txtLv, false);
            setActive(v.imgStar, false);
            setElemBadge(v.imgElemBg, v.imgElem, 0, 0);
            setActive(v.imgElemDisc, false);
            setLvDigits(v.imgLvDigits, -1);
            return;
        }
        setText(v.txtName, stripRich(Lang.Ninja(f.name)));
        setActive(v.txtName, true);
        setText(v.txtLv, "Lv");
        // Digit sprites take over the level when available; otherwise the text shows "Lv" followed
        // by the number.
        if (!setLvDigits(v.imgLvDigits, f.lv)) setText(v.txtLv, "Lv " + f.lv);
        setActive(v.txtLv, true);
        setActive(v.imgStar, false);
        setElemBadge(v.imgElemBg, v.imgElem, f.attr, f.tier);
        setActive(v.imgElemDisc, v.imgElem != null && v.imgElem.gameObject.activeSelf);
    }

    static void setElemBadge(Image bg, Image elem, int attr, int tier)
    {
        // The background appears only for attributes 1..5 and only when the element sprite loaded.
        setSprite(elem, attr > 0 ? ScrCommon.LoadAttributeSprite(attr, tier) : null);
        bool on = elem != null && elem.gameObject.activeSelf;
        setSprite(bg, on && attr >= 1 && attr <= 5 ? ScrCommon.LoadSprite("Images/attribute/bg_" + attr) : null);
    }

    // Số Lv bằng sprite chữ số 0-9; set mặc định spLvDigits, kết quả dùng bộ vàng.
    bool setLvDigits(Image[] slots, int lv, Sprite[] set = null)
    {
        // Level 45 fills the first two slots with digit sprites and hides the third; a negative
        // level or missing digit set hides every slot and returns false so the caller can fall
        // back to text.
        if (set == null) set = spLvDigits;
        bool ok = lv >= 0 && set != null && set.Length >= 10 && set[0] != null && slots != null && slots.Length > 0;
        string s = ok ? lv.ToString() : "";
        for (int i = 0; slots != null && i < slots.Length; i++)
        {
            if (slots[i] == null) continue;
            bool on = i < s.Length;
            slots[i].gameObject.SetActive(on);
            if (!on) continue;
            Sprite sp = set[s[i] - '0'];
            slots[i].sprite = sp;
            RectTransform rt = slots[i].rectTransform;
            // Width follows the sprite's aspect at the slot's current height.
            float w = rt.sizeDelta.y * sp.rect.width / sp.rect.height; // giữ tỉ lệ sprite
            rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
            LayoutElement le = slots[i].GetComponent<LayoutElement>();
            if (le != null) le.preferredWidth = w;                        // layout component cần preferredWidth
        }
        return ok;
    }

    // Frame theo star/tier, ẩn sparks và sao, lv badge mờ, icon element ở góc avatar.
    static void applyNinjaIcon(Image head, Image elem, Fighter f)
    {
        if (head == null) return;
        // Frame by star and tier, stars and sparks hidden, level badge background made
        // translucent, element badge placed on the avatar's top-left corner.
        UiCardSparks.ApplyFrame(head, f != null ? f.star : 0, f != null ? f.tier : 0);
        UiCardSparks.HideStars(head.transform);
        UiCardSparks spark = head.GetComponent<UiCardSparks>();
        if (spark != null) spark.Hide();                          // replay chưa dùng sparks
        UiNinjaCard.LvBadge(head, f != null ? f.lv : -1);
        Transform lvBadge = head.transform.Find("LvBadge");
        if (lvBadge != null)
            lvBadge.GetComponent<Image>().color = new Color(1f, 1f, 1f, LvBadgeBgAlpha);
        placeElemCorner(elem, head, f);                             // badge hệ ở góc trái-trên avatar
    }

    // Nền hệ + đĩa tròn + glyph hệ ở giữa.
    static void placeElemCorner(Image elem, Image head, Fighter f)
    {
        if (elem == null) return;
        // The badge shows the element background, with a Disc and a Kanji child created on first
        // use and reused by name afterwards.
        Sprite sp = f != null && f.attr > 0 ? ScrCommon.LoadAttributeSprite(f.attr, f.tier) : null;
        elem.gameObject.SetActive(sp != null);
        if (sp == null) return;
        Sprite bg = f.attr >= 1 && f.attr <= 5 ? ScrCommon.LoadSprite("Images/attribute/bg_" + f.attr) : null;
        elem.sprite = bg;
        elem.color = bg != null ? Color.white : Color.clear;
        elem.preserveAspect = true;
        Transform disc = elem.transform.Find("Disc");
        if (disc == null)
        {
            var dGo = new GameObject("Disc", typeof(RectTransform), typeof(Image));
            var dRt = dGo.GetComponent<RectTransform>();
            dRt.SetParent(elem.transform, false);
            dRt.anchorMin = new Vector2(0.16f, 0.16f);
            dRt.anchorMax = new Vector2(0.84f, 0.84f);
            dRt.offsetMin = dRt.offsetMax = Vector2.zero;
            Image di = dGo.GetComponent<Image>();
            di.sprite = ScrCommon.LoadSprite("Images/attribute/shuxingbg");
            di.raycastTarget = false;
            di.preserveAspect = true;
            dGo.transform.SetAsFirstSibling();
        }
        Transform kanji = elem.transform.Find("Kanji"); // glyph giữa đĩa
        if (kanji == null)
        {
            var kGo = new GameObject("Kanji", typeof(RectTransform), typeof(Image));
            var kRt = kGo.GetComponent<RectTransform>();
            kRt.SetParent(elem.transform, false);
            kRt.anchorMin = new Vector2(0.2f, 0.2f);
            kRt.anchorMax = new Vector2(0.8f, 0.8f);
            kRt.offsetMin = kRt.offsetMax = Vector2.zero;
            kGo.GetComponent<Image>().raycastTarget = false;
            kGo.GetComponent<Image>().preserveAspect = true;
            kanji = kRt;
        }
        kanji.GetComponent<Image>().sprite = sp;
        RectTransform rt = elem.rectTransform;
        RectTransform ir = head.rectTransform;
        float iw = ir.rect.width;
        // The badge is 44 % of the head width and offset 30 % of its size in from the top-left
        // corner: a 100-wide head gives a 44-unit badge centred 37 units left of the head centre.
        float s = iw * 0.44f;
        rt.sizeDelta = new Vector2(s, s);
        rt.anchoredPosition = ir.anchoredPosition + new Vector2(-iw * 0.5f + s * 0.3f, ir.rect.height * 0.5f - s * 0.3f);
        rt.SetAsLastSibling();
    }

    static Fighter findFighter(List<Fighter> list, int ninja)
    {
        // Returns the first fighter with that id; null when none matches or the list is null.
        if (list == null) return null;
        foreach (Fighter f in list)
            if (f.ninja == ninja) return f;
        return null;
    }

    // Linh thú: ảnh head lấy từ Images/beast/head_battle; dim = chưa ra sân.
    // Team null fallback về danh sách đã cast.
    void refreshBeasts(SideView v, int[] team, int[] cast)
    {
        // With a known team every member is shown and those not cast yet are dimmed: team [3,7]
        // with cast [7] shows 3 at 0.35 alpha and 7 opaque. Without a team only the cast beasts
        // are shown, all opaque.
        int[] show = team != null ? team : cast;
        for (int i = 0; i < v.imgBeast.Length; i++)
        {
            bool on = i < show.Length;
            setSprite(v.imgBeast[i], on ? ScrCommon.LoadSprite("Images/beast/head_battle/fight_head_" + show[i]) : null);
            if (on) setAlpha(v.imgBeast[i], team == null || Array.IndexOf(cast, show[i]) >= 0 ? 1f : BeastDimAlpha);
        }
    }

    void refreshSlots(SideView v, List<Fighter> list, int[] state, string lineup, char baseLetter)
    {
        // Alive/dead state comes from the roster; lineup only sets visual order.
        List<int> order = null;
        // The order lists roster indices whose letter appears in the lineup, in roster order:
        // lineup letters A and C with three attackers give [0,2], so slot 0 shows fighter 0, slot
        // 1 fighter 2 and slot 2 stays empty.
        if (lineup != null && list != null)
        {
            order = new List<int>();
            for (int i = 0; i < list.Count; i++)
                if (lineup.IndexOf((char)(baseLetter + i)) >= 0) order.Add(i);
        }
        for (int s = 0; s < v.slotHead.Length; s++)
        {
            int i = order != null ? (s < order.Count ? order[s] : -1) : s;
            // A slot is filled only with a parsed roster, a state snapshot and an index inside
            // both.
            bool known = info.hasRoster && state != null && i >= 0 && i < state.Length && list != null && i < list.Count;
            Fighter f = known ? list[i] : null;
            setSprite(v.slotHead[s], f != null ? loadHeadSprite(f.ninja) : null);
            setActive(v.slotFrame[s], known && v.slotHead[s] != null && v.slotHead[s].gameObject.activeSelf);
            if (v.slotHead[s] != null)
                applyNinjaIcon(v.slotHead[s], s < v.slotElem.Length ? v.slotElem[s] : null,
                    f != null && v.slotHead[s].gameObject.activeSelf ? f : null);
            setActive(v.slotLv[s], false);
            // Viền sáng: slot đầu khi có lineup, không thì slot đang active.
            setActive(v.slotGlow[s], known && (order != null ? s == 0 : state[i] == 1));
            if (f == null) continue;
            // Dimming applies only without a lineup; with a lineup every listed fighter is shown
            // at full colour.
            bool died = order == null && state[i] == 2;
            if (v.slotHead[s] != null)
            {
                // Dead = dim, alive full.
                v.slotHead[s].color = died ? new Color(0.35f, 0.35f, 0.35f, 1f) : Color.white;
            }
        }
    }

    static string fmt(long v)
    {
        // ≥1M → "1.5M", ≥10000 → "187k", còn lại N0.
        if (v >= 1000000) return (v / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        if (v >= 10000) return (v / 1000.0).ToString("0", CultureInfo.InvariantCulture) + "k";
        return v.ToString("N0", CultureInfo.InvariantCulture);
    }

    static string n0(long v)
    {
        return v.ToString("N0", CultureInfo.InvariantCulture);
    }

    static string col(DataRow dr, string name)
    {
        // A missing column and DBNull both return null, letting callers apply defaults.
        return !dr.Table.Columns.Contains(name) || dr[name] == DBNull.Value ? null : dr[name].ToString();
    }

    static int parseInt(string s)
    {
        // Empty and non-numeric text both give 0, which cannot be told apart from a real 0.
        return string.IsNullOrEmpty(s) || !int.TryParse(s, out int n) ? 0 : n;
    }

    static void setText(TextMeshProUGUI t, string s)
    {
        if (t != null) t.text = s;
    }

    static void setActive(Component c, bool on)
    {
        if (c != null) c.gameObject.SetActive(on);
    }

    static void setSprite(Image img, Sprite sp)
    {
        if (img == null) return;
        // A null sprite hides the image, so callers use this to show or hide in one step.
        img.sprite = sp;
        img.gameObject.SetActive(sp != null);
    }

    static void hideIfNoSprite(Image img)
    {
        if (img != null && img.sprite == null) img.gameObject.SetActive(false);
    }

    static void setAlpha(Image img, float a)
    {
        if (img == null) return;
        Color c = img.color;
        c.a = a;
        img.color = c;
    }

    static Camera findCallerCamera()
    {
        return ScrCommon.FindCallerCamera(default(Scene));
    }

    Sprite loadHeadSprite(int ninjaNum)
    {
        return ScrCommon.LoadSprite("Images/ninja/head/" + ninjaNum);
    }

    Sprite loadNinjaSprite(int ninjaNum)
    {
        return ScrCommon.LoadSprite("Images/ninja/" + ninjaNum);
    }

    // Atlas-aware: sprite trong atlas lấy từ SpriteAtlas, không thì Resources.LoadAll.
    static Sprite[] getFrames(string path)
    {
        // Returns cached frames unless one was destroyed. Otherwise loads from a SpriteAtlas named
        // after the path without "Images/" and with '/' turned into '_' ("Images/battlefx/smoke" →
        // "battlefx_smoke"), falling back to Resources.LoadAll, and finally to a single sprite at
        // the path.
        if (string.IsNullOrEmpty(path)) return null;
        if (frameCache.TryGetValue(path, out Sprite[] cached) && framesAlive(cached)) return cached;
        Sprite[] sp;
        string atlasName = (path.StartsWith("Images/") ? path.Substring("Images/".Length) : path).Replace('/', '_');
        SpriteAtlas atlas = ScrCommon.GetAtlas(atlasName);
        if (atlas != null)
        {
            sp = new Sprite[atlas.spriteCount];
            atlas.GetSprites(sp);
        }
        else sp = Resources.LoadAll<Sprite>(path);
        // Sorted by the number after the last underscore, so "smoke_10" follows "smoke_9"; names
        // without one sort as 0.
        Array.Sort(sp, (a, b) => frameIndex(a.name).CompareTo(frameIndex(b.name)));
        if (sp.Length == 0)
        {
            Sprite single = ScrCommon.LoadSprite(path);
            sp = single != null ? new[] { single } : sp;
        }
        // Empty results are cached too, so a missing effect is not reloaded on every event.
        frameCache[path] = sp;
        return sp;
    }

    static bool framesAlive(Sprite[] frames)
    {
        foreach (Sprite s in frames)
            if (s == null) return false;
        return true;
    }

    // Token animation: code hai ký tự giữ nguyên, "1".."4" → "A1".."A4".
    static string aniCodeOf(string token)
    {
        // Two-character codes pass through, "1".."4" become "A1".."A4", and anything else gives
        // null, which AniTable lookups then resolve.
        if (string.IsNullOrEmpty(token)) return null;
        if (token.Length == 2) return token;
        if (token.Length != 1 || token[0] < '1' || token[0] > '4') return null;
        return "A" + token;
    }

    static int frameIndex(string spriteName)
    {
        // The "(Clone)" suffix is removed first, so "kunai_3(Clone)" gives 3.
        spriteName = spriteName.Replace("(Clone)", "");
        int u = spriteName.LastIndexOf('_');
        return u < 0 || !int.TryParse(spriteName.Substring(u + 1), out int n) ? 0 : n;
    }

    /// <summary>
    /// One roster entry, filled in the order ninja, orig, lv, star, attr, name, then optional tier
    /// and beast; orig feeds the team totals.
    /// </summary>
    class Fighter
    {
        public int ninja, orig, lv, star, attr, tier, beast;
        public string name;
    }

    /// <summary>
    /// One parsed log record. atkVal and defVal are the values after the record; counts, lineup,
    /// slot states and beast lists are snapshots taken when it was read. Arrays default to empty so
    /// records without a roster still index safely.
    /// </summary>
    class Ev
    {
        public string kind;
        public int atkNinja, defNinja, atkVal, defVal;
        public string aniCode;
        public bool revive, atkNew, defNew;
        public int atkLeft, defLeft;
        public string lineup;
        public int bapic, reviveCount;
        public string[] extraAni = new string[0];
        public int clashAtkPct, clashDefPct;
        public bool clashDefWins;
        public int beastId, beastSkillType;
        public int hookBapic;
        public int[] atkSlotState = new int[0], defSlotState = new int[0];
        public int[] beastsAtk = new int[0], beastsDef = new int[0];
    }

    /// <summary>
    /// Parsed result of one log: rosters, events in log order, team beast lists, the first lineup,
    /// team sums and per-fighter damage and kill rows built after the last record.
    /// </summary>
    class LogInfo
    {
        public bool hasRoster;
        public List<Fighter> atk = new List<Fighter>();
        public List<Fighter> def = new List<Fighter>();
        public List<Ev> events = new List<Ev>();
        public int[] teamBeastsAtk, teamBeastsDef;
        public string startLineup;
        public long atkSum, defSum;
        public List<StatRow> statsAtk = new List<StatRow>();
        public List<StatRow> statsDef = new List<StatRow>();
        public class StatRow { public Fighter fighter; public long dmg; public int kills; }
    }
}

/*
 * Loads one world-war battle record by id, turns its semicolon-separated log into a roster,
 * per-event snapshots and per-fighter damage and knockout totals, plays the events back as
 * coroutines on two side views, and then fills a tabbed result panel. Start wires the buttons and
 * starts init. Init takes one-shot values from BattleContext, makes sure AniTable is loaded, loads
 * the row and hands it to playResult; Replay reloads the same id. Parsing works out everything
 * playback needs (slot states, living counts, lineup, cast beasts), so playback and
 * applyFinalState only read stored snapshots. Every timed loop scales its clock by speed and stops
 * once skipRequested is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// WW battle replay. Loads the saved battle log, plays it back as ninja fights,
// skills, clashes and beast casts, then shows the result panel.
// The bottom side is always the viewing player.
public class ScrReplayWorldWar : MonoBehaviour
{
    // ---- fields wired in the scene ----
    public GameObject panelBattle;
    public GameObject panelEnd;
    public Button buttonSkip;              // only shown while the log is playing
    public Button buttonSpeed;
    public Button buttonReplay;
    public Button buttonClose;
    public NinjaClashAnimator clashAnimator;
    public SideView viewTop;               // enemy
    public SideView viewBottom;            // ally (me)
    public TextMeshProUGUI txtSpeed;
    public TextMeshProUGUI txtPopupTemplate;   // hidden template for popups
    public Sprite[] spSpeed;               // speed button icons, index = speed - 1

    public TextMeshProUGUI textWinLose;
    public TextMeshProUGUI textIdGame;
    public TextMeshProUGUI txtSumMe;
    public TextMeshProUGUI txtSumEnemy;
    public TextMeshProUGUI txtLeftMe;
    public TextMeshProUGUI txtLeftEnemy;
    public TextMeshProUGUI txtLvMe;
    public TextMeshProUGUI txtLvEnemy;
    // Lv digit images in the end panel
    public Image[] imgLvDigitsMe = new Image[3];
    public Image[] imgLvDigitsEnemy = new Image[3];
    public TextMeshProUGUI txtNameMe;
    public TextMeshProUGUI txtNameEnemy;
    public TextMeshProUGUI txtTurns;
    public GameObject imageWin;            // banner shown when me win
    public GameObject imageLose;           // banner shown when me lose
    public RectTransform contentStats;     // Summary_ tab rows content
    public Image imgVs;
    public Image imgVsEnd;                 // vs mark next to name plates
    public Image imgBannerGlow;
    public Image imgBg;                    // day/night swap
    public Image imgIntroVs;               // intro frames
    public Image imgIntroStart;
    public Image imgPowerRing;             // win: power ring
    public Image imgBannerWin;             // win: gold banner
    public Image imgBannerLose;            // same
    public Sprite sprBg;                   // day sprite
    public Sprite sprBgDark;               // night sprite
    public Sprite sprBarAtk;
    public Sprite sprBarDef;
    public Sprite[] spLvDigits;            // '0'-'9', element 0 null skips Lv digits
    public Image imgClashAtk;              // clash cut-in nodes, null keeps fallback
    public Image imgClashDef;
    public Image imgClashKunai;
    public Image imgFlash;                 // whole-screen impact flash
    public TextMeshProUGUI txtCounter;     // COUNTER text
    public Sprite sprTabOn;
    public Sprite sprTabOff;
    public Sprite[] spLvGold;              // gold Lv digit set for End_ badges
    public TextMeshProUGUI txtResultTitle;
    public Image imgBestNinja;
    public GameObject goMvp;
    public TextMeshProUGUI txtMvpName;
    public TextMeshProUGUI txtMvpDmg;
    public TextMeshProUGUI txtMvpKills;
    public Button btnTabSummary;
    public Button btnTabNinja;
    public Button btnTabBeast;
    public Button btnStronger;
    public Button btnSummon;
    public GameObject panelTabSummary;
    public GameObject panelTabNinja;
    public GameObject panelTabBeast;
    /// <summary>
    /// Filled by fillBeastTab with up to five beast heads per side. The shown heads are centred
    /// horizontally, 120 units apart.
    /// </summary>
    public Image[] imgTabBeastMe = new Image[5];
    public Image[] imgTabBeastEnemy = new Image[5];

    /// <summary>
    /// Alpha that refreshBeasts gives a team beast that has not been cast yet in the replay so far.
    /// </summary>
    const float BeastDimAlpha = 0.35f;

    /// <summary>
    /// refreshSlots looks for the letter baseLetter + roster index in the lineup string. Attacker
    /// index 0 is 'A' and index 1 is 'B'; defender index 0 is 'K'. Example: lineup "BK" shows
    /// attacker index 1 and defender index 0.
    /// </summary>
    const char AtkLetter = 'A';    // lineup letter of the first atk slot
    const char DefLetter = 'K';    // lineup letter of the first def slot

    /// <summary>
    /// Length of one playAni run in replay seconds. The mid-point callback fires at 0.6, half of
    /// it, and stepAni spreads the frames across this span.
    /// </summary>
    const float SkillDuration = 1.2f;
    const float PopupDuration = 0.7f;
    const float SmokeDuration = 0.6f;   // new ninja smoke animation, slide-in as fallback

    const float DayBgTint = 0.6f;
    /// <summary>
    /// The clash cut-in images sit ClashSpreadX/Y from the centre. They fade in over ClashIn, the
    /// kunai flies for ClashFly, and then they hold until ClashHold and fade over ClashFade. The
    /// last loop runs 0.8, which is ClashHold plus ClashFade.
    /// </summary>
    const float ClashSpreadX = 220f;
    const float ClashSpreadY = 62f;
    const float ClashPush = 22f;
    const float ClashIn = 0.15f;
    const float ClashFly = 0.25f;
    const float ClashHold = 0.6f;
    const float ClashFade = 0.2f;
    /// <summary>
    /// flashRoutine ramps the black overlay up over FlashIn and down over FlashOut. Its loop length
    /// of 0.26 is the sum of the two.
    /// </summary>
    const float FlashIn = 0.06f;
    const float FlashOut = 0.2f;
    const float FlashAlpha = 0.55f;
    /// <summary>
    /// Stat popups sit beside and above the view's home position. Each earlier popup still alive
    /// for the same view pushes a new one StatPopupStep lower. statPopupRoutine holds for
    /// StatPopupHold and then fades over StatPopupFade, which adds up to its 1.15 second run.
    /// </summary>
    const float StatPopupBeside = 220f;
    const float StatPopupUp = 40f;
    const float StatPopupStep = 40f;
    const float StatPopupHold = 0.9f;
    const float StatPopupFade = 0.25f;
    /// <summary>
    /// Time rollStat takes to count the shown total from its old value to its new one.
    /// </summary>
    const float StatRoll = 0.3f;
    const float LvBadgeBgAlpha = 0.35f;

    /// <summary>
    /// Static, so it is shared by every opening of the scene and keyed by resource path. Entries
    /// whose sprites were destroyed are reloaded, and resetStatics empties the cache at subsystem
    /// registration.
    /// </summary>
    static readonly Dictionary<string, Sprite[]> frameCache = new Dictionary<string, Sprite[]>();

    // end panel palette
    static readonly Color ColAtkPaper = new Color32(46, 158, 62, 255);    // dark green
    static readonly Color ColDefPaper = new Color32(224, 122, 0, 255);    // dark orange
    static readonly Color ColBrown = new Color32(74, 42, 18, 255);
    static readonly Color ColBrownSoft = new Color32(138, 106, 74, 255);

    /// <summary>
    /// Indexed by beast id 1-10, with an empty entry 0 so ids map directly. playBeast only indexes
    /// it for ids 1-10, and playClash reads entries 6 and 7.
    /// </summary>
    static readonly string[] BeastNames =
        { "", "Shukaku", "Matatabi", "Isobu", "Son Goku", "Kokuo", "Saiken", "Chomei", "Gyuki", "Kurama", "Jubi" };

    // taken from BattleContext.OpponentName and BattleContext.EndTitle
    string opponentName;
    string endTitle;

    // Replay speed is a 1-3 multiplier applied on top of the animation durations.
    // Saved to PlayerPrefs so it sticks between battles, cycles on tap.
    const string SpeedPrefKey = "replaySpeed";
    /// <summary>
    /// Always 1-3. Every timed loop adds Time.deltaTime * speed, so speed 3 plays each duration in
    /// a third of the time.
    /// </summary>
    int speed = 1;
    /// <summary>
    /// Set from the row's Id in playResult. Replay reloads with this id, not with
    /// BattleContext.IdGame.
    /// </summary>
    int currentIdGame;
    /// <summary>
    /// Reset at the start of each playResult. Once set, every timed loop exits on its next frame,
    /// playLog stops between events, and no new popups are made.
    /// </summary>
    bool skipRequested;

    LogInfo info;
    /// <summary>
    /// Aliases of viewTop and viewBottom chosen by meAtk in assignViews. The bottom view shows the
    /// viewing player whether that player attacked or defended.
    /// </summary>
    SideView viewAtk;
    SideView viewDef;
    /// <summary>
    /// Last totals passed to setStat for each side, reset to 0 by resetBattleUI. applySkill,
    /// playClash and playK compute their popup deltas against these, so each shown total change has
    /// to go through setStat.
    /// </summary>
    int curAtkVal;
    int curDefVal;
    string meName;
    string enemyName;
    int meLv;
    int enemyLv;
    /// <summary>
    /// True only when the IsMine column is "1". When false, role labels use server names and the
    /// end panel names the winner instead of showing WIN or FAIL.
    /// </summary>
    bool isMine;
    bool meAtk = true;
    string meServer;
    string enemyServer;
    int round;
    /// <summary>
    /// Built on the first setHudVisible call and reused after that.
    /// </summary>
    GameObject[] hudObjects;
    bool closing;
    bool lastAniPlayed;
    /// <summary>
    /// Guards shakeBattle against overlapping shakes. The runThen callback clears it when the shake
    /// coroutine ends.
    /// </summary>
    bool shaking;
    /// <summary>
    /// Outlines are applied once per scene. outline skips inactive texts, so the first call happens
    /// after panelBattle is activated.
    /// </summary>
    bool outlinesApplied;
    /// <summary>
    /// Live popups, so clearPopups can destroy them and statPopup can count stacked ones by name.
    /// Routines remove their own entry when they finish.
    /// </summary>
    readonly List<TextMeshProUGUI> popups = new List<TextMeshProUGUI>();
    /// <summary>
    /// The sizeDelta of a skill image from before setAniSize first changed it. hideAni puts it
    /// back.
    /// </summary>
    readonly Dictionary<Image, Vector2> aniDefaultSize = new Dictionary<Image, Vector2>();
    /// <summary>
    /// Running count-up coroutine per side: index 0 is attack, index 1 is defense. It is stopped
    /// before a new value is set or the UI is reset.
    /// </summary>
    readonly Coroutine[] statRoll = new Coroutine[2];

    // stat popup colours
    static readonly Color ColAtk = new Color32(76, 217, 100, 255);
    static readonly Color ColDef = new Color32(255, 159, 28, 255);
    static readonly Color ColDeath = new Color32(255, 59, 48, 255);
    static readonly Color ColRevive = new Color32(255, 214, 10, 255);

    /// <summary>
    /// Scene references for one side of the battle display. home is captured in Start from rect and
    /// serves as the rest position and the popup anchor. The slot arrays cover the three visible
    /// lineup slots and imgBeast the five beast icons.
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
        [NonSerialized] public Vector2 home;
        public Image[] imgLvDigits = new Image[3];
        public Image[] slotElem = new Image[3];
        public Image[] slotHead = new Image[3];
        public Image[] slotFrame = new Image[3];
        public Image[] slotGlow = new Image[3];
        public TextMeshProUGUI[] slotLv = new TextMeshProUGUI[3];
        public Image[] imgBeast = new Image[5];
    }

    /// <summary>
    /// One roster entry from an R line. ninja is the id that F and K events refer to and that
    /// sprites load by. orig is summed into the side's total, and tier and beast stay 0 for
    /// six-field entries.
    /// </summary>
    class Fighter
    {
        public int ninja;
        public int orig;
        public int lv;
        public int star;
        public int attr;
        public int tier;
        public int beast;
        public string name;
    }

    /// <summary>
    /// One parsed log event. Fields a kind does not use keep their defaults. The slot-state arrays
    /// stay empty for C and H events and for any event when the log has no roster.
    /// </summary>
    class Ev
    {
        public string kind;              // F K S1 S2 C C2 B1 B2 H1 H2
        public int atkNinja, defNinja;   // 0 = nothing on that side
        public int atkVal, defVal;       // displayed attack / defense totals
        public string aniCode;           // AniTable code
        public bool revive;              // S apic = 17-18, team's dead slot comes back
        public bool atkNew, defNew;      // F: this side shows a new ninja
        public int atkLeft, defLeft;     // living slots after the event
        public string lineup;            // `A`/`K` slots in fighting order
        public int bapic;                // S apic code
        public int reviveCount;          // slots the skill revived, 0 on old logs
        public int clashAtkPct, clashDefPct;
        public bool clashDefWins;        // C2: the defender wins the clash
        public string[] extraAni = new string[0];    // animations played after the clash
        public int beastId;              // B1/B2 beast id
        public int beastSkillType;       // B1/B2 skill type
        public int hookBapic;            // H1/H2 103 = Beast's Curse
        public int[] atkSlotState = new int[0];   // how slots rendered after this event, 0 idle 1 fighting 2 fallen
        public int[] defSlotState = new int[0];
        public int[] beastsAtk = new int[0];      // beasts cast so far
        public int[] beastsDef = new int[0];
    }

    /// <summary>
    /// Everything playback and the end panel read. An empty log gives an instance with no events,
    /// empty rosters and hasRoster false.
    /// </summary>
    class LogInfo
    {
        public bool hasRoster;           // false for old logs
        public int[] teamBeastsAtk;      // team beasts from the V line
        public int[] teamBeastsDef;
        public string startLineup;       // first L line
        public long atkSum, defSum;
        public List<Fighter> atk = new List<Fighter>();
        public List<Fighter> def = new List<Fighter>();
        public List<Ev> events = new List<Ev>();
        public List<StatRow> statsAtk = new List<StatRow>();
        public List<StatRow> statsDef = new List<StatRow>();

        /// <summary>
        /// Damage and knockouts credited to one roster slot by parseLog. Rows keep roster order.
        /// </summary>
        public class StatRow
        {
            public Fighter fighter;
            public long dmg;
            public int kills;
        }
    }

    /// <summary>
    /// Runs at subsystem registration, so the static frame cache starts empty on every play
    /// session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void resetStatics()
    {
        frameCache.Clear();
    }

    void Start()
    {
        GetComponent<Canvas>().worldCamera = findCallerCamera();
        ScrMain.SetBarsVisible(false);

        // bg music off while replaying, onDestroy restores
        if (AudioPlayerManager.bgAudio2 != null) AudioPlayerManager.bgAudio2.Stop();

        // Replay reloads the row by currentIdGame and runs playResult again. Skip only sets the
        // flag, and the running coroutines see it on their next frame.
        buttonReplay.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, replayBattle())));
        buttonSkip.onClick.AddListener(() => { skipRequested = true; });
        if (buttonSpeed != null) buttonSpeed.onClick.AddListener(cycleSpeed);
        // closing makes any later tap, and leaveTo, do nothing after the first one. OnClose runs
        // before the replay scene is unloaded.
        buttonClose.onClick.AddListener(() =>
        {
            if (closing) return;
            closing = true;
            ScrMain.SetBarsVisible(true);
            BattleContext.OnClose?.Invoke();
            SceneManager.UnloadSceneAsync("SceneReplayWorldWar");
        });
        if (btnTabSummary != null) btnTabSummary.onClick.AddListener(() => selectTab(0));
        if (btnTabNinja != null) btnTabNinja.onClick.AddListener(() => selectTab(1));
        if (btnTabBeast != null) btnTabBeast.onClick.AddListener(() => selectTab(2));
        if (btnStronger != null) btnStronger.onClick.AddListener(() => leaveTo("SceneTeam"));
        if (btnSummon != null) btnSummon.onClick.AddListener(() => leaveTo("SceneHouse1"));

        // The clamp keeps a missing or out-of-range saved value inside 1-3, which refreshSpeedText
        // uses as an index into spSpeed.
        speed = Mathf.Clamp(PlayerPrefs.GetInt(SpeedPrefKey, 1), 1, 3);
        refreshSpeedText();

        // Captured before any animation moves the rects. resetBattleUI restores the positions from
        // these, and popups and the clash cut-in are placed relative to them.
        viewTop.home = viewTop.rect.anchoredPosition;
        viewBottom.home = viewBottom.rect.anchoredPosition;

        // The template stays hidden; popups are copies that are activated one by one.
        if (txtPopupTemplate != null) txtPopupTemplate.gameObject.SetActive(false);

        if (imgVs != null) imgVs.sprite = ScrCommon.LoadSprite("Images/battle/vs");
        setSprite(imgVsEnd, ScrCommon.LoadSprite("Images/battle/vs"));
        buttonSkip.gameObject.SetActive(false);

        StartCoroutine(init());
    }

    void OnDestroy()
    {
        ScrMain.SetBarsVisible(true);
        // Restarts bgAudio2 unless the "music" preference is 1.
        if (PlayerPrefs.GetInt("music") != 1 && AudioPlayerManager.bgAudio2 != null) AudioPlayerManager.bgAudio2.Play();
    }

    IEnumerator init()
    {
        // Each one-shot BattleContext value is read and then reset, so the next scene load starts
        // from defaults.
        bool skipAnimation = BattleContext.SkipAnimation;
        BattleContext.SkipAnimation = false;
        opponentName = BattleContext.OpponentName;
        BattleContext.OpponentName = null;
        endTitle = BattleContext.EndTitle;
        BattleContext.EndTitle = null;

        // the animation table has to be loaded before the log plays
        if (!AniTable.Loaded) yield return AniTable.LoadCentral(false);

        DataRow dr = null;
        // The callback stores the row; dr stays null when nothing came back.
        yield return loadBattleData(BattleContext.IdGame, r => dr = r);
        // Load failure: the end panel opens with a message, blank stats, only the summary tab, and
        // no replay button because there is no row id to reload.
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

    IEnumerator replayBattle()
    {
        DataRow dr = null;
        yield return loadBattleData(currentIdGame, r => dr = r);
        if (dr == null) yield break;
        yield return playResult(dr, false);
    }

    IEnumerator loadBattleData(int idGame, Action<DataRow> callback)
    {
        // The result row reaches the caller only through callback.
        string q = "EXECUTE dbo.P2BattleWorldWarLog @Id = " + idGame;
        yield return Connect.Exec2(q, callback);
    }

    IEnumerator playResult(DataRow dr, bool skipAnim)
    {
        currentIdGame = int.Parse(dr["Id"].ToString());

        // Win is compared as text, so only the exact string "True" counts as a win.
        bool win = col(dr, "Win") == "True";
        string log = dr["Log"] != DBNull.Value ? dr["Log"].ToString() : "";
        // MeAtk counts as attacking when it is "1" or "True", or when the column is missing or
        // null.
        string m = col(dr, "MeAtk"); meAtk = m == null || m == "1" || m == "True";   // missing on old logs
        isMine = col(dr, "IsMine") == "1";
        round = parseInt(col(dr, "Round"));
        // Newer column names come first; the PlayerName and PlayerLv columns are the fallback.
        string atkName = col(dr, "AtkName") ?? col(dr, "PlayerName1");
        string defName = col(dr, "DefName") ?? col(dr, "PlayerName2");
        int atkLv = parseInt(col(dr, "AtkLv") ?? col(dr, "PlayerLv1"));
        int defLv = parseInt(col(dr, "DefLv") ?? col(dr, "PlayerLv2"));
        string atkServer = col(dr, "ServerName1") ?? "";
        string defServer = col(dr, "ServerName2") ?? "";

        // Without a Win column, the win is whether WinnerStt equals Stt1 as text. A missing
        // WinnerStt counts as a loss.
        if (col(dr, "Win") == null) win = col(dr, "WinnerStt") != null && col(dr, "WinnerStt") == col(dr, "Stt1");

        // The log is always recorded as attacker and defender; these lines map it to me and enemy
        // by meAtk.
        meName = meAtk ? atkName : defName;
        meLv = meAtk ? atkLv : defLv;
        meServer = meAtk ? atkServer : defServer;
        enemyName = meAtk ? defName : atkName;
        enemyLv = meAtk ? defLv : atkLv;
        enemyServer = meAtk ? defServer : atkServer;

        // The enemy name falls back from the row to the BattleContext opponent name and then to
        // the localized "Enemy".
        if (string.IsNullOrEmpty(enemyName)) enemyName = opponentName;
        if (string.IsNullOrEmpty(enemyName)) enemyName = Lang.T("Enemy");
        if (string.IsNullOrEmpty(meName)) meName = isMine ? Lang.T("You") : Lang.T("Enemy");

        // Must come before assignViews, which reads info.hasRoster.
        info = parseLog(log);
        assignViews();

        // Cleared here so a replay after a skip plays in full again.
        skipRequested = false;
        clearPopups();
        panelBattle.SetActive(true);
        // Runs after panelBattle is activated, because outline ignores texts that are not active
        // in the hierarchy.
        applyOutlines();
        resetBattleUI();

        // With skipAnim, or a log with no events, playback is bypassed entirely. A skip during the
        // intro also bypasses playLog.
        if (!skipAnim && info.events.Count > 0)
        {
            panelEnd.SetActive(false);
            buttonSkip.gameObject.SetActive(true);
            yield return playIntro();
            if (!skipRequested) yield return playLog();
            buttonSkip.gameObject.SetActive(false);
        }

        // Runs whether the log finished, was skipped or never played, so the board always ends on
        // the last event's snapshot.
        applyFinalState();
        showEnd(win);
    }

    // ---- parsing ----

    static void parseRoster(string list, List<Fighter> into)
    {
        // Each comma-separated entry is "ninja|orig|lv|star|attr|name", optionally followed by
        // "|tier|beast". Entries with fewer than six fields are dropped. Example:
        // "12|5000|30|4|2|Ann|1|0" gives ninja 12, orig 5000, lv 30, star 4, attr 2, tier 1, beast
        // 0.
        if (string.IsNullOrEmpty(list)) return;
        foreach (string entry in list.Split(','))
        {
            string[] f = entry.Split('|');
            if (f.Length < 6) continue;
            var fighter = new Fighter
            {
                ninja = parseInt(f[0]), orig = parseInt(f[1]), lv = parseInt(f[2]),
                star = parseInt(f[3]), attr = parseInt(f[4]), name = f[5]
            };
            if (f.Length >= 8) { fighter.tier = parseInt(f[6]); fighter.beast = parseInt(f[7]); }
            into.Add(fighter);
        }
    }

    // two-letter tokens are codes already, digits 1-4 map to A1-A4
    static string aniCodeOf(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        if (token.Length == 2) return token;
        // Examples: "3" becomes "A3", "B5" is kept as it is, and "7", "X" or "123" give null.
        if (token.Length != 1 || token[0] < '1' || token[0] > '4') return null;
        return "A" + token;
    }

    // credits the stat each side lost to the opposing fighting slot
    static void credit(long[] atkDmg, long[] defDmg, int atkSlot, int defSlot, int prevAtk, int prevDef, Ev e)
    {
        // Each side's loss since the previous event goes to the slot facing it. Example: prevDef
        // 500 and e.defVal 320 add 180 to the attacker's slot. A rise in a total adds nothing.
        atkDmg[atkSlot] += Math.Max(0, prevDef - e.defVal);
        defDmg[defSlot] += Math.Max(0, prevAtk - e.atkVal);
    }

    /// <summary>
    /// Walks the log once, keeping running slot states, living counts, damage and knockouts, and
    /// stamps each event with copies of that state. Slot bookkeeping only starts once an R line has
    /// sized the arrays, so events before it carry no slot snapshots.
    /// </summary>
    static LogInfo parseLog(string log)
    {
        var info = new LogInfo();
        // The final stat loops then see empty rosters, so the unallocated damage arrays are never
        // touched.
        if (string.IsNullOrEmpty(log)) return info;
        Ev lastKEv = null;
        // The most recently added event; a following L line also writes its lineup onto it.
        Ev lastAddedEv = null;
        string lastLineup = null;
        int[] atkCastBeasts = new int[0], defCastBeasts = new int[0];
        int atkAlive = 0, defAlive = 0;
        // slot states in roster order
        int[] atkSlots = null, defSlots = null;
        int atkAnchor = -1, defAnchor = -1;          // slots fighting right now
        long[] atkDmg = null, defDmg = null;
        int[] atkKo = null, defKo = null;
        // Totals after the previous event, the base that credit measures losses from. Every kind
        // except H updates them.
        int prevAtk = 0, prevDef = 0;

        // Events are separated by ';' and fields by ':', and p[0] is the kind. Kinds not listed
        // below are ignored.
        foreach (string entry in log.Split(';'))
        {
            if (string.IsNullOrEmpty(entry)) continue;
            string[] p = entry.Split(':');
            Ev ev = null;

            switch (p[0])
            {
                // Fields 3 and 4 hold the two rosters. hasRoster needs both to be non-empty. All
                // per-slot arrays are sized here, one entry per roster fighter.
                case "R":
                    if (p.Length < 5) break;
                    parseRoster(p[3], info.atk);
                    parseRoster(p[4], info.def);
                    info.hasRoster = info.atk.Count > 0 && info.def.Count > 0;
                    foreach (var f in info.atk) info.atkSum += f.orig;
                    foreach (var f in info.def) info.defSum += f.orig;
                    atkAlive = info.atk.Count;
                    defAlive = info.def.Count;
                    atkSlots = new int[info.atk.Count];
                    defSlots = new int[info.def.Count];
                    atkDmg = new long[info.atk.Count]; defDmg = new long[info.def.Count];
                    atkKo = new int[info.atk.Count]; defKo = new int[info.def.Count];
                    break;
                case "F":
                case "K":
                    if (p.Length < 11) break;   // short lines are skipped
                    ev = new Ev
                    {
                        kind = p[0],
                        atkNinja = parseInt(p[1]), defNinja = parseInt(p[2]),
                        atkVal = parseInt(p[3]), defVal = parseInt(p[4])
                    };
                    // a side is new on the first fight or after its ninja was knocked out
                    if (p[0] == "F")
                    {
                        // Example: after a K with atkVal 0, the next F has atkNew true. If that K
                        // left defVal above 0, defNew is false and the defender keeps fighting.
                        ev.atkNew = lastKEv == null || lastKEv.atkVal == 0;
                        ev.defNew = lastKEv == null || lastKEv.defVal == 0;
                        if (ev.atkNew && atkSlots != null)
                        {
                            // The first idle slot becomes the fighting slot (state 1). When no
                            // slot is idle the anchor stays -1, and credit and knockouts are
                            // skipped.
                            atkAnchor = nextQueuedSlot(atkSlots); if (atkAnchor >= 0) atkSlots[atkAnchor] = 1;
                        }
                        if (ev.defNew && defSlots != null)
                        {
                            defAnchor = nextQueuedSlot(defSlots); if (defAnchor >= 0) defSlots[defAnchor] = 1;
                        }
                        prevAtk = ev.atkVal; prevDef = ev.defVal;
                    }
                    else
                    {
                        // The winner's slot is credited with damage and a knockout and the loser's
                        // slot becomes fallen (2). Both can reach 0 in the same K.
                        if (atkSlots != null && atkAnchor >= 0 && defAnchor >= 0)
                        {
                            credit(atkDmg, defDmg, atkAnchor, defAnchor, prevAtk, prevDef, ev);
                            if (ev.defVal == 0) { atkKo[atkAnchor]++; defSlots[defAnchor] = 2; }
                            if (ev.atkVal == 0) { defKo[defAnchor]++; atkSlots[atkAnchor] = 2; }
                        }
                        prevAtk = ev.atkVal; prevDef = ev.defVal;
                        // The living counts drop even without a roster. With no R line they start
                        // from 0 and can go below it; setCount and showEnd show them clamped at 0.
                        if (ev.atkVal == 0) { atkAlive--; atkAnchor = -1; }
                        if (ev.defVal == 0) { defAlive--; defAnchor = -1; }
                        // Only K updates lastKEv, so skill, clash and beast events between fights
                        // don't decide whether the next F shows a new ninja.
                        lastKEv = ev;
                    }
                    if (atkSlots != null)
                    {
                        // Copies, because the live arrays keep changing as later lines are parsed.
                        ev.atkSlotState = (int[])atkSlots.Clone();
                        ev.defSlotState = (int[])defSlots.Clone();
                    }
                    break;
                case "S1":
                case "S2":
                    if (p.Length < 10) break;
                    ev = new Ev
                    {
                        kind = p[0],
                        aniCode = aniCodeOf(p[1]),   // ani code or digit
                        atkVal = parseInt(p[2]), defVal = parseInt(p[3])
                    };
                    // long lines carry apic and revive count, apic 17-18 revives
                    if (p.Length >= 12) { ev.bapic = parseInt(p[10]); ev.reviveCount = parseInt(p[11]); }
                    // Long lines decide revive by apic. Short lines have no apic, and the ani
                    // token "4" marks a revive there.
                    ev.revive = p.Length >= 12 ? (ev.bapic == 17 || ev.bapic == 18) : p[1] == "4";
                    if (atkSlots != null && atkAnchor >= 0 && defAnchor >= 0)
                        credit(atkDmg, defDmg, atkAnchor, defAnchor, prevAtk, prevDef, ev);
                    prevAtk = ev.atkVal; prevDef = ev.defVal;
                    if (ev.revive)
                    {
                        int n = ev.reviveCount > 0 ? ev.reviveCount : 1;   // old logs: one slot came back
                        // A revive sets the side's first fallen slot back to idle (0), not to
                        // fighting. The next new-ninja F then takes the first idle slot, which can
                        // be the revived one ahead of later slots.
                        if (p[0] == "S1")
                        {
                            atkAlive += n;
                            if (atkSlots != null) for (int c = 0; c < n; c++) reviveFirstDead(atkSlots);
                        }
                        else
                        {
                            defAlive += n;
                            if (defSlots != null) for (int c = 0; c < n; c++) reviveFirstDead(defSlots);
                        }
                    }
                    if (atkSlots != null)
                    {
                        ev.atkSlotState = (int[])atkSlots.Clone();
                        ev.defSlotState = (int[])defSlots.Clone();
                    }
                    break;
                case "C2":
                case "C":
                    // Clash events take no slot snapshot, credit no damage and leave the living
                    // counts alone. Field 11 is the main animation code when it is two letters and
                    // not "--", and fields from 12 on are follow-up animations.
                    if (p.Length < 9) break;
                    ev = new Ev
                    {
                        kind = p[0],
                        clashAtkPct = parseInt(p[1]), clashDefPct = parseInt(p[2]),
                        atkVal = parseInt(p[3]), defVal = parseInt(p[4]),
                        clashDefWins = p[0] == "C2"
                    };
                    if (p.Length >= 12 && p[11].Length == 2 && p[11] != "--") ev.aniCode = p[11];
                    if (p.Length >= 13)
                    {
                        var rest = new List<string>();
                        for (int c = 12; c < p.Length; c++)
                            if (p[c].Length == 2) rest.Add(p[c]);   // two-letter animation codes
                        ev.extraAni = rest.ToArray();
                    }
                    prevAtk = ev.atkVal; prevDef = ev.defVal;
                    break;
                case "B1":
                case "B2":
                    if (p.Length < 10) break;
                    ev = new Ev
                    {
                        kind = p[0],
                        beastId = parseInt(p[1]), beastSkillType = parseInt(p[2]),
                        atkVal = parseInt(p[3]), defVal = parseInt(p[4])
                    };
                    // Field 12 overrides the animation when it is two letters. Otherwise ids 1-9
                    // map to "B1"-"B9" and id 10 to "BT".
                    if (p.Length >= 13 && p[12].Length == 2) ev.aniCode = p[12];
                    else if (ev.beastId >= 1 && ev.beastId <= 10)
                        ev.aniCode = ev.beastId == 10 ? "BT" : "B" + ev.beastId;
                    // withBeast keeps each side's cast list free of duplicates and returns a new
                    // array on each addition.
                    if (ev.beastId >= 1 && ev.beastId <= 10)
                        { if (p[0] == "B1") atkCastBeasts = withBeast(atkCastBeasts, ev.beastId); else defCastBeasts = withBeast(defCastBeasts, ev.beastId); }
                    prevAtk = ev.atkVal; prevDef = ev.defVal;
                    if (atkSlots != null)
                    {
                        ev.atkSlotState = (int[])atkSlots.Clone();
                        ev.defSlotState = (int[])defSlots.Clone();
                    }
                    break;
                case "H1":
                case "H2":
                    // Hook events carry only their apic code. They get the living counts and
                    // lineup below but no slot snapshot.
                    if (p.Length < 3) break;
                    ev = new Ev { kind = p[0], hookBapic = parseInt(p[1]) };
                    break;
                case "V":   // team beasts per side
                    if (p.Length < 3) break;
                    info.teamBeastsAtk = parseIds(p[1]);
                    info.teamBeastsDef = parseIds(p[2]);
                    break;
                case "L":
                    // A bare L gives an empty lineup, which matches no slot letter, so
                    // refreshSlots shows no slots for it.
                    lastLineup = p.Length >= 2 ? p[1] : "";
                    if (info.startLineup == null) info.startLineup = lastLineup;
                    // An L line that follows an event belongs to that event as well as to all
                    // later ones. This also applies when the L comes after the last event was
                    // added.
                    if (lastAddedEv != null) lastAddedEv.lineup = lastLineup;
                    break;
            }

            if (ev != null)
            {
                // Every added event gets the living counts after it and the current lineup. The
                // beast arrays are shared by reference, which is safe because withBeast never
                // changes an array it already returned.
                ev.atkLeft = atkAlive;
                ev.defLeft = defAlive;
                ev.lineup = lastLineup;
                ev.beastsAtk = atkCastBeasts; ev.beastsDef = defCastBeasts;
                info.events.Add(ev);
                lastAddedEv = ev;
            }
        }

        // Stats rows follow roster order, one per fighter on each side.
        for (int a = 0; a < info.atk.Count; a++)
            info.statsAtk.Add(new LogInfo.StatRow { fighter = info.atk[a], dmg = atkDmg[a], kills = atkKo[a] });
        for (int a = 0; a < info.def.Count; a++)
            info.statsDef.Add(new LogInfo.StatRow { fighter = info.def[a], dmg = defDmg[a], kills = defKo[a] });
        return info;
    }

    static int[] parseIds(string list)
    {
        var ids = new List<int>();
        // Empty tokens are skipped. Example: "2,,9" gives [2, 9] and "" gives an empty array.
        foreach (string t in list.Split(',')) if (t.Length > 0) ids.Add(parseInt(t));
        return ids.ToArray();
    }

    // adds a beast id once
    static int[] withBeast(int[] list, int id)
    {
        // Returns the same array when the id is present, and otherwise a copy with the id
        // appended.
        if (Array.IndexOf(list, id) >= 0) return list;
        int[] r = new int[list.Length + 1];
        list.CopyTo(r, 0);
        r[list.Length] = id;
        return r;
    }

    // first idle slot, -1 when none
    static int nextQueuedSlot(int[] state)
    {
        for (int i = 0; i < state.Length; i++) if (state[i] == 0) return i;
        return -1;
    }

    static void reviveFirstDead(int[] state)
    {
        // Does nothing when no slot has fallen.
        for (int i = 0; i < state.Length; i++)
            if (state[i] == 2) { state[i] = 0; return; }
    }

    // ---- battle view ----

    void assignViews()
    {
        // The bottom view always holds the viewing player's side.
        viewAtk = meAtk ? viewBottom : viewTop;
        viewDef = meAtk ? viewTop : viewBottom;
        if (isMine)
        {
            // In one's own battle the label is "You - name". The suffix is left out when the name
            // is itself the localized "You" fallback, and the enemy label works the same way.
            setText(viewBottom.txtRole, Lang.T("You") + (meName != Lang.T("You") ? " - " + meName : ""));
            setText(viewTop.txtRole, Lang.T("Enemy") + (enemyName != Lang.T("Enemy") ? " - " + enemyName : ""));
        }
        else
        {
            setText(viewBottom.txtRole, sideLabel(meServer, meName));
            setText(viewTop.txtRole, sideLabel(enemyServer, enemyName));
        }
        if (viewAtk.txtStat != null) viewAtk.txtStat.color = Color.white;
        if (viewDef.txtStat != null) viewDef.txtStat.color = Color.white;
        if (viewAtk.imgBar != null && sprBarAtk != null) viewAtk.imgBar.sprite = sprBarAtk;
        if (viewDef.imgBar != null && sprBarDef != null) viewDef.imgBar.sprite = sprBarDef;
        setSprite(viewAtk.imgStatIcon, null);
        setSprite(viewDef.imgStatIcon, null);
        setSprite(viewAtk.imgPlatform, ScrCommon.LoadSprite("Images/battle/platform_atk"));
        setSprite(viewDef.imgPlatform, ScrCommon.LoadSprite("Images/battle/platform_def"));
        // Counts are only meaningful with a roster, so they are hidden otherwise.
        setActive(viewTop.txtCount, info.hasRoster);
        setActive(viewBottom.txtCount, info.hasRoster);
    }

    void setHudVisible(bool on)
    {
        // Looks up the named HUD children of panelBattle and skips any that are not found, then
        // adds each side's labels, slot widgets, beast icons and the speed button.
        if (hudObjects == null)
        {
            var list = new List<GameObject>();
            foreach (string name in new[] { "ImageTopBar", "ImageBottomBar", "ImagePillTop", "ImagePillBottom", "ImageElemWheel" })
            {
                Transform t = panelBattle.transform.Find(name);
                if (t != null) list.Add(t.gameObject);
            }
            foreach (var v in new[] { viewTop, viewBottom })
            {
                if (v.txtRole != null) list.Add(v.txtRole.gameObject);
                if (v.txtCount != null) list.Add(v.txtCount.gameObject);
                foreach (var img in v.slotFrame) if (img != null) list.Add(img.gameObject);
                foreach (var img in v.slotHead) if (img != null) list.Add(img.gameObject);
                foreach (var txt in v.slotLv) if (txt != null) list.Add(txt.gameObject);
                foreach (var img in v.imgBeast) if (img != null) list.Add(img.gameObject);
            }
            if (buttonSpeed != null) list.Add(buttonSpeed.gameObject);
            hudObjects = list.ToArray();
        }
        foreach (var go in hudObjects) if (go != null) go.SetActive(on);
        // Slot glows are not in the list, so they are hidden here separately; refreshSlots turns
        // them back on.
        if (!on)
        {
            foreach (var v in new[] { viewTop, viewBottom })
                foreach (var glow in v.slotGlow) setActive(glow, false);
        }
    }

    void resetBattleUI()
    {
        // Puts everything back to the pre-battle look. Views return home, fighter sprites and
        // effects are hidden, and running count-ups are stopped. Slots show all-idle states with
        // the first lineup, and the clash animator is set up with the views assignViews chose.
        setHudVisible(true);
        foreach (var v in new[] { viewTop, viewBottom })
        {
            v.rect.anchoredPosition = v.home;
            setAlpha(v.img, 1f);
            v.img.gameObject.SetActive(false);
            if (v.imgSkill != null)
            {
                v.imgSkill.enabled = false;
                v.imgSkill.gameObject.SetActive(false);
            }
            setActive(v.imgFx, false);
            setActive(v.imgCard, false);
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
        refreshBeasts(viewAtk, info.teamBeastsAtk, new int[0]);
        refreshBeasts(viewDef, info.teamBeastsDef, new int[0]);
        // A fresh all-zero array means every slot is idle before the first fight.
        refreshSlots(viewAtk, info.atk, new int[info.atk.Count], info.startLineup, AtkLetter);
        refreshSlots(viewDef, info.def, new int[info.def.Count], info.startLineup, DefLetter);
        curAtkVal = 0;
        curDefVal = 0;
        setCount(viewAtk, info.atk.Count, info.atk.Count);
        setCount(viewDef, info.def.Count, info.def.Count);
        clashAnimator.Setup(viewAtk.rect, viewAtk.img, viewDef.rect, viewDef.img);
    }

    IEnumerator playLog()
    {
        // Events play strictly one after another, each coroutine finishing before the next starts.
        // The skip flag is checked between events as well as inside each loop.
        foreach (Ev ev in info.events)
        {
            if (skipRequested) break;
            switch (ev.kind)
            {
                case "F": yield return playF(ev); break;
                case "S1": yield return playS(ev, true); break;
                case "S2": yield return playS(ev, false); break;
                case "K": yield return playK(ev); break;
                case "C2":
                case "C": yield return playClash(ev); break;
                case "B1": yield return playBeast(ev, true); break;
                case "B2": yield return playBeast(ev, false); break;
                case "H1": yield return playHook(ev, true); break;
                case "H2": yield return playHook(ev, false); break;
            }
        }
    }

    void applyBackground()
    {
        if (imgBg == null) return;
        // Day uses the day sprite tinted down to DayBgTint grey; night uses the dark sprite at
        // full colour.
        bool day = isDayVN();
        Sprite sp = day ? sprBg : sprBgDark;
        if (sp != null) imgBg.sprite = sp;
        imgBg.color = day ? new Color(DayBgTint, DayBgTint, DayBgTint, 1f) : Color.white;
    }

    // day time in UTC+7
    static bool isDayVN()
    {
        // Example: 23:00 UTC becomes hour 6, which counts as day.
        int hour = DateTime.UtcNow.AddHours(7).Hour;
        return hour >= 6 && hour < 18;
    }

    IEnumerator playIntro()
    {
        if (imgIntroVs != null)
        {
            // The VS frames stay on their last frame (hideAfter false) for another 0.3 before
            // being hidden.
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

    IEnumerator playF(Ev ev)
    {
        // Sprites and info are set on every F, including a continuing fight. hideIfNoSprite runs
        // after ShowNinjas, so a fighter with no sprite ends up hidden.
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
        // Neither side is new, so the fight carries on without an entrance.
        if (!ev.atkNew && !ev.defNew) yield break;

        // Both entrances run at the same time. running counts the unfinished ones, and playF waits
        // until it reaches 0.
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

    IEnumerator appear(SideView v, bool isAtk)
    {
        // Without a smoke effect image or smoke frames, the clash animator's slide-in is used
        // instead.
        Sprite[] smoke = getFrames("Images/battlefx/smoke");
        if (v.imgFx == null || smoke == null || smoke.Length == 0)
        {
            yield return clashAnimator.SlideIn(isAtk, () => speed, () => skipRequested);
            yield break;
        }
        setAlpha(v.img, 0f);
        StartCoroutine(playFrames(v.imgFx, smoke, SmokeDuration, true));
        float t = 0f;
        while (t < SmokeDuration && !skipRequested)
        {
            // The ninja stays invisible for the first 20% of the smoke and fades in by 50%.
            // Example: with SmokeDuration 0.6 it is hidden until 0.12 and fully shown at 0.3.
            setAlpha(v.img, Mathf.Clamp01((t / SmokeDuration - 0.2f) / 0.3f));
            t += Time.deltaTime * speed;
            yield return null;
        }
        setAlpha(v.img, 1f);
    }

    IEnumerator playFrames(Image img, Sprite[] frames, float duration, bool hideAfter = true)
    {
        // Frames are shown evenly across duration. Example: 10 frames over 0.7 show frame 5 at t
        // 0.35.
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
        // With hideAfter false the last frame stays up, unless the run was skipped.
        if (hideAfter || skipRequested) img.gameObject.SetActive(false);
    }

    IEnumerator playS(Ev ev, bool isAtk)
    {
        // S1 is cast by the attacker and S2 by the defender; the other side is the target.
        SideView v = isAtk ? viewAtk : viewDef;
        yield return playAni(ev.aniCode, v, isAtk ? viewDef : viewAtk, pop => applySkill(ev, v, pop));
    }

    // plays caster and target frames, onMid fires halfway (true = show popups)
    IEnumerator playAni(string code, SideView caster, SideView target, Action<bool> onMid, float size = 0f)
    {
        // img1 plays on the caster's skill image and img2 on the target's. A missing row or empty
        // frames leaves that side blank.
        AniTable.Row row = AniTable.Get(code);
        Sprite[] f1 = row != null ? getFrames(row.img1) : null;
        Sprite[] f2 = row != null ? getFrames(row.img2) : null;
        bool has1 = f1 != null && f1.Length != 0 && caster.imgSkill != null;
        bool has2 = f2 != null && f2.Length != 0 && target.imgSkill != null;
        // Callers read this after the coroutine ends to add a short pause when nothing was drawn.
        lastAniPlayed = has1 || has2;
        bool applied = false;
        if (lastAniPlayed)
        {
            // The frame count is the larger of the table's declared count and the loaded count.
            // Example: declared 12 and loaded 8 means stepAni reaches index 8 at t 0.8 and holds
            // the last frame from there.
            int n1 = has1 ? Mathf.Max(row.frame1, f1.Length) : 0;
            int n2 = has2 ? Mathf.Max(row.frame2, f2.Length) : 0;
            if (has1) showAni(caster.imgSkill, f1);
            if (has2) showAni(target.imgSkill, f2);
            if (size > 0f)
            {
                if (has1) setAniSize(caster.imgSkill, size);
                if (has2) setAniSize(target.imgSkill, size);
            }
            float t = 0f;
            int last1 = -1, last2 = -1;
            while (t < SkillDuration && !skipRequested)
            {
                if (has1) stepAni(caster.imgSkill, f1, n1, t, ref last1);
                if (has2) stepAni(target.imgSkill, f2, n2, t, ref last2);
                // onMid fires once, halfway through SkillDuration, so stats change in the middle
                // of the animation.
                if (!applied && t >= 0.6f)
                {
                    applied = true;
                    onMid(true);
                }
                t += Time.deltaTime * speed;
                yield return null;
            }
            if (has1) hideAni(caster.imgSkill);
            if (has2) hideAni(target.imgSkill);
        }
        // onMid always runs exactly once. With no animation it fires at once with popups; after a
        // skip it gets false, so the state still updates but no popups appear.
        if (!applied) onMid(!skipRequested);
    }

    void showAni(Image img, Sprite[] frames)
    {
        img.gameObject.SetActive(true);
        img.enabled = true;
        img.sprite = frames[0];
        // A single-frame animation pops in instead of stepping through frames.
        if (frames.Length == 1) StartCoroutine(ScrCommon.PopIn(img.transform));
    }

    void stepAni(Image img, Sprite[] frames, int count, float t, ref int lastIdx)
    {
        int idx = Mathf.Clamp((int)(t / SkillDuration * count), 0, frames.Length - 1);
        if (idx == lastIdx) return;
        lastIdx = idx;
        img.sprite = frames[idx];
    }

    void setAniSize(Image img, float size)
    {
        // Only the first size is recorded, so repeated calls do not overwrite the original.
        if (!aniDefaultSize.ContainsKey(img)) aniDefaultSize[img] = img.rectTransform.sizeDelta;
        img.rectTransform.sizeDelta = new Vector2(size, size);
    }

    void hideAni(Image img)
    {
        Vector2 size;
        if (aniDefaultSize.TryGetValue(img, out size)) img.rectTransform.sizeDelta = size;
        img.enabled = false;
        img.gameObject.SetActive(false);
    }

    void applySkill(Ev ev, SideView caster, bool showPopup)
    {
        // The deltas are taken before setStat replaces the current totals.
        int dA = ev.atkVal - curAtkVal;
        int dD = ev.defVal - curDefVal;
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
        // Counts only change on a revive, and the caster's count pops.
        if (ev.revive)
        {
            setCount(viewAtk, ev.atkLeft, info.atk.Count);
            setCount(viewDef, ev.defLeft, info.def.Count);
            if (caster.txtCount != null) StartCoroutine(ScrCommon.PopIn(caster.txtCount.transform));
        }
    }

    IEnumerator playClash(Ev ev)
    {
        // The deltas are taken before hit updates the current totals.
        int dA = ev.atkVal - curAtkVal;
        int dD = ev.defVal - curDefVal;
        Action hit = () =>
        {
            setStat(true, ev.atkVal);
            setStat(false, ev.defVal);
        };
        AniTable.Row row = AniTable.Get(ev.aniCode);
        Sprite[] f1 = row != null ? getFrames(row.img1) : null;
        Sprite[] f2 = row != null ? getFrames(row.img2) : null;
        // The cut-in needs both clash images and frames for both sides, and uses the first frame
        // of each. Otherwise the totals change at once with no cut-in.
        if (imgClashAtk != null && imgClashDef != null && f1 != null && f1.Length != 0 && f2 != null && f2.Length != 0)
            yield return clashCutIn(f1[0], f2[0], ev.clashDefWins, hit);
        else
            hit();
        statPopup(viewAtk, "ATK", dA);
        statPopup(viewDef, "DEF", dD);
        yield return waitSkippable(0.4f);
        foreach (string code in ev.extraAni)
        {
            // B7 plays from the clash winner and any other code from the loser. Example: with the
            // defender winning, "B7" plays from the defender and a different code from the
            // attacker. The popup name is BeastNames entry 7 for "B7" and entry 6 otherwise.
            bool byAtk = (code == "B7") != ev.clashDefWins;
            SideView owner = byAtk ? viewAtk : viewDef;
            string name = code == "B7" ? BeastNames[7] : BeastNames[6];
            yield return playAni(code, owner, byAtk ? viewDef : viewAtk, pop =>
            {
                if (pop) popup(owner, name + "!", ColRevive);
            });
            // Adds a pause when the animation had nothing to draw.
            if (!lastAniPlayed) yield return waitSkippable(0.3f);
        }
    }

    IEnumerator clashCutIn(Sprite atkSp, Sprite defSp, bool defWins, Action onHit)
    {
        RectTransform ra = imgClashAtk.rectTransform;
        RectTransform rd = imgClashDef.rectTransform;
        imgClashAtk.sprite = atkSp;
        imgClashDef.sprite = defSp;
        imgClashAtk.color = imgClashDef.color = Color.white;
        // away points from the loser's home toward the winner's home. The signs of its components
        // place imgClashAtk on the winner's side and imgClashDef on the loser's. imgClashAtk shows
        // the table's first image, so that image always lands on the winning side.
        Vector2 away = defWins ? viewDef.home - viewAtk.home : viewAtk.home - viewDef.home;
        Vector2 spread = new Vector2(Mathf.Sign(away.x) * ClashSpreadX, Mathf.Sign(away.y) * ClashSpreadY);
        // Centre x is 0 and centre y is midway between the two cards. Without cards, the midpoint
        // of the two homes is used.
        Vector2 center = viewAtk.imgCard != null && viewDef.imgCard != null
            ? new Vector2(0f, (viewAtk.imgCard.rectTransform.anchoredPosition.y + viewDef.imgCard.rectTransform.anchoredPosition.y) * 0.5f)
            : (viewAtk.home + viewDef.home) * 0.5f;
        Vector2 aPos = center + spread;
        Vector2 dPos = center - spread;
        Vector2 dir = (dPos - aPos).normalized;
        ra.anchoredPosition = aPos;
        rd.anchoredPosition = dPos;
        imgClashAtk.gameObject.SetActive(true);
        imgClashDef.gameObject.SetActive(true);

        float t = 0f;
        while (t < ClashIn && !skipRequested)
        {
            float k = Mathf.Clamp01(t / ClashIn);
            // Both images shrink from 1.6x to 1x while fading in.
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
        if (rk != null && kunai != null && kunai.Length != 0 && !skipRequested)
        {
            imgClashKunai.gameObject.SetActive(true);
            rk.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + 180f);
            float half = rk.rect.width * 0.5f;
            // The kunai starts just outside the winner's image and stops short of the loser's
            // image edge. k*k makes it speed up as it flies.
            Vector2 k0 = aPos + dir * (glyphHalf(imgClashAtk) + half);
            Vector2 k1 = dPos - dir * (glyphHalf(imgClashDef) + half * 0.75f);
            t = 0f;
            while (t < ClashFly && !skipRequested)
            {
                float k = Mathf.Clamp01(t / ClashFly);
                rk.anchoredPosition = Vector2.Lerp(k0, k1, k * k);
                imgClashKunai.sprite = kunai[Mathf.Min(kunai.Length - 1, (int)(t / ClashFly * kunai.Length))];
                t += Time.deltaTime * speed;
                yield return null;
            }
            rk.anchoredPosition = k1;
        }

        // Runs even after a skip, so the totals always land.
        onHit();
        if (!skipRequested)
        {
            shakeBattle(8f, 0.2f);
            // The struck image (imgClashDef, on the loser's side) is greyed.
            imgClashDef.color = new Color(0.55f, 0.55f, 0.55f, 1f);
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
        while (t < 0.8f && !skipRequested)
        {
            // The struck image is pushed out along dir and back in over the first 0.18.
            float push = Mathf.Sin(Mathf.Clamp01(t / 0.18f) * Mathf.PI);
            rd.anchoredPosition = dPos + dir * ClashPush * push;
            // Alpha stays at 1 until ClashHold, then falls to 0 by ClashHold + ClashFade.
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
        // Half the image width, scaled by 0.9 for a sprite named "7" or ending in "s" and by 0.72
        // otherwise. "(Clone)" is stripped from the name first.
        string name = img.sprite != null ? img.sprite.name.Replace("(Clone)", "") : "";
        float scale = name == "7" || name.EndsWith("s") ? 0.9f : 0.72f;
        return img.rectTransform.rect.width * 0.5f * scale;
    }

    void hideClashFx()
    {
        setActive(imgClashKunai, false);
        if (imgClashKunai != null) setAlpha(imgClashKunai, 1f);
        setActive(imgClashAtk, false);
        setActive(imgClashDef, false);
        setActive(txtCounter, false);
    }

    void impactFx()
    {
        // Given to the clash animator as its impact callback in playK.
        shakeBattle(14f, 0.3f);
        if (imgFlash != null) StartCoroutine(flashRoutine());
    }

    void shakeBattle(float amp, float dur)
    {
        // A shake requested while one is running is ignored.
        if (shaking || panelBattle == null) return;
        StartCoroutine(runThen(ScrCommon.Shake((RectTransform)panelBattle.transform, amp, dur), () => { shaking = false; }));
        shaking = true;
    }

    IEnumerator flashRoutine()
    {
        imgFlash.gameObject.SetActive(true);
        float t = 0f;
        while (t < 0.26f && !skipRequested)
        {
            // The overlay is black at up to FlashAlpha, ramping up over FlashIn and down over
            // FlashOut.
            float k = t < FlashIn ? t / FlashIn : 1f - (t - FlashIn) / FlashOut;
            imgFlash.color = new Color(0f, 0f, 0f, FlashAlpha * Mathf.Clamp01(k));
            t += Time.deltaTime * speed;
            yield return null;
        }
        imgFlash.gameObject.SetActive(false);
    }

    IEnumerator playBeast(Ev ev, bool isAtk)
    {
        SideView caster = isAtk ? viewAtk : viewDef;
        // Ids 1-10 use the localized beast name; any other id shows a generic "Beast".
        string name = ev.beastId >= 1 && ev.beastId <= 10 ? Lang.D("beast", BeastNames[ev.beastId]) : Lang.T("Beast");
        yield return playAni(ev.aniCode, caster, isAtk ? viewDef : viewAtk, pop =>
        {
            if (pop) popup(caster, name + "!", ColRevive);
            setStat(true, ev.atkVal);
            setStat(false, ev.defVal);
        });
        refreshBeasts(viewAtk, info.teamBeastsAtk, ev.beastsAtk);
        refreshBeasts(viewDef, info.teamBeastsDef, ev.beastsDef);
        SideView v = isAtk ? viewAtk : viewDef;
        int[] team = isAtk ? info.teamBeastsAtk : info.teamBeastsDef;
        int[] cast = isAtk ? ev.beastsAtk : ev.beastsDef;
        // The icon to pop is the beast's position in the team list, or the newest cast entry when
        // there is no team list. Example: team [3, 8] with beastId 8 gives 1. Nothing pops before
        // any cast.
        int idx = cast.Length == 0 ? -1 : team != null ? Array.IndexOf(team, ev.beastId) : cast.Length - 1;
        if (idx >= 0 && idx < v.imgBeast.Length && v.imgBeast[idx] != null && v.imgBeast[idx].gameObject.activeSelf)
            StartCoroutine(ScrCommon.PopIn(v.imgBeast[idx].transform));
        // Slots are refreshed only when a lineup is known for this event.
        if (ev.lineup != null)
        {
            refreshSlots(viewAtk, info.atk, ev.atkSlotState, ev.lineup, AtkLetter);
            refreshSlots(viewDef, info.def, ev.defSlotState, ev.lineup, DefLetter);
        }
        if (!lastAniPlayed) yield return waitSkippable(0.4f);
    }

    IEnumerator playHook(Ev ev, bool isAtk)
    {
        SideView v = isAtk ? viewAtk : viewDef;
        // Code 103 plays the fixed "B3" animation on top of its popup; any other code only shows
        // "Recovered!".
        string text = ev.hookBapic == 103 ? Lang.T("Beast's Curse") : Lang.T("Recovered!");
        popup(v, text, ColRevive);
        if (ev.hookBapic == 103)
            yield return playAni("B3", v, isAtk ? viewDef : viewAtk, pop => { });
        yield return waitSkippable(0.3f);
    }

    IEnumerator playK(Ev ev)
    {
        bool atkDied = ev.atkVal == 0;
        bool defDied = ev.defVal == 0;
        // The losses are measured against the totals shown before this K.
        int lossA = curAtkVal - ev.atkVal;
        int lossD = curDefVal - ev.defVal;
        // The callback shows the losses in red for a side that was knocked out and then sets the
        // new totals. impactFx adds the shake and flash.
        yield return clashAnimator.PlayClash(atkDied, defDied, () => speed, () => skipRequested, () =>
        {
            statPopup(viewAtk, "ATK", -lossA, atkDied);
            statPopup(viewDef, "DEF", -lossD, defDied);
            setStat(true, ev.atkVal);
            setStat(false, ev.defVal);
        }, impactFx);

        // A knocked-out side loses its platform, and its living count updates and pops.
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

    void applyFinalState()
    {
        // Clears leftover effects first, then rebuilds the board from the last event's snapshot.
        clearPopups();
        foreach (var v in new[] { viewTop, viewBottom })
        {
            if (v.imgSkill != null)
            {
                v.imgSkill.enabled = false;
                v.imgSkill.gameObject.SetActive(false);
            }
            setActive(v.imgFx, false);
            setActive(v.imgCard, true);
        }
        setActive(imgIntroVs, false);
        setActive(imgIntroStart, false);
        hideClashFx();
        setActive(imgFlash, false);
        clashAnimator.ResetPositions();
        // With no events, the board keeps the reset state.
        if (info.events.Count == 0) return;

        Ev last = info.events[info.events.Count - 1];
        Ev lastFight = null;
        // Only F and K carry ninja ids, so the sprites come from the most recent of those.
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
        // The final sprites are hidden only if the log ends on a knockout.
        if (last.kind == "K")
        {
            if (last.atkVal == 0)
            {
                viewAtk.img.gameObject.SetActive(false);
                setActive(viewAtk.imgPlatform, false);
            }
            if (last.defVal == 0)
            {
                viewDef.img.gameObject.SetActive(false);
                setActive(viewDef.imgPlatform, false);
            }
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

    // ---- end panel ----

    void showEnd(bool win)
    {
        setHudVisible(false);
        // The winner's name is taken from the real result, before a spectator replay forces win to
        // true.
        string winnerName = stripRich(win ? meName : enemyName);
        // In someone else's battle the end panel always uses the winning visuals, and the text
        // names the winner.
        if (!isMine) win = true;
        // A custom title or a spectator replay uses the text headline; otherwise the win and lose
        // banner images are used when both exist.
        bool titled = !string.IsNullOrEmpty(endTitle) || !isMine;
        bool banner = !titled && imgBannerWin != null && imgBannerLose != null;
        setActive(imgBannerWin, banner && win);
        setActive(imgBannerLose, banner && !win);
        setActive(textWinLose, !banner);
        setActive(imgBannerGlow, !banner);
        if (!isMine)
            textWinLose.text = winnerName + " " + Lang.T("WIN");
        else
            textWinLose.text = string.IsNullOrEmpty(endTitle) ? Lang.T(win ? "WIN" : "FAIL") : endTitle;
        if (titled)
        {
            textWinLose.enableAutoSizing = true;
            textWinLose.fontSizeMin = 24f;
            // Auto-size can only shrink the headline, from its current size down to 24.
            textWinLose.fontSizeMax = textWinLose.fontSize;
            textWinLose.textWrappingMode = TextWrappingModes.NoWrap;
        }
        styleBanner(win);
        textIdGame.text = (round > 0 ? Lang.T("Round ") + round + " - " : "") + Lang.T("ID: ") + currentIdGame;
        imageWin.SetActive(win);
        imageLose.SetActive(!win);
        // The level shows as gold digits with a bare "Lv" label, or as "Lv N" text when the digits
        // can't be drawn. A level of 0 or less hides both.
        setText(txtLvMe, setLvDigits(imgLvDigitsMe, meLv > 0 ? meLv : -1, spLvGold) ? "Lv" : "Lv " + meLv);
        setActive(txtLvMe, meLv > 0);
        setText(txtLvEnemy, setLvDigits(imgLvDigitsEnemy, enemyLv > 0 ? enemyLv : -1, spLvGold) ? "Lv" : "Lv " + enemyLv);
        setActive(txtLvEnemy, enemyLv > 0);
        setText(txtNameMe, stripRich(meName));
        setText(txtNameEnemy, stripRich(enemyName));

        long sumMe = meAtk ? info.atkSum : info.defSum;
        long sumEnemy = meAtk ? info.defSum : info.atkSum;
        int totalMe = meAtk ? info.atk.Count : info.def.Count;
        int totalEnemy = meAtk ? info.def.Count : info.atk.Count;
        int leftMe = 0, leftEnemy = 0;
        if (info.events.Count > 0)
        {
            Ev last = info.events[info.events.Count - 1];
            leftMe = meAtk ? last.atkLeft : last.defLeft;
            leftEnemy = meAtk ? last.defLeft : last.atkLeft;
        }
        setText(txtSumMe, (meAtk ? Lang.T("Total ATK") : Lang.T("Total DEF")) + " " + n0(sumMe));
        setText(txtSumEnemy, (meAtk ? Lang.T("Total DEF") : Lang.T("Total ATK")) + " " + n0(sumEnemy));
        if (txtSumMe != null) txtSumMe.color = meAtk ? ColAtkPaper : ColDefPaper;
        if (txtSumEnemy != null) txtSumEnemy.color = meAtk ? ColDefPaper : ColAtkPaper;
        setText(txtLeftMe, Lang.T("Left: ") + Mathf.Max(0, leftMe) + "/" + totalMe);
        setText(txtLeftEnemy, Lang.T("Left: ") + Mathf.Max(0, leftEnemy) + "/" + totalEnemy);
        setActive(txtSumMe, info.hasRoster);
        setActive(txtSumEnemy, info.hasRoster);
        setActive(txtLeftMe, info.hasRoster);
        setActive(txtLeftEnemy, info.hasRoster);

        int turns = 0;
        // Turns counts K events, one per fight resolved.
        foreach (var e in info.events) if (e.kind == "K") turns++;
        setText(txtTurns, Lang.T("Turns: ") + turns);
        setActive(txtTurns, info.hasRoster);

        // The stat rows put the viewer's side on the left half of each row.
        var mine = meAtk ? info.statsAtk : info.statsDef;
        buildStatList(mine, meAtk ? info.statsDef : info.statsAtk);
        fillResultTab(win, mine);

        int[] beastsMe = meAtk ? info.teamBeastsAtk : info.teamBeastsDef;
        int[] beastsEnemy = meAtk ? info.teamBeastsDef : info.teamBeastsAtk;
        fillBeastTab(imgTabBeastMe, beastsMe);
        fillBeastTab(imgTabBeastEnemy, beastsEnemy);
        // The beast tab needs V-line data for both sides and at least one beast in all. The tab
        // buttons shift to make room for a third one.
        bool hasBeasts = beastsMe != null && beastsEnemy != null && beastsMe.Length + beastsEnemy.Length > 0;
        setActive(btnTabBeast, hasBeasts);
        setTabX(btnTabSummary, hasBeasts ? -205f : -100f);
        setTabX(btnTabNinja, hasBeasts ? 0f : 100f);
        setTabX(btnTabBeast, 205f);

        // The help buttons show only on a loss, when a close callback is set and no ScrNewbie
        // instance exists.
        bool offerHelp = !win && BattleContext.OnClose != null && ScrNewbie.Instance == null;
        setActive(btnStronger, offerHelp);
        setActive(btnSummon, offerHelp);
        selectTab(0);
        buttonReplay.gameObject.SetActive(true);
        ScrCommon.ShowPanel(this, panelEnd);
        if (banner) StartCoroutine(ScrCommon.PopIn((win ? imgBannerWin : imgBannerLose).transform));
        setActive(imgPowerRing, win);
        outline(textWinLose, 0.3f);
    }

    void fillResultTab(bool win, List<LogInfo.StatRow> mine)
    {
        setText(txtResultTitle, Lang.T(win ? "A well-earned victory!" : "Strengthen your team and fight again!"));
        // The MVP is the viewer's fighter with the most damage, the first one winning a tie.
        // Knockouts are summed over the whole team.
        LogInfo.StatRow best = null;
        int kills = 0;
        foreach (var row in mine)
        {
            kills += row.kills;
            if (best == null || row.dmg > best.dmg) best = row;
        }
        bool showMvp = win && best != null;
        if (goMvp != null) goMvp.SetActive(showMvp);
        Sprite sp = showMvp ? loadNinjaSprite(best.fighter.ninja) : null;
        setSprite(imgBestNinja, sp);
        // The generic win image stands in only when there is no MVP sprite.
        if (imageWin != null) imageWin.SetActive(win && sp == null);
        if (!showMvp) return;
        setText(txtMvpName, stripRich(Lang.Ninja(best.fighter.name)));
        setText(txtMvpDmg, n0(best.dmg));
        setText(txtMvpKills, Lang.T("Knockouts") + " x" + kills);
        if (goMvp != null) StartCoroutine(ScrCommon.PopIn(goMvp.transform));
    }

    void styleBanner(bool win)
    {
        if (textWinLose == null) return;
        textWinLose.color = Color.white;
        textWinLose.enableVertexGradient = true;
        // The headline gets a vertical gradient: gold on a win and blue on a loss, with a matching
        // glow.
        Color top = win ? (Color)new Color32(255, 246, 168, 255) : (Color)new Color32(228, 238, 255, 255);
        Color bottom = win ? (Color)new Color32(255, 164, 0, 255) : (Color)new Color32(63, 124, 255, 255);
        textWinLose.colorGradient = new VertexGradient(top, top, bottom, bottom);
        if (imgBannerGlow != null)
            imgBannerGlow.color = win ? new Color(1f, 0.7f, 0f, 0.35f) : new Color(0.25f, 0.45f, 1f, 0.35f);
    }

    static string stripRich(string name)
    {
        // Removes colour tags only. Example: "<color=red>Ann</color>" becomes "Ann".
        return string.IsNullOrEmpty(name) ? name : Regex.Replace(name, "</?color[^>]*>", "");
    }

    void buildStatList(List<LogInfo.StatRow> me, List<LogInfo.StatRow> enemy)
    {
        // Child 0 is the row template. It is hidden, and the rows from earlier runs are destroyed
        // before new ones are built.
        if (contentStats == null || contentStats.childCount == 0) return;
        GameObject template = contentStats.GetChild(0).gameObject;
        template.SetActive(false);
        for (int i = contentStats.childCount - 1; i >= 1; i--) Destroy(contentStats.GetChild(i).gameObject);

        RectTransform rt = template.GetComponent<RectTransform>();
        float top = rt.anchoredPosition.y;
        // Rows are placed by hand below the template, one row height plus 6 apart. Example: 3 rows
        // 60 tall step by 66 and make the content 208 tall.
        float step = rt.sizeDelta.y + 6f;
        float y = top;
        int rows = Mathf.Max(me.Count, enemy.Count);
        for (int i = 0; i < rows; i++)
        {
            GameObject row = Instantiate(template, contentStats);
            row.SetActive(true);
            row.GetComponent<RectTransform>().anchoredPosition = new Vector2(rt.anchoredPosition.x, y);
            Image bg = find<Image>(row.transform, "ImageRowBg");
            if (bg != null) bg.color = i % 2 == 1 ? new Color(0.94f, 0.9f, 0.84f, 1f) : Color.white;
            fillStatHalf(row.transform.Find("Me"), i < me.Count ? me[i] : null);
            fillStatHalf(row.transform.Find("Enemy"), i < enemy.Count ? enemy[i] : null);
            y -= step;
        }
        contentStats.sizeDelta = new Vector2(contentStats.sizeDelta.x, top - y + 10f);
        contentStats.anchoredPosition = new Vector2(contentStats.anchoredPosition.x, 0f);
    }

    void fillStatHalf(Transform half, LogInfo.StatRow stat)
    {
        if (half == null) return;
        // A side with fewer fighters leaves that half empty.
        half.gameObject.SetActive(stat != null);
        if (stat == null) return;
        Fighter f = stat.fighter;
        Image head = find<Image>(half, "ImageHead");
        setSprite(head, loadHeadSprite(f.ninja));
        // The frame and element corner are only added when a head sprite was found.
        applyNinjaIcon(head != null && head.gameObject.activeSelf ? head : null, find<Image>(half, "ImageElem"), f);
        setText(find<TextMeshProUGUI>(half, "TextName"), stripRich(Lang.Ninja(f.name)));
        setSprite(find<Image>(half, "ImageStar"), f.star >= 1 && f.star <= 5 ? ScrCommon.LoadSprite("Images/star/" + f.star) : null);
        setText(find<TextMeshProUGUI>(half, "TextDmg"), fmt(stat.dmg));
        setText(find<TextMeshProUGUI>(half, "TextKills"), stat.kills.ToString());
    }

    void fillBeastTab(Image[] slots, int[] ids)
    {
        if (slots == null) return;
        // Shown heads are centred on 0. Example: 3 beasts sit at x -120, 0 and 120.
        int count = ids != null ? Mathf.Min(ids.Length, slots.Length) : 0;
        for (int i = 0; i < slots.Length; i++)
        {
            setSprite(slots[i], i < count ? ScrCommon.LoadSprite("Images/beast/head_battle/fight_head_" + ids[i]) : null);
            if (i < count && slots[i] != null)
            {
                RectTransform rt = slots[i].rectTransform;
                rt.anchoredPosition = new Vector2((i - (count - 1) * 0.5f) * 120f, rt.anchoredPosition.y);
            }
        }
    }

    void selectTab(int tab)
    {
        GameObject[] panels = { panelTabSummary, panelTabNinja, panelTabBeast };
        Button[] buttons = { btnTabSummary, btnTabNinja, btnTabBeast };
        for (int i = 0; i < panels.Length; i++)
        {
            if (panels[i] != null) panels[i].SetActive(i == tab);
            if (buttons[i] == null) continue;
            bool on = i == tab;
            // Swaps between the on and off sprites when both are set, and otherwise dims inactive
            // tabs with grey.
            if (sprTabOn != null && sprTabOff != null)
                buttons[i].image.sprite = on ? sprTabOn : sprTabOff;
            else
                buttons[i].image.color = on ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
            var label = buttons[i].GetComponentInChildren<TextMeshProUGUI>();
            if (label != null) label.color = on ? ColBrown : ColBrownSoft;
        }
    }

    static void setTabX(Button b, float x)
    {
        if (b == null) return;
        var rt = (RectTransform)b.transform;
        rt.anchoredPosition = new Vector2(x, rt.anchoredPosition.y);
    }

    void leaveTo(string scene)
    {
        // Shares the closing flag with the close button, so only the first exit happens.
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

    // ---- popups ----

    void statPopup(SideView v, string stat, int delta, bool died = false)
    {
        // Nothing is shown for no change or during a skip.
        if (delta == 0 || txtPopupTemplate == null || skipRequested) return;
        TextMeshProUGUI p = Instantiate(txtPopupTemplate, txtPopupTemplate.transform.parent);
        p.text = (delta > 0 ? "+" : "-") + stat + popupNum(Math.Abs(delta));
        // Red marks a knockout; otherwise a rise is green and a drop orange, whichever stat it is.
        p.color = died ? ColDeath : delta > 0 ? ColAtk : ColDef;
        // Popups are tagged per view so the number still alive can be counted. Each one pushes the
        // new popup one step lower.
        string key = "Stat" + v.GetHashCode();
        int stacked = 0;
        foreach (var other in popups)
            if (other != null && other.name == key) stacked++;
        p.name = key;
        // A view on the left half puts its popup to the right of home, and one on the right half
        // puts it to the left.
        float side = v.home.x < 0f ? 1f : -1f;
        p.rectTransform.anchoredPosition = v.home + new Vector2(side * StatPopupBeside, StatPopupUp - stacked * StatPopupStep);
        p.gameObject.SetActive(true);
        popups.Add(p);
        StartCoroutine(ScrCommon.PopIn(p.transform));
        StartCoroutine(statPopupRoutine(p));
    }

    static string popupNum(long v)
    {
        // Below a million the full number is shown, above that the short form. Example: 1,500,000
        // shows as "1.5M".
        return v < 1000000 ? v.ToString(CultureInfo.InvariantCulture) : fmt(v);
    }

    IEnumerator statPopupRoutine(TextMeshProUGUI p)
    {
        float t = 0f;
        // Runs for 1.15 in total, fading after StatPopupHold, and destroys the popup even after a
        // skip.
        while (t < 1.15f && p != null && !skipRequested)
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
        // Starts 110 above the view's current position.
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
            // Rises 80 over PopupDuration while alpha falls as 1 - k², so the fade speeds up near
            // the end.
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
        foreach (var v in new[] { viewTop, viewBottom })
        {
            foreach (var t in new[] { v.txtStat, v.txtCount, v.txtRole, v.txtLv }) outline(t, 0.2f);
            outline(v.txtName, 0.28f);
        }
    }

    static void outline(TextMeshProUGUI t, float width)
    {
        // Inactive texts are skipped, so they keep their scene outline.
        if (t == null || !t.gameObject.activeInHierarchy) return;
        t.outlineWidth = width;
        t.outlineColor = Color.black;
    }

    void clearPopups()
    {
        foreach (var p in popups) if (p != null) Destroy(p.gameObject);
        popups.Clear();
    }

    IEnumerator runThen(IEnumerator inner, Action done)
    {
        // Waits for inner to finish, then calls done; used to track completion of coroutines
        // started in parallel.
        yield return inner;
        done();
    }

    IEnumerator waitSkippable(float seconds)
    {
        float t = 0f;
        // Speed-scaled wait that ends at once when skipped.
        while (t < seconds && !skipRequested)
        {
            t += Time.deltaTime * speed;
            yield return null;
        }
    }

    void cycleSpeed()
    {
        // Cycles 1, 2, 3, then back to 1, and saves the choice right away.
        speed = speed % 3 + 1;
        PlayerPrefs.SetInt(SpeedPrefKey, speed);
        PlayerPrefs.Save();
        refreshSpeedText();
    }

    void refreshSpeedText()
    {
        setText(txtSpeed, "x" + speed);
        // Swaps the icon only when a sprite exists for this speed.
        if (spSpeed != null && spSpeed.Length >= speed && spSpeed[speed - 1] != null)
            buttonSpeed.image.sprite = spSpeed[speed - 1];
    }

    // ---- stats and fighter info ----

    void setStat(bool isAtk, int val)
    {
        SideView v = isAtk ? viewAtk : viewDef;
        // The new value is stored before anything is shown, so the next delta measures from it
        // even if a count-up is still running.
        int from = isAtk ? curAtkVal : curDefVal;
        if (isAtk) curAtkVal = val; else curDefVal = val;
        string prefix = "";
        int slot = isAtk ? 0 : 1;
        stopStatRoll(slot);
        // A direct set is used when skipping, when the value is unchanged, or when the text is
        // hidden; otherwise the text counts up.
        if (skipRequested || from == val || v.txtStat == null || !v.txtStat.gameObject.activeInHierarchy)
        {
            setText(v.txtStat, prefix + fmt(val));
            return;
        }
        statRoll[slot] = StartCoroutine(rollStat(v.txtStat, prefix, from, val));
    }

    void stopStatRoll(int i)
    {
        if (statRoll[i] != null) StopCoroutine(statRoll[i]);
        statRoll[i] = null;
    }

    IEnumerator rollStat(TextMeshProUGUI txt, string prefix, int from, int to)
    {
        float t = 0f;
        while (t < StatRoll && !skipRequested)
        {
            // Example: from 1000 to 400 over 0.3, t 0.15 shows 700.
            txt.text = prefix + fmt((long)Mathf.Lerp(from, to, t / StatRoll));
            t += Time.deltaTime * speed;
            yield return null;
        }
        txt.text = prefix + fmt(to);
    }

    void setCount(SideView v, int left, int total)
    {
        // A negative count is shown as 0.
        setText(v.txtCount, Mathf.Max(0, left) + "/" + total);
    }

    void setFighterInfo(SideView v, List<Fighter> list, int ninja)
    {
        // A null list or an id not in the roster clears the name, level and element. The star is
        // hidden either way.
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
        if (!setLvDigits(v.imgLvDigits, f.lv)) setText(v.txtLv, "Lv " + f.lv);
        setActive(v.txtLv, true);
        setActive(v.imgStar, false);
        setElemBadge(v.imgElemBg, v.imgElem, f.attr, f.tier);
        setActive(v.imgElemDisc, v.imgElem != null && v.imgElem.gameObject.activeSelf);
    }

    static void setElemBadge(Image bg, Image elem, int attr, int tier)
    {
        setSprite(elem, attr > 0 ? ScrCommon.LoadAttributeSprite(attr, tier) : null);
        bool shown = elem != null && elem.gameObject.activeSelf;
        // The element background only shows for attr 1-5 and when the element icon is visible.
        setSprite(bg, shown && attr >= 1 && attr <= 5 ? ScrCommon.LoadSprite("Images/attribute/bg_" + attr) : null);
    }

    // shows lv as digit sprites, false when no digit set is usable
    bool setLvDigits(Image[] slots, int lv, Sprite[] digitSprites = null)
    {
        if (digitSprites == null) digitSprites = spLvDigits;
        // Digits need lv of at least 0, a full set of ten digit sprites with entry 0 present, and
        // at least one slot. A false return tells the caller to fall back to text.
        bool ok = lv >= 0 && digitSprites != null && digitSprites.Length >= 10 && digitSprites[0] != null && slots != null && slots.Length != 0;
        string digits = ok ? lv.ToString() : "";
        for (int i = 0; slots != null && i < slots.Length; i++)
        {
            if (slots[i] == null) continue;
            bool on = i < digits.Length;
            slots[i].gameObject.SetActive(on);
            if (!on) continue;
            Sprite sp = digitSprites[digits[i] - '0'];
            slots[i].sprite = sp;
            RectTransform rt = slots[i].rectTransform;
            // Each digit keeps its sprite's aspect at the slot's height. Example: a 20x40 sprite
            // in a 50-high slot becomes 25 wide.
            float w = rt.sizeDelta.y * sp.rect.width / sp.rect.height;
            rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
            var le = slots[i].GetComponent<LayoutElement>();
            if (le != null) le.preferredWidth = w;
        }
        return ok;
    }

    static void applyNinjaIcon(Image head, Image elem, Fighter f)
    {
        if (head == null) return;
        // Frame from star and tier, stars and sparks hidden, level badge set, then the element
        // placed in the top-left corner.
        UiCardSparks.ApplyFrame(head, f != null ? f.star : 0, f != null ? f.tier : 0, false, null, true);
        UiCardSparks.HideStars(head.transform);
        var sparks = head.GetComponent<UiCardSparks>();
        if (sparks != null) sparks.Hide();
        UiNinjaCard.LvBadge(head, f != null ? f.lv : -1, null);
        Transform badge = head.transform.Find("LvBadge");
        // Only the badge background is made translucent.
        if (badge != null) badge.GetComponent<Image>().color = new Color(1f, 1f, 1f, LvBadgeBgAlpha);
        placeElemCorner(elem, head, f);
    }

    static void placeElemCorner(Image elem, Image head, Fighter f)
    {
        if (elem == null) return;
        // Without an attribute sprite the corner element is hidden.
        Sprite attrSp = f != null && f.attr > 0 ? ScrCommon.LoadAttributeSprite(f.attr, f.tier) : null;
        elem.gameObject.SetActive(attrSp != null);
        if (attrSp == null) return;

        Sprite bgSp = f.attr >= 1 && f.attr <= 5 ? ScrCommon.LoadSprite("Images/attribute/bg_" + f.attr) : null;
        elem.sprite = bgSp;
        // With no background sprite the element image turns fully transparent, leaving only its
        // children.
        elem.color = bgSp != null ? Color.white : Color.clear;
        elem.preserveAspect = true;

        // The Disc and Kanji children are created once and reused on later calls.
        if (elem.transform.Find("Disc") == null)
        {
            var disc = new GameObject("Disc", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            disc.SetParent(elem.transform, false);
            disc.anchorMin = new Vector2(0.16f, 0.16f);
            disc.anchorMax = new Vector2(0.84f, 0.84f);
            disc.offsetMin = disc.offsetMax = Vector2.zero;
            var discImg = disc.GetComponent<Image>();
            discImg.sprite = ScrCommon.LoadSprite("Images/attribute/shuxingbg");
            discImg.raycastTarget = false;
            discImg.preserveAspect = true;
            disc.SetAsFirstSibling();
        }

        Transform kanji = elem.transform.Find("Kanji");
        if (kanji == null)
        {
            var rt = new GameObject("Kanji", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            rt.SetParent(elem.transform, false);
            rt.anchorMin = new Vector2(0.2f, 0.2f);
            rt.anchorMax = new Vector2(0.8f, 0.8f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.GetComponent<Image>().raycastTarget = false;
            rt.GetComponent<Image>().preserveAspect = true;
            kanji = rt;
        }
        kanji.GetComponent<Image>().sprite = attrSp;

        RectTransform headRt = head.rectTransform;
        RectTransform elemRt = elem.rectTransform;
        float w = headRt.rect.width;
        float size = w * 0.44f;
        elemRt.sizeDelta = new Vector2(size, size);
        // The element is 44% of the head's width and centred 0.3 of its size in from the head's
        // top-left corner. Example: head 100 gives size 44 at offset (-36.8, 36.8).
        elemRt.anchoredPosition = headRt.anchoredPosition + new Vector2(-w * 0.5f + size * 0.3f, headRt.rect.height * 0.5f - size * 0.3f);
        elemRt.SetAsLastSibling();
    }

    static Fighter findFighter(List<Fighter> list, int ninja)
    {
        if (list == null) return null;
        // Returns the first fighter with a matching id.
        foreach (var f in list) if (f.ninja == ninja) return f;
        return null;
    }

    // team beasts are shown, the ones not cast yet are dimmed
    void refreshBeasts(SideView v, int[] team, int[] cast)
    {
        // Without a team list, the cast list is shown at full alpha. Slots beyond the list are
        // hidden.
        int[] show = team != null ? team : cast;
        for (int i = 0; i < v.imgBeast.Length; i++)
        {
            bool has = i < show.Length;
            setSprite(v.imgBeast[i], has ? ScrCommon.LoadSprite("Images/beast/head_battle/fight_head_" + show[i]) : null);
            // Example: team [3, 8] and cast [8] shows 8 bright and 3 dimmed.
            if (has) setAlpha(v.imgBeast[i], team == null || Array.IndexOf(cast, show[i]) >= 0 ? 1f : BeastDimAlpha);
        }
    }

    // with a lineup the slots follow the lineup order, otherwise roster order
    void refreshSlots(SideView v, List<Fighter> list, int[] state, string lineup, char baseLetter)
    {
        List<int> show = null;
        // With a lineup, the slots show the roster indices whose letter appears in it, taken in
        // roster order. Example: atk roster of 4 with lineup "CAK" shows indices 0 and 2.
        if (lineup != null && list != null)
        {
            show = new List<int>();
            for (int j = 0; j < list.Count; j++) if (lineup.IndexOf((char)(baseLetter + j)) >= 0) show.Add(j);
        }

        for (int i = 0; i < v.slotHead.Length; i++)
        {
            // Without a lineup, slot i shows roster index i.
            int idx = show != null ? (i < show.Count ? show[i] : -1) : i;
            var f = info.hasRoster && state != null && idx >= 0 && idx < state.Length && list != null && idx < list.Count
                ? list[idx] : null;
            setSprite(v.slotHead[i], f != null ? loadHeadSprite(f.ninja) : null);
            setActive(v.slotFrame[i], f != null && v.slotHead[i] != null && v.slotHead[i].gameObject.activeSelf);
            if (v.slotHead[i] != null)
                applyNinjaIcon(v.slotHead[i], i < v.slotElem.Length ? v.slotElem[i] : null,
                    f != null && v.slotHead[i].gameObject.activeSelf ? f : null);
            setActive(v.slotLv[i], false);               // corner badge owns lvl
            // With a lineup only the first slot glows; without one, the slots in state 1 glow.
            setActive(v.slotGlow[i], f != null && (show != null ? i == 0 : state[idx] == 1));
            if (f != null)
            {
                // Fallen slots are greyed only in roster-order mode.
                bool fallen = show == null && state[idx] == 2;
                if (v.slotHead[i] != null) v.slotHead[i].color = fallen ? new Color(0.35f, 0.35f, 0.35f, 1f) : Color.white;
            }
        }
    }

    static string fmt(long v)
    {
        // Examples: 2,450,000 shows "2.5M", 12,345 shows "12k" and 9,876 shows "9,876".
        if (v >= 1000000) return (v / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        if (v >= 10000) return (v / 1000.0).ToString("0", CultureInfo.InvariantCulture) + "k";
        return v.ToString("N0", CultureInfo.InvariantCulture);
    }

    static string n0(long v) { return v.ToString("N0", CultureInfo.InvariantCulture); }

    static string sideLabel(string server, string name)
    {
        return string.IsNullOrEmpty(server) ? name : server + " - " + name;
    }

    // ---- small helpers ----

    static string col(DataRow dr, string name)
    {
        // A missing column or a DB null gives null.
        return dr.Table.Columns.Contains(name) && dr[name] != DBNull.Value ? dr[name].ToString() : null;
    }

    static int parseInt(string s)
    {
        // Empty or non-numeric text gives 0.
        int v; return !string.IsNullOrEmpty(s) && int.TryParse(s, out v) ? v : 0;
    }

    static void setText(TextMeshProUGUI t, string s) { if (t != null) t.text = s; }
    static void setActive(Component c, bool on) { if (c != null) c.gameObject.SetActive(on); }

    // hides Image when sprite missing
    static void setSprite(Image img, Sprite sp)
    {
        if (img == null) return;
        img.sprite = sp;
        // Visible only when there is a sprite.
        img.gameObject.SetActive(sp != null);
    }

    // hides Image that has no sprite
    static void hideIfNoSprite(Image img)
    {
        if (img != null && img.sprite == null) img.gameObject.SetActive(false);
    }
    static void setAlpha(Image img, float a)
    {
        if (img == null) return;
        Color c = img.color; c.a = a; img.color = c;
    }

    static Camera findCallerCamera() => ScrCommon.FindCallerCamera();
    Sprite loadHeadSprite(int ninjaNum) => ScrCommon.LoadSprite("Images/ninja/head/" + ninjaNum);
    Sprite loadNinjaSprite(int ninjaNum) => ScrCommon.LoadSprite("Images/ninja/" + ninjaNum);

    // frames per path, cached and sorted by trailing number
    static Sprite[] getFrames(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        Sprite[] frames;
        // A cached entry is reused only while all of its sprites still exist.
        if (frameCache.TryGetValue(path, out frames) && framesAlive(frames)) return frames;

        Sprite[] loaded;
        // An atlas is looked up first, named from the path without "Images/" and with '/' turned
        // into '_'. Example: "Images/battlefx/smoke" becomes "battlefx_smoke". When no atlas is
        // found, Resources are used.
        var atlas = ScrCommon.GetAtlas((path.StartsWith("Images/") ? path.Substring(7) : path).Replace('/', '_'));
        if (atlas != null) { loaded = new Sprite[atlas.spriteCount]; atlas.GetSprites(loaded); }
        else loaded = Resources.LoadAll<Sprite>(path);
        // Frames are ordered by their trailing number.
        Array.Sort(loaded, (a, b) => frameIndex(a.name).CompareTo(frameIndex(b.name)));
        // With no frames, a single sprite at the path is tried as one frame.
        if (loaded.Length == 0) { var single = ScrCommon.LoadSprite(path); loaded = single != null ? new[] { single } : loaded; }
        // Empty results are cached too, so a missing path is not searched again.
        frameCache[path] = loaded;
        return loaded;
    }

    static bool framesAlive(Sprite[] frames)
    {
        foreach (var f in frames) if (f == null) return false;   // destroyed between sub-scenes
        return true;
    }

    // num from "name_23_11", falling back to 0 when format differs
    static int frameIndex(string spriteName)
    {
        // Example: "smoke_12(Clone)" gives 12, and "smoke" gives 0.
        spriteName = spriteName.Replace("(Clone)", "");
        int us = spriteName.LastIndexOf('_');
        int v;
        return us >= 0 && int.TryParse(spriteName.Substring(us + 1), out v) ? v : 0;
    }
}

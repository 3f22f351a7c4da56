/// <summary>
/// Replays a recorded two-team battle from a line-based text log, then shows a result panel. load()
/// takes the log from a static replay slot, from BattleContext or from a server call. parse()
/// splits the log into units, beasts, player info and an ordered event list, and precomputes each
/// unit's final HP, damage and kills. play() walks the events one at a time, with a coroutine per
/// event kind animating the live hp field, while skip() stops all coroutines and jumps to the
/// precomputed finalHp values. Both paths end in ending() and showEnd(); Time.timeScale is shared
/// state written by the speed button, hit slow-downs, skip, close and OnDestroy.
/// </summary>
public class ScrReplay_9vs9 : UnityEngine.MonoBehaviour
{
	/// <summary>
	/// Level digit slots for the viewer's side. setLvDigits fills one slot per decimal digit, so a
	/// level with more digits than slots shows only its leading digits.
	/// </summary>
	public UnityEngine.UI.Image[] imgLvDigitsMe = new UnityEngine.UI.Image[3];
	public UnityEngine.UI.Image[] imgLvDigitsEnemy = new UnityEngine.UI.Image[3];
	/// <summary>
	/// Beast head slots on the result's beast tab. fillBeastTab fills them in display order,
	/// centres the used ones and hides the rest.
	/// </summary>
	public UnityEngine.UI.Image[] imgTabBeastMe = new UnityEngine.UI.Image[5];
	public UnityEngine.UI.Image[] imgTabBeastEnemy = new UnityEngine.UI.Image[5];

	// Components (assign in scene)
	public UnityEngine.Camera cam;
	/// <summary>
	/// Every runtime object is parented here. In overlay mode Update shakes this transform instead
	/// of moving the camera.
	/// </summary>
	public UnityEngine.RectTransform stage;
	public TMPro.TMP_FontAsset fontTitle;
	public TMPro.TMP_FontAsset fontNum;
	public UnityEngine.AudioClip hitClip;
	public UnityEngine.AudioClip fightClip;
	public UnityEngine.AudioClip deathClip;
	/// <summary>
	/// Indexed 1-based by skillClipFor. The fifth entry also serves as the heal sound through
	/// HealClip.
	/// </summary>
	public UnityEngine.AudioClip[] skillClips;
	public UnityEngine.Sprite spArrow;
	public UnityEngine.Sprite spNight;
	public UnityEngine.GameObject panelEnd;
	public UnityEngine.UI.Button buttonReplay;
	public UnityEngine.UI.Button buttonClose;
	public TMPro.TextMeshProUGUI textWinLose;
	public TMPro.TextMeshProUGUI textIdGame;
	public TMPro.TextMeshProUGUI txtSumMe;
	public TMPro.TextMeshProUGUI txtSumEnemy;
	public TMPro.TextMeshProUGUI txtLeftMe;
	public TMPro.TextMeshProUGUI txtLeftEnemy;
	public TMPro.TextMeshProUGUI txtLvMe;
	public TMPro.TextMeshProUGUI txtLvEnemy;
	public TMPro.TextMeshProUGUI txtNameMe;
	public TMPro.TextMeshProUGUI txtNameEnemy;
	public TMPro.TextMeshProUGUI txtTurns;
	public UnityEngine.GameObject imageWin;
	public UnityEngine.GameObject imageLose;
	public UnityEngine.RectTransform contentStats;
	public UnityEngine.UI.Image imgBannerGlow;
	public UnityEngine.UI.Image imgPowerRing;
	public UnityEngine.UI.Image imgBannerWin;
	public UnityEngine.UI.Image imgBannerLose;
	public UnityEngine.Sprite sprTabOn;
	public UnityEngine.Sprite sprTabOff;
	/// <summary>
	/// Digit sprites indexed by digit value. setLvDigits needs at least ten entries with entry 0
	/// set, or it reports failure so the plain text label is used.
	/// </summary>
	public UnityEngine.Sprite[] spLvGold;
	public TMPro.TextMeshProUGUI txtResultTitle;
	public UnityEngine.UI.Image imgBestNinja;
	public UnityEngine.GameObject goMvp;
	public TMPro.TextMeshProUGUI txtMvpName;
	public TMPro.TextMeshProUGUI txtMvpDmg;
	public TMPro.TextMeshProUGUI txtMvpKills;
	public UnityEngine.UI.Button btnTabSummary;
	public UnityEngine.UI.Button btnTabNinja;
	public UnityEngine.UI.Button btnTabBeast;
	public UnityEngine.UI.Button btnStronger;
	public UnityEngine.UI.Button btnSummon;
	public UnityEngine.GameObject panelTabSummary;
	public UnityEngine.GameObject panelTabNinja;
	public UnityEngine.GameObject panelTabBeast;

	// Constants
	private const float CamSize = 640f;
	/// <summary>
	/// Shared marker skill for skill-group entries whose skill field is "0". It is compared by
	/// reference: such entries get no title and no cast frames, and they throw kunai instead of
	/// playing fx2 frames.
	/// </summary>
	private static readonly ScrReplay_9vs9.Skill PlainAttack = new ScrReplay_9vs9.Skill { kind='A', fx2="" };
	/// <summary>
	/// Seconds of a single skill's effect frames. Also reused as a size factor for effect frames,
	/// aura images and the height of every newText box.
	/// </summary>
	private const float SkillDur = 1.6f;
	/// <summary>
	/// Cast length of a skill group. normalAttack also uses it as the slash frame size factor,
	/// d.size * CastDur.
	/// </summary>
	private const float CastDur = 1.2f;
	private const bool UseZoom = false;

	/// <summary>
	/// One entry per formation row, where row = (slot-1)/3. Index 0 is the row's base y, 1 to 3 are
	/// the x of columns 0 to 2, and 4 is the row height used for unit size and the y offset. Index
	/// 2 also places the player label.
	/// </summary>
	private static readonly float[][] Team1Rows = new float[][] {
		new float[]{-184f,-172f,  2f,175f,164f},
		new float[]{-311f,-194f,  0f,196f,193f},
		new float[]{-458f,-221f,  2f,226f,220f},
	};
	/// <summary>
	/// Same layout for team 2, whose rows lie at positive y. For both teams row 0 is the one
	/// nearest the centre line.
	/// </summary>
	private static readonly float[][] Team2Rows = new float[][] {
		new float[]{ 255f,-194f,  0f,193f,187f},
		new float[]{ 395f,-167f,  1f,169f,160f},
		new float[]{ 507f,-146f,  5f,147f,140f},
	};
	private static readonly UnityEngine.Color Team1Col = new UnityEngine.Color(1f, 0.72f, 0.25f);
	private static readonly UnityEngine.Color Team2Col = new UnityEngine.Color(0.5f, 0.8f, 1f);
	private static readonly UnityEngine.Color HealCol = new UnityEngine.Color(0.4f, 1f, 0.45f);
	/// <summary>
	/// Resting tint of beast heads. beastHead lerps it to white when a beast acts; the way back
	/// only rescales, so a head that has acted stays white.
	/// </summary>
	private static readonly UnityEngine.Color BeastDim = new UnityEngine.Color(0.6f, 0.6f, 0.6f, 0.45f);
	/// <summary>
	/// Static so it survives the scene reload started by replay(). load() takes it first and clears
	/// it.
	/// </summary>
	private static string replayLog;
	/// <summary>
	/// Round carried across a replay reload, like replayLog.
	/// </summary>
	private static int replayRound;
	/// <summary>
	/// Beasts from X| lines, in log order.
	/// </summary>
	private readonly System.Collections.Generic.List<ScrReplay_9vs9.Beast> beasts = new System.Collections.Generic.List<ScrReplay_9vs9.Beast>();
	/// <summary>
	/// Round shown on the result ID line; 0 leaves out the "Round" prefix.
	/// </summary>
	private int round;
	/// <summary>
	/// Viewer team carried across a replay reload.
	/// </summary>
	private static int replayMeTeam = 1;
	/// <summary>
	/// The log of this run, handed to replayLog by replay().
	/// </summary>
	private string currentLog;
	/// <summary>
	/// Set by the first of replay, close or leaveTo, so that any later call of these three returns
	/// at once.
	/// </summary>
	private bool closing;
	/// <summary>
	/// Read from BattleContext in load() and written back by replay(). playerName() uses it for the
	/// non-viewer team when no M| line named it.
	/// </summary>
	private string opponentName;
	/// <summary>
	/// A custom banner text. When set, showEnd() uses it in place of WIN/FAIL and the picture
	/// banners.
	/// </summary>
	private string endTitle;
	/// <summary>
	/// Number of P| lines, shown as the turn count.
	/// </summary>
	private int phaseCount;

	/// <summary>
	/// Radial gradient sprite made once in Start and used for rings, auras and sparkles.
	/// </summary>
	private UnityEngine.Sprite softDot;
	/// <summary>
	/// Full-stage image kept transparent; attacks raise it above the acting unit's layer.
	/// </summary>
	private UnityEngine.UI.Image flash;
	private UnityEngine.AudioSource audioSrc;
	/// <summary>
	/// Camera position read in Start. Its z is kept whenever Update moves the camera.
	/// </summary>
	private UnityEngine.Vector3 camHome;
	/// <summary>
	/// x/y the camera follows in non-overlay mode; zoom() animates it and Update applies it each
	/// frame.
	/// </summary>
	private UnityEngine.Vector2 camFocus;
	/// <summary>
	/// Shake radius in stage units. It decays by 90 per unscaled second, so a value of 9 fades in
	/// 0.1 s and 30 in about 0.33 s.
	/// </summary>
	private float shakeAmp;
	private TMPro.TextMeshProUGUI txtSpeed;
	/// <summary>
	/// True when Awake found a caller camera. Then this scene's camera is off and shake moves the
	/// stage instead.
	/// </summary>
	private bool overlay;
	private UnityEngine.Vector3 stageHome;
	/// <summary>
	/// Viewer team, 1 or 2. It decides which side the result panel calls "me" and whether the
	/// winner counts as a win.
	/// </summary>
	private int MeTeam = 1;
	/// <summary>
	/// Indexed by team 1 or 2; index 0 is not read. An empty string means no M| line set the name.
	/// </summary>
	private readonly string[] playerNames = new string[]{ "", "", "" };
	/// <summary>
	/// Levels from M| lines, indexed like playerNames; 0 means unknown and hides the level.
	/// </summary>
	private readonly int[] playerLvs = new int[3];
	private readonly System.Collections.Generic.List<ScrReplay_9vs9.Unit> units = new System.Collections.Generic.List<ScrReplay_9vs9.Unit>();
	/// <summary>
	/// Key = team*10 + slot; key 23 is team 2, slot 3.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<int, ScrReplay_9vs9.Unit> byKey = new System.Collections.Generic.Dictionary<int, ScrReplay_9vs9.Unit>();
	/// <summary>
	/// Raw N, S, G, V and E lines in log order. parse() walks it for totals and play() walks it
	/// again for animation.
	/// </summary>
	private readonly System.Collections.Generic.List<string> events = new System.Collections.Generic.List<string>();
	/// <summary>
	/// Team number from the W| line; it stays 1 if no W| line appears.
	/// </summary>
	private int winner = 1;

	/// <summary>
	/// Maps an effect id string to a 1-based skillClips slot. Ids not listed fall back to a
	/// computed slot in skillClipFor.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<string, int> SkillSound = new System.Collections.Generic.Dictionary<string, int> {
		{"50006",3},{"50010",9},{"50014",1},{"50015",7},{"50016",6},{"50017",10},{"50018",7},
		{"50020",4},{"50021",1},{"50022",3},{"50024",9},{"50037",4},{"50038",9},{"50049",9},
		{"50051",10},{"50052",6},{"50055",7},{"50058",9},{"50059",8},{"50063",3},{"50069",4},
		{"50070",7},{"50074",9},{"50076",8},{"50078",1},{"50086",4},{"50090",3},{"50109",6},
		{"50114",1},{"50115",7},{"50116",6},{"50118",3},{"50119",6},{"50121",2},{"50128",6},
		{"50129",3},{"50131",4},{"50146",6}
	};
	/// <summary>
	/// The fifth skill clip, or null when fewer than five are assigned.
	/// </summary>
	private UnityEngine.AudioClip HealClip { get { return skillClips != null && skillClips.Length >= 5 ? skillClips[4] : null; } }

	/// <summary>
	/// Takes fx2, else fx1, and parses the last path segment up to its first underscore as a
	/// number. 40001 to 40010 map straight to slots 1 to 10, listed ids use SkillSound, and others
	/// take n % 10 + 1. For "…/50036_a", 50036 is not listed, so 50036 % 10 + 1 = 7 and the result
	/// is skillClips[6]. Non-numeric ids and slots beyond the array return null.
	/// </summary>
	private UnityEngine.AudioClip skillClipFor(string fx1, string fx2) {
		string path = !string.IsNullOrEmpty(fx2) ? fx2 : fx1;
		if (skillClips == null || string.IsNullOrEmpty(path)) return null;
		string id = path.Substring(path.LastIndexOf('/') + 1).Split('_')[0];
		int n;
		if (!int.TryParse(id, out n)) return null;
		int slot;
		if (n >= 40001 && n <= 40010) slot = n - 40000;
		else if (!SkillSound.TryGetValue(id, out slot)) slot = n % 10 + 1;
		return slot >= 1 && slot <= skillClips.Length ? skillClips[slot - 1] : null;
	}

	/// <summary>
	/// Extra AudioSources added on demand: one for looping fight music, one for skill and death
	/// sounds.
	/// </summary>
	private UnityEngine.AudioSource musicSrc, sfxSrc;
	/// <summary>
	/// Remembers whether startFightMusic paused the game's background track, so stopFightMusic
	/// unpauses only what it paused.
	/// </summary>
	private bool resumeGameMusic;

	/// <summary>
	/// Pauses the shared background track if it is playing, then loops fightClip on a new
	/// AudioSource at the music volume. With no clip or zero music volume it only pauses.
	/// </summary>
	private void startFightMusic() {
		var bg = AudioPlayerManager.bgAudio2;
		resumeGameMusic = bg != null && bg.isPlaying;
		if (resumeGameMusic) bg.Pause();
		if (fightClip == null || GameAudio.MusicVolume <= 0f) return;
		musicSrc = gameObject.AddComponent<UnityEngine.AudioSource>();
		musicSrc.clip = fightClip;
		musicSrc.loop = true;
		musicSrc.volume = GameAudio.MusicVolume;
		musicSrc.Play();
	}

	/// <summary>
	/// Also runs from OnDestroy. The background track resumes only when this scene paused it and
	/// music volume is still above zero.
	/// </summary>
	private void stopFightMusic() {
		if (musicSrc != null) musicSrc.Stop();
		var bg = AudioPlayerManager.bgAudio2;
		if (resumeGameMusic && bg != null && GameAudio.MusicVolume > 0f) bg.UnPause();
		resumeGameMusic = false;
	}

	/// <summary>
	/// When ScrCommon.FindCallerCamera returns a camera, the scene runs as an overlay: its own
	/// camera is disabled and its canvas renders through that camera at sorting order 200. Without
	/// one, the scene keeps its own camera and EventSystem.
	/// </summary>
	private void Awake() {
		var uicam = ScrCommon.FindCallerCamera(gameObject.scene);
		if (uicam == null) return;
		overlay = true;
		cam.gameObject.SetActive(false);
		// Only EventSystems belonging to this scene are turned off, inactive ones included; those
		// in other scenes are left alone.
		foreach (var es in UnityEngine.Object.FindObjectsByType<UnityEngine.EventSystems.EventSystem>(UnityEngine.FindObjectsInactive.Include))
			if (es.gameObject.scene == gameObject.scene) es.gameObject.SetActive(false);
		var canvas = GetComponent<UnityEngine.Canvas>();
		canvas.worldCamera = uicam;
		canvas.sortingOrder = 200;
	}

	/// <summary>
	/// Home positions of stage and camera are read before anything moves them. Buttons are wired
	/// next, and the load coroutine starts last, after softDot and the background exist.
	/// </summary>
	private void Start() {
		// timeScale is global, so it is reset here in case it holds another value on entry.
		UnityEngine.Time.timeScale = 1f;
		ScrMain.SetBarsVisible(false);
		stageHome = stage.localPosition;
		camHome = cam.transform.position;
		camFocus = camHome;
		audioSrc = gameObject.AddComponent<UnityEngine.AudioSource>();
		startFightMusic();
		if (panelEnd != null) panelEnd.SetActive(false);
		// Replay runs inside ScrCommon.Guarded.
		if (buttonReplay != null) buttonReplay.onClick.AddListener(() => { StartCoroutine(ScrCommon.Guarded(this, replay())); });
		if (buttonClose != null) buttonClose.onClick.AddListener(close);
		if (btnTabSummary != null) btnTabSummary.onClick.AddListener(() => selectTab(0));
		if (btnTabNinja != null) btnTabNinja.onClick.AddListener(() => selectTab(1));
		if (btnTabBeast != null) btnTabBeast.onClick.AddListener(() => selectTab(2));
		if (btnStronger != null) btnStronger.onClick.AddListener(() => leaveTo("SceneTeam"));
		if (btnSummon != null) btnSummon.onClick.AddListener(() => leaveTo("SceneHouse1"));
		softDot = makeSoftDot();
		// The background is found by the child name "Bg"; its sprite at start becomes the day
		// sprite that applyDayNight swaps back to.
		var bgTr = stage.Find("Bg");
		bgImg = bgTr != null ? bgTr.GetComponent<UnityEngine.UI.Image>() : null;
		if (bgImg != null) spDay = bgImg.sprite;
		applyDayNight();
		// Re-checked every 60 seconds so the look changes when the hour crosses 6 or 18.
		InvokeRepeating("applyDayNight", 60f, 60f);
		StartCoroutine(load());
	}

	/// <summary>
	/// Restores timeScale and music even when the scene is unloaded some way other than close().
	/// </summary>
	private void OnDestroy() {
		UnityEngine.Time.timeScale = 1f;
		stopFightMusic();
	}

	private UnityEngine.UI.Image bgImg;
	private UnityEngine.Sprite spDay;

	/// <summary>
	/// The hour comes from UTC plus seven hours, and 18:00 to 05:59 counts as night; 12:00 UTC
	/// gives hour 19, so night. With a night sprite the sprites swap; without one the day image is
	/// tinted bluish.
	/// </summary>
	private void applyDayNight() {
		if (bgImg == null) return;
		System.DateTime now = System.DateTime.UtcNow.AddHours(7); int h = now.Hour;
		bool night = h >= 18 || h < 6;
		if (spNight != null) { bgImg.sprite = night ? spNight : spDay; bgImg.color = UnityEngine.Color.white; }
		else bgImg.color = night ? new UnityEngine.Color(0.5f, 0.56f, 0.78f) : UnityEngine.Color.white;
	}

	/// <summary>
	/// The log comes first from the static replayLog set by replay(), then from
	/// BattleContext.PresetLog, then from the server. BattleContext one-shot fields are read and
	/// cleared up front, so a later load of this scene starts from defaults unless they are set
	/// again.
	/// </summary>
	private System.Collections.IEnumerator load() {
		// SkipAnimation is consumed here, so it affects this load only.
		bool skipAnimation = BattleContext.SkipAnimation;
		BattleContext.SkipAnimation = false;
		opponentName = BattleContext.OpponentName;
		endTitle = BattleContext.EndTitle;
		BattleContext.OpponentName = null;
		BattleContext.EndTitle = null;
		string log = replayLog ?? BattleContext.PresetLog;
		if (replayLog != null) {
			MeTeam = replayMeTeam;
			round = replayRound;
		} else if (BattleContext.PresetLog != null) {
			MeTeam = BattleContext.PresetMeTeam;
			round = BattleContext.PresetRound;
		}
		replayLog = null;
		BattleContext.PresetLog = null;
		BattleContext.PresetMeTeam = 1;
		BattleContext.PresetRound = 0;
		// Server fetch, run only when neither static source gave a log. A MeTeam column is
		// accepted only as 1 or 2; otherwise MeTeam keeps its value of 1.
		if (log == null) {
			System.Data.DataRow row = null;
			yield return ConnectSv.Connect.Battle9vs9Log(BattleContext.IdGame, x => { row = x; });
			log = row != null && row.Table.Columns.Contains("BattleLog") ? row["BattleLog"].ToString() : null;
			if (row != null && row.Table.Columns.Contains("MeTeam")) {
				int mt;
				if (int.TryParse(row["MeTeam"].ToString(), out mt) && (mt == 1 || mt == 2)) MeTeam = mt;
			}
		}
		currentLog = log;
		// A missing or malformed log closes the scene without building anything.
		if (!parse(log)) { close(); yield break; }
		buildStage();
		// Runs after buildStage because its warm-up labels are parented to the stage.
		prewarm();
		if (skipAnimation) skip(); else StartCoroutine(play());
	}

	/// <summary>
	/// Adds every glyph the replay will show (unit names, translated skill and beast names, player
	/// names) to the title font's dynamic atlas. It also draws two near-transparent labels with the
	/// popup and bold materials, destroyed after 0.3 s, so that glyph and material setup happens
	/// before play starts.
	/// </summary>
	private void prewarm() {
		var chars = new System.Text.StringBuilder();
		foreach (var u in units) { chars.Append(u.name); if (u.sk1 != null) chars.Append(Lang.D("skill", u.sk1.name)); if (u.sk2 != null) chars.Append(Lang.D("skill", u.sk2.name)); }
		foreach (var b in beasts) chars.Append(Lang.D("beast", b.name));
		chars.Append(playerNames[1]).Append(playerNames[2]);
		string missing;
		if (fontTitle != null) fontTitle.TryAddCharacters(chars.ToString(), out missing, false);
		// Digits and the sign and punctuation characters used by HP popups and formatted numbers.
		if (fontNum != null) fontNum.TryAddCharacters("0123456789+-x.,#%", out missing, false);

		var numLabel = newText("Warm", stage, "-1234", fontNum, 36f, UnityEngine.Vector2.zero, new UnityEngine.Color(1f, 1f, 1f, 0.02f));
		numLabel.outlineWidth = 0.35f; numLabel.outlineColor = new UnityEngine.Color32(60, 0, 0, 255);
		var titleLabel = newText("Warm", stage, "Aa", fontTitle, 38f, UnityEngine.Vector2.zero, new UnityEngine.Color(1f, 1f, 1f, 0.02f));
		boldText(titleLabel, new UnityEngine.Color32(0, 0, 0, 255));
		Destroy(numLabel.gameObject, 0.3f);
		Destroy(titleLabel.gameObject, 0.3f);
	}

	/// <summary>
	/// Two passes over the log. The first requires the "V9|" header and sorts lines by prefix into
	/// units, beasts, player info, turn count, winner and events. The second replays every event on
	/// finalHp alone to get final HP, damage and kills for skip() and the result screen, without
	/// touching hp or visuals. It returns false when the header is missing, a U| line has fewer
	/// than eight fields, or no unit was read. A non-numeric field where int.Parse is used throws
	/// out of parse.
	/// </summary>
	private bool parse(string log) {
		if (string.IsNullOrEmpty(log) || !log.StartsWith("V9|")) return false;
		foreach (var raw in log.Split('\n')) {
			if (raw.StartsWith("U|")) {
				var f = raw.Split('|');
				if (f.Length < 8) return false;
				// Key 15 splits into team 1, slot 5.
				int key = int.Parse(f[1]);
				var u = new ScrReplay_9vs9.Unit {
					team = key / 10, slot = key % 10, ninja = int.Parse(f[2]),
					attribute = int.Parse(f[3]), tier = int.Parse(f[4]), maxHp = int.Parse(f[5]),
					sk1 = parseSkill(f[6]), sk2 = parseSkill(f[7])
				};
				// Level, star and name are optional trailing fields. TryParse leaves 0 on bad
				// text.
				if (f.Length >= 11) { int.TryParse(f[8], out u.lv); int.TryParse(f[9], out u.star); u.name = f[10]; }
				// hp is the animated value and finalHp the precomputed one; both start at maxHp.
				u.hp = u.finalHp = u.maxHp;
				units.Add(u);
				// A repeated key replaces the earlier unit in byKey, but both remain in units.
				byKey[key] = u;
			} else if (raw.StartsWith("X|")) {
				var f = raw.Split('|');
				if (f.Length >= 6) {
					var fx = f[5].Split('~');
					beasts.Add(new ScrReplay_9vs9.Beast {
						team = int.Parse(f[1]), order = int.Parse(f[2]), id = int.Parse(f[3]), lv = int.Parse(f[4]),
						name = fx[0], fx1 = fx.Length > 1 ? fx[1] : "", fx2 = fx.Length > 2 ? fx[2] : ""
					});
				}
			} else if (raw.StartsWith("M|")) {
				// M|team|name|lv, accepted only for team 1 or 2.
				var f = raw.Split('|');
				int t;
				if (f.Length >= 4 && int.TryParse(f[1], out t) && t >= 1 && t <= 2) {
					playerNames[t] = f[2];
					int.TryParse(f[3], out playerLvs[t]);
				}
			} else if (raw.StartsWith("P|")) {
				phaseCount++;
			} else if (raw.StartsWith("W|")) {
				// On unparsable text TryParse sets winner to 0, which matches neither team, so the
				// result shows as a loss.
				int.TryParse(raw.Substring(2), out winner);
			} else if (raw.StartsWith("N|") || raw.StartsWith("S|") || raw.StartsWith("G|") || raw.StartsWith("V|") || raw.StartsWith("E|")) {
				events.Add(raw);
			}
		}
		foreach (var ev in events) {
			var f = ev.Split('|');
			// N|a>d:dDelta:aDelta[:clash];… Each pair first applies the defender's delta credited
			// to the attacker, then the attacker's own delta without credit.
			if (f[0] == "N") {
				foreach (var pair in f[1].Split(';')) {
					var rs = pair.Split(':');
					var ka = rs[0].Split('>');
					applyFrom(int.Parse(ka[0]), int.Parse(ka[1]), rs[1]);
					apply(int.Parse(ka[0]), rs[2]);
				}
			} else if (f[0] == "V") {
				var rs = f[3].Split(':');
				apply(int.Parse(rs[0]), rs[1]);
			} else if (f[0] == "E") {
				// Only R<hp> and H<hp> statuses change HP. The H prefix is stripped to leave a
				// plain delta, while R is kept so apply() sets the value.
				if (f.Length > 2 && (f[2].StartsWith("R") || f[2].StartsWith("H"))) apply(int.Parse(f[1]), f[2].StartsWith("R") ? f[2] : f[2].Substring(1));
			} else if (f[0] == "G") {
				// G lines hold several actor|skill|targets|self parts joined by ';'. The fields
				// also use '|', so the parts are cut from the text after "G|" rather than from f.
				foreach (var part in ev.Substring(2).Split(';')) {
					var g = part.Split('|');
					var rs = g[2].Split(',');
					for (int i = 0; i < rs.Length; i++) {
						if (rs[i].Length == 0) continue;
						var kv = rs[i].Split(':');
						applyFrom(int.Parse(g[0]), int.Parse(kv[0]), kv[1]);
					}
					apply(int.Parse(g[0]), g[3]);
				}
			} else {
				// The remaining kind is S|actor|skill|key:delta,…|self. Target deltas are credited
				// to the actor, then the actor's self delta is applied.
				foreach (var r in f[3].Split(',')) {
					if (r.Length == 0) continue;
					var rs = r.Split(':');
					applyFrom(int.Parse(f[1]), int.Parse(rs[0]), rs[1]);
				}
				apply(int.Parse(f[1]), f[4]);
			}
		}
		return units.Count > 0;
	}

	/// <summary>
	/// Applies a delta to the target's finalHp and credits the actor only when the actor exists, is
	/// on the other team, and the target actually lost HP. The credit is the clamped drop: a target
	/// at 300 taking -500 adds 300 damage, and since it went from above 0 to 0 it adds one kill.
	/// Heals and same-team hits add nothing.
	/// </summary>
	private void applyFrom(int actorKey, int key, string delta) {
		ScrReplay_9vs9.Unit d;
		if (!byKey.TryGetValue(key, out d)) return;
		int before = d.finalHp;
		apply(key, delta);
		ScrReplay_9vs9.Unit a;
		if (!byKey.TryGetValue(actorKey, out a) || a.team == d.team || d.finalHp >= before) return;
		a.dmg += before - d.finalHp;
		if (before > 0 && d.finalHp == 0) a.kills++;
	}

	/// <summary>
	/// "R&lt;n&gt;" sets finalHp to n directly, without clamping; any other text is a signed delta
	/// clamped to 0..maxHp. For 80/100 with "+50" the result is 100. Unknown keys are ignored.
	/// </summary>
	private void apply(int key, string delta) {
		ScrReplay_9vs9.Unit u;
		if (!byKey.TryGetValue(key, out u)) return;
		if (delta.StartsWith("R")) { u.finalHp = int.Parse(delta.Substring(1)); return; }
		u.finalHp = UnityEngine.Mathf.Clamp(u.finalHp + int.Parse(delta), 0, u.maxHp);
	}

	/// <summary>
	/// Format name~kind~…~fx1~fx2; the third field is not read. Kind defaults to 'A' when missing
	/// or empty, and kinds 'H' and 'R' are treated as heals during play.
	/// </summary>
	private static ScrReplay_9vs9.Skill parseSkill(string s) {
		var f = s.Split('~');
		return new ScrReplay_9vs9.Skill { name = f[0], kind = f.Length > 1 && f[1].Length > 0 ? f[1][0] : 'A', fx1 = f.Length > 3 ? f[3] : "", fx2 = f.Length > 4 ? f[4] : "" };
	}

	// ---------------- build ----------------
	private void buildStage() {
		// sortUnits runs before flash and the labels exist; flash is still null here, which
		// sortUnits allows.
		foreach (var u in units) addUnit(u);
		addBeastHeads();
		sortUnits();
		flash = newImage("Flash", stage, null, new UnityEngine.Vector2(2000, 3000), UnityEngine.Vector2.zero);
		flash.color = new UnityEngine.Color(1, 1, 1, 0);
		playerLabel(playerTitle(2), 2);
		playerLabel(playerTitle(1), 1);
		buildButtons();
	}

	/// <summary>
	/// A random phase desyncs each unit's idle bob. Position and size come from the team's row
	/// table. Team 1 slot 5 is row 1, col 1: x = 0, y = -311 - 193*0.3 = -368.9, and size =
	/// Lerp(193, 220, 0.45)*0.95 ≈ 194.9.
	/// </summary>
	private void addUnit(ScrReplay_9vs9.Unit u) {
		u.phase = UnityEngine.Random.value * 6f;
		float[] r = (u.team == 1 ? Team1Rows : Team2Rows)[u.row];
		float yBase = r[0], hMax = r[4];
		u.size = UnityEngine.Mathf.Lerp(hMax, 220f, 0.45f) * 0.95f;
		u.home = new UnityEngine.Vector2(r[1 + u.col], yBase - hMax * 0.3f);
		u.root = newRect("Ninja" + u.team + "_" + u.slot, stage, new UnityEngine.Vector2(u.size, u.size), u.home);
		// Ground ring under the unit, created transparent; highlight() fades it in and out.
		u.ring = newImage("Ring", u.root, softDot, new UnityEngine.Vector2(u.size * 1.1f, u.size * 0.32f), UnityEngine.Vector2.zero);
		u.ring.color = new UnityEngine.Color(1f, 0.9f, 0.4f, 0f);
		u.body = newRect("Body", u.root, new UnityEngine.Vector2(u.size, u.size), UnityEngine.Vector2.zero);
		// Pivot near the sprite's bottom, so squash, swing and death tilt pivot near the feet.
		u.body.pivot = new UnityEngine.Vector2(0.5f, 0.06f);
		u.body.anchoredPosition = UnityEngine.Vector2.zero;
		u.img = u.body.gameObject.AddComponent<UnityEngine.UI.Image>();
		u.img.sprite = ScrCommon.LoadSprite("Images/ninja/" + u.ninja);
		u.img.preserveAspect = true;
		u.img.raycastTarget = false;
		newImage("Element", u.root, ScrCommon.LoadAttributeSprite(u.attribute, u.tier), UnityEngine.Vector2.one * (u.size * 0.22f), new UnityEngine.Vector2(u.size * 0.34f, u.size * 0.14f)).preserveAspect = true;
		// HP bar sits 14 below the root centre. The 116-wide fill inside the 120-wide back is
		// pivoted at its left edge at x -58, so shrinking its width empties it from the right.
		float hy = -14f;
		var hpBg = newImage("HpBg", u.root, null, new UnityEngine.Vector2(120f, 12f), new UnityEngine.Vector2(0f, hy));
		hpBg.color = new UnityEngine.Color(0f, 0f, 0f, 0.7f);
		u.hpFill = newImage("HpFill", hpBg.rectTransform, null, new UnityEngine.Vector2(116f, 8f), new UnityEngine.Vector2(-58f, 0f));
		u.hpFill.rectTransform.pivot = new UnityEngine.Vector2(0f, 0.5f);
		u.hpText = newText("Hp", u.root, "", fontNum, 15f, new UnityEngine.Vector2(0f, hy - 14f), UnityEngine.Color.white);
		u.hpText.outlineWidth = 0.3f; u.hpText.outlineColor = new UnityEngine.Color32(0, 0, 0, 255);
		setHp(u, u.hp);
	}

	private const float BeastHeadSize = 74f, BeastHeadGap = 10f;

	/// <summary>
	/// Heads are 74 apart plus a gap of 10, giving a pitch of 84. Team 2 heads sit at x -315 from y
	/// 254 (order 1) up to 590 (order 5); team 1 heads sit at x 315 from y -110 downward, order 5
	/// at -446.
	/// </summary>
	private void addBeastHeads() {
		foreach (var b in beasts) {
			float cx = b.team == 2 ? -315f : 315f;
			float pitch = BeastHeadSize + BeastHeadGap;
			float cy = b.team == 2
				? 590f - 4f * pitch + (b.order - 1) * pitch
				: -110f - (b.order - 1) * pitch;
			b.pos = new UnityEngine.Vector2(cx, cy);
			b.head = newImage("Beast" + b.team + "_" + b.order, stage, ScrCommon.LoadSprite("Images/beast/head_battle/fight_head_" + b.id), UnityEngine.Vector2.one * BeastHeadSize, b.pos);
			b.head.preserveAspect = true;
			b.head.color = BeastDim;
		}
	}

	/// <summary>
	/// Name from the M| line if set. Otherwise the non-viewer team takes opponentName when present,
	/// and the rest fall back to "Player A" for team 2 and "Player B" for team 1.
	/// </summary>
	private string playerName(int team) { return playerNames[team] != "" ? playerNames[team] : (team != MeTeam && !string.IsNullOrEmpty(opponentName) ? opponentName : Lang.T(team == 2 ? "Player A" : "Player B")); }
	/// <summary>
	/// Appends " Lv.&lt;n&gt;" only when a level above 0 is known.
	/// </summary>
	private string playerTitle(int team) { return playerName(team) + (playerLvs[team] > 0 ? " " + Lang.T("Lv.") + playerLvs[team] : ""); }

	/// <summary>
	/// Team 2's label sits under its row 0 middle column and team 1's under its row 2, 52 below
	/// that row's lowered base. Team 1 lands at (2, -458 - 66 - 52 = -576).
	/// </summary>
	private void playerLabel(string s, int team) {
		float[] r = (team == 1 ? Team1Rows : Team2Rows)[team == 2 ? 0 : 2];
		var pos = new UnityEngine.Vector2(r[2], r[0] - r[4] * 0.3f);
		var txt = newText(team == 2 ? "PlayerA" : "PlayerB", stage, s, fontTitle, 24f, pos + new UnityEngine.Vector2(0, -52), UnityEngine.Color.white);
		txt.color = team == 2 ? Team2Col : Team1Col;
		boldText(txt, new UnityEngine.Color32(0, 0, 0, 255));
	}

	/// Bold outline with a soft black drop-shadow. The SDF needs extra padding
	/// at this dilation or the thicker run clips at the glyph bounds.
	private static void boldText(TMPro.TextMeshProUGUI t, UnityEngine.Color32 outline) {
		t.extraPadding = true;
		// Reading fontMaterial gives this label its own material instance, so the dilation,
		// outline and underlay settings affect only this text.
		var m = t.fontMaterial;
		m.SetFloat(TMPro.ShaderUtilities.ID_FaceDilate, 0.20f);
		m.SetFloat(TMPro.ShaderUtilities.ID_OutlineWidth, 0.22f);
		m.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, outline);
		m.EnableKeyword(TMPro.ShaderUtilities.Keyword_Underlay);
		m.SetColor(TMPro.ShaderUtilities.ID_UnderlayColor, new UnityEngine.Color(0, 0, 0, 0.85f));
		m.SetFloat(TMPro.ShaderUtilities.ID_UnderlayOffsetX, 0.6f);
		m.SetFloat(TMPro.ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
		m.SetFloat(TMPro.ShaderUtilities.ID_UnderlayDilate, 0.30f);
		m.SetFloat(TMPro.ShaderUtilities.ID_UnderlaySoftness, 0.2f);
	}

	// ---------------- buttons ----------------
	private void buildButtons() {
		// Skip sits on the line midway between the two front rows.
		float y = ClashMidY;
		var back = newButton("ButtonBack", new UnityEngine.Vector2(-287f, y), new UnityEngine.Vector2(130f, 56f), Lang.T("Skip"), new UnityEngine.Color(0.75f, 0.22f, 0.17f));
		back.onClick.AddListener(skip);
		var spd = newButton("ButtonSpeed", new UnityEngine.Vector2(290f, 595f), new UnityEngine.Vector2(110f, 60f), "x1", new UnityEngine.Color(0.2f, 0.45f, 0.85f));
		txtSpeed = spd.GetComponentInChildren<TMPro.TextMeshProUGUI>();
		// Toggles between 1x and 2x and writes timeScale directly. Slow-motion hits later restore
		// timeScale to this speed value, so the choice persists through them.
		spd.onClick.AddListener(() => {
			speed = speed >= 2f ? 1f : 2f;
			txtSpeed.text = "x" + speed;
			UnityEngine.Time.timeScale = speed;
		});
	}

	/// <summary>
	/// Parent defaults to the stage. The label uses the title font at 26 with a dark outline.
	/// </summary>
	private UnityEngine.UI.Button newButton(string name, UnityEngine.Vector2 pos, UnityEngine.Vector2 size, string label, UnityEngine.Color col, UnityEngine.Transform parent = null) {
		var rt = newRect(name, parent != null ? parent : stage, size, pos);
		rt.gameObject.AddComponent<UnityEngine.UI.Image>().color = col;
		var b = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
		var txt = newText("Text", rt, label, fontTitle, 26f, UnityEngine.Vector2.zero, UnityEngine.Color.white);
		txt.outlineWidth = 0.25f; txt.outlineColor = new UnityEngine.Color32(30, 10, 0, 255);
		return b;
	}

	/// <summary>
	/// Units are drawn by resting y, highest first, so lower units cover higher ones. Sorting uses
	/// home rather than the current position, so a moving attacker keeps its resting layer until
	/// its routine raises it. Flash goes above the units, then every stage child named "Button…"
	/// and panelEnd on top.
	/// </summary>
	private void sortUnits() {
		var order = new System.Collections.Generic.List<ScrReplay_9vs9.Unit>(units);
		order.Sort((a, b) => b.home.y.CompareTo(a.home.y)); // top-most (farthest) drawn first
		foreach (var u in order) u.root.SetAsLastSibling();
		if (flash != null) flash.transform.SetAsLastSibling();
		var buttons = new System.Collections.Generic.List<UnityEngine.Transform>();
		foreach (UnityEngine.Transform t in stage) if (t.name.StartsWith("Button")) buttons.Add(t);
		if (panelEnd != null) buttons.Add(panelEnd.transform);
		foreach (var t in buttons) t.SetAsLastSibling();
	}

	/// <summary>
	/// Idle squash-and-stretch skips busy and dead units, so attack and hit routines can own the
	/// body scale. Shake is a random offset inside a circle of radius shakeAmp; it decays with
	/// unscaled time so slow-motion does not lengthen it. It moves the stage in overlay mode and
	/// the camera otherwise.
	/// </summary>
	private void Update() {
		float t = UnityEngine.Time.time;
		foreach (var u in units) {
			if (u.busy || u.dead || u.body == null) continue;
			float bob = UnityEngine.Mathf.Sin(t * 4.2f + u.phase);
			u.body.localScale = new UnityEngine.Vector3(1f - 0.025f * bob, 1f + 0.035f * bob, 1f);
		}
		var sh = shakeAmp > 0.01f ? (UnityEngine.Vector3)(UnityEngine.Random.insideUnitCircle * shakeAmp) : UnityEngine.Vector3.zero;
		shakeAmp = UnityEngine.Mathf.MoveTowards(shakeAmp, 0, UnityEngine.Time.unscaledDeltaTime * 90f);
		if (overlay) stage.localPosition = stageHome + sh;
		else cam.transform.position = new UnityEngine.Vector3(camFocus.x, camFocus.y, camHome.z) + sh;
	}

	// ---------------- timeline ----------------
	private System.Collections.IEnumerator play() {
		yield return intro();
		foreach (var ev in events) {
			var f = ev.Split('|');
			if (f[0] == "N") yield return normalGroup(f[1]);
			else if (f[0] == "V") yield return beastSkill(f);
			else if (f[0] == "E") yield return effect(f);
			else if (f[0] == "G") yield return skillGroup(ev.Substring(2));
			else yield return skill(f);
			sortUnits();
			yield return new UnityEngine.WaitForSeconds(0.08f);
		}
		yield return ending(winner);
	}

	/// <summary>
	/// The first pass sums each defender's damage over all pairs. The second starts one
	/// normalAttack per pair at once; only the first pair that reaches a defender plays its slash
	/// and hit with the summed damage. For 11&gt;21:-100 and 12&gt;21:-50, the first attack shows
	/// -150 and the second shows no hit on 21. Only the group's first attack plays the hit sound,
	/// and the loop waits until every attack has finished.
	/// </summary>
	private System.Collections.IEnumerator normalGroup(string body) {
		int running = 0;
		var dmgBy = new System.Collections.Generic.Dictionary<ScrReplay_9vs9.Unit, int>();
		foreach (var seg in body.Split(';')) {
			var rs = seg.Split(':');
			var ka = rs[0].Split('>');
			var d = key(ka[1]);
			// key() returns null for unknown keys; those pairs are left out of the sum.
			if (d != null) dmgBy[d] = (dmgBy.ContainsKey(d) ? dmgBy[d] : 0) + int.Parse(rs[1]);
		}
		var used = new System.Collections.Generic.HashSet<ScrReplay_9vs9.Unit>();
		bool first = true;
		foreach (var pair in body.Split(';')) {
			var rs = pair.Split(':');
			var ka = rs[0].Split('>');
			var a = key(ka[0]);
			var d = key(ka[1]);
			// Pairs with an unknown unit or a dead attacker start no animation.
			if (a == null || d == null || a.dead) continue;
			running++;
			bool lead = used.Add(d);
			int cum = lead ? dmgBy[d] : 0;
			// track() decrements running when the attack ends, which releases the wait below.
			StartCoroutine(track(normalAttack(a, d, cum, int.Parse(rs[2]), rs.Length > 3 ? rs[3] : "-", lead, first), () => running--));
			first = false;
		}
		while (running > 0) yield return null;
	}

	/// <summary>
	/// Parses the key text and looks it up; unknown keys give null, non-numeric text throws.
	/// </summary>
	private ScrReplay_9vs9.Unit key(string k) { ScrReplay_9vs9.Unit u; return byKey.TryGetValue(int.Parse(k), out u) ? u : null; }
	/// <summary>
	/// Runs a routine to its end and then calls done; used as a completion counter for concurrent
	/// attacks.
	/// </summary>
	private System.Collections.IEnumerator track(System.Collections.IEnumerator routine, System.Action done) { yield return routine; done(); }
	/// <summary>
	/// Looks a unit up by team and slot using the same key rule as parse().
	/// </summary>
	private ScrReplay_9vs9.Unit find(int team, int slot) { ScrReplay_9vs9.Unit u; return byKey.TryGetValue(team * 10 + slot, out u) ? u : null; }

	/// <summary>
	/// Units start 700 behind their home, against their facing, and slide in over 0.7 s with
	/// ease-out. The "Fight" title then pops at the centre line, holds and fades, but only if its
	/// sprite loads.
	/// </summary>
	private System.Collections.IEnumerator intro() {
		// Team 1 faces up, so it starts 700 below its home.
		foreach (var u in units) u.root.anchoredPosition = u.home - u.dir * 700f;
		float t = 0f;
		while (t < 0.7f) {
			t += UnityEngine.Time.deltaTime;
			float k = easeOut(UnityEngine.Mathf.Clamp01(t / 0.7f));
			foreach (var u in units) u.root.anchoredPosition = UnityEngine.Vector2.Lerp(u.home - u.dir * 700f, u.home, k);
			yield return null;
		}

		var titleFight = ScrCommon.LoadSprite("Images/battlefx/title_start_fight");
		if (titleFight != null) {
			UnityEngine.UI.Image img = newImage("Fight", stage, titleFight, new UnityEngine.Vector2(520f, 300f), new UnityEngine.Vector2(0f, ClashMidY));
			img.preserveAspect = true;
			yield return popScale(img.rectTransform, 0.35f, 1.25f);
			yield return new UnityEngine.WaitForSeconds(0.5f);
			yield return fade(img, 0.25f);
			Destroy(img.gameObject);
		}
	}

	// Normal attack: step up to the target, strike, deal the hit and return.
	private System.Collections.IEnumerator normalAttack(ScrReplay_9vs9.Unit a, ScrReplay_9vs9.Unit d, int dDelta, int aDelta, string c, bool lead, bool sound) {
		// busy stops Update's idle bob from overwriting the swing and squash.
		a.busy = true;
		StartCoroutine(highlight(a, true));
		var from = a.home;
		// The stop point is 95 short of the defender along the attacker's facing, shifted sideways
		// by column by (col-1)*45, so attackers from different columns land apart.
		var to = d.home - a.dir * 95f + new UnityEngine.Vector2((a.col - 1) * 45f, 0f);
		a.root.SetAsLastSibling();
		flash.transform.SetAsLastSibling();
		yield return move(a.root, from, to, 0.3f, true);
		StartCoroutine(swing(a));
		// The slash is mirrored for team 2 and played once per defender, by the lead attacker
		// only.
		if (lead) StartCoroutine(playFrames("Images/battlefx/slash", d.home + new UnityEngine.Vector2(0f, d.size * 0.45f), d.size * CastDur, 0.45f, a.team == 2));
		yield return new UnityEngine.WaitForSeconds(0.15f);
		if (sound) playHit(1.0f);
		shakeAmp = 9f;
		// "a" shows the attacker's attribute winning the clash, "d" the defender's, anything else
		// no cut-in; both place it in the attacker's column.
		if (c == "a") StartCoroutine(clashCutIn(a, d, a.col));
		else if (c == "d") StartCoroutine(clashCutIn(d, a, a.col));
		// The attacker's own change shows at once, without a hit animation.
		changeHp(a, aDelta, false);
		// A defender already dead at this point gets no hit.
		if (lead && dDelta != 0 && !d.dead) StartCoroutine(hit(d, dDelta, false));
		yield return new UnityEngine.WaitForSeconds(0.2f);
		yield return move(a.root, to, from, 0.32f, false);
		a.body.localRotation = UnityEngine.Quaternion.identity;
		StartCoroutine(highlight(a, false));
		a.busy = false;
	}

	// Several actors cast at once; each target's HP change is summed and shown once.
	private System.Collections.IEnumerator skillGroup(string body) {
		var actors = new System.Collections.Generic.List<ScrReplay_9vs9.Unit>();
		var skills = new System.Collections.Generic.List<ScrReplay_9vs9.Skill>();
		var results = new System.Collections.Generic.List<System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ScrReplay_9vs9.Unit, string>>>();
		var selfs = new System.Collections.Generic.List<int>();
		foreach (var part in body.Split(';')) {
			var f = part.Split('|');
			var a = key(f[0]);
			if (a == null) continue;
			actors.Add(a);
			// Skill field "0" is the plain attack, "2" the second skill, and any other value the
			// first.
			skills.Add(f[1] == "0" ? PlainAttack : f[1] == "2" ? a.sk2 : a.sk1);
			selfs.Add(f.Length > 3 ? int.Parse(f[3]) : 0);
			var pairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ScrReplay_9vs9.Unit, string>>();
			foreach (var r in f[2].Split(',')) {
				if (r.Length == 0) continue;
				var kv = r.Split(':');
				var d = key(kv[0]);
				if (d != null) pairs.Add(new System.Collections.Generic.KeyValuePair<ScrReplay_9vs9.Unit, string>(d, kv[1]));
			}
			results.Add(pairs);
		}
		// Nothing plays when no actor key is known.
		if (actors.Count == 0) yield break;

		float dur = CastDur;
		var titles = new System.Collections.Generic.List<TMPro.TextMeshProUGUI>();
		for (int i = 0; i < actors.Count; i++) {
			var a = actors[i];
			bool heal = skills[i].kind == 'H' || skills[i].kind == 'R';
			a.busy = true;
			a.root.SetAsLastSibling();
			StartCoroutine(highlight(a, true));
			StartCoroutine(charge(a, heal ? HealCol : new UnityEngine.Color(1f, 0.8f, 0.3f)));
			// A plain attack gets no cast frames and no title.
			if (skills[i] != PlainAttack) {
				if (skills[i].fx1 != "") StartCoroutine(playFrames(skills[i].fx1, a.home + new UnityEngine.Vector2(0f, a.size * 0.5f), a.size * SkillDur, dur, false));
				// Title above the caster's head, its y capped at 580 to stay on screen.
				var anchor = new UnityEngine.Vector2(a.home.x, UnityEngine.Mathf.Min(a.home.y + a.size * 0.95f + 20f, 580f));
				var title = newText("SkillName", stage, Lang.D("skill", skills[i].name), fontTitle, 38f, anchor, UnityEngine.Color.white);
				title.rectTransform.sizeDelta = new UnityEngine.Vector2(300f, 110f);
				title.textWrappingMode = TMPro.TextWrappingModes.Normal;
				title.enableAutoSizing = true;
				title.fontSizeMin = 22f; title.fontSizeMax = 38f;
				title.color = heal ? HealCol : (a.team == 1 ? Team1Col : Team2Col);
				boldText(title, heal ? new UnityEngine.Color32(10, 70, 20, 255) : new UnityEngine.Color32(0, 0, 0, 255));
				StartCoroutine(popScale(title.rectTransform, 0.3f, 1.3f));
				titles.Add(title);
			}
		}
		flash.transform.SetAsLastSibling();
		yield return new UnityEngine.WaitForSeconds(0.5f);

		// Only list each target once, so its hit animation plays a single time.
		var start = new System.Collections.Generic.Dictionary<ScrReplay_9vs9.Unit, int>();
		var cur = new System.Collections.Generic.Dictionary<ScrReplay_9vs9.Unit, int>();
		var order = new System.Collections.Generic.List<ScrReplay_9vs9.Unit>();
		bool damaging = false;
		var slashed = new System.Collections.Generic.HashSet<ScrReplay_9vs9.Unit>();
		// Records each target's hp the first time it appears (0 if dead), then accumulates deltas
		// on a copy. A target at 500 taking -200 from one actor and +50 from another ends at 350
		// and gets one hit of -150.
		System.Action<ScrReplay_9vs9.Unit> track = u => {
			if (!cur.ContainsKey(u)) { start[u] = u.dead ? 0 : u.hp; cur[u] = start[u]; order.Add(u); }
		};
		for (int i = 0; i < actors.Count; i++) {
			bool heal = skills[i].kind == 'H' || skills[i].kind == 'R';
			foreach (var r in results[i]) {
				// Kunai land halfway through the cast; only the first kunai to reach a given
				// target plays the slash on arrival.
				if (skills[i] == PlainAttack) StartCoroutine(throwKunai(actors[i], r.Key, dur * 0.5f, slashed.Add(r.Key)));
				else if (!heal && slashed.Add(r.Key)) StartCoroutine(playFrames(skills[i].fx2, r.Key.home + new UnityEngine.Vector2(0f, r.Key.size * 0.5f), r.Key.size * 1.7f, dur, false));
				track(r.Key);
				if (r.Value.StartsWith("R")) cur[r.Key] = int.Parse(r.Value.Substring(1));
				else {
					// Deltas clamp at each step; heal kinds do not count as damage for the shake
					// and slow-motion.
					cur[r.Key] = UnityEngine.Mathf.Clamp(cur[r.Key] + int.Parse(r.Value), 0, r.Key.maxHp);
					if (!heal) damaging = true;
				}
			}
			// The actor's own delta, shown with sparkles whatever its sign.
			if (selfs[i] != 0) {
				track(actors[i]);
				cur[actors[i]] = UnityEngine.Mathf.Clamp(cur[actors[i]] + selfs[i], 0, actors[i].maxHp);
				StartCoroutine(sparkles(actors[i], HealCol));
			}
		}
		yield return new UnityEngine.WaitForSeconds(dur * 0.5f);

		// One sound per actor, all started on the same frame.
		for (int i = 0; i < skills.Count; i++)
			if (skills[i] == PlainAttack) playHit(1f);
			else if (skills[i].kind == 'H' || skills[i].kind == 'R') playSfx(HealClip);
			else playSfx(skillClipFor(skills[i].fx1, skills[i].fx2));
		// Damage shakes hard and halves time against the chosen speed. The pause below runs in
		// real time divided by speed, 0.16 s at 1x and 0.08 s at 2x, and then speed is restored.
		if (damaging) {
			shakeAmp = 30f;
			UnityEngine.Time.timeScale = speed * 0.5f;
		}
		foreach (var u in order) {
			int d = cur[u] - start[u];
			// A dead target with a positive result is revived; otherwise a negative net plays a
			// hit and a positive one a heal. A dead target whose net stays at 0 or below shows
			// nothing.
			if (u.dead && cur[u] > 0) StartCoroutine(reviveUnit(u, cur[u]));
			else if (d < 0) StartCoroutine(hit(u, d, true));
			else if (d > 0) { StartCoroutine(sparkles(u, HealCol)); StartCoroutine(healUnit(u, d)); }
		}
		if (damaging) yield return new UnityEngine.WaitForSecondsRealtime(0.16f / speed);
		UnityEngine.Time.timeScale = speed;
		yield return new UnityEngine.WaitForSeconds(dur * 0.5f);

		foreach (var t in titles) StartCoroutine(fadeText(t, 0.35f));
		yield return new UnityEngine.WaitForSeconds(0.25f);
		// Rotation is reset in case an interrupted swing left it tilted.
		for (int i = 0; i < actors.Count; i++) {
			actors[i].body.localRotation = UnityEngine.Quaternion.identity;
			StartCoroutine(highlight(actors[i], false));
			actors[i].busy = false;
		}
	}

	/// A kunai flies from the attacker to the target; the slash frames follow on hit
	/// when requested.
	private System.Collections.IEnumerator throwKunai(ScrReplay_9vs9.Unit a, ScrReplay_9vs9.Unit d, float hitIn, bool slash) {
		var frames = getFrames("Images/battlefx/kunai");
		if (hitIn > 0.35f) yield return new UnityEngine.WaitForSeconds(hitIn - 0.35f);
		var p0 = a.home + new UnityEngine.Vector2(0f, a.size * 0.5f);
		var p1 = d.home + new UnityEngine.Vector2(0f, d.size * 0.5f);
		var dir = (p1 - p0).normalized;
		if (frames != null && frames.Length > 0) {
			var img = newImage("Kunai", stage, frames[0], new UnityEngine.Vector2(220f, 104f), p0);
			img.preserveAspect = true;
			img.raycastTarget = false;
			img.rectTransform.localEulerAngles = new UnityEngine.Vector3(0, 0, UnityEngine.Mathf.Atan2(dir.y, dir.x) * UnityEngine.Mathf.Rad2Deg + 180f);
			float tf = 0f;
			while (tf < 0.35f) {
				tf += UnityEngine.Time.deltaTime;
				float k = UnityEngine.Mathf.Clamp01(tf / 0.35f);
				img.rectTransform.anchoredPosition = UnityEngine.Vector2.Lerp(p0, p1, k * k);
				img.sprite = frames[UnityEngine.Mathf.Min(frames.Length - 1, (int)(k * frames.Length))];
				yield return null;
			}
			Destroy(img.gameObject);
		}
		if (slash) StartCoroutine(playFrames("Images/animation/50036", p1, d.size * 1.7f, 0.5f, false));
	}

	// Skill: zoom -> charge -> title -> result, and return.
	private System.Collections.IEnumerator skill(string[] f) {
		var a = key(f[1]);
		if (a == null) yield break;
		var sk = f[2] == "2" ? a.sk2 : a.sk1;
		bool heal = sk.kind == 'H' || sk.kind == 'R';
		var targets = new System.Collections.Generic.List<ScrReplay_9vs9.Unit>();
		var deltas = new System.Collections.Generic.List<string>();
		foreach (var r in f[3].Split(',')) {
			if (r.Length == 0) continue;
			var rs = r.Split(':');
			var d = key(rs[0]);
			if (d != null) { targets.Add(d); deltas.Add(rs[1]); }
		}
		// Self delta is optional here and defaults to 0.
		int self = f.Length > 4 ? int.Parse(f[4]) : 0;

		a.busy = true;
		a.root.SetAsLastSibling();
		flash.transform.SetAsLastSibling();
		yield return highlight(a, true);
		// Camera closes to orthographic size 330 on the caster, and the zoom back at the end
		// restores CamSize.
		yield return zoom(a.home + new UnityEngine.Vector2(0f, a.size * 0.5f), 330f, 0.3f);
		StartCoroutine(charge(a, heal ? HealCol : new UnityEngine.Color(1f, 0.8f, 0.3f)));

		float dur = SkillDur;
		if (sk.fx1 != "") StartCoroutine(playFrames(sk.fx1, a.home + new UnityEngine.Vector2(0f, a.size * 0.5f), a.size * SkillDur, dur, false));
		var pos = new UnityEngine.Vector2(a.home.x, UnityEngine.Mathf.Min(a.home.y + a.size * 0.95f + 20f, 580f));
		var title = newText("SkillName", stage, Lang.D("skill", sk.name), fontTitle, 38f, pos, UnityEngine.Color.white);
		title.rectTransform.sizeDelta = new UnityEngine.Vector2(300f, 110f);
		title.textWrappingMode = TMPro.TextWrappingModes.Normal;
		title.enableAutoSizing = true;
		title.fontSizeMin = 22f; title.fontSizeMax = 38f;
		title.color = heal ? HealCol : (a.team == 1 ? Team1Col : Team2Col);
		boldText(title, heal ? new UnityEngine.Color32(10, 70, 20, 255) : new UnityEngine.Color32(0, 0, 0, 255));
		yield return popScale(title.rectTransform, 0.3f, 1.3f);
		yield return new UnityEngine.WaitForSeconds(0.5f);

		if (heal) {
			for (int i = 0; i < targets.Count; i++) {
				StartCoroutine(sparkles(targets[i], HealCol));
				// "R<hp>" revives at that hp; any other text is a heal amount.
				StartCoroutine(deltas[i].StartsWith("R") ? reviveUnit(targets[i], int.Parse(deltas[i].Substring(1))) : healUnit(targets[i], int.Parse(deltas[i])));
			}
			yield return new UnityEngine.WaitForSeconds(0.8f);
		} else {
			// One slash per target; the damage lands at half the effect's duration.
			foreach (var d in targets) StartCoroutine(playFrames(sk.fx2, d.home + new UnityEngine.Vector2(0f, d.size * 0.5f), d.size * 1.7f, dur, false));
			yield return new UnityEngine.WaitForSeconds(dur * 0.5f);
			var clip = skillClipFor(sk.fx1, sk.fx2);
			if (clip != null) playSfx(clip); else playHit(1.3f);
			// Stronger shake when the skill hits more than one target.
			shakeAmp = targets.Count > 1 ? 30f : 22f;
			// Time drops to 35% of the chosen speed for 0.28/speed real seconds, then returns to
			// speed.
			UnityEngine.Time.timeScale = speed * 0.35f;
			for (int i = 0; i < targets.Count; i++) StartCoroutine(hit(targets[i], int.Parse(deltas[i]), true));
			// The caster's own change shows at once, without a hit animation.
			if (self != 0) { StartCoroutine(sparkles(a, HealCol)); changeHp(a, self, true); }
			yield return new UnityEngine.WaitForSecondsRealtime(0.28f / speed);
			UnityEngine.Time.timeScale = speed;
			yield return new UnityEngine.WaitForSeconds(dur * 0.5f);
		}

		yield return zoom(camHome, CamSize, 0.3f);
		yield return fadeText(title, 0.35f);
		a.body.localRotation = UnityEngine.Quaternion.identity;
		yield return highlight(a, false);
		a.busy = false;
	}

	// "E|<key>|<status>": "R<hp>" revives, "H<hp>" heals; any other status shows a label
	// over the unit ("S"/"X" sealed, "I" immune, "F" reflect, "D"/"A" ATK down/up, "K" kage, "C" counter immune).
	private System.Collections.IEnumerator effect(string[] f) {
		// Missing key or status text ends the event at once.
		var d = f.Length > 2 ? key(f[1]) : null;
		if (d == null || f[2].Length == 0) yield break;
		char st = f[2][0];
		int n;
		// An R or H whose number fails to parse falls through to the label lookup, which has no
		// entry for it, so nothing shows.
		if (st == 'R' && int.TryParse(f[2].Substring(1), out n)) { yield return reviveUnit(d, n); yield break; }
		if (st == 'H' && int.TryParse(f[2].Substring(1), out n)) { StartCoroutine(sparkles(d, HealCol)); yield return healUnit(d, n); yield break; }
		// Kage switches the unit's tier to 2, so later attribute icons, such as the clash cut-in,
		// use tier-2 art.
		if (st == 'K') d.tier = 2;
		string s = st == 'S' ? "Sealed!" : st == 'X' ? "Sealed!" : st == 'I' ? "Immune!" : st == 'F' ? "Reflect!"
			: st == 'D' ? "ATK Down!" : st == 'A' ? "ATK Up!" : st == 'K' ? "Kage!" : st == 'C' ? "Counter Immune!" : "";
		if (s == "") yield break;
		// Purple for ATK Down and sealed, gold for Kage, green for the rest.
		yield return popup(d, Lang.T(s), true, st == 'D' || st == 'S' || st == 'X' ? new UnityEngine.Color(0.8f, 0.5f, 1f)
			: st == 'K' ? new UnityEngine.Color(1f, 0.85f, 0.2f) : HealCol, new UnityEngine.Color32(0, 0, 0, 255), 0f, 0f, true);
	}

	// Beast skill: the beast's head lights up, its name pops, then the target is healed or hit.
	private System.Collections.IEnumerator beastSkill(string[] f) {
		// Parses V|team|beastId|key:delta. The first beast with that team and id is used, and an
		// unknown beast or target ends the event.
		int team = int.Parse(f[1]), id = int.Parse(f[2]);
		var b = beasts.Find(x => x.team == team && x.id == id);
		var rs = f[3].Split(':');
		var t = key(rs[0]);
		if (b == null || b.head == null || t == null) yield break;
		int delta = int.Parse(rs[1]);
		// A beast with no hit-frames path counts as a healer.
		bool heal = b.fx2 == "";

		b.head.rectTransform.SetAsLastSibling();
		StartCoroutine(beastHead(b, true));
		// Beside the beast's head, clamped toward the centre.
		var titlePos = new UnityEngine.Vector2(UnityEngine.Mathf.Clamp(b.pos.x, -200f, 200f), b.pos.y + (b.team == 2 ? -70f : 70f));
		// Team 2's title sits 70 below its head and team 1's 70 above, with x clamped to ±200; a
		// head at x 315 puts the title at x 200.
		var title = newText("BeastName", stage, Lang.D("beast", b.name), fontTitle, 38f, titlePos, heal ? HealCol : (team == 1 ? Team1Col : Team2Col));
		title.rectTransform.sizeDelta = new UnityEngine.Vector2(300f, 110f);
		title.textWrappingMode = TMPro.TextWrappingModes.Normal;
		title.enableAutoSizing = true;
		title.fontSizeMin = 22f; title.fontSizeMax = 38f;
		boldText(title, heal ? new UnityEngine.Color32(10, 70, 20, 255) : new UnityEngine.Color32(0, 0, 0, 255));
		StartCoroutine(popScale(title.rectTransform, 0.3f, 1.3f));
		float dur = SkillDur;
		// Cast frames at a fixed size on the beast's head.
		if (b.fx1 != "") StartCoroutine(playFrames(b.fx1, b.pos, 192.4f, dur, false));
		// A target on the beast's own team is treated as a heal.
		if (heal || t.team == team) {
			playSfx(HealClip);
			StartCoroutine(sparkles(t, HealCol));
			// A zero or negative delta in the heal branch shows sparkles but no HP change.
			if (delta > 0) StartCoroutine(healUnit(t, delta));
			yield return new UnityEngine.WaitForSeconds(0.9f);
		} else {
			StartCoroutine(playFrames(b.fx2, t.home + new UnityEngine.Vector2(0f, t.size * 0.5f), t.size * 1.7f, dur, false));
			yield return new UnityEngine.WaitForSeconds(dur * 0.5f);
			var clip = skillClipFor(b.fx1, b.fx2);
			if (clip != null) playSfx(clip); else playHit(1.2f);
			shakeAmp = 20f;
			if (delta != 0) StartCoroutine(hit(t, delta, true));
			yield return new UnityEngine.WaitForSeconds(dur * 0.3f);
		}
		StartCoroutine(fadeText(title, 0.3f));
		yield return beastHead(b, false);
	}

	/// <summary>
	/// Over 0.25 s the up pass brightens the head from BeastDim to white and grows it to 1.35; the
	/// down pass only shrinks it back.
	/// </summary>
	private System.Collections.IEnumerator beastHead(ScrReplay_9vs9.Beast b, bool up) {
		float t = 0f;
		while (t < 0.25f) {
			t += UnityEngine.Time.deltaTime;
			float k = UnityEngine.Mathf.Clamp01(t / 0.25f);
			if (up) b.head.color = UnityEngine.Color.Lerp(BeastDim, UnityEngine.Color.white, k);
			b.head.rectTransform.localScale = UnityEngine.Vector3.one * (up ? UnityEngine.Mathf.Lerp(1f, 1.35f, k) : UnityEngine.Mathf.Lerp(1.35f, 1f, k));
			yield return null;
		}
	}

	/// Attribute clash: the winner's and loser's attribute icons stacked in the attacker's
	/// column, with an arrow from the winner to the loser. Roughly 1 second on screen.
	private const float ClashGap = 100f, ClashIcon = 144f;
	/// <summary>
	/// Midway between the two front rows' base y: (255 + -184) / 2 = 35.5.
	/// </summary>
	private static readonly float ClashMidY = (Team2Rows[0][0] + Team1Rows[0][0]) / 2f;

	/// <summary>
	/// Icons sit in column x (col-1)*190, the winner 100 toward its own team's side and the loser
	/// 100 toward the other. Both scale in from 1.6 while fading in over 0.15 s, then an arrow pops
	/// from winner to loser. The loser is knocked 16 along the arrow and back within 0.18 s and
	/// shown greyed. All fade over the last 0.2 s of 0.8 s and are destroyed.
	/// </summary>
	private System.Collections.IEnumerator clashCutIn(ScrReplay_9vs9.Unit w, ScrReplay_9vs9.Unit l, int col) {
		float x = (col - 1) * 190f;
		float sign = w.team == 2 ? 1f : -1f;
		var wPos = new UnityEngine.Vector2(x, ClashMidY + ClashGap * sign);
		var lPos = new UnityEngine.Vector2(x, ClashMidY - ClashGap * sign);
		var iw = newImage("ClashWin", stage, ScrCommon.LoadAttributeSprite(w.attribute, w.tier), UnityEngine.Vector2.one * ClashIcon, wPos);
		var il = newImage("ClashLose", stage, ScrCommon.LoadAttributeSprite(l.attribute, l.tier), UnityEngine.Vector2.one * ClashIcon, lPos);
		iw.preserveAspect = il.preserveAspect = true;
		float t = 0f;
		while (t < 0.15f) {
			t += UnityEngine.Time.deltaTime;
			float k = UnityEngine.Mathf.Clamp01(t / 0.15f);
			iw.rectTransform.localScale = il.rectTransform.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(1.6f, 1f, k);
			il.color = iw.color = new UnityEngine.Color(1, 1, 1, k);
			yield return null;
		}
		var dir = (lPos - wPos).normalized;
		UnityEngine.UI.Image arrow = null;
		if (spArrow != null) {
			arrow = newImage("ClashArrow", stage, spArrow, UnityEngine.Vector2.one * 64f, (wPos + lPos) * 0.5f);
			arrow.preserveAspect = true;
			arrow.rectTransform.localEulerAngles = new UnityEngine.Vector3(0, 0, UnityEngine.Mathf.Atan2(dir.y, dir.x) * UnityEngine.Mathf.Rad2Deg);
			yield return popScale(arrow.rectTransform, 0.18f, 1.3f);
		}
		shakeAmp = UnityEngine.Mathf.Max(shakeAmp, 8f);
		t = 0f;
		while (t < 0.8f) {
			t += UnityEngine.Time.deltaTime;
			il.rectTransform.anchoredPosition = lPos + dir * 16f * UnityEngine.Mathf.Sin(UnityEngine.Mathf.Clamp01(t / 0.18f) * UnityEngine.Mathf.PI);
			float alpha = t > 0.6f ? 1f - (t - 0.6f) / 0.2f : 1f;
			iw.color = new UnityEngine.Color(1, 1, 1, alpha);
			il.color = new UnityEngine.Color(0.55f, 0.55f, 0.55f, alpha);
			if (arrow != null) arrow.color = new UnityEngine.Color(1, 1, 1, alpha);
			yield return null;
		}
		Destroy(iw.gameObject);
		Destroy(il.gameObject);
		if (arrow != null) Destroy(arrow.gameObject);
	}

	/// <summary>
	/// Instant change without animation for the attacker's own delta or a self delta; dead units
	/// and zero deltas are ignored. The popup shows the clamped change: hp 50 with delta -80 shows
	/// "-50", sets 0 and starts die().
	/// </summary>
	private void changeHp(ScrReplay_9vs9.Unit u, int delta, bool big) {
		if (u.dead || delta == 0) return;
		int to = UnityEngine.Mathf.Clamp(u.hp + delta, 0, u.maxHp);
		int d = to - u.hp;
		if (d >= 0) StartCoroutine(popup(u, "+" + d, big, HealCol, new UnityEngine.Color32(10, 90, 20, 255)));
		else StartCoroutine(popup(u, "-" + (-d), big, new UnityEngine.Color(1f, 0.22f, 0.18f), new UnityEngine.Color32(60, 0, 0, 255)));
		u.hp = to;
		setHp(u, to);
		if (to <= 0) StartCoroutine(die(u));
	}

	/// <summary>
	/// hp is set to the target at once, so later events read the new value while the bar counts up
	/// over 0.45 s. The gain is capped at maxHp, and the body flickers green.
	/// </summary>
	private System.Collections.IEnumerator healUnit(ScrReplay_9vs9.Unit d, int amount) {
		int from = d.hp, to = UnityEngine.Mathf.Min(d.maxHp, d.hp + amount);
		d.hp = to;
		StartCoroutine(popup(d, "+" + (to - from), true, HealCol, new UnityEngine.Color32(10, 90, 20, 255)));
		float t = 0f;
		while (t < 0.45f) {
			t += UnityEngine.Time.deltaTime;
			float k = t / 0.45f;
			d.img.color = UnityEngine.Color.Lerp(UnityEngine.Color.white, HealCol, UnityEngine.Mathf.PingPong(t * 8f, 1f));
			setHp(d, UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Lerp(from, to, k)));
			yield return null;
		}
		d.img.color = UnityEngine.Color.white;
		setHp(d, to);
	}

	/// <summary>
	/// Sets hp directly, reactivates the root that die() hid and grows the body from 0.3 to full
	/// scale over 0.5 s. It also clears busy, which a hit that ended in death left set.
	/// </summary>
	private System.Collections.IEnumerator reviveUnit(ScrReplay_9vs9.Unit d, int hp) {
		d.dead = false;
		d.hp = hp;
		d.root.gameObject.SetActive(true);
		d.root.anchoredPosition = d.home;
		d.body.localRotation = UnityEngine.Quaternion.identity;
		setHp(d, d.hp);
		StartCoroutine(popup(d, Lang.T("Revive!"), true, HealCol, new UnityEngine.Color32(10, 90, 20, 255), 0f, 0f, true));
		float t = 0f;
		while (t < 0.5f) {
			t += UnityEngine.Time.deltaTime;
			float k = t / 0.5f;
			d.img.color = new UnityEngine.Color(1, 1, 1, k);
			d.body.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Lerp(0.3f, 1f, easeOut(k));
			yield return null;
		}
		d.img.color = UnityEngine.Color.white;
		d.busy = false;
	}

	/// <summary>
	/// Clamps the delta and shows the actual change: hp 120 with -200 shows "-120" and ends at 0; a
	/// positive net shows a "+" popup instead. hp changes at the start, while the bar, red flicker
	/// and knockback (40 for big, 22 otherwise, against the facing) ease back over 0.45 or 0.3 s.
	/// At 0 the death plays before busy is cleared.
	/// </summary>
	private System.Collections.IEnumerator hit(ScrReplay_9vs9.Unit d, int delta, bool big) {
		if (d.dead) yield break;
		d.busy = true;
		var home = d.home;
		var back = home - d.dir * (big ? 40f : 22f);
		int from = d.hp;
		int to = UnityEngine.Mathf.Clamp(d.hp + delta, 0, d.maxHp);
		if (to <= from) StartCoroutine(popup(d, "-" + (from - to), big, new UnityEngine.Color(1f, 0.22f, 0.18f), new UnityEngine.Color32(60, 0, 0, 255)));
		else StartCoroutine(popup(d, "+" + (to - from), big, HealCol, new UnityEngine.Color32(10, 90, 20, 255)));
		d.hp = to;
		float t = 0f;
		float dur = big ? 0.45f : 0.3f;
		while (t < dur) {
			t += UnityEngine.Time.deltaTime;
			float k = t / dur;
			d.img.color = UnityEngine.Color.Lerp(UnityEngine.Color.white, new UnityEngine.Color(1f, 0.35f, 0.35f), UnityEngine.Mathf.PingPong(t * 20, 1f));
			d.root.anchoredPosition = UnityEngine.Vector2.Lerp(back, home, easeOut(k));
			// A fixed squash for the whole hit; Update leaves it alone while busy is set.
			d.body.localScale = new UnityEngine.Vector3(1.06f, 0.92f, 1f);
			setHp(d, UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Lerp(from, to, k)));
			yield return null;
		}
		d.img.color = UnityEngine.Color.white;
		d.root.anchoredPosition = home;
		setHp(d, d.hp);
		if (d.hp <= 0 && !d.dead) yield return die(d);
		d.busy = false;
	}

	/// <summary>
	/// dead is set first so other routines skip the unit at once. The body tips 80 degrees and
	/// fades over 0.6 s, then the root is deactivated; only reviveUnit shows it again.
	/// </summary>
	private System.Collections.IEnumerator die(ScrReplay_9vs9.Unit d) {
		d.dead = true;
		playDeath();
		float t = 0f;
		while (t < 0.6f) {
			t += UnityEngine.Time.deltaTime;
			float k = t / 0.6f;
			d.body.localRotation = UnityEngine.Quaternion.Euler(0, 0, -80f * easeOut(k));
			d.img.color = new UnityEngine.Color(0.5f, 0.5f, 0.5f, 1f - k);
			yield return null;
		}
		d.root.gameObject.SetActive(false);
	}

	/// <summary>
	/// Set when ending starts, which turns any later skip() into a no-op.
	/// </summary>
	private bool ended;

	/// <summary>
	/// Stops every coroutine on this behaviour, resets time, shake and camera, then snaps each unit
	/// to its precomputed finalHp. Units at 0 or below are hidden.
	/// </summary>
	private void skip() {
		if (ended) return;
		StopAllCoroutines();
		UnityEngine.Time.timeScale = 1f;
		shakeAmp = 0f;
		camFocus = camHome;
		cam.orthographicSize = CamSize;
		foreach (var u in units) {
			u.busy = false;
			u.hp = u.finalHp;
			u.dead = u.finalHp <= 0;
			u.root.gameObject.SetActive(!u.dead);
			u.root.anchoredPosition = u.home;
			u.body.localRotation = UnityEngine.Quaternion.identity;
			u.img.color = UnityEngine.Color.white;
			setHp(u, u.hp);
		}
		StartCoroutine(ending(winner));
	}

	/// <summary>
	/// Hides the Skip and Speed buttons by name, waits 0.4 s, then shows a win when the winning
	/// team is the viewer's.
	/// </summary>
	private System.Collections.IEnumerator ending(int team) {
		ended = true;
		foreach (var t in new[] { "ButtonBack", "ButtonSpeed" }) {
			var o = stage.Find(t);
			if (o != null) o.gameObject.SetActive(false);
		}
		yield return new UnityEngine.WaitForSeconds(0.4f);
		showEnd(team == MeTeam);
	}

	// ---------------- result ----------------
	private void showEnd(bool win) {
		if (panelEnd == null) return;
		int enemyTeam = 3 - MeTeam;
		bool titled = !string.IsNullOrEmpty(endTitle);
		bool pic = !titled && imgBannerWin != null && imgBannerLose != null;
		setActive(imgBannerWin, pic && win);
		setActive(imgBannerLose, pic && !win);
		setActive(textWinLose, !pic);
		setActive(imgBannerGlow, !pic);
		setText(textWinLose, titled ? endTitle : Lang.T(win ? "WIN" : "FAIL"));
		if (titled && textWinLose != null) {
			// Some titles overflow the banner: shrink to fit, always on one line.
			textWinLose.enableAutoSizing = true;
			textWinLose.fontSizeMin = 24f;
			// The maximum is the current size, so autosizing can only shrink the text.
			textWinLose.fontSizeMax = textWinLose.fontSize;
			textWinLose.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
		}
		styleBanner(win);
		// Round 3 reads "Round 3 - ID: <id>"; round 0 shows only the ID part.
		setText(textIdGame, (round > 0 ? Lang.T("Round ") + round + " - " : "") + Lang.T("ID: ") + BattleContext.IdGame);
		if (imageWin != null) imageWin.SetActive(win);
		if (imageLose != null) imageLose.SetActive(!win);

		setLv(txtLvMe, imgLvDigitsMe, playerLvs[MeTeam]);
		setLv(txtLvEnemy, imgLvDigitsEnemy, playerLvs[enemyTeam]);
		setText(txtNameMe, stripRich(playerName(MeTeam)));
		setText(txtNameEnemy, stripRich(playerName(enemyTeam)));
		var mine = teamUnits(MeTeam); var enemy = teamUnits(enemyTeam);
		// The totals add up maxHp, not remaining HP.
		setText(txtSumMe, Lang.T("Total HP") + " " + n0(sumHp(mine)));
		setText(txtSumEnemy, Lang.T("Total HP") + " " + n0(sumHp(enemy)));
		if (txtSumMe != null) txtSumMe.color = ColAtkPaper;
		if (txtSumEnemy != null) txtSumEnemy.color = ColDefPaper;
		// Survivors are counted from finalHp, which holds after both the played and the skipped
		// path.
		setText(txtLeftMe, Lang.T("Left: ") + alive(mine) + "/" + mine.Count);
		setText(txtLeftEnemy, Lang.T("Left: ") + alive(enemy) + "/" + enemy.Count);
		setText(txtTurns, Lang.T("Turns: ") + phaseCount);

		buildStatList(mine, enemy);
		fillResultTab(win, mine);
		var myBeasts = teamBeasts(MeTeam); var enemyBeasts = teamBeasts(enemyTeam);
		fillBeastTab(imgTabBeastMe, myBeasts);
		fillBeastTab(imgTabBeastEnemy, enemyBeasts);
		bool hasBeasts = myBeasts.Count + enemyBeasts.Count > 0;
		setActive(btnTabBeast, hasBeasts);
		// Three tabs span the banner; with two, they sit closer to the centre.
		setTabX(btnTabSummary, hasBeasts ? -205f : -100f);
		setTabX(btnTabNinja, hasBeasts ? 0f : 100f);
		setTabX(btnTabBeast, 205f);
		// Both recruit buttons show only on a loss, when a close callback exists and
		// ScrNewbie.Instance is null.
		bool recruit = !win && BattleContext.OnClose != null && ScrNewbie.Instance == null;
		setActive(btnStronger, recruit);
		setActive(btnSummon, recruit);
		selectTab(0);
		if (buttonReplay != null) buttonReplay.gameObject.SetActive(true);
		panelEnd.transform.SetAsLastSibling();
		ScrCommon.ShowPanel(this, panelEnd);
		if (pic) StartCoroutine(ScrCommon.PopIn((win ? imgBannerWin : imgBannerLose).transform));
		setActive(imgPowerRing, win);
		// Runs after the panel is shown, because outline() skips inactive text.
		outline(textWinLose, 0.3f);
	}

	/// <summary>
	/// Sorted by slot so both halves of each stat row line up slot by slot.
	/// </summary>
	private System.Collections.Generic.List<ScrReplay_9vs9.Unit> teamUnits(int team) {
		var list = units.FindAll(u => u.team == team);
		list.Sort((a, b) => a.slot.CompareTo(b.slot));
		return list;
	}

	/// <summary>
	/// Beast ids in display order.
	/// </summary>
	private System.Collections.Generic.List<int> teamBeasts(int team) {
		var list = beasts.FindAll(b => b.team == team);
		list.Sort((a, b) => a.order.CompareTo(b.order));
		return list.ConvertAll(b => b.id);
	}

	/// <summary>
	/// Summed as long so large team totals stay in range.
	/// </summary>
	private static long sumHp(System.Collections.Generic.List<ScrReplay_9vs9.Unit> list) {
		long s = 0;
		foreach (var u in list) s += u.maxHp;
		return s;
	}

	private static int alive(System.Collections.Generic.List<ScrReplay_9vs9.Unit> list) {
		int n = 0;
		foreach (var u in list) if (u.finalHp > 0) n++;
		return n;
	}

	/// Gold digit sprites, or a plain "Lv 120" label as fallback.
	private void setLv(TMPro.TextMeshProUGUI txt, UnityEngine.UI.Image[] digits, int lv) {
		// A level of 0 or less passes -1, which hides the digits, and then hides the label too.
		// With digits shown the label reads just "Lv".
		bool ok = setLvDigits(digits, lv > 0 ? lv : -1, spLvGold);
		setText(txt, ok ? "Lv" : "Lv " + lv);
		setActive(txt, lv > 0);
	}

	/// <summary>
	/// The MVP is the first of the viewer's units with the highest damage, since the strict
	/// comparison keeps the earlier slot on ties. Knockouts add up kills over the viewer's whole
	/// team. The generic win image shows only on a win whose MVP portrait failed to load.
	/// </summary>
	private void fillResultTab(bool win, System.Collections.Generic.List<ScrReplay_9vs9.Unit> mine) {
		setText(txtResultTitle, Lang.T(win ? "A well-earned victory!" : "Strengthen your team and fight again!"));
		ScrReplay_9vs9.Unit best = null;
		int knockouts = 0;
		foreach (var u in mine) {
			knockouts += u.kills;
			if (best == null || u.dmg > best.dmg) best = u;
		}
		// MVP card only on a win: it shows the top damage dealer's portrait.
		bool showMvp = win && best != null;
		if (goMvp != null) goMvp.SetActive(showMvp);
		var portrait = showMvp ? ScrCommon.LoadSprite("Images/ninja/" + best.ninja) : null;
		setSprite(imgBestNinja, portrait);
		if (imageWin != null) imageWin.SetActive(win && portrait == null);
		if (!showMvp) return;

		setText(txtMvpName, stripRich(Lang.Ninja(best.name)));
		setText(txtMvpDmg, n0(best.dmg));
		setText(txtMvpKills, Lang.T("Knockouts") + " x" + knockouts);
		if (goMvp != null) StartCoroutine(ScrCommon.PopIn(goMvp.transform));
	}

	/// <summary>
	/// Gradient corners run top-left, top-right, bottom-left, bottom-right: pale to deep gold on a
	/// win, pale to deep blue on a loss, with a matching translucent glow.
	/// </summary>
	private void styleBanner(bool win) {
		if (textWinLose == null) return;
		textWinLose.color = UnityEngine.Color.white;
		textWinLose.enableVertexGradient = true;
		textWinLose.colorGradient = win
			? new TMPro.VertexGradient(new UnityEngine.Color32(255, 246, 168, 255), new UnityEngine.Color32(255, 246, 168, 255), new UnityEngine.Color32(255, 164, 0, 255), new UnityEngine.Color32(255, 164, 0, 255))
			: new TMPro.VertexGradient(new UnityEngine.Color32(228, 238, 255, 255), new UnityEngine.Color32(228, 238, 255, 255), new UnityEngine.Color32(63, 124, 255, 255), new UnityEngine.Color32(63, 124, 255, 255));
		if (imgBannerGlow != null) imgBannerGlow.color = win ? new UnityEngine.Color(1, 0.7f, 0f, 0.35f) : new UnityEngine.Color(0.25f, 0.45f, 1, 0.35f);
	}

	private static string stripRich(string name) {
		// Removes only color tags: "<color=red>Zed</color>" becomes "Zed". Other rich-text tags
		// stay.
		return string.IsNullOrEmpty(name) ? name : System.Text.RegularExpressions.Regex.Replace(name, "</?color[^>]*>", "");
	}

	/// <summary>
	/// The first child is a hidden template and every other child is destroyed before new rows are
	/// made. One row is built per index up to the larger team, with alternating tints and an empty
	/// half hidden. Rows 46 apart for a 40-tall template give 9 rows a content height of 9*46 + 10
	/// = 424, and the scroll resets to the top.
	/// </summary>
	private void buildStatList(System.Collections.Generic.List<ScrReplay_9vs9.Unit> me, System.Collections.Generic.List<ScrReplay_9vs9.Unit> enemy) {
		if (contentStats == null || contentStats.childCount == 0) return;
		var row0 = contentStats.GetChild(0).gameObject;
		row0.SetActive(false);
		for (int i = contentStats.childCount - 1; i >= 1; i--) Destroy(contentStats.GetChild(i).gameObject);

		var rt = row0.GetComponent<UnityEngine.RectTransform>();
		float startY = rt.anchoredPosition.y;
		// Rows are placed by hand below the template row, 6 units apart.
		float pitch = rt.sizeDelta.y + 6f;
		float y = startY;
		int rows = UnityEngine.Mathf.Max(me.Count, enemy.Count);
		for (int i = 0; i < rows; i++) {
			var row = UnityEngine.Object.Instantiate(row0, contentStats);
			row.SetActive(true);
			row.GetComponent<UnityEngine.RectTransform>().anchoredPosition = new UnityEngine.Vector2(rt.anchoredPosition.x, y);
			var bg = findIn<UnityEngine.UI.Image>(row.transform, "ImageRowBg");
			if (bg != null) bg.color = i % 2 == 1 ? new UnityEngine.Color(0.94f, 0.9f, 0.84f, 1f) : UnityEngine.Color.white;
			fillStatHalf(row.transform.Find("Me"), i < me.Count ? me[i] : null);
			fillStatHalf(row.transform.Find("Enemy"), i < enemy.Count ? enemy[i] : null);
			y -= pitch;
		}
		contentStats.sizeDelta = new UnityEngine.Vector2(contentStats.sizeDelta.x, startY - y + 10f);
		contentStats.anchoredPosition = new UnityEngine.Vector2(contentStats.anchoredPosition.x, 0f);
	}

	private void fillStatHalf(UnityEngine.Transform half, ScrReplay_9vs9.Unit u) {
		if (half == null) return;
		// With no unit on this side the half is hidden.
		half.gameObject.SetActive(u != null);
		if (u == null) return;
		var head = findIn<UnityEngine.UI.Image>(half, "ImageHead");
		setSprite(head, ScrCommon.LoadSprite("Images/ninja/head/" + u.ninja));
		// The head is passed on only if setSprite left it active, that is, if its portrait loaded.
		applyNinjaIcon(head != null && head.gameObject.activeSelf ? head : null, findIn<UnityEngine.UI.Image>(half, "ImageElem"), u);
		setText(findIn<TMPro.TextMeshProUGUI>(half, "TextName"), stripRich(Lang.Ninja(u.name)));
		// Star art only for 1 to 5; other values hide the star image.
		setSprite(findIn<UnityEngine.UI.Image>(half, "ImageStar"), u.star >= 1 && u.star <= 5 ? ScrCommon.LoadSprite("Images/star/" + u.star) : null);
		setText(findIn<TMPro.TextMeshProUGUI>(half, "TextDmg"), fmt(u.dmg));
		setText(findIn<TMPro.TextMeshProUGUI>(half, "TextKills"), u.kills.ToString());
	}

	/// Star-tier frame and a faded Lv badge on the head, attribute badge on its corner.
	private static void applyNinjaIcon(UnityEngine.UI.Image head, UnityEngine.UI.Image elem, ScrReplay_9vs9.Unit u) {
		if (head == null) return;
		// Frame chosen by star and tier, then the stars and spark effect it adds are hidden, and
		// the level badge is faded to 35% alpha.
		UiCardSparks.ApplyFrame(head, u.star, u.tier, false, null, true);
		UiCardSparks.HideStars(head.transform);
		var sparks = head.GetComponent<UiCardSparks>();
		if (sparks != null) sparks.Hide();
		UiNinjaCard.LvBadge(head, u.lv > 0 ? u.lv : -1, null);
		var badge = head.transform.Find("LvBadge");
		if (badge != null) badge.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(1, 1, 1, 0.35f);
		placeElemCorner(elem, head, u);
	}

	/// Attribute badge on the head's top-left corner: kanji disc behind, badge in front.
	private static void placeElemCorner(UnityEngine.UI.Image elem, UnityEngine.UI.Image head, ScrReplay_9vs9.Unit u) {
		// No attribute sprite hides the badge. The background disc sprite exists only for
		// attributes 1 to 5, and without it the element image is made clear.
		if (elem == null) return;
		var attrSp = u.attribute > 0 ? ScrCommon.LoadAttributeSprite(u.attribute, u.tier) : null;
		elem.gameObject.SetActive(attrSp != null);
		if (attrSp == null) return;
		var bgSp = u.attribute >= 1 && u.attribute <= 5 ? ScrCommon.LoadSprite("Images/attribute/bg_" + u.attribute) : null;
		elem.sprite = bgSp;
		elem.color = bgSp != null ? UnityEngine.Color.white : UnityEngine.Color.clear;
		elem.preserveAspect = true;
		// Disc and Kanji children are created only when missing, so repeated calls on one row
		// reuse them.
		if (elem.transform.Find("Disc") == null) {
			var disc = new UnityEngine.GameObject("Disc", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.RectTransform>();
			disc.SetParent(elem.transform, false);
			disc.anchorMin = new UnityEngine.Vector2(0.16f, 0.16f);
			disc.anchorMax = new UnityEngine.Vector2(0.84f, 0.84f);
			disc.offsetMin = disc.offsetMax = UnityEngine.Vector2.zero;
			var discImg = disc.GetComponent<UnityEngine.UI.Image>();
			discImg.sprite = ScrCommon.LoadSprite("Images/attribute/shuxingbg");
			discImg.raycastTarget = false;
			discImg.preserveAspect = true;
			disc.SetAsFirstSibling();
		}
		var inner = elem.transform.Find("Kanji");
		if (inner == null) {
			var im = new UnityEngine.GameObject("Kanji", typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.RectTransform>();
			im.SetParent(elem.transform, false);
			im.anchorMin = new UnityEngine.Vector2(0.2f, 0.2f);
			im.anchorMax = new UnityEngine.Vector2(0.8f, 0.8f);
			im.offsetMin = im.offsetMax = UnityEngine.Vector2.zero;
			im.GetComponent<UnityEngine.UI.Image>().raycastTarget = false;
			im.GetComponent<UnityEngine.UI.Image>().preserveAspect = true;
			inner = im;
		}
		inner.GetComponent<UnityEngine.UI.Image>().sprite = attrSp;
		var hRt = head.rectTransform; var eRt = elem.rectTransform;
		float size = hRt.rect.width;
		// The badge is 44% of the head width, its centre 30% of its size inside the top-left
		// corner. A 100-wide head gives a 44 badge at offset (-36.8, 36.8).
		float b = size * 0.44f;
		eRt.sizeDelta = new UnityEngine.Vector2(b, b);
		eRt.anchoredPosition = hRt.anchoredPosition + new UnityEngine.Vector2(-size * 0.5f + b * 0.3f, hRt.rect.height * 0.5f - b * 0.3f);
		eRt.SetAsLastSibling();
	}

	private void fillBeastTab(UnityEngine.UI.Image[] slots, System.Collections.Generic.List<int> ids) {
		if (slots == null) return;
		int shown = UnityEngine.Mathf.Min(ids.Count, slots.Length);
		for (int i = 0; i < slots.Length; i++) {
			setSprite(slots[i], i < shown ? ScrCommon.LoadSprite("Images/beast/head_battle/fight_head_" + ids[i]) : null);
			// Centre whatever is there; unused slots stay hidden.
			if (i < shown && slots[i] != null) {
				var rt = slots[i].rectTransform;
				// Used slots are spaced 120 apart around x 0: three beasts sit at -120, 0 and 120.
				rt.anchoredPosition = new UnityEngine.Vector2((i - (shown - 1) * 0.5f) * 120f, rt.anchoredPosition.y);
			}
		}
	}

	/// <summary>
	/// Index 0 is the summary panel, 1 ninja and 2 beast. Tab sprites swap only when both are
	/// assigned; otherwise inactive tabs are greyed.
	/// </summary>
	private void selectTab(int tab) {
		var panels = new[] { panelTabSummary, panelTabNinja, panelTabBeast };
		var buttons = new[] { btnTabSummary, btnTabNinja, btnTabBeast };
		for (int i = 0; i < panels.Length; i++) {
			if (panels[i] != null) panels[i].SetActive(i == tab);
			if (buttons[i] == null) continue;
			bool on = i == tab;
			if (sprTabOn != null && sprTabOff != null) buttons[i].image.sprite = on ? sprTabOn : sprTabOff;
			else buttons[i].image.color = on ? UnityEngine.Color.white : new UnityEngine.Color(0.55f, 0.55f, 0.55f, 1f);
			var txt = buttons[i].GetComponentInChildren<TMPro.TextMeshProUGUI>();
			if (txt != null) txt.color = on ? ColBrown : ColBrownSoft;
		}
	}

	private static readonly UnityEngine.Color ColAtkPaper = new UnityEngine.Color32(46, 158, 62, 255);
	private static readonly UnityEngine.Color ColDefPaper = new UnityEngine.Color32(224, 122, 0, 255);
	private static readonly UnityEngine.Color ColBrown = new UnityEngine.Color32(74, 42, 18, 255);
	private static readonly UnityEngine.Color ColBrownSoft = new UnityEngine.Color32(138, 106, 74, 255);

	/// <summary>
	/// Moves only x and keeps the button's y.
	/// </summary>
	private static void setTabX(UnityEngine.UI.Button b, float x) {
		if (b == null) return;
		var rt = (UnityEngine.RectTransform)b.transform;
		rt.anchoredPosition = new UnityEngine.Vector2(x, rt.anchoredPosition.y);
	}

	// ---------------- actions ----------------
	private void leaveTo(string scene) {
		if (closing) return;
		closing = true;
		UnityEngine.Time.timeScale = 1f;
		ScrMain.SetBarsVisible(true);
		UnityEngine.SceneManagement.SceneManager.LoadScene(scene);
	}

	/// One gold digit sprite per slot, each sized to its sprite's aspect. Without the
	/// gold set it reports false so the caller can fall back.
	private bool setLvDigits(UnityEngine.UI.Image[] slots, int lv, UnityEngine.Sprite[] set) {
		// lv -1 hides every slot. Each digit's width is the slot height times its sprite's aspect
		// ratio: lv 57 in 30-tall slots with a 20×30 sprite gives widths of 20, and the third slot
		// is hidden.
		bool shown = lv >= 0 && set != null && set.Length >= 10 && set[0] != null && slots != null && slots.Length > 0;
		string digits = shown ? lv.ToString() : "";
		for (int i = 0; slots != null && i < slots.Length; i++) {
			if (slots[i] == null) continue;
			bool on = i < digits.Length;
			slots[i].gameObject.SetActive(on);
			if (!on) continue;
			var sp = set[digits[i] - '0'];
			slots[i].sprite = sp;
			var rt = slots[i].rectTransform;
			float w = rt.sizeDelta.y * sp.rect.width / sp.rect.height;
			rt.sizeDelta = new UnityEngine.Vector2(w, rt.sizeDelta.y);
			var le = slots[i].GetComponent<UnityEngine.UI.LayoutElement>();
			if (le != null) le.preferredWidth = w;
		}
		return shown;
	}

	/// <summary>
	/// Null or inactive text is skipped.
	/// </summary>
	private static void outline(TMPro.TextMeshProUGUI t, float width) {
		if (t == null || !t.gameObject.activeInHierarchy) return;
		t.outlineWidth = width;
		t.outlineColor = UnityEngine.Color.black;
	}

	/// <summary>
	/// 1,500,000 gives "1.5M", 12,345 gives "12k", 15,600 gives "16k", and 9,876 gives "9,876".
	/// Invariant culture keeps ',' and '.' as separators.
	/// </summary>
	private static string fmt(long v) {
		return v >= 1000000 ? (v / 1e6).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M" : v >= 10000 ? (v / 1000.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "k" : v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
	}
	private static string n0(long v) { return v.ToString("N0", System.Globalization.CultureInfo.InvariantCulture); }

	private static void setText(TMPro.TextMeshProUGUI t, string s) { if (t != null) t.text = s; }
	/// <summary>
	/// Toggles the component's whole GameObject.
	/// </summary>
	private static void setActive(UnityEngine.Component c, bool on) { if (c != null) c.gameObject.SetActive(on); }
	/// <summary>
	/// A null sprite hides the image as well.
	/// </summary>
	private static void setSprite(UnityEngine.UI.Image img, UnityEngine.Sprite sp) {
		if (img == null) return;
		img.sprite = sp;
		img.gameObject.SetActive(sp != null);
	}
	/// <summary>
	/// Looks up a named child by Transform.Find and returns null when the child or component is
	/// missing.
	/// </summary>
	private static T findIn<T>(UnityEngine.Transform row, string name) where T : UnityEngine.Component {
		var t = row.Find(name);
		return t != null ? t.GetComponent<T>() : null;
	}

	/// <summary>
	/// Saves log, team and round in statics and returns opponent name and end title to
	/// BattleContext. It then loads this scene additively and unloads the current copy, whose
	/// successor's load() reads the saved values. closing blocks a second press.
	/// </summary>
	private System.Collections.IEnumerator replay() {
		if (closing) yield break;
		closing = true;
		replayLog = currentLog;
		replayMeTeam = MeTeam;
		replayRound = round;
		BattleContext.OpponentName = opponentName;
		BattleContext.EndTitle = endTitle;
		var cur = gameObject.scene;
		UnityEngine.SceneManagement.SceneManager.LoadScene(cur.name, UnityEngine.SceneManagement.LoadSceneMode.Additive);
		UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(cur);
	}

	/// <summary>
	/// Calls the close callback, then unloads only this scene.
	/// </summary>
	private void close() {
		if (closing) return;
		closing = true;
		UnityEngine.Time.timeScale = 1f;
		ScrMain.SetBarsVisible(true);
		if (BattleContext.OnClose != null) BattleContext.OnClose();
		UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync(gameObject.scene);
	}

	// ---------------- coroutine helpers ----------------
	private System.Collections.IEnumerator move(UnityEngine.RectTransform rt, UnityEngine.Vector2 a, UnityEngine.Vector2 b, float dur, bool easeIn) {
		float t = 0f;
		while (t < dur) {
			t += UnityEngine.Time.deltaTime;
			float k = UnityEngine.Mathf.Clamp01(t / dur);
			k = easeIn ? k * k : easeOut(k);
			rt.anchoredPosition = UnityEngine.Vector2.Lerp(a, b, k) + new UnityEngine.Vector2(UnityEngine.Mathf.Sin(k * UnityEngine.Mathf.PI) * 30f, 0f);
			yield return null;
		}
		rt.anchoredPosition = b;
	}

	/// <summary>
	/// Over 0.3 s the body tilts up to -20 degrees and stretches, then the rotation is reset.
	/// </summary>
	private System.Collections.IEnumerator swing(ScrReplay_9vs9.Unit a) {
		float t = 0f;
		while (t < 0.3f) {
			t += UnityEngine.Time.deltaTime;
			float k = UnityEngine.Mathf.Sin(t / 0.3f * UnityEngine.Mathf.PI);
			a.body.localRotation = UnityEngine.Quaternion.Euler(0, 0, -20f * k);
			a.body.localScale = new UnityEngine.Vector3(1f + 0.12f * k, 1f - 0.06f * k, 1f);
			yield return null;
		}
		a.body.localRotation = UnityEngine.Quaternion.identity;
	}

	/// <summary>
	/// A glow behind the unit, placed first among its siblings, fades in and out over 1.4 s while
	/// pulsing; the body is held slightly enlarged.
	/// </summary>
	private System.Collections.IEnumerator charge(ScrReplay_9vs9.Unit a, UnityEngine.Color col) {
		var aura = newImage("Aura", a.root, softDot, new UnityEngine.Vector2(a.size * SkillDur, a.size * SkillDur), new UnityEngine.Vector2(0f, a.size * 0.45f));
		aura.transform.SetSiblingIndex(0);
		float t = 0f;
		while (t < 1.4f) {
			t += UnityEngine.Time.deltaTime;
			float pulse = UnityEngine.Mathf.Sin(t * 30f);
			aura.color = new UnityEngine.Color(col.r, col.g, col.b, 0.6f * UnityEngine.Mathf.Sin(UnityEngine.Mathf.Clamp01(t / 1.4f) * UnityEngine.Mathf.PI));
			aura.rectTransform.localScale = UnityEngine.Vector3.one * (1f + 0.15f * pulse);
			a.body.localScale = new UnityEngine.Vector3(1.08f + 0.03f * pulse, 1.08f - 0.03f * pulse, 1f);
			yield return null;
		}
		Destroy(aura.gameObject);
	}

	/// <summary>
	/// Fourteen dots of random size are scattered just above the unit's home on the stage. They
	/// rise 160 per second and fade out over 1.1 s before being destroyed.
	/// </summary>
	private System.Collections.IEnumerator sparkles(ScrReplay_9vs9.Unit d, UnityEngine.Color col) {
		var dots = new System.Collections.Generic.List<UnityEngine.RectTransform>();
		for (int i = 0; i < 14; i++) {
			var dot = newImage("Spark", stage, softDot, UnityEngine.Vector2.one * UnityEngine.Random.Range(14f, 30f), d.home + new UnityEngine.Vector2(UnityEngine.Random.Range(-60f, 60f), UnityEngine.Random.Range(0f, 40f)));
			dot.color = new UnityEngine.Color(col.r, col.g, col.b, 0.9f);
			dots.Add(dot.rectTransform);
		}
		float t = 0f;
		while (t < 1.1f) {
			t += UnityEngine.Time.deltaTime;
			foreach (var dot in dots) {
				dot.anchoredPosition += new UnityEngine.Vector2(0, 160f * UnityEngine.Time.deltaTime);
				dot.GetComponent<UnityEngine.UI.Image>().color = new UnityEngine.Color(col.r, col.g, col.b, 0.9f * (1f - t / 1.1f));
			}
			yield return null;
		}
		foreach (var dot in dots) Destroy(dot.gameObject);
	}

	/// <summary>
	/// Fades the ring's alpha from its current value to 0.85 or 0 over 0.15 s; Lerp clamps, so it
	/// ends on the target.
	/// </summary>
	private System.Collections.IEnumerator highlight(ScrReplay_9vs9.Unit u, bool on) {
		float t = 0f;
		float from = u.ring.color.a, to = on ? 0.85f : 0f;
		while (t < 0.15f) {
			t += UnityEngine.Time.deltaTime;
			var c = u.ring.color;
			c.a = UnityEngine.Mathf.Lerp(from, to, t / 0.15f);
			u.ring.color = c;
			yield return null;
		}
	}

	/// <summary>
	/// Advances on unscaled time times speed, so hit slow-motion does not slow the camera but the
	/// 2x button does.
	/// </summary>
	private System.Collections.IEnumerator zoom(UnityEngine.Vector2 focus, float size, float dur) {
		var f0 = camFocus;
		float s0 = cam.orthographicSize;
		float t = 0f;
		while (t < dur) {
			t += UnityEngine.Time.unscaledDeltaTime * speed;
			float k = easeOut(UnityEngine.Mathf.Clamp01(t / dur));
			camFocus = UnityEngine.Vector2.Lerp(f0, focus, k);
			cam.orthographicSize = UnityEngine.Mathf.Lerp(s0, size, k);
			yield return null;
		}
		camFocus = focus;
		cam.orthographicSize = size;
	}

	/// <summary>
	/// Starts at 70% of the colour's alpha, fades to zero in real time and ends fully transparent.
	/// </summary>
	private System.Collections.IEnumerator flashScreen(float dur, UnityEngine.Color col) {
		float t = 0f;
		while (t < dur) {
			t += UnityEngine.Time.unscaledDeltaTime;
			flash.color = new UnityEngine.Color(col.r, col.g, col.b, 0.7f * (1f - t / dur));
			yield return null;
		}
		flash.color = new UnityEngine.Color(1, 1, 1, 0);
	}

	/// <summary>
	/// Font size defaults to 38 for title text, 56 for big and 36 otherwise. The text rises 70,
	/// shrinks from 1.8 scale in the first 15%, fades over the last 35%, then is destroyed; big
	/// popups last 1.0 s, others 0.75 s.
	/// </summary>
	private System.Collections.IEnumerator popup(ScrReplay_9vs9.Unit d, string s, bool big, UnityEngine.Color col, UnityEngine.Color32 outline, float size = 0f, float dy = 0f, bool titleFont = false) {
		var txt = newText("Dmg", stage, s, titleFont ? fontTitle : fontNum, size > 0 ? size : titleFont ? 38 : big ? 56 : 36, d.home + new UnityEngine.Vector2(0f, d.size * 0.3f + dy), col);
		if (titleFont) boldText(txt, outline);
		else { txt.outlineWidth = 0.35f; txt.outlineColor = outline; }
		var rt = txt.rectTransform;
		var p0 = rt.anchoredPosition;
		float t = 0f;
		float dur = big ? 1.0f : 0.75f;
		while (t < dur) {
			t += UnityEngine.Time.deltaTime;
			float k = t / dur;
			rt.anchoredPosition = p0 + new UnityEngine.Vector2(0f, 70f * easeOut(k));
			rt.localScale = UnityEngine.Vector3.one * (k < 0.15f ? UnityEngine.Mathf.Lerp(1.8f, 1f, k / 0.15f) : 1f);
			txt.alpha = k > 0.65f ? 1f - (k - 0.65f) / 0.35f : 1f;
			yield return null;
		}
		Destroy(txt.gameObject);
	}

	/// <summary>
	/// The frame index follows elapsed time: 12 frames over 1.6 s show frame 6 at 0.8 s. Flip
	/// mirrors horizontally, and a path with no frames plays nothing.
	/// </summary>
	private System.Collections.IEnumerator playFrames(string path, UnityEngine.Vector2 pos, float size, float dur, bool flip) {
		var frames = getFrames(path);
		if (frames == null || frames.Length == 0) yield break;
		var img = newImage("Fx", stage, frames[0], new UnityEngine.Vector2(size, size), pos);
		img.preserveAspect = true;
		if (flip) img.rectTransform.localScale = new UnityEngine.Vector3(-1f, 1f, 1f);
		float t = 0f;
		while (t < dur) {
			t += UnityEngine.Time.deltaTime;
			int i = UnityEngine.Mathf.Clamp((int)(t / dur * frames.Length), 0, frames.Length - 1);
			img.sprite = frames[i];
			yield return null;
		}
		Destroy(img.gameObject);
	}

	/// <summary>
	/// Grows from 0.2 to the overshoot in the first 60% and settles to 1 after that, on unscaled
	/// time.
	/// </summary>
	private System.Collections.IEnumerator popScale(UnityEngine.RectTransform rt, float dur, float over) {
		float t = 0f;
		while (t < dur) {
			t += UnityEngine.Time.unscaledDeltaTime;
			float k = t / dur;
			rt.localScale = UnityEngine.Vector3.one * (k < 0.6f ? UnityEngine.Mathf.Lerp(0.2f, over, k / 0.6f) : UnityEngine.Mathf.Lerp(over, 1f, (k - 0.6f) / 0.4f));
			yield return null;
		}
		rt.localScale = UnityEngine.Vector3.one;
	}

	/// <summary>
	/// Fades alpha to zero but leaves the image in place; the caller destroys it.
	/// </summary>
	private System.Collections.IEnumerator fade(UnityEngine.UI.Image img, float dur) {
		float t = 0f;
		var c = img.color;
		while (t < dur) {
			t += UnityEngine.Time.deltaTime;
			c.a = 1f - t / dur;
			img.color = c;
			yield return null;
		}
	}

	/// <summary>
	/// Fades the text and then destroys it.
	/// </summary>
	private System.Collections.IEnumerator fadeText(TMPro.TextMeshProUGUI txt, float dur) {
		float t = 0f;
		while (t < dur) {
			t += UnityEngine.Time.deltaTime;
			txt.alpha = 1f - t / dur;
			yield return null;
		}
		Destroy(txt.gameObject);
	}

	private void playHit(float pitch) {
		// The PlayerPrefs key "sound" set to 1 mutes effects. Pitch is set on the shared hit
		// source before each shot.
		if (hitClip == null || UnityEngine.PlayerPrefs.GetInt("sound") == 1) return;
		audioSrc.pitch = pitch;
		audioSrc.PlayOneShot(hitClip, GameAudio.SoundVolume);
	}

	// Deaths within 0.4 s of each other share a single death sound.
	private float lastDeathSfx = -10f;
	/// <summary>
	/// Time is unscaled, so slow-motion does not change the 0.4 s grouping.
	/// </summary>
	private void playDeath() {
		if (UnityEngine.Time.unscaledTime - lastDeathSfx < 0.4f) return;
		lastDeathSfx = UnityEngine.Time.unscaledTime;
		playSfx(deathClip);
	}

	private void playSfx(UnityEngine.AudioClip clip) {
		if (clip == null || UnityEngine.PlayerPrefs.GetInt("sound") == 1) return;
		// A separate source made on first use, so pitch changes from playHit do not alter skill
		// sounds.
		if (sfxSrc == null) sfxSrc = gameObject.AddComponent<UnityEngine.AudioSource>();
		sfxSrc.PlayOneShot(clip, GameAudio.SoundVolume);
	}

	private void setHp(ScrReplay_9vs9.Unit u, int hp) {
		// Colour bands: under 30% red, 30–60% orange, above green; 45/150 = 0.3 shows orange.
		float k = (float)hp / u.maxHp;
		// Full width at full HP; the fill is pivoted at its left edge.
		u.hpFill.rectTransform.sizeDelta = new UnityEngine.Vector2(116f * k, 8f);
		u.hpFill.color = k < 0.3f ? new UnityEngine.Color(0.95f, 0.2f, 0.15f) : k <= 0.6f ? new UnityEngine.Color(1f, 0.6f, 0.1f) : new UnityEngine.Color(0.35f, 0.95f, 0.4f);
		u.hpText.text = hp + "/" + u.maxHp;
	}

	/// <summary>
	/// Quadratic ease-out: 0.5 maps to 0.75.
	/// </summary>
	private static float easeOut(float k) { return 1f - (1f - k) * (1f - k); }

	/// <summary>
	/// Loaded frame arrays per effect path, including empty ones, so each path is loaded once per
	/// scene.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite[]> frameCache = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite[]>();
	/// <summary>
	/// Chosen playback speed, 1 or 2; the value that slow-motion restores timeScale to.
	/// </summary>
	private float speed = 1f;

	private UnityEngine.Sprite[] getFrames(string path) {
		UnityEngine.Sprite[] frames;
		if (frameCache.TryGetValue(path, out frames)) return frames;
		// The atlas name is the path without "Images/", with '/' turned into '_':
		// "Images/battlefx/slash" becomes "battlefx_slash". Without an atlas, the frames come from
		// Resources.LoadAll on the path.
		var atlas = ScrCommon.GetAtlas(path.Substring("Images/".Length).Replace('/', '_'));
		if (atlas != null) {
			frames = new UnityEngine.Sprite[atlas.spriteCount];
			atlas.GetSprites(frames);
		} else frames = UnityEngine.Resources.LoadAll<UnityEngine.Sprite>(path);
		// Ordered by numeric suffix, so frame order does not depend on load order.
		System.Array.Sort(frames, (x, y) => frameIndex(x.name).CompareTo(frameIndex(y.name)));
		frameCache[path] = frames;
		return frames;
	}

	/// "sec_impact_main_000" -> 0. Anything that isn't that shape would sort as 0.
	private static int frameIndex(string n) {
		// SpriteAtlas.GetSprites returns clones named with "(Clone)", which is removed before the
		// suffix is read.
		n = n.Replace("(Clone)", "");
		int u = n.LastIndexOf('_');
		int i;
		return u >= 0 && int.TryParse(n.Substring(u + 1), out i) ? i : 0;
	}

	/// <summary>
	/// Alpha is (1-d)² where d is distance from the centre over 32: opaque at the centre, 0.25 at
	/// half radius, 0 at the edge and in the corners.
	/// </summary>
	private static UnityEngine.Sprite makeSoftDot() {
		var tex = new UnityEngine.Texture2D(64, 64, UnityEngine.TextureFormat.RGBA32, false);
		for (int y = 0; y < 64; y++)
			for (int x = 0; x < 64; x++) {
				float d = UnityEngine.Vector2.Distance(new UnityEngine.Vector2(x, y), new UnityEngine.Vector2(32, 32)) / 32f;
				tex.SetPixel(x, y, new UnityEngine.Color(1, 1, 1, UnityEngine.Mathf.Clamp01(1f - d) * UnityEngine.Mathf.Clamp01(1f - d)));
			}
		tex.Apply();
		return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, 64, 64), new UnityEngine.Vector2(0.5f, 0.5f));
	}

	// ---------------- ui helpers ----------------
	private static UnityEngine.RectTransform newRect(string name, UnityEngine.Transform parent, UnityEngine.Vector2 size, UnityEngine.Vector2 pos) {
		var go = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform));
		var rt = go.GetComponent<UnityEngine.RectTransform>();
		// worldPositionStays false keeps size and position in the parent's local space.
		rt.SetParent(parent, false);
		rt.sizeDelta = size;
		rt.anchoredPosition = pos;
		return rt;
	}

	private static UnityEngine.UI.Image newImage(string name, UnityEngine.Transform parent, UnityEngine.Sprite sp, UnityEngine.Vector2 size, UnityEngine.Vector2 pos) {
		var rt = newRect(name, parent, size, pos);
		var img = rt.gameObject.AddComponent<UnityEngine.UI.Image>();
		img.sprite = sp;
		// Raycasts are off so effects never block the buttons underneath.
		img.raycastTarget = false;
		return img;
	}

	private static TMPro.TextMeshProUGUI newText(string name, UnityEngine.Transform parent, string s, TMPro.TMP_FontAsset font, float size, UnityEngine.Vector2 pos, UnityEngine.Color col) {
		// The box is 600 wide and 1.6 times the font size tall, centred, with no wrapping.
		var rt = newRect(name, parent, new UnityEngine.Vector2(600, size * SkillDur), pos);
		var t = rt.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
		if (font != null) t.font = font;
		t.text = s;
		t.fontSize = size;
		t.alignment = TMPro.TextAlignmentOptions.Center;
		t.color = col;
		t.raycastTarget = false;
		t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
		return t;
	}

	// ---------------- data ----------------
	private class Skill {
		public string name = "";
		public string fx1 = "";
		public string fx2 = "";
		public char kind = 'A';
	}

	/// <summary>
	/// hp is the value during animation, while finalHp, dmg and kills are precomputed by parse().
	/// busy hands body transforms to a running routine, and dead hides the unit from further
	/// events.
	/// </summary>
	private class Unit {
		public int team;
		public int slot;
		public int ninja;
		public int attribute;
		public int tier;
		public int maxHp;
		public int hp;
		public int finalHp;
		public int lv;
		public int star;
		public int dmg;
		public int kills;
		public ScrReplay_9vs9.Skill sk1;
		public ScrReplay_9vs9.Skill sk2;
		public UnityEngine.Vector2 home;
		public UnityEngine.RectTransform root;
		public UnityEngine.RectTransform body;
		public UnityEngine.UI.Image img;
		public UnityEngine.UI.Image hpFill;
		public UnityEngine.UI.Image ring;
		public float size;
		public TMPro.TextMeshProUGUI hpText;
		public bool busy;
		public bool dead;
		public float phase;
		/// <summary>
		/// Slots 1 to 9 map to rows and columns 0 to 2; slot 5 is row 1, column 1.
		/// </summary>
		public int row { get { return (slot - 1) / 3; } }
		public int col { get { return (slot - 1) % 3; } }
		/// <summary>
		/// Team 1 faces up toward team 2, which faces down.
		/// </summary>
		public UnityEngine.Vector2 dir { get { return team != 1 ? UnityEngine.Vector2.down : UnityEngine.Vector2.up; } }
		public string name = "";
	}

	/// <summary>
	/// A beast from an X| line. order sets head placement and result-tab order; head and pos are
	/// set when the stage is built.
	/// </summary>
	private class Beast {
		public int team;
		public int order;
		public int id;
		public int lv;
		public UnityEngine.UI.Image head;
		public UnityEngine.Vector2 pos;
		public string name = "";
		public string fx1 = "";
		public string fx2 = "";
	}
}

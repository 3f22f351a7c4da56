/*
 * Fetches a text battle log, or takes one parked in the static replayLog before a scene reload,
 * and plays it back as animated UI on the stage. load hands the log to parse, which fills units,
 * byKey, beasts and the ordered event lines and works out each unit's final HP. buildStage then
 * creates every visual from code, and play runs the intro, each event in turn, then the result
 * popup. Overlapping coroutines share each unit's hp, busy and dead fields; busy keeps Update's
 * idle breathing off a unit that an animation is driving. skip stops all coroutines and jumps
 * every unit to its precomputed final HP before showing the same ending.
 */
using ConnectSv;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;
using UnityEngine.UI;

// Plays a server-made 9vs9 battle log on the formation stage.
public class ScrDemo : MonoBehaviour
{
    /// <summary>
    /// Update rewrites this camera's position every frame from camFocus plus shake, so moving it
    /// directly has no lasting effect.
    /// </summary>
    public Camera cam;
    /// <summary>
    /// Everything built at runtime is parented here, and child names matter: Start looks up "Bg",
    /// sortUnits lifts children whose names start with "Button", and ending finds "ButtonBack".
    /// </summary>
    public RectTransform stage;
    /// <summary>
    /// When a font field is left null, newText keeps TMP's default font.
    /// </summary>
    public TMP_FontAsset fontTitle;
    public TMP_FontAsset fontNum;
    /// <summary>
    /// playHit stays silent while this is unset.
    /// </summary>
    public AudioClip hitClip;
    /// <summary>
    /// Optional; without it the clash cut-in shows only the two icons.
    /// </summary>
    public Sprite spArrow;
    /// <summary>
    /// Optional night background; when unset, applyDayNight tints the day sprite instead.
    /// </summary>
    public Sprite spNight;

    // Standing positions: team 2's rows in the top half facing down, team 1's
    // in the bottom half facing up, each row further from the middle (per-row
    // y, the three column x's, displayed size).
    static readonly float[][] Team1Rows = { new float[] { -184f, -172, 2f, 175f, 164f }, new float[] { -311f, -194, 0f, 196f, 193f }, new float[] { -458f, -221, 2f, 226f, 220f } };
    /// <summary>
    /// Row 0 is the front row in both tables; addUnit reads index 0 as y, 1 to 3 as the column x's
    /// and 4 as the size, so team 2's front row, column 0, stands at x -194.
    /// </summary>
    static readonly float[][] Team2Rows = { new float[] { 255f, -194, 0f, 193f, 187f }, new float[] { 395f, -167, 1f, 169f, 160f }, new float[] { 507f, -146, 5f, 147f, 140f } };

    // Beast head stack: each team's beasts sit at a side of their own field
    // half, stacked away from the middle.
    const float BeastHeadSize = 74f;
    /// <summary>
    /// With the 74 px head this gives an 84 px step between stacked heads.
    /// </summary>
    const float BeastHeadGap = 10f;
    static readonly Color Team1Col = new Color(1f, 0.72f, 0.25f);
    static readonly Color Team2Col = new Color(0.5f, 0.8f, 1f);
    static readonly Color HealCol = new Color(0.4f, 1f, 0.45f);
    /// <summary>
    /// Beast heads rest at this grey, half-transparent tint until their skill plays.
    /// </summary>
    static readonly Color BeastDim = new Color(0.6f, 0.6f, 0.6f, 0.45f);
    /// <summary>
    /// Null until ending builds it; sortUnits lifts it only once it exists.
    /// </summary>
    RectTransform endLayer;   // result popup kept above the one-shot battle effects

    // Each team's front row clashes at the middle line, face to face.
    const float ClashGap = 100f;       // icon distance from the shared centreline
    const float ClashIcon = 144f;      // both icons are the same size (px)
    /// <summary>
    /// Halfway between the two front rows: (255 + -184) / 2 = 35.5. The Fight title, the Skip
    /// button and the clash cut-ins sit on this line.
    /// </summary>
    static readonly float ClashMidY = (Team2Rows[0][0] + Team1Rows[0][0]) / 2f;
    const float CamSize = 640f;           // default orthographic size (full stage width)
    const float SkillDur = 1.6f;          // skill effect duration (s)
    /// <summary>
    /// Because this is false, zoom returns at once, so skills leave the camera where it is.
    /// </summary>
    const bool UseZoom = false;           // camera zoom on skills, off
    /// <summary>
    /// It is static so it survives SceneManager.LoadScene: replay stores a log here, and load takes
    /// it and clears it on the next Start.
    /// </summary>
    static string replayLog;              // a finished battle can be watched again

    /// <summary>
    /// Filled from X lines in log order; beastSkill looks a beast up by team and id.
    /// </summary>
    readonly List<Beast> beasts = new List<Beast>();
    class Skill
    {
        public string name = "";
        public char kind = 'A';           // H and R heal, others strike
        /// <summary>
        /// Frame-sheet paths: fx1 plays on the caster and fx2 on each damaged target; an empty path
        /// plays nothing.
        /// </summary>
        public string fx1 = "", fx2 = "";
    }

    class Unit
    {
        /// <summary>
        /// team and slot come from the two digits of the log key, so key 23 is team 2, slot 3.
        /// </summary>
        public int team, slot, ninja, attribute, tier, maxHp;
        /// <summary>
        /// hp is what the screen shows during playback; finalHp is the end-of-battle value worked
        /// out in parse, and only skip reads it.
        /// </summary>
        public int hp, finalHp;
        public Skill sk1, sk2;
        /// <summary>
        /// Slots 1 to 9 map row by row: slot 5 gives row 1, col 1, and row 0 is the front row.
        /// </summary>
        public int row { get { return (slot - 1) / 3; } }
        public int col { get { return (slot - 1) % 3; } }
        public Vector2 home;              // standing position
        public RectTransform root, body;  // body pivots at its bottom (feet)
        public Image img, hpFill, ring;
        public float size;
        public TextMeshProUGUI hpText;
        /// <summary>
        /// busy keeps Update's idle breathing off the body while an animation drives it; dead makes
        /// hit and changeHp ignore the unit, and normalGroup skips it as an attacker.
        /// </summary>
        public bool busy, dead;
        /// <summary>
        /// A random offset keeps the units' idle breathing out of step with each other.
        /// </summary>
        public float phase;
        /// <summary>
        /// Points toward the enemy half; intro, hit and normalAttack push units along it or against
        /// it.
        /// </summary>
        public Vector2 dir { get { return team == 1 ? Vector2.up : Vector2.down; } }
    }

    class Beast
    {
        public int team, order, id, lv;
        public string name = "", fx1 = "", fx2 = "";
        public Image head;                // grey portrait at its stack slot
        /// <summary>
        /// Set in addBeastHeads; the beast's effect and name text are placed from it.
        /// </summary>
        public Vector2 pos;
    }

    /// <summary>
    /// Keyed by team * 10 + slot, the same number the log uses, so event fields can be looked up
    /// directly. A repeated key keeps the last unit here, while units still lists both.
    /// </summary>
    readonly Dictionary<int, Unit> byKey = new Dictionary<int, Unit>();
    readonly List<Unit> units = new List<Unit>();
    /// <summary>
    /// Raw N, S, V and E lines in log order; parse reads them to work out final HP, and play
    /// replays them.
    /// </summary>
    readonly List<string> events = new List<string>();
    /// <summary>
    /// Stays 1 when the log has no W line; ending shows any value other than 1 as a team 2 win.
    /// </summary>
    int winner = 1;

    /// <summary>
    /// Generated once in Start and shared by the rings, auras and sparkles.
    /// </summary>
    Sprite softDot;
    /// <summary>
    /// Full-stage overlay built in buildStage at alpha 0; sortUnits and the attack routines keep it
    /// above the units.
    /// </summary>
    Image flash;
    AudioSource audioSrc;
    /// <summary>
    /// Sorted frame arrays per effect path, filled by getFrames.
    /// </summary>
    readonly Dictionary<string, Sprite[]> frameCache = new Dictionary<string, Sprite[]>();
    /// <summary>
    /// Camera position at Start; its z is reused every frame, and skip sends the focus back here.
    /// </summary>
    Vector3 camHome;
    Vector2 camFocus;
    /// <summary>
    /// Impacts set shakeAmp and Update decays it; speed is the playback multiplier that the speed
    /// button toggles between 1 and 2.
    /// </summary>
    float shakeAmp, speed = 1f;
    TextMeshProUGUI txtSpeed;
    Image bgImg;
    /// <summary>
    /// The background's original sprite, restored by day when spNight is set.
    /// </summary>
    Sprite spDay;

    /// <summary>
    /// The soft dot and the background lookup must be ready before load runs, because buildStage
    /// and applyDayNight use them. load runs as a coroutine so the network wait does not stall the
    /// frame.
    /// </summary>
    void Start()
    {
        // Force real time rather than trusting whatever timeScale the previous
        // scene left behind.
        Time.timeScale = 1f;
        camHome = cam.transform.position;
        camFocus = camHome;
        audioSrc = gameObject.AddComponent<AudioSource>();
        softDot = makeSoftDot();
        Transform bgTf = stage.Find("Bg");
        bgImg = bgTf != null ? bgTf.GetComponent<Image>() : null;
        if (bgImg != null)
            spDay = bgImg.sprite;
        applyDayNight();
        // Re-checks once a minute, so the background switches if the hour crosses 06:00 or 18:00
        // while the scene is open.
        InvokeRepeating("applyDayNight", 60f, 60f);
        StartCoroutine(load());
    }

    void OnDestroy()
    {
        // The speed toggle and the skill hit-stop change the global timeScale, so it is reset here
        // to keep it from carrying into the next scene.
        Time.timeScale = 1f;
    }

    // Daytime 06:00-17:59, night otherwise (UTC+7) — swap the background
    // sprite when its night variant is set, otherwise darken the day image.
    void applyDayNight()
    {
        // Without a background image found at Start there is nothing to switch.
        if (bgImg == null)
            return;
        // For example, 11:30 UTC gives hour 18, which counts as night.
        int hour = DateTime.UtcNow.AddHours(7).Hour;
        bool night = hour >= 18 || hour < 6;
        if (spNight != null)
        {
            bgImg.sprite = night ? spNight : spDay;
            bgImg.color = Color.white;
        }
        else
        {
            bgImg.color = night ? new Color(0.5f, 0.56f, 0.78f) : Color.white;
        }
    }

    IEnumerator load()
    {
        // Take the parked replay log and clear it, so a later reload fetches a fresh demo instead
        // of replaying again.
        string log = replayLog;
        replayLog = null;
        if (log == null)
        {
            if (string.IsNullOrEmpty(Session.Token))
                yield break;                // sign in first, then retry
            DataRow row = null;
            // The callback's row is kept; a null row or a row without a BattleLog column leaves
            // log null, which parse rejects.
            yield return Connect.Battle9vs9Demo(delegate (DataRow r) { row = r; });
            log = (row != null && row.Table.Columns.Contains("BattleLog")) ? row["BattleLog"].ToString() : null;
        }
        // A rejected log stops here with nothing built.
        if (!parse(log))
            yield break;
        buildStage();
        StartCoroutine(play());
    }

    bool parse(string log)
    {
        // The log is newline-separated records, each starting with a one-letter tag and then '|'
        // fields, and it must begin with the V9| header. Lines with unknown tags are ignored.
        if (string.IsNullOrEmpty(log) || !log.StartsWith("V9|"))
            return false;
        foreach (string line in log.Split('\n'))
        {
            if (line.StartsWith("U|"))
            {
                string[] f = line.Split('|');
                // A unit line with fewer than eight fields rejects the whole log, not just that
                // unit.
                if (f.Length < 8)
                    return false;
                // Field 1 is a two-digit key: the tens digit is the team and the units digit the
                // slot.
                Unit u = new Unit
                {
                    team = int.Parse(f[1]) / 10,
                    slot = int.Parse(f[1]) % 10,
                    ninja = int.Parse(f[2]),
                    attribute = int.Parse(f[3]),
                    tier = int.Parse(f[4]),
                    maxHp = int.Parse(f[5]),
                    sk1 = parseSkill(f[6]),
                    sk2 = parseSkill(f[7])
                };
                // Every unit starts at full HP; the event deltas below then move finalHp.
                u.hp = u.finalHp = u.maxHp;
                units.Add(u);
                byKey[int.Parse(f[1])] = u;
            }
            else if (line.StartsWith("X|"))
            {
                string[] f = line.Split('|');
                // A short beast line is skipped. The fifth field holds name~fx1~fx2, and missing
                // parts become empty; an empty fx2 later marks the beast's skill as a heal.
                if (f.Length >= 6)
                {
                    string[] nm = f[5].Split('~');
                    beasts.Add(new Beast
                    {
                        team = int.Parse(f[1]),
                        order = int.Parse(f[2]),
                        id = int.Parse(f[3]),
                        lv = int.Parse(f[4]),
                        name = nm[0],
                        fx1 = nm.Length > 1 ? nm[1] : "",
                        fx2 = nm.Length > 2 ? nm[2] : ""
                    });
                }
            }
            else if (line.StartsWith("W|"))
                int.TryParse(line.Substring(2), out winner);
            else if (line.StartsWith("N|") || line.StartsWith("S|") || line.StartsWith("V|") || line.StartsWith("E|"))
                events.Add(line);
        }
        // Every charged event keeps its HP swing on its line, so the client can
        // work out each unit's final HP for skipping.
        foreach (string ev in events)
        {
            // Worked case: a unit with 1000 max HP that takes -300 in an N clash, then gets
            // E|key|R500, then E|key|H200, ends at 700. The revive sets 500 outright and the heal
            // adds 200.
            string[] f = ev.Split('|');
            if (f[0] == "N")
                // Each clash: the defender's swing, then the attacker's.
                foreach (string item in f[1].Split(';'))
                {
                    // Each item reads att>def:defDelta:attDelta with an optional fourth clash
                    // mark; 12>23:-150:-20 takes 150 from unit 23 and 20 from unit 12.
                    string[] a = item.Split(':');
                    string[] pair = a[0].Split('>');
                    apply(int.Parse(pair[1]), a[1]);
                    apply(int.Parse(pair[0]), a[2]);
                }
            else if (f[0] == "V")
            {
                // Beast events carry a single target as key:delta in the fourth field.
                string[] t = f[3].Split(':');
                apply(int.Parse(t[0]), t[1]);
            }
            else if (f[0] == "E")
            {
                // Only revive (R<hp>) and heal (H<n>) tags change HP. An R tag is passed whole so
                // apply sets the value; an H tag loses its letter so the number is added.
                if (f.Length > 2 && (f[2].StartsWith("R") || f[2].StartsWith("H")))
                    apply(int.Parse(f[1]), f[2].StartsWith("R") ? f[2] : f[2].Substring(1));
            }
            else
            {
                // Skill lines: the fourth field is a comma list of key:delta targets, with empty
                // entries skipped, and the fifth is the caster's own delta.
                foreach (string p in f[3].Split(','))
                {
                    if (p.Length == 0)
                        continue;
                    string[] t = p.Split(':');
                    apply(int.Parse(t[0]), t[1]);
                }
                apply(int.Parse(f[1]), f[4]);
            }
        }
        // A log with no unit lines is rejected.
        return units.Count > 0;
    }

    /// <summary>
    /// Moves only finalHp, never the displayed hp. R&lt;n&gt; sets it outright; a signed number is
    /// added and clamped to 0..maxHp, so 80 plus -150 ends at 0. Keys with no unit are ignored.
    /// </summary>
    void apply(int key, string delta)
    {
        Unit u;
        if (!byKey.TryGetValue(key, out u))
            return;
        if (delta.StartsWith("R"))
            u.finalHp = int.Parse(delta.Substring(1));
        else
            u.finalHp = Mathf.Clamp(u.finalHp + int.Parse(delta), 0, u.maxHp);
    }

    /// <summary>
    /// A skill field is split on '~': the first part is the name, the first letter of the second
    /// part is the kind (A when that part is absent or empty), and parts four and five are the
    /// effects. The third part is not read here.
    /// </summary>
    static Skill parseSkill(string s)
    {
        string[] p = s.Split('~');
        return new Skill
        {
            name = p[0],
            kind = p.Length > 1 && p[1].Length > 0 ? p[1][0] : 'A',
            fx1 = p.Length > 3 ? p[3] : "",
            fx2 = p.Length > 4 ? p[4] : ""
        };
    }

    /// <summary>
    /// Units are built first so beast heads and the flash overlay land above them. The player
    /// labels look units up by slot, so they must come after addUnit. flash is still null during
    /// this first sortUnits, which is why sortUnits checks for it.
    /// </summary>
    void buildStage()
    {
        foreach (Unit u in units)
            addUnit(u);
        addBeastHeads();
        sortUnits();

        flash = newImage("Flash", stage, null, new Vector2(2000, 3000), Vector2.zero);
        flash.color = new Color(1, 1, 1, 0);

        // Player A labels team 2 and Player B labels team 1, both with a fixed level text.
        playerLabel(Lang.T("Player A") + " " + Lang.T("Lv.") + "60", 2);
        playerLabel(Lang.T("Player B") + " " + Lang.T("Lv.") + "60", 1);
        buildButtons();
    }

    /// <summary>
    /// Size eases the row's table size 45% toward 220, then shrinks it 5%: team 1's front row gives
    /// (164 + 0.45 * 56) * 0.95 ≈ 179.7. Home y sits 30% of the table size below the row y, so team
    /// 1's front row stands at -184 - 49.2 = -233.2.
    /// </summary>
    void addUnit(Unit u)
    {
        u.phase = UnityEngine.Random.value * 6f;
        float[] coords = (u.team == 1 ? Team1Rows : Team2Rows)[u.row];
        u.size = Mathf.Lerp(coords[4], 220f, 0.45f) * 0.95f;
        u.home = new Vector2(coords[1 + u.col], coords[0] - coords[4] * 0.3f);
        u.root = newRect("Ninja" + u.team + "_" + u.slot, stage, new Vector2(u.size, u.size), u.home);
        // The ring under the feet starts fully transparent; highlight fades it in for the acting
        // unit.
        u.ring = newImage("Ring", u.root, softDot, new Vector2(u.size * 1.1f, u.size * 0.32f), Vector2.zero);
        u.ring.color = new Color(1, 0.9f, 0.4f, 0);

        u.body = newRect("Body", u.root, new Vector2(u.size, u.size), Vector2.zero);
        // A pivot near the bottom makes the squash, swing and death rotation turn about the feet
        // rather than the middle.
        u.body.pivot = new Vector2(0.5f, 0.06f);
        u.body.anchoredPosition = Vector2.zero;
        u.img = u.body.gameObject.AddComponent<Image>();
        u.img.sprite = ScrCommon.LoadSprite("Images/ninja/" + u.ninja);
        u.img.preserveAspect = true;
        u.img.raycastTarget = false;

        // Element badge beside the feet.
        Image bAttr = newImage("Element", u.root, ScrCommon.LoadAttributeSprite(u.attribute, u.tier), Vector2.one * u.size * 0.22f, new Vector2(u.size * 0.34f, u.size * 0.14f));
        bAttr.preserveAspect = true;

        float barY = -14f;
        Image hpBg = newImage("HpBg", u.root, null, new Vector2(120f, 12f), new Vector2(0f, barY));
        hpBg.color = new Color(0, 0, 0, 0.7f);
        // The fill is anchored at its left edge, at -58 inside the 120 px track, so setHp can
        // shrink it by width alone.
        u.hpFill = newImage("HpFill", hpBg.rectTransform, null, new Vector2(116f, 8f), new Vector2(-58f, 0f));
        u.hpFill.rectTransform.pivot = new Vector2(0f, 0.5f);
        u.hpText = newText("Hp", u.root, "", fontNum, 15f, new Vector2(0f, barY - 14f), Color.white);
        u.hpText.outlineWidth = 0.3f;
        u.hpText.outlineColor = new Color32(0, 0, 0, 255);
        setHp(u, u.hp);
    }

    void addBeastHeads()
    {
        foreach (Beast b in beasts)
        {
            // Team 2 heads go on the left (-315), team 1 heads on the right (315).
            float side = b.team == 2 ? -315f : 315f;   // side of the team's half
            float step = BeastHeadSize + BeastHeadGap;
            // Team 2's stack builds upward toward the top edge; team 1's
            // stack builds downward from just below the middle.
            float y = b.team == 2 ? 590f - 4 * step + (b.order - 1) * step : -110f - (b.order - 1) * step;
            // With the 84 px step, team 2's order 1 head sits at 590 - 336 = 254 and order 4 at
            // 506; team 1's order 1 sits at -110 and order 3 at -278.
            b.pos = new Vector2(side, y);
            Image head = newImage("Beast" + b.team + "_" + b.order, stage, ScrCommon.LoadSprite("Images/beast/head_battle/fight_head_" + b.id), Vector2.one * BeastHeadSize, b.pos);
            head.preserveAspect = true;
            head.color = BeastDim;
            b.head = head;
        }
    }

    void playerLabel(string name, int team)
    {
        // Team 2's label goes under its slot 2 unit and team 1's under its slot 8 unit; with no
        // unit in that slot, no label is drawn.
        Unit front = find(team, team == 2 ? 2 : 8);
        if (front == null)
            return;
        TextMeshProUGUI t = newText(team == 2 ? "PlayerA" : "PlayerB", stage, name, fontTitle, 24f, front.home + new Vector2(0f, -52f), Color.white);
        t.color = team == 2 ? Team2Col : Team1Col;   // team 1 gold, team 2 blue
        boldText(t, new Color32(0, 0, 0, 255));
    }

    /// <summary>
    /// Edits the text's own material instance from fontMaterial, so other texts sharing the font
    /// asset keep their look. It gives a thicker face, an outline, and a soft shadow offset down
    /// and to the right.
    /// </summary>
    static void boldText(TextMeshProUGUI t, Color32 outline)
    {
        t.extraPadding = true;
        Material m = t.fontMaterial;
        m.SetFloat(ShaderUtilities.ID_FaceDilate, 0.2f);
        m.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.22f);
        m.SetColor(ShaderUtilities.ID_OutlineColor, outline);
        m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
        m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0, 0, 0, 0.85f));
        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.6f);
        m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
        m.SetFloat(ShaderUtilities.ID_UnderlayDilate, 0.3f);
        m.SetFloat(ShaderUtilities.ID_UnderlaySoftness, 0.2f);
    }

    void buildButtons()
    {
        // In the gap between the two teams' front rows.
        float y = ClashMidY;
        Button back = newButton("ButtonBack", new Vector2(-287f, y), new Vector2(130f, 56f), Lang.T("Skip"), new Color(0.75f, 0.22f, 0.17f));
        // ending hides this button, and skip ignores any call after the ending has started.
        back.onClick.AddListener(skip);
        // Speed toggle at the top.
        Button speedBtn = newButton("ButtonSpeed", new Vector2(290f, 595f), new Vector2(110f, 60f), "x1", new Color(0.2f, 0.45f, 0.85f));
        txtSpeed = speedBtn.GetComponentInChildren<TextMeshProUGUI>();
        speedBtn.onClick.AddListener(delegate
        {
            // Toggles between 1 and 2; skill's hit-stop restores timeScale to this value
            // afterwards.
            speed = speed >= 2f ? 1f : 2f;
            txtSpeed.text = "x" + speed;
            Time.timeScale = speed;      // speeds up everything
        });
    }

    /// <summary>
    /// A button goes on the stage unless a parent is given. Its name must start with "Button" for
    /// sortUnits to keep stage buttons above the units.
    /// </summary>
    Button newButton(string name, Vector2 pos, Vector2 size, string label, Color col, Transform parent = null)
    {
        RectTransform rt = newRect(name, parent != null ? parent : stage, size, pos);
        Image img = rt.gameObject.AddComponent<Image>();
        img.color = col;
        Button b = rt.gameObject.AddComponent<Button>();
        TextMeshProUGUI t = newText("Text", rt, label, fontTitle, 26f, Vector2.zero, Color.white);
        t.outlineWidth = 0.25f;
        t.outlineColor = new Color32(30, 10, 0, 255);
        return b;
    }

    // Nearer the bottom (toward the viewer) draws on top.
    void sortUnits()
    {
        List<Unit> order = new List<Unit>(units);
        // Sorted by descending y: the topmost unit is lifted first and the bottom one last, so the
        // bottom unit ends up drawn over the rest. Effects created after this call still draw
        // above the units until the next sort.
        order.Sort(delegate (Unit a, Unit b) { return b.home.y.CompareTo(a.home.y); });
        foreach (Unit u in order)
            u.root.SetAsLastSibling();
        // The overlay is lifted above every unit.
        if (flash != null)
            flash.transform.SetAsLastSibling();
        // HUD buttons (and the end popup while it is up) stay on top of units.
        List<Transform> hud = new List<Transform>();
        foreach (Transform c in stage)
            if (c.name.StartsWith("Button"))
                hud.Add(c);
        if (endLayer != null)
            hud.Add(endLayer);
        foreach (Transform h in hud)
            h.SetAsLastSibling();
    }

    /// <summary>
    /// Breathing: a sine at 4.2 rad/s narrows the width by up to 2.5% while stretching the height
    /// by up to 3.5%, then reverses. Busy or dead units are skipped so an animation can drive their
    /// scale.
    /// </summary>
    void Update()
    {
        float now = Time.time;
        foreach (Unit u in units)
        {
            if (u.busy || u.dead || u.body == null)
                continue;
            float wave = Mathf.Sin(now * 4.2f + u.phase);
            u.body.localScale = new Vector3(1f - 0.025f * wave, 1f + 0.035f * wave, 1f);
        }
        // Shake decays by 90 px per real second, so an impact of 9 settles in 0.1 s and one of 30
        // in a third of a second, even during hit-stop.
        Vector3 rumble = shakeAmp > 0.01f ? (Vector3)(UnityEngine.Random.insideUnitCircle * shakeAmp) : Vector3.zero;
        shakeAmp = Mathf.MoveTowards(shakeAmp, 0, Time.unscaledDeltaTime * 90f);
        // Position comes from camFocus every frame, so zoom and skip move the camera by changing
        // camFocus.
        cam.transform.position = new Vector3(camFocus.x, camFocus.y, camHome.z) + rumble;
    }

    /* ----------------------------------------------------------- playback -- */

    IEnumerator play()
    {
        // Each event finishes before the next one starts; skip stops this routine entirely.
        yield return intro();
        foreach (string ev in events)
        {
            string[] f = ev.Split('|');
            if (f[0] == "N")
                yield return normalGroup(f[1]);
            else if (f[0] == "V")
                yield return beastSkill(f);
            else if (f[0] == "E")
                yield return effect(f);
            else
                yield return skill(f);
            // Attackers and casters are lifted to the top while they act, so the depth order is
            // rebuilt after each event.
            sortUnits();
            yield return new WaitForSeconds(0.2f);
        }
        yield return ending(winner);
    }

    // The whole round fights at once: every unit heading to its target
    // swings together, and this yield waits for all of them to land.
    IEnumerator normalGroup(string body)
    {
        // Counts the attacks still running: track lowers the count when an attack's routine ends,
        // and the loop below waits until it reaches zero.
        int running = 0;
        foreach (string item in body.Split(';'))
        {
            string[] edge = item.Split(':');
            string[] pair = edge[0].Split('>');
            Unit att = key(pair[0]), def = key(pair[1]);
            // Items that name a missing unit, or whose attacker is already dead, play nothing.
            if (att == null || def == null || att.dead)
                continue;
            int dDelta = int.Parse(edge[1]), aDelta = int.Parse(edge[2]);
            // Without a fourth part the mark is "-", which shows no cut-in.
            string clash = edge.Length > 3 ? edge[3] : "-";
            running++;
            StartCoroutine(track(normalAttack(att, def, dDelta, aDelta, clash), delegate { running--; }));
            // Starts are staggered 0.06 s apart so the swings ripple instead of all landing on one
            // frame.
            yield return new WaitForSeconds(0.06f);
        }
        while (running > 0)
            yield return null;
    }

    /// <summary>
    /// Parses a key string and returns its unit, or null for an unknown key.
    /// </summary>
    Unit key(string k) { Unit u; return byKey.TryGetValue(int.Parse(k), out u) ? u : null; }

    /// <summary>
    /// Runs the routine to its end, then calls done, which lets callers count finished routines.
    /// </summary>
    IEnumerator track(IEnumerator routine, Action done) { yield return routine; done(); }

    Unit find(int team, int slot)
    {
        Unit u;
        return byKey.TryGetValue(team * 10 + slot, out u) ? u : null;
    }

    IEnumerator intro()
    {
        // Units start 700 px back from home, away from the middle, and slide in together over 0.7
        // s with ease-out.
        foreach (Unit u in units)
            u.root.anchoredPosition = u.home - u.dir * 700f;
        float t = 0;
        while (t < 0.7f)
        {
            t += Time.deltaTime;
            float k = easeOut(Mathf.Clamp01(t / 0.7f));
            foreach (Unit u in units)
                u.root.anchoredPosition = Vector2.Lerp(u.home - u.dir * 700f, u.home, k);
            yield return null;
        }
        Sprite sp = ScrCommon.LoadSprite("Images/battlefx/title_start_fight");
        // Without the title sprite, the intro ends right after the slide-in.
        if (sp != null)
        {
            Image img = newImage("Fight", stage, sp, new Vector2(520f, 300f), new Vector2(0f, ClashMidY));
            img.preserveAspect = true;
            yield return popScale(img.rectTransform, 0.35f, 1.25f);
            yield return new WaitForSeconds(0.5f);
            yield return fade(img, 0.25f);
            Destroy(img.gameObject);
        }
    }

    IEnumerator normalAttack(Unit a, Unit d, int dDelta, int aDelta, string clash)
    {
        // busy keeps Update's breathing off the attacker until it is back home.
        a.busy = true;
        yield return highlight(a, true);
        Vector2 from = a.home;
        // Stops 95 px short of the defender, on the attacker's side. The ±45 px column offset
        // keeps attackers from different columns apart when they share a target: a column-0
        // attacker stops 45 px to the left.
        Vector2 to = d.home - a.dir * 95f + new Vector2((a.col - 1) * 45f, 0f);   // A touches the hit target
        // The attacker and then the flash are lifted so the attacker draws over the defender.
        a.root.SetAsLastSibling();
        flash.transform.SetAsLastSibling();
        // Ease-in makes the approach speed up into the strike.
        yield return move(a.root, from, to, 0.3f, true);
        StartCoroutine(swing(a));
        // The slash frames are mirrored when team 2 attacks.
        StartCoroutine(playFrames("Images/battlefx/slash", d.home + new Vector2(0f, d.size * 0.45f), d.size * 1.2f, 0.45f, a.team == 2));
        yield return new WaitForSeconds(0.15f);
        playHit(1f);
        shakeAmp = 9f;
        // A marked clash ("a" or "d") shows the clash cut-in, winner first.
        if (clash == "a")
            StartCoroutine(clashCutIn(a, d, a.col));
        else if (clash == "d")
            StartCoroutine(clashCutIn(d, a, a.col));
        // The attacker's own delta shows at once as a small popup and can kill the attacker
        // through changeHp.
        changeHp(a, aDelta, false);
        // The attacker waits for the defender's knockback to finish before walking back.
        if (dDelta != 0 && !d.dead)
            yield return hit(d, dDelta, false);
        yield return new WaitForSeconds(0.2f);
        yield return move(a.root, to, from, 0.32f, false);
        a.body.localRotation = Quaternion.identity;
        yield return highlight(a, false);
        a.busy = false;
    }

    IEnumerator skill(string[] f)
    {
        Unit att = key(f[1]);
        if (att == null)
            yield break;
        // Skill number 2 picks the second skill; any other value picks the first.
        Skill sk = f[2] == "2" ? att.sk2 : att.sk1;
        bool heal = sk.kind == 'H' || sk.kind == 'R';
        List<Unit> targets = new List<Unit>();
        List<string> deltas = new List<string>();
        foreach (string tg in f[3].Split(','))
        {
            if (tg.Length == 0)
                continue;
            string[] td = tg.Split(':');
            Unit u = key(td[0]);
            if (u != null)
            {
                targets.Add(u);
                deltas.Add(td[1]);
            }
        }
        // The caster's own delta, or 0 when the line has no fifth field.
        int self = f.Length > 4 ? int.Parse(f[4]) : 0;

        att.busy = true;
        att.root.SetAsLastSibling();
        flash.transform.SetAsLastSibling();
        yield return highlight(att, true);
        yield return zoom(att.home + new Vector2(0f, att.size * 0.5f), 330f, 0.3f);
        StartCoroutine(charge(att, heal ? HealCol : new Color(1f, 0.8f, 0.3f)));
        float dur = SkillDur;
        // The caster effect is drawn at 1.6 times the caster's size.
        if (sk.fx1 != "")
            StartCoroutine(playFrames(sk.fx1, att.home + new Vector2(0f, att.size * 0.5f), att.size * SkillDur, dur, false));
        // Skill announcement right above the caster's head.
        Vector2 textPos = new Vector2(att.home.x, Mathf.Min(att.home.y + att.size * 0.95f + 20f, 580f));
        // The y cap keeps back-row titles on stage: a team 2 back-row caster at home y 465 with
        // size about 167 would reach 644, so the title is held at 580.
        TextMeshProUGUI title = newText("SkillName", stage, Lang.D("skill", sk.name), fontTitle, 38f, textPos, Color.white);
        // A fixed 300 by 110 box with wrapping and auto-size between 22 and 38 pt lets long skill
        // names shrink to fit.
        title.rectTransform.sizeDelta = new Vector2(300f, 110f);
        title.textWrappingMode = TextWrappingModes.Normal;
        title.enableAutoSizing = true;
        title.fontSizeMin = 22f;
        title.fontSizeMax = 38f;
        title.color = heal ? HealCol : (att.team == 1 ? Team1Col : Team2Col);
        boldText(title, heal ? new Color32(10, 70, 20, 255) : new Color32(0, 0, 0, 255));
        yield return popScale(title.rectTransform, 0.3f, 1.3f);
        yield return new WaitForSeconds(0.5f);

        if (heal)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                StartCoroutine(sparkles(targets[i], HealCol));
                // A heal delta starting with R revives the target at that HP; any other delta adds
                // HP.
                StartCoroutine(deltas[i].StartsWith("R") ? reviveUnit(targets[i], int.Parse(deltas[i].Substring(1))) : healUnit(targets[i], int.Parse(deltas[i])));
            }
            yield return new WaitForSeconds(0.8f);
        }
        else
        {
            // The effect plays on each target; damage lands halfway through it.
            foreach (Unit d in targets)
                StartCoroutine(playFrames(sk.fx2, d.home + new Vector2(0f, d.size * 0.5f), d.size * 1.7f, dur, false));
            yield return new WaitForSeconds(dur * 0.5f);
            playHit(1.3f);
            shakeAmp = targets.Count > 1 ? 30f : 22f;
            // The global timeScale drops to 35% of the chosen speed for the impact. The wait below
            // counts real time (0.28 s at x1, 0.14 s at x2) so the slowdown does not stretch its
            // own length.
            Time.timeScale = speed * 0.35f;     // impact hit-stop, kept at the chosen speed
            // The hits run in parallel and are not awaited; the second half of the effect time
            // covers them.
            for (int i = 0; i < targets.Count; i++)
                StartCoroutine(hit(targets[i], int.Parse(deltas[i]), true));
            if (self != 0)
            {
                StartCoroutine(sparkles(att, HealCol));
                // The caster's self delta applies only on damage skills.
                changeHp(att, self, true);
            }
            yield return new WaitForSecondsRealtime(0.28f / speed);
            Time.timeScale = speed;
            yield return new WaitForSeconds(dur * 0.5f);
        }
        yield return zoom(camHome, CamSize, 0.3f);
        yield return fadeText(title, 0.35f);
        // Clears any tilt left on the caster before it returns to idle.
        att.body.localRotation = Quaternion.identity;
        yield return highlight(att, false);
        att.busy = false;
    }

    // A status event: revive, heal, or a word popped up over the unit.
    IEnumerator effect(string[] f)
    {
        // The event needs at least a key and a tag.
        Unit d = f.Length > 2 ? key(f[1]) : null;
        if (d == null || f[2].Length == 0)
            yield break;
        string tag = f[2];
        char k = tag[0];
        int n;
        // R<n> revives at n HP and H<n> heals n. If the number does not parse, the tag falls
        // through to the word list below.
        if (k == 'R' && int.TryParse(tag.Substring(1), out n))
        {
            yield return reviveUnit(d, n);
            yield break;
        }
        if (k == 'H' && int.TryParse(tag.Substring(1), out n))
        {
            StartCoroutine(sparkles(d, HealCol));
            yield return healUnit(d, n);
            yield break;
        }
        // Later clash cut-ins load the element icon with the new tier; the badge built in addUnit
        // keeps its sprite.
        if (k == 'K')
            d.tier = 2;         // the icon drops to tier 2
        // A letter not in this list shows no word.
        string word = k == 'S' || k == 'X' ? "Sealed!" : k == 'I' ? "Immune!" : k == 'F' ? "Reflect!" : k == 'D' ? "ATK Down!" : k == 'A' ? "ATK Up!" : k == 'K' ? "Kage!" : k == 'C' ? "Counter Immune!" : "";
        if (word == "")
            yield break;
        Color col = k == 'D' || k == 'S' || k == 'X' ? new Color(0.8f, 0.5f, 1f) : k == 'K' ? new Color(1f, 0.85f, 0.2f) : HealCol;
        yield return popup(d, Lang.T(word), true, col, new Color32(0, 0, 0, 255), 0, 0);
    }

    // A beast's skill from its head: a heal on an ally, else its effect
    // strikes the target.
    IEnumerator beastSkill(string[] f)
    {
        int team = int.Parse(f[1]), id = int.Parse(f[2]);
        // A beast is found by team and id; its stack order is not used here.
        Beast b = beasts.Find(delegate (Beast x) { return x.team == team && x.id == id; });
        string[] tg = f[3].Split(':');
        Unit t = key(tg[0]);
        if (b == null || b.head == null || t == null)
            yield break;
        int delta = int.Parse(tg[1]);
        // A beast with no strike effect heals.
        bool heal = b.fx2 == "";

        b.head.rectTransform.SetAsLastSibling();
        float up = 0f;
        while (up < 0.25f)
        {
            up += Time.deltaTime;
            float k = Mathf.Clamp01(up / 0.25f);
            // The head brightens from its dim tint and grows to 1.35x. It keeps full colour
            // afterwards; only the scale eases back at the end.
            b.head.color = Color.Lerp(BeastDim, Color.white, k);
            b.head.rectTransform.localScale = Vector3.one * Mathf.Lerp(1f, 1.35f, k);
            yield return null;
        }
        // Team 2 heads at the top get their name 70 px below and team 1 heads 70 px above. x is
        // clamped to ±200, so a head at -315 puts its name at -200.
        Vector2 textPos = new Vector2(Mathf.Clamp(b.pos.x, -200, 200), b.pos.y + (b.team == 2 ? -70f : 70f));   // just off the head, inside the panel
        TextMeshProUGUI title = newText("BeastName", stage, Lang.D("beast", b.name), fontTitle, 34f, textPos, heal ? HealCol : (team == 1 ? Team1Col : Team2Col));
        boldText(title, heal ? new Color32(10, 70, 20, 255) : new Color32(0, 0, 0, 255));
        StartCoroutine(popScale(title.rectTransform, 0.3f, 1.3f));
        float dur = SkillDur;
        if (b.fx1 != "")
            StartCoroutine(playFrames(b.fx1, b.pos, 192.4f, dur, false));
        yield return new WaitForSeconds(0.5f);
        // A target on the beast's own team is treated as a heal even when the beast has a strike
        // effect. A zero or negative delta shows the sparkles only.
        if (heal || t.team == team)
        {
            StartCoroutine(sparkles(t, HealCol));
            if (delta > 0)
                yield return healUnit(t, delta);
            yield return new WaitForSeconds(0.5f);
        }
        else
        {
            StartCoroutine(playFrames(b.fx2, t.home + new Vector2(0f, t.size * 0.5f), t.size * 1.7f, dur, false));
            yield return new WaitForSeconds(dur * 0.5f);
            playHit(1.2f);
            shakeAmp = 20f;
            // Unlike skill, this hit is awaited, so the beast's turn lasts until the knockback
            // ends.
            if (delta != 0)
                yield return hit(t, delta, true);
            yield return new WaitForSeconds(dur * 0.3f);
        }
        yield return fadeText(title, 0.3f);
        up = 0f;
        while (up < 0.25f)
        {
            up += Time.deltaTime;
            b.head.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.35f, 1f, Mathf.Clamp01(up / 0.25f));
            yield return null;
        }
    }

    /* Both clashing units' element icons pop in around the middle line, an
     * arrow points from the winner to the loser, the loser recoils and both fade. */
    IEnumerator clashCutIn(Unit w, Unit l, int col)
    {
        // Columns 0, 1 and 2 put the cut-in at x -190, 0 and 190. The winner's icon goes on its
        // own team's side, 100 px from the middle line: above it for team 2, below it for team 1.
        float x = (col - 1) * 190f;
        float sign = w.team == 2 ? 1f : -1f;
        Vector2 wPos = new Vector2(x, ClashMidY + ClashGap * sign);
        Vector2 lPos = new Vector2(x, ClashMidY - ClashGap * sign);
        Image iw = newImage("ClashWin", stage, ScrCommon.LoadAttributeSprite(w.attribute, w.tier), Vector2.one * ClashIcon, wPos);
        Image il = newImage("ClashLose", stage, ScrCommon.LoadAttributeSprite(l.attribute, l.tier), Vector2.one * ClashIcon, lPos);
        iw.preserveAspect = il.preserveAspect = true;
        float t = 0f;   // both icons spring in together
        while (t < 0.15f)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / 0.15f);
            // The icons shrink from 1.6x to normal size while fading in over 0.15 s.
            iw.rectTransform.localScale = il.rectTransform.localScale = Vector3.one * Mathf.Lerp(SkillDur, 1f, k);
            iw.color = il.color = new Color(1, 1, 1, k);
            yield return null;
        }
        // Unit vector from winner to loser; both the arrow's angle and the loser's recoil use it.
        Vector2 dir = (lPos - wPos).normalized;
        Image arrow = null;
        if (spArrow != null)
        {
            arrow = newImage("ClashArrow", stage, spArrow, Vector2.one * 64f, (wPos + lPos) / 2);
            arrow.preserveAspect = true;
            // Atan2 measures from the +x axis, so for these vertical clashes the arrow turns to
            // -90 degrees (pointing down) or 90 degrees (pointing up).
            arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
            yield return popScale(arrow.rectTransform, 0.18f, 1.3f);
        }
        // A larger shake that is already running is kept.
        shakeAmp = Mathf.Max(shakeAmp, 8f);
        t = 0;
        while (t < 0.8f)   // loser recoils once, then both fade
        {
            t += Time.deltaTime;
            // Recoil: the loser moves up to 16 px away from the winner and back within the first
            // 0.18 s, and the clamp then holds it at its place.
            il.rectTransform.anchoredPosition = lPos + dir * 16f * Mathf.Sin(Mathf.Clamp01(t / 0.18f) * Mathf.PI);
            // Alpha stays at 1 until 0.6 s, then falls to 0 by 0.8 s; the loser's icon is also
            // greyed.
            float fade = t > 0.6f ? 1f - (t - 0.6f) / 0.2f : 1f;
            iw.color = new Color(1, 1, 1, fade);
            il.color = new Color(0.55f, 0.55f, 0.55f, fade);
            if (arrow != null)
                arrow.color = new Color(1, 1, 1, fade);
            yield return null;
        }
        Destroy(iw.gameObject);
        Destroy(il.gameObject);
        if (arrow != null)
            Destroy(arrow.gameObject);
    }

    /* Damage in numbers: popups, shake and red tint so every hit reads at a glance. */

    void changeHp(Unit u, int delta, bool big)
    {
        // An instant HP change with a popup, used for an attacker's own delta and a caster's self
        // delta. The popup shows the amount left after clamping, so +300 at 900/1000 shows +100.
        if (u.dead || delta == 0)
            return;
        int to = Mathf.Clamp(u.hp + delta, 0, u.maxHp);
        int applied = to - u.hp;
        if (applied >= 0)
            StartCoroutine(popup(u, "+" + applied, big, HealCol, new Color32(10, 90, 20, 255), 0, 0));
        else
            StartCoroutine(popup(u, "-" + (-applied), big, new Color(1f, 0.22f, 0.18f), new Color32(60, 0, 0, 255), 0, 0));
        u.hp = to;
        setHp(u, to);
        // Reaching 0 starts the death animation without waiting for it.
        if (to <= 0)
            StartCoroutine(die(u));
    }

    /// <summary>
    /// Sets hp to the clamped target at once so other routines see it, then counts the bar up over
    /// 0.45 s with a green flicker that peaks every 0.25 s.
    /// </summary>
    IEnumerator healUnit(Unit d, int amount)
    {
        int from = d.hp, to = Mathf.Min(d.maxHp, d.hp + amount);
        d.hp = to;
        StartCoroutine(popup(d, "+" + (to - from), true, HealCol, new Color32(10, 90, 20, 255), 0, 0));
        float t = 0f;
        while (t < 0.45f)
        {
            t += Time.deltaTime;
            float k = t / 0.45f;
            d.img.color = Color.Lerp(Color.white, HealCol, Mathf.PingPong(t * 8f, 1f));
            setHp(d, Mathf.RoundToInt(Mathf.Lerp(from, to, k)));
            yield return null;
        }
        d.img.color = Color.white;
        setHp(d, to);
    }

    /// <summary>
    /// Brings a dead, hidden unit back at the given HP, growing it from 30% scale while it fades in
    /// over 0.5 s.
    /// </summary>
    IEnumerator reviveUnit(Unit d, int hp)
    {
        d.dead = false;
        d.hp = hp;
        d.root.gameObject.SetActive(true);
        d.root.anchoredPosition = d.home;
        d.body.localRotation = Quaternion.identity;
        setHp(d, d.hp);
        StartCoroutine(popup(d, Lang.T("Revive!"), true, HealCol, new Color32(10, 90, 20, 255), 0, 0));
        float t = 0f;
        while (t < 0.5f)
        {
            t += Time.deltaTime;
            float k = t / 0.5f;
            d.img.color = new Color(1, 1, 1, k);
            d.body.localScale = Vector3.one * Mathf.Lerp(0.3f, 1f, easeOut(k));
            yield return null;
        }
        d.img.color = Color.white;
        // Hands the unit back to Update's idle breathing.
        d.busy = false;
    }

    /// <summary>
    /// Big hits from skills and beasts knock the unit back 40 px and last 0.45 s; normal hits use
    /// 22 px and 0.3 s. A positive delta shows as a green gain, and the bar and number count from
    /// the old HP to the new one during the knockback.
    /// </summary>
    IEnumerator hit(Unit d, int delta, bool big)
    {
        if (d.dead)
            yield break;
        d.busy = true;
        Vector2 home = d.home;
        Vector2 back = home - d.dir * (big ? 40f : 22f);
        int from = d.hp, to = Mathf.Clamp(d.hp + delta, 0, d.maxHp);
        if (to <= from)
            StartCoroutine(popup(d, "-" + (from - to), big, new Color(1f, 0.22f, 0.18f), new Color32(60, 0, 0, 255), 0, 0));
        else
            StartCoroutine(popup(d, "+" + (to - from), big, HealCol, new Color32(10, 90, 20, 255), 0, 0));
        // hp takes its final value at once; only the display animates.
        d.hp = to;
        float t = 0f, dur = big ? 0.45f : 0.3f;
        while (t < dur)
        {
            t += Time.deltaTime;
            float k = t / dur;
            d.img.color = Color.Lerp(Color.white, new Color(1f, 0.35f, 0.35f), Mathf.PingPong(t * 20f, 1f));
            d.root.anchoredPosition = Vector2.Lerp(back, home, easeOut(k));   // knocked back, then settles
            // A fixed squash lasts for the whole hit; once busy clears, Update's breathing takes
            // over the scale again.
            d.body.localScale = new Vector3(1.06f, 0.92f, 1f);
            setHp(d, Mathf.RoundToInt(Mathf.Lerp(from, to, k)));
            yield return null;
        }
        d.img.color = Color.white;
        d.root.anchoredPosition = home;
        setHp(d, d.hp);
        // A lethal hit waits for the death animation before clearing busy.
        if (d.hp <= 0 && !d.dead)
            yield return die(d);
        d.busy = false;
    }

    /// <summary>
    /// dead is set first so later hits and attacks skip the unit while it falls. The root is hidden
    /// at the end, and reviveUnit reactivates it.
    /// </summary>
    IEnumerator die(Unit d)
    {
        d.dead = true;
        float t = 0f;
        while (t < 0.6f)
        {
            t += Time.deltaTime;
            float k = t / 0.6f;
            // The body tips up to 80 degrees clockwise about the feet while fading to grey.
            d.body.localRotation = Quaternion.Euler(0, 0, -80f * easeOut(k));
            d.img.color = new Color(0.5f, 0.5f, 0.5f, 1f - k);
            yield return null;
        }
        d.root.gameObject.SetActive(false);
    }

    IEnumerator ending(int team)
    {
        // Set first so skip can no longer restart the ending.
        ended = true;
        Transform skipBtn = stage.Find("ButtonBack");
        if (skipBtn != null)
            skipBtn.gameObject.SetActive(false);
        yield return new WaitForSeconds(0.4f);
        // A new dimmed layer holding the banner and result buttons; the skip
        // button is hidden, and the units beneath stay visible.
        endLayer = newRect("EndLayer", stage, new Vector2(720f, 1280f), Vector2.zero);
        endLayer.SetAsLastSibling();
        Image dim = newImage("EndDim", endLayer, null, new Vector2(2000f, 3000f), Vector2.zero);
        dim.raycastTarget = true;   // swallow stray taps on the stage behind
        dim.color = new Color(0, 0, 0, 0.55f);

        Sprite sp = ScrCommon.LoadSprite("Images/newui/banner_victory");
        if (sp != null)
        {
            Image img = newImage("Banner", endLayer, sp, new Vector2(560f, 280f), new Vector2(0, 260f));
            img.preserveAspect = true;
            StartCoroutine(popScale(img.rectTransform, 0.35f, 1.2f));
        }
        // Any winner value other than 1 shows as a team 2 win.
        TextMeshProUGUI t = newText("Win", endLayer, Lang.T(team == 1 ? "Team 1 wins!" : "Team 2 wins!"), fontTitle, 64f, new Vector2(0, 80), team == 1 ? Team1Col : Team2Col);
        t.outlineWidth = 0.3f;
        t.outlineColor = new Color32(255, 255, 255, 255);
        yield return popScale(t.rectTransform, 0.3f, 1.25f);

        Button replayBtn = newButton("ButtonReplay", new Vector2(0, -120), new Vector2(260f, 84f), Lang.T("Replay"), new Color(0.3f, 0.6f, 0.95f), endLayer);
        // Watching again goes through replay and a scene reload.
        replayBtn.onClick.AddListener(delegate { StartCoroutine(ScrCommon.Guarded(this, replay())); });
        Button next = newButton("ButtonNext", new Vector2(0, -230), new Vector2(260f, 84f), Lang.T("Watch next"), new Color(1f, 0.6f, 0.15f), endLayer);
        // Reloading with no parked log makes load fetch a new demo battle.
        next.onClick.AddListener(delegate { SceneManager.LoadScene(gameObject.scene.name); });
        Button home = newButton("ButtonHome", new Vector2(0, -340), new Vector2(260f, 84f), Lang.T("Back"), new Color(0.75f, 0.22f, 0.17f), endLayer);
        home.onClick.AddListener(delegate
        {
            // timeScale is reset before leaving the scene.
            Time.timeScale = 1f;
            SceneManager.LoadScene("SceneMain");
        });
        endLayer.SetAsLastSibling();
    }

    /// <summary>
    /// Fetches a stored battle log through Connect, parks it in the static replayLog and reloads
    /// this scene, so load plays it from the start with fresh state.
    /// </summary>
    IEnumerator replay()
    {
        DataRow row = null;
        yield return Connect.Battle9vs9Log(delegate (DataRow r) { row = r; });
        if (row == null || row["Result"].ToString() != "1")
            yield break;                    // nothing stored, or not a 9vs9 battle
        replayLog = row["BattleLog"].ToString();
        SceneManager.LoadScene(gameObject.scene.name);
    }

    /// <summary>
    /// A linear path bent by a sideways sine bump: at k = 0.5 the point is shifted 30 px to the
    /// right. The movement always ends exactly at b.
    /// </summary>
    IEnumerator move(RectTransform rt, Vector2 a, Vector2 b, float dur, bool easeIn)
    {
        float t = 0;
        while (t < dur)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / dur);
            k = easeIn ? k * k : easeOut(k);
            // slight arc so the trip reads as a step
            rt.anchoredPosition = Vector2.Lerp(a, b, k) + new Vector2(Mathf.Sin(k * Mathf.PI) * 30f, 0f);
            yield return null;
        }
        rt.anchoredPosition = b;
    }

    /// <summary>
    /// Over 0.3 s the body leans up to 20 degrees clockwise and widens up to 12%, peaking at 0.15
    /// s.
    /// </summary>
    IEnumerator swing(Unit a)
    {
        float t = 0;
        while (t < 0.3f)
        {
            t += Time.deltaTime;
            float w = Mathf.Sin(t / 0.3f * Mathf.PI);
            a.body.localRotation = Quaternion.Euler(0, 0, -20f * w);
            a.body.localScale = new Vector3(1f + 0.12f * w, 1f - 0.06f * w, 1f);
            yield return null;
        }
        a.body.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// A pulsing aura behind the caster for 1.4 s: its alpha rises to 0.6 and falls back while its
    /// scale jitters ±15% at 30 rad/s. The caster's body is held enlarged about 8%.
    /// </summary>
    IEnumerator charge(Unit a, Color col)
    {
        Image aura = newImage("Aura", a.root, softDot, new Vector2(a.size * SkillDur, a.size * SkillDur), new Vector2(0f, a.size * 0.45f));
        // Sibling index 0 draws the aura behind the ring and the body.
        aura.transform.SetSiblingIndex(0);
        float t = 0f;
        while (t < 1.4f)
        {
            t += Time.deltaTime;
            float wave = Mathf.Sin(t * 30f);
            aura.color = new Color(col.r, col.g, col.b, 0.6f * Mathf.Sin(Mathf.Clamp01(t / 1.4f) * Mathf.PI));
            aura.rectTransform.localScale = Vector3.one * (1f + 0.15f * wave);
            a.body.localScale = new Vector3(1.08f + 0.03f * wave, 1.08f - 0.03f * wave, 1f);
            yield return null;
        }
        Destroy(aura.gameObject);
        // body scale is owned by the caster's own flow
    }

    /// <summary>
    /// Spawns 14 soft dots near the unit's feet, which rise at 160 px/s and fade over 1.1 s before
    /// they are destroyed. Scaled delta time makes them follow the speed setting.
    /// </summary>
    IEnumerator sparkles(Unit d, Color col)
    {
        List<RectTransform> dots = new List<RectTransform>();
        for (int i = 0; i < 14; i++)
        {
            Image p = newImage("Spark", stage, softDot, Vector2.one * UnityEngine.Random.Range(14f, 30f), d.home + new Vector2(UnityEngine.Random.Range(-60f, 60f), UnityEngine.Random.Range(0f, 40f)));
            p.color = new Color(col.r, col.g, col.b, 0.9f);
            dots.Add(p.rectTransform);
        }
        float t = 0f;
        while (t < 1.1f)
        {
            t += Time.deltaTime;
            foreach (RectTransform rt in dots)
            {
                rt.anchoredPosition += new Vector2(0, 160f * Time.deltaTime);
                rt.GetComponent<Image>().color = new Color(col.r, col.g, col.b, 0.9f * (1f - t / 1.1f));
            }
            yield return null;
        }
        foreach (RectTransform rt in dots)
            Destroy(rt.gameObject);
    }

    /// <summary>
    /// Fades the foot ring from its current alpha to 0.85 (on) or 0 (off) over 0.15 s. Mathf.Lerp
    /// clamps, so the last frame lands exactly on the target.
    /// </summary>
    IEnumerator highlight(Unit u, bool on)
    {
        float t = 0f, from = u.ring.color.a, to = on ? 0.85f : 0f;
        while (t < 0.15f)
        {
            t += Time.deltaTime;
            Color c = u.ring.color;
            c.a = Mathf.Lerp(from, to, t / 0.15f);
            u.ring.color = c;
            yield return null;
        }
    }

    // Tween the camera toward the focus and size.
    IEnumerator zoom(Vector2 focus, float size, float dur)
    {
        if (!UseZoom)
            yield break;
        Vector2 from = camFocus;
        float fromSize = cam.orthographicSize, t = 0f;
        while (t < dur)
        {
            // Real time multiplied by the chosen speed, so hit-stop does not slow the camera but
            // x2 still speeds it up.
            t += Time.unscaledDeltaTime * speed;
            float k = easeOut(Mathf.Clamp01(t / dur));
            camFocus = Vector2.Lerp(from, focus, k);
            cam.orthographicSize = Mathf.Lerp(fromSize, size, k);
            yield return null;
        }
        camFocus = focus;
        cam.orthographicSize = size;
    }

    IEnumerator flashScreen(float dur, Color col)
    {
        float t = 0;
        while (t < dur)
        {
            t += Time.unscaledDeltaTime;
            flash.color = new Color(col.r, col.g, col.b, 0.7f * (1f - t / dur));
            yield return null;
        }
        flash.color = new Color(1, 1, 1, 0);
    }

    /// <summary>
    /// Floating text above the unit: 56 pt when big or 36 pt otherwise, unless a size is given. It
    /// rises 70 px with ease-out, pops from 1.8x scale over the first 15% and fades over the last
    /// 35%. Big popups last 1 s, others 0.75 s.
    /// </summary>
    IEnumerator popup(Unit d, string s, bool big, Color col, Color32 outline, float size = 0, float dy = 0)
    {
        TextMeshProUGUI txt = newText("Dmg", stage, s, fontNum, size > 0 ? size : (big ? 56 : 36), d.home + new Vector2(0, d.size * 0.3f + dy), col);
        txt.outlineWidth = 0.35f;
        txt.outlineColor = outline;
        RectTransform rt = txt.rectTransform;
        Vector2 p0 = rt.anchoredPosition;
        float t = 0, dur = big ? 1f : 0.75f;
        while (t < dur)
        {
            t += Time.deltaTime;
            float k = t / dur;
            rt.anchoredPosition = p0 + new Vector2(0, 70f * easeOut(k));
            rt.localScale = Vector3.one * (k < 0.15f ? Mathf.Lerp(1.8f, 1f, k / 0.15f) : 1f);   // hit pop
            txt.alpha = k > 0.65f ? 1f - (k - 0.65f) / 0.35f : 1f;
            yield return null;
        }
        Destroy(txt.gameObject);
    }

    /// <summary>
    /// Spreads the frames evenly over dur: with 20 frames and dur 1.6 s, t = 0.4 s shows frame 5.
    /// An empty path or an empty frame set plays nothing.
    /// </summary>
    IEnumerator playFrames(string path, Vector2 pos, float size, float dur, bool flip)
    {
        if (string.IsNullOrEmpty(path))
            yield break;
        Sprite[] frames = getFrames(path);
        if (frames == null || frames.Length == 0)
            yield break;
        Image img = newImage("Fx", stage, frames[0], new Vector2(size, size), pos);
        img.preserveAspect = true;
        if (flip)
            img.rectTransform.localScale = new Vector3(-1f, 1f, 1f);   // mirrored horizontally
        float t = 0;
        while (t < dur)
        {
            t += Time.deltaTime;
            img.sprite = frames[Mathf.Clamp((int)(t / dur * frames.Length), 0, frames.Length - 1)];
            yield return null;
        }
        Destroy(img.gameObject);
    }

    // Big pop-in: fast swell to `over`, then settle on 1 (works on an active element).
    IEnumerator popScale(RectTransform rt, float dur, float over)
    {
        // Unscaled time keeps pops at the same pace whatever the speed or hit-stop. The scale goes
        // from 0.2 to over in the first 60%, then back to 1.
        float t = 0;
        while (t < dur)
        {
            t += Time.unscaledDeltaTime;
            float k = t / dur;
            rt.localScale = Vector3.one * (k < 0.6f ? Mathf.Lerp(0.2f, over, k / 0.6f) : Mathf.Lerp(over, 1f, (k - 0.6f) / 0.4f));
            yield return null;
        }
        rt.localScale = Vector3.one;
    }

    /// <summary>
    /// Only the alpha fades; the caller destroys the image.
    /// </summary>
    IEnumerator fade(Image img, float dur)
    {
        float t = 0;
        Color c = img.color;
        while (t < dur)
        {
            t += Time.deltaTime;
            c.a = 1f - t / dur;
            img.color = c;
            yield return null;
        }
    }

    /// <summary>
    /// Fades the text out, then destroys it.
    /// </summary>
    IEnumerator fadeText(TextMeshProUGUI txt, float dur)
    {
        float t = 0;
        while (t < dur)
        {
            t += Time.deltaTime;
            txt.alpha = 1f - t / dur;
            yield return null;
        }
        Destroy(txt.gameObject);
    }

    void playHit(float pitch)
    {
        // A stored "sound" preference of 1 keeps the clip silent.
        if (hitClip == null || PlayerPrefs.GetInt("sound") == 1)
            return;
        // The pitch varies by impact: 1 for basic attacks, 1.2 for beasts and 1.3 for skills.
        audioSrc.pitch = pitch;
        audioSrc.PlayOneShot(hitClip, GameAudio.SoundVolume);
    }

    /* ----------------------------------------------------------- helpers --- */

    void skip()
    {
        // Stops every coroutine on this behaviour, including playback and any running effects,
        // then rebuilds the end state from finalHp. Units alive at the end stand at home at that
        // HP, and units at 0 are hidden.
        if (ended)
            return;
        StopAllCoroutines();
        // Undoes any speed toggle or hit-stop.
        Time.timeScale = 1f;
        shakeAmp = 0f;
        camFocus = camHome;
        cam.orthographicSize = CamSize;
        // Settle every unit on its home and its recorded final HP.
        foreach (Unit u in units)
        {
            u.busy = false;
            u.hp = u.finalHp;
            u.dead = u.finalHp <= 0;
            u.root.gameObject.SetActive(!u.dead);
            u.root.anchoredPosition = u.home;
            u.body.localRotation = Quaternion.identity;
            u.img.color = Color.white;
            setHp(u, u.hp);
        }
        StartCoroutine(ending(winner));
    }

    /// <summary>
    /// Set by ending; once it is true, skip ignores calls.
    /// </summary>
    bool ended;

    /// <summary>
    /// The bar width is 116 px times the HP fraction. The colour is red under 30%, orange up to 60%
    /// and green above, so 250/1000 is red.
    /// </summary>
    void setHp(Unit u, int hp)
    {
        float f = (float)hp / u.maxHp;
        u.hpFill.rectTransform.sizeDelta = new Vector2(116f * f, 8f);
        u.hpFill.color = f < 0.3f ? new Color(0.95f, 0.2f, 0.15f) : (f <= 0.6f ? new Color(1f, 0.6f, 0.1f) : new Color(0.35f, 0.95f, 0.4f));
        u.hpText.text = hp + "/" + u.maxHp;
    }

    /// <summary>
    /// Quadratic ease-out: k = 0.5 gives 0.75.
    /// </summary>
    static float easeOut(float k) { return 1f - (1f - k) * (1f - k); }

    // Frame-sheet FX: the sprite atlas first, then the Resources folder.
    Sprite[] getFrames(string path)
    {
        Sprite[] cached;
        if (frameCache.TryGetValue(path, out cached))
            return cached;
        // The atlas name is the path without "Images/" and with '/' turned into '_', so
        // "Images/battlefx/slash" looks up "battlefx_slash".
        SpriteAtlas atlas = ScrCommon.GetAtlas(path.Substring("Images/".Length).Replace('/', '_'));
        if (atlas != null)
        {
            cached = new Sprite[atlas.spriteCount];
            atlas.GetSprites(cached);
        }
        else
            cached = Resources.LoadAll<Sprite>(path);
        // Frames are ordered by the number after the last underscore, so "slash_10" comes after
        // "slash_9".
        Array.Sort(cached, delegate (Sprite a, Sprite b)
        {
            return frameIndex(a.name) - frameIndex(b.name);
        });
        // An empty result is cached too, so playFrames skips that effect later without searching
        // again.
        frameCache[path] = cached;
        return cached;
    }

    /// <summary>
    /// Sprites from an atlas come back as clones named with "(Clone)", which is removed before the
    /// trailing number is read. A name with no numeric suffix sorts as 0.
    /// </summary>
    static int frameIndex(string n)
    {
        n = n.Replace("(Clone)", "");
        int cut = n.LastIndexOf('_');
        int idx;
        return cut >= 0 && int.TryParse(n.Substring(cut + 1), out idx) ? idx : 0;
    }

    // Tiny procedural radial-glow sprite for aura / ring / sparkles.
    static Sprite makeSoftDot()
    {
        Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32)) / 32f;
                // Alpha is the square of 1 - distance/32: 1 at the centre, 0.25 halfway out, and 0
                // at the edge and in the corners.
                tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d)));
            }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }

    static RectTransform newRect(string name, Transform parent, Vector2 size, Vector2 pos)
    {
        // Passing false to SetParent keeps the layout relative to the parent instead of preserving
        // the world position.
        RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        return rt;
    }

    static Image newImage(string name, Transform parent, Sprite sp, Vector2 size, Vector2 pos)
    {
        Image img = newRect(name, parent, size, pos).gameObject.AddComponent<Image>();
        img.sprite = sp;
        // Decorative images do not take clicks; ending turns this back on for its dim layer.
        img.raycastTarget = false;
        return img;
    }

    static TextMeshProUGUI newText(string name, Transform parent, string s, TMP_FontAsset font, float size, Vector2 pos, Color col)
    {
        // The box is 600 px wide and 1.6 times the font size tall; with no wrapping, longer text
        // overflows it.
        TextMeshProUGUI t = newRect(name, parent, new Vector2(600f, size * SkillDur), pos).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null)
            t.font = font;
        t.text = s;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        t.color = col;
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        return t;
    }
}

/*
 * Shows one of three team formations (A, B, C) as a 3x3 grid of placed characters plus a
 * scrollable list of resting ones, and lets the player drag them between cells and the list. load
 * fills the ninjas list from a stored procedure and calls rebuild, which recreates every view from
 * scratch. The drag handlers only change each entry's cell, then rebuild again before save sends
 * every cell back. The static fields let Open pass the starting team and a close callback into the
 * instance that the additive scene load creates. A saving counter makes closing wait until
 * outstanding saves have returned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

// Team 3x3 编成：3x3 格里放伙伴的忍者（肖像+属性+Lv）。拖影分身到格里互换=下阵/上阵。
// A/B/C 三个编成可切。

public class ScrTeam3x3 : MonoBehaviour
{
    public RectTransform grid;          // 编成面板的 3x3 槽（作布局参考：位置/尺寸）
    public RectTransform contentSub;   // 下阵休息列表（布局参考+排布容器）
    public RectTransform subArea;      // 休息列表可见视窗（用于判拖放）
    public GameObject rootFuelItem;     // 休息卡模板（复用队列项预制体）
    public TMP_Dropdown ddTeam;         // 编成 A/B/C 下拉
    public TMP_FontAsset fontTitle;     // 名字用的大字体（异体字）
    public TMP_FontAsset fontNum;       // LV 数字用的大字体
    public Button btnClose;
    public Button btnInfo;              // 「与忍卡一样」的 ? 按钮 + 说明面板
    public Button btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public Camera ownCamera;            // 追加加载到主场景时用的摄像机（独立加载的则用预制体自带的）
    public GameObject ownEventSystem;   // 同上，追加时停用这个

    /// <summary>
    /// Spacing between cell centres on both axes; cellFeet lays cells out with it and endDrag uses
    /// 1.5 times it as the half-width of the drop area.
    /// </summary>
    const float Cell = 210f;            // 与主场景 Grid 一致
    const float BodySize = 190f;        // 格子内身体立绘的显示尺寸
    const int SubPerRow = 6;            // 休息列表每行卡数

    static readonly string[] Teams = { "A", "B", "C" };
    static readonly Color NameCol = new Color(0.5f, 0.8f, 1f);
    /// <summary>
    /// Set true only by Open, so a scene loaded directly keeps its own camera and event system, and
    /// closing then loads the main scene instead.
    /// </summary>
    static bool additive;                       // 追加加载到主场景时为 true
    static Action<string> closeCallback;        // 关闭后回调（回主场景重读 Team3x3）
    /// <summary>
    /// Cleared in Start after it is read, so a later open without a team does not reuse it.
    /// </summary>
    public static string InitialTeam = "";      // 入口处指定刚编辑的编成

    // 编成槽位：cell 1-9 为上阵格，0 为休息
    class Ninja
    {
        public int slot, cell;
        public int id, ninja, star, lv, ascend, attribute, tier;
        public string img;
        public RectTransform view;   // 拖动的忍具/忍卡父体
        public RectTransform body;   // 格内立绘子体（上阵格才有；让影分身位于身体位置）
        public float phase;          // 待机动画相位
    }
    /// <summary>
    /// Holds every character of the current team, placed or resting; views are rebuilt from these
    /// entries, never the other way round.
    /// </summary>
    readonly List<Ninja> ninjas = new List<Ninja>();
    string team = "A";
    string userName = "";
    int userLv;
    RectTransform dragLayer;
    /// <summary>
    /// Non-null only between beginDrag and endDrag; Update skips this entry so the breathing scale
    /// does not overwrite the 1.1 drag scale.
    /// </summary>
    Ninja dragging;
    Vector2 dragFrom;
    TextMeshProUGUI txtName;
    bool loading;
    int saving;     // >0 时表示有保存还没收到服务器回应
    bool closing;

    // ---------- 入口 ----------

    // 从主场景追加加载编成界面。team 为刚编辑的编成，空则保持当前。
    public static void Open(string team, Action<string> onClose = null)
    {
        // A second call while the scene is loaded is ignored, so the team and callback of the
        // first call stay in effect.
        if (SceneManager.GetSceneByName("SceneTeam3x3").isLoaded) return;
        InitialTeam = team ?? "";
        closeCallback = onClose;
        additive = true;
        SceneManager.LoadScene("SceneTeam3x3", LoadSceneMode.Additive);
    }

    void Awake()
    {
        if (!additive) return;
        // 追加加载：停用预制体自带的摄像机/EventSystem，复用主场景的；Canvas 从调用方摄像机取
        if (ownCamera != null) ownCamera.gameObject.SetActive(false);
        if (ownEventSystem != null) ownEventSystem.SetActive(false);
        var cv = GetComponent<Canvas>();
        cv.worldCamera = ScrCommon.FindCallerCamera(gameObject.scene);
        // A high sorting order keeps this canvas drawn above the main scene's canvases it is
        // layered onto.
        cv.sortingOrder = 400;
        ScrMain.SetBarsVisible(false);
    }

    void close()
    {
        if (saving > 0)    // 等服务器保存完再走，免得马上拿 Team3x3 重读
        {
            // The closing flag keeps repeated close clicks from starting more than one waiting
            // coroutine.
            if (!closing) StartCoroutine(closeAfterSave());
            return;
        }
        doClose();
    }

    IEnumerator closeAfterSave()
    {
        closing = true;
        while (saving > 0) yield return null;
        doClose();
    }

    void doClose()
    {
        // Without additive loading there is no caller to return to, so the main scene is loaded
        // and the callback is not used.
        if (!additive) { SceneManager.LoadScene("SceneMain"); return; }
        additive = false;
        // Callback and team are copied to locals first because unloading destroys this object; the
        // callback runs once unloading completes, or at once if no unload operation comes back.
        var cb = closeCallback;
        closeCallback = null;
        var t = team;
        ScrMain.SetBarsVisible(true);
        var op = SceneManager.UnloadSceneAsync(gameObject.scene);
        if (op != null) op.completed += (_) => { if (cb != null) cb(t); };
        else if (cb != null) cb(t);
    }

    void Start()
    {
        // The grid's parent is the shared coordinate space: cell positions, dragged views and the
        // name label all live in it.
        dragLayer = (RectTransform)grid.parent;
        if (btnClose != null) btnClose.onClick.AddListener(close);
        if (panelInfo != null) panelInfo.SetActive(false);
        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Arrange your 3x3 formation[/h]\n" +
            "[*] Cells [y]1-9[/] count from bottom to top; row [y]1-2-3[/] fights first\n" +
            "[*] Drag between cells to [g]swap[/]\n" +
            "[*] Drag into the list below to [r]rest[/] (no battle)"));
        if (btnInfo != null) btnInfo.onClick.AddListener(() => { if (panelInfo != null) panelInfo.SetActive(true); });
        if (btnCloseInfo != null) btnCloseInfo.onClick.AddListener(() => { if (panelInfo != null) panelInfo.SetActive(false); });
        if (rootFuelItem != null) rootFuelItem.SetActive(false);
        if (ddTeam != null)
        {
            // Options are replaced only when there are not exactly three, and the clamp keeps any
            // selected index inside Teams.
            if (ddTeam.options.Count != 3)
            {
                ddTeam.ClearOptions();
                ddTeam.AddOptions(new List<string>(Teams));
            }
            ddTeam.onValueChanged.AddListener((int i) =>
            {
                StartCoroutine(switchTeam(Teams[Mathf.Clamp(i, 0, 2)]));
            });
        }
        // 用入口给的编成；是合法编成才采用，否则保持默认的 A
        var first = InitialTeam;
        InitialTeam = "";
        // An unknown or empty team leaves team at A, but the first load still queries with the raw
        // value; the team column of the returned rows then overwrites team.
        if (Array.IndexOf(Teams, first) >= 0) team = first;
        StartCoroutine(load(first: true, firstTeam: first));
    }

    // ---------- 数据加载 ----------

    IEnumerator switchTeam(string t)
    {
        team = t;
        // The team change is sent first, and the reload starts only after that call returns.
        yield return Connect.Exec1("EXECUTE dbo.P1SetTeam @Team = '" + t + "'", x => { });
        yield return load();
    }

    IEnumerator load(bool first = false, string firstTeam = "")
    {
        // While a load is in flight, this call returns without reloading.
        if (loading) yield break;
        loading = true;
        DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P3Team3x3 @Team = '" + sql(first ? firstTeam : team) + "'",
            d => dt = d);
        loading = false;
        // A null table keeps the current views; only a returned table clears and refills the list.
        if (dt == null) yield break;
        clear();
        foreach (DataRow r in dt.Rows)
        {
            ninjas.Add(new Ninja
            {
                slot = num(r, "Slot"), cell = num(r, "Cell"), id = num(r, "Id"), ninja = num(r, "Ninja"),
                star = num(r, "Star"), lv = num(r, "Lv"), ascend = num(r, "Ascend"), attribute = num(r, "Attribute"), tier = num(r, "Tier"),
                img = r["Img"].ToString(),
                phase = UnityEngine.Random.value * 6f
            });
            // Every row carries the team and user fields, so the last row's values win; with no
            // rows these keep their old values and the view becomes empty.
            team = r["Team"].ToString().ToUpper();
            userName = r["UserName"].ToString();
            userLv = num(r, "UserLv");
        }
        if (first && ddTeam != null)
            ddTeam.SetValueWithoutNotify(Mathf.Max(0, Array.IndexOf(Teams, team)));
        rebuild();
    }

    static string sql(string s)
    {
        // Doubles single quotes so the value stays one SQL string literal; null becomes empty.
        return s == null ? "" : s.Replace("'", "''");
    }

    static int num(DataRow r, string c)
    {
        int v;
        // A missing column or non-integer text yields 0, which for Cell means resting.
        return r.Table.Columns.Contains(c) && int.TryParse(r[c].ToString(), out v) ? v : 0;
    }

    void clear()
    {
        foreach (var n in ninjas)
            if (n.view != null) Destroy(n.view.gameObject);
        ninjas.Clear();
    }

    // 重排（管理槽简单直建；界面小）
    void rebuild()
    {
        // Views are destroyed and recreated on every call, which also undoes any reparenting and
        // scaling a drag did.
        foreach (var n in ninjas) if (n.view != null) Destroy(n.view.gameObject);   // 先清（休息迁出也一样）
        int rest = 0;
        var grids = new List<Ninja>();
        foreach (var n in ninjas)
        {
            // Resting entries get increasing indexes in list order, and makeHead turns each index
            // into a row and column.
            if (n.cell >= 1 && n.cell <= 9) { makeBody(n); grids.Add(n); }
            else makeHead(n, rest++);
        }
        // 身体按 y 从高到低在 dragLayer 里铺入：下方的身体盖在高处身体之上
        grids.Sort((a, b) => b.view.anchoredPosition.y.CompareTo(a.view.anchoredPosition.y));
        // After sorting by descending y, moving each body to last sibling draws lower bodies over
        // higher ones; for example, cell 2 is drawn over cell 5.
        foreach (var n in grids) n.view.SetAsLastSibling();
        if (contentSub != null)
        {
            // Rows are rounded up: 7 resting cards at 6 per row give 2 rows and a height of 2 *
            // 150 + 30 = 330.
            int lines = Mathf.CeilToInt(rest / (float)SubPerRow);
            contentSub.sizeDelta = new Vector2(contentSub.sizeDelta.x, Mathf.Max(0, lines * 150f + 30));
        }
        nameLabel();
    }

    // 编成槽位中心在 dragLayer 里的位置（与主场景 Grid 一致，X 修正为筑台中心）
    Vector2 cellFeet(int cell)
    {
        // Cells count left to right, bottom to top: cell 1 gives column 0, row 0 and offset (-210,
        // -210) before the fixed vertical shift, while cell 5 sits on the grid centre's x.
        int fc = (cell - 1) % 3, fr = (cell - 1) / 3;
        return grid.anchoredPosition + new Vector2((fc - 1) * Cell, (fr - 1) * Cell - 88.2f);
    }

    // 上阵格：身体在格上（影分身位于身体位置），其上放忍具属性+Lv（拖动组件）
    void makeBody(Ninja n)
    {
        var pos = cellFeet(n.cell);
        RectTransform tile = rect("Ninja" + n.slot, dragLayer, new Vector2(BodySize, BodySize), pos);
        // With a bottom-centre pivot, the position marks the feet, and the breathing scale in
        // Update stretches upward from them.
        tile.pivot = new Vector2(0.5f, 0f);                     // 格位置即脚底（与筑台交界处）
        tile.anchoredPosition = pos;
        // The transparent image still takes pointer hits for the tile, while the body image on top
        // ignores them.
        var bg = tile.gameObject.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0);                   // 忍具区域本身透明，只放身体

        n.body = rect("Body", tile, new Vector2(BodySize, BodySize), Vector2.zero);   // 身体（影分身占据的部分）
        n.body.pivot = new Vector2(0.5f, 0f);
        n.body.anchorMin = n.body.anchorMax = new Vector2(0.5f, 0f);
        n.body.anchoredPosition = Vector2.zero;
        var bi = n.body.gameObject.AddComponent<Image>();
        bi.sprite = ScrCommon.LoadSprite("Images/" + n.img);
        bi.preserveAspect = true;
        bi.raycastTarget = false;

        // The attribute icon and level label sit side by side below the feet, at x +57 and -57
        // from the centre.
        float off = -95f;   // 忍具/Lv 区域的中心（相对身体底部中心；y 更正=向上移）
        var el = image("Element", tile, ScrCommon.LoadAttributeSprite(n.attribute, n.tier), Vector2.one * 56, new Vector2(57, off + 18)); el.preserveAspect = true;
        var lv = text("Lv", tile, Lang.T("Lv.") + n.lv, fontNum, 22, new Vector2(-57, off + 12), Color.white); lv.outlineWidth = 0.3f; lv.outlineColor = new Color32(0, 0, 0, 255);
        n.view = tile;
        addDrag(n);
    }

    // 下阵休息卡：直接复用 rootFuelItem（炼金台道具卡样式），显示头像相框、忍具属性与 Lv
    void makeHead(Ninja n, int index)
    {
        // Without the template or the container, no view is made, so this entry can neither be
        // seen nor dragged.
        if (rootFuelItem == null || contentSub == null) return;
        var go = Instantiate(rootFuelItem, contentSub);
        go.SetActive(true);
        var r = go.GetComponent<RectTransform>();
        var tmpl = rootFuelItem.GetComponent<RectTransform>();
        // Ten units of padding are kept on each side; index 7 lands in column 1, row 1, at x = 10
        // + 1.5 * cellW and 150 below the template's y.
        float cellW = (contentSub.rect.width - 2 * 10) / SubPerRow;
        r.anchoredPosition = new Vector2(10 + cellW * (index % SubPerRow + 0.5f), tmpl.anchoredPosition.y - index / SubPerRow * 150f);
        // 忍术图标：头像相框（缩到 88）+ 星光/铁框
        var icon = go.transform.Find("ImageIcon").GetComponent<Image>();
        // The head portrait comes from the body image path with a head folder inserted after the
        // ninja folder.
        icon.sprite = ScrCommon.LoadSprite("Images/" + n.img.Replace("ninja/", "ninja/head/"));
        UiNinjaCard.Fit(icon, 88, 1f);
        UiCardSparks.ApplyFrame(icon, n.star, n.tier, false, null, true);
        UiCardSparks.HideStars(icon.transform);   // 预制体自带星星子物体，忍术图下不显示
        UiNinjaCard.LvBadge(icon, n.lv, null);
        var el = image("Element", icon.transform, ScrCommon.LoadAttributeSprite(n.attribute, n.tier), Vector2.one * 34, Vector2.zero);
        el.preserveAspect = true;
        el.rectTransform.anchorMin = el.rectTransform.anchorMax = new Vector2(1f, 0f);
        el.rectTransform.anchoredPosition = new Vector2(-12, 12);
        el.transform.SetAsLastSibling();
        var tf = go.transform.Find("TextLv"); if (tf != null) tf.gameObject.SetActive(false);
        ScrCommon.ShowAscendBadge(go.transform.Find("TextAscend"), n.ascend);
        // 炼金台和团队队列不一样，编成管理界面上不要「形」标记
        tf = go.transform.Find("ImageAttribute"); if (tf != null) tf.gameObject.SetActive(false);
        tf = go.transform.Find("ImageTick"); if (tf != null) tf.gameObject.SetActive(false);   // 管理界面用不上
        // Listeners copied from the template are removed, so a resting card reacts only to
        // dragging.
        var btn = go.GetComponent<Button>(); if (btn != null) btn.onClick.RemoveAllListeners();
        n.view = r; n.body = null;
        addDrag(n);
    }

    void addDrag(Ninja n)
    {
        var d = n.view.gameObject.AddComponent<UiDragItem>();
        d.slot = n.slot;
        // Each handler closes over its own entry, so the callbacks know which character moves
        // without a lookup.
        d.onBegin = (it, e) => beginDrag(n, e);
        d.onDrag = (it, e) => moveDrag(e);
        d.onEnd = (it, e) => StartCoroutine(endDrag(e));
    }

    void beginDrag(Ninja n, PointerEventData e)
    {
        dragging = n;
        dragFrom = n.view.anchoredPosition;
        // 拖影分身走（休息卡是整体父体，身体是子体）：脱离 Scroll Rect，放大投影跟手
        n.view.SetParent(dragLayer, true);
        // Resting cards are re-anchored at their centre, so the local pointer point from moveDrag
        // becomes the card centre.
        if (n.body == null) { n.view.anchorMin = n.view.anchorMax = new Vector2(0.5f, 0.5f); n.view.pivot = new Vector2(0.5f, 0.5f); }
        n.view.SetAsLastSibling();
        n.view.localScale = Vector3.one * 1.1f;
        moveDrag(e);
    }

    void moveDrag(PointerEventData e)
    {
        if (dragging == null) return;
        Vector2 local;
        // Bodies are held with their feet 76 units below the pointer, while cards centre on it; a
        // pointer that cannot be mapped into the drag layer leaves the view where it was.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(dragLayer, e.position, e.pressEventCamera, out local))
            // 身体拖动：底部中心在指针下方 76 处跟随
            dragging.view.anchoredPosition = dragging.body != null ? local - new Vector2(0, 76) : local;
    }

    IEnumerator endDrag(PointerEventData e)
    {
        var n = dragging;
        dragging = null;
        if (n == null) yield break;
        // 落点判定：编成面板的 3x3 格 → 对应格子；休息列表可见视窗 → 下阵；其它 → 取消（弹回）
        int target = -1;
        Vector2 p;
        // Drop points are tested in the grid's local space against a 630-unit square centred on
        // it; for example, p = (-250, 0) gives column floor(65 / 210) = 0, row floor(315 / 210) =
        // 1, target 4.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(grid, e.position, e.pressEventCamera, out p)
            && Mathf.Abs(p.x) < Cell * 1.5f && Mathf.Abs(p.y) < Cell * 1.5f)
        {
            int col = Mathf.Clamp(Mathf.FloorToInt((p.x + Cell * 1.5f) / Cell), 0, 2);
            int row = Mathf.Clamp(Mathf.FloorToInt((p.y + Cell * 1.5f) / Cell), 0, 2);
            target = row * 3 + col + 1;
        }
        else if (subArea != null && RectTransformUtility.RectangleContainsScreenPoint(subArea, e.position, e.pressEventCamera))
            target = 0;   // 休息列表
        // A drop outside both areas, or back onto the same cell, only rebuilds, which snaps the
        // view back, and nothing is saved.
        if (target < 0 || target == n.cell) { rebuild(); yield break; }
        if (target > 0)
        {
            // 目标格有人 → 互换（目标转到拖动者原位）
            var other = ninjas.Find(x => x != n && x.cell == target);
            // The occupant takes the dragger's old cell, so a resting character dropped onto an
            // occupied cell sends that occupant to rest.
            if (other != null) other.cell = n.cell;
        }
        n.cell = target;
        rebuild();
        yield return save();
    }

    IEnumerator save()
    {
        saving++;
        int[] arr = new int[10];
        // Cells go out as ten comma-joined values indexed by slot minus one, and a slot with no
        // entry stays 0 and is sent as resting; for example, slots 1 and 3 in cells 5 and 2 give
        // "5,0,2,0,0,0,0,0,0,0".
        foreach (var n in ninjas) if (n.slot >= 1 && n.slot <= 10) arr[n.slot - 1] = n.cell;
        string r = null;
        yield return Connect.Exec1("EXECUTE dbo.P1Team3x3Set @Team = '" + sql(team) + "', @Cells = '" + string.Join(",", arr) + "'", x => r = x);
        saving--;
        // Any reply other than "1" reloads from the server, replacing the local layout the drag
        // just produced.
        if (r != "1") yield return load();   // 槽位数变了等：按服务器重读
    }

    void nameLabel()
    {
        // The label is created and styled once; later calls only refresh its text and move it back
        // on top.
        if (txtName == null)
        {
            txtName = text("PlayerName", dragLayer, "", fontTitle, 24, Vector2.zero, NameCol);
            var m = txtName.fontMaterial;
            txtName.extraPadding = true;
            m.SetFloat(ShaderUtilities.ID_FaceDilate, 0.2f);
            m.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.22f);
            m.SetColor(ShaderUtilities.ID_OutlineColor, new Color32(0, 0, 0, 255));
            m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
            m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0, 0, 0, 0.85f));
            m.SetFloat(ShaderUtilities.ID_UnderlayOffsetX, 0.6f);
            m.SetFloat(ShaderUtilities.ID_UnderlayOffsetY, -0.6f);
        }
        txtName.text = userLv > 0 ? userName + " " + Lang.T("Lv.") + userLv : userName;
        // Placed at a fixed offset from the grid centre in drag-layer coordinates.
        txtName.rectTransform.anchoredPosition = grid.anchoredPosition + new Vector2(0, -1031 + 694);
        txtName.transform.SetAsLastSibling();
    }

    // 格内身体「活了」的微动画（拖动中的项不参与）：缓慢呼吸的拉伸
    void Update()
    {
        float t = Time.time;
        foreach (var n in ninjas)
        {
            if (n.body == null || n == dragging) continue;
            // Each entry's random phase in [0, 6) desyncs the bodies; w runs from -1 to 1, so
            // width spans 0.975 to 1.025 while height moves the opposite way, from 1.035 to 0.965.
            float w = Mathf.Sin(t * 4.2f + n.phase);
            n.body.localScale = new Vector3(1f - 0.025f * w, 1f + 0.035f * w, 1f);   // 收放拉伸的「活」感，底部不动
        }
    }

    // ---------- UI 小工具 ----------

    static RectTransform rect(string name, Transform parent, Vector2 size, Vector2 pos)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var r = go.GetComponent<RectTransform>();
        // Passing false keeps the given local size and position instead of preserving world
        // placement.
        r.SetParent(parent, false);
        r.sizeDelta = size;
        r.anchoredPosition = pos;
        return r;
    }

    static Image image(string name, Transform parent, Sprite sp, Vector2 size, Vector2 pos)
    {
        var img = rect(name, parent, size, pos).gameObject.AddComponent<Image>();
        img.sprite = sp;
        // Decorative images ignore pointer hits, so presses reach the tile or card underneath.
        img.raycastTarget = false;
        return img;
    }

    static TextMeshProUGUI text(string name, Transform parent, string s, TMP_FontAsset font, float size, Vector2 pos, Color col)
    {
        // The box is 400 wide and 1.6 times the font size tall; with wrapping off, longer text
        // runs past it instead of breaking.
        var t = rect(name, parent, new Vector2(400, size * 1.6f), pos).gameObject.AddComponent<TextMeshProUGUI>();
        if (font != null) t.font = font;
        t.text = s;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Midline;
        t.color = col;
        t.raycastTarget = false;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        return t;
    }
}

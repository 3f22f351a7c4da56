/*
 * Shared static helpers for UI screens: number formatting, grid layout math, slot and badge
 * styling, names from the database, sprite loading, and coroutine animations. Sprite lookups go
 * through LoadSprite, which checks an override, then the localized sprite for the path, then a
 * per-path cache, then a folder atlas, then Resources. Guarded and Busy share busyOwner, so only
 * one guarded coroutine runs at a time, and every scene load clears it. The caches and cross-scene
 * fields are reset by resetStatics before the first scene loads. Callers must start the
 * IEnumerator helpers with StartCoroutine, except ShowPanel, which starts PopIn itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.U2D;
using TMPro;

public static class ScrCommon
{
    public const float NoticeLong = 2.0f;   // lỗi, cảnh báo
    public const float NoticeShort = 1.5f;  // thông báo thường

    /// <summary>
    /// Cross-scene values; resetStatics sets them back to these same defaults.
    /// </summary>
    public static int pendingSelectId = 0;
    public static string returnScene = "SceneMain";
    /// <summary>
    /// The MonoBehaviour running the current Guarded coroutine; Busy also requires it to be active
    /// and enabled, so a disabled or destroyed owner no longer blocks.
    /// </summary>
    static MonoBehaviour busyOwner = null;
    /// <summary>
    /// Null results are cached too, so a missing path is not searched in atlases and Resources
    /// again.
    /// </summary>
    static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();
    static readonly Dictionary<string, SpriteAtlas> atlasCache = new Dictionary<string, SpriteAtlas>();

    public static string ShortNumber(long v)
    {
        // Below one million this uses N0 with the current culture's grouping. Above that it floors
        // to one decimal instead of rounding: 1,999,999 gives floor(19.99999)/10 = 1.9, so "1.9M";
        // 3,000,000 gives "3M" because "0.#" drops the zero; 2,500,000,000 gives "2.5B".
        if (v < 1000000) return v.ToString("N0");
        double m = (v >= 1000000000 ? v / 1e9 : v / 1e6);
        return (System.Math.Floor(m * 10) / 10).ToString("0.#", CultureInfo.InvariantCulture) + (v >= 1000000000 ? "B" : "M");
    }

    /// <summary>
    /// Text that does not parse as a long is returned unchanged.
    /// </summary>
    public static string ShortNumber(string raw) { long v; return long.TryParse(raw, out v) ? ShortNumber(v) : raw; }

    // Vị trí ô lưới căn giữa theo số cột
    public static void CenteredGrid(RectTransform content, RectTransform item, int perRow, float gapY, out float x0, out float y0, out float stepX, out float stepY, float scale = 1f)
    {
        float w = item.sizeDelta.x * scale, h = item.sizeDelta.y * scale;
        // The row width left over is split evenly between columns, at least 8. Example: content
        // 600, item 120, perRow 4 gives pad (600-480)/4 = 30, x0 = 15 + 60 = 75 for pivot 0.5,
        // stepX 150, so column centers fall at 75, 225, 375 and 525.
        float pad = Mathf.Max(8f, (content.rect.width - perRow * w) / perRow);
        x0 = pad * 0.5f + w * item.pivot.x;
        // Negative because rows go downward from the top: half a gap plus the part of the item
        // above its pivot.
        y0 = -(gapY * 0.5f + h * (1f - item.pivot.y));
        stepX = w + pad;
        stepY = h + gapY;
    }

    // Màu theo sao (tối đa 6*), chưa có sao thì dùng màu vàng mặc định
    public static Color StarColor(int star)
    {
        // Stars of 0 or below get the default colour; higher stars are capped at 6 before lookup.
        if (star <= 0) return new Color32(242, 199, 107, 242);  // default #F2C76BF2
        return UiRarityGlow.StarColor(Mathf.Min(star, 6));
    }

    // Ảnh nền ô đội hình: khung tròn hoặc bo góc, màu theo sao, đặt ngay dưới ô và căn tâm theo center (mặc định là ô).
    public static Image AddSlot(GameObject cell, int star = 0, RectTransform center = null, float size = 142f, bool circle = false)
    {
        Sprite sp = circle ? UiShapes.Disc() : LoadSprite("Images/newui/bg_round_white");
        GameObject go = new GameObject("ImageSlot", typeof(RectTransform), typeof(Image));
        // The slot is a sibling of the cell, not a child, so it can be drawn behind the cell.
        go.transform.SetParent(cell.transform.parent, false);
        RectTransform crt = (RectTransform)cell.transform, rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = crt.anchorMin;
        rt.sizeDelta = new Vector2(size, size);
        Image img = go.GetComponent<Image>();
        img.sprite = sp;
        img.type = circle ? Image.Type.Simple : Image.Type.Sliced;
        img.pixelsPerUnitMultiplier = 2f;
        img.color = StarColor(star);
        img.raycastTarget = false;
        // lớp Fill tối phía trong, chừa viền 4px màu sao
        GameObject fillGo = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        fillGo.transform.SetParent(go.transform, false);
        RectTransform fill = (RectTransform)fillGo.transform;
        fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
        fill.offsetMin = new Vector2(4f, 4f); fill.offsetMax = new Vector2(-4f, -4f);
        Image fi = fillGo.GetComponent<Image>();
        fi.sprite = sp;
        fi.type = circle ? Image.Type.Simple : Image.Type.Sliced; fi.pixelsPerUnitMultiplier = 2f;
        fi.color = new Color(0.30f, 0.12f, 0.06f, 0.88f);
        fi.raycastTarget = false;
        Vector3[] corners = new Vector3[4];
        (center != null ? center : crt).GetWorldCorners(corners);
        go.transform.position = (corners[0] + corners[2]) * 0.5f;
        // Taking the cell's sibling index puts the slot just before the cell, so it draws
        // underneath it and the cell moves up one index.
        go.transform.SetSiblingIndex(cell.transform.GetSiblingIndex());
        return img;
    }

    // Huy hiệu ô danh sách: đổi ảnh con imgName sang nền bo góc với màu bg
    public static void StyleBadge(Transform cell, string imgName, Color bg)
    {
        Transform t = cell.Find(imgName);
        // A missing child is skipped quietly; the child is assumed to have an Image.
        if (t == null) return;
        Image img = t.GetComponent<Image>();
        img.sprite = LoadSprite("Images/newui/bg_round_white");
        img.type = Image.Type.Sliced;
        img.color = bg;
    }

    // Chữ tự thu nhỏ cho vừa ô, không nhỏ hơn minRatio của cỡ gốc
    public static void ShrinkToFit(TextMeshProUGUI t, float minRatio = 0.65f)
    {
        if (t == null) return;
        // Auto sizing is switched off first so fontSize reads the size that was set, not an
        // auto-sized one. That size becomes the maximum. Example: 30 with ratio 0.65 gives a
        // minimum of 19.5, while 10 gives 6.5, raised to 8.
        t.enableAutoSizing = false;
        float baseSize = t.fontSize;
        t.enableAutoSizing = true;
        t.fontSizeMax = baseSize;
        t.fontSizeMin = Mathf.Max(8f, baseSize * minRatio);
        t.textWrappingMode = TextWrappingModes.Normal;
        t.overflowMode = TextOverflowModes.Truncate;
    }

    // Tên vật phẩm hiển thị: bản dịch qua Lang.Any, không có thì Lang.T
    public static string ItemName(string en)
    {
        // Lang.Any counts as a translation only when its result differs from the input; otherwise
        // Lang.T is used.
        string s = Lang.Any(en);
        return s != en ? s : Lang.T(en);
    }

    public static string WithQty(string name, long qty) { return qty == 1 ? name : name + " x" + qty.ToString("N0"); }  // khác 1 mới hiện x

    // tên row: en gốc qua Lang.Any, bản vi từ cột Name2
    public static string NameOf(DataRow row) { return DbName(row["Name"], row.Table.Columns.Contains("Name2") ? row["Name2"] : null); }

    // DB viết bằng tiếng Anh: có bản dịch thì dùng, không có thì khi bật tiếng Việt lấy cột vi (nếu có giá trị)
    public static string DbName(object en, object viColumn = null)
    {
        // Null and DBNull become "". The vi column is used only when Lang.Any left the name
        // unchanged, Vietnamese is on, and the column holds a non-empty value; in every other case
        // the Lang.Any result is returned.
        string s = en == null || en == System.DBNull.Value ? "" : en.ToString();
        string t = Lang.Any(s);
        return t != s || Lang.IsVietnamese == false || viColumn == null || viColumn == System.DBNull.Value || viColumn.ToString() == "" ? t : viColumn.ToString();
    }

    // đang có tác vụ chạy qua Guarded
    public static bool Busy { get { return busyOwner != null && busyOwner.isActiveAndEnabled; } }

    /// <summary>
    /// Each scene load clears the busy owner, so a guard from the previous scene cannot block the
    /// new one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    static void hookSceneLoaded() { SceneManager.sceneLoaded += (scene, mode) => { busyOwner = null; }; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void resetStatics()
    {
        // Restores every static to its starting state, including UiStoneNav.Origin.
        busyOwner = null;
        spriteCache.Clear();
        atlasCache.Clear();
        pendingSelectId = 0;
        returnScene = "SceneMain";
        UiStoneNav.Origin = "SceneMain";
    }

    // chạy inner khi chưa bận, bỏ qua nếu đang có tác vụ khác
    public static IEnumerator Guarded(MonoBehaviour owner, IEnumerator inner)
    {
        // When busy, inner is never advanced at all.
        if (Busy) yield break;
        busyOwner = owner;
        while (true)
        {
            bool more;
            // The enumerator is advanced by hand because C# does not allow yield return inside a
            // try that has a catch. This way an exception still clears busyOwner before it is
            // rethrown.
            try { more = inner.MoveNext(); }
            catch { busyOwner = null; throw; }
            if (!more) break;
            // Whatever inner yields is passed on to Unity, including nested IEnumerators and wait
            // objects.
            yield return inner.Current;
        }
        busyOwner = null;
    }

    // thứ tự: ảnh thay thế, bản lang, cache, atlas, rồi Resources
    public static Sprite LoadSprite(string path)
    {
        Sprite sp;
        // Override and localized sprites are checked on every call and never cached; only atlas or
        // Resources results, null included, go into spriteCache.
        if (ImageOverride.TryGet(path, out sp)) return sp;
        sp = LangSprite.GetByPath(path);
        if (sp != null) return sp;
        if (spriteCache.TryGetValue(path, out sp)) return sp;
        sp = loadFromAtlas(path);
        if (sp == null) sp = Resources.Load<Sprite>(path);
        spriteCache[path] = sp;
        return sp;
    }

    public static string AttributeKey(int attribute, int tier)
    {
        // Tier 2 and above always map to "7". Tier 1 with attribute 1 to 5 adds "s", so 3 gives
        // "3s". Anything else is the plain number, so attribute 6 at tier 1 gives "6".
        if (tier >= 2) return "7";
        if (tier == 1 && attribute >= 1 && attribute <= 5) return attribute + "s";
        return attribute.ToString();
    }

    public static Sprite LoadAttributeSprite(int attribute, int tier) { return LoadSprite("Images/attribute/" + AttributeKey(attribute, tier)); }

    public static Sprite LoadAttributeSprite(DataRow row)
    {
        int attribute = 0, tier = 0;
        // A value that does not parse leaves 0; a table with no Tier column keeps tier 0.
        int.TryParse(row["Attribute"].ToString(), out attribute);
        if (row.Table.Columns.Contains("Tier")) int.TryParse(row["Tier"].ToString(), out tier);
        return LoadAttributeSprite(attribute, tier);
    }

    public static SpriteAtlas GetAtlas(string folderKey)
    {
        SpriteAtlas atlas;
        // Null atlases are cached too, so a missing atlas is loaded only once.
        if (atlasCache.TryGetValue(folderKey, out atlas)) return atlas;
        atlas = Resources.Load<SpriteAtlas>("Atlases/Atlas_" + folderKey);
        atlasCache[folderKey] = atlas;
        return atlas;
    }

    // "Images/a/b/name" -> atlas "a_b", sprite "name" (hoặc "name_0")
    static Sprite loadFromAtlas(string path)
    {
        // Example: "Images/newui/bg_round_white" gives folder "newui", atlas "Atlases/Atlas_newui"
        // and sprite "bg_round_white". "Images/a/b/x" gives atlas "a_b". "Images/x" has its last
        // slash at index 6, before 7, so it returns null.
        if (path == null || !path.StartsWith("Images/")) return null;
        int slash = path.LastIndexOf('/');
        if (slash < "Images/".Length) return null;
        string folder = path.Substring("Images/".Length, slash - "Images/".Length).Replace('/', '_');
        string file = path.Substring(slash + 1);
        SpriteAtlas atlas = GetAtlas(folder);
        if (atlas == null) return null;
        Sprite sp = atlas.GetSprite(file);
        // The name with "_0" is tried only after the plain name is not found.
        if (sp == null) sp = atlas.GetSprite(file + "_0");
        return sp;
    }

    public static int LvExpPerLevel(int star)
    {
        // Doubles per star from 2: 2→2, 3→4, 4→8, 5→16. Any other value, including 1, 0 and 6,
        // gives 1.
        switch (star)
        {
            case 2: return 2;
            case 3: return 4;
            case 4: return 8;
            case 5: return 16;
            default: return 1;
        }
    }

    // hỏi có/không; không có panel thì coi như đồng ý
    public static void AskYesNo(GameObject panel, string message, Action onYes)
    {
        // With no panel, onYes runs right away. Otherwise the child names are fixed, and old
        // listeners are removed so reopening does not stack handlers from earlier calls.
        if (panel == null) { onYes(); return; }
        Transform p = panel.transform;
        TextMeshProUGUI txt = p.Find("TextUpgradeYesNo").GetComponent<TextMeshProUGUI>();
        Button yes = p.Find("ButtonUpgradeConfirm").GetComponent<Button>();
        Button no = p.Find("ButtonUpgradeReject").GetComponent<Button>();
        txt.text = message;
        yes.onClick.RemoveAllListeners();
        no.onClick.RemoveAllListeners();
        yes.onClick.AddListener(() => { panel.SetActive(false); onYes(); });
        no.onClick.AddListener(() => { panel.SetActive(false); });
        panel.SetActive(true);
    }

    public static IEnumerator Notice(GameObject panel, TextMeshProUGUI txt, string message, float seconds = 2f)
    {
        // Missing references only log a warning; nothing is shown.
        if (panel == null || txt == null)
        {
            Debug.LogWarning("[Notice] " + message + " (panelNotice/txtNotice chua duoc gan)");
            yield break;
        }
        txt.text = message;
        panel.SetActive(true);
        yield return new WaitForSeconds(seconds);
        UiToast toast = panel.GetComponentInChildren<UiToast>(true);
        // The fade runs only if a UiToast exists in the children, inactive ones included, and the
        // panel is still active; the panel is hidden either way.
        if (toast != null && panel.activeInHierarchy) yield return toast.FadeOut();
        panel.SetActive(false);
    }

    public static RectTransform NewRect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        // Centered anchors and pivot make pos an offset from the parent's center.
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>
    /// With the defaults, size is zero and the image ignores raycasts.
    /// </summary>
    public static Image NewImage(string name, Transform parent, Sprite sprite, Color color, Vector2 pos = default(Vector2), Vector2 size = default(Vector2), bool sliced = false, bool raycast = false)
    {
        Image img = NewRect(name, parent, pos, size).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = raycast;
        if (sliced) { img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2f; }
        return img;
    }

    // rung ngang, biên độ giảm dần về 0
    public static IEnumerator Shake(RectTransform rt, float amplitude = 12f, float duration = 0.35f)
    {
        if (rt == null) yield break;
        Vector2 origin = rt.anchoredPosition;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // The amplitude falls linearly to 0 over duration, while sin(elapsed*60) sets the
            // swing; the end position is set back to the origin exactly.
            float damp = 1f - Mathf.Clamp01(elapsed / duration);
            float dx = Mathf.Sin(elapsed * 60f) * amplitude * damp;
            rt.anchoredPosition = origin + new Vector2(dx, 0f);
            yield return null;
        }
        rt.anchoredPosition = origin;
    }

    public static string FormatK(long v)
    {
        // Rounds rather than floors: 1500 gives "1.5K" and 2,000,000 gives "2M"; values below 1000
        // are plain digits.
        if (v >= 1000000) return (v / 1e6f).ToString("0.#", CultureInfo.InvariantCulture) + "M";
        if (v >= 1000) return (v / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + "K";
        return v.ToString();
    }

    // ẩn huy hiệu bậc (chữ và dãy icon)
    public static void ShowAscendBadge(Transform textAscend, int n)
    {
        // Clears the text and hides the AscendIcons child, if each one exists.
        if (textAscend == null) return;
        TextMeshProUGUI txt = textAscend.GetComponent<TextMeshProUGUI>();
        if (txt != null) txt.text = "";
        Transform icons = textAscend.Find("AscendIcons");
        if (icons != null) icons.gameObject.SetActive(false);
    }

    public static void ShowPanel(MonoBehaviour owner, GameObject panel)
    {
        // The owner runs PopIn, so it must be active for the animation to play.
        panel.SetActive(true);
        owner.StartCoroutine(PopIn(panel.transform));
    }

    // camera đang bật của scene hiện hành, không có thì lấy camera depth cao nhất (bỏ scene exclude)
    public static Camera FindCallerCamera(Scene exclude = default)
    {
        Scene active = SceneManager.GetActiveScene();
        Camera best = null;
        foreach (Camera cam in UnityEngine.Object.FindObjectsByType<Camera>())
        {
            // Disabled cameras and those with an empty culling mask are skipped. The default Scene
            // is not valid, so by default no scene is excluded.
            if (!cam.isActiveAndEnabled || cam.cullingMask == 0) continue;
            if (exclude.IsValid() && cam.gameObject.scene == exclude) continue;
            // A camera in the active scene is returned at once; otherwise the highest depth among
            // the rest is kept.
            if (cam.gameObject.scene == active) return cam;
            if (best == null || cam.depth > best.depth) best = cam;
        }
        return best;
    }

    public static void OnTop(GameObject popup, int order = 300)
    {
        // Works only if the popup root has its own Canvas; overrideSorting lets that nested canvas
        // use its own order.
        Canvas canvas = popup.GetComponent<Canvas>();
        if (canvas == null) return;
        canvas.overrideSorting = true;
        canvas.sortingOrder = order;
    }

    // hàng bật ra sau delay: phóng tới 1.06 rồi về 1
    public static IEnumerator PopRow(Transform t, float delay)
    {
        UiPressScale press = t.GetComponent<UiPressScale>();
        // UiPressScale is turned off for the animation and turned back on after it.
        if (press != null) press.enabled = false;
        yield return new WaitForSeconds(delay);
        float elapsed = 0f;
        while (elapsed < 0.25f)
        {
            if (t == null) yield break;
            elapsed += Time.deltaTime;
            float k = Mathf.Clamp01(elapsed / 0.25f);
            // The first 70% of 0.25 s grows from 0 to 1.06 and the rest settles back to 1.
            // Example: k = 0.35 gives 0.53.
            float s = k < 0.7f ? Mathf.Lerp(0f, 1.06f, k / 0.7f) : Mathf.Lerp(1.06f, 1f, (k - 0.7f) / 0.3f);
            t.localScale = new Vector3(s, s, 1f);
            yield return null;
        }
        if (t != null) t.localScale = Vector3.one;
        if (press != null) press.enabled = true;
    }

    // phóng 0 -> 1.15 trong 0.2s rồi về 1 trong 0.1s
    public static IEnumerator PopIn(Transform t)
    {
        // Starts from zero scale; t must not be null.
        t.localScale = Vector3.zero;
        float dur = 0.2f, elapsed = 0f;
        while (elapsed < dur)
        {
            elapsed += Time.deltaTime;
            float s = Mathf.Lerp(0f, 1.15f, Mathf.Clamp01(elapsed / dur));
            t.localScale = new Vector3(s, s, 1f);
            yield return null;
        }
        dur = 0.1f; elapsed = 0f;
        while (elapsed < dur)
        {
            elapsed += Time.deltaTime;
            float s = Mathf.Lerp(1.15f, 1f, Mathf.Clamp01(elapsed / dur));
            t.localScale = new Vector3(s, s, 1f);
            yield return null;
        }
        t.localScale = Vector3.one;
    }

    // lần lượt khoe từng vật phẩm (icon + nhãn)
    public static IEnumerator PlayRevealItems(GameObject panelReveal, List<KeyValuePair<Sprite, string>> items, UiHalo.Style halo = UiHalo.Style.Burst)
    {
        if (panelReveal == null || items == null) yield break;
        Image bg = panelReveal.GetComponent<Image>();
        Image icon = panelReveal.transform.Find("ImageRevealIcon").GetComponent<Image>();
        TextMeshProUGUI label = panelReveal.transform.Find("TextRevealLabel").GetComponent<TextMeshProUGUI>();
        foreach (KeyValuePair<Sprite, string> it in items)
        {
            // Items play one after another; an item with a null sprite hides the icon, which is
            // turned back on at the end.
            icon.enabled = it.Key != null;
            yield return PlayReveal(panelReveal, bg, icon, label, it.Key, it.Value, 1.2f, halo);
        }
        icon.enabled = true;
    }

    // dùng lại vầng sáng có sẵn, chưa có thì tạo mới quanh icon
    static void showHalo(GameObject panelReveal, Image imgBg, Image imgIcon, UiHalo.Style style)
    {
        Transform holder = panelReveal.transform.Find("Halo");
        // An existing UiHalo under "Halo" is reused with the new style. Otherwise one is created
        // at the icon's position, sized the larger of 300 and 1.7 times the icon's longer side; a
        // 250x200 icon gives 425.
        UiHalo h = holder != null ? holder.GetComponentInChildren<UiHalo>(true) : null;
        if (h != null) { h.SetStyle(style); return; }
        RectTransform irt = (RectTransform)imgIcon.transform;
        h = UiHalo.Add(panelReveal.transform, style, irt.anchoredPosition, Mathf.Max(300f, Mathf.Max(irt.rect.width, irt.rect.height) * 1.7f), 0.9f);
        h.follow = imgBg;
        // Taking the icon's sibling index puts the halo just behind the icon.
        h.Box.SetSiblingIndex(imgIcon.transform.GetSiblingIndex());
    }

    public static IEnumerator PlayReveal(GameObject panelReveal, Image imgBg, Image imgIcon, TextMeshProUGUI txtLabel, Sprite icon, string label, float holdSeconds = 1.2f, UiHalo.Style halo = UiHalo.Style.Burst)
    {
        panelReveal.SetActive(true);
        showHalo(panelReveal, imgBg, imgIcon, halo);
        if (txtLabel != null) txtLabel.text = label;
        if (icon != null) imgIcon.sprite = icon;

        Color cBg = imgBg.color;
        // The background's alpha as set in the scene is the fade target.
        float targetAlpha = cBg.a;
        cBg.a = 0f;
        imgBg.color = cBg;
        Transform t = imgIcon.transform;
        t.localScale = Vector3.zero;

        // nền hiện dần, icon phóng tới 1.15
        float dur = 0.25f, elapsed = 0f;
        while (elapsed < dur)
        {
            elapsed += Time.deltaTime;
            float k = Mathf.Clamp01(elapsed / dur);
            float s = Mathf.Lerp(0f, 1.15f, k);
            t.localScale = new Vector3(s, s, 1f);
            cBg.a = Mathf.Lerp(0f, targetAlpha, k);
            imgBg.color = cBg;
            yield return null;
        }
        // icon về cỡ thật
        dur = 0.1f; elapsed = 0f;
        while (elapsed < dur)
        {
            elapsed += Time.deltaTime;
            float s = Mathf.Lerp(1.15f, 1f, Mathf.Clamp01(elapsed / dur));
            t.localScale = new Vector3(s, s, 1f);
            yield return null;
        }
        t.localScale = Vector3.one;

        yield return new WaitForSeconds(holdSeconds);

        // nền mờ dần rồi tắt panel
        dur = 0.25f; elapsed = 0f;
        while (elapsed < dur)
        {
            elapsed += Time.deltaTime;
            cBg.a = Mathf.Lerp(targetAlpha, 0f, Mathf.Clamp01(elapsed / dur));
            imgBg.color = cBg;
            yield return null;
        }
        // The alpha is restored after the fade-out so the next call reads the same target;
        // otherwise a later reveal would fade to 0.
        cBg.a = targetAlpha;
        imgBg.color = cBg;
        panelReveal.SetActive(false);
    }
}

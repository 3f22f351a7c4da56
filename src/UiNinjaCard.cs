/*
 * Static layout helpers for a card-style icon UI: they size and place icons, name labels, star
 * rows, frames and a level badge, and they animate sparkle images that circle the frame. Callers
 * pass one of the three card widths (CardL, CardM or CardS), and StarSize and StarStep interpolate
 * between those widths. Generated and loaded assets are cached in static fields on first success
 * and reused after that. The level badge is drawn as a text label when the text path is enabled
 * and its font assets are found, and otherwise as digit sprites placed side by side. Focus and
 * slide scroll a horizontal list with a coroutine, and Focus stops the previous slide before
 * starting a new one.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class UiNinjaCard
{
    /// <summary>
    /// Cached result of Glow(); it is built on the first call and returned on every later call.
    /// </summary>
    static Sprite glowSprite;

    // ── カード寸法（3種類。呼び出し側はこの定数を Apply に渡す） ──
    public const float CardL = 196;  // ピン留め領域
    public const float CardM = 120;  // 装備スロット
    public const float CardS = 88;   // 所持タブ C1

    // キラキラ1周分の秒数
    const float SparkLapSeconds = 1.6f;
    /// <summary>
    /// Phase delay between successive sparks in a group, as a fraction of one lap; with a 1.6 s lap
    /// this is about 0.088 s.
    /// </summary>
    const float SparkGap = 0.055f;
    /// <summary>
    /// The frame and head are both centred at y = 14, so the 12 px difference leaves a 6 px frame
    /// border on each side.
    /// </summary>
    const float FrameSize = 148, HeadSize = 136;
    public const float StripScale = 0.8108108f;
    public const float StripSpacing = 139.45946f;

    public static void Fit(Image icon, float size, float parentScale = 1)
    {
        // The target size is divided by the parent's scale so the icon still appears `size` pixels
        // on screen. For example, size 120 under a 0.5 scale gives 240; the 0.01 floor stops a
        // zero scale from dividing by zero.
        float px = size / Mathf.Max(0.01f, parentScale);
        icon.rectTransform.sizeDelta = new Vector2(px, px);
    }

    // 子アイコン用スロットを、親アイコンの左端中央に置く
    public static void PlaceElement(RectTransform el, Image icon)
    {
        var rc = icon.rectTransform;
        // The slot is 30% of the icon width. The x offset moves from the icon's pivot to its
        // centre and then half a width left, so for a 120 px icon with a centred pivot the 36 px
        // slot is centred at x − 60.
        float size = rc.rect.width * 0.3f;
        el.anchorMin = rc.anchorMin; el.anchorMax = rc.anchorMax;
        el.pivot = new Vector2(0.5f, 0.5f);
        el.sizeDelta = new Vector2(size, size);
        el.anchoredPosition = rc.anchoredPosition
            + new Vector2(-rc.rect.width * 0.5f + (0.5f - rc.pivot.x) * rc.rect.width,
                          (0.5f - rc.pivot.y) * rc.rect.height);
        // Moves the slot to the end of the sibling list so it draws on top of the icon.
        el.SetAsLastSibling();
    }


    // ── アイコン下の表示名枠 ──
    public static void PlaceNameBelow(RectTransform name, Image icon, float gap = 6)
    {
        var rc = icon.rectTransform; // 座標は常に親空間
        // For a 120 px icon the label is at least 150 px wide, and a wider existing label is kept.
        float width = Mathf.Max(name.rect.width, rc.rect.width * 1.25f); // アイコンより広く取る
        float height = name.rect.height;                                // 高さは触らない
        name.pivot = new Vector2(0.5f, 1);
        // 子として入っていればアンカー0.5で、そうでなければアイコンと同じアンカーで下に置く
        if (name.parent == rc)
        {
            // The label is a child of the icon here: it is anchored to the icon's bottom centre
            // with a top pivot, so its top edge sits `gap` below the icon.
            name.anchorMin = name.anchorMax = new Vector2(0.5f, 0);
            name.anchoredPosition = new Vector2(0, -gap);
        }
        else
        {
            name.anchorMin = rc.anchorMin; name.anchorMax = rc.anchorMax;
            // p is the icon's centre in parent space, whatever the icon's pivot; half the height
            // plus the gap is then subtracted to reach just below its bottom edge.
            var p = rc.anchoredPosition + new Vector2((0.5f - rc.pivot.x) * rc.rect.width, (0.5f - rc.pivot.y) * rc.rect.height);
            name.anchoredPosition = new Vector2(p.x, p.y - rc.rect.height * 0.5f - gap);
        }
        name.sizeDelta = new Vector2(width, height);
        var tmp = name.GetComponent<TextMeshProUGUI>();
        if (tmp != null)
        {
            tmp.verticalAlignment = VerticalAlignmentOptions.Top; // 上詰め
            // Only the top margin is cleared, so with top alignment the text starts right at the
            // label's upper edge.
            tmp.margin = new Vector4(tmp.margin.x, 0, tmp.margin.z, tmp.margin.w);
        }
    }

    // Canvas ルートに対する見た目の縮尺
    public static float ScaleInCanvas(Transform t)
    {
        var cv = t.GetComponentInParent<Canvas>();
        // Without a parent Canvas the root scale counts as 1. Only x is used, so uniform scaling
        // is assumed; for example, a root at 2 and t at 1 gives 0.5.
        float root = cv != null ? cv.rootCanvas.transform.lossyScale.x : 1;
        return t.lossyScale.x / Mathf.Max(0.0001f, root);
    }

    /// <summary>
    /// Piecewise linear in the card width, for example 158 → Lerp(20, 26, 38/76) = 23. Widths
    /// outside 88–196 are clamped by Lerp, so 60 gives 15.
    /// </summary>
    public static float StarSize(float w) // 装備スロット120→20px / 所持88→15px / ピン196→26px
        => w > CardM ? Mathf.Lerp(20, 26, (w - CardM) / (CardL - CardM)) : Mathf.Lerp(15, 20, (w - CardS) / (CardM - CardS));


    /// <summary>
    /// Spreads n stars over 72% of the width, but never farther apart than 0.92 × size. With w 148,
    /// size 24.67 and n 5: (106.56 − 24.67)/4 = 20.47, which is below 22.69, so 20.47 is used.
    /// </summary>
    public static float StarStep(float w, float size, int n)
        => Mathf.Min(size * 0.92f, n > 1 ? (w * 0.72f - size) / (n - 1) : size);

    // キラキラの周回位置（0〜1）。i 番目ほど SparkGap ずつ遅れる
    public static float SparkFrac(int i) => Mathf.Repeat(Time.unscaledTime / SparkLapSeconds - i * SparkGap, 1);

    /// <summary>
    /// Tier is clamped to 0–2 and star to 1–6, so out-of-range values still map to an existing
    /// sprite path.
    /// </summary>
    public static Sprite FrameSprite(int star, int tier)
        => ScrCommon.LoadSprite("Images/frame/card_" + Mathf.Clamp(tier, 0, 2) + "_" + Mathf.Clamp(star, 1, 6));
    // ★1〜3でランクなしのカードは無地の枠
    public static bool Plain(int star, int tier) => star >= 1 && star <= 3 && tier <= 0;

    // 星数とランクに応じた枠（Frame 148px / Head 136px）
    public static void Frame(Image frame, Image head, int star, int tier)
    {
        // Star values below 1 take the sprite branch with tier forced to 0 and a grey, translucent
        // tint, because Plain() is false for them.
        bool known = star >= 1;
        int clampedTier = Mathf.Clamp(tier, 0, 2);
        bool plain = Plain(star, tier);
        if (plain)
        {
            UiCardSparks.PlainFrame(frame, UiRarityGlow.StarColor(star));
        }
        else
        {
            frame.sprite = FrameSprite(star, known ? clampedTier : 0);
            frame.type = Image.Type.Simple;
            frame.color = known ? new Color(1, 1, 1, 0.88f) : new Color(0.7f, 0.7f, 0.7f, 0.8f);
        }

        // The shade is applied on both branches, passing whether the frame is plain.
        UiCardSparks.PlainShade(head.transform, plain);
        frame.preserveAspect = false;
        var rcFrame = (RectTransform)frame.transform;
        rcFrame.sizeDelta = new Vector2(FrameSize, FrameSize);
        rcFrame.anchoredPosition = new Vector2(0, 14f);
        var rcHead = (RectTransform)head.transform;
        rcHead.sizeDelta = new Vector2(HeadSize, HeadSize);
        rcHead.anchoredPosition = new Vector2(0, 14f);
    }

    // キラキラの色。ランクがあれば橙、なければ星数に応じて淡い黄色から濃い黄色へ
    public static Color SparkColor(int star, int tier)
    {
        // Tier overrides star count, so any tier of 2 or more gets the same orange whatever the
        // stars.
        if (tier >= 2) return new Color(1f, 0.70f, 0.20f);
        if (tier == 1) return new Color(1f, 0.76f, 0.25f);
        // Star 1 gives t = 0 (pale yellow) and star 6 gives t = 1 (deeper yellow).
        float t = (Mathf.Clamp(star, 1, 6) - 1) / 5f;
        return Color.Lerp(new Color(1f, 0.95f, 0.7f), new Color(1f, 0.82f, 0.3f), t);
    }

    // 強さ → サイズ・枚数・輝度に共通の値
    public static float SparkPower(int star, int tier) => Mathf.Clamp(star, 1, 6) + Mathf.Clamp(tier, 0, 2) * 2;
    // 枚数
    public static int SparkCount(int star, int tier) => Mathf.Clamp(star - 2, 1, 4) + Mathf.Clamp(tier, 0, 2);
    /// <summary>
    /// Example: star 5 and tier 1 give power 7, so the size multiplier is 1.25, the unselected
    /// alpha is 0.925 and the count is 3 + 1 = 4 sparks.
    /// </summary>
    public static float SparkSizeMul(float p) => 0.9f + 0.05f * p;                 // 太さ
    public static float SparkAlpha(float p, bool sel) => sel ? 1f : 0.75f + 0.025f * p; // ピン留め=1.0 / それ以外は強さに応じて

    // キラキラの中心に重ねる核の大きさと濃さ
    public static void SparkCoreFx(Image spark, float p, float alpha)
    {
        var core = SparkCore(spark);
        core.rectTransform.sizeDelta = spark.rectTransform.sizeDelta * 0.5f;
        // The core is invisible at power 2 or less and reaches full strength, the spark's own
        // alpha, at power 8; at power 7 it gets 5/6 of that alpha.
        core.color = new Color(1f, 0.97f, 0.85f, Mathf.Clamp01((p - 2) / 6f) * alpha);
    }

    // 星の列。n 0 で非表示
    public static void Stars(Transform root, int n, int tier = 0)
    {
        if (root == null) return;
        // 旧星画像は非表示
        for (int i = 0; i < 5; i++)
        {
            // Hides the legacy star children ImageCardStar1 to ImageCardStar5 if they exist, so
            // only the new row is visible.
            var oldStar = root.Find("ImageCardStar" + (i + 1));
            if (oldStar != null) oldStar.gameObject.SetActive(false);
        }
        var rc = (RectTransform)root;
        rc.sizeDelta = Vector2.zero;
        rc.anchoredPosition = new Vector2(0, -32);
        // sz = 20 / 0.8108108 ≈ 24.67, and the step uses the 148 px frame width with n clamped to
        // 0–6.
        float sz = StarSize(CardM) / StripScale;
        UiCardSparks.StarRow(root, n, tier, sz, StarStep(FrameSize, sz, Mathf.Clamp(n, 0, 6)));
    }
    /// <summary>
    /// Digit sprites 0–9, cached only after all ten load.
    /// </summary>
    static Sprite[] lvDigits;

    // ── レベルバッジ ──
    const float MinBadgeIcon = 70; // 装備スロット（120）以上；4列一覧（88以下）は小さい
    /// <summary>
    /// The digit row may fill up to 56% of the badge size in whichever of width or height runs out
    /// first; 38 is the assumed digit height.
    /// </summary>
    const float LvDigitFit = 0.56f, DigitH = 38; // 桁数字：badge の 56% / 数字画像の高さ 38
    static Sprite[] getLvDigits()
    {
        // A missing file returns null without caching, so loading is retried on the next call.
        if (lvDigits != null && lvDigits[0] != null) return lvDigits;
        var arr = new Sprite[10];
        for (int d = 0; d < 10; d++)
        {
            arr[d] = ScrCommon.LoadSprite("Images/frame/lvnum_" + d);
            if (arr[d] == null) return null; // 画像未生成
        }
        lvDigits = arr;
        return lvDigits;
    }

    static TMP_FontAsset lvFont;
    static Material lvFontMat;
    /// <summary>
    /// With this false, lvText always hides any LvText child and returns false, so callers draw
    /// sprite digits.
    /// </summary>
    static readonly bool UseLvText = false; // レベル表示を TMP 文字にするか（false なら数字画像）
    static bool getLvFont()
    {
        if (lvFont == null)
        {
            // Searches every loaded object by exact name; once both are found, later calls skip
            // the search.
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f.name == "Montserrat SDF") { lvFont = f; break; }
        }
        if (lvFontMat == null)
        {
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m.name == "Montserrat SDF - Outline") { lvFontMat = m; break; }
        }
        // True only when both the font and the outline material were found.
        return lvFont != null && lvFontMat != null;
    }

    public static bool NumFont(out TMP_FontAsset font, out Material mat)
    {
        bool ok = getLvFont();
        font = lvFont; mat = lvFontMat;
        return ok;
    }

    // 'LvText' を用意して文字を書く。使えなければ非表示にして false
    static bool lvText(Transform badge, string s, float size)
    {
        var t = badge.Find("LvText");
        if (!UseLvText || !getLvFont())
        {
            if (t != null) t.gameObject.SetActive(false);
            return false; // sprite フォールバック
        }
        TextMeshProUGUI tm;
        if (t == null)
        {
            // The label is created once and reused by Find on later calls, so repeated calls do
            // not add extra children.
            var go = new GameObject("LvText", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(badge, false);
            tm = go.GetComponent<TextMeshProUGUI>();
            tm.color = Color.white;
            tm.alignment = TextAlignmentOptions.Center;
            tm.textWrappingMode = TextWrappingModes.NoWrap;
            tm.enableAutoSizing = true; tm.characterSpacing = -4;
            tm.raycastTarget = false;
        }
        else { tm = t.GetComponent<TextMeshProUGUI>(); t.gameObject.SetActive(true); }
        if (tm.font != lvFont) tm.font = lvFont;
        if (tm.fontSharedMaterial != lvFontMat) tm.fontSharedMaterial = lvFontMat;
        var rt = tm.rectTransform;
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        // For a 46 px badge the label box is 30.36 × 23 and auto-size works between 13.8 and
        // 28.52.
        rt.sizeDelta = new Vector2(size * 0.66f, size * 0.5f);
        tm.fontSizeMax = size * 0.62f; tm.fontSizeMin = size * 0.30f;
        tm.text = s;
        tm.transform.SetAsLastSibling(); // 背景画像の前
        return true;
    }

    // アイコンにレベルバッジを付ける
    // host = バッジの親、null は icon 自身。host が別ならアイコンの右上に合わせる
    public static void LvBadge(Image icon, int lv, Image host = null)
    {
        var root = host != null ? host.transform : icon.transform;
        var t = root.Find("LvBadge");
        float size = ((RectTransform)icon.transform).rect.width;
        // A negative level or an icon narrower than 70 px hides the badge; a missing badge sprite
        // hides it as well.
        bool show = lv >= 0 && size >= MinBadgeIcon;
        var digits = show ? getLvDigits() : null;
        var badgeSpr = show ? ScrCommon.LoadSprite("Images/frame/lv_badge") : null;
        if (badgeSpr == null) { if (t != null) t.gameObject.SetActive(false); return; }

        // For a 120 px icon, 120 × 0.32 = 38.4; a 70 px icon gives 22.4, clamped up to 28, and 200
        // px gives 64, clamped down to 46.
        float px = Mathf.Clamp(size * 0.32f, 28f, 46f);          // badge の大きさ
        if (t == null)
        {
            var go = new GameObject("LvBadge", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            var rt0 = (RectTransform)go.transform;
            rt0.anchorMax = rt0.anchorMin = new Vector2(1, 1);  // 右上基準
            rt0.pivot = new Vector2(0.5f, 0.5f);
            go.GetComponent<Image>().raycastTarget = false;
            t = go.transform;
        }
        t.gameObject.SetActive(true);
        t.SetAsLastSibling(); // icon(＆枠) の上
        var rt = (RectTransform)t;
        rt.sizeDelta = new Vector2(px, px);

        {
            var r = (RectTransform)icon.transform;
            var anchor = new Vector2(-px * 0.3f, -px * 0.3f);                 // 右上から少し内側へ
            // As a child of the icon, the anchor already sits at its top-right corner. Under a
            // separate host, the icon's corner is converted to world space instead, so the badge
            // follows the icon whatever the host's layout.
            if (root == icon.transform) rt.anchoredPosition = anchor;
            else rt.position = r.TransformPoint(new Vector3(r.rect.xMax + anchor.x, r.rect.yMax + anchor.y, 0));
        }

        t.GetComponent<Image>().sprite = badgeSpr;

        string str = lv.ToString();
        bool done = lvText(t, str, px);                       // TMP: Montserrat SDF + Outline
        if (!done && digits == null) return;
        // sprite: 数字画像を並べ、1px ずつ重ねる
        float wlv = -1f * (str.Length - 1);
        if (!done) for (int k = 0; k < str.Length; k++) wlv += digits[str[k] - '0'].rect.width;
        float s = done ? 0 : Mathf.Min(LvDigitFit * px / wlv, LvDigitFit * px / DigitH); // 幅・高さのどちらか先に当たる方に合わせる
        float x = -wlv * s * 0.5f; // 中央揃えの左端

        // Three slots D0–D2, so only the first three characters are laid out. Slots not needed are
        // deactivated, or never created if missing.
        for (int i = 0; i < 3; i++)
        {
            var d = t.Find("D" + i);
            bool use = !done && i < str.Length;               // sprite フォールバックのときだけ使う
            if (d == null) { if (!use) continue; var go = new GameObject("D" + i, typeof(RectTransform), typeof(Image)); go.transform.SetParent(t, false); go.GetComponent<Image>().raycastTarget = false; d = go.transform; }
            d.gameObject.SetActive(use);
            if (use)
            {
                var spr = digits[str[i] - '0'];
                var im = d.GetComponent<Image>();
                im.sprite = spr;
                var trt = (RectTransform)im.transform;
                trt.sizeDelta = new Vector2(spr.rect.width * s, spr.rect.height * s);
                // Besides centring each digit in its slot, the row is nudged 2% of the badge left
                // and 5% up.
                trt.anchoredPosition = new Vector2(x + trt.sizeDelta.x * 0.5f - px * 0.02f, px * 0.05f);
                x += trt.sizeDelta.x - 1f * s; // 次の数字（1px 重ねる）
            }
        }
    }

    // ── レベル表示：Lv 数字画像 ──
    // Card.prefab: ImageCardLv1〜3（左から各桁） / ImageCardLvBg（背景）
    public static void Lv(Transform root, int lv, Sprite[] digits)
    {
        if (root == null) return;
        string str = lv.ToString();
        // The badge size is fixed at 46 here; a negative level hides the whole root.
        bool done = lv >= 0 && lvText(root, str, 46f); // TMP: Montserrat SDF + Outline
        bool show = lv >= 0 && (done || (digits != null && digits.Length >= 10 && digits[0] != null));
        root.gameObject.SetActive(show);
        if (!show) return;
        // sprite: 数字画像を並べ、1px ずつ重ねる
        float wlv = -1f * (str.Length - 1);
        if (!done) for (int k = 0; k < str.Length; k++) wlv += digits[str[k] - '0'].rect.width;
        // 25.76 is 0.56 × 46 and 0.6778948 is 25.76/38, which is the same fit rule as LvBadge with
        // px fixed at 46.
        float s = done ? 0 : Mathf.Min(25.76f / wlv, 0.6778948f);
        root.GetComponent<RectTransform>().anchoredPosition = new Vector2(64, 77);
        // This expects the Card prefab's ImageCardLvBg and ImageCardLv1–3 children to exist under
        // root.
        var bg = root.Find("ImageCardLvBg").GetComponent<Image>();
        bg.sprite = ScrCommon.LoadSprite("Images/frame/lv_badge");
        ((RectTransform)bg.transform).sizeDelta = new Vector2(46, 46);
        bg.gameObject.SetActive(bg.sprite != null);
        float x = -wlv * s * 0.5f;
        for (int i = 0; i < 3; i++)
        {
            var d = root.Find("ImageCardLv" + (i + 1));
            bool use = !done && i < str.Length;                      // sprite フォールバックのときだけ使う
            d.gameObject.SetActive(use);
            if (use)
            {
                var spr = digits[str[i] - '0'];
                var im = d.GetComponent<Image>();
                im.sprite = spr;
                var rt = (RectTransform)im.transform;
                rt.localScale = Vector3.one;
                rt.sizeDelta = new Vector2(spr.rect.width * s, spr.rect.height * s);
                rt.anchoredPosition = new Vector2(x + rt.sizeDelta.x * 0.5f, 0);
                x += rt.sizeDelta.x - 1f * s; // 次の数字（1px 重ねる）
            }
        }
    }

    // ── キラキラ ──
    // Glow() は中心から外へ薄くなる円形の光スプライト（生成は1回だけ）
    public static Sprite Glow()
    {
        if (glowSprite != null) return glowSprite;
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false); tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Maps each pixel centre into −1..1, so alpha is 1 minus the distance from the
                // centre: about 0.93 after the 1.6 power next to the centre, and 0 at the corners
                // and outside the inscribed circle.
                float fx = (x + 0.5f) / 32f * 2 - 1, fy = (y + 0.5f) / 32f * 2 - 1;
                float a = Mathf.Clamp01(1f - Mathf.Sqrt(fx * fx + fy * fy));
                tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(a, 1.6f)));
            }
        tex.Apply();
        glowSprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        return glowSprite;
    }

    public static Image SparkCore(Image spark)  // キラキラの核（Core）を取得、無ければ作る
    {
        // The core is created once per spark and found by name after that; it always uses the
        // shared Glow sprite.
        var t = spark.transform.Find("Core");
        if (t == null)
        {
            var go = new GameObject("Core", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(spark.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            var img = go.GetComponent<Image>();
            img.sprite = Glow();
            img.raycastTarget = false;
            t = go.transform;
        }
        return t.GetComponent<Image>();
    }

    // 半辺 h の正方形の周上で、左上から時計回りに距離 d 進んだ位置
    static Vector2 perimeterPoint(float d, float h)
    {
        // e is one side length, so the full lap is 8h. Example with h 72: d 200 passes the 144 px
        // top edge, and the remaining 56 gives (72, 16) on the right edge.
        float e = h * 2;
        if (d < e) return new Vector2(-h + d, h);
        d -= e;
        if (d < e) return new Vector2(h, h - d);
        d -= e;
        if (d < e) return new Vector2(h - d, -h);
        d -= e;
        return new Vector2(-h, -h + d);
    }

    public static void AnimateSparks(Image[][] sparks, Color[] colors, float[] power, int selectedSlot)
    {
        var center = new Vector2(0, 14f); // 枠の中心
        // Index 0 of sparks, colors and power is never animated; each group is skipped when its
        // first spark is inactive.
        for (int slot = 1; slot < sparks.Length; slot++)
        {
            var group = sparks[slot];
            if (group == null || !group[0].gameObject.activeInHierarchy) continue;
            bool selected = slot == selectedSlot;
            float p = power[slot];
            float baseSize = (selected ? 44 : 34) * 1.3f * SparkSizeMul(p);
            for (int i = 0; i < group.Length; i++)
            {
                // Multiplying the 0–1 lap fraction by 576 turns it into a distance along the 144
                // px square, which matches h = 72 below.
                float dist = SparkFrac(i) * 72f * 8f; // 周長 8*72
                var rt = group[i].rectTransform;
                rt.anchoredPosition = center + perimeterPoint(dist, 72f);
                // Trailing sparks shrink by 10 px each (12 px when selected) but never below 18.
                rt.sizeDelta = Vector2.one * Mathf.Max(18, baseSize - i * (selected ? 12 : 10));
                Color c = colors[slot];
                // Trail fade by index: 1, 0.8, 0.6, 0.4, then 0.3 from the fifth spark on.
                c.a = SparkAlpha(p, selected) * Mathf.Max(0.3f, 1f - i * 0.2f); // 後続ほど薄く
                group[i].color = c;
                SparkCoreFx(group[i], p, c.a);
            }
        }
    }


    /// <summary>ScrollRect の content を横にスライドさせ、カードをビューポートの中央に寄せる。
    /// 端を越えないように範囲を制限し、実行中のスライドは止めて新しいコルーチンを返す</summary>
    public static Coroutine Focus(MonoBehaviour owner, Coroutine running, RectTransform content, RectTransform card)
    {
        var vp = content.parent as RectTransform; // ScrollRect の viewport
        if (vp == null || card == null) return running;
        // Treats the card's x as its centre measured from the content's left edge. Example:
        // viewport 600, content 1500 and card 1000 give 300 − 1000 = −700, inside [−900, 0]. When
        // the content is no wider than the viewport, the range collapses to 0.
        float want = Mathf.Clamp(vp.rect.width * 0.5f - card.anchoredPosition.x, Mathf.Min(0, vp.rect.width - content.rect.width), 0); // カード中心 → content
        if (running != null) owner.StopCoroutine(running);
        return owner.StartCoroutine(slide(content, want));
    }

    static IEnumerator slide(RectTransform rc, float target)
    {
        var scroll = rc.GetComponentInParent<ScrollRect>();
        // Stops the ScrollRect's own inertia so it does not move content while the slide runs.
        if (scroll != null) scroll.StopMovement();
        // Uses unscaled time, so the 0.2 s slide still runs when the time scale is 0.
        float from = rc.anchoredPosition.x, t = 0, d = 0.20f; // ease in/out
        while (t < d)
        {
            t += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(t / d);
            k = k * k * (3 - 2 * k); // smoothstep
            rc.anchoredPosition = new Vector2(Mathf.Lerp(from, target, k), rc.anchoredPosition.y);
            yield return null;
        }
        // Snaps to the exact target after the loop, because the last frame can stop short of k =
        // 1.
        rc.anchoredPosition = new Vector2(target, rc.anchoredPosition.y);
    }
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Star/tier frame on a ninja or item icon: the frame art (or a plain tinted outline for 1-3★
/// without tier), a star row along the icon's bottom edge and sparks running round the frame.
/// The component sits on the icon and moves its sparks; the static helpers style the icon.
/// Star 0 takes the decorations off again, so the scene's own frame shows.
/// </summary>
public class UiCardSparks : MonoBehaviour
{
    // The frame is drawn a little larger than the head, in the card's 148 : 136 proportion.
    const float FrameOver = 148f / 136f;
    // Spark path as a share of the frame width: 72 on the card's 148 frame.
    const float PathHalf = 72f / 148f;

    Image[] sparks = new Image[0];
    RectTransform host;
    Color color = Color.white;
    float power;
    bool big;

    /// <summary>
    /// big: the stage (selected) icon, whose sparks are larger and fully opaque. frame: a frame
    /// Image the scene already has; null gives the icon its own "CardFrame" child. effects: the
    /// star row and sparks; items pass false and get the frame only.
    /// </summary>
    public static void ApplyFrame(Image icon, int star, int tier = 0, bool big = false, Image frame = null, bool effects = true)
    {
        if (icon == null) return;
        UiCardSparks fx = icon.GetComponent<UiCardSparks>();
        Transform own = icon.transform.Find("CardFrame");
        Transform holder = frame != null ? frame.transform : icon.transform;
        Transform row = holder.Find("FrameStars");
        if (star <= 0)
        {
            // Back to the default frame: the one the scene or prefab drew shows again.
            if (own != null) own.gameObject.SetActive(false);
            if (row != null) row.gameObject.SetActive(false);
            if (fx != null) fx.Hide();
            PlainShade(icon.transform, false);
            return;
        }

        if (frame == null) frame = ownFrame(icon, own);
        bool plain = UiNinjaCard.Plain(star, tier);
        if (plain)
        {
            PlainFrame(frame, UiRarityGlow.StarColor(star));
        }
        else
        {
            Sprite sp = UiNinjaCard.FrameSprite(star, tier);
            // Missing frame art keeps what the frame showed before instead of a white box.
            if (sp != null) frame.sprite = sp;
            frame.type = Image.Type.Simple;
            frame.color = Color.white;
            frame.enabled = frame.sprite != null;
        }
        // The shade only backs the star row; plain outlines have no art behind the stars.
        PlainShade(icon.transform, plain && effects);

        if (effects)
        {
            if (row == null) row = newStarRow(holder);
            float w = ((RectTransform)holder).rect.width;
            float size = UiNinjaCard.StarSize(w);
            StarRow(row, star, tier, size, UiNinjaCard.StarStep(w, size, Mathf.Clamp(star, 0, 6)));
            ((RectTransform)row).anchoredPosition = new Vector2(0f, size * 0.3f);
            row.gameObject.SetActive(true);
        }
        else if (row != null) row.gameObject.SetActive(false);

        // Plain cards never spark, as on the team strip.
        if (effects && !plain)
        {
            if (fx == null) fx = icon.gameObject.AddComponent<UiCardSparks>();
            fx.show(frame.rectTransform, star, tier, big);
        }
        else if (fx != null) fx.Hide();
    }

    // n stars centred on row, size apart by step; tiered ninjas get tier-coloured stars.
    public static void StarRow(Transform row, int n, int tier, float size, float step)
    {
        if (row == null) return;
        n = Mathf.Clamp(n, 0, 6);
        Sprite sp = ScrCommon.LoadSprite("Images/star/icon") ?? UiShapes.Star();
        Color c = tier > 0 ? UiRarityGlow.NinjaTierColor(tier) : Color.white;
        for (int i = 0; i < 6; i++)
        {
            Transform t = row.Find("Star" + i);
            if (i >= n)
            {
                if (t != null) t.gameObject.SetActive(false);
                continue;
            }
            Image img = t != null ? t.GetComponent<Image>() : ScrCommon.NewImage("Star" + i, row, sp, c, Vector2.zero, Vector2.zero);
            img.sprite = sp;
            img.color = c;
            img.preserveAspect = true;
            img.rectTransform.sizeDelta = new Vector2(size, size);
            img.rectTransform.anchoredPosition = new Vector2((i - (n - 1) * 0.5f) * step, 0f);
            img.gameObject.SetActive(true);
        }
    }

    // Hides every star child of t: the star row from ApplyFrame and the star images a prefab
    // brings along.
    public static void HideStars(Transform t)
    {
        if (t == null) return;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform c = t.GetChild(i);
            if (c.name.Contains("Star")) c.gameObject.SetActive(false);
        }
    }

    public static void PlainFrame(Image frame, Color color)
    {
        frame.sprite = UiShapes.PlainFrame();
        frame.type = Image.Type.Sliced;
        frame.color = color;
        frame.enabled = true;
    }

    // Dark shade over the lower part of the head, so stars stay readable on a plain card.
    public static void PlainShade(Transform head, bool plain)
    {
        Transform t = head.Find("PlainShade");
        if (t == null)
        {
            if (!plain) return;
            Image img = ScrCommon.NewImage("PlainShade", head, UiShapes.ShadeUp(), new Color(0f, 0f, 0f, 0.55f), Vector2.zero, Vector2.zero);
            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(1f, 0.45f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // First child: over the head artwork, under the frame, stars and badges.
            rt.SetAsFirstSibling();
            t = rt;
        }
        t.gameObject.SetActive(plain);
    }

    public void Hide()
    {
        enabled = false;
        for (int i = 0; i < sparks.Length; i++)
            if (sparks[i] != null) sparks[i].gameObject.SetActive(false);
    }

    static Image ownFrame(Image icon, Transform own)
    {
        Image frame;
        if (own != null)
        {
            frame = own.GetComponent<Image>();
            own.gameObject.SetActive(true);
        }
        else
        {
            frame = ScrCommon.NewImage("CardFrame", icon.transform, null, Color.white, Vector2.zero, Vector2.zero);
            frame.rectTransform.anchorMin = Vector2.zero;
            frame.rectTransform.anchorMax = Vector2.one;
            frame.transform.SetAsFirstSibling();
        }
        // Stretched with the icon, so a later resize of the icon keeps the frame around it.
        float pad = icon.rectTransform.rect.width * (FrameOver - 1f) * 0.5f;
        frame.rectTransform.offsetMin = new Vector2(-pad, -pad);
        frame.rectTransform.offsetMax = new Vector2(pad, pad);
        return frame;
    }

    static Transform newStarRow(Transform holder)
    {
        RectTransform rt = ScrCommon.NewRect("FrameStars", holder, Vector2.zero, Vector2.zero);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
        rt.SetAsLastSibling();
        return rt;
    }

    void show(RectTransform frame, int star, int tier, bool stage)
    {
        host = frame;
        color = UiNinjaCard.SparkColor(star, tier);
        power = UiNinjaCard.SparkPower(star, tier);
        big = stage;
        int n = UiNinjaCard.SparkCount(star, tier);
        // Rebuilt when the count or the frame changes; a repaint with the same card reuses them.
        if (sparks.Length != n || sparks[0] == null || sparks[0].transform.parent != host)
        {
            for (int i = 0; i < sparks.Length; i++)
                if (sparks[i] != null) Destroy(sparks[i].gameObject);
            sparks = new Image[n];
            for (int i = 0; i < n; i++)
                sparks[i] = ScrCommon.NewImage("Spark" + (i + 1), host, UiNinjaCard.Glow(), color, Vector2.zero, Vector2.zero);
        }
        for (int i = 0; i < sparks.Length; i++) sparks[i].gameObject.SetActive(true);
        enabled = true;
        apply();
    }

    void Update() { apply(); }

    void apply()
    {
        if (host == null) return;
        float w = host.rect.width;
        // Sizes are the team strip's, scaled from its 148 frame to this one.
        float k = w / 148f;
        float baseSize = (big ? 44f : 34f) * 1.3f * UiNinjaCard.SparkSizeMul(power) * k;
        for (int i = 0; i < sparks.Length; i++)
        {
            Image s = sparks[i];
            s.rectTransform.anchoredPosition = pathPoint(UiNinjaCard.SparkFrac(i), w * PathHalf);
            s.rectTransform.sizeDelta = Vector2.one * Mathf.Max(18f * k, baseSize - i * (big ? 12f : 10f) * k);
            Color c = color;
            c.a = UiNinjaCard.SparkAlpha(power, big) * Mathf.Max(0.3f, 1f - i * 0.2f);
            s.color = c;
            UiNinjaCard.SparkCoreFx(s, power, c.a);
        }
    }

    // Point at share f (0..1) of the way round a square of half side h, clockwise from top-left.
    static Vector2 pathPoint(float f, float h)
    {
        float d = f * 8f;
        if (d < 2f) return new Vector2(-h + d * h, h);
        if (d < 4f) return new Vector2(h, h - (d - 2f) * h);
        if (d < 6f) return new Vector2(h - (d - 4f) * h, -h);
        return new Vector2(-h, -h + (d - 6f) * h);
    }
}

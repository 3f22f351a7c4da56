using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rank ring drawn around the ninja head. Deliberately separate from
/// UiRarityGlow.
///   level 1 = star 4: violet ring
///   level 2 = star 5 or more: gold ring + aura + 1 orbiting dot
///   level 3 = league tier 1: extra counter-rotating inner ring with cycling
///             hue + aura + 2 rainbow dots
///   level 4 = league tier 2: faster inner ring + aura + 3 dots
/// Everything is procedural: glow sprites tinted per level, rotated and
/// scale-pulsed.
/// </summary>
public class UiNinjaRarityRing : MonoBehaviour
{
    private const int MaxDots = 3;
    private readonly Image[] dots = new Image[MaxDots];
    private Image outer;
    private Image inner;
    private Image aura;
    private float size = 400f;
    private int level;                       // 0 none, 1 star-4, 2 star-5, 3 tier 1, 4 tier 2
    private float t;
    private Color color = Color.white;

    public bool Active { get { return level > 0; } }

    /// <summary>Build the ring as a sibling placed right after
    /// <paramref name="behind"/> (the head PlayerImage) and start hidden.</summary>
    public static UiNinjaRarityRing Create(RectTransform behind, Sprite outerSp, Sprite innerSp, float size)
    {
        // Without a head image or an outer sprite there is nothing to anchor or draw, so no ring
        // is built and callers get null.
        if (behind == null || outerSp == null) return null;
        GameObject go = new GameObject("RarityRing", typeof(RectTransform));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(behind.parent, false);
        rt.SetSiblingIndex(behind.GetSiblingIndex() + 1); // right after PlayerImage
        rt.anchorMin = rt.anchorMax = behind.anchorMin;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = behind.anchoredPosition;
        rt.sizeDelta = new Vector2(size, size);

        UiNinjaRarityRing r = go.AddComponent<UiNinjaRarityRing>();
        r.size = size;
        // Layer order sets draw order: the aura sits beneath the outer ring, the inner ring draws
        // over both, and the dots draw on top.
        r.aura = r.layer("Aura", UiShapes.Glow(), size * 1.2f);
        r.outer = r.layer("Outer", outerSp, size);
        // Falls back to the outer sprite so the inner ring still has art when no separate sprite
        // is given.
        r.inner = r.layer("Inner", innerSp != null ? innerSp : outerSp, size * 0.62f);
        for (int i = 0; i < MaxDots; i++)
        {
            r.dots[i] = r.layer("Dot" + i, UiShapes.Glow(), 44f);
        }
        // Starts at level 0, which deactivates the object until a real rank arrives.
        r.SetRarity(0, 0);
        return r;
    }

    private Image layer(string name, Sprite sp, float s)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(transform, false);
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(s, s);
        Image img = go.GetComponent<Image>();
        img.sprite = sp;
        img.raycastTarget = false;
        return img;
    }

    /// <summary>star = player's star (0 if none); tier = league tier (0 if
    /// none). A tier outranks the star, and tier 2 outranks tier 1.</summary>
    public void SetRarity(int star, int tier)
    {
        // Checks run from highest rank down, so tier 2 with star 5 gives level 4 and star 3 with
        // no tier gives 0.
        level = tier == 2 ? 4 : (tier == 1 ? 3 : (star >= 5 ? 2 : (star == 4 ? 1 : 0)));
        gameObject.SetActive(level > 0);
        if (level == 0) return;

        switch (level)
        {
            case 1: color = new Color(0.63f, 0.42f, 0.88f); break; // star-4 violet
            case 2: color = new Color(1.0f, 0.8f, 0.3f); break;    // star-5 gold
            case 4: color = UiRarityGlow.NinjaTierColor(2); break; // tier 2
            default: color = UiRarityGlow.NinjaTierColor(1); break; // tier 1
        }
        // Outer alpha rises with level: 0.65 at level 1 and 0.95 at level 4.
        outer.color = new Color(color.r, color.g, color.b, 0.55f + 0.10f * level);
        inner.color = new Color(color.r, color.g, color.b, 0.6f);
        aura.color = new Color(color.r, color.g, color.b, level == 2 ? 0.3f : 0.45f);
        inner.gameObject.SetActive(level >= 3);          // tiers 1 and 2
        aura.gameObject.SetActive(level >= 2);           // star-5 and tiers
        int dotCount = level == 2 ? 1 : (level == 3 ? 2 : (level == 4 ? 3 : 0));
        for (int i = 0; i < MaxDots; i++)
        {
            dots[i].gameObject.SetActive(i < dotCount);
        }
    }

    private void Update()
    {
        if (level == 0) return;
        // Unscaled time keeps the ring animating while the game is paused or slowed.
        t += Time.unscaledDeltaTime;
        // Outer spin is 14 deg/s at level 1, 35 at level 4; the negative angle turns it clockwise,
        // opposite the inner ring.
        float speed = 14f + 7f * (level - 1);
        outer.rectTransform.localEulerAngles = new Vector3(0f, 0f, -speed * t);
        if (inner.gameObject.activeSelf)
        {
            inner.rectTransform.localEulerAngles = new Vector3(0f, 0f, (level == 4 ? 48f : 36f) * t);
        }
        if (level == 3)
        {
            // Only tier 1 cycles hue, a full lap every 5 s; tier 2 keeps the fixed tint set in
            // SetRarity.
            inner.color = Color.HSVToRGB(Mathf.Repeat(t * 0.2f, 1f), 0.6f, 1f);
        }
        float pulse = level == 4 ? 0.06f : (level == 3 ? 0.04f : 0.02f);
        float pulseSpeed = level == 4 ? 4f : 2.2f;
        float s = 1f + pulse * Mathf.Sin(t * pulseSpeed);
        transform.localScale = new Vector3(s, s, 1f);
        int dotCount = level == 2 ? 1 : (level == 3 ? 2 : (level == 4 ? 3 : 0));
        // Orbit radius is 0.46 of the ring size, 184 px for the default 400.
        float orbit = size * 0.46f;
        for (int i = 0; i < dotCount; i++)
        {
            // Dots are spaced evenly, so three dots sit 120 degrees apart.
            float a = t * (level == 4 ? 2.5f : 1.5f) + i * Mathf.PI * 2f / dotCount;
            dots[i].rectTransform.anchoredPosition = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * orbit;
            dots[i].color = level == 3
                ? Color.HSVToRGB(Mathf.Repeat(t * 0.25f + (float)i / dotCount, 1f), 0.55f, 1f)
                : new Color(Mathf.Min(1f, color.r + 0.3f), Mathf.Min(1f, color.g + 0.3f),
                            Mathf.Min(1f, color.b + 0.3f), 1f);
        }
    }
}

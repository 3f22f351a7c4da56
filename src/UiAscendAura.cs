using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Ascend aura on a ninja body image: a warm glow behind the body, a pool of fire at its feet,
/// flame rings rising round it and embers drifting up. SetLevel follows the ascend rank: each
/// level burns hotter (brighter, faster, more rings and embers, ember red toward gold); level 0
/// turns the aura off.
/// </summary>
public class UiAscendAura : MonoBehaviour
{
    const int MaxLevel = 8;     // top ascend rank; anything above burns like it
    const int MaxRings = 4;
    const int MaxEmbers = 8;
    static readonly Color Ember = new Color(1f, 0.42f, 0.12f);
    static readonly Color Gold = new Color(1f, 0.84f, 0.35f);

    Image body;
    RectTransform rt;
    Image glow, pool;
    readonly Image[] rings = new Image[MaxRings];
    readonly Image[] embers = new Image[MaxEmbers];
    int level;
    float t;

    /// <summary>Builds the aura right behind target and starts it off (level 0).</summary>
    public static UiAscendAura Attach(Image target)
    {
        // The aura is the body's sibling, drawn just before it, so the flames show round the
        // outline and never cover the art; without a parent there is nothing to sit behind.
        if (target == null || target.transform.parent == null) return null;
        RectTransform rt = ScrCommon.NewRect("AscendAura", target.transform.parent, Vector2.zero, Vector2.zero);
        rt.SetSiblingIndex(target.transform.GetSiblingIndex());
        UiAscendAura a = rt.gameObject.AddComponent<UiAscendAura>();
        a.body = target;
        a.rt = rt;
        // Creation order is draw order: glow at the back, embers on top.
        a.glow = ScrCommon.NewImage("Glow", rt, UiShapes.Glow(), Color.clear);
        a.pool = ScrCommon.NewImage("Pool", rt, UiShapes.Glow(), Color.clear);
        for (int i = 0; i < MaxRings; i++)
            a.rings[i] = ScrCommon.NewImage("Ring" + i, rt, UiShapes.Ring(), Color.clear);
        for (int i = 0; i < MaxEmbers; i++)
            a.embers[i] = ScrCommon.NewImage("Ember" + i, rt, UiShapes.Glow(), Color.clear);
        a.SetLevel(0);
        return a;
    }

    /// <summary>Aura strength = ascend level; 0 hides it.</summary>
    public void SetLevel(int n)
    {
        level = Mathf.Max(0, n);
        apply();
    }

    void LateUpdate()
    {
        // Unscaled time keeps the flames moving while the game is paused with timeScale 0.
        t += Time.unscaledDeltaTime;
        apply();
    }

    void apply()
    {
        if (rt == null) return;
        bool on = level > 0 && body != null && body.isActiveAndEnabled;
        glow.enabled = pool.enabled = on;
        for (int i = 0; i < MaxRings; i++) rings[i].enabled = false;
        for (int i = 0; i < MaxEmbers; i++) embers[i].enabled = false;
        if (!on) return;

        follow();
        float w = body.rectTransform.rect.width, h = body.rectTransform.rect.height;
        float k = Mathf.Clamp01(level / (float)MaxLevel);
        Color c = Color.Lerp(Ember, Gold, k);

        // Glow behind the whole body, slightly wider at higher levels, with a slow flicker.
        float flicker = 1f + 0.1f * Mathf.Sin(t * 3f) + 0.05f * Mathf.Sin(t * 7.3f);
        place(glow, new Vector2(0f, -0.05f * h), new Vector2(w * (1f + 0.35f * k), h * (1f + 0.25f * k)),
            c, (0.25f + 0.45f * k) * flicker);
        // Flat fire pool at the feet, where the rings start.
        place(pool, new Vector2(0f, -0.44f * h), new Vector2(w * (0.7f + 0.3f * k), h * 0.16f),
            c, (0.35f + 0.5f * k) * flicker);

        // Rings: 1 at levels 1-2, one more every two levels up to 4; they climb faster as it rises.
        int ringCount = Mathf.Clamp(1 + (level - 1) / 2, 1, MaxRings);
        float period = Mathf.Lerp(2.4f, 1.3f, k);
        for (int i = 0; i < ringCount; i++)
        {
            // Evenly staggered along the climb; each narrows toward the top like a flame and fades
            // in at the feet and out at the head.
            float u = Mathf.Repeat(t / period + (float)i / ringCount, 1f);
            float rw = w * Mathf.Lerp(0.85f, 0.45f, u) * (1f + 0.15f * k);
            place(rings[i], new Vector2(0f, Mathf.Lerp(-0.44f, 0.3f, u) * h), new Vector2(rw, rw * 0.24f),
                Color.Lerp(c, Color.white, 0.3f * u), Mathf.Sin(u * Mathf.PI) * (0.35f + 0.5f * k));
        }

        // One ember per level, each on its own column and pace so they never move in step.
        int emberCount = Mathf.Min(level, MaxEmbers);
        for (int i = 0; i < emberCount; i++)
        {
            float u = Mathf.Repeat(t * (0.35f + 0.25f * k) * (1f + 0.13f * i) + i * 0.618f, 1f);
            float x = (Mathf.Repeat(i * 0.37f, 1f) - 0.5f) * w * 0.8f + 8f * Mathf.Sin(t * 2f + i);
            float size = 10f + 6f * Mathf.Repeat(i * 0.53f, 1f);
            place(embers[i], new Vector2(x, Mathf.Lerp(-0.4f, 0.45f, u) * h), new Vector2(size, size),
                Color.Lerp(c, Color.white, 0.4f), Mathf.Sin(u * Mathf.PI) * 0.9f);
        }
    }

    void place(Image img, Vector2 pos, Vector2 size, Color c, float alpha)
    {
        img.enabled = true;
        img.rectTransform.anchoredPosition = pos;
        img.rectTransform.sizeDelta = size;
        img.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(alpha));
    }

    // Copies the body's rect, so a shake, a move or a resize of the ninja carries the aura along.
    void follow()
    {
        RectTransform b = body.rectTransform;
        rt.anchorMin = b.anchorMin;
        rt.anchorMax = b.anchorMax;
        rt.pivot = b.pivot;
        rt.anchoredPosition = b.anchoredPosition;
        rt.sizeDelta = b.sizeDelta;
        rt.localScale = b.localScale;
    }
}

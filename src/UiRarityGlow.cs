using UnityEngine;
using UnityEngine.UI;

// Live rarity ring on a card: the ring's Image is swapped for a generated soft round halo whose
// alpha and scale pulse on a slow sine, offset per instance — each level band pulses a touch
// faster, brighter and larger. Optional sparkles orbit just inside the ring. Stop restores the
// original sprite at a fixed color.
public class UiRarityGlow : MonoBehaviour
{
    static Sprite haloSprite;
    Image ring;
    Sprite originalSprite;
    int band;
    float phaseOffset;
    Color color = Color.white;
    Image[] sparks = new Image[0];

    static Sprite getHaloSprite()
    {
        // Built once and shared by every instance.
        if (haloSprite != null) return haloSprite;
        const int S = 128;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int py = 0; py < S; py++)
            for (int px = 0; px < S; px++)
            {
                // Pixel centres map to -1..1, so r is 1 at the texture edge midpoints.
                float dx = (px + 0.5f) / S * 2f - 1f;
                float dy = (py + 0.5f) / S * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha rises from 0 at radius 0.78 to 1 at 0.9, then falls back to 0 at 0.98,
                // giving a thin soft ring; the centre and corners stay transparent.
                float a = r < 0.9f ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.78f, 0.9f, r))
                    : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.98f, 0.9f, r));
                tex.SetPixel(px, py, new Color(1f, 1f, 1f, a));
            }
        tex.Apply();
        haloSprite = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        return haloSprite;
    }

    public static Color TierColor(string tier)
    {
        switch (tier)
        {
            case "S": return new Color(1f, 0.85f, 0.30f); // gold
            case "A": return new Color(1f, 0.45f, 0.35f); // red/orange
            case "B": return new Color(0.80f, 0.50f, 1f); // violet
            case "C": return new Color(0.45f, 0.75f, 1f); // blue
            case "D": return new Color(0.60f, 0.95f, 0.50f); // green
            default: return new Color(0.85f, 0.85f, 0.85f); // F
        }
    }

    // Rarity color by star count — 1 lowest to 6 highest.
    public static Color StarColor(int star)
    {
        switch (star)
        {
            case 1: return new Color(0.9f, 0.92f, 0.96f); // silver
            case 2: return new Color(0.65f, 1f, 0.50f); // green
            case 3: return new Color(0.55f, 0.8f, 1f); // blue
            case 4: return new Color(0.85f, 0.6f, 1f); // purple
            case 5: return new Color(1f, 0.88f, 0.4f); // gold
            default: return new Color(1f, 0.72f, 0.3f); // orange (6)
        }
    }

    // Ninja tier ring: tier 1 purple, any other tier gold.
    public static Color NinjaTierColor(int tier)
    {
        return tier == 1 ? new Color(0.627f, 0.416f, 0.878f) : new Color(0.953f, 0.757f, 0.29f);
    }

    // Sparkle count by rarity: S = 2, A = 1, below = 0.
    public static int TierSparks(string tier)
    {
        switch (tier)
        {
            case "S": return 2;
            case "A": return 1;
            default: return 0;
        }
    }

    // Level band from Lv: 1-19, 20-29, 30-44, 45-59, 60+.
    public static int LvBand(int lv)
    {
        if (lv < 20) return 0;
        if (lv < 30) return 1;
        if (lv < 45) return 2;
        if (lv < 60) return 3;
        return 4;
    }

    // Wire it up and make it live. sparkCount = -1 → band-driven: low bands 0, band 3 one, band 4
    // two.
    public void Setup(Color c, int lvBand, Sprite sparkSprite, int sparkCount = -1)
    {
        ring = GetComponent<Image>();
        // Only the first Setup records the sprite, so a repeat Setup does not capture the halo as
        // the original.
        if (originalSprite == null) originalSprite = ring.sprite; // restored by Stop
        ring.sprite = getHaloSprite();
        color = c;
        // Band is clamped to 0..4 so speed, floor and scale stay in their designed range.
        band = Mathf.Clamp(lvBand, 0, 4);
        phaseOffset = Random.value * 6.28f; // staggered who's-pulsing-when
        // An explicit sparkCount overrides the band rule; 0 gives no sparkles.
        int n = sparkCount >= 0 ? sparkCount : band >= 4 ? 2 : band == 3 ? 1 : 0;
        // Sparkle objects are rebuilt only when the count changes; otherwise the existing ones are
        // recoloured and keep their old sprite.
        if (sparks.Length != n)
        {
            for (int i = 0; i < sparks.Length; i++)
                if (sparks[i] != null) Destroy(sparks[i].gameObject);
            sparks = new Image[n];
            for (int i = 0; i < n; i++)
            {
                var go = new GameObject("GlowSpark" + (i + 1), typeof(RectTransform), typeof(Image));
                go.transform.SetParent(transform, false);
                var img = go.GetComponent<Image>();
                img.sprite = sparkSprite;
                img.raycastTarget = false;
                sparks[i] = img;
            }
        }
        for (int i = 0; i < sparks.Length; i++)
            sparks[i].color = new Color(c.r, c.g, c.b, 0f);
        ring.enabled = true;
        gameObject.SetActive(true);
        enabled = true;
        apply(Time.unscaledTime);
    }

    // Freeze at a fixed color with the original sprite, and hide the sparkles.
    public void Stop(Color staticColor)
    {
        enabled = false;
        // Stop may be called before Setup, so the ring is looked up here.
        if (ring == null) ring = GetComponent<Image>();
        if (originalSprite != null) ring.sprite = originalSprite;
        ring.color = staticColor;
        transform.localScale = Vector3.one;
        for (int i = 0; i < sparks.Length; i++)
            if (sparks[i] != null) sparks[i].gameObject.SetActive(false);
    }

    public void Hide()
    {
        enabled = false;
        gameObject.SetActive(false);
    }

    void Update() { apply(Time.unscaledTime); }

    void apply(float t)
    {
        // Setup has not run yet, so there is nothing to animate.
        if (ring == null) return;
        // Ring: alpha sine whose speed and floor rise with each level band.
        float speed = 2f + band * 0.7f;
        float floor = 0.70f + band * 0.05f;
        float pulse = 0.25f; // same pulse depth at every band
        // Band 4: floor 0.90 plus 0.25 swings up to 1.15, so the top is clipped at 1; band 0
        // swings 0.45..0.95.
        float a = Mathf.Clamp01(floor + pulse * Mathf.Sin(t * speed + phaseOffset));
        ring.color = new Color(color.r, color.g, color.b, a);
        // A slight scale breath in step with the alpha, larger for higher bands.
        float s = 1f + band * 0.03f + 0.02f * Mathf.Sin(t * speed + phaseOffset);
        transform.localScale = new Vector3(s, s, 1f);

        if (sparks.Length == 0) return;
        // Sparkles orbit evenly spaced just inside the ring, faster and larger at the top band.
        float arm = ring.rectTransform.rect.width * 0.5f; // ring radius
        float orbitSpeed = band >= 4 ? 420f : 280f;
        float diam = band >= 4 ? 40f : 32f;
        for (int i = 0; i < sparks.Length; i++)
        {
            Image spark = sparks[i];
            spark.gameObject.SetActive(true);
            // The orbit is measured as a distance of 8 radii per turn, and each sparkle starts an
            // equal share of it apart.
            float offset = Mathf.Repeat(t * orbitSpeed + i * arm * 8f / sparks.Length, arm * 8f);
            RectTransform pr = spark.rectTransform;
            // Negative angle turns clockwise; the half-pi term starts the path at the top.
            float ang = -offset / (arm * 8f) * Mathf.PI * 2f + Mathf.PI * 0.5f;
            pr.anchoredPosition = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * arm * 0.9f;
            pr.sizeDelta = Vector2.one * diam;
            spark.color = new Color(color.r, color.g, color.b, 0.9f);
        }
    }
}

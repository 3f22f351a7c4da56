/*
 * Builds a full-canvas, masked "Backdrop" container at the element's sibling index and fills it
 * with additive layers: sky, two scrolling noise layers, two ray disks, ground glow, flickering
 * moon, lanterns and stars, and two peak rings. The noise, ray and ring textures are generated
 * procedurally into static fields once and then shared by every instance. Awake generates the
 * textures before building, because build uses the ray and ring sprites. Update drives all colours
 * from anim.Progress and time. onPeak only resets the ring timers that Update then plays.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Teljes képernyős háttér: töltéssel erősödő vörös ég, mozgó zaj-füst,
/// forgó fénysugarak, lobogó talaj-izzás, valamint pislákoló hold,
/// lámpások és csillagok — mind additív Resources material-lal.
/// Charge-peaknél két táguló gyűrű fut ki. Az elem szülője alatt egy
/// RectMask2D-s „Backdrop" rétegbe épül, az elem mögé.
/// </summary>
[RequireComponent(typeof(SpriteFrameAnimator))]
public class UiPowerBackdrop : MonoBehaviour
{
    [Header("Perlin-füst")]
    static Texture2D noiseTex;
    public Sprite glowSprite;
    [Header("Csillagok")]
    public int starCount = 16;
    [Header("Fénysugarak")]
    static Texture2D rayTex;
    static Sprite raySprite;
    public float rayRotate = 5f;
    [Header("Peak-gyűrű")]
    static Texture2D ringTex;
    static Sprite ringSprite;

    /// <summary>
    /// Lantern positions in a 720×1280 reference layout with y measured down from the top; build
    /// converts them to centred canvas coordinates.
    /// </summary>
    static readonly Vector2[] Lanterns =
    {
        new Vector2(40f, 665f), new Vector2(70f, 650f), new Vector2(130f, 690f),
        new Vector2(250f, 700f), new Vector2(290f, 625f), new Vector2(360f, 645f),
        new Vector2(430f, 680f), new Vector2(470f, 670f), new Vector2(600f, 690f),
        new Vector2(690f, 640f)
    };

    SpriteFrameAnimator anim;
    RectTransform rt, canvasRt;
    Image sky, ground, moon;
    RawImage smokeA, smokeB;
    Image[] rays = new Image[2];
    RectTransform raysA, raysB;
    Image[] rings = new Image[2];
    /// <summary>
    /// Per-ring timer: -1 idle, negative values a start delay, zero or above elapsed seconds.
    /// </summary>
    float[] ringT = { -1f, -1f };
    /// <summary>
    /// Flickering light: baseA is its resting alpha, amp its flicker depth, speed and phase its
    /// timing, and warm makes it brighten with charge.
    /// </summary>
    class Flick { public Image img; public float baseA, speed, phase, amp; public Color color; public bool warm; }
    Flick[] flicks;
    Vector2 smokeOffA, smokeOffB;
    Material additive;

    void Awake()
    {
        anim = GetComponent<SpriteFrameAnimator>();
        rt = (RectTransform)transform;
        canvasRt = (RectTransform)GetComponentInParent<Canvas>().transform;
        additive = Resources.Load<Material>("Materials/UiAdditive");
        makeTextures();
        build();
        anim.OnPeak += onPeak;
    }

    void OnDestroy()
    {
        if (anim != null) anim.OnPeak -= onPeak;
    }

    static void makeTextures()
    {
        // The null checks make generation happen once; later instances reuse the static textures.
        if (noiseTex == null) noiseTex = makeNoise(128);
        if (rayTex == null)
        {
            rayTex = makeRays(256, 14);
            raySprite = Sprite.Create(rayTex, new Rect(0, 0, 256, 256),
                new Vector2(0.5f, 0.5f), 100f);
        }
        if (ringTex == null)
        {
            ringTex = makeRing(128);
            ringSprite = Sprite.Create(ringTex, new Rect(0, 0, 128, 128),
                new Vector2(0.5f, 0.5f), 100f);
        }
    }

    // --- zaj 3 oktávában, fehér textúra, az érték az alfában ---
    static Texture2D makeNoise(int n)
    {
        // Three value-noise octaves of 5, 11 and 23 cells weighted 0.5/0.3/0.2 (summing to 1); the
        // fixed seed 11 gives the same texture on every run.
        int[] cells = { 5, 11, 23 };
        float[] weights = { 0.5f, 0.3f, 0.2f };
        var rnd = new System.Random(11);
        float[][] lattices = new float[cells.Length][];
        for (int o = 0; o < cells.Length; o++)
        {
            lattices[o] = new float[cells[o] * cells[o]];
            for (int i = 0; i < lattices[o].Length; i++) lattices[o][i] = (float)rnd.NextDouble();
        }
        var px = new Color32[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float v = 0f;
                for (int o = 0; o < cells.Length; o++)
                    v += weights[o] * sampleLattice(lattices[o], cells[o], (float)x / n, (float)y / n);
                // Contrast stretch: sums below 0.35 become 0 and sums above about 0.80 saturate;
                // then squaring thins it further, e.g. 0.5 → 0.33 → 0.109 → alpha 27.
                v = Mathf.Clamp01((v - 0.35f) * 2.2f);
                v *= v;
                px[y * n + x] = new Color32(255, 255, 255, (byte)(v * 255f));
            }
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        // Repeat is needed because Update scrolls uvRect past the 0–1 range.
        t.wrapMode = TextureWrapMode.Repeat;
        t.filterMode = FilterMode.Bilinear;
        t.SetPixels32(px);
        // The second argument makes the texture non-readable and drops the CPU-side pixel copy.
        t.Apply(false, true);
        return t;
    }

    /// <summary>
    /// Bilinear value noise with a smoothstep weight; for example, g = 5 and u = 0.5 give fx = 2.5,
    /// x0 = 2, x1 = 3, and tx stays 0.5 after smoothing.
    /// </summary>
    static float sampleLattice(float[] l, int g, float u, float v)
    {
        float fx = u * g, fy = v * g;
        int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
        float tx = fx - x0, ty = fy - y0;
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        // Near u = 1, x1 wraps to column 0, so the right edge matches the left and the texture
        // tiles seamlessly.
        int x1 = (x0 + 1) % g, y1 = (y0 + 1) % g;
        x0 %= g; y0 %= g;
        float a = Mathf.Lerp(l[y0 * g + x0], l[y0 * g + x1], tx);
        float b = Mathf.Lerp(l[y1 * g + x0], l[y1 * g + x1], tx);
        return Mathf.Lerp(a, b, ty);
    }

    // --- fénysugár-korong: középről kifelé halványuló sugárkúpok ---
    static Texture2D makeRays(int n, int count)
    {
        var px = new Color32[n * n];
        float c = (n - 1) * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Coordinates are normalised to about -1..1 around the texture centre c.
                float dx = (x - c) / c, dy = (y - c) / c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float ang = Mathf.Atan2(dy, dx);
                // count bright lobes around the circle, each scaled by a slower 3-lobe wave so the
                // rays differ in strength; the power curve then narrows them.
                float ray = 0.5f + 0.5f * Mathf.Sin(ang * count) * (0.7f + 0.3f * Mathf.Sin(ang * 3f + 1f));
                ray = Mathf.Pow(ray, 2.2f);
                float fade = Mathf.Clamp01(1f - r);
                // Smoothstep fade to zero at radius 1, multiplied by Clamp01(r·5), which blanks
                // the centre inside radius 0.2.
                fade = fade * fade * (3 - 2 * fade) * Mathf.Clamp01(r * 5f);
                float v = Mathf.Clamp01(ray * fade);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(v * 255f));
            }
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.SetPixels32(px);
        t.Apply(false, true);
        return t;
    }

    // --- peak-gyűrű: vékony, lágy szélű gyűrű, belül üres ---
    static Texture2D makeRing(int n)
    {
        var px = new Color32[n * n];
        float c = (n - 1) * 0.5f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = (x - c) / c, dy = (y - c) / c;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // The band peaks at radius 0.82 with half-width 0.14, so it is non-zero only for
                // 0.68 < r < 0.96; r = 0.75 gives 0.5 before smoothing.
                float v = Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.14f);
                v = v * v * (3 - 2 * v);
                px[y * n + x] = new Color32(255, 255, 255, (byte)(v * 255f));
            }
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.SetPixels32(px);
        t.Apply(false, true);
        return t;
    }

    void build()
    {
        var size = canvasRt.rect.size;
        var cont = ScrCommon.NewRect("Backdrop",
            rt.parent, Vector2.zero, size);
        cont.gameObject.AddComponent<RectMask2D>();
        // The container takes the element's slot, which pushes the element above it, so the whole
        // backdrop draws behind the element; RectMask2D clips the layers to the container.
        cont.SetSiblingIndex(rt.GetSiblingIndex());
        var p = cont;
        // Each layer takes idx and increments it, so draw order inside the container equals
        // creation order: sky at the bottom, rings on top.
        int idx = 0;
        var origin = rt.anchoredPosition;
        float h = rt.rect.height;
        sky = layer(p, ref idx, "BackdropSky", null, Color.clear, Vector2.zero, size);
        smokeA = smoke(p, ref idx, "BackdropSmokeA", size * 1.1f);
        smokeB = smoke(p, ref idx, "BackdropSmokeB", size * 1.1f);
        var ra = layer(p, ref idx, "BackdropRaysA", raySprite, Color.clear,
            origin + new Vector2(0f, h * 0.1f), Vector2.one * 1500f);
        var rb = layer(p, ref idx, "BackdropRaysB", raySprite, Color.clear,
            origin + new Vector2(0f, h * 0.1f), Vector2.one * 1050f);
        rays[0] = ra; rays[1] = rb;
        raysA = ra.rectTransform;
        raysB = rb.rectTransform;
        ground = layer(p, ref idx, "BackdropGround", glowSprite, Color.clear,
            origin + new Vector2(0f, -h * 0.46f), new Vector2(760f, 230f));
        // Scale factors from the 720×1280 reference layout to the actual canvas size.
        float sx = size.x / 720f, sy = size.y / 1280f;
        // One slot for the moon, plus one per lantern and one per star.
        flicks = new Flick[starCount + Lanterns.Length + 1];
        // pislákoló elemek: hold, lámpások, csillagok, rögzített seedű RNG-vel
        var rnd = new System.Random(5);
        int fi = 0;
        // hold: halvány kékes izzás
        moon = layer(p, ref idx, "BackdropMoon", glowSprite,
            Color.clear, new Vector2(293 * sx, 113 * sy),
            Vector2.one * 230f * sx);
        flicks[fi++] = new Flick { img = moon, baseA = 0.28f, speed = 0.5f, phase = 0f, amp = 0.1f, color = new Color(0.7f, 0.85f, 1f) };
        // 10 lámpás: mindegyik külön, gyengén izzó pont
        for (int i = 0; i < Lanterns.Length; i++)
        {
            var l = Lanterns[i];
            var lamp = layer(p, ref idx, "BackdropLantern", glowSprite,
                Color.clear,
                new Vector2((l.x - 360f) * sx, (640f - l.y) * sy),
                Vector2.one * (46f + 30f * (float)rnd.NextDouble()) * sx);
            flicks[fi++] = new Flick { img = lamp, baseA = 0.3f, speed = 2f + 3f * (float)rnd.NextDouble(), phase = (float)rnd.NextDouble() * 6.28f, amp = 0.28f, color = new Color(1f, 0.72f, 0.3f), warm = true };
        }
        for (int i = 0; i < starCount; i++)
        {
            float x = ((float)rnd.NextDouble() - 0.5f) * size.x;
            // Star y ranges from 8% to 35.5% of the canvas height above the centre.
            float y = (0.12f + 0.55f * (float)rnd.NextDouble()) * size.y * 0.5f + size.y * 0.02f;
            var st = layer(p, ref idx, "BackdropStar", glowSprite, Color.clear, new Vector2(x, y),
                Vector2.one * (14f + 14f * (float)rnd.NextDouble()));
            flicks[fi++] = new Flick { img = st, baseA = 0.3f, speed = 0.8f + 1.8f * (float)rnd.NextDouble(), phase = (float)rnd.NextDouble() * 6.28f, amp = 0.28f, color = new Color(0.85f, 0.92f, 1f) };
        }
        for (int i = 0; i < rings.Length; i++)
            rings[i] = layer(p, ref idx, "BackdropRing", ringSprite, Color.clear,
                origin + new Vector2(0f, h * 0.05f), Vector2.one * 300f);
        // Rings stay hidden until Update plays them after a peak.
        for (int i = 0; i < rings.Length; i++) rings[i].gameObject.SetActive(false);
    }

    Image layer(Transform parent, ref int idx, string name,
        Sprite sprite, Color color, Vector2 pos, Vector2 size)
    {
        var img = ScrCommon.NewImage(name, parent, sprite, color, pos, size);
        img.material = additive;
        img.rectTransform.SetSiblingIndex(idx++);
        return img;
    }

    RawImage smoke(Transform parent, ref int idx, string name, Vector2 size)
    {
        var rtr = ScrCommon.NewRect(name, parent, Vector2.zero, size);
        var r = rtr.gameObject.AddComponent<RawImage>();
        r.texture = noiseTex;
        // Disabling raycasts keeps the smoke from catching pointer input.
        r.raycastTarget = false;
        r.color = Color.clear;
        r.material = additive;
        rtr.SetSiblingIndex(idx++);
        return r;
    }

    void onPeak()
    {
        // The second ring trails the first by 0.18 s; a peak during playback restarts both rings.
        ringT[0] = 0f;
        ringT[1] = -0.18f;
    }

    void Update()
    {
        float p = anim.Progress;
        float t = Time.time;
        float dt = Time.deltaTime;
        // ég: a töltéssel erősödő, enyhén hullámzó vörös derengés
        sky.color = new Color(1f, 0.32f, 0.07f, 0.02f + 0.2f * p * (1f + 0.08f * Mathf.Sin(t * 1.3f)));
        // füst: két, eltérő sebességgel és léptékkel úszó zajréteg,
        // a töltéssel gyorsuló és sűrűsödő mozgással
        smokeOffA += new Vector2(0.012f, -0.03f - 0.04f * p) * dt;
        smokeOffB += new Vector2(-0.008f, -0.02f - 0.03f * p) * dt;
        // A uvRect larger than 1 tiles the noise several times across the layer, and the moving
        // offset scrolls it; the two layers use different tilings so they never line up.
        smokeA.uvRect = new Rect(smokeOffA, new Vector2(1.4f, 2.4f));
        smokeB.uvRect = new Rect(smokeOffB + new Vector2(0.37f, 0.61f), new Vector2(2.1f, 3.4f));
        smokeA.color = new Color(1f, 0.42f, 0.14f, 0.05f + 0.2f * p);
        smokeB.color = new Color(1f, 0.6f, 0.22f, 0.03f + 0.12f * p);
        // sugarak: lassan, ellentétes irányban forognak, a töltéssel erősödnek
        raysA.Rotate(0, 0, rayRotate * dt);
        raysB.Rotate(0, 0, -rayRotate * 0.6f * dt);
        float beat = 1f + 0.12f * Mathf.Sin(t * 2.1f);
        // p² keeps the rays faint until late in the charge: p = 0.5 gives 0.03 + 0.075 = 0.105.
        rays[0].color = new Color(1f, 0.68f, 0.22f, (0.03f + 0.30f * p * p) * beat);
        rays[1].color = new Color(1f, 0.85f, 0.4f, (0.02f + 0.22f * p * p) * beat);
        // talaj-izzás: szabálytalanul lobogó tűzfény
        float flare = 1f + 0.10f * Mathf.Sin(t * 8f) * Mathf.Sin(t * 3.1f + 1f);
        ground.color = new Color(1f, 0.5f, 0.12f, (0.10f + 0.50f * p) * flare);
        // hold + lámpások + csillagok: külön-külön, szabálytalan
        // pislákolásban; a lámpások a töltéssel erősödnek
        for (int i = 0; i < flicks.Length; i++)
        {
            var f = flicks[i];
            // Two sines at speed and 0.53·speed make an irregular flicker in -1..1.
            float w = Mathf.Sin(t * f.speed + f.phase) * Mathf.Sin(t * f.speed * 0.53f + f.phase * 2f);
            // For lanterns (amp 0.28, baseA 0.3) the alpha swings 0.048–0.552; warm lights can
            // then gain up to ×1.8 with charge, and Clamp01 caps the result.
            float a = f.baseA * (1f + f.amp * 3f * w);
            if (f.warm) a *= 1f + 0.8f * p;
            Color col = f.color; col.a = Mathf.Clamp01(a);
            f.img.color = col;
        }
        // charge-peak gyűrűk: kis késleltetéssel indulnak, kitágulnak és elhalványulnak
        for (int slot = 0; slot < rings.Length; slot++)
        {
            // An idle ring is skipped without advancing its timer.
            if (ringT[slot] == -1f) continue;
            ringT[slot] += dt;
            // A ring with a delay remains hidden until its timer crosses zero.
            if (ringT[slot] < 0) continue;
            // Each ring plays for 1.1 s.
            float q = ringT[slot] / 1.1f;
            if (q >= 1f)
            {
                ringT[slot] = -1f;
                rings[slot].gameObject.SetActive(false);
                continue;
            }
            rings[slot].gameObject.SetActive(true);
            // Quadratic ease-out: q = 0.5 gives ease 0.75 and scale 0.4 + 5.1·0.75 ≈ 4.23.
            float ease = 1f - (1f - q) * (1f - q);
            float sc = Mathf.Lerp(0.4f, 5.5f, ease);
            rings[slot].rectTransform.localScale = new Vector3(sc, sc, 1f);
            // Alpha starts at 0.75 and falls quadratically to zero as the ring finishes.
            rings[slot].color = new Color(1f, 0.82f, 0.45f, 0.75f * (1f - q) * (1f - q));
        }
    }
}

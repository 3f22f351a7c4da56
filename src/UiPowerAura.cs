/*
 * Puts a charge-driven glow behind the element, a pool of rising embers over it, and a peak effect
 * on every animator peak. Start creates the glow image and a fixed pool of ember images. Update
 * scales and tints them each frame from anim.Progress. onPeak only starts timers and a shake
 * coroutine, and on the first peak it creates a canvas-sized flash. Update then animates and
 * destroys that flash. The burst and flashT timers are shared between onPeak and Update, and a
 * timer below zero means that effect is idle.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A töltődő elem mögötti izzás, ami a töltéssel nő és erősödik, az elem
/// fölött lassan felszálló parázs-szikrák, és minden charge-peaknél egy
/// lökés: az elem rázása (shake), az izzás felduzzadása, az első peaknél
/// pedig egy rövid fehér felvillanás. A pontok runtime készülnek, csak az
/// izzás- és parázs-sprite és a Resources/Materials/UiAdditive material kell.
/// </summary>
[RequireComponent(typeof(SpriteFrameAnimator))]
public class UiPowerAura : MonoBehaviour
{
    [Header("Statue visszafény")]
    public Color glowColor = new Color(1f, 0.5f, 0.12f, 1f);
    public Sprite glowSprite;
    public float glowSize = 1.6f;
    /// <summary>
    /// Alpha at zero charge (x) and at full charge (y); Lerp clamps progress, so p = 0.5 gives
    /// 0.475 before the pulse.
    /// </summary>
    public Vector2 glowAlpha = new Vector2(0.25f, 0.7f);
    public Vector2 glowScale = new Vector2(0.9f, 1.15f);
    [Header("Parázs")]
    public Sprite emberSprite;
    public int emberCount = 36;
    /// <summary>
    /// Embers per second, lerped by charge from x to y.
    /// </summary>
    public Vector2 emberRate = new Vector2(6f, 24f);
    public Vector2 emberSpeed = new Vector2(50f, 130f);
    public Vector2 emberLife = new Vector2(1.4f, 2.8f);
    public Vector2 emberSize = new Vector2(10f, 26f);
    [Header("Peak lötés")]
    public float burstTime = 0.4f;
    public float flashAlpha = 0.55f;
    public float flashTime = 0.3f;

    /// <summary>
    /// Pooled ember slot; alive marks it in use, and dead slots are reused by spawn instead of
    /// being reallocated.
    /// </summary>
    class Ember
    {
        public RectTransform rt;
        public Image img;
        public float age, life, speed, sway, phase, size;
        public bool alive;
    }

    SpriteFrameAnimator anim;
    RectTransform rt, glowRt;
    Image glow, flash;
    Ember[] embers;
    /// <summary>
    /// Fractional spawn budget: each whole unit spends one free slot in Update.
    /// </summary>
    float spawnAcc;
    /// <summary>
    /// Timers in seconds; -1 means idle, onPeak sets 0 and Update advances them.
    /// </summary>
    float burst = -1f, flashT = -1f;
    /// <summary>
    /// Set on the first peak and never cleared, so the flash happens at most once per component.
    /// </summary>
    bool flashed;
    Material additive;

    void Awake()
    {
        anim = GetComponent<SpriteFrameAnimator>();
        rt = (RectTransform)transform;
        additive = Resources.Load<Material>("Materials/UiAdditive");
        // Paired with the unsubscribe in OnDestroy so the animator stops calling a destroyed
        // component.
        anim.OnPeak += onPeak;
    }

    void OnDestroy()
    {
        if (anim != null) anim.OnPeak -= onPeak;
    }

    void Start()
    {
        var size = rt.rect.size;
        // UiPowerBackdrop builds a "Backdrop" container under the same parent in its Awake, so the
        // glow lands inside that masked layer when one exists.
        var backdrop = rt.parent.Find("Backdrop");
        glow = ScrCommon.NewImage("GlowBack", backdrop != null ? backdrop : rt.parent,
            glowSprite, glowColor, rt.anchoredPosition, size * glowSize);
        glow.material = additive;
        glowRt = glow.rectTransform;
        // Taking the element's index pushes the element up by one, so the glow draws directly
        // behind it.
        if (backdrop == null) glowRt.SetSiblingIndex(rt.GetSiblingIndex());
        // The ember root is a child of the element, so embers draw over it and move with its
        // shake.
        var rootRt = ScrCommon.NewRect("Embers", rt, Vector2.zero, size);
        embers = new Ember[emberCount];
        for (int i = 0; i < emberCount; i++)
        {
            var e = ScrCommon.NewImage("Ember", rootRt, emberSprite,
                Color.clear, Vector2.zero, Vector2.one * 16f);
            e.material = additive;
            e.gameObject.SetActive(false);
            embers[i] = new Ember { rt = e.rectTransform, img = e };
        }
    }

    void onPeak()
    {
        burst = 0f;
        // StartCoroutine cannot run on an inactive object, so the shake is skipped then.
        if (gameObject.activeInHierarchy)
            StartCoroutine(ScrCommon.Shake(rt, 6f, 0.25f));
        if (flashed) return;
        flashed = true;
        // a canvas-méretű felvillanás a legfelső szinten
        var root = GetComponentInParent<Canvas>().transform;
        flash = ScrCommon.NewImage("Flash", root,
            null, new Color(1f, 1f, 1f, flashAlpha),
            Vector2.zero, ((RectTransform)root).rect.size);
        flash.material = additive;
        flash.transform.SetAsLastSibling();
        flashT = 0f;
    }

    void Update()
    {
        if (glow == null) return;
        float p = anim.Progress;
        float dt = Time.deltaTime;
        // visszafény: szabálytalan szinusz-pulzus a töltés szerinti méret fölé
        float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 9f) * Mathf.Sin(Time.time * 3.7f + 1f);
        float s = Mathf.Lerp(glowScale.x, glowScale.y, p) * pulse;
        float a = Mathf.Lerp(glowAlpha.x, glowAlpha.y, p) * pulse;
        if (burst >= 0f)
        {
            burst += dt;
            float k = Mathf.Clamp01(burst / burstTime);
            // Rise-and-fall envelope: k = 0.5 gives sin(π/2)·0.75 = 0.75, adding about 0.26 to the
            // scale; at k = 1 it is back to 0.
            float env = Mathf.Sin(k * Mathf.PI) * (1f - k * 0.5f);
            s += 0.35f * env;
            a = Mathf.Min(1f, a + 0.3f * env);
            if (k >= 1f) burst = -1f;
        }
        glowRt.localScale = new Vector3(s, s, 1f);
        var c = glowColor;
        c.a = a;
        glow.color = c;
        // felvillanás
        if (flash != null)
        {
            flashT += dt;
            float k = Mathf.Clamp01(flashT / flashTime);
            // Quadratic fade-out: halfway through, the alpha is 0.55·0.25 ≈ 0.14.
            flash.color = new Color(1f, 1f, 1f, flashAlpha * (1f - k) * (1f - k));
            if (k >= 1f)
            {
                Destroy(flash.gameObject);
                flash = null;
            }
        }
        // parázs: alacsony töltésnél ritkán, magasnál sűrűn keletkezik
        spawnAcc += Mathf.Lerp(emberRate.x, emberRate.y, p) * dt;
        var size = rt.rect.size;
        for (int i = 0; i < embers.Length; i++)
        {
            var e = embers[i];
            if (!e.alive)
            {
                // Only free slots spend the budget; a freshly spawned ember is advanced in the
                // same frame.
                if (spawnAcc < 1f) continue;
                spawnAcc -= 1f;
                spawn(e, size);
            }
            e.age += dt;
            float k = e.age / e.life;
            if (k >= 1f)
            {
                e.alive = false;
                e.rt.gameObject.SetActive(false);
                continue;
            }
            var pos = e.rt.anchoredPosition;
            pos.y += e.speed * dt;
            pos.x += Mathf.Sin(e.age * 3f + e.phase) * e.sway * dt;
            e.rt.anchoredPosition = pos;
            float sz = e.size * (1f - 0.6f * k);
            e.rt.sizeDelta = new Vector2(sz, sz);
            // gyorsan felvillan, majd elparázslik: sárga → narancs → vörös, elhalványulva
            float fade = Mathf.Clamp01(k * 6f) * (1f - k);
            var col = k < 0.5f
                ? Color.Lerp(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.55f, 0.15f), k * 2f)
                : Color.Lerp(new Color(1f, 0.55f, 0.15f), new Color(0.9f, 0.2f, 0.05f), (k - 0.5f) * 2f);
            col.a = fade;
            e.img.color = col;
        }
        // ne gyűljön fel a spawn-hiány
        if (spawnAcc > 3f) spawnAcc = 3f;
    }

    void spawn(Ember e, Vector2 size)
    {
        e.alive = true;
        e.age = 0f;
        e.life = Random.Range(emberLife.x, emberLife.y);
        e.speed = Random.Range(emberSpeed.x, emberSpeed.y);
        e.sway = Random.Range(20f, 60f);
        e.phase = Random.Range(0f, 6.28f);
        e.size = Random.Range(emberSize.x, emberSize.y);
        // szóródás a szélesség nagy részén, főleg az elem alsó felében
        float x = Random.Range(-0.45f, 0.45f) * size.x;
        float y = Random.Range(-0.48f, 0.05f) * size.y;
        e.rt.anchoredPosition = new Vector2(x, y);
        e.img.color = Color.clear;
        e.rt.gameObject.SetActive(true);
    }
}

using UnityEngine;
using UnityEngine.UI;

// Adds an idle animation to any UI graphic so that menus never feel dead:
//   Spin    - continuous rotation (loading / busy indicator)
//   Pulse   - size breathing (buttons, badges)
//   Breathe - alpha pulse (decorations, glow rings)
//   Sweep   - slides across, holds, then snaps back (deco icons, background flair)
public class UiIdleFx : MonoBehaviour
{
    // Effect styles. Default Pulse - menus should have a subtle heartbeat by default.
    public enum Mode { Spin, Pulse, Breathe, Sweep }
    /// <summary>
    /// Pulse scales about baseScale, Breathe offsets baseAlpha, Sweep offsets basePos; Spin is the
    /// only mode that ignores amount.
    /// </summary>
    public Mode mode = Mode.Pulse;
    public float speed = 1f;
    public float amount = 0.06f;
    /// <summary>
    /// Phase is measured in cycles, so 0.5 starts Pulse, Breathe or Sweep half a period later; this
    /// lets sibling graphics be staggered.
    /// </summary>
    public float phase = 0f;

    Vector3 baseScale;
    Vector2 basePos;
    float baseAlpha;
    Graphic graphic;
    RectTransform rt;

    // Attach an effect at runtime and return the component for further config.
    public static UiIdleFx Add(GameObject go, Mode mode, float speed, float amount = 0f, float phase = 0f)
    { // Reuse an existing effect to avoid stacking multiple effects on the same object
        UiIdleFx fx = go.GetComponent<UiIdleFx>();
        if (fx == null) fx = go.AddComponent<UiIdleFx>();
        // Toggling enabled fires OnDisable and OnEnable, which restore and then re-snapshot the
        // base values before the new mode runs.
        fx.enabled = false; // reinitialize the base transform
        fx.mode = mode; fx.speed = speed; fx.amount = amount; fx.phase = phase;
        fx.enabled = true;
        return fx;
    }

    // Snapshot base values whenever enabled so effects can be replaced at runtime cleanly.
    void OnEnable()
    {
        rt = transform as RectTransform;
        graphic = GetComponent<Graphic>();
        baseScale = transform.localScale;
        basePos = rt != null ? rt.anchoredPosition : Vector2.zero;
        baseAlpha = graphic != null ? graphic.color.a : 1f;
    }

    // Restore base transform on disable so the effect doesn't drift between scenes.
    void OnDisable()
    {
        // Only the current mode's property is restored, so changing mode while enabled leaves the
        // previous mode's offset in place.
        if (mode == Mode.Pulse) transform.localScale = baseScale;
        if (mode == Mode.Sweep && rt != null) rt.anchoredPosition = basePos;
        if (mode == Mode.Breathe && graphic != null) setAlpha(baseAlpha);
    }

    void Update()
    {
        // With speed 1 each cycle lasts one second; speed 2 halves that to 0.5 s.
        float t = Time.time * speed + phase;
        switch (mode)
        {
            case Mode.Spin: // negative for clockwise
                // For Spin, speed is in degrees per second, for example 90 gives a quarter turn
                // each second.
                transform.Rotate(0f, 0f, -speed * Time.deltaTime);
                break;

            case Mode.Pulse:
                transform.localScale = baseScale * (1f + amount * Mathf.Sin(t * Mathf.PI * 2f));
                break;

            case Mode.Breathe:
                // The alpha is clamped because baseAlpha plus amount can leave the 0..1 range, for
                // example 0.95 + 0.1.
                if (graphic != null) setAlpha(Mathf.Clamp01(baseAlpha + amount * Mathf.Sin(t * Mathf.PI * 2f)));
                break;

            case Mode.Sweep: // move then reset (decoration)
                // The slide takes the first 40% of each cycle, then u stays clamped at 1 and holds
                // at +amount until the cycle wraps back to -amount.
                float u = Mathf.Repeat(t, 1f) / 0.4f;
                if (rt != null) rt.anchoredPosition = basePos + new Vector2(Mathf.Lerp(-amount, amount, Mathf.Clamp01(u)), 0f);
                break;
        }
    }

    void setAlpha(float a) { Color c = graphic.color; c.a = a; graphic.color = c; }
}

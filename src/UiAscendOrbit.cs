using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Ascend rank shown as marks orbiting a ninja: n ascend icons ride a flat elliptical path around
/// the portrait, passing behind it on the far half and in front of it on the near half.
/// PlayAscend plays the step from one rank to the next: the orbit charges up, flashes, and the new
/// mark pops in while the others make room.
/// </summary>
public class UiAscendOrbit : MonoBehaviour
{
    const int PathDots = 32;
    const float PathDotSize = 6f;
    const float BaseSpeed = 0.6f;       // radians per second at rest
    const float ChargeSpeed = 7f;       // extra radians per second at full charge
    const float ChargeTime = 0.9f;      // same length as the ascend screen's own charge-up
    const float SettleTime = 0.8f;
    static readonly Color Gold = new Color(0.95f, 0.76f, 0.29f);

    RectTransform target;
    RectTransform back, front;
    float markSize, centerY, radiusX, radiusY;
    Sprite markSprite;
    readonly Image[] path = new Image[PathDots];
    Image[] marks = new Image[0];
    Image burst;
    int count;
    int fromCount;          // spacing the marks leave from during PlayAscend
    float spread = 1f;      // 0..1, from fromCount's spacing to count's
    float boost;            // 0..1 charge: spins and brightens the orbit
    bool playing;
    float angle;

    /// <summary>
    /// Builds the orbit around target. markSize: size of a mark on the near side. centerY: the
    /// path's centre, up or down from the target's centre. radiusX, radiusY: the ellipse's half
    /// axes; a flat one reads as a ring seen from the side. Starts empty; SetCount fills it.
    /// </summary>
    public static UiAscendOrbit Create(RectTransform target, float markSize, float centerY, float radiusX, float radiusY)
    {
        // The two layers are siblings of the target, so a mark can pass behind the ninja and come
        // round in front of it; without a parent there is no "behind", and callers show "+N".
        if (target == null || target.parent == null) return null;
        RectTransform back = layer("AscendOrbit", target, target.GetSiblingIndex());
        RectTransform front = layer("AscendOrbitFront", target, target.GetSiblingIndex() + 1);

        UiAscendOrbit o = back.gameObject.AddComponent<UiAscendOrbit>();
        o.target = target;
        o.back = back;
        o.front = front;
        o.markSize = markSize;
        o.centerY = centerY;
        o.radiusX = radiusX;
        o.radiusY = radiusY;
        o.markSprite = ScrCommon.LoadSprite("Images/newui/icon_ascend");
        if (o.markSprite == null) o.markSprite = UiShapes.Star();
        // The path is fixed, so each dot is put on its side once.
        for (int i = 0; i < PathDots; i++)
        {
            float a = i * Mathf.PI * 2f / PathDots;
            o.path[i] = ScrCommon.NewImage("Path" + i, near(a) >= 0.5f ? front : back, UiShapes.Disc(), Gold,
                o.point(a), new Vector2(PathDotSize, PathDotSize));
        }
        o.burst = ScrCommon.NewImage("Burst", front, UiShapes.Ring(), Color.clear,
            new Vector2(0f, centerY), new Vector2(radiusX * 2f, radiusY * 2f));
        o.SetCount(0);
        return o;
    }

    static RectTransform layer(string name, RectTransform target, int index)
    {
        RectTransform rt = ScrCommon.NewRect(name, target.parent, Vector2.zero, Vector2.zero);
        rt.SetSiblingIndex(index);
        return rt;
    }

    /// <summary>Shows n marks (0 hides the whole orbit, path included).</summary>
    public void SetCount(int n)
    {
        count = fromCount = Mathf.Max(0, n);
        spread = 1f;
        boost = 0f;
        playing = false;
        ensureMarks(count);
        apply();
    }

    /// <summary>
    /// Coroutine for the caller to yield: the step from rank `from` to `to`. The orbit spins up,
    /// onFlash runs at the peak (the caller flashes the screen there), then the new marks pop in
    /// and the spacing settles. Afterwards the orbit holds `to`, as after SetCount(to).
    /// </summary>
    public IEnumerator PlayAscend(int from, int to, System.Action onFlash)
    {
        SetCount(from);
        // Shown while charging even from rank 0, so the first rank has a path to land on.
        playing = true;
        // Unscaled time, like the screen's charge-up, so it plays at any timeScale.
        for (float t = 0f; t < ChargeTime; t += Time.unscaledDeltaTime)
        {
            boost = Mathf.SmoothStep(0f, 1f, t / ChargeTime);
            yield return null;
        }
        boost = 1f;
        if (onFlash != null) onFlash();

        fromCount = count;
        count = Mathf.Max(0, to);
        ensureMarks(count);
        for (float t = 0f; t < SettleTime; t += Time.unscaledDeltaTime)
        {
            spread = t / SettleTime;
            boost = 1f - Mathf.SmoothStep(0f, 1f, spread);
            yield return null;
        }
        SetCount(to);
    }

    // Marks are only ever added; the ones past count are hidden.
    void ensureMarks(int n)
    {
        if (marks.Length >= n) return;
        Image[] grown = new Image[n];
        for (int i = 0; i < n; i++)
        {
            if (i < marks.Length) { grown[i] = marks[i]; continue; }
            // The glow is the mark's root, so moving a mark between layers carries its icon along.
            Image glow = ScrCommon.NewImage("Mark" + i, back, UiShapes.Glow(), Gold,
                Vector2.zero, new Vector2(markSize * 1.9f, markSize * 1.9f));
            Image icon = ScrCommon.NewImage("Icon", glow.transform, markSprite, Color.white,
                Vector2.zero, new Vector2(markSize, markSize));
            icon.preserveAspect = true;
            grown[i] = glow;
        }
        marks = grown;
    }

    void LateUpdate()
    {
        // After Update and coroutines, so a shake of the ninja this frame is already in place.
        angle = Mathf.Repeat(angle + (BaseSpeed + ChargeSpeed * boost) * Time.unscaledDeltaTime, Mathf.PI * 2f);
        apply();
    }

    void apply()
    {
        if (target == null) return;
        follow(back);
        follow(front);
        bool on = (count > 0 || playing) && target.gameObject.activeInHierarchy;

        for (int i = 0; i < PathDots; i++)
        {
            path[i].enabled = on;
            // Far side fainter; the charge lights the whole path up.
            float a = Mathf.Lerp(0.2f, 0.45f, near(i * Mathf.PI * 2f / PathDots)) + 0.5f * boost;
            path[i].color = new Color(Gold.r, Gold.g, Gold.b, Mathf.Clamp01(a));
        }

        for (int i = 0; i < marks.Length; i++)
        {
            Image m = marks[i];
            bool show = on && i < count;
            m.gameObject.SetActive(show);
            if (!show) continue;
            // Kept marks slide from the old even spacing to the new one; new marks pop in place.
            bool kept = i < fromCount;
            float ease = Mathf.SmoothStep(0f, 1f, spread);
            float slot = kept ? Mathf.Lerp(slotOf(i, fromCount), slotOf(i, count), ease) : slotOf(i, count);
            float a = angle + slot;
            float n = near(a);
            RectTransform layerRt = n >= 0.5f ? front : back;
            if (m.transform.parent != layerRt) m.transform.SetParent(layerRt, false);
            m.rectTransform.anchoredPosition = point(a);
            // Smaller and dimmer on the far side gives the ring its depth.
            float s = Mathf.Lerp(0.7f, 1f, n) * (kept ? 1f : pop(spread)) * (1f + 0.15f * boost);
            m.rectTransform.localScale = new Vector3(s, s, 1f);
            m.color = new Color(Gold.r, Gold.g, Gold.b, Mathf.Clamp01(Mathf.Lerp(0.25f, 0.6f, n) + 0.4f * boost));
            Image icon = m.transform.GetChild(0).GetComponent<Image>();
            icon.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.6f, 1f, n));
        }

        // A ring wave runs out along the path right after the flash.
        bool wave = playing && spread < 1f;
        burst.enabled = wave && on;
        if (wave)
        {
            float w = 1f + 0.5f * spread;
            burst.rectTransform.localScale = new Vector3(w, w, 1f);
            burst.color = new Color(1f, 0.95f, 0.75f, 1f - spread);
        }
    }

    // The layers copy the target's rect, so a shake or press-scale on the ninja carries the orbit.
    void follow(RectTransform rt)
    {
        rt.anchorMin = target.anchorMin;
        rt.anchorMax = target.anchorMax;
        rt.pivot = target.pivot;
        rt.anchoredPosition = target.anchoredPosition;
        rt.sizeDelta = target.sizeDelta;
        rt.localScale = target.localScale;
    }

    Vector2 point(float a)
    {
        return new Vector2(Mathf.Cos(a) * radiusX, centerY + Mathf.Sin(a) * radiusY);
    }

    // 1 at the bottom of the ellipse (nearest the viewer), 0 at the top (behind the ninja).
    static float near(float a)
    {
        return 0.5f - 0.5f * Mathf.Sin(a);
    }

    static float slotOf(int i, int n)
    {
        return i * Mathf.PI * 2f / Mathf.Max(1, n);
    }

    // Grows to 1.4 over the first half, then settles to 1.
    static float pop(float u)
    {
        return u < 0.5f ? Mathf.Lerp(0f, 1.4f, u / 0.5f) : Mathf.Lerp(1.4f, 1f, (u - 0.5f) / 0.5f);
    }
}

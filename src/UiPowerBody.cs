using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Két testréteg (zárt és nyitott) az animált kép fölött. Az utolsó
/// képkocka felé a test elhalványul, az utolsón eltűnik. Az openAtFrame
/// képkockától a zárt test rövid áttűnéssel nyitottra vált, és az is marad.
/// </summary>
[RequireComponent(typeof(SpriteFrameAnimator))]
public class UiPowerBody : MonoBehaviour
{
    public Sprite closedBody;
    public Sprite openBody;

    [Header("Pirosítás")]
    public int openAtFrame = 7;
    public float openFade = 0.35f;
    float openT = -1f;

    SpriteFrameAnimator anim;
    Image closed, open;

    void Awake()
    {
        anim = GetComponent<SpriteFrameAnimator>();
    }

    void Start()
    {
        var src = GetComponent<Image>();
        closed = newLayer("BodyClosed", closedBody, src);
        open = newLayer("BodyOpen", openBody, src);
        var next = transform.Find("Next");
        // The layers go directly after the "Next" child, or first if there is none; open sits
        // above closed.
        int at = next != null ? next.GetSiblingIndex() + 1 : 0;
        closed.transform.SetSiblingIndex(at);
        open.transform.SetSiblingIndex(at + 1);
        // Applied in Start so the layers have the correct alpha on the first frame.
        apply();
    }

    Image newLayer(string name, Sprite sprite, Image src)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.raycastTarget = false;
        img.preserveAspect = src.preserveAspect;
        return img;
    }

    void Update()
    {
        if (closed == null) return;
        // Latches once: after it starts, openT never resets, so the body stays open even if the
        // index goes back.
        if (openT < 0f && anim.Index >= openAtFrame) openT = 0f;
        if (openT >= 0f && openT < openFade) openT += Time.deltaTime;
        apply();
    }

    void apply()
    {
        int last = anim.frames.Length - 1;
        // The body fades as the blend approaches the last frame and is hidden on it.
        float body = anim.Index == last ? 0f : (anim.NextIndex == last ? 1f - anim.Blend : 1f);
        // When openFade is 0 or less the switch is instant; the minimum guards against division
        // by zero.
        var t01 = openT < 0f ? 0f : (openFade <= 0f ? 1f : Mathf.Clamp01(openT / Mathf.Max(0.001f, openFade)));
        t01 = t01 * t01 * (3f - 2f * t01);
        // a zárt réteg az áttűnés végéig teljesen látszik a nyitott alatt,
        // így közben nem tűnik át rajtuk a háttér
        closed.color = new Color(1f, 1f, 1f, t01 >= 1f ? 0f : body);
        open.color = new Color(1f, 1f, 1f, body * t01);
    }
}

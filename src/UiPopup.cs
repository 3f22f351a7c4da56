/*
 * Plays a pop-in each time the object is enabled: it scales from 0.7 up past full size to 1 while
 * an optional dim image fades from clear to dimAlpha. A dim that is a child is counter-scaled so
 * it stays full size. The animation runs on scaled time. OnDisable restores full scale and dim
 * alpha in case the animation was cut short.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class UiPopup : MonoBehaviour
{
    public float dimAlpha = 0.75f;
    public float duration = 0.22f;
    public Image dim;

    /// <summary>
    /// The dim must be a descendant other than the popup itself; otherwise counter-scaling it would
    /// overwrite the popup's own scale.
    /// </summary>
    bool dimIsChild { get { return dim != null && dim.transform != transform && dim.transform.IsChildOf(transform); } }

    void OnEnable()
    {
        StartCoroutine(show());
    }

    // คืน scale และ alpha ของ dim เป็นค่าเต็มเมื่อปิด
    void OnDisable()
    {
        transform.localScale = Vector3.one;
        if (dim != null) { if (dimIsChild) dim.transform.localScale = Vector3.one; setDim(dimAlpha); }
    }

    void setDim(float a)
    {
        Color c = dim.color;
        c.a = a;
        dim.color = c;
    }

    IEnumerator show()
    {
        float elapsed = 0f;

        if (dim != null) setDim(0f);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            // 70% -> 106% -> 100%
            float s = t < 0.7f ? Mathf.Lerp(0.7f, 1.06f, t / 0.7f) : Mathf.Lerp(1.06f, 1f, (t - 0.7f) / 0.3f);
            transform.localScale = new Vector3(s, s, 1f);
            if (dim != null)
            {
                // Example: at s = 0.7 the child dim gets scale ≈ 1.43, so its on-screen size stays
                // unchanged.
                if (dimIsChild) dim.transform.localScale = new Vector3(1f / s, 1f / s, 1f); // ชดเชย scale ให้ dim ไม่ขยายตาม
                setDim(Mathf.Lerp(0f, dimAlpha, t));
            }

            yield return null;
        }

        transform.localScale = Vector3.one;
        if (dim != null) { if (dimIsChild) dim.transform.localScale = Vector3.one; setDim(dimAlpha); }
    }
}

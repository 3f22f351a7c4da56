using System.Collections;
using UnityEngine;

// The part of a notice panel that fades out before ScrCommon.Notice hides the panel.
public class UiToast : MonoBehaviour
{
    const float FadeTime = 0.25f;

    public IEnumerator FadeOut()
    {
        CanvasGroup group = GetComponent<CanvasGroup>();
        if (group == null) group = gameObject.AddComponent<CanvasGroup>();
        float from = group.alpha;
        for (float t = 0f; t < FadeTime; t += Time.unscaledDeltaTime)
        {
            group.alpha = Mathf.Lerp(from, 0f, t / FadeTime);
            yield return null;
        }
        // Notice hides the panel in this same frame, so the reset is never seen and the next
        // notice shows at full alpha.
        group.alpha = from;
    }
}

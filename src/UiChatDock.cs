using System.Collections;
using UnityEngine;

public static class UiChatDock
{
    const float WiggleTime = 0.45f;
    const float WiggleAngle = 14f;

    // Rocks the horn icon a few times, dying down, and leaves it as it was.
    public static IEnumerator wiggle(RectTransform target)
    {
        if (target == null) yield break;
        float prev = 0f;
        for (float t = 0f; t < WiggleTime; t += Time.unscaledDeltaTime)
        {
            float k = t / WiggleTime;
            float a = Mathf.Sin(k * Mathf.PI * 6f) * WiggleAngle * (1f - k);
            // Turns by the change only, so two wiggles that overlap still end with no turn.
            target.Rotate(0f, 0f, a - prev);
            prev = a;
            yield return null;
        }
        target.Rotate(0f, 0f, -prev);
    }
}

using UnityEngine;
using UnityEngine.UI;

// Spinning "reveal" background behind the reward icons. Each child keeps a rotation and position
// that cancel the root's spin, so the icons above stay still. Reads the alpha of the component's
// own Image; `dim` is an optional Image tinted alongside it (e.g. a black overlay). OnDisable
// resets every child to its original position, so a disable+re-enable doesn't leave it stuck at
// whatever angle it last spun to.
public class UiReveal : MonoBehaviour
{
    public float degreesPerSecond = 25f;
    public float dimAlpha = 0.75f;
    public Image dim;

    private readonly System.Collections.Generic.Dictionary<Transform, Vector3> origin =
        new System.Collections.Generic.Dictionary<Transform, Vector3>();

    Image rays;
    float angle;

    void OnEnable()
    {
        rays = GetComponent<Image>();
        angle = 0f;
        transform.localRotation = Quaternion.identity;
        origin.Clear();
        // Only direct children are counted; their current positions become the unrotated origin.
        foreach (Transform c in transform)
        {
            c.localRotation = Quaternion.identity;
            origin[c] = c.localPosition;
        }
    }

    void OnDisable()
    {
        angle = 0f;
        transform.localRotation = Quaternion.identity;
        foreach (Transform c in transform)
        {
            c.localRotation = Quaternion.identity;
            if (origin.TryGetValue(c, out Vector3 p)) c.localPosition = p;
        }
    }

    void Update()
    {
        if (dim != null && rays != null)
        {
            Color dc = dim.color;
            // The dim overlay fades with the rays, scaled by dimAlpha.
            dc.a = rays.color.a * dimAlpha;
            dim.color = dc;
        }

        // Wrapping at 360 keeps the angle small so float precision holds over long runs.
        angle = (angle + degreesPerSecond * Time.deltaTime) % 360f;
        transform.localRotation = Quaternion.Euler(0f, 0f, angle);
        Quaternion inv = Quaternion.Euler(0f, 0f, -angle);
        foreach (Transform c in transform)
        {
            // Children added after OnEnable are recorded at their first seen position.
            if (!origin.TryGetValue(c, out Vector3 org))
            {
                org = c.localPosition;
                origin[c] = org;
            }
            c.localRotation = inv;
            // Rotating the origin by the inverse angle cancels the parent spin, so each child
            // stays fixed on screen.
            c.localPosition = inv * org;
        }
    }
}

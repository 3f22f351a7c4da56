/*
 * Renders small icons from polygons at runtime instead of loading art. Each icon is drawn once and
 * cached in a static field, so later calls return the same sprite. Draw samples each pixel of a
 * 96-pixel texture 3x3 times against the polygons. Inside counts samples within a shape, and
 * EdgeDist decides whether a sample lies in the outline band. Shield then paints its inner diamond
 * directly into the texture that Draw produced.
 */
using UnityEngine;

/// <summary>程序生成的小图标。</summary>
public static class UiIcons
{
    private static Sprite bolt;
    private static Sprite shield;

    /// <summary>闪电：体力。</summary>
    public static Sprite Bolt()
    {
        if (bolt != null)
        {
            return bolt;
        }
        // Vertices are in 0..1 with y pointing up, matching the texture's bottom-left origin.
        Vector2[] poly = {
            P(0.60f, 0.97f), P(0.18f, 0.50f), P(0.45f, 0.50f), P(0.36f, 0.03f),
            P(0.82f, 0.58f), P(0.54f, 0.58f)
        };
        return bolt = Draw(
            new Vector2[][] { poly },
            new Color(0.78f, 1f, 0.45f), new Color(0.22f, 0.68f, 0.25f), new Color(0.10f, 0.28f, 0.10f));
    }

    /// <summary>盾牌：生命上限。</summary>
    public static Sprite Shield()
    {
        if (shield != null)
        {
            return shield;
        }
        Vector2[] outer = {
            P(0.50f, 0.97f), P(0.88f, 0.86f), P(0.86f, 0.50f), P(0.50f, 0.05f),
            P(0.14f, 0.50f), P(0.12f, 0.86f)
        };
        Vector2[] inner = { P(0.50f, 0.72f), P(0.66f, 0.50f), P(0.50f, 0.24f), P(0.34f, 0.50f) };
        Sprite s = Draw(
            new Vector2[][] { outer },
            new Color(1f, 0.55f, 0.45f), new Color(0.72f, 0.16f, 0.14f), new Color(0.32f, 0.07f, 0.06f));
        // The core is written straight over Draw's pixels with full alpha and no supersampling, so
        // its edge is hard.
        Texture2D t = s.texture;
        Color32[] px = t.GetPixels32();
        int sz = t.width;
        for (int y = 0; y < sz; y++)
        {
            for (int x = 0; x < sz; x++)
            {
                if (!Inside(inner, new Vector2((x + 0.5f) / sz, (y + 0.5f) / sz))) continue;
                // 盾芯用金黄并按高度渐变
                float g = (y + 0.5f) / sz;
                Color core = Color.Lerp(new Color(0.95f, 0.70f, 0.20f), new Color(1f, 0.95f, 0.6f), g);
                px[y * sz + x] = core;
            }
        }
        // Apply uploads the changed pixels. Without it, the sprite keeps the old texture.
        t.SetPixels32(px);
        t.Apply();
        return shield = s;
    }

    private static Vector2 P(float x, float y)
    {
        return new Vector2(x, y);
    }

    /// <summary>射线法判定点是否在多边形内。</summary>
    private static bool Inside(Vector2[] poly, Vector2 q)
    {
        bool inside = false;
        int n = poly.Length;
        // j trails i, so each edge (j, i) is visited once, including the closing edge from the
        // last vertex back to the first.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            // Toggles on each edge that a rightward ray from q crosses, which is the even-odd
            // rule. The first test guarantees the two y values differ, so the division is never by
            // zero.
            if ((poly[i].y > q.y) != (poly[j].y > q.y)
                && q.x < (poly[j].x - poly[i].x) * (q.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static float EdgeDist(Vector2[] poly, Vector2 q)
    {
        float best = float.MaxValue;
        int n = poly.Length;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            Vector2 a = poly[j], b = poly[i];
            Vector2 ab = b - a;
            // Projects q onto the edge and clamps it to the segment, so the distance is to the
            // nearest point on the segment, not the infinite line.
            float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / ab.sqrMagnitude);
            best = Mathf.Min(best, (q - (a + ab * t)).magnitude);
        }
        return best;
    }

    /// <summary>渲染多边形图标：3x3 超采样抗锯齿，渐变填色 + 深色描边。</summary>
    private static Sprite Draw(Vector2[][] polys, Color top, Color bottom, Color outline)
    {
        const int S = 96;
        Texture2D tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                float inside = 0f, near = 0f;
                for (int sy = 0; sy < 3; sy++)
                {
                    for (int sx = 0; sx < 3; sx++)
                    {
                        // The subsample points sit at the centers of a 3x3 grid inside pixel (x,
                        // y), in unit coordinates.
                        Vector2 q = new Vector2((x + (sx + 0.5f) / 3f) / S, (y + (sy + 0.5f) / 3f) / S);
                        foreach (Vector2[] poly in polys)
                        {
                            if (Inside(poly, q))
                            {
                                inside += 1f / 9f;
                                near += 1f / 9f;
                            }
                            else if (EdgeDist(poly, q) < 0.045f)
                            {
                                // The outline band is 0.045 units, about 4.3 pixels at 96.
                                near += 1f / 9f;
                            }
                        }
                    }
                }
                Color fill = Color.Lerp(bottom, top, (y + 0.5f) / S);              // y 轴从下往上渐变
                // The blend uses the fraction of covered samples that are inside the shape. For
                // example, 3 inside and 6 in the band gives 1/3 fill over outline, with alpha 1.
                Color pix = Color.Lerp(outline, fill, Mathf.Clamp01(inside / Mathf.Max(near, 0.001f)));
                pix.a = Mathf.Clamp01(near);
                tex.SetPixel(x, y, pix);
            }
        }
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }
}

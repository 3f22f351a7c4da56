/*
 * Builds white procedural sprites at runtime and keeps each in a static field, so only the first
 * call runs the pixel loops and later calls return the same Sprite. Shape is carried mostly in
 * alpha, so Image.color tints the result; PlainFrame also darkens its RGB toward the band edges.
 * Round and PlainFrame carry 9-slice borders on FullRect meshes, while Disc and Ring share the
 * Circle builder with different thicknesses. Most edges use coverage = distance-to-edge + 0.5,
 * clamped to 0..1, which gives roughly one pixel of anti-aliasing.
 */
using UnityEngine;

/// <summary>
/// Shared procedural sprites, so scenes don't add more asset files: an anti-aliased soft-edge
/// rounded square (9-sliceable) for panels, plus discs, rings, glows, stars and ray bursts.
/// </summary>
public static class UiShapes
{
    /// <summary>
    /// Null until first requested; Unity's overloaded null check also treats a destroyed sprite as
    /// null, so a destroyed cache entry gets rebuilt.
    /// </summary>
    static Sprite round, disc, ring, glow, star, rays;

    /// <summary>Rounded square 32px with a 14px border, 9-slice clean on every image it's put on.</summary>
    public static Sprite Round()
    {
        if (round != null) return round;
        const int S = 32, border = 14;
        Texture2D tex = new Texture2D(S, S, TextureFormat.ARGB32, false);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Distance outside the inner flat square [border, S-1-border] = [14, 17] on x; 0
                // inside it, e.g. x=0 gives 14 and x=20 gives 3.
                float dx = Mathf.Max(0, Mathf.Max(border - x, x - (S - 1 - border)));
                float dy = Mathf.Max(0, Mathf.Max(border - y, y - (S - 1 - border)));
                // Corner radius equals the border, so curves stay inside the slice corners. Pixel
                // (0,16): dist 14, cov 0.5. Pixel (0,0): dist about 19.8, cov 0.
                float cov = Mathf.Clamp01(border - Mathf.Sqrt(dx * dx + dy * dy) + 0.5f);   // 1px anti-aliased edge
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, cov));
            }
        tex.filterMode = FilterMode.Bilinear;
        tex.Apply();
        // The border of 14 on each side leaves a 4px middle that stretches; the texture has no
        // mipmaps.
        round = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f, 0,
                              SpriteMeshType.FullRect, new Vector4(border, border, border, border));
        return round;
    }

    /// <summary>Anti-aliased filled disc / 10px ring, 128px.</summary>
    public static Sprite Disc() { return disc != null ? disc : (disc = Circle(0f)); }
    public static Sprite Ring() { return ring != null ? ring : (ring = Circle(10f)); }
    /// <summary>Soft radial glow (bright center, transparent edge) for star highlights.</summary>
    public static Sprite Glow()
    {
        if (glow != null) return glow;
        // c = 63.5 sits exactly between the two middle pixels, so the glow is symmetric.
        const int S = 128; float c = S / 2f - 0.5f;
        Texture2D tex = new Texture2D(S, S, TextureFormat.ARGB32, true);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Normalized distance: 0 at center, 1 at radius c; clamping makes the texture
                // corners fully transparent.
                float d = Mathf.Clamp01(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c);
                // Power falloff, e.g. d=0.5 gives alpha about 0.38.
                float a = Mathf.Pow(1f - d, 1.4f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        tex.filterMode = FilterMode.Trilinear; tex.Apply();
        glow = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        return glow;
    }

    /// <summary>5-point star (even-odd polygon fill), 64px.</summary>
    public static Sprite Star()
    {
        if (star != null) return star;
        const int S = 64; float c = S / 2f;
        Vector2[] p = new Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            // Ten vertices alternate outer radius 30 and inner 12.5, 36 degrees apart, starting at
            // 90 degrees so vertex 0 is the top point at (31.5, 63).
            float ang = Mathf.PI / 2 + i * Mathf.PI / 5f, r = i % 2 == 0 ? 30f : 12.5f;
            p[i] = new Vector2(c - 0.5f + Mathf.Cos(ang) * r, c + 1f + Mathf.Sin(ang) * r);
        }
        Texture2D tex = new Texture2D(S, S, TextureFormat.ARGB32, true);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                bool inside = false;
                // j trails i, so edges (9,0), (0,1) and onward are each tested once; the strict >
                // comparisons count a ray passing through a vertex only once. Alpha is hard 0 or
                // 1, with mipmaps doing the smoothing.
                for (int i = 0, j = 9; i < 10; j = i++)
                    if ((p[i].y > y) != (p[j].y > y) &&
                        x < (p[j].x - p[i].x) * (y - p[i].y) / (p[j].y - p[i].y) + p[i].x)
                        inside = !inside;
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, inside ? 1f : 0f));
            }
        tex.filterMode = FilterMode.Trilinear; tex.Apply();
        star = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        return star;
    }
    /// <summary>Conic ray burst fading outward, for behind a big icon.</summary>
    public static Sprite Rays()
    {
        if (rays != null) return rays;
        const int S = 256; float c = (S - 1) / 2f;
        Texture2D tex = new Texture2D(S, S, TextureFormat.ARGB32, true);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float dx = x - c, dy = y - c;
                float r = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / c);
                // Atan2 spans -pi..pi, which scales to -6..6, so each integer is a ray center: 12
                // rays.
                float ang = Mathf.Atan2(dy, dx) * 12f / (2 * Mathf.PI);      // 12 rays
                // Distance to the nearest integer is 0..0.5; times 3 it is fully opaque within
                // 0.167 of a ray center. At 0.4 it gives 0.3, and midway between rays 0.
                float rayCov = Mathf.Clamp01((0.5f - Mathf.Abs(ang - Mathf.Round(ang))) * 3f);
                // The radial factor fades the rays to zero at radius c.
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, rayCov * Mathf.Pow(1f - r, 1.3f)));
            }
        tex.filterMode = FilterMode.Trilinear; tex.Apply();
        rays = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        return rays;
    }

    static Sprite Circle(float thickness)
    {
        // Outer radius 62.5 leaves a one-pixel margin inside the 128px texture.
        const int S = 128; float c = S / 2f - 0.5f, rMax = c - 1f;
        Texture2D tex = new Texture2D(S, S, TextureFormat.ARGB32, true);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                float cov = Mathf.Clamp01(rMax - r + 0.5f);
                // A ring is the minimum of the outer and inner edge coverages; with thickness 10
                // the inner edge sits at 52.5, so r=52.5 gives 0.5 and r=57 gives 1.
                if (thickness > 0) cov = Mathf.Min(cov, Mathf.Clamp01(r - (rMax - thickness) + 0.5f));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, cov));
            }
        tex.filterMode = FilterMode.Trilinear; tex.Apply();
        // Not cached here; Disc and Ring store the result.
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }

    static Sprite plainFrame, shadeUp;

    /// <summary>Rounded outline frame: the band between an outer and an inner rounded rect,
    /// darker toward both of its edges. Color-tinted by Image.color like Round().
    /// 32px, 15 border.</summary>
    public static Sprite PlainFrame()
    {
        const int S = 32; const float center = S / 2f - 0.5f; const float half = S / 2f; const float radius = 6f;
        if (plainFrame != null) return plainFrame;
        Texture2D tex = new Texture2D(S, S, TextureFormat.ARGB32, false);
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // Folding into one quadrant lets a single corner-distance formula serve all four
                // corners.
                Vector2 p = new Vector2(Mathf.Abs(x - center), Mathf.Abs(y - center));   // mirror into one quadrant
                float outer = roundRectDist(p, half, radius);          // < 0 inside the outer edge
                float inner = roundRectDist(p, half - radius, 8f);     // > 0 beyond the inner (outline) edge
                // Opaque only between the two edges: inside the outer rect (half 16, radius 6) and
                // outside the inner rect (half 10, radius 8).
                float alpha = Mathf.Min(Mathf.Clamp01(0.5f - outer), Mathf.Clamp01(inner + 0.5f));
                // darker near both edges of the band
                float brightness = Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(Mathf.Min(-outer, inner) / 1.2f));
                tex.SetPixel(x, y, new Color(brightness, brightness, brightness, alpha));
            }
        tex.filterMode = FilterMode.Bilinear; tex.Apply();
        plainFrame = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f, 0,
                                   SpriteMeshType.FullRect, new Vector4(15, 15, 15, 15));
        return plainFrame;
    }
    static float roundRectDist(Vector2 p, float half, float r)
    {
        Vector2 q = new Vector2(p.x - (half - r), p.y - (half - r));
        // Signed distance to a rounded box, negative inside. For p=(16,0), half 16, r 6:
        // q=(6,-10), length 6, plus 0, minus 6, giving 0, which is on the edge.
        return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - r;
    }

    /// <summary>Vertical shade strip: opaque at the bottom edge, fading to clear at top.</summary>
    public static Sprite ShadeUp()
    {
        if (shadeUp != null) return shadeUp;
        Texture2D tex = new Texture2D(1, 32, TextureFormat.ARGB32, false);
        // Clamp stops bilinear sampling from blending the top row into the bottom row.
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < 32; y++)
            tex.SetPixel(0, y, new Color(1f, 1f, 1f, Mathf.Pow(1f - y / 31f, 1.5f)));
        tex.filterMode = FilterMode.Bilinear; tex.Apply();
        shadeUp = Sprite.Create(tex, new Rect(0, 0, 1, 32), new Vector2(0.5f, 0.5f), 100f);
        return shadeUp;
    }
}

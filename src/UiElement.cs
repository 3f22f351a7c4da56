using UnityEngine;

/// <summary>
/// Element (attribute) naming and colors, 1-based: 1 Fire .. 5 Earth.
/// </summary>
public static class UiElement
{
    /// <summary>
    /// Index 0 is the fallback for out-of-range attributes.
    /// </summary>
    static readonly string[] names = { "", "Fire", "Wind", "Water", "Lightning", "Earth" };

    /* orange, sage green, blue, lightning gold, earth tan */
    static readonly Color[] colors =
    {
        UnityEngine.Color.white,
        new Color32(232, 135, 58, 255),
        new Color32(126, 200, 160, 255),
        new Color32(90, 160, 208, 255),
        new Color32(224, 192, 80, 255),
        new Color32(200, 144, 80, 255)
    };

    public static Color Color(int attribute)
    {
        // Any value outside 1..5 gets white.
        return attribute >= 1 && attribute <= 5 ? colors[attribute] : colors[0];
    }

    public static string Name(int attribute)
    {
        return attribute >= 1 && attribute <= 5 ? names[attribute] : "";
    }
}

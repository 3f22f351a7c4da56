using UnityEngine;

/// <summary>
/// Shared visual palette for the procedural overlay UI.
/// </summary>
public static class UiPalette
{
    private static Color Hex(string hex)
    {
        Color c;
        // Magenta marks a hex string that failed to parse, so a typo shows up on screen.
        return ColorUtility.TryParseHtmlString(hex, out c) ? c : Color.magenta;
    }

    // Wood / paper / ink theme
    public static readonly Color Paper = Hex("#d9b88a");  // panel face
    public static readonly Color Wood = Hex("#7a4a22");   // frame / rail
    public static readonly Color Ink = Hex("#5a3a1a");    // dark detail
    public static readonly Color Gold = Hex("#f3c14a");
    public static readonly Color Red = Hex("#c0392b");
    public static readonly Color Green = Hex("#3fa34d");
    public static readonly Color Blue = Hex("#3a6ea8");
    public static readonly Color Dim = Hex("#8a6a42");    // secondary text

    // Dark cards over the paper panel
    public static readonly Color CardFill = Hex("#2b1a0e");
    public static readonly Color TextOnDark = Hex("#f5e6c8");
    public static readonly Color SubOnDark = Hex("#c9ad7e");
    public static readonly Color BlueOnDark = Hex("#8ccbff");
    public static readonly Color RedOnDark = Hex("#ff8c80");
    public static readonly Color RankSilver = Hex("#cfe0f5");
    public static readonly Color RankBronze = Hex("#e09a5a");
    /// <summary>
    /// A 45% black overlay that darkens whatever sits behind it.
    /// </summary>
    public static readonly Color Shade = new Color(0f, 0f, 0f, 0.45f);

    // Narrow translucent stripe used as the background under card text.
    public static readonly Color Stripe = new Color(0.47843137f, 0.2901961f, 0.13333334f, 0.14f);
}

/// <summary>
/// Named text styles for text built in code, and the font size of each. Callers may nudge a
/// size (+6 for a popup title, -4 for an attribute line).
/// </summary>
public static class UiTypography
{
    public enum Style { Title, Caption, NinjaNameBig, Heading, Body, Chip, BtnBig }

    // Sizes fit the boxes callers give each style: 70 high for titles, names and big buttons,
    // 40-44 for headings and body lines, 34 for captions and chips.
    public static float Size(Style style)
    {
        switch (style)
        {
            case Style.Title: return 40f;
            case Style.NinjaNameBig: return 52f;
            case Style.BtnBig: return 36f;
            case Style.Heading: return 34f;
            case Style.Body: return 26f;
            case Style.Caption: return 24f;
            default: return 20f; // Chip
        }
    }
}

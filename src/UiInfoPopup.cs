using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Shared style for info popups (login/register/shop) and the "?" button:
// dark brown body text with rich-text shorthand:
//   [h]title[/h] section heading, [*] bullet,
//   [y][r][g][b][d] bold colored text [/]
public static class UiInfoPopup
{
    // Style the "?" button itself: bold, centered, auto-shrinking.
    public static void Label(GameObject button)
    {
        if (button == null) return;
        TextMeshProUGUI t = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (t == null) return;
        LocalizedText lt = t.GetComponent<LocalizedText>();
        // The localized English source is set to "?" as well, so a language reapply writes the
        // same text back.
        if (lt != null) lt.english = "?"; // don't let a language swap undo this
        t.text = "?";
        t.fontStyle = FontStyles.Bold;
        t.enableAutoSizing = true;
        // Auto-sizing shrinks the "?" between 18 and 44 points to fit the button.
        t.fontSizeMin = 18;
        t.fontSizeMax = 44;
        t.alignment = TextAlignmentOptions.Center;
    }

    public static void Label(Button button) { if (button != null) Label(button.gameObject); }

    // Popup body: dark brown, top-left, wrapped, auto-sized, generous line spacing.
    public static void Style(TextMeshProUGUI txt)
    {
        if (txt == null) return;
        txt.richText = true;
        // Opaque dark brown (90, 58, 26).
        txt.color = new Color32(0x5A, 0x3A, 0x1A, 0xFF);
        txt.alignment = TextAlignmentOptions.TopLeft;
        txt.textWrappingMode = TextWrappingModes.Normal;
        txt.enableAutoSizing = true;
        txt.fontSizeMin = 18;
        txt.fontSizeMax = 30;
        txt.lineSpacing = 4;
        txt.paragraphSpacing = 14;
    }

    // [h]...[/h] section heading (larger bold maroon), [*] bullet, [y]/[r]/[g]/[b]/[d] colors, [/] end.
    public static string Rich(string s)
    {
        if (s == null) return "";
        // [/h] is replaced before [/], so the heading closer is not partly consumed by the generic
        // closer.
        return s.Replace("[h]", "<size=112%><b><color=#8a2a10>").Replace("[/h]", "</color></b></size>")
                .Replace("[*]", "<color=#d9531e><b>»</b></color>")
                .Replace("[y]", "<color=#b8860b><b>").Replace("[r]", "<color=#c0392b><b>")
                .Replace("[g]", "<color=#3fa34d><b>").Replace("[b]", "<color=#3a6ea8><b>")
                .Replace("[d]", "<color=#8a6a42><b>").Replace("[/]", "</b></color>");
    }

    public static void Setup(GameObject button, TextMeshProUGUI txt, string text)
    {
        Label(button);
        Style(txt);
        // Style and Label ignore null, so Setup works with only a button or only a text.
        if (txt != null) txt.text = Rich(text);
    }

    public static void Setup(Button button, TextMeshProUGUI txt, string text)
    {
        Setup(button != null ? button.gameObject : null, txt, text);
    }
}

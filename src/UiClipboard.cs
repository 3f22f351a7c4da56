using UnityEngine;

/// <summary>
/// System clipboard write for copy buttons.
/// </summary>
public static class UiClipboard
{
    public static void Copy(string text)
    {
        // A null text is written as an empty string.
        GUIUtility.systemCopyBuffer = text ?? "";
    }
}

using TMPro;
using UnityEngine;

// Re-asserts Center alignment whenever the linked TMP object is enabled.
public class FixTMPCenterAlign : MonoBehaviour
{
    TextMeshProUGUI txt;

    void Awake()
    {
        txt = GetComponent<TextMeshProUGUI>();
    }

    void OnEnable()
    {
        // Awake runs before OnEnable, so txt is set by now; it stays null only when this object
        // has no TextMeshProUGUI.
        if (txt != null)
            txt.alignment = TextAlignmentOptions.Center;
    }
}

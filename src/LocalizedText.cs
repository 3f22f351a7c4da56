using TMPro;
using UnityEngine;

// gắn vào label gắn sẵn trên scene, giữ nguyên chữ làm tiếng Anh và dịch qua Lang.T khi bật.
// Text do code đặt khi chạy thì không cần script này.
public class LocalizedText : MonoBehaviour
{
    [TextArea]
    public string english = "";
    TextMeshProUGUI txt;

    /// <summary>
    /// Captures the scene text in Awake so later language switches still translate from the English
    /// source.
    /// </summary>
    void Awake()
    {
        txt = GetComponent<TextMeshProUGUI>();
        if (string.IsNullOrEmpty(english) && txt != null) english = txt.text;
    }

    /// <summary>
    /// Runs on every enable, so reopening a panel picks up the current language.
    /// </summary>
    void OnEnable() { if (txt != null && string.IsNullOrEmpty(english) == false) txt.text = Lang.T(english); }
}

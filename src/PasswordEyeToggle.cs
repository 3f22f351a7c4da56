using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Nút mắt nằm trong ô mật khẩu: bấm để hiện/ẩn mật khẩu.
public class PasswordEyeToggle : MonoBehaviour
{
    TMP_InputField field;

    void Awake()
    {
        field = GetComponentInParent<TMP_InputField>();
        Button b = GetComponent<Button>();
        if (b != null) b.onClick.AddListener(toggle);
    }

    void toggle()
    {
        if (field == null) return;
        field.contentType = field.contentType == TMP_InputField.ContentType.Password
            ? TMP_InputField.ContentType.Standard : TMP_InputField.ContentType.Password;
        field.ForceLabelUpdate();
    }

    // Hidden while the field holds the remembered-password placeholder; hiding also masks the
    // field again so the next reveal starts from hidden text.
    public void SetVisible(bool visible)
    {
        if (!visible && field != null && field.contentType != TMP_InputField.ContentType.Password)
        {
            field.contentType = TMP_InputField.ContentType.Password;
            field.ForceLabelUpdate();
        }
        gameObject.SetActive(visible);
    }
}

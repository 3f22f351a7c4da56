/*
 * Runs a quantity picker whose value is held between 1 and a cap that is set each time it opens.
 * Open stores the cap, the info function and the callbacks, shows or hides the optional buttons,
 * resizes the box and resets the value to 1. The minus, plus and max buttons and the end of typing
 * all go through set, which clamps the value, writes it with the setting flag raised and then
 * calls refresh to update the buttons and the info line. Typed text above the cap is pulled back
 * to the cap at once. Confirm reads the box again and fires only for a value from 1 to the cap.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Generic choose-a-quantity dialog: icon, name, –/+ number (capped at what you actually own), an
// effect-per-piece line, and the needed actions. The caller computes info(n) so heal/rate/batch
// (tools) all read the same as ninjas.
public class UiQuantityPopup : MonoBehaviour
{
    public Image imgIcon;
    public TextMeshProUGUI txtName;
    public TextMeshProUGUI txtInfo;
    public TextMeshProUGUI txtConfirm;
    public TMP_InputField ipfQuantity;
    public Button btnMinus, btnPlus, btnMax, btnRate, btnConfirm, btnClose, btnExtra;
    public TextMeshProUGUI txtExtra;
    public RectTransform box;

    int max = 1;
    Func<int, string> info;
    Action<int> onConfirm;
    Action onExtra;
    Action onRate;
    /// <summary>
    /// True only while set writes the input text, so the onValueChanged event that this write
    /// raises returns early instead of clamping and refreshing a second time.
    /// </summary>
    bool setting;

    void Awake()
    {
        ipfQuantity.contentType = TMP_InputField.ContentType.IntegerNumber;
        // Four digits is enough for the 9999 cap applied in Open.
        ipfQuantity.characterLimit = 4;
        ipfQuantity.onValueChanged.AddListener(onChanged);
        ipfQuantity.onEndEdit.AddListener(onEnd);
        btnMinus.onClick.AddListener(() => set(current() - 1));
        btnPlus.onClick.AddListener(() => set(current() + 1));
        if (btnMax != null) btnMax.onClick.AddListener(() => set(max));
        if (btnRate != null) btnRate.onClick.AddListener(() => { if (onRate != null) onRate(); });
        btnClose.onClick.AddListener(() => gameObject.SetActive(false));
        if (btnExtra != null) btnExtra.onClick.AddListener(() =>
        {
            gameObject.SetActive(false);
            if (onExtra != null) onExtra();
        });
        // Confirm keeps whatever number is in the box, not just [-]/[+]/Max.
        btnConfirm.onClick.AddListener(() =>
        {
            int v = current();
            // A typed 0 can reach this check, because onChanged only refreshes for low values.
            // When max is 0, every value fails the test and nothing is confirmed.
            if (v < 1 || v > max) return;
            gameObject.SetActive(false);
            if (onConfirm != null) onConfirm(v);
        });
    }

    public void Open(Sprite icon, string itemName, int maxQty, Func<int, string> infoFn,
        string confirmLabel, Action<int> confirm, string extraLabel = null, Action extra = null,
        Action rate = null)
    {
        gameObject.SetActive(true);
        // A negative maxQty becomes 0, and refresh then disables Confirm.
        max = Mathf.Clamp(maxQty, 0, 9999);
        info = infoFn;
        onConfirm = confirm;
        onExtra = extra;
        onRate = rate;

        if (btnRate != null) btnRate.gameObject.SetActive(rate != null);
        // Action button beside Confirm. Only appears when the caller passes a handler.
        if (btnExtra != null)
        {
            btnExtra.gameObject.SetActive(extra != null);
            if (txtExtra != null) txtExtra.text = extraLabel;
        }
        if (box != null)
        {
            float bh = extra != null ? 520f : 464f;
            box.sizeDelta = new Vector2(box.sizeDelta.x, bh);
            box.anchoredPosition = new Vector2(0f, extra != null ? 0f : 28f);
        }

        imgIcon.sprite = icon;
        imgIcon.gameObject.SetActive(icon != null);
        txtName.text = itemName;
        txtConfirm.text = confirmLabel;
        set(1);
    }

    int current()
    {
        int v;
        // Empty or unparsable text counts as 1. From an empty box, minus gives 0, which set clamps
        // to 1, and plus gives 2.
        return int.TryParse(ipfQuantity.text, out v) ? v : 1;
    }

    void set(int v)
    {
        // Mathf.Max(1, max) keeps the range valid when max is 0. For example, max 0 and v 5 gives
        // 1.
        v = Mathf.Clamp(v, 1, Mathf.Max(1, max));
        setting = true;
        ipfQuantity.text = v.ToString();
        setting = false;
        refresh(v);
    }

    void onChanged(string s)
    {
        if (setting || string.IsNullOrEmpty(s)) return;
        int v;
        if (!int.TryParse(s, out v)) return;
        if (v > max)
        {
            set(max);
            return;
        }
        // Values below 1 are priced as 1 in the info line, but the typed text stays until editing
        // ends and onEnd clamps it.
        refresh(Mathf.Max(v, 1));
    }

    void onEnd(string s)
    {
        set(current());
    }

    void refresh(int v)
    {
        btnMinus.interactable = v > 1;
        btnPlus.interactable = v < max;
        if (btnMax != null) btnMax.interactable = v < max;
        btnConfirm.interactable = max >= 1;
        txtInfo.text = info != null ? info(v) : "";
    }
}

using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// "4★" / "5★" include-toggles placed beside an "All" button: each row is a checkbox, the
/// digit and a star icon. boxSp/checkSp are the box and tick sprites.
///
/// Usage: Build once in Awake; Include4/Include5 read live state; Changed fires from the
/// toggles' own events.
/// </summary>
public class UiStarFilterToggles
{
    Toggle t4, t5;

    /// <summary>Fires when either toggle changes (after the prefs are written).</summary>
    public Action Changed;

    /// <summary>
    /// Reads 1 when the toggle is missing or on, so a filter that was never built includes
    /// everything.
    /// </summary>
    public int Include4 { get { return t4 != null && !t4.isOn ? 0 : 1; } }
    public int Include5 { get { return t5 != null && !t5.isOn ? 0 : 1; } }

    /// <summary>Place 4★ above / 5★ below, left of <paramref name="btnAll"/>, in the font of
    /// its text. Persists as PlayerPrefs keys "<paramref name="prefKey"/>4"/"...5" (1 = on);
    /// both default ON.</summary>
    public static UiStarFilterToggles Build(Button btnAll, string prefKey, Sprite box, Sprite check)
    {
        UiStarFilterToggles f = new UiStarFilterToggles();
        RectTransform rt = (RectTransform)btnAll.transform;
        TextMeshProUGUI src = btnAll.GetComponentInChildren<TextMeshProUGUI>(true);
        // Toggles sit 52px left of the All button's left edge, centered on its row.
        Vector2 left = rt.anchoredPosition + new Vector2(-rt.sizeDelta.x * 0.5f - 52f, 0f);
        // 4★ goes 17px above and 5★ 17px below the shared center, so the two 32px rows nearly
        // touch.
        f.t4 = make(rt.parent, "Toggle4Star", 4, left + new Vector2(0f, 17f), src, prefKey + "4", box, check);
        f.t5 = make(rt.parent, "Toggle5Star", 5, left + new Vector2(0f, -17f), src, prefKey + "5", box, check);
        // These listeners are added after make's own, so prefs are already saved when Changed
        // fires.
        f.t4.onValueChanged.AddListener(_ => { if (f.Changed != null) f.Changed(); });
        f.t5.onValueChanged.AddListener(_ => { if (f.Changed != null) f.Changed(); });
        return f;
    }

    /// <summary>pos is the row's center; box, digit and star hang off it at fixed
    /// offsets.</summary>
    static Toggle make(Transform parent, string name, int star, Vector2 pos,
                       TextMeshProUGUI src, string pref, Sprite boxSp, Sprite checkSp)
    {
        // Any toggle with this name is removed first, so building again does not stack duplicates.
        Transform old = parent.Find(name);
        if (old != null) UnityEngine.Object.Destroy(old.gameObject);

        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Toggle));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(96f, 32f);
        rt.anchoredPosition = pos;

        // box = the toggle's hit area + backdrop
        Image box = image(rt, "Box", boxSp, Color.white, new Vector2(-30f, 0f), new Vector2(32f, 32f));
        // Only the box takes raycasts; label, tick and star are off, so clicks go to the toggle
        // through the box.
        box.raycastTarget = true;
        Image check = image(box.transform, "Tick", checkSp, Color.white, Vector2.zero, new Vector2(32f, 32f));

        // digit in the source text's font and color
        GameObject lo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        lo.transform.SetParent(rt, false);
        RectTransform lrt = (RectTransform)lo.transform;
        lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 0.5f);
        lrt.sizeDelta = new Vector2(24f, 32f);
        lrt.anchoredPosition = new Vector2(4f, 0f);
        TextMeshProUGUI tx = lo.GetComponent<TextMeshProUGUI>();
        if (src != null)
        {
            tx.font = src.font;
            tx.fontSharedMaterial = src.fontSharedMaterial;
        }
        tx.fontSize = 22f;
        tx.fontStyle = FontStyles.Normal;
        tx.alignment = TextAlignmentOptions.Center;
        tx.textWrappingMode = TextWrappingModes.NoWrap;
        tx.raycastTarget = false;
        tx.color = src != null ? src.color : Color.black;
        tx.text = star.ToString();
        // Falls back to the drawn star when the icon image cannot be loaded.
        image(rt, "Star", ScrCommon.LoadSprite("Images/star/icon") ?? UiShapes.Star(), Color.white,
              new Vector2(30f, 1f), new Vector2(26f, 26f));

        Toggle t = go.GetComponent<Toggle>();
        t.targetGraphic = box;
        t.graphic = check;
        bool on = true;
        // Read errors keep the default of on.
        try { on = PlayerPrefs.GetInt(pref, 1) == 1; } catch { }
        // Set before the save listener is added, so loading the saved state does not write it
        // back.
        t.isOn = on;
        t.onValueChanged.AddListener(v => { try { PlayerPrefs.SetInt(pref, v ? 1 : 0); } catch { } });
        return t;
    }

    static Image image(Transform parent, string name, Sprite sp, Color color, Vector2 pos, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = size;
        rt.anchoredPosition = pos;
        Image img = go.GetComponent<Image>();
        img.sprite = sp;
        img.color = color;
        img.raycastTarget = false;
        img.preserveAspect = true;
        return img;
    }
}

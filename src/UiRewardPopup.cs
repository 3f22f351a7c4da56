/*
 * Builds a modal reward card at runtime and runs it as a coroutine from opening to removal. Show
 * works out a grid from the item count, then creates a full-screen dim that also acts as a
 * background button, spinning rays, a gold-rimmed card, one cell per item and a close button. Each
 * of these starts at scale zero. An unscaled-time loop fades the dim in and pops the card, each
 * cell in turn and the close button, using the shared pop curve. Background taps are enabled only
 * after that loop ends. Either button sets a local closed flag, after which a short fade-out runs
 * and the root object is destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// Reward popup: a card with a Gold rim and a title holding a grid of item icons with quantity
// badges and an X close button — tap it or the dimmed background to close, with spinning rays and
// dim-in/dim-out.
public static class UiRewardPopup
{
    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);

    static RectTransform rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = Mid;
        rt.pivot = Mid;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    static Image image(string name, Transform parent, Sprite sprite, Color color, Vector2 pos, Vector2 size, bool sliced)
    {
        var img = rect(name, parent, pos, size).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        if (sliced)
        {
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 2f;
        }
        return img;
    }

    static TextMeshProUGUI text(string name, Transform parent, TextMeshProUGUI style, string s, float size, Color color, Vector2 pos, Vector2 box, TextAlignmentOptions align)
    {
        var t = rect(name, parent, pos, box).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = style.font;
        t.fontSharedMaterial = style.fontSharedMaterial;
        t.text = s;
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.overflowMode = TextOverflowModes.Overflow;
        t.raycastTarget = false;
        return t;
    }

    public class Item
    {
        public Sprite Sprite;
        public string Name;
        public long Qty;
    }

    // Blocks until closed — yield inside any coroutine; it cleans itself up.
    public static IEnumerator Show(Transform parent, TextMeshProUGUI titleStyle, TextMeshProUGUI bodyStyle,
        Sprite closeSprite, string title, List<Item> items)
    {
        // With nothing to show, the coroutine ends at once, so a caller yielding on it simply
        // continues.
        if (parent == null || items == null || items.Count == 0) yield break;

        int n = items.Count;
        // One to three items fill a single row, four to eight use rows of four, and more use rows
        // of five. For example, 10 items give rowN 5 and rows (10 + 4) / 5 = 2.
        int rowN = n <= 3 ? n : n <= 8 ? 4 : 5; // icons per row
        int rows = (n + rowN - 1) / rowN;
        float cell = rowN <= 3 ? 150f : rowN == 4 ? 128f : 108f;
        bool anyName = items.Exists(x => !string.IsNullOrEmpty(x.Name));
        float gap = 16f;
        float nameH = anyName ? 52f : 0f; // 2 lines under the icon for longer item names
        float rowH = cell + nameH + gap;
        // For rowN 4 with cell 128 and gap 16, the width is 4 * 144 + 16 + 24 = 616. The card is
        // never narrower than 460.
        float w = Mathf.Max(460f, rowN * (cell + gap) + gap + 24f);
        // 96 units are reserved for the title band and 16 for bottom padding below the last row.
        float h = 96f + rows * rowH + 16f;

        var rootRt = rect("RewardPopup", parent, Vector2.zero, Vector2.zero);
        rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
        rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;
        // Being last sibling draws the popup over everything else under the parent, so it also
        // receives taps first.
        rootRt.SetAsLastSibling();

        // This full-screen image both darkens the screen and is the raycast target that lets the
        // background Button register taps.
        var dim = rootRt.gameObject.AddComponent<Image>();
        dim.color = new Color(0f, 0f, 0f, 0f);

        bool closed = false;
        var back = rootRt.gameObject.AddComponent<Button>();
        back.transition = Selectable.Transition.None;
        // Background taps stay disabled during the intro so an early tap cannot close the popup
        // mid-animation. They are enabled after the loop.
        back.interactable = false;
        back.onClick.AddListener(() => closed = true);

        var rays = image("Rays", rootRt, UiShapes.Rays(), new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.30f), Vector2.zero, new Vector2(1000f, 1000f), false);
        UiIdleFx.Add(rays.gameObject, UiIdleFx.Mode.Spin, 14f, 0f, 0f);

        var cardRt = rect("Card", rootRt, Vector2.zero, new Vector2(w, h));
        var cardRim = cardRt.gameObject.AddComponent<Image>();
        cardRim.sprite = UiShapes.Round(); cardRim.type = Image.Type.Sliced; cardRim.pixelsPerUnitMultiplier = 2f;
        cardRim.color = UiPalette.Gold;
        image("Fill", cardRt, UiShapes.Round(), UiPalette.CardFill, Vector2.zero, new Vector2(w - 8f, h - 8f), true);
        var ttl = text("Title", cardRt, bodyStyle, title, 40f, UiPalette.Gold, new Vector2(0f, h * 0.5f - 52f), new Vector2(w - 40f, 60f), TextAlignmentOptions.Center);
        ttl.fontStyle = FontStyles.Bold;

        var cells = new List<RectTransform>();
        // firstY is the top edge of the first row, just under the title band.
        float firstY = h * 0.5f - 96f;
        for (int i = 0; i < n; i++)
        {
            int r = i / rowN, col = i % rowN;
            // The last row holds the remainder. For example, with n 10 and rowN 4 there are 3
            // rows, and the last row has 10 - 8 = 2 items.
            int rc = r == rows - 1 ? n - r * rowN : rowN; // items in this row
            // Centers each row on its own count. With rc 2, column 0 sits at -0.5 * (cell + gap)
            // and column 1 at +0.5 * (cell + gap).
            float x = (col - (rc - 1) * 0.5f) * (cell + gap);
            float y = firstY - r * rowH - cell * 0.5f;
            var item = items[i];

            var cellRt = rect("Cell", cardRt, new Vector2(x, y), new Vector2(cell, cell));
            cells.Add(cellRt);
            var halo = UiHalo.Add(cellRt, UiHalo.Style.StarSwirl, Vector2.zero, cell * 1.3f, 0.7f);
            halo.popTime = 0.001f; // the cell's own pop handles the appearance
            var cellRim = cellRt.gameObject.AddComponent<Image>();
            cellRim.sprite = UiShapes.Round(); cellRim.type = Image.Type.Sliced; cellRim.pixelsPerUnitMultiplier = 2f;
            cellRim.color = UiPalette.Gold;
            image("Fill", cellRt, UiShapes.Round(), new Color(0.3f, 0.12f, 0.06f, 0.92f), Vector2.zero, new Vector2(cell - 8f, cell - 8f), true);

            var ic = image("Icon", cellRt, item.Sprite, Color.white, Vector2.zero, new Vector2(cell - 28f, cell - 28f), false);
            ic.preserveAspect = true;
            // A missing sprite hides only the icon; the cell rim and quantity badge still appear.
            ic.enabled = item.Sprite != null;
            var qty = text("Qty", cellRt, titleStyle, "x" + ScrCommon.ShortNumber(item.Qty), cell > 120f ? 30f : 24f, Color.white, new Vector2(-8f, -cell * 0.5f + 24f), new Vector2(cell - 16f, 40f), TextAlignmentOptions.BottomRight);
            // Replaces the position given to text, nudging the badge slightly further right and
            // down inside the cell.
            qty.rectTransform.anchoredPosition = new Vector2(-6f, -cell * 0.5f + 22f);

            if (!string.IsNullOrEmpty(item.Name))
            {
                var nm = text("Name", cellRt, bodyStyle, item.Name, 22f, UiPalette.TextOnDark, new Vector2(0f, -cell * 0.5f - nameH * 0.5f - 2f), new Vector2(cell + 4f, nameH), TextAlignmentOptions.Top);
                nm.fontStyle = FontStyles.Bold;
                nm.textWrappingMode = TextWrappingModes.Normal;
                nm.overflowMode = TextOverflowModes.Ellipsis;
                nm.enableAutoSizing = true;
                nm.fontSizeMin = 14f; nm.fontSizeMax = 20f;
            }
            // Cells start invisible at scale zero until the intro loop pops them in one by one.
            cellRt.localScale = Vector3.zero;
        }

        var okRt = rect("ButtonClose", cardRt, new Vector2(w * 0.5f - 18f, h * 0.5f - 18f), new Vector2(64f, 64f));
        var ok = okRt.gameObject.AddComponent<Image>();
        ok.sprite = closeSprite;
        ok.preserveAspect = true;
        // Without a sprite, the image is fully transparent but still receives clicks, and the "X"
        // text below is drawn instead.
        ok.color = closeSprite != null ? Color.white : new Color(0f, 0f, 0f, 0f);
        var okBtn = okRt.gameObject.AddComponent<Button>();
        okBtn.targetGraphic = ok;
        okBtn.onClick.AddListener(() => closed = true);
        okRt.gameObject.AddComponent<UiPressScale>();
        if (closeSprite == null)
        {
            var x = text("X", okRt, bodyStyle, "X", 40f, UiPalette.Gold, Vector2.zero, new Vector2(64f, 64f), TextAlignmentOptions.Center);
            x.fontStyle = FontStyles.Bold;
        }
        okRt.localScale = Vector3.zero;
        cardRt.localScale = Vector3.zero;

        // The total is 0.25 s for the card, 0.07 s of stagger per item and 0.25 s for the last
        // pop. For example, 3 items give 0.71 s.
        float total = 0.25f + n * 0.07f + 0.25f;
        float t = 0f;
        while (t < total)
        {
            // Unscaled time keeps the animation running even when Time.timeScale is 0.
            t += Time.unscaledDeltaTime;
            dim.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 0.78f, Mathf.Clamp01(t / 0.2f)));
            cardRt.localScale = Vector3.one * pop(t / 0.25f);
            for (int i = 0; i < n; i++)
                cells[i].localScale = Vector3.one * pop((t - 0.2f - i * 0.07f) / 0.25f);
            okRt.localScale = Vector3.one * pop((t - 0.2f - n * 0.07f) / 0.25f);
            yield return null;
        }
        // Sets exact full scale afterwards so nothing keeps a value from the last frame's curve.
        cardRt.localScale = Vector3.one;
        foreach (var c in cells) c.localScale = Vector3.one;
        okRt.localScale = Vector3.one;
        back.interactable = true;

        while (!closed && rootRt != null) yield return null;

        t = 0f;
        while (t < 0.15f && rootRt != null)
        {
            t += Time.unscaledDeltaTime;
            // k runs from 1 down to 0 over 0.15 s, fading the dim while the card shrinks from 1 to
            // 0.9.
            float k = 1f - Mathf.Clamp01(t / 0.15f);
            dim.color = new Color(0f, 0f, 0f, 0.78f * k);
            cardRt.localScale = Vector3.one * Mathf.Lerp(0.9f, 1f, k);
            yield return null;
        }
        // The root owns every object the popup created, so destroying it removes the whole popup.
        if (rootRt != null) Object.Destroy(rootRt.gameObject);
    }

    // Grows past full size, then settles back to 1.
    static float pop(float p)
    {
        // Progress is clamped to 0–1. The curve rises to 1.12 by p = 0.7 and eases back to 1. For
        // example, p 0.35 gives 0.56 and p 0.85 gives 1.06.
        p = Mathf.Clamp01(p);
        return p < 0.7f ? Mathf.Lerp(0f, 1.12f, p / 0.7f) : Mathf.Lerp(1.12f, 1f, (p - 0.7f) / 0.3f);
    }
}

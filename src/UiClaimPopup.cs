using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Light shared reward popup built over whatever layer the caller gives it:
/// full-screen dimmer, inner panel catching outside clicks, centered title
/// ribbon, up to four gifts per row (backdrop or star frame behind the icon,
/// quantity badge, optional item name under it), plus an X and a Claim
/// button. Callers own their gift list.
/// </summary>
public static class UiClaimPopup
{
    /// <summary>
    /// Cols, card size and Gap set the grid; the 136 step in Show equals CardW + Gap.
    /// </summary>
    const int Cols = 4;
    const float W = 600f;
    const float CardW = 120f;
    const float CardH = 150f;
    const float Gap = 16f;

    static readonly Vector2 Mid = new Vector2(0.5f, 0.5f);

    public class Item
    {
        public Sprite Sprite;
        public string Name;
        public long Qty;
        public int GiftType;
        public int Star;                /* star frame level for hero gifts */
    }

    public class Skin
    {
        public Sprite Panel;
        public Sprite Close;
        public Button ButtonTemplate;   /* cloned for Claim, resized to 160x60 */
        public TextMeshProUGUI Body;    /* font source for title and names */
        public TextMeshProUGUI Num;     /* font source for quantity badges */
    }

    static RectTransform rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = Mid;
        rt.pivot = Mid;
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    static Image image(string name, Transform parent, Sprite sprite, Color color,
        Vector2 pos, Vector2 size, bool sliced)
    {
        Image img = rect(name, parent, pos, size).gameObject.AddComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.raycastTarget = false;
        if (sliced) img.type = Image.Type.Sliced;
        return img;
    }

    static TextMeshProUGUI text(string name, Transform parent, TextMeshProUGUI style, string s,
        float size, Color color, Vector2 pos, Vector2 box)
    {
        TextMeshProUGUI t = rect(name, parent, pos, box).gameObject
            .AddComponent<TextMeshProUGUI>();
        t.font = style.font;
        t.fontSharedMaterial = style.fontSharedMaterial;
        t.text = s;
        t.fontSize = size;
        t.color = color;
        t.alignment = TextAlignmentOptions.Center;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.raycastTarget = false;
        return t;
    }

    /* Lay n tiles maxCols across with as-even-as-possible rows: as few rows
    as will hold them, the remainder spread over the first rows
    (5 -> 3+2, 6 -> 3+3, 7 -> 4+3, 9 -> 3+3+3). */
    public static int[] RowSizes(int n, int maxCols)
    {
        // Ceiling division; at least one row even for zero tiles.
        int rows = Mathf.Max(1, (n + maxCols - 1) / maxCols);
        int[] sizes = new int[rows];
        for (int r = 0; r < rows; r++)
            sizes[r] = n / rows + (r < n % rows ? 1 : 0);
        return sizes;
    }

    /* Center position of the i-th tile of a grid with those rows. */
    public static Vector2 GridPos(int i, int[] rowSizes, float stepX, float stepY)
    {
        int r = 0;
        // Walks down the rows until i falls inside row r; i must be below the total of rowSizes.
        while (i >= rowSizes[r]) { i -= rowSizes[r]; r++; }
        // Centers each row around x = 0 and the rows around y = 0, with row 0 on top; e.g. 3 tiles
        // at step 136 sit at -136, 0, 136.
        return new Vector2((i - (rowSizes[r] - 1) * 0.5f) * stepX,
            ((rowSizes.Length - 1) * 0.5f - r) * stepY);
    }

    /* Quantity badge offset and size within a gift card. */
    public static readonly Vector2 QtyPos = new Vector2(18f, -15f);
    public static readonly Vector2 QtySize = new Vector2(60f, 26f);

    /* Size-to-fit a quantity label centered in its badge, auto-sized 12-24. */
    public static void FitQty(TextMeshProUGUI t)
    {
        RectTransform rt = t.rectTransform;
        rt.anchorMin = rt.anchorMax = rt.pivot = Mid;
        rt.anchoredPosition = Vector2.zero;
        // Six units narrower than the badge leaves a little side padding.
        rt.sizeDelta = QtySize - new Vector2(6f, 0f);
        t.enableAutoSizing = true;
        t.fontSizeMin = 12f;
        t.fontSizeMax = 24f;
        t.textWrappingMode = TextWrappingModes.NoWrap;
        t.alignment = TextAlignmentOptions.Center;
    }

    /* Round backdrop: a bg_round_white tile tinted StarColor(0) with a dark
    inset fill, sent behind its siblings. */
    public static Image Slot(Transform parent, Vector2 pos, float size)
    {
        Sprite tile = ScrCommon.LoadSprite("Images/newui/bg_round_white");
        Image slot = image("ImageSlot", parent, tile, ScrCommon.StarColor(0),
            pos, new Vector2(size, size), true);
        slot.pixelsPerUnitMultiplier = 2f;
        image("Fill", slot.transform, tile, new Color(0.30f, 0.12f, 0.06f, 0.88f), Vector2.zero,
            new Vector2(size - 8f, size - 8f), true).pixelsPerUnitMultiplier = 2f;
        // Sent first so icons and badges added to the same card draw on top.
        slot.transform.SetAsFirstSibling();
        return slot;
    }

    /* items: gifts laid up to four per row with as-even-as-possible rows
    (RowSizes). onClaim null -> close-only. Tapping X or
    outside closes without claiming. Returns the popup root. */
    public static GameObject Show(Transform parent, Skin skin, string title,
        List<Item> items, Action onClaim)
    {
        // Max(1, ...) keeps one row of height even when the list is empty.
        int[] rows = RowSizes(Mathf.Max(1, items.Count), Cols);
        float stepY = CardH + Gap;
        int rc = rows.Length;
        float gridH = rc * CardH + (rc - 1) * Gap;
        // Panel height: 116 above the grid for the title area, and 108 below for the Claim button
        // or 40 without it.
        float H = 116f + gridH + (onClaim != null ? 108f : 40f);

        /* root: fills whatever layer the caller gives it */
        RectTransform root = rect("ClaimPopup", parent, Vector2.zero, Vector2.zero);
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.offsetMin = root.offsetMax = Vector2.zero;
        // Placed last so the popup draws above, and takes clicks before, the layer's other
        // children.
        root.SetAsLastSibling();
        Image dim = root.gameObject.AddComponent<Image>();
        dim.color = new Color(0f, 0f, 0f, 0.6f);
        Button dimBtn = root.gameObject.AddComponent<Button>();
        dimBtn.transition = Selectable.Transition.None;
        dimBtn.onClick.AddListener(delegate { UnityEngine.Object.Destroy(root.gameObject); });

        /* inner panel: swallows clicks so the dimmer only closes on outside taps */
        Image panel = image("Panel", root, skin.Panel, Color.white, Vector2.zero, new Vector2(W, H), true);
        panel.raycastTarget = true;
        // A transitionless Button takes the click so it does not reach the dimmer's close button.
        panel.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;

        /* title on a gold round badge */
        Image ribbon = image("Ribbon", panel.transform, UiShapes.Round(), UiPalette.Gold,
            new Vector2(0f, H * 0.5f - 45f), new Vector2(380f, 64f), true);
        ribbon.pixelsPerUnitMultiplier = 2f;
        image("Fill", ribbon.transform, UiShapes.Round(), new Color(0.24f, 0.155f, 0.09f, 1f),
            Vector2.zero, new Vector2(372f, 56f), true).pixelsPerUnitMultiplier = 2f;
        TextMeshProUGUI heading = text("Title", ribbon.transform, skin.Body, title,
            32f, Color.white, Vector2.zero, new Vector2(370f, 56f));
        heading.enableVertexGradient = true;
        Color gold0 = new Color(1f, 0.9f, 0.55f), gold1 = new Color(0.95f, 0.65f, 0.15f);
        heading.colorGradient = new VertexGradient(gold0, gold0, gold1, gold1);

        /* gifts */
        float topY = H * 0.5f - 116f - gridH * 0.5f;
        for (int i = 0; i < items.Count; i++)
        {
            Vector2 pos = GridPos(i, rows, 136f, stepY) + new Vector2(0f, topY);
            Item it = items[i];
            RectTransform card = rect("Gift", panel.transform, pos, new Vector2(CardW, CardH));

            /* hero gifts with a star get a star frame; other gifts a round backdrop */
            bool heroGift = (it.GiftType == 1 || it.GiftType == 2)
                && it.Star > 0;
            if (!heroGift)
                Slot(card, new Vector2(0f, 20f), 108f);

            if (it.Sprite != null)
            {
                Rect r = it.Sprite.rect;
                float side = Mathf.Min(heroGift ? 96f : 84f, Mathf.Max(r.width, r.height));
                Image icon = image("Icon", card, it.Sprite, Color.white, new Vector2(0f, 20f),
                    new Vector2(side, side), false);
                icon.preserveAspect = true;
                if (heroGift)
                    UiCardSparks.ApplyFrame(icon, it.Star, 0, false);
            }

            // Hero gifts with a star show a badge only for more than one; other gifts always show
            // one.
            if (!heroGift || it.Qty > 1)
            {
                Image qty = image("Quantity", card, null, new Color(0, 0, 0, 0.65f), QtyPos, QtySize, false);
                TextMeshProUGUI qt = text("Text", qty.transform, skin.Num, ScrCommon.FormatK(it.Qty),
                    24f, Color.white, Vector2.zero, QtySize);
                FitQty(qt);
            }

            if (!string.IsNullOrEmpty(it.Name))
            {
                TextMeshProUGUI nm = text("Name", card, skin.Body, it.Name, 20f,
                    UiPalette.Ink, new Vector2(0f, -54f), new Vector2(CardW, 40f));
                nm.enableAutoSizing = true;
                nm.fontSizeMin = 14f;
                nm.fontSizeMax = 20f;
                nm.overflowMode = TextOverflowModes.Ellipsis
;            }
        }

        /* claim */
        if (onClaim != null)
        {
            // The template is cloned and forced active and interactable, whatever state it was
            // left in.
            Button btn = UnityEngine.Object.Instantiate(skin.ButtonTemplate, panel.transform);
            btn.name = "ButtonClaim";
            btn.gameObject.SetActive(true);
            btn.interactable = true;
            btn.image.color = Color.white;
            RectTransform brt = (RectTransform)btn.transform;
            brt.anchorMin = brt.anchorMax = Mid;
            brt.pivot = Mid;
            brt.sizeDelta = new Vector2(160f, 60f);
            brt.anchoredPosition = new Vector2(0f, -H * 0.5f + 56f);
            TextMeshProUGUI lbl = btn.GetComponentInChildren<TextMeshProUGUI>(true);
            lbl.text = Lang.T("Claim");
            lbl.color = Color.black;
            lbl.fontSize = 28f;
            lbl.fontStyle = FontStyles.Bold;
            // Listeners attached in code to the template are cleared so only claiming runs on the
            // clone.
            btn.onClick.RemoveAllListeners();
            // The popup is destroyed before onClaim runs, so onClaim can open another popup
            // without this one on top.
            btn.onClick.AddListener(delegate { UnityEngine.Object.Destroy(root.gameObject); onClaim(); });
        }

        /* close X */
        Image x = image("ButtonClose", panel.transform, skin.Close, Color.white,
            new Vector2(W * 0.5f - 40f, H * 0.5f - 40f), new Vector2(71f, 70f), false);
        x.raycastTarget = true;
        Button closeBtn = x.gameObject.AddComponent<Button>();
        closeBtn.targetGraphic = x;
        closeBtn.onClick.AddListener(delegate { UnityEngine.Object.Destroy(root.gameObject); });
        x.gameObject.AddComponent<UiPressScale>();

        return root.gameObject;
    }
}

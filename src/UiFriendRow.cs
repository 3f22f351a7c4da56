/*
 * Builds one row of a friend list and provides the uGUI construction helpers that the friend card
 * also uses. Make creates a 680x164 clickable row with a rank badge, name, level and VIP chips,
 * three portrait slots and an empty "Actions" container on the right. It returns them in a Row so
 * the caller can wire clicks and fill in the actions. Make places every row at y 0, so the caller
 * must position it; Pitch (Height plus 14) is exposed for stacking. Most helpers anchor top-left,
 * where a negative y moves down.
 */
using System;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class UiFriendRow
{
    public const float Width = 680f;
    public const float Height = 164f;
    public const float Pitch = 178f;

    /// <summary>
    /// These shared sprites are assigned elsewhere. Any that is null falls back to UiShapes.Round()
    /// where it is used.
    /// </summary>
    public static Sprite SprRow, SprTip, SprGreen, SprRed, SprOrange, SprYellow, SprClose;

    public class Row
    {
        public RectTransform root;
        public Button card;
        /// <summary>
        /// Indices 0..2 match the data columns suffixed 1..3, for example Img1 to Img3.
        /// </summary>
        public Button[] slots = new Button[3];
        /// <summary>
        /// An empty 100-wide, full-height column starting at x 560, left for the caller to fill.
        /// </summary>
        public RectTransform actions;
    }

    public static Row Make(Transform parent, TMP_FontAsset fontUI, TMP_FontAsset fontTitle, DataRow data)
    {
        Row r = new Row();

        Image img = NewImage("Item", parent, SprRow != null ? SprRow : UiShapes.Round(), Color.white, true);
        r.root = img.rectTransform;
        // Top-center anchoring with position (0,0). The caller moves each row, for example to y =
        // -index * Pitch.
        TopCenter(r.root, new Vector2(0f, 0f), new Vector2(Width, Height));
        r.card = img.gameObject.AddComponent<Button>();
        r.card.targetGraphic = img;
        img.gameObject.AddComponent<UiPressScale>();

        int rankNo = data["RankNo"] == DBNull.Value ? 0 : int.Parse(data["RankNo"].ToString());
        Badge(r.root, fontTitle, rankNo, new Vector2(34f, -42f));

        TextMeshProUGUI nm = NewText("TextName", r.root, fontUI, 28f, UiPalette.CardFill, TextAlignmentOptions.Left, data["Name"].ToString());
        nm.fontStyle = FontStyles.Bold;
        nm.textWrappingMode = TextWrappingModes.NoWrap;
        nm.overflowMode = TextOverflowModes.Ellipsis;
        // Long names are cut with an ellipsis inside the 150-pixel box starting at x 126.
        TopLeft(nm.rectTransform, new Vector2(126f, -18f), new Vector2(150f, 56f));

        Chip(r.root, fontUI, new Vector2(126f, -80f), new Vector2(78f, 34f), UiPalette.Wood, UiPalette.TextOnDark, Lang.T("Lv.") + data["Lv"]);

        int vip = data["Vip"] == DBNull.Value ? 0 : int.Parse(data["Vip"].ToString());
        if (vip > 0)
        {
            Chip(r.root, fontUI, new Vector2(210f, -80f), new Vector2(76f, 34f), UiPalette.Gold, UiPalette.Ink, "VIP " + vip);
        }

        float slotPitch = 92f;
        float slotSize = 88f;
        for (int k = 1; k <= 3; k++)
        {
            // The slots sit at x 290, 382 and 474. A size of 88 against a pitch of 92 leaves
            // 4-pixel gaps.
            r.slots[k - 1] = Slot(r.root, new Vector2(290f + (k - 1) * slotPitch, -38f), data, k, slotSize);
        }

        GameObject actionsObj = new GameObject("Actions", typeof(RectTransform));
        actionsObj.transform.SetParent(r.root, false);
        r.actions = (RectTransform)actionsObj.transform;
        TopLeft(r.actions, new Vector2(560f, 0f), new Vector2(100f, Height));
        return r;
    }

    /// <summary>前五名显示皇冠（前三名另加光圈），其余名次只显示编号。</summary>
    internal static void Badge(RectTransform root, TMP_FontAsset font, int rankNo, Vector2 pos)
    {
        // Ranks 1 to 3 get a gold, silver or bronze glow. It is added before the hat so it draws
        // underneath. At 108 pixels with a (-14,14) offset it centers on the 80-pixel hat, since
        // 80 + 2 * 14 = 108.
        if (rankNo >= 1 && rankNo <= 3)
        {
            Color glow = rankNo == 1 ? UiPalette.Gold : (rankNo == 2 ? UiPalette.RankSilver : UiPalette.RankBronze);
            Image light = NewImage("Glow", root, UiShapes.Glow(), new Color(glow.r, glow.g, glow.b, 0.85f), false);
            TopLeft(light.rectTransform, pos + new Vector2(-14f, 14f), new Vector2(108f, 108f));
            light.raycastTarget = false;
        }
        if (rankNo >= 1 && rankNo <= 5)
        {
            // The hat sprite path is built from the rank number, for example Images/rank/hat_4.
            Image hat = NewImage("Hat", root, ScrCommon.LoadSprite("Images/rank/hat_" + rankNo), Color.white, false);
            TopLeft(hat.rectTransform, pos, new Vector2(80f, 80f));
            hat.raycastTarget = false;
            return;
        }
        // Ranks above 5 show a red number at size 40. A rank of 0 or below shows a dim "-" at size
        // 56.
        TopLeft(NewText("TextRank", root, font, rankNo > 0 ? 40 : 56,
            rankNo > 0 ? UiPalette.Red : UiPalette.Dim,
            TextAlignmentOptions.Center, rankNo > 0 ? rankNo.ToString() : "-").rectTransform, pos, new Vector2(80f, 80f));
    }

    internal static void Chip(RectTransform root, TMP_FontAsset font, Vector2 pos, Vector2 size, Color fill, Color text, string label)
    {
        // The chip background ignores raycasts, so clicks reach the row or card button underneath.
        Image back = NewImage("Chip", root, UiShapes.Round(), fill, true);
        TopLeft(back.rectTransform, pos, size);
        back.raycastTarget = false;
        TextMeshProUGUI lb = NewText("Text", back.rectTransform, font, 20f, text, TextAlignmentOptions.Center, label);
        Stretch(lb.rectTransform, 0f);
    }

    /// <summary>头像槽：按 Img/Star/Tier 列显示头像与星级框；没有头像时只留空槽。</summary>
    internal static Button Slot(RectTransform root, Vector2 pos, DataRow data, int slot, float size = 80f, bool big = false)
    {
        // Every slot, even an empty one, gets a translucent dark backing and a Button, so the
        // caller can always wire it.
        Image img = NewImage("Slot" + slot, root, UiShapes.Round(), new Color(0.30f, 0.18f, 0.08f, 0.45f), true);
        TopLeft(img.rectTransform, pos, new Vector2(size, size));
        Button b = img.gameObject.AddComponent<Button>();
        b.targetGraphic = img;

        // A missing ImgN column is treated the same as a DBNull value: the slot stays empty.
        object imageName = data.Table.Columns.Contains("Img" + slot) ? data["Img" + slot] : null;

        if (imageName == null || imageName == DBNull.Value)
        {
            return b;
        }
        // Rewrites every "ninja/" in the stored path to "ninja/head/", so "ninja/x" loads
        // Images/ninja/head/x.
        Image head = NewImage("ImageNinja", img.rectTransform, ScrCommon.LoadSprite("Images/" + imageName.ToString().Replace("ninja/", "ninja/head/")), Color.white, false);
        RectTransform ht = head.rectTransform;
        ht.pivot = new Vector2(0.5f, 0.5f);
        ht.anchorMax = ht.anchorMin = new Vector2(0.5f, 0.5f);
        ht.anchoredPosition = Vector2.zero;
        // The head fit depends only on big (120 or 88), not on the slot's size argument.
        UiNinjaCard.Fit(head, big ? 120f : 88f, 1f);
        head.raycastTarget = false;
        // Star and tier default to 0 through Num when their columns are absent or null.
        UiCardSparks.ApplyFrame(head, Num(data, "Star" + slot), Num(data, "Tier" + slot), big, null, true);

        return b;
    }

    /// <summary>
    /// Returns 0 for a missing column or DBNull. Convert.ToInt32 throws on text it cannot convert.
    /// </summary>
    static int Num(DataRow row, string col)
    {
        return row.Table.Columns.Contains(col) && row[col] != DBNull.Value ? Convert.ToInt32(row[col]) : 0;
    }

    public static Button ActionButton(RectTransform parent, TMP_FontAsset font, string label, Sprite sprite, Vector2 pos, Vector2 size, Action onClick, float fontSize = 26f)
    {
        // The image is sliced only when a sprite with borders is supplied. The fallback rounded
        // sprite is drawn as Simple.
        Image back = NewImage("Button" + label, parent, sprite != null ? sprite : UiShapes.Round(), Color.white, sprite != null && sprite.border.sqrMagnitude > 0);
        TopLeft(back.rectTransform, pos, size);
        Button b = back.gameObject.AddComponent<Button>();
        b.targetGraphic = back;
        // onClick is invoked only when the button is clicked, so it must be valid by then, not at
        // creation.
        b.onClick.AddListener(delegate() { onClick(); });
        back.gameObject.AddComponent<UiPressScale>();

        TextMeshProUGUI lb = NewText("Text", back.rectTransform, font, fontSize, Color.black, TextAlignmentOptions.Center, label);
        lb.fontStyle = FontStyles.Bold;
        lb.textWrappingMode = TextWrappingModes.NoWrap;
        // The label shrinks to fit, down to 60% of fontSize; for example 26 allows 15.6 to 26.
        lb.enableAutoSizing = true;
        lb.fontSizeMax = fontSize;
        lb.fontSizeMin = fontSize * 0.6f;
        // An inset of -6 pads the label 6 pixels inside each edge of the button.
        Stretch(lb.rectTransform, -6f);
        return b;
    }

    internal static Image NewImage(string name, Transform parent, Sprite sprite, Color color, bool sliced)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
        // Passing false keeps the child's local layout instead of preserving its world position.
        go.transform.SetParent(parent, false);
        Image img = go.GetComponent<Image>();
        img.sprite = sprite;
        img.color = color;
        img.type = sliced ? Image.Type.Sliced : Image.Type.Simple;
        return img;
    }

    internal static TextMeshProUGUI NewText(string name, Transform parent, TMP_FontAsset font, float size, Color color, TextAlignmentOptions align, string text)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>();
        // With a null font, the TextMeshPro default font stays in place.
        if (font != null)
        {
            t.font = font;
        }
        t.fontSize = size;
        t.color = color;
        t.alignment = align;
        t.text = text;
        // Text never takes clicks, so buttons behind labels stay clickable.
        t.raycastTarget = false;
        return t;
    }

    /// <summary>顶部居中锚定；pos.y 为负则向下排。</summary>
    public static void TopCenter(RectTransform rt, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
    }

    internal static void TopLeft(RectTransform rt, Vector2 pos, Vector2 size)
    {
        // Anchor and pivot are both top-left, so pos is the offset of the element's top-left
        // corner from the parent's top-left corner.
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
    }

    internal static void Stretch(RectTransform rt, float inset)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        // A positive inset grows the rect past the parent's edges and a negative one shrinks it
        // inside them.
        rt.offsetMin = new Vector2(-inset, -inset);
        rt.offsetMax = new Vector2(inset, inset);
    }
}

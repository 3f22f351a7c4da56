/*
 * Gives every picker the same 690×940 frame and grid layout. Apply, for pickers with a scroll
 * view, and ApplyFlat, for plain panels, set the background sprite and size and place the close
 * button. Fit computes a cell scale k from the content width and applies it to a cell root.
 * LayoutGrid uses k to place cells in rows, put each name label under its cell's visual and set
 * the content height to match. X0 and CenteredX0 give the left offset that centres a row, and
 * LabelSize divides font limits by k so text keeps its look.
 */
using UnityEngine;
using UnityEngine.UI;

/// skin กรอบ picker ใช้ร่วมกันทุก picker: กรอบ + scroll area ขนาดเดียวกัน
public static class UiPickerSkin
{
    public const int PerRow = 3;
    /// <summary>
    /// Gaps and GridNameH are in content units, added after cell sizes are multiplied by k.
    /// GridNameH is the label band reserved under each row.
    /// </summary>
    public const float GridColGap = 40f;
    public const float GridNameGap = 6f;
    public const float GridNameH = 40f;
    public const float GridRowGap = 16f;
    public const float GridEdge = 16f;

    /// ใส่ภาพกรอบให้ scroll view ของ picker ขนาด 690×940 แล้วจัด scroll area กับปุ่มปิด
    public static void Apply(GameObject panelPicker, Sprite bg)
    {
        if (bg == null || panelPicker == null) return;

        // The first of the two scroll view names found is used.
        var scroll = panelPicker.transform.Find("ScrollViewNinjaPicker")
                     ?? panelPicker.transform.Find("ScrollViewEquipPicker");
        if (scroll == null) return;
        var img = scroll.GetComponent<Image>();
        img.sprite = bg;
        img.type = Image.Type.Simple;
        img.color = Color.white;
        ((RectTransform)scroll).sizeDelta = new Vector2(690, 940);
        var area = scroll.Find("ScrollArea") as RectTransform;
        // A sizeDelta of −200, −240 makes the area 200 narrower and 240 shorter than its anchor
        // box, and it is then moved 10 down to clear the frame's border.
        if (area != null)
        {
            // เว้นขอบกรอบรอบ scroll area
            area.sizeDelta = new Vector2(-200, -240);
            area.anchoredPosition = new Vector2(0, -10);
        }
        var closeBtn = panelPicker.transform.Find("ButtonCloseNinjaPicker");
        if (closeBtn != null) ((RectTransform)closeBtn).anchoredPosition = new Vector2(330, 450);
        // Forces a layout pass so rect sizes read right after, such as content.rect.width in Fit
        // or LayoutGrid, already reflect the new frame size.
        Canvas.ForceUpdateCanvases();
    }

    /// skin สำหรับ panel ที่ไม่มี scroll view: ใส่ภาพกรอบ 690×940 จัดปุ่มปิด
    /// และวาง content ไว้ใต้หัวเรื่อง
    public static void ApplyFlat(GameObject panel, Sprite bg, string closeName, RectTransform content)
    {
        // The panel must carry an Image, since its sprite is replaced directly.
        if (bg == null || panel == null) return;
        var img = panel.GetComponent<Image>();
        img.sprite = bg;
        img.type = Image.Type.Simple;
        img.color = Color.white;
        ((RectTransform)panel.transform).sizeDelta = new Vector2(690, 940);
        var closeBtn = panel.transform.Find(closeName);
        if (closeBtn != null) ((RectTransform)closeBtn).anchoredPosition = new Vector2(330, 450);
        if (content != null)
        {
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            // Anchoring and pivoting at the top centre puts the content's top edge 170 below the
            // panel's top, whatever its height.
            content.anchoredPosition = new Vector2(0, -170);
        }
    }

    /// x0 = (กว้าง − perRow×กว้างช่อง)/2 + กว้างช่อง×pivot.x — กลางจริง
    public static float CenteredX0(RectTransform content, RectTransform item, int perRow)
    {
        float w = item.sizeDelta.x;
        // Example: content width 600, three cells 180 wide and pivot 0.5 give (600 − 540) / 2 + 90
        // = 120 for the first cell's position.
        return (content.rect.width - perRow * w) / 2f + w * item.pivot.x;
    }

    /// k = กว้าง content / (perRow × กว้างช่อง) จำกัดใน [0.5, 1.6] ใส่เป็น scale ของ root แล้วคืน k
    public static float Fit(RectTransform content, RectTransform root, int perRow)
    {
        // Example: content 600 wide and three roots 150 wide give k = 600 / 450 ≈ 1.33. A very
        // narrow content clamps at 0.5 and a very wide one at 1.6.
        float k = Mathf.Clamp(content.rect.width / (perRow * root.sizeDelta.x), 0.5f, 1.6f);
        root.localScale = Vector3.one * k;
        return k;
    }

    /// x0 = (กว้าง − perRow×กว้างช่อง×k)/2 + กว้าง×k×pivot.x
    public static float X0(RectTransform content, RectTransform root, int perRow, float k)
    {
        // Example: with k ≈ 1.33 each 150-wide root spans 200, so three fill 600, the margin is 0,
        // and the first pivot sits at 100.
        return (content.rect.width - perRow * root.sizeDelta.x * k) / 2f + root.sizeDelta.x * k * root.pivot.x;
    }

    /// วางช่องเป็น grid perRow คอลัมน์ จากขนาดภาพจริงของช่องแรก วางชื่อไว้ใต้ภาพ
    /// แล้วตั้งความสูง content ให้ scroll ได้พอดี
    public static void LayoutGrid(RectTransform content, System.Collections.Generic.List<RectTransform> items,
        int perRow, float k, string visualPath, string namePath)
    {
        // With no items, the content collapses to zero height and nothing is placed.
        if (items.Count == 0) { content.sizeDelta = new Vector2(content.sizeDelta.x, 0f); return; }
        var visual = items[0].Find(visualPath) as RectTransform;
        // Only the first item is measured, and its visual bounds in item space are applied to
        // every cell.
        var first = rectIn(items[0], visual);
        float w = first.width * k, h = first.height * k;
        // Example: a scaled visual 150 high gives a row step of 150 + 6 + 40 + 16 = 212.
        float step = w + GridColGap, rowStep = h + GridNameGap + GridNameH + GridRowGap;
        // จัด grid กึ่งกลางความกว้าง content
        float x0 = (content.rect.width - (perRow * w + (perRow - 1) * GridColGap)) / 2f;
        // ชื่ออยู่ใต้ภาพ ห่าง 6
        for (int i = 0; i < items.Count; i++)
        {
            var t = items[i];
            // Example with perRow 3: i = 4 is column 1, row 1. If the visual is 150 wide with 40
            // gaps, x0 is (600 − 530) / 2 = 35 on a 600-wide content.
            int col = i % perRow, row = i / perRow;
            t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
            // Subtracting the visual's scaled xMin and yMax moves the item so its visual's
            // top-left corner, not its pivot, lands at the grid cell's corner.
            t.anchoredPosition = new Vector2(x0 + col * step - first.xMin * k, -(UiPickerFx.TopPad + row * rowStep) - first.yMax * k);
            // Items without a name child are still positioned; only the label step is skipped.
            if (!(t.Find(namePath) is RectTransform name)) continue;
            var p = t.rect;
            name.anchorMin = name.anchorMax = new Vector2(0.5f, 0.5f);
            name.pivot = new Vector2(0.5f, 1f);
            // The label is anchored at the item's rect centre, so its offset is measured from
            // p.center. The gap is divided by k because this runs in the item's unscaled space.
            name.anchoredPosition = new Vector2(first.center.x - p.center.x, first.yMin - GridNameGap / k - p.center.y);
            // Example: step 190 at k = 1.25 gives a label width of (190 − 8) / 1.25 = 145.6 local
            // units.
            name.sizeDelta = new Vector2((step - 8f) / k, GridNameH / k);
            var tmp = name.GetComponent<TMPro.TextMeshProUGUI>();
            if (tmp != null) tmp.alignment = TMPro.TextAlignmentOptions.Top;
        }
        int rows = Mathf.CeilToInt((float)items.Count / perRow);
        // The trailing row gap is dropped. Example: 7 items in 3 columns make 3 rows, so with step
        // 212 the height is 32 + 636 − 16 = 652.
        float total = 32f + rows * rowStep - GridRowGap;
        content.sizeDelta = new Vector2(content.sizeDelta.x, total);
        // เลื่อนกลับขึ้นบนสุด
        var scroll = content.GetComponentInParent<UnityEngine.UI.ScrollRect>();
        // A normalized vertical position of 1 is the top, so a rebuilt grid starts scrolled to its
        // first row.
        if (scroll != null) scroll.verticalNormalizedPosition = 1f;
    }

    // ขอบเขตของ v ในพิกัด local ของ root
    private static Rect rectIn(Transform root, RectTransform v)
    {
        // รวม transform จาก v ขึ้นไปถึง root
        var m = Matrix4x4.identity;
        // Local TRS matrices from v up to, but not including, root are multiplied in order,
        // mapping v's local points into root's space. If v is root, the identity is kept.
        for (var x = (Transform)v; x != null && x != root; x = x.parent)
            m = Matrix4x4.TRS(x.localPosition, x.localRotation, x.localScale) * m;
        var r = v.rect;
        var a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
        var b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
        // Min and max are taken because a negative scale in the chain can swap the corners.
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    /// auto size 13–18 หารด้วย k ชดเชย scale ของช่อง
    public static void LabelSize(TMPro.TextMeshProUGUI t, float k)
    {
        t.enableAutoSizing = true;
        t.fontSizeMin = 13f / k;
        // Example: k = 1.2 gives limits of about 10.8 to 15, which show as 13 to 18 once the cell
        // is scaled.
        t.fontSizeMax = 18f / k;
    }

    /// ชื่อสีน้ำตาลเข้ม ตัวปกติ ขนาด 18
    public static void StyleName(TMPro.TextMeshProUGUI t)
    {
        // A null label is ignored, so callers may pass a missing component.
        if (t == null) return;
        t.color = new Color(0.30f, 0.18f, 0.06f);
        t.fontStyle = TMPro.FontStyles.Normal;
        t.fontSize = 18f;
        t.lineSpacing = -30f;
    }
}

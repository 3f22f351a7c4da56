/*
 * Provides picker-screen animations and row grouping. StaggerIn hides a grid cell and then grows
 * and fades it in after a delay that depends on its index. Punch and FlyTo are enumerators the
 * caller runs as coroutines: one bounces a tapped cell, the other flies an icon along a curve into
 * a target card and ends in a glow flash. Each animation advances on unscaled time and stops early
 * if its object is destroyed. UiPickerGroup merges DataTable rows that share key-column values and
 * puts a count badge on a cell.
 */
using System.Collections;
using System.Data;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public static class UiPickerFx
{
    // เข้าทีละช่อง เริ่มจากซ้ายบน
    private const float StaggerStep = 0.035f;
    /// <summary>
    /// Cap on the start delay. Index × 0.035 gives 0.49 s at index 14 and 0.525 s at index 15,
    /// which is clamped, so cells from index 15 on all start together at 0.5 s.
    /// </summary>
    private const float StaggerMax = 0.5f;
    /// <summary>
    /// Length of the grow-and-fade after the delay. Alpha is k × 1.6, so it reaches full opacity at
    /// 62.5% of this time, about 0.14 s.
    /// </summary>
    private const float StaggerDur = 0.22f;
    // tag ระดับท้ายชื่อ สีตามพื้นมืด/สว่าง: Super ม่วง, Kage ทอง
    public static string TierTag(int tier, bool onDark)
    {
        if (tier == 1) return " <color=" + (onDark ? "#D3B4FF" : "#8A4FD0") + ">[" + Lang.T("Super") + "]</color>";
        if (tier == 2) return " <color=" + (onDark ? "#FFD86B" : "#B3761A") + ">[" + Lang.T("Kage") + "]</color>";
        // Any tier other than 1 or 2, including 0 and negatives, yields an empty tag, so callers
        // can append the result to a name without checking.
        return "";
    }

    // ซ่อนไว้ก่อน แล้ว fade+โตเข้าทีละช่องตามลำดับ index
    public static void StaggerIn(MonoBehaviour owner, Transform item, int index)
    {
        // An existing CanvasGroup is reused, so repeated calls do not stack components.
        var cg = item.GetComponent<CanvasGroup>();
        if (cg == null) cg = item.gameObject.AddComponent<CanvasGroup>();
        cg.alpha = 0f;
        // The current scale is kept as the end value before zeroing, so a cell that was pre-scaled
        // (for example by a grid scale) returns to that scale, not to one.
        var target = item.localScale;
        item.localScale = Vector3.zero;
        // Examples of the delay: index 5 gives 0.175 s, and index 20 gives 0.7, which is clamped
        // to 0.5.
        owner.StartCoroutine(staggerRoutine(item, cg, target, Mathf.Min(index * StaggerStep, StaggerMax)));
    }

    private static IEnumerator staggerRoutine(Transform item, CanvasGroup cg, Vector3 target, float delay)
    {
        float t = 0f;
        while (t < delay)
        {
            // Unity's overloaded == reports a destroyed cell as null, so the routine ends instead
            // of writing to a dead object.
            if (item == null) yield break;
            yield return null; // ไม่ใช้ WaitForSeconds — หน่วงตาม unscaled time
            t += Time.unscaledDeltaTime;
        }
        t = 0f;
        while (t < StaggerDur)
        {
            if (item == null) yield break;
            float k = Mathf.Clamp01(t / StaggerDur);
            // easeOutBack เบาๆ: โตไป 1.08 ในช่วง 0-0.7 แล้วลดกลับ 1
            float s = k < 0.7f ? Mathf.Lerp(0f, 1.08f, k / 0.7f) : Mathf.Lerp(1.08f, 1f, (k - 0.7f) / 0.3f);
            // Worked values: at k = 0.35 the scale is 0.54 of target, at k = 0.7 it peaks at 1.08,
            // and at k = 0.85 it is 1.04.
            item.localScale = target * s;
            cg.alpha = Mathf.Clamp01(k * 1.6f);
            yield return null;
            t += Time.unscaledDeltaTime;
        }
        // The loop exits before k reaches 1, so the final scale and alpha are set here exactly.
        if (item == null) yield break;
        item.localScale = target;
        cg.alpha = 1f;
    }

    // เด้งป๊อบตอนเลือก: 1 -> 0.9 -> 1.1 -> 1.0
    public static IEnumerator Punch(Transform t)
    {
        // A null transform yields nothing.
        if (t == null) yield break;
        var baseScale = t.localScale;
        const float dur = 0.15f;
        for (float e = 0f; e < dur; e += Time.unscaledDeltaTime)
        {
            if (t == null) yield break;
            // At k = 0.2 the scale is 0.95. Near the end of the loop it approaches 1.1, and the
            // return to 1.0 happens in a single frame when the base scale is restored after the
            // loop.
            float k = e / dur;
            float s = k < 0.4f ? Mathf.Lerp(1f, 0.9f, k / 0.4f) : Mathf.Lerp(0.9f, 1.1f, (k - 0.4f) / 0.6f);
            t.localScale = baseScale * s;
            yield return null;
        }
        if (t != null) t.localScale = baseScale;
    }

    // ลอยหัวโลโก้วิ่งจากจุดกด (world) ไป target (RectTransform) แล้ว flash
    public static IEnumerator FlyTo(RectTransform layer, Sprite head, Vector3 fromWorld,
                                     RectTransform target, Color glow, float size)
    {
        // If any required input is null, the routine ends before it creates the flying object.
        if (layer == null || head == null || target == null) yield break;

        var go = new GameObject("PickerFly", typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        // Passing false keeps local values. The world position is assigned right after, so the
        // start point is where the press happened.
        rt.SetParent(layer, false);
        // Being the last sibling draws it above every other child of the layer.
        rt.SetAsLastSibling();
        rt.sizeDelta = new Vector2(size, size);
        rt.position = fromWorld;
        var img = go.GetComponent<Image>();
        img.sprite = head;
        // Turning off raycasts stops the flying image from catching taps meant for the cells
        // below.
        img.raycastTarget = false;

        // rect.center is in the target's local space. TransformPoint turns it into the world point
        // the flight ends at.
        Vector3 to = target.TransformPoint(target.rect.center);
        // โค้งขึ้นเล็กน้อย
        Vector3 mid = (fromWorld + to) * 0.5f + Vector3.up * Mathf.Abs(fromWorld.y - to.y) * 0.35f + Vector3.up * (size * 0.01f);
        const float dur = 0.35f;
        for (float e = 0f; e < dur; e += Time.unscaledDeltaTime)
        {
            if (go == null) yield break;
            float k = Mathf.SmoothStep(0f, 1f, e / dur);
            Vector3 p1 = Vector3.Lerp(fromWorld, mid, k);
            Vector3 p2 = Vector3.Lerp(mid, to, k);
            // The two nested lerps form a quadratic Bézier through mid, eased by SmoothStep. At k
            // = 0.5 the point is a quarter from, a half mid and a quarter to.
            rt.position = Vector3.Lerp(p1, p2, k);
            rt.localScale = Vector3.one * Mathf.Lerp(1f, 0.7f, k);
            yield return null;
        }
        if (go == null) yield break;
        // The loop stops before e reaches dur, so the icon is snapped onto the target before the
        // flash.
        rt.position = to;

        // flash ขยายไล่ fade หายเข้าการ์ด — sprite ขาว soft radial, ไม่พึ่ง shipped asset
        img.sprite = glowSprite();
        img.color = new Color(glow.r, glow.g, glow.b, 1f);
        const float fd = 0.25f;
        for (float e = 0f; e < fd; e += Time.unscaledDeltaTime)
        {
            if (go == null) yield break;
            float k = e / fd;
            // The flash grows from 0.6 to 1.6 while its alpha falls from 1 to 0 over 0.25 s.
            rt.localScale = Vector3.one * Mathf.Lerp(0.6f, 1.6f, k);
            img.color = new Color(glow.r, glow.g, glow.b, 1f - k);
            yield return null;
        }
        // The object is destroyed only if something else has not already removed it.
        if (go != null) Object.Destroy(go);
    }

    // sprite ขาว alpha fade ขอบนุ่ม — cache ไว้รอบเดียว
    private static Sprite glowSpr;
    /// <summary>
    /// The sprite is built once, on first use, and the static field returns it on every later call.
    /// </summary>
    private static Sprite glowSprite()
    {
        if (glowSpr != null) return glowSpr;
        const int s = 64;
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        for (int j = 0; j < s; j++)
        {
            for (int i = 0; i < s; i++)
            {
                // d is the distance from the centre in units of the 32-pixel radius. Alpha is (1 −
                // d)², so the centre is 1, d = 0.5 gives 0.25, and pixels at or beyond the radius,
                // including the corners, are 0.
                float d = Vector2.Distance(new Vector2(i, j), new Vector2(s / 2f, s / 2f)) / (s / 2f);
                float a = Mathf.Clamp01(1f - d);
                tex.SetPixel(i, j, new Color(1f, 1f, 1f, a * a));
            }
        }
        tex.Apply();
        // The pivot is centred at 100 pixels per unit. The Image draws it at the object's
        // sizeDelta, so the texture size does not fix the on-screen size.
        glowSpr = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
        return glowSpr;
    }

    // เว้นขอบด้านบนของ grid
    public const float TopPad = 16f;
}

/// รวมช่อง picker ที่ค่าคอลัมน์ key ซ้ำกัน เก็บจำนวน + แถวตัวแทน
public static class UiPickerGroup
{
    /// <summary>
    /// row is the first row seen for a key, rows holds every matching row including that first one,
    /// and count equals rows.Count.
    /// </summary>
    public struct Group { public DataRow row; public int count; public System.Collections.Generic.List<DataRow> rows; }

    public static System.Collections.Generic.List<Group> Build(DataTable dt, params string[] keyCols)
    {
        // This overload keeps every row.
        return Build(dt, null, keyCols);
    }

    // include = กรองแถว (null = เอาทุกแถว)
    public static System.Collections.Generic.List<Group> Build(DataTable dt, System.Func<DataRow, bool> include, params string[] keyCols)
    {
        var list = new System.Collections.Generic.List<Group>();
        // A null table gives an empty list, not null.
        if (dt == null) return list;
        // Maps each key to its position in the list, so groups stay in order of first appearance.
        var index = new System.Collections.Generic.Dictionary<string, int>();
        var sb = new System.Text.StringBuilder();
        foreach (DataRow row in dt.Rows)
        {
            if (include != null && !include(row)) continue;
            sb.Length = 0;
            foreach (var k in keyCols)
            {
                // Key columns missing from the table are skipped. If none exist, every row builds
                // the same key and all included rows form one group.
                if (!dt.Columns.Contains(k)) continue;
                // Each value is followed by '|'. For example, values 3 and A give the key "3|A|".
                sb.Append(row[k]).Append('|');
            }
            string key = sb.ToString();
            if (index.TryGetValue(key, out int i))
            {
                // Group is a struct, so the list hands back a copy. The updated copy must be
                // written back or the count increment is lost.
                var g = list[i];
                g.count++;
                g.rows.Add(row);
                list[i] = g;
            }
            else
            {
                index[key] = list.Count;
                list.Add(new Group { row = row, count = 1, rows = new System.Collections.Generic.List<DataRow> { row } });
            }
        }
        return list;
    }

    // ติด badge "xN" มุมซ้ายบน; count<=1 → ซ่อน — badge ที่สร้างไว้แล้วหาด้วยชื่อ
    public static void Badge(Transform item, int count, int selected = 0, float k = 1f)
    {
        // A badge made earlier is searched for first directly under the cell, then under its
        // ImageIcon child, where this method creates it when that child exists.
        var badge = item.Find("CountBadge");
        // badge อาจอยู่ใต้ ImageIcon
        if (badge == null && item.Find("ImageIcon") != null) badge = item.Find("ImageIcon").Find("CountBadge");
        // Counts of 1 or less hide an existing badge and never create one.
        if (count <= 1)
        {
            if (badge != null) badge.gameObject.SetActive(false);
            return;
        }
        // badge ติดบน icon โดยตรงถ้ามี ไม่งั้นติดบน item
        var target = item.Find("ImageIcon") ?? item;
        if (badge == null)
        {
            var go = new GameObject("CountBadge", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(target, false);
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0f, 1f); // แนบมุมซ้ายบน
            rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
            // Dividing by the cell scale k keeps the badge at 56×26 on screen. For example, k =
            // 1.4 gives 40×18.6 before the parent scale.
            rt.sizeDelta = new Vector2(56f, 26f) / k; // หารด้วย k ชดเชย scale ของช่อง
            rt.anchoredPosition = new Vector2(2f, -2f) / k;
            var img = go.GetComponent<Image>();
            img.sprite = ScrCommon.LoadSprite("Images/newui/bg_round_white");
            // Sliced drawing lets the rounded background stretch without distorting its corners.
            img.type = Image.Type.Sliced;
            img.color = new Color(0.16f, 0.09f, 0.04f, 0.95f);
            img.raycastTarget = false;
            var textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textGo.transform.SetParent(go.transform, false);
            var trt = (RectTransform)textGo.transform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = trt.offsetMax = Vector2.zero;
            var tmp = textGo.GetComponent<TextMeshProUGUI>();
            tmp.alignment = TextAlignmentOptions.Center;
            // ใช้ฟอนต์ตัวเลข ถ้ามี
            if (UiNinjaCard.NumFont(out var nf, out var nm))
            {
                tmp.font = nf; tmp.fontSharedMaterial = nm;
            }
            // Font size limits are divided by k too, so the text looks 13–24 after the cell's
            // scale.
            tmp.enableAutoSizing = true; tmp.fontSizeMin = 13f / k; tmp.fontSizeMax = 24f / k;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.color = new Color(1f, 0.85f, 0.25f);
            tmp.raycastTarget = false;
            badge = go.transform;
        }
        badge.gameObject.SetActive(true);
        // Moving the badge to last sibling each call keeps it drawn over siblings added after it.
        badge.SetAsLastSibling();
        // มีที่เลือกแล้ว → เลือก/ทั้งหมด, ไม่งั้น → x{ทั้งหมด}
        // With a selection it shows "2/5"; otherwise it shows "x5".
        badge.Find("Text").GetComponent<TextMeshProUGUI>().text = selected > 0 ? selected + "/" + count : "x" + count.ToString();
    }
}

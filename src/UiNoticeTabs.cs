/*
 * Builds a news panel in code from a DataTable of notice rows. Build loads the tab sprites,
 * removes an earlier panel under the host, copies fonts from two template texts and calls build.
 * build lays out a title, a horizontally scrolling strip with one button per row, and an empty
 * Detail container, then shows row 0. Each tab click goes through select, which restyles every
 * tab, scrolls the chosen one into view, rebuilds the Detail children through buildDetail and may
 * fade them in. All row text is read through cell, which prefers the "2" columns when vi is set.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

/// <summary>
/// News panel built in code:
///   - one tab per notice row, laid out horizontally inside a ScrollRect
///     viewport; the selected tab swaps sprite and text color
///   - the selected row shows a date strip (date_bar) + red heading + brown
///     bullet lines, fading in over 0.18 s.
/// Translated ("2") columns fall back to the original text per cell so a
/// missing translation never shows empty.
/// </summary>
public class UiNoticeTabs : MonoBehaviour
{
    private static readonly Color InkBrown = new Color(0.231f, 0.141f, 0.071f);
    private static readonly Color TitleRed = new Color(0.604f, 0.165f, 0.071f);
    private static readonly Color DateGreen = new Color(0.180f, 0.420f, 0.188f);
    private static readonly Color BulletGold = new Color(0.690f, 0.478f, 0.118f);
    private static readonly Color TabTextOff = new Color(0.949f, 0.890f, 0.753f);

    // Tabs are 170x62 with an 8 px gap. Rows wider than the 450 px viewport
    // scroll; narrower rows are centered.
    private const float AreaW = 450f;
    private const float TabW = 170f;
    private const float TabH = 62f;
    private const float TabGap = 8f;

    /// <summary>
    /// Taken from the template texts in Build, so every text created here shares their font and
    /// material.
    /// </summary>
    private TMP_FontAsset titleFont, bodyFont;
    private Material titleMat, bodyMat;
    private Sprite spOn, spOff, spBar;
    private DataTable dt;
    private bool vi;

    /// <summary>
    /// One entry per table row, in dt.Rows order; filled in build and restyled in select.
    /// </summary>
    private Image[] tabImgs;
    private TextMeshProUGUI[] tabTxts;
    private RectTransform detail;
    private CanvasGroup detailGroup;
    private RectTransform tabContent;
    /// <summary>
    /// Starts at -1 so the first select(0) call is not skipped by the same-index guard.
    /// </summary>
    private int selected = -1;

    /// <summary>
    /// Returns null and builds nothing when host or data is null, the table has no rows, or either
    /// tab sprite fails to load.
    /// </summary>
    public static UiNoticeTabs Build(RectTransform host, TextMeshProUGUI titleTpl,
        TextMeshProUGUI bodyTpl, DataTable data, bool vietnamese)
    {
        Sprite on = ScrCommon.LoadSprite("Images/notice/tab_on");
        Sprite off = ScrCommon.LoadSprite("Images/notice/tab_off");
        if (host == null || data == null || data.Rows.Count == 0
            || on == null || off == null) return null;
        // Replaces a panel from an earlier call so repeated builds do not stack; Destroy is
        // deferred, so the old object lingers until the end of the frame.
        Transform old = host.Find("NoticeTabs");
        if (old != null) Destroy(old.gameObject);

        GameObject root = new GameObject("NoticeTabs", typeof(RectTransform));
        root.transform.SetParent(host, false);
        RectTransform rt = (RectTransform)root.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        // Height 590 = 440 for the detail area, 70 for the tab strip and 80 for the title and
        // gaps.
        rt.sizeDelta = new Vector2(AreaW, 440f + 70f + 80f); // detail + tabs + gap
        rt.anchoredPosition = Vector2.zero;

        UiNoticeTabs t = root.AddComponent<UiNoticeTabs>();
        t.titleFont = titleTpl.font;
        t.titleMat = titleTpl.fontSharedMaterial;
        t.bodyFont = bodyTpl.font;
        t.bodyMat = bodyTpl.fontSharedMaterial;
        t.spOn = on;
        t.spOff = off;
        // The date strip is optional; buildDetail skips it when this sprite is null.
        t.spBar = ScrCommon.LoadSprite("Images/notice/date_bar");
        t.dt = data;
        t.vi = vietnamese;
        // build must run after the fields above are set, since it reads the fonts, sprites and
        // table.
        t.build(rt);
        return t;
    }

    private void build(RectTransform root)
    {
        text(root, "Title", Lang.T("News"), 38f, titleFont, titleMat, TitleRed,
            TextAlignmentOptions.Center, new Vector2(0f, 262f), new Vector2(AreaW, 52f));

        GameObject view = new GameObject("TabView",
            typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect), typeof(Image));
        view.transform.SetParent(root, false);
        // A fully transparent Image gives the ScrollRect something to receive drags across the
        // whole viewport.
        view.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f); // pointer target
        RectTransform vr = (RectTransform)view.transform;
        vr.anchorMin = vr.anchorMax = new Vector2(0.5f, 0.5f);
        vr.pivot = new Vector2(0.5f, 0.5f);
        vr.sizeDelta = new Vector2(AreaW, TabH + 8f);
        vr.anchoredPosition = new Vector2(0f, 206f);

        GameObject content = new GameObject("Tabs", typeof(RectTransform));
        content.transform.SetParent(view.transform, false);
        tabContent = (RectTransform)content.transform;
        int n = dt.Rows.Count;
        // Example: 3 rows give 3*170 + 2*8 = 526 px, wider than 450, so the strip scrolls; 2 rows
        // give 348 px and are centered with left = (450-348)/2 = 51.
        float w = n * TabW + (n - 1) * TabGap;
        tabContent.anchorMin = tabContent.anchorMax = new Vector2(0f, 0.5f);
        tabContent.pivot = new Vector2(0f, 0.5f);
        // Content is never narrower than the viewport, so a short strip has no room to move under
        // Clamped scrolling.
        tabContent.sizeDelta = new Vector2(Mathf.Max(w, AreaW), TabH);
        float left = w < AreaW ? (AreaW - w) * 0.5f : 0f;

        ScrollRect sr = view.GetComponent<ScrollRect>();
        sr.content = tabContent;
        sr.viewport = vr;
        sr.horizontal = true;
        sr.vertical = false;
        sr.movementType = ScrollRect.MovementType.Clamped;
        sr.scrollSensitivity = 20f;

        tabImgs = new Image[n];
        tabTxts = new TextMeshProUGUI[n];
        for (int i = 0; i < n; i++)
        {
            GameObject go = new GameObject("Tab" + i,
                typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(tabContent, false);
            RectTransform tr = (RectTransform)go.transform;
            tr.pivot = new Vector2(0f, 0.5f);
            tr.anchorMin = tr.anchorMax = new Vector2(0f, 0.5f);
            tr.sizeDelta = new Vector2(TabW, TabH);
            tr.anchoredPosition = new Vector2(left + i * (TabW + TabGap), 0f);
            tabImgs[i] = go.GetComponent<Image>();
            Button b = go.GetComponent<Button>();
            b.transition = Selectable.Transition.None; // no grey overlay
            // Copied per iteration so each listener captures its own index rather than the shared
            // loop variable.
            int idx = i;
            b.onClick.AddListener(() => { select(idx, animate: true); });
            go.AddComponent<UiPressScale>();

            // Centered label, up to two lines, kept clear of the tab art's
            // left hook (61.2 px) and right edge (12 px).
            TextMeshProUGUI label = text(tr, "Text", cell(i, "Title"), 22f, titleFont, titleMat,
                TabTextOff, TextAlignmentOptions.Center, Vector2.zero, Vector2.zero);
            RectTransform lr = label.rectTransform;
            lr.anchorMin = Vector2.zero;
            lr.anchorMax = Vector2.one;
            // Offsets leave a text box of 170-61.2-12 = 96.8 by 58 px, the same numbers passed to
            // fitTwoLines below.
            lr.offsetMin = new Vector2(64f - 2.8f, 2f);
            lr.offsetMax = new Vector2(-12f, -2f);
            // Negative spacing pulls a two-line label tight enough to fit the 62 px tab.
            label.lineSpacing = -10f;
            label.textWrappingMode = TextWrappingModes.Normal;
            label.overflowMode = TextOverflowModes.Truncate;
            fitTwoLines(label, TabW - 64f + 2.8f - 12f, TabH - 4f);
            tabTxts[i] = label;
        }

        GameObject d = new GameObject("Detail", typeof(RectTransform), typeof(CanvasGroup));
        d.transform.SetParent(root, false);
        detail = (RectTransform)d.transform;
        detail.anchorMin = detail.anchorMax = new Vector2(0.5f, 0.5f);
        detail.pivot = new Vector2(0.5f, 0.5f);
        detail.sizeDelta = new Vector2(AreaW, 440f);
        // Centered at y -70, the 440 px box spans y 150 down to -290, below the tab strip at y
        // 206.
        detail.anchoredPosition = new Vector2(0f, -70f);
        detailGroup = d.GetComponent<CanvasGroup>();

        // Shows the first row at once at full alpha, with no fade.
        select(0, animate: false);
    }

    private string cell(int row, string col)
    {
        DataRow r = dt.Rows[row];
        // When vi is set, uses the "2" column if it exists and holds a non-null, non-empty value;
        // otherwise returns the base column. Example: vi true and Title2 empty gives Title.
        if (vi && dt.Columns.Contains(col + "2") && r[col + "2"] != DBNull.Value
            && r[col + "2"].ToString() != "")
            return r[col + "2"].ToString();
        return r[col].ToString();
    }

    private void select(int idx, bool animate)
    {
        // Clicking the tab already shown does nothing: no rebuild and no fade.
        if (idx == selected) return;
        selected = idx;
        for (int i = 0; i < tabImgs.Length; i++)
        {
            bool on = i == idx;
            tabImgs[i].sprite = on ? spOn : spOff;
            tabTxts[i].color = on ? InkBrown : TabTextOff;
        }
        scrollTabIntoView(idx);
        // The old detail objects are cleared before the new ones are built; their removal is
        // deferred to the end of the frame.
        for (int i = detail.childCount - 1; i >= 0; i--)
            Destroy(detail.GetChild(i).gameObject);
        buildDetail(idx);
        if (animate)
        {
            // Cancels a fade still running from an earlier click, and the position reset drops any
            // mid-fade offset so fadeIn records the rest position as its target.
            StopAllCoroutines();
            detail.anchoredPosition = new Vector2(0f, -70f);
            StartCoroutine(fadeIn());
        }
        else detailGroup.alpha = 1f;
    }

    /// <summary>Scroll the tab strip just enough to keep the selected tab
    /// fully visible in the viewport.</summary>
    private void scrollTabIntoView(int idx)
    {
        RectTransform vr = (RectTransform)tabContent.parent;
        // Tab edges in content space. Example: idx 3 gives left 534 and right 704; with x = 0 and
        // a 450 px viewport, right overflows, so x becomes 450-704 = -254.
        float left = idx * (TabW + TabGap);
        float right = left + TabW;
        float x = tabContent.anchoredPosition.x;
        if (left + x < 0f) x = -left;
        else if (right + x > vr.rect.width) x = vr.rect.width - right;
        // With 4 rows the content is 704 px wide, so minX = -254 and the example above is kept; a
        // strip no wider than the viewport gets minX 0 and never moves.
        float minX = Mathf.Min(0f, vr.rect.width - tabContent.sizeDelta.x);
        tabContent.anchoredPosition = new Vector2(Mathf.Clamp(x, minX, 0f), tabContent.anchoredPosition.y);
    }

    private void buildDetail(int idx)
    {
        if (spBar != null)
        {
            GameObject bar = new GameObject("DateBar", typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(detail, false);
            RectTransform br = (RectTransform)bar.transform;
            br.pivot = new Vector2(0.5f, 1f);
            br.anchorMin = br.anchorMax = new Vector2(0.5f, 1f);
            br.sizeDelta = new Vector2(430f, 52f);
            br.anchoredPosition = Vector2.zero;
            Image bi = bar.GetComponent<Image>();
            bi.sprite = spBar;
            bi.raycastTarget = false;
        }
        TextMeshProUGUI date = text(detail, "Date", cell(idx, "Dates"), 22f, titleFont, titleMat,
            DateGreen, TextAlignmentOptions.Left, Vector2.zero, new Vector2(320f, 44f));
        RectTransform dr = date.rectTransform;
        dr.anchorMin = dr.anchorMax = new Vector2(0.5f, 1f);
        date.rectTransform.pivot = new Vector2(0f, 0.5f);   // x=-115 is the left glyph edge
        date.rectTransform.sizeDelta = new Vector2(320f, 44f);
        date.rectTransform.anchoredPosition = new Vector2(-130f + 15f, -26f);
        // Date shrinks between 24 and 14 to stay inside its 320x44 box.
        date.enableAutoSizing = true;
        date.fontSizeMax = 24f;
        date.fontSizeMin = 14f;

        TextMeshProUGUI head = text(detail, "Heading", cell(idx, "Title"), 32f, titleFont,
            titleMat, TitleRed, TextAlignmentOptions.Center, Vector2.zero,
            new Vector2(430f, 48f));
        RectTransform hr = head.rectTransform;
        hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 1f);
        head.rectTransform.pivot = new Vector2(0.5f, 1f);
        head.rectTransform.anchoredPosition = new Vector2(0f, -70f);
        // Heading shrinks between 32 and 18 to fit its 430x48 box.
        head.enableAutoSizing = true;
        head.fontSizeMax = 32f;
        head.fontSizeMin = 18f;

        // Info is split on newlines; lines that are empty after Trim are dropped, which also
        // removes a trailing carriage return.
        string[] lines = cell(idx, "Info").Split('\n');
        float y = -132f;
        const float textLeft = -181f;
        const float wrapW = 380f;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // Each line is sized to its wrapped height, then stacked with a
            // 14 px gap and a gold diamond bullet in front.
            TextMeshProUGUI tx = text(detail, "Line", line, 26f, bodyFont, bodyMat, InkBrown,
                TextAlignmentOptions.TopLeft, Vector2.zero, new Vector2(wrapW, 40f));
            RectTransform lr = tx.rectTransform;
            lr.anchorMin = lr.anchorMax = new Vector2(0.5f, 1f);
            tx.rectTransform.pivot = new Vector2(0f, 1f);
            tx.lineSpacing = 10f;
            // Height is measured at the 380 px wrap width and rounded up, so a line that wraps
            // takes more room and pushes the next line down by that height plus 14.
            float h = Mathf.Ceil(tx.GetPreferredValues(line, wrapW, 0f).y);
            tx.rectTransform.sizeDelta = new Vector2(wrapW, h);
            tx.rectTransform.anchoredPosition = new Vector2(textLeft, y);

            GameObject dot = new GameObject("Dot", typeof(RectTransform), typeof(Image));
            dot.transform.SetParent(detail, false);
            RectTransform dotRt = (RectTransform)dot.transform;
            dotRt.anchorMin = dotRt.anchorMax = new Vector2(0.5f, 1f);
            dotRt.pivot = new Vector2(0.5f, 0.5f);
            dotRt.sizeDelta = new Vector2(11f, 11f);
            dotRt.localRotation = Quaternion.Euler(0f, 0f, 45f);
            // Bullet sits 18 px left of the text and 17 px below the line's top, near the middle
            // of its first line.
            dotRt.anchoredPosition = new Vector2(textLeft - 18f, y - 17f);
            Image di = dot.GetComponent<Image>();
            di.color = BulletGold;
            di.raycastTarget = false;

            y -= h + 14f;
        }
    }

    /// <summary>
    /// Runs on unscaled time, so it still plays when Time.timeScale is 0. Example: at t = 0.09, k =
    /// 0.5, alpha is 0.5 and the panel sits 6 px below its rest spot.
    /// </summary>
    private IEnumerator fadeIn()
    {
        float t = 0f;
        detailGroup.alpha = 0f;
        Vector2 p = detail.anchoredPosition;
        while (t < 0.18f)
        {
            t += Time.unscaledDeltaTime;
            float k = Mathf.Clamp01(t / 0.18f);
            detailGroup.alpha = k;
            detail.anchoredPosition = new Vector2(p.x, p.y - 12f * (1f - k));
            yield return null;
        }
        detailGroup.alpha = 1f;
        detail.anchoredPosition = p;
    }

    /// <summary>
    /// Creates a centered text with raycasts off, so labels never block tab clicks; callers reset
    /// anchors and pivot afterward as needed.
    /// </summary>
    private static TextMeshProUGUI text(Transform parent, string name, string value,
        float size, TMP_FontAsset font, Material mat, Color color,
        TextAlignmentOptions align, Vector2 pos, Vector2 sz)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = sz;
        rt.anchoredPosition = pos;
        TextMeshProUGUI tx = go.GetComponent<TextMeshProUGUI>();
        tx.font = font;
        tx.fontSharedMaterial = mat;
        tx.text = value;
        tx.fontSize = size;
        tx.color = color;
        tx.alignment = align;
        tx.raycastTarget = false;
        return tx;
    }

    // Step the font size down from 22 to 12 until the text fits the label
    // box and wraps to at most 2 lines; below 12 it stays at 12.
    private static void fitTwoLines(TextMeshProUGUI tx, float w, float h)
    {
        // Auto-sizing is turned off so the size set in the loop is the one kept.
        tx.enableAutoSizing = false;
        for (float s = 22f; s >= 12f; s -= 1f)
        {
            tx.fontSize = s;
            Vector2 p = tx.GetPreferredValues(tx.text, w, 0f);
            // The mesh is regenerated so textInfo.lineCount reflects the size just set; for
            // example, a title that wraps to 3 lines at 22 keeps stepping down until it fits in 2.
            tx.ForceMeshUpdate(true, true);
            if (p.y <= h && p.x <= w && tx.textInfo.lineCount <= 2) return;
        }
    }
}

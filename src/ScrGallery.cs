using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

public class ScrGallery : MonoBehaviour
{
    public GameObject btnNinja, btnEquip, panelNinja, panelEquip;
    public Transform panel, panel2;
    public Image item, item2;
    // Tab chip sprites.
    public Sprite spTab, spTabActive;
    // Height of the bar that sits above the grid's top rim.
    private const float TabBarHeight = 60f;
    private const float TabBarGap = 12f;

    // Locked slots draw as a plain dark silhouette.
    private static readonly Color Silhouette = new Color(0.06f, 0.05f, 0.05f);

    IEnumerator Start()
    {
        // Listeners are only added after the load completes, so panels cannot be switched while
        // the grids are still being built.
        yield return load();

        btnNinja.GetComponent<Button>().onClick.AddListener(() =>
        {
            // Each button hides itself and shows the other one, so only the button for the hidden
            // panel is visible.
            btnNinja.SetActive(false);
            btnEquip.SetActive(true);
            panelNinja.SetActive(true);
            panelEquip.SetActive(false);
        });

        btnEquip.GetComponent<Button>().onClick.AddListener(() =>
        {
            btnNinja.SetActive(true);
            btnEquip.SetActive(false);
            panelNinja.SetActive(false);
            panelEquip.SetActive(true);
        });
    }

    public IEnumerator load()
    {
        DataSet ds = null;
        // P3Gallery returns both galleries in one result set:
        // table 0 = ninja, table 1 = equipment
        yield return ConnectSv.Connect.Exec4(
            "EXECUTE dbo.P3Gallery", r => ds = r);
        // With no data or fewer than two tables, both grids stay as they are in the scene.
        if (ds == null || ds.Tables.Count < 2) yield break;

        // Each grid gets a star-rank tab bar when the slots carry ranks
        // (Star 0 = unranked, no bar for purely unranked content).
        if (!buildStarTabs(panel, item, ds.Tables[0], true))
            buildGrid(panel, item, ds.Tables[0], true);
        if (!buildStarTabs(panel2, item2, ds.Tables[1], false))
            buildGrid(panel2, item2, ds.Tables[1], false);
    }

    // Star rank of a row, 0 when unranked.
    private static int starOf(DataRow row)
    {
        int s;
        // A null, empty or non-numeric Star leaves s at 0, so the row counts as unranked.
        int.TryParse(row["Star"].ToString(), out s);
        return s;
    }

    private void buildGrid(Transform panel, Image itemTemplate, DataTable dt, bool isNinja,
        Func<DataRow, bool> include = null)
    {
        // Purge the previous grid (so a tab switch rebuilds in place) but keep
        // the hidden template — it is our source to clone from.
        for (int i = panel.childCount - 1; i >= 0; i--)
        {
            Transform ch = panel.GetChild(i);
            // The template is the only child kept, so reading its position below still gives the
            // first cell's place.
            if (ch != itemTemplate.transform) Destroy(ch.gameObject);
        }
        // Reset the scroll so a freshly filtered grid starts at the top.
        RectTransform gridRT = panel.GetComponent<RectTransform>();
        gridRT.anchoredPosition = new Vector2(gridRT.anchoredPosition.x, 0f);
        var svRoot = panel.GetComponentInParent<ScrollRect>(true);
        if (svRoot != null) svRoot.StopMovement();
        // The template must be active while it is cloned so the copies start active; it is hidden
        // again after the loop.
        itemTemplate.gameObject.SetActive(true);

        // Lay out the grid with 4 items per row
        float offsetX = itemTemplate.transform.position.x;
        float offsetY = itemTemplate.transform.position.y;
        float baseX = offsetX, baseY = offsetY;
        int col = 0;
        foreach (DataRow row in dt.Rows)
        {
            if (include != null && !include(row)) continue;
            col++;
            // Owned can arrive as a boolean or a numeric column, so both text forms count as
            // owned.
            bool owned = row["Owned"].ToString() == "True" || row["Owned"].ToString() == "1";
            int star = starOf(row);
            Image newImage = Instantiate(itemTemplate);
            newImage.transform.SetParent(panel, false);
            // Placed in world space relative to the template's own position, so the template marks
            // the first cell.
            newImage.transform.position = new Vector2(baseX, baseY);
            // Locked slots hide the rank stars too.
            ScrCommon.AddSlot(newImage.gameObject, owned ? star : 0, null, 142f, false);
            // Ninja portraits come from the head/ sub-folder.
            string imgPath = row["Img"].ToString();
            // Only the first "ninja/" in the path gains the head/ segment; equipment paths are
            // used unchanged.
            if (isNinja) imgPath = imgPath.Replace("ninja/", "ninja/head/");
            newImage.sprite = ScrCommon.LoadSprite("Images/" + imgPath);
            // Locked slots render as a dark silhouette.
            newImage.color = owned ? Color.white : Silhouette;
            TextMeshProUGUI nt = newImage.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            Transform unknown = newImage.transform.Find("TextUnknown");
            nt.text = ScrCommon.NameOf(row);
            // Use the TextUnknown flag to show/hide the fields around the sprites
            if (unknown != null) unknown.gameObject.SetActive(!owned);

            // 4 per row: advance column, wrap into the next row
            // (it gives the grid a bit of spacing).
            if (col % 4 == 0)
            {
                baseX = offsetX;
                baseY -= 210f;
            }
            else
            {
                baseX += 150f;
            }
        }

        itemTemplate.gameObject.SetActive(false);

        // Size the grid to its cells so the ScrollRect can scroll it like
        // the other panels (cells were left off the layout in the scene).
        int rows = (col + 3) / 4;
        gridRT.sizeDelta = new Vector2(0f, rows == 0 ? 0f : (rows - 1) * 210f + 200f);
    }

    // Star-rank tab bar: All + one tab per distinct Star above 0 (unranked
    // content gets no bar). The clipping ScrollRect is shortened and the bar
    // is placed just above its top rim. Returns false when no bar exists
    // (no ScrollRect or every slot unranked).
    private bool buildStarTabs(Transform grid, Image itemTemplate, DataTable dt, bool isNinja)
    {
        var sv = grid.GetComponentInParent<ScrollRect>(true);
        if (sv == null) return false;
        var svRT = (RectTransform)sv.transform;

        var stars = new List<int>();
        foreach (DataRow row in dt.Rows)
        {
            int s = starOf(row);
            // Unranked rows (0 or unparsable Star) get no tab of their own; they appear only under
            // All.
            if (s > 0 && !stars.Contains(s)) stars.Add(s);
        }
        if (stars.Count == 0) return false;
        // Descending order, so the highest rank comes straight after All.
        stars.Sort((a, b) => b.CompareTo(a));

        // Carve the bar and its gap out of the ScrollRect's own height,
        // keeping its bottom edge in place.
        float barH = TabBarHeight + TabBarGap;
        // Runs once per grid at load; calling this again would shrink the ScrollRect by another 72
        // and add a second bar.
        svRT.sizeDelta = new Vector2(svRT.sizeDelta.x,
            svRT.sizeDelta.y - (barH));
        // Shifting down by half the removed height keeps the bottom edge fixed for a centre pivot:
        // height 800 loses 72 and y moves by 36.
        svRT.anchoredPosition = new Vector2(svRT.anchoredPosition.x,
            svRT.anchoredPosition.y - (barH * 0.5f));

        var barGo = new GameObject("StarTabs",
            typeof(RectTransform), typeof(HorizontalLayoutGroup));
        barGo.transform.SetParent(svRT.parent, false);
        RectTransform barRT = (RectTransform)barGo.transform;
        barRT.anchorMin = barRT.anchorMax = svRT.anchorMin;
        barRT.pivot = new Vector2(0.5f, 0f);          // anchored just above the rim
        barRT.sizeDelta = new Vector2(svRT.sizeDelta.x, TabBarHeight);
        // Top edge of the shortened ScrollRect in its parent's space. Example: y 0, height 728,
        // pivot 0.5 gives rimTop = 364; the bar's bottom pivot then sits at 370, which splits the
        // gap evenly around the rim.
        float rimTop = svRT.anchoredPosition.y + svRT.sizeDelta.y * (1f - svRT.pivot.y);
        float barCx = svRT.anchoredPosition.x + svRT.sizeDelta.x * (0.5f - svRT.pivot.x);
        barRT.anchoredPosition = new Vector2(barCx, rimTop + TabBarGap * 0.5f);
        var hlg = barGo.GetComponent<HorizontalLayoutGroup>();
        hlg.spacing = 8f;
        hlg.childAlignment = TextAnchor.MiddleCenter;
        hlg.childControlWidth = hlg.childControlHeight = true;
        hlg.childForceExpandWidth = hlg.childForceExpandHeight = true;

        var tabs = new List<KeyValuePair<int, Image>>();
        // Every tab click rebuilds the whole grid from the same table with a star filter.
        Action<int> select = star =>
        {
            foreach (var t in tabs)
            {
                bool active = t.Key == star;
                t.Value.sprite = active ? spTabActive : spTab;
                // The active tab is disabled so clicking it again cannot trigger a redundant
                // rebuild.
                t.Value.GetComponent<Button>().interactable = !active;
            }
            // All shows every slot, unranked included.
            buildGrid(grid, itemTemplate, dt, isNinja, star == 0 ? null : (Func<DataRow, bool>)(r => starOf(r) == star));
        };

        TMP_FontAsset font = itemTemplate.transform.GetChild(0)
            .GetComponent<TextMeshProUGUI>().font;
        tabs.Add(makeStarTab(barGo.transform, 0, font, select));
        foreach (int s in stars) tabs.Add(makeStarTab(barGo.transform, s, font, select));
        // Selecting All builds the grid here, so load() only calls buildGrid itself when this
        // method returns false.
        select(0); // default: All
        return true;
    }

    // Star chips: a sliced tab button with a label, plus a star icon for ranked tabs.
    private KeyValuePair<int, Image> makeStarTab(Transform bar,
        int star, TMP_FontAsset font, Action<int> onSelect)
    {
        var go = new GameObject(star == 0 ? "TabAll" : "TabStar" + star,
            typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(bar, false);
        Image img = go.GetComponent<Image>();
        img.sprite = spTab;
        img.type = Image.Type.Sliced;
        Button b = go.GetComponent<Button>();
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(() => onSelect(star));
        // Button transitions are off, so this component is what gives the press its visual
        // feedback.
        go.AddComponent<UiPressScale>();

        // Label child inside the cell.
        var labelGo = new GameObject("Text",
            typeof(RectTransform), typeof(TextMeshProUGUI));
        labelGo.transform.SetParent(go.transform, false);
        RectTransform lrt = (RectTransform)labelGo.transform;
        TextMeshProUGUI lt = labelGo.GetComponent<TextMeshProUGUI>();
        lt.font = font;
        lt.fontSize = 24f;
        lt.fontStyle = FontStyles.Bold;
        lt.color = Color.black;
        lt.raycastTarget = false;
        if (star == 0)
        {
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = lrt.offsetMax = Vector2.zero;
            lt.alignment = TextAlignmentOptions.Center;
            lt.text = Lang.T("All");
        }
        else
        {
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = new Vector2(0.5f, 1f);
            lrt.offsetMin = Vector2.zero;
            // The number fills the left half plus 2 units, and right alignment places it against
            // the centre line, where the icon begins.
            lrt.offsetMax = new Vector2(2f, 0f);
            lt.alignment = TextAlignmentOptions.Right;
            lt.text = star.ToString();

            // Star icon image right of the number.
            var icon = new GameObject("Icon",
                typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(go.transform, false);
            RectTransform irt = (RectTransform)icon.transform;
            irt.anchorMin = irt.anchorMax = new Vector2(0.5f, 0.5f);
            irt.pivot = new Vector2(0f, 0.5f);
            irt.sizeDelta = new Vector2(26f, 26f);
            // With a left pivot on the centre anchor, the icon starts 4 units right of the centre
            // of the tab.
            irt.anchoredPosition = new Vector2(4f, 0f);
            var icImg = icon.GetComponent<Image>();
            icImg.sprite = ScrCommon.LoadSprite("Images/star/icon");
            icImg.preserveAspect = true;
            icImg.raycastTarget = false;
        }
        return new KeyValuePair<int, Image>(star, img);
    }
}

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Quick-action overlay for a grid cell: Show puts one button (Use, Detail or Buy) over the chosen
/// cell, Hide takes it away.
/// </summary>
public class UiCellAction : MonoBehaviour
{
    Transform home; // the overlay's own parent, taken back on Hide
    bool homeKept;

    public void Show(GameObject cell, Button button)
    {
        if (cell == null || button == null) { Hide(); return; }
        // Taken at the first Show rather than in Awake: the callers switch the overlay off in
        // Start, and an object that starts inactive gets no Awake until it is shown.
        if (!homeKept) { home = transform.parent; homeKept = true; }
        // Parented to the cell, so the button stays over it while the grid scrolls and is clipped
        // with it; last sibling draws it above the cell's own images.
        RectTransform rt = (RectTransform)transform;
        rt.SetParent(cell.transform, false);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.SetAsLastSibling();
        if (!button.transform.IsChildOf(transform)) { button.transform.SetParent(transform, false); }
        // One overlay can carry several buttons (ScrBag: Use and Detail); only the asked one shows.
        foreach (Button b in GetComponentsInChildren<Button>(true)) { b.gameObject.SetActive(b == button); }
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        // Back to its own parent: the callers hide it right before destroying the cells of a
        // rebuilt tab, and the overlay must not be destroyed with them.
        if (homeKept) { transform.SetParent(home, false); }
    }
}

/*
 * Opens a BP or Energy popup prefab on the host's root canvas, then a coroutine reads stamina
 * status and owned items from the server to fill the bar, texts and one row per refill item. An
 * Eat button uses one item on the server, reruns the same refresh, and on success pushes the new
 * amount to ScrMain and raises StaminaChanged. Fight destroys the popup and runs the caller's
 * action, but only once the loaded amount covers need.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Out-of-BP/Energy popup: the bar with the current amount, today's eat count, a hint, and a
/// row per refill item the player owns with an Eat button. The Fight button runs the
/// caller's action once enough is available; Close just closes.
/// </summary>
public class UiStaminaPopup : MonoBehaviour
{
    /// <summary>
    /// Show picks the prefab by its bp argument but never writes this field, so each prefab's
    /// serialized value decides which columns refresh reads.
    /// </summary>
    public bool isBp = true;
    public TextMeshProUGUI txtTitle, txtValue, txtUsed, txtHint, txtFight;
    public Image imgFill;                 // fill bar
    public RectTransform content;
    public GameObject rowTemplate;
    public Button btnFight, btnClose;

    /// <summary>
    /// cur and max stay 0 until refresh succeeds, and need is at least 1, so Fight is refused until
    /// data arrives.
    /// </summary>
    int cur, max, need = 1;
    Action onFight;

    /// <summary>Fires after an in-popup BP/Energy use - game scenes refresh their own bar.</summary>
    public static event Action StaminaChanged;

    /// <summary>Open on <paramref name="host"/>'s canvas, loading the BP or Energy popup prefab
    /// by <paramref name="bp"/>. <paramref name="need"/> = amount the caller is about to spend.
    /// Returns the instance, or null when no canvas/prefab is available.</summary>
    public static UiStaminaPopup Show(Component host, bool bp, int need, Action onFight)
    {
        GameObject prefab = Resources.Load<GameObject>(bp ? "Prefabs/PrefabBeforeBattle"
                                                          : "Prefabs/PrefabBeforePlot");
        Canvas c = host != null ? host.GetComponentInParent<Canvas>() : null;
        if (prefab == null || c == null) return null;
        // Parenting to the root canvas keeps a nested canvas from holding the popup; being last
        // sibling draws it above the others.
        GameObject go = Instantiate(prefab, c.rootCanvas.transform, false);
        go.transform.SetAsLastSibling();
        ScrCommon.OnTop(go, 300);
        UiStaminaPopup ui = go.GetComponent<UiStaminaPopup>();
        // A need of 0 or less becomes 1.
        ui.need = Mathf.Max(1, need);
        ui.onFight = onFight;
        // Running the coroutine on the popup ties it to the popup's lifetime.
        ui.StartCoroutine(ui.refresh());
        return ui;
    }

    void Awake()
    {
        // The template stays under content, hidden, as the source for rows; refresh skips it when
        // clearing.
        if (rowTemplate != null) rowTemplate.SetActive(false);
        if (imgFill != null && imgFill.sprite == null) imgFill.sprite = UiShapes.Round();
        btnClose.onClick.AddListener(() => Destroy(gameObject));
        btnFight.onClick.AddListener(() =>
        {
            // Too little means the button only shakes and the popup stays open.
            if (cur < need) { StartCoroutine(ScrCommon.Shake((RectTransform)btnFight.transform, 12f, 0.35f)); return; }
            Destroy(gameObject);
            onFight?.Invoke();
        });
    }

    IEnumerator refresh()
    {
        DataSet ds = null;
        yield return ConnectSv.Connect.Exec4("EXECUTE dbo.P4StaminaStatus",
            d => ds = d);
        // Table 0 holds the status row and table 1 the items; otherwise the UI is left untouched.
        if (ds == null || ds.Tables.Count < 2 || ds.Tables[0].Rows.Count == 0) yield break;

        DataRow s = ds.Tables[0].Rows[0];
        cur = num(s[isBp ? "BP" : "Energy"]);
        max = num(s[isBp ? "BpMax" : "EnergyMax"]);
        int used = num(s[isBp ? "BpUsed" : "EnergyUsed"]);
        object lim = s[isBp ? "BpLimit" : "EnergyLimit"];
        bool capped = lim != DBNull.Value;
        // A null limit means uncapped. Limit 5 with used 3 gives 2 eats left; used 7 gives 0.
        int canEat = capped ? Mathf.Max(0, num(lim) - used) : int.MaxValue;
        string name = isBp ? "BP" : Lang.T("Energy");

        txtTitle.text = isBp ? Lang.T("Not enough BP!") : Lang.T("Not enough Energy!");
        txtValue.text = name + " " + (cur >= need ? "<color=#1e7a2e>" : "<color=#c0392b>")
                        + cur + "</color> / " + max;
        // The max > 0 test avoids dividing by zero.
        if (imgFill != null) imgFill.fillAmount = max > 0 ? Mathf.Clamp01(cur / (float)max) : 0f;
        txtUsed.text = capped ? string.Format(Lang.T("Eaten today: {0}/{1}"), used, num(lim)) : "";

        txtHint.text = cur >= need ? string.Format(Lang.T("Enough {0} - ready to fight!"), name)
                                   : string.Format(Lang.T("Need {0} {1} to fight"), need, name);
        btnFight.interactable = cur >= need;
        if (txtFight != null) txtFight.text = Lang.T("Fight");

        // rebuild rows
        for (int i = content.childCount - 1; i >= 0; i--)
            if (content.GetChild(i).gameObject != rowTemplate) Destroy(content.GetChild(i).gameObject);
        var rt = (RectTransform)rowTemplate.transform;
        // Rows stack downward from the template's position, one template height plus 10 apart; a
        // height of 80 gives 90 per row.
        float y0 = rt.anchoredPosition.y, step = rt.sizeDelta.y + 10f;
        int n = 0;

        foreach (DataRow r in ds.Tables[1].Rows)
        {
            int useType = num(r["UseType"]);
            if (useType != (isBp ? 4 : 3)) continue;          // bp refill / energy refill
            int item = num(r["Item"]), qty = num(r["Quantity"]), value = num(r["UseValue"]);
            GameObject row = Instantiate(rowTemplate, content);
            row.SetActive(true);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(rt.anchoredPosition.x, y0);

            Image ico = row.transform.Find("ImageIcon").GetComponent<Image>();
            ico.sprite = ScrCommon.LoadSprite("Images/" + r["Img"]);
            ico.enabled = ico.sprite != null;
            // Name2 is used only in Vietnamese and only when non-empty.
            string iname = (Lang.IsVietnamese && r["Name2"] != DBNull.Value && r["Name2"].ToString() != "")
                         ? r["Name2"].ToString() : r["Name"].ToString();
            row.transform.Find("TextName").GetComponent<TextMeshProUGUI>().text =
                iname + "  <color=#1e7a2e>+" + value + "</color>";
            row.transform.Find("TextOwned").GetComponent<TextMeshProUGUI>().text =
                Lang.T("Owned: ") + qty;

            Button eat = row.transform.Find("ButtonEat").GetComponent<Button>();
            // Disabled when none are owned, the daily cap is used up, or the bar is already full.
            eat.interactable = qty > 0 && canEat > 0 && cur < max;
            eat.GetComponentInChildren<TextMeshProUGUI>().text = Lang.T("Eat");
            // item is declared inside the loop, so each button's closure keeps its own id.
            eat.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, eatOne(item))));
            y0 -= step; n++;
        }
        content.sizeDelta = new Vector2(content.sizeDelta.x, Mathf.Max(0, n) * step);
    }

    IEnumerator eatOne(int item)
    {
        DataTable dt = null;
        yield return ConnectSv.Connect.UseItem(item, 1, d => dt = d);
        // A missing table, row or Result column counts as result 0.
        int result = dt != null && dt.Rows.Count > 0 && dt.Columns.Contains("Result")
                   ? num(dt.Rows[0]["Result"]) : 0;
        if (result == 1) ScrMain.needReload = true;
        yield return refresh();
        // Set after the reload, which rewrites txtHint.
        if (result == 5) txtHint.text = "<color=#c0392b>" + Lang.T("No more eats today!") + "</color>";
        else if (result == 6) txtHint.text = "<color=#c0392b>" + Lang.T("Already full!") + "</color>";
        // cur now holds the value that refresh just reloaded.
        if (result == 1 && isBp) ScrMain.strBP = cur.ToString();
        if (result == 1 && !isBp) ScrMain.strEnergy = cur.ToString();
        if (result == 1) { ScrMain.RefreshBars(); StaminaChanged?.Invoke(); }
    }

    static int num(object o) { return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o); }
}

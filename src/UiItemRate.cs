using System;
using System.Collections;
using System.Data;
using System.Globalization;
using TMPro;
using UnityEngine;
using ConnectSv;

// Drop-rate popup for item cells: query the server for the given item id and
// list each source (name, or star level) with its drop percentage. Caller
// supplies its own popup panel + text slot and a notice coroutine for messages.
public static class UiItemRate
{
    public static IEnumerator Show(string item, string itemName, GameObject panelInfo,
                                   TextMeshProUGUI txtInfo, Func<string, IEnumerator> notice)
    {
        int id;
        // A non-numeric id ends the coroutine with no request and no message.
        if (!int.TryParse(item, out id)) yield break;
        DataTable dt = null;
        yield return Connect.ItemRates(id, delegate(DataTable t) { dt = t; });
        // An empty table and a failed request, where the callback is never called, both show the
        // same notice.
        if (dt == null || dt.Rows.Count == 0)
        {
            yield return notice(Lang.T("No drop rate data"));
            yield break;
        }
        string body = "[h]" + Lang.T("Drop rates") + "[/h]\n[b]" + itemName + "[/]";
        foreach (DataRow r in dt.Rows)
        {
            // A row with a null Name is treated as a star-level source.
            string who = r["Name"] != DBNull.Value
                ? ScrCommon.ItemName(r["Name"].ToString())
                : Lang.T("Star ") + r["Star"];
            // Percentages are formatted with the invariant culture so the decimal point stays
            // fixed; 12.5 shows as "12.5" and 3 shows as "3".
            string pct = Convert.ToDouble(r["Pct"], CultureInfo.InvariantCulture).ToString("0.##", CultureInfo.InvariantCulture);
            body += "\n[*] " + who + "  [y]" + pct + "%[/]";
        }
        // Style is applied before Rich, so the shorthand tags are styled the same way as in other
        // info popups.
        UiInfoPopup.Style(txtInfo);
        txtInfo.text = UiInfoPopup.Rich(body);
        panelInfo.SetActive(true);
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Fights 3 times automatically, then shows the 3 results with a View
/// button on each row to open that battle's replay. Built at runtime from
/// Resources/Prefabs/PrefabPvpReport.</summary>
public class UiBattleReport : MonoBehaviour
{
    /// <summary>Battles per open — each one costs a point.</summary>
    public const int Times = 3;

    public GameObject panelResult;
    public TextMeshProUGUI txtTitle;
    public TextMeshProUGUI txtTarget;
    public TextMeshProUGUI txtResultTitle;
    public RectTransform[] resultRows = new RectTransform[3];
    public Button btnResultClose;
    public Image rays;
    public Image glow;

    /// <summary>Start one battle (calls back with the DataRow, null/"Error" on failure).
    /// Chip/gold rewards are decided by the server; this just runs and collects ids.</summary>
    Func<Action<DataRow>, IEnumerator> battle;
    Func<string, string> errorText;
    Action onDone;

    /// <summary>Runs 3 battles back to back, collecting each battle id as it resolves.</summary>
    public static void Run3(UnityEngine.Component host, string title, string target,
        Func<Action<DataRow>, IEnumerator> battle, Func<string, string> errorText, Action onDone)
    {
        // each battle costs a point — prompt to buy before the 3-battle run
        if (BP() < UiBattleReport.Times)
        {
            // Buying points re-enters Run3, so the point check runs again before any battle
            // starts.
            UiStaminaPopup.Show(host, true, UiBattleReport.Times,
                () => Run3(host, title, target, battle, errorText, onDone));
            return;
        }
        GameObject prefab = Resources.Load<GameObject>("Prefabs/PrefabPvpReport");
        Canvas canvas = host != null ? host.GetComponentInParent<Canvas>() : null;
        // With no prefab or no parent canvas the run is dropped silently, and onDone is not
        // called.
        if (prefab == null || canvas == null) return;
        GameObject go = Instantiate(prefab, canvas.rootCanvas.transform, false);
        go.transform.SetAsLastSibling();
        // The report is parented to the root canvas and made the last sibling so it draws above
        // the screen that opened it.
        ScrCommon.OnTop(go, 300);
        UiBattleReport report = go.GetComponent<UiBattleReport>();
        report.battle = battle;
        report.errorText = errorText;
        report.onDone = onDone;
        report.txtTitle.text = title;
        report.txtTarget.text = target;
        // The coroutine runs on the report itself, so destroying the report also stops the
        // battles.
        report.StartCoroutine(ScrCommon.Guarded(report, report.fight3()));
    }

    void Awake()
    {
        // onDone fires before the destroy, and only through this button.
        btnResultClose.onClick.AddListener(() => { if (onDone != null) onDone(); Destroy(gameObject); });
        if (rays != null) { rays.sprite = UiShapes.Rays(); UiIdleFx.Add(rays.gameObject, UiIdleFx.Mode.Spin, 18f); }
        if (glow != null) { glow.sprite = UiShapes.Glow(); UiIdleFx.Add(glow.gameObject, UiIdleFx.Mode.Pulse, 0.8f, 0.06f); }
        Label(btnResultClose, Lang.T("Close"));
        // Every row must have a ButtonView child, or Find returns null and this throws.
        foreach (RectTransform row in resultRows)
            Label(row.Find("ButtonView").GetComponent<Button>(), Lang.T("View"));
        txtResultTitle.text = Lang.T("Fighting...");
        panelResult.SetActive(true);
        foreach (RectTransform row in resultRows) row.gameObject.SetActive(false);
        btnResultClose.gameObject.SetActive(false);
    }

    /// <summary>Set a button's child TMP label text (no-op if missing).</summary>
    static void Label(Button b, string s)
    {
        var l = b == null ? null : b.GetComponentInChildren<TextMeshProUGUI>();
        if (l != null) l.text = s;
    }

    /// <summary>Points left (runtime strBP is a string).</summary>
    static int BP()
    {
        // A missing or non-numeric value counts as 0 points, which makes Run3 open the purchase
        // prompt.
        int v; return int.TryParse(ScrMain.strBP, out v) ? v : 0;
    }

    /// <summary>Up to 3 battles in a row; the run stops at the first failed battle.
    /// Then every fought battle's log is read for win/loss.</summary>
    IEnumerator fight3()
    {
        var ids = new List<int>();
        var extras = new List<string>();
        string stopErr = null;
        for (int i = 0; i < UiBattleReport.Times; i++)
        {
            // each battle costs 1 point
            DataRow dr = null;
            yield return battle(r => dr = r);
            // A null row gives stopErr as an empty string rather than null, so the failure still
            // shows on the result screen.
            if (dr == null || dr["Error"] != DBNull.Value)
            {
                stopErr = dr != null && dr["Error"] != DBNull.Value ? dr["Error"].ToString() : "";
                break;
            }
            // Id must parse as an int, or the coroutine throws here.
            ids.Add(int.Parse(dr["Id"].ToString()));
            extras.Add(loot(dr));
            // The local count drops only after a battle succeeds and never goes below 0.
            ScrMain.strBP = Mathf.Max(0, BP() - 1).ToString();
        }
        // This is set even when the first battle fails and nothing was fought.
        ScrMain.needReload = true;

        var wins = new bool[ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            DataRow log = null;
            if (BattleContext.Is9vs9)
                yield return ConnectSv.Connect.Battle9vs9Log(ids[i], r => log = r);
            else
                yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P4BattleLog @Id = " + ids[i], r => log = r);
            // A missing log or a null Win counts as a defeat.
            wins[i] = log != null && log["Win"] != DBNull.Value && log["Win"].ToString() == "True";
        }
        showResult(ids, wins, extras, stopErr);
    }

    /// <summary>Chip and gold reward suffix for this battle.</summary>
    static string loot(DataRow dr)
    {
        string s = "";
        // Columns.Contains lets a row without the reward columns still produce an empty suffix.
        if (dr.Table.Columns.Contains("ChipWon") && dr["ChipWon"].ToString() == "True")
            s += "  <color=#1e7a2e>+1 chip</color>";
        if (dr.Table.Columns.Contains("GoldWon") && dr["GoldWon"] != DBNull.Value)
        {
            long g = Convert.ToInt64(dr["GoldWon"]);
            // The N0 format adds group separators, so 12345 shows as "12,345" in an en-US culture.
            if (g > 0) s += "  <color=#b07a00>+" + g.ToString("N0") + "</color>";
        }
        return s;
    }

    /// <param name="ids">Battles actually fought.</param>
    /// <param name="wins">Win/loss per id.</param>
    /// <param name="extras">Reward suffix per row (presentation only).</param>
    /// <param name="stopErr">Error that stopped the run early (the first unfought row shows it).</param>
    void showResult(List<int> ids, bool[] wins, List<string> extras, string stopErr)
    {
        int w = 0;
        foreach (bool x in wins) if (x) w++;
        txtResultTitle.text = string.Format(Lang.T("Won {0}/{1}"), w, ids.Count);
        btnResultClose.gameObject.SetActive(true);
        // All Times rows are filled, so resultRows needs at least Times entries.
        for (int i = 0; i < UiBattleReport.Times; i++)
        {
            RectTransform row = resultRows[i];
            row.gameObject.SetActive(true);
            var txt = row.Find("TextResult").GetComponent<TextMeshProUGUI>();
            var btn = row.Find("ButtonView").GetComponent<Button>();
            btn.onClick.RemoveAllListeners();
            if (i < ids.Count)
            {
                txt.text = string.Format(Lang.T("Battle {0}"), i + 1) + ":  "
                    + (wins[i] ? "<color=#1e7a2e>" + Lang.T("Victory") + "</color>"
                               : "<color=#c0392b>" + Lang.T("Defeat") + "</color>")
                    + extras[i];
                btn.gameObject.SetActive(true);
                // The id is copied because a lambda capturing the loop variable i would see its
                // final value.
                int id = ids[i];
                btn.onClick.AddListener(() => OpenReplay(id));
            }
            else
            {
                // Only the first unfought row shows the error and later rows show "-". If
                // errorText returns null, the generic message is used.
                string why = i == ids.Count && stopErr != null
                    ? ((errorText != null ? errorText(stopErr) : null) ?? Lang.T("Battle failed!")) : "-";
                txt.text = string.Format(Lang.T("Battle {0}"), i + 1) + ":  <color=#555555>" + why + "</color>";
                btn.gameObject.SetActive(false);
            }
            // The row pops are staggered at 0.1, 0.22 and 0.34 seconds.
            StartCoroutine(ScrCommon.PopRow(row, 0.1f + i * 0.12f));
        }
    }

    void OpenReplay(int id)
    {
        // The report is hidden rather than destroyed so that OnClose can show it again after the
        // replay.
        gameObject.SetActive(false);
        BattleContext.IdGame = id;
        // The this != null check covers the report being destroyed while the replay is open.
        BattleContext.OnClose = () => { if (this != null) gameObject.SetActive(true); };
        // The scene loads additively so the current scene and this report stay loaded.
        SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
    }
}

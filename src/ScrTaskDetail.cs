using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using ConnectSv;

public class ScrTaskDetail : MonoBehaviour
{
    public TextAsset taskXml;              // default task sheet
    public TextAsset taskXmlVi;            // Vietnamese task sheet
    public GameObject panelTask;       // PanelTask (parent when hiding)
    public GameObject panelTaskDetail;    // PanelTaskDetail (toggled)
    public ScrStory story;             // PanelTask's ScrStory — opened on the page of the current task

    private const int TasksPerPage = 7;

    public RectTransform contentChapterHeader; // ScrollView-Chapter-Header's Content
    public RectTransform contentChapterList;   // ScrollView-Chapter-List's Content
    public Button btnBack;                     // "< BACK" under the map — return to PanelTask
    public RectTransform contentTask;          // PanelTask's Content (parent of PanelStoryN) — lock panels of not-yet-reached tasks
    public GameObject panelNotice;             // Canvas's PanelNotice — defeat / cross-chapter warning
    public TextMeshProUGUI txtNotice;          // Canvas's PanelNotice's TextNotice
    public GameObject panelReveal;             // Canvas's PanelTask's PanelReveal — item-gained pop-up after a 1st-time boss clear
    public Image imgRevealBg;                  // PanelReveal's ImageReveal
    public Image imgRevealIcon;                // PanelReveal's ImageReveal's ImageRevealIcon
    public TextMeshProUGUI txtRevealLabel;     // PanelReveal's ImageReveal's TextRevealLabel
    public Toggle tglAutoSkip;                 // PanelTaskDetail's ToggleAG — auto-skip battle animation (saved in PlayerPrefs)
    public GameObject panelAutoSkip;           // Canvas's PanelTaskTop's PanelAutoSkip — shown only when ScrMain.autoSkip is on
    private int pendingKeyItem;                // KeyItem from the battle just fought; shown when that battle closes
    private string pendingKeyName = "";        // KeyName of pendingKeyItem
    private string pendingKeyImg = "";         //   KeyImg of pendingKeyItem
    private int pendingLevelUp;                // >0 = new level reached by that battle's EXP; animate after any item reveal

    private const int TaskCount = 28;       // tasks defined in the sheet
    private const float ScrollExtraOffset = 150f; // extra nudge so the current battle sits a bit below the viewport level
    private List<TaskRecord> allRecords; // every row of the parsed sheet

    private GameObject rootButtonChapter;   // ButtonChapter under Content (first child is the template)
    private GameObject rootPanelChildChapter;  // PanelChildChapter under Content (first child is the template)

    private int currentScpid2;   // chapter currently displayed in the detail
    private int currentScpid1;   // selected section within that chapter
    private int lastBattledScid; // SCID of the battle just fought — refresh scrolls to the row after it
    private bool lastBattleWasFrontier; // lastBattledScid == currentScid as fetched BEFORE the battle (P0TeamBattle marks it cleared, so we must compare beforehand)
    private int currentScid = 1;      // latest opened task (SCID)
    private int scrollTargetScid = 1; // SCID the mission list scrolls to

    void Awake()
    {
        ParseXml();
        // The first child of each content is the template for cloning. It is hidden here, and
        // rebuilds delete children only from index 1 upward.
        rootButtonChapter = contentChapterHeader.GetChild(0).gameObject;
        rootPanelChildChapter = contentChapterList.GetChild(0).gameObject;
        rootButtonChapter.SetActive(false);
        rootPanelChildChapter.SetActive(false);

        // Wire up BACK button — returns to PanelTask
        if (btnBack != null)
        {
            btnBack.onClick.AddListener(CloseDetail);
        }

        panelTaskDetail.SetActive(false);
        if (panelNotice != null) panelNotice.SetActive(false);
        if (panelReveal != null) panelReveal.SetActive(false);
        // Auto-skip UI stays hidden unless ScrMain.autoSkip is on; toggle state persists in PlayerPrefs ("autoSkipBattle").
        if (panelAutoSkip != null) panelAutoSkip.SetActive(ScrMain.autoSkip);
        if (tglAutoSkip != null)
        {
            // Stays off unless ScrMain.autoSkip is on, even if a saved preference exists; changes
            // are still written to the preference.
            tglAutoSkip.isOn = ScrMain.autoSkip && PlayerPrefs.GetInt("autoSkipBattle", 0) == 1;
            tglAutoSkip.onValueChanged.AddListener(delegate(bool on) { PlayerPrefs.SetInt("autoSkipBattle", on ? 1 : 0); });
        }
    }

    IEnumerator Start()
    {
        // Refresh the team battle state on the server.
        StartCoroutine(Connect.Exec0("EXECUTE dbo.P0TeamBattleRefresh"));

        // Fetch the latest opened task (SCID). Missing → 1
        yield return Connect.Exec1("EXECUTE dbo.P1GetTaskProgress", delegate (string r)
        {
            int v;
            if (int.TryParse(r, out v) && v >= 1) currentScid = v;
        });
        scrollTargetScid = currentScid;

        ApplyTaskUnlock();

        // PanelTask opens on the page that holds the current task's panel
        if (story != null)
        {
            TaskRecord current = FindCurrentRecord();
            if (current != null)
                story.SetPage((current.scpid2 - 1) / TasksPerPage + 1);
        }
    }

    private TaskRecord FindRecord(int scid)
    {
        return allRecords.FirstOrDefault(r => r.scid == scid);
    }

    // Current chapter = the chapter of the applicable task SCID; falls back to the highest SCID if missing (e.g. P1 returns nothing yet).
    private TaskRecord FindCurrentRecord()
    {
        TaskRecord rec = FindRecord(currentScid);
        if (rec != null) return rec;
        if (allRecords.Count <= 0) return null;
        // With no record matching currentScid, the highest SCID in the sheet is treated as the
        // frontier, so every task up to its chapter shows as unlocked.
        return allRecords.OrderByDescending(r => r.scid).First();
    }

    // Target chapter to display for a clicked scpid2: the current chapter if the task is not finished, else the task's last chapter, else -1.
    private int TargetChapterFor(int scpid2)
    {
        TaskRecord current = FindCurrentRecord();
        if (current == null) return -1;
        // When the clicked chapter is the one in progress, its frontier section is returned. An
        // earlier chapter opens on its last section, and a later one returns -1, which makes
        // BuildChapterHeader fall back to the first section.
        if (current.scpid2 == scpid2) return current.scpid1;
        if (current.scpid2 > scpid2)
        {
            TaskRecord last = allRecords.Where(r => r.scpid2 == scpid2).OrderByDescending(r => r.scpid1).FirstOrDefault();
            return last != null ? last.scpid1 : -1;
        }
        return -1;
    }

    // A task is unlocked iff it's at or before the task containing the progress SCID.
    private bool IsTaskUnlocked(int scpid2)
    {
        TaskRecord current = FindCurrentRecord();
        int currentTask2 = current != null ? current.scpid2 : 1;
        return scpid2 <= currentTask2;
    }

    // A chapter is playable iff it's already finished or it's the task currently in progress.
    private bool IsChapterUnlocked(int scpid2, int scpid1)
    {
        TaskRecord current = FindCurrentRecord();
        int currentTask2 = current != null ? current.scpid2 : 1;
        int currentChapter1 = current != null ? current.scpid1 : 1;
        // Every section of an earlier chapter is playable. In the current chapter, only sections
        // up to the frontier section are playable.
        if (scpid2 < currentTask2) return true;
        return scpid2 == currentTask2 && scpid1 <= currentChapter1;
    }

    // Show Image{N}_1 (unlocked) xor Image{N}_4 (locked) for every task panel under PanelTask's Content.
    private void ApplyTaskUnlock()
    {
        if (contentTask == null) return;

        for (int scpid2 = 1; scpid2 <= TaskCount; scpid2++)
        {
            // This must match the page numbering used by story.SetPage in Start, because the
            // PanelStory{page} path is built from it.
            int page = ((scpid2 - 1) / TasksPerPage) + 1;
            bool unlocked = IsTaskUnlocked(scpid2);
            Transform unlocked1 = contentTask.Find(string.Format("PanelStory{0}/Image{1}_1", page, scpid2));
            Transform locked = contentTask.Find(string.Format("PanelStory{0}/Image{1}_4", page, scpid2));
            if (unlocked1 != null) unlocked1.gameObject.SetActive(unlocked);
            if (locked != null) locked.gameObject.SetActive(!unlocked);
        }
    }

    private void ParseXml()
    {
        allRecords = new List<TaskRecord>();

        // Vietnamese uses taskXmlVi when assigned; taskXml is the default.
        XDocument doc = XDocument.Parse((Lang.IsVietnamese && taskXmlVi != null ? taskXmlVi : taskXml).text);
        // The "ver" element is skipped so it cannot shift the 14-value blocks; every other child
        // is read by position, not by name.
        List<XElement> elements = doc.Root.Elements().Where(e => e.Name.LocalName != "ver").ToList();

        // The sheet is stored in 14-value blocks: SCID, SCIID, SCPID1, SCPID2, SCNE, SCRE, SCRG, SCCC, SCSA, SCSD, SCERT, SCERI, SCEX, SCPID1NA.
        // If the source ever loses a value, stop at the incomplete block instead of reading past the end.
        for (int i = 0; i + 14 <= elements.Count; i += 14)
        {
            TaskRecord rec = new TaskRecord();
            rec.scid = int.Parse(elements[i].Value);
            rec.sciid = int.Parse(elements[i + 1].Value);
            rec.scpid1 = int.Parse(elements[i + 2].Value);
            rec.scpid2 = int.Parse(elements[i + 3].Value);
            rec.scne = int.Parse(elements[i + 4].Value);
            rec.scre = int.Parse(elements[i + 5].Value);
            rec.scrg = int.Parse(elements[i + 6].Value);
            rec.sccc = int.Parse(elements[i + 7].Value);
            rec.scsa = int.Parse(elements[i + 8].Value);
            rec.scsd = int.Parse(elements[i + 9].Value);
            rec.scert = int.Parse(elements[i + 10].Value);
            rec.sceri = int.Parse(elements[i + 11].Value);
            rec.scex = elements[i + 12].Value;
            rec.scpid1na = elements[i + 13].Value;
            allRecords.Add(rec);
        }
    }

    public void OpenTask(int scpid2)
    {
        currentScpid2 = scpid2;
        panelTask.SetActive(false);
        panelTaskDetail.SetActive(true);
        // refresh currentScid first — a battle won earlier this session unlocks a later task, and must show without restarting the scene
        StartCoroutine(openTaskFresh());
    }

    private IEnumerator openTaskFresh()
    {
        yield return Connect.Exec1("EXECUTE dbo.P1GetTaskProgress", delegate (string r)
        {
            int v;
            if (int.TryParse(r, out v) && v >= 1) currentScid = v;
        });
        scrollTargetScid = currentScid;
        BuildChapterHeader(TargetChapterFor(currentScpid2));
    }

    public void CloseDetail()
    {
        panelTaskDetail.SetActive(false);
        panelTask.SetActive(true);
    }

    private void BuildChapterHeader(int selectScpid1)
    {
        // 1. Destroy old buttons (children 1..N, keep template at index 0)
        for (int i = contentChapterHeader.childCount - 1; i >= 1; i--)
        {
            Destroy(contentChapterHeader.GetChild(i).gameObject);
        }

        // 2. Gather unique scpid1 with scpid1na
        var scpid1List = allRecords
            .Where(r => r.scpid2 == currentScpid2)
            .GroupBy(r => r.scpid1)
            .Select(g => new { scpid1 = g.Key, scpid1na = g.First().scpid1na })
            .OrderBy(c => c.scpid1)
            .ToList();

        // 3. Widths
        var rtBtn = rootButtonChapter.GetComponent<RectTransform>();
        float origX = rtBtn.anchoredPosition.x;
        float spacing = 220f;      // button pitch
        float spawnX = origX;

        // 4. Instantiate
        foreach (var chapter in scpid1List)
        {
            GameObject clone = Instantiate(rootButtonChapter, contentChapterHeader);
            clone.SetActive(true);
            var rtClone = clone.GetComponent<RectTransform>();
            rtClone.anchoredPosition = new Vector2(spawnX, rtBtn.anchoredPosition.y);
            clone.GetComponentInChildren<TextMeshProUGUI>().text = chapter.scpid1na;

            // Onclick: load table of this scpid1 and mark active
            int scpid1Captured = chapter.scpid1;
            Button btn = clone.GetComponent<Button>();
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => BuildChapterList(scpid1Captured));
            // chapters beyond the task's CURRENT frontier (i.e. later part of the same chapter) stay locked until this task is finished
            btn.interactable = IsChapterUnlocked(currentScpid2, chapter.scpid1);

            spawnX += spacing;
        }

        // 5. Content width = last button's x + its width
        float contentWidth = (spawnX - spacing) + rtBtn.sizeDelta.x;
        contentChapterHeader.sizeDelta = new Vector2(contentWidth, contentChapterHeader.sizeDelta.y);

        if (scpid1List.Count == 0) return;

        // 6. Scroll header so the selected chapter is centred
        bool selectedExists = selectScpid1 >= 0 && scpid1List.Any(c => c.scpid1 == selectScpid1);
        int selectedScpid1 = selectedExists ? selectScpid1 : scpid1List[0].scpid1;

        int selIndex = scpid1List.FindIndex(c => c.scpid1 == selectedScpid1);
        float viewW = contentChapterHeader.parent.GetComponent<RectTransform>().rect.width;
        float selX = origX + (selIndex * spacing) + (rtBtn.sizeDelta.x / 2f);  // centre of the selected button
        float minX = Mathf.Min(0f, -(contentWidth - viewW));
        // Clamped between minX and 0 so neither end of the header shows empty space. Example:
        // viewW 800, origX 0, selIndex 4, width 200 gives selX 980 and headerX -580 before
        // clamping.
        float headerX = Mathf.Clamp(-(selX - viewW / 2f), minX, 0f);
        contentChapterHeader.anchoredPosition = new Vector2(headerX, contentChapterHeader.anchoredPosition.y); // y left

        BuildChapterList(selectedScpid1);
    }

    private void BuildChapterList(int scpid1)
    {
        currentScpid1 = scpid1;

        // 1. Destroy old panels (children 1..N, keep template at index 0)
        for (int i = contentChapterList.childCount - 1; i >= 1; i--)
        {
            Destroy(contentChapterList.GetChild(i).gameObject);
        }

        // 2. Gather records for this (scpid2, scpid1) sorted by sciid
        List<TaskRecord> filtered = allRecords
            .Where(r => r.scpid2 == currentScpid2 && r.scpid1 == scpid1)
            .OrderBy(r => r.sciid)
            .ToList();

        // 3. Template geometry
        var rtPanel = rootPanelChildChapter.GetComponent<RectTransform>();
        float origY = rtPanel.anchoredPosition.y;
        float spacing = 500f;         // panel pitch
        float spawnY = origY;


        // 4. Instantiate panels
        int targetChildIndex = -1;   // index of the panel for the scroll target task
        for (int i = 0; i < filtered.Count; i++)
        {
            TaskRecord rec = filtered[i];
            GameObject panel = Instantiate(rootPanelChildChapter, contentChapterList);
            panel.SetActive(true);
            var rtClone = panel.GetComponent<RectTransform>();
            rtClone.anchoredPosition = new Vector2(rtPanel.anchoredPosition.x, spawnY);


            panel.transform.Find("TextNo").GetComponent<TextMeshProUGUI>().text = string.Format("{0}-{1}", rec.scpid1, rec.sciid);
            panel.transform.Find("TextEnergy").GetComponent<TextMeshProUGUI>().text = Lang.T("Energy: ") + rec.scne;
            panel.transform.Find("TextExp").GetComponent<TextMeshProUGUI>().text = Lang.T("Exp: ") + rec.scre;
            panel.transform.Find("TextContent").GetComponent<TextMeshProUGUI>().text = rec.scex;

            // Onclick: start battle for this task's SCID
            // SCID > currentScid: mission not opened yet — the row stays visible with a disabled button
            bool unlocked = rec.scid <= currentScid;
            Button btn = panel.transform.Find("ButtonExecute").GetComponent<Button>();
            btn.interactable = unlocked;
            int scidCaptured = rec.scid;
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this, StartBattle(scidCaptured))));

            // Stays -1 when the target SCID is not in this section, which leaves the list scrolled
            // to the top.
            if (rec.scid == scrollTargetScid) targetChildIndex = i;
            spawnY -= spacing;
        }

        // 5. Content height = panel count × pitch
        float contentHeight = origY - spawnY;
        contentChapterList.sizeDelta = new Vector2(contentChapterList.sizeDelta.x, contentHeight);

        // 6. Scroll so the target task sits at the viewport's centre (or near it), clamped to keep the panel area full — never a blank gap at either end
        float viewH = contentChapterList.parent.GetComponent<RectTransform>().rect.height;
        float scrollY = 0f;
        if (targetChildIndex >= 0)
        {
            float targetTop = origY - targetChildIndex * spacing;
            float panelCenterY = targetTop - rtPanel.sizeDelta.y / 2f;
            // When the content is shorter than the viewport, maxY is 0, so the list stays pinned
            // at the top instead of scrolling into a blank area.
            float maxY = Mathf.Max(0f, contentHeight - viewH);
            // Content y grows downward as scrollY rises, so -viewH/2 - panelCenterY puts the panel
            // centre at mid-viewport; ScrollExtraOffset pushes it a little further. Example: viewH
            // 1000, origY 0, index 3, panel height 400 gives centre -1700 and scrollY 1350 before
            // clamping.
            scrollY = Mathf.Clamp(-viewH / 2f - panelCenterY + ScrollExtraOffset, 0f, maxY);
        }
        contentChapterList.anchoredPosition = new Vector2(contentChapterList.anchoredPosition.x, scrollY);
    }

    private IEnumerator StartBattle(int scid)
    {
        lastBattledScid = scid;
        // Compare before the battle, because the battle marks this SCID cleared and the progress
        // refetched afterwards has already moved past it; refreshAfterBattle relies on this flag
        // to choose between following the new frontier and staying on the older chapter.
        lastBattleWasFrontier = (scid == currentScid);

        DataRow drBattle = null;
        yield return Connect.Battle(scid, true, delegate (DataRow dr) { drBattle = dr; }, 1);

        // Missing result or an error code -> notice
        if (drBattle == null || drBattle["Error"] != System.DBNull.Value)
        {
            string errCode = (drBattle != null && drBattle["Error"] != System.DBNull.Value) ? drBattle["Error"].ToString() : "";
            // NoEnergy returns here, so the NoEnergy text in the notice below never shows; the
            // notice covers Locked, and every other code or a missing row falls to the no-ninja
            // text.
            if (errCode == "NoEnergy")
            {
                // Not enough energy -> top-up popup; confirming it retries the battle.
                TaskRecord needRec = FindRecord(scid);
                // Uses the mission's energy cost, or 1 if its record is missing. Confirming starts
                // a fresh guarded StartBattle, so the pending fields are set again.
                UiStaminaPopup.Show(this, false, needRec != null ? needRec.scne : 1, delegate { StartCoroutine(ScrCommon.Guarded(this, StartBattle(scid))); });
                yield break;
            }
            yield return Notice(Lang.T(errCode == "NoEnergy" ? "Not enough Energy!" : errCode == "Locked" ? "Stage locked!" : "Team has no ninja!"));
            yield break;
        }

        // KeyItem (item gained from the battle) -> remember it, shown when the battle closes
        pendingKeyItem = drBattle["KeyItem"] != System.DBNull.Value ? int.Parse(drBattle["KeyItem"].ToString()) : 0;
        pendingKeyName = drBattle["KeyName"] != System.DBNull.Value ? drBattle["KeyName"].ToString() : "";
        pendingKeyImg = drBattle["KeyImg"] != System.DBNull.Value ? drBattle["KeyImg"].ToString() : "";

        BattleContext.IdGame = int.Parse(drBattle["Id"].ToString());
        int lvUp = 0;
        // LevelUp is optional in the result set; when the column is absent or unparsable, lvUp
        // stays 0 and no level-up reveal runs.
        if (drBattle.Table.Columns.Contains("LevelUp") && drBattle["LevelUp"] != System.DBNull.Value)
            int.TryParse(drBattle["LevelUp"].ToString(), out lvUp);
        pendingLevelUp = lvUp;
        // The callback runs when the additive replay scene closes, which triggers the refresh and
        // the reveals.
        BattleContext.OnClose = onBattleClosed;
        BattleContext.SkipAnimation = tglAutoSkip != null && tglAutoSkip.isOn;   // Replay hides its animation UI and fast-forwards the match when true
        TaskRecord rec = FindRecord(scid);
        BattleContext.OpponentName = rec != null ? (rec.scpid1na + " " + rec.scpid1 + "-" + rec.sciid) : "";
        SceneManager.LoadScene("SceneReplay_9vs9", LoadSceneMode.Additive);
        yield break;
    }

    // Shared auto-dismissing notice (ScrCommon.Notice).
    private IEnumerator Notice(string message)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
        yield break;
    }

    // Runs when the additively loaded battle scene closes (BattleContext.OnClose): refresh task + map, then show any reward revealed by the fight.
    private void onBattleClosed()
    {
        StartCoroutine(refreshAfterBattle());
        // Both coroutines run concurrently, so the reveal may overlap the list rebuild.
        if (pendingKeyItem != 0 || pendingLevelUp > 0)
            if (panelReveal != null) StartCoroutine(showRewardReveals());
    }

    // Item reveal (segment halo) → then a level-up reveal (orbit halo), if any.
    private System.Collections.IEnumerator showRewardReveals()
    {
        if (pendingKeyItem != 0)
        {
            Sprite icon = ScrCommon.LoadSprite("Images/" + pendingKeyImg);
            yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, icon, pendingKeyName, 1.2f, UiHalo.Style.Segment);
            // Cleared only after the reveal finishes; pendingLevelUp is cleared before its reveal
            // so the value is read once.
            pendingKeyItem = 0;
        }
        if (pendingLevelUp > 0)
        {
            int newLevel = pendingLevelUp;
            pendingLevelUp = 0;
            // label-only variant — no icon; bigger label box than the item reveal.
            bool iconWasOn = imgRevealIcon.enabled;
            imgRevealIcon.enabled = false;
            RectTransform rtLabel = txtRevealLabel.rectTransform;
            RectTransform rtLabelBg = panelReveal.transform.Find("ImageBgLabel") as RectTransform;
            Vector2 labelPos = rtLabel.anchoredPosition, labelSize = rtLabel.sizeDelta;
            Vector2 bgPos = rtLabelBg != null ? rtLabelBg.anchoredPosition : Vector2.zero;
            Vector2 bgSize = rtLabelBg != null ? rtLabelBg.sizeDelta : Vector2.zero;
            rtLabel.anchoredPosition = Vector2.zero;
            rtLabel.sizeDelta = new Vector2(480f, 120f);
            if (rtLabelBg != null) { rtLabelBg.anchoredPosition = Vector2.zero; rtLabelBg.sizeDelta = new Vector2(540f, 140f); }
            string line1 = string.Format(Lang.T("LEVEL UP! Lv.{0}"), newLevel);
            string line2 = Lang.T("Energy and BP fully restored");
            yield return ScrCommon.PlayReveal(panelReveal, imgRevealBg, imgRevealIcon, txtRevealLabel, null,
                "<size=42><b>" + line1 + "</b></size>\n<size=26>" + line2 + "</size>", 2.5f, UiHalo.Style.Orbit);
            rtLabel.anchoredPosition = labelPos; rtLabel.sizeDelta = labelSize;
            if (rtLabelBg != null) { rtLabelBg.anchoredPosition = bgPos; rtLabelBg.sizeDelta = bgSize; }
            imgRevealIcon.enabled = iconWasOn;
        }
        yield break;
    }

    // Re-fetch progress, unlock new tasks, and — if this panel is open — rebuild the chapters/missions, scrolled to the next mission.
    private IEnumerator refreshAfterBattle()
    {
        yield return Connect.Exec1("EXECUTE dbo.P1GetTaskProgress", delegate (string r)
        {
            int v;
            if (int.TryParse(r, out v) && v >= 1) currentScid = v;
        });
        ApplyTaskUnlock();
        // When the detail panel is closed, only the task map is refreshed; the mission list is
        // rebuilt the next time it opens.
        if (panelTaskDetail.activeSelf)
        {
            if (lastBattleWasFrontier)
            {
                // winning the current mission may unlock a NEW task: reopen on the current chapter with the current mission centred
                scrollTargetScid = currentScid;
                TaskRecord current = FindCurrentRecord();
                if (current != null && current.scpid2 != currentScpid2)
                {
                    currentScpid2 = current.scpid2;
                    BuildChapterHeader(current.scpid1);
                }
                else
                {
                    int target = TargetChapterFor(currentScpid2);
                    // -1 means the displayed chapter is later than the frontier, so the section
                    // already shown is kept.
                    if (target < 0) target = currentScpid1;
                    BuildChapterHeader(target);
                }
            }
            else
            {
                // battled a mission inside an older (cleared) task: rebuild that task's mission list centred on the next mission
                scrollTargetScid = lastBattledScid + 1;
                BuildChapterHeader(currentScpid1);
            }
        }

        // Also refresh the main data (ninja level/exp) so it reflects the battle just fought; ScrMain applies the row.
        DataRow drMain = null;
        yield return Connect.Exec2("EXECUTE dbo.P2Main", delegate (DataRow dr) { drMain = dr; });
        if (drMain != null)
        {
            ScrMain.ApplyMainRow(drMain);
            ScrMain.needReload = true;             // the Main scene reloads on return, so the ninja bar + peak reflect the new level
            ScrMain.needReloadNinjaBar = true;
        }
    }

    private class TaskRecord
    {
        public int scid;
        public int sciid;
        public int scpid1;
        public int scpid2;
        public int scne;
        public int scre;
        public int scrg;
        public int sccc;
        public int scsa;
        public int scsd;
        public int scert;
        public int sceri;
        public string scex;
        public string scpid1na;
    }
}

/*
 * Runs a weekly seven-day login gift calendar backed by server stored procedures. On start it
 * wires the buttons, then checks in and reads the week's state through refresh, which fills the
 * unlocked and claimed arrays, card colours, glows and gift sprites. Card taps run claimDay, and
 * the make-up button runs makeup after a yes/no confirmation. Each of these calls the server,
 * reloads through refresh and ends with a reveal or a notice. Update pulses any glow that is
 * showing.
 */
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 이번 주치 메시지 — Day 1~7 일일 선물 상자(G0~G6)를 월요일 리셋 기준으로 수령.
///   - 매일 접속 시 당일(미수령)을 자동 언락 유예, 미접속으로 건너뛴 요일은 다이아 100으로 보상(makeup)
///   - panelYesNo = 보상 확인, panelNotice = 알림. btnInfo/panelInfo
///   - 선물 수령 시 panelReveal 로 선물 공개
/// </summary>
public class ScrGiftDay : MonoBehaviour
{
    // 요일 카드 7개 (Day1~Day7 순서)
    public Image[] dayImages = new Image[7];

    // 정보 패널
    public Button btnInfo;
    public Button btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;

    public TextMeshProUGUI txtMakeup;   // 캐치업 가능 표시
    public TextMeshProUGUI txtFrom;
    public TextMeshProUGUI txtTo;

    public Button btnMakeup;

    public GameObject panelYesNo;
    public TextMeshProUGUI txtYesNo;
    public Button btnYesConfirm;
    public Button btnYesReject;

    public GameObject panelNotice;
    public GameObject panelReveal;
    public TextMeshProUGUI txtNotice;

    /// <summary>
    /// Indexed by day minus one (Day1 at 0). Only refresh writes these, and claimDay reads them to
    /// decide before calling the server.
    /// </summary>
    private bool[] unlocked = new bool[7];
    private Image[] glows = new Image[7];   // 요일 카드 뒤 광채(지연 생성)
    private bool[] claimed = new bool[7];
    private Sprite[] daySprites = new Sprite[7]; // 요일별 선물 상자 미리보기
    /// <summary>
    /// Compared with a tapped day so a locked card reads as "Locked" if later than today and
    /// "Missed" otherwise. It stays 1 until the first successful refresh.
    /// </summary>
    private int todayDay = 1;

    void Start()
    {
        if (btnInfo != null && panelInfo != null)
        {
            btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
            if (btnCloseInfo != null) btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));
            panelInfo.SetActive(false);
            UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
                "[h]Log in every day this week for a gift[/h]\n[*] Each day you log in unlocks that day's [b]gift box[/] - tap it to claim\n[*] Missed a day? [y]100 Diamond[/] makes it up with [b]Catch Up[/]\n[*] [r]Resets every Monday[/]"));
        }
        panelYesNo.SetActive(false);
        panelNotice.SetActive(false);

        for (int i = 0; i < 7; i++)
        {
            // Copied per iteration so each listener keeps its own day. Capturing i directly would
            // give every card the loop's final value.
            int day = i + 1;
            Button b = dayImages[i].GetComponent<Button>();
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(() => StartCoroutine(ScrCommon.Guarded(this,claimDay(day))));
        }

        btnMakeup.onClick.AddListener(() =>
        {
            txtYesNo.text = Lang.T("Spend 100 Diamond to make up a missed day?");
            panelYesNo.SetActive(true);
        });

        btnYesConfirm.onClick.AddListener(() =>
        {
            panelYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this,makeup()));
        });

        btnYesReject.onClick.AddListener(() => panelYesNo.SetActive(false));

        // init checks in first so that the following refresh already sees today's box as unlocked.
        StartCoroutine(init());
    }

    IEnumerator init()
    {
        // 접속 시 오늘(미수령)을 유예 언락
        yield return ConnectSv.Connect.Exec0("EXECUTE dbo.P0GiftDayCheckIn");
        yield return refresh();
    }

    IEnumerator refresh()
    {
        DataTable dt = null;
        yield return ConnectSv.Connect.Exec3("EXECUTE dbo.P3GiftDay", (table) =>
        {
            dt = table;
        });

        // A null or empty result leaves the arrays, cards and labels as they were.
        if (dt == null) yield break;
        if (dt.Rows.Count == 0) yield break;

        bool allUnlocked = false;
        foreach (DataRow dr in dt.Rows)
        {
            int day = int.Parse(dr["Day"].ToString());
            // Accepts both "1" and "True" because a bit column's ToString can produce either form.
            bool un = dr["Unlocked"].ToString() == "1" || dr["Unlocked"].ToString() == "True";
            bool cl = dr["Claimed"].ToString() == "1" || dr["Claimed"].ToString() == "True";
            unlocked[day - 1] = un;
            claimed[day - 1] = cl;

            dayImages[day - 1].color = cl ? new Color(0.35f, 0.35f, 0.35f, 0.85f)
                                          : (un ? Color.white : Color.black);
            // Lazily creates the glow on first use; it is only visible for unlocked, unclaimed
            // days.
            getGlow(day - 1).gameObject.SetActive(un && !cl);
            if (dr["GiftImg"] != System.DBNull.Value)
            {
                string gi = dr["GiftImg"].ToString();
                Sprite s = ScrCommon.LoadSprite("Images/" + gi);
                // The card keeps its old sprite if loading fails, but daySprites still stores the
                // null, so claimDay falls back to a plain notice.
                if (s != null) dayImages[day - 1].sprite = s;
                daySprites[day - 1] = s;
            }
        }

        // Today, week start and week end are read from the first row only; a failed parse sets
        // todayDay to 0.
        int.TryParse(dt.Rows[0]["Today"].ToString(), out todayDay);
        txtFrom.text = Lang.T("From: ") + dt.Rows[0]["WeekStartText"].ToString();
        txtTo.text = Lang.T("To: ") + dt.Rows[0]["WeekEndText"].ToString();

        // For example, if days 1–3 are unlocked, day 4 breaks the loop, and the catch-up label and
        // button stay visible.
        allUnlocked = true;
        for (int i = 0; i < 7; i++)
        {
            if (!unlocked[i]) { allUnlocked = false; break; }
        }
        txtMakeup.gameObject.SetActive(!allUnlocked);
        btnMakeup.gameObject.SetActive(!allUnlocked);
    }

    // 안 받은 선물 광채 — 알파/크기 펄스
    void Update()
    {
        // Uses unscaled time so the pulse continues when timeScale is 0. Alpha swings 0.2–1.0 and
        // scale 0.95–1.05, with one cycle every 2π/3 ≈ 2.1 seconds.
        float t = Time.unscaledTime * 3f;
        float a = 0.6f + 0.4f * Mathf.Sin(t);
        float sc = 1f + 0.05f * Mathf.Sin(t);
        for (int i = 0; i < glows.Length; i++)
        {
            Image g = glows[i];
            if (g == null || !g.gameObject.activeSelf) continue;
            g.color = new Color(1f, 1f, 1f, a);
            g.rectTransform.localScale = new Vector3(sc, sc, 1f);
        }
    }

    Image getGlow(int i)
    {
        if (glows[i] != null) return glows[i];
        Image src = dayImages[i];
        GameObject go = new GameObject(src.name + "Glow", typeof(RectTransform), typeof(Image));
        RectTransform rt = go.GetComponent<RectTransform>();
        RectTransform srt = src.rectTransform;
        rt.SetParent(srt.parent, false);
        // Inserting at the card's own sibling index pushes the card one place later, so the glow
        // draws behind it.
        rt.SetSiblingIndex(srt.GetSiblingIndex());
        rt.anchorMin = srt.anchorMin;
        rt.anchorMax = srt.anchorMax;
        rt.pivot = srt.pivot;
        rt.anchoredPosition = srt.anchoredPosition;
        // Square and 25% larger than the card's longer side, so a 100×80 card gets a 125×125 glow.
        float size = Mathf.Max(srt.rect.width, srt.rect.height) * 1.25f;
        rt.sizeDelta = new Vector2(size, size);
        Image img = go.GetComponent<Image>();
        img.sprite = ScrCommon.LoadSprite("Images/battle/slot_glow");
        img.type = Image.Type.Sliced;
        // Turned off so taps pass through to the card's Button.
        img.raycastTarget = false;
        go.SetActive(false);
        glows[i] = img;
        return img;
    }

    IEnumerator claimDay(int day)
    {
        // These local checks avoid a server call; they rely on the last refresh being current.
        if (claimed[day - 1])
        {
            yield return notice(Lang.T("Claimed"));
            yield break;
        }
        if (!unlocked[day - 1])
        {
            yield return notice(Lang.T(day > todayDay ? "Locked" : "Missed"));
            yield break;
        }

        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P1GiftDayClaim @Day = " + day, (row) =>
        {
            dr = row;
        });

        // A missing row counts as failure, the same as any Result other than "1".
        string result = dr != null ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            ScrMain.needReload = true;
            // Taken before refresh, which can overwrite daySprites, so the reveal shows the box
            // the player tapped.
            Sprite gift = daySprites[day - 1];
            yield return refresh();
            if (gift != null && panelReveal != null)
                yield return ScrCommon.PlayRevealItems(panelReveal,
                    new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Sprite, string>> {
                        new System.Collections.Generic.KeyValuePair<Sprite, string>(gift, Lang.T("Claimed!")) },
                    UiHalo.Style.Cloud);
            else
                yield return notice(Lang.T("Claimed!"));
        }
        else
        {
            yield return notice(Lang.T("Claim failed!"));
        }
    }

    IEnumerator makeup()
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P1GiftDayMakeup", (row) =>
        {
            dr = row;
        });

        string result = dr != null ? dr["Result"].ToString() : "0";
        if (result == "1")
        {
            // The server returns the balance after the charge, and it is copied into the shared
            // ScrMain value.
            ScrMain.strDiamond = dr["NewDiamond"].ToString();
            ScrMain.needReload = true;
            yield return refresh();
            yield return notice(Lang.T("Make-up successful!"));
        }
        else
        {
            yield return notice(Lang.T("Cannot make up (not enough Diamond or nothing missed)"));
        }
    }

    IEnumerator notice(string message)
    {
        // Shows the message on the notice panel for 2 seconds, and the caller waits until it
        // finishes.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }
}

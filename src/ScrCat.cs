/*
 * Runs a diamond wager screen. loadStatus asks the server for the player's tier, balance, cost and
 * open dates, shows the cost across five digit boxes, and enables Play only when the balance
 * covers it. Play asks for confirmation, calls the server, rolls the digit boxes for two seconds,
 * lands them on the returned reward and opens the return panel. Keep closes that panel and reloads
 * the status, so each round starts from fresh server data. diamondCost and diamondOwned carry
 * values from the status load into the play round.
 */
using System;
using System.Collections;
using System.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScrCat : MonoBehaviour
{
    public TextMeshProUGUI yourDiamond;
    public TextMeshProUGUI text1;
    public TextMeshProUGUI text2;
    public TextMeshProUGUI text3;
    public TextMeshProUGUI text4;
    public TextMeshProUGUI text5;

    public Button btnPlay;
    public Button btnKeep;
    public Button btnInfo;
    public Button btnCloseInfo;
    public GameObject panelReturn;
    public GameObject panelInfo;

    public GameObject panelNotice;
    public GameObject panelYesNo;
    public TextMeshProUGUI txtNotice;
    public TextMeshProUGUI textDiamond1;

    // info popup with help text
    public TextMeshProUGUI txtInfo;

    // dates / turn
    public TextMeshProUGUI txtFrom;
    public TextMeshProUGUI txtTo;
    public TextMeshProUGUI txtTurn;

    /// <summary>
    /// Filled in Start in left-to-right order. setDigits and spin index into it, so the five boxes
    /// must stay in display order.
    /// </summary>
    TextMeshProUGUI[] digitTexts;
    /// <summary>
    /// Set only by loadStatus. Play uses its digit count to decide how many boxes spin.
    /// </summary>
    int diamondCost;
    long diamondOwned;

    void Start()
    {
        digitTexts = new TextMeshProUGUI[] { text1, text2, text3, text4, text5 };
        panelReturn.SetActive(false);
        panelInfo.SetActive(false);

        // Play first shows a yes/no prompt with the cost formatted with group separators, for
        // example 15000 as "15,000" under an English culture. The round only starts on yes.
        btnPlay.onClick.AddListener(() =>
            ScrCommon.AskYesNo(panelYesNo,
                Lang.T("This will cost {0} Diamond. Continue?").Replace("{0}", diamondCost.ToString("N0")),
                () => StartCoroutine(ScrCommon.Guarded(this, play()))));
        // Keep hides the result and reloads the status, which refreshes the cost for the next tier
        // and the Play button.
        btnKeep.onClick.AddListener(() => { panelReturn.SetActive(false); StartCoroutine(loadStatus()); });
        btnInfo.onClick.AddListener(() => panelInfo.SetActive(true));
        btnCloseInfo.onClick.AddListener(() => panelInfo.SetActive(false));

        UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
            "[h]Invest Diamond, win back [y]110%-130%[/][/h]\n" +
            "[*] Keep winning to climb all [y]7 tiers[/] ([y]500[/] to [y]15,000[/] Diamond)\n" +
            "[*] [r]Opens 1 week, then rests 1 week[/]"));

        StartCoroutine(loadStatus());
    }

    IEnumerator loadStatus()
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P2Cat", (d) => dr = d);
        if (dr == null) yield break;

        int catLevel = int.Parse(dr["CatLevel"].ToString());
        diamondOwned = long.Parse(dr["DiamondOwned"].ToString());

        // Dates are written only when both ends are present; otherwise the previous text stays.
        if (dr["CatFrom"] != DBNull.Value && dr["CatTo"] != DBNull.Value)
        {
            DateTime from = DateTime.Parse(dr["CatFrom"].ToString());
            DateTime to = DateTime.Parse(dr["CatTo"].ToString());
            txtFrom.text = Lang.T("From: ") + from.Date.ToString("dd/MM/yyyy");
            txtTo.text = Lang.T("To: ") + to.Date.ToString("dd/MM/yyyy");
        }

        // Levels above 7 are capped in the display, so a level of 8 still reads "Turn: 7/7".
        txtTurn.text = Lang.T("Turn: ") + Mathf.Min(catLevel, 7) + "/7";

        // Play is offered only while the level is 7 or less and the server supplies a cost. Any
        // other case hides Play and shows 00000.
        if (catLevel <= 7 && dr["DiamondCost"] != DBNull.Value)
        {
            diamondCost = int.Parse(dr["DiamondCost"].ToString());
            setDigits(digitTexts, diamondCost, digitTexts.Length);
            yourDiamond.text = Lang.T("Your Diamond: ") + ScrCommon.ShortNumber(diamondOwned);

            // Affordability sets both the balance colour (green or red) and whether Play is
            // clickable. The button stays visible either way.
            bool canAfford = diamondOwned >= diamondCost;
            yourDiamond.color = canAfford
                ? new Color32(34, 139, 34, 255)
                : new Color32(220, 49, 50, 255);

            btnPlay.gameObject.SetActive(true);
            btnPlay.interactable = canAfford;
        }
        else
        {
            btnPlay.gameObject.SetActive(false);
            setDigits(digitTexts, 0, digitTexts.Length);
            yourDiamond.text = Lang.T("Your Diamond: ") + ScrCommon.ShortNumber(diamondOwned);
            yourDiamond.color = Color.green;
        }
    }

    IEnumerator play()
    {
        DataRow dr = null;
        yield return ConnectSv.Connect.Exec2("EXECUTE dbo.P1CatPlay", (d) => dr = d);

        // A missing row is handled like a Result of "0": the notice is shown and nothing spins.
        if (dr == null || dr["Result"].ToString() == "0")
        {
            StartCoroutine(notice(Lang.T("Not enough Diamond!")));
            yield break;
        }

        int reward = 0;
        // TryParse leaves reward at 0 when the field does not parse.
        int.TryParse(dr["Reward"].ToString(), out reward);
        long.TryParse(dr["NewDiamondOwned"].ToString(), out diamondOwned);
        // Only as many boxes as the cost has digits spin. A cost of 500 spins 3 boxes and leaves
        // the two leading zeros still.
        int activeDigits = digitsOf(diamondCost);

        yield return spin(activeDigits);

        setDigits(digitTexts, reward, digitTexts.Length);  // spin lands on the reward
        // The pause lets the landed digits be read before the result panel opens.
        yield return new WaitForSeconds(1f);
        textDiamond1.text = reward.ToString();
        yourDiamond.text = Lang.T("Your Diamond: ") + ScrCommon.ShortNumber(diamondOwned);
        panelReturn.SetActive(true);
    }

    // rolls the digits shown from (5 - activeDigits) onward, in sync
    IEnumerator spin(int activeDigits)
    {
        float elapsed = 0f;
        // Steps of 0.07 s until two seconds have passed, about 29 rolls, with each box drawing its
        // own random digit.
        while (elapsed < 2f)
        {
            // Starts at index 5 minus activeDigits, so 3 active digits rolls boxes 2, 3 and 4.
            for (int i = digitTexts.Length - activeDigits; i < digitTexts.Length; i++)
            {
                digitTexts[i].text = UnityEngine.Random.Range(0, 10).ToString();
            }
            yield return new WaitForSeconds(0.07f);
            elapsed += 0.07f;
        }
    }

    // fills the first 'count' digit textboxes from value, padding zeros
    void setDigits(TextMeshProUGUI[] texts, int value, int count)
    {
        // PadLeft pads but never trims. 500 with count 5 gives "00500", while a value longer than
        // count shows only its first count characters.
        string s = value.ToString().PadLeft(count, '0');
        for (int i = 0; i < count; i++)
        {
            texts[i].text = s[i].ToString();
        }
    }

    // number of digits shown for a given value (e.g. 1500 -> 4)
    int digitsOf(int value)
    {
        return value.ToString().Length;
    }

    IEnumerator notice(string s)
    {
        yield return ScrCommon.Notice(panelNotice, txtNotice, s, 2f);
    }
}

/*
 * Runs a nine-tile scratch card. On start it builds backing plates and glows, resets the board and
 * loads the free-turn flag and Diamond balance from the server. A click on a tile either starts a
 * round or reveals that tile, depending on whether board is null. Starting a round fetches the
 * whole board at once and then reveals the clicked tile. The board, revealedCount and the revealed
 * flags are shared between clicks and the reveal coroutine. After the ninth reveal the win or loss
 * is shown and the board resets for the next round.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using UnityEngine;
using UnityEngine.UI;
using ConnectSv;
using TMPro;

public class ScrScratch : MonoBehaviour
{
    public Button btnInfo, btnCloseInfo;
    public GameObject panelInfo;
    public TextMeshProUGUI txtInfo;
    public TextMeshProUGUI textFreeToday;
    public TextMeshProUGUI textYourDiamond;
    public GameObject panelScratchYesNo;
    public GameObject panelNotice;
    public GameObject panelReveal;
    public TextMeshProUGUI txtScratchYesNo;
    public TextMeshProUGUI txtNotice;
    public Button btnScratchConfirm, btnScratchReject;
    /// <summary>
    /// cellImages and cellTexts are parallel by index 0–8, and each tile image needs a Button
    /// because Start hooks its click.
    /// </summary>
    public Image[] cellImages = new Image[9];
    public TextMeshProUGUI[] cellTexts = new TextMeshProUGUI[9];
    /// <summary>
    /// Set at the very start of revealCell, before any yield, so a second click during the flip
    /// animation is ignored; only resetBoard clears it.
    /// </summary>
    bool[] revealed = new bool[9];
    bool freeAvailable = true;
    /// <summary>
    /// The tile clicked while the paid-round confirmation is open, so the confirm button knows
    /// which tile to open; -1 when none.
    /// </summary>
    int pendingCellIndex = -1;

    Image[] cellGlow = new Image[9];
    Image[] cellPlate = new Image[9];

    Sprite defaultCellSprite, guakaiSprite;

    struct CellResult { public string Img; public int Diamond; public byte Tier; }
    CellResult[] board;                          // null before round starts
    /// <summary>
    /// Counts tiles opened this round; revealed blocks repeats, so reaching 9 means every tile is
    /// open.
    /// </summary>
    int revealedCount;
    byte winTier;                                // 0 = no win
    int winDiamond;
    /// <summary>
    /// Balance as reported by the server; only loadState and startRound write it.
    /// </summary>
    long diamondOwned;
    /// <summary>
    /// Never reset, so once the dialog has been shown twice, later paid rounds start without asking
    /// for as long as this component lives.
    /// </summary>
    int confirmShownCount;

    Image chipBg, pillBg;

    void Start()
    {
        if (btnInfo != null && panelInfo != null)
        {
            btnInfo.onClick.AddListener(() => { panelInfo.SetActive(true); });
            if (btnCloseInfo != null)
                btnCloseInfo.onClick.AddListener(() => { panelInfo.SetActive(false); });
            panelInfo.SetActive(false);

            UiInfoPopup.Setup(btnInfo, txtInfo, Lang.T(
                "[h]Scratch 9 cards to win Diamond[/h]\n" +
                "[*] [g]1 free scratch[/] every day, then [y]20 Diamond[/] per card\n" +
                "[*] Find [b]3 of the same ninja[/] to win the Diamond shown on them\n" +
                "[*] No match: better luck next time"));
        }

        // Must be read before resetBoard runs, because resetBoard paints this sprite back onto
        // every tile.
        defaultCellSprite = cellImages[0].sprite;
        guakaiSprite = ScrCommon.LoadSprite("Images/newui/guakai");

        for (int i = 0; i < 9; i++)
        {
            // Each lambda needs its own copy; capturing the loop variable i would give every
            // listener the value 9.
            int idx = i;
            cellImages[i].GetComponent<Button>().onClick.AddListener(() => onCellClick(idx));
        }

        btnScratchConfirm.onClick.AddListener(() =>
        {
            panelScratchYesNo.SetActive(false);
            StartCoroutine(ScrCommon.Guarded(this, startRound(pendingCellIndex)));
        });
        btnScratchReject.onClick.AddListener(() =>
        {
            panelScratchYesNo.SetActive(false);
            pendingCellIndex = -1;
        });
        panelScratchYesNo.SetActive(false);
        panelNotice.SetActive(false);

        // Order matters: buildLayout creates chipBg and the per-tile glows and plates that
        // resetBoard and updateFreeText use, and updateFreeText returns early while chipBg is
        // null.
        buildLayout();
        resetBoard();
        updateFreeText();
        updateDiamondText();
        // Runs asynchronously; until it answers, the chip shows a free turn and the balance shows
        // 0 in the low-balance colour.
        StartCoroutine(loadState());

        // The band entrance: tiles appear in sequence, each with a small spring
        for (int i = 0; i < 9; i++)
        {
            // Each tile starts from zero scale with a delay of 0.04 s × index, so tile 8 begins
            // 0.32 s after tile 0.
            cellImages[i].transform.localScale = Vector3.zero;
            StartCoroutine(ScrCommon.PopRow(cellImages[i].transform, 0.04f * i));
        }
    }

    // Builds the layout: a chip behind the free-turn text, a pill behind the diamond total,
    // and a gold breathing glow per tile that lights up on a win.
    void buildLayout()
    {
        chipBg = backPlate("Chip", textFreeToday.rectTransform, textFreeToday.rectTransform,
            new Vector2(340, 52), Vector2.zero);
        // Inserting at the text's own sibling index pushes the text one place later, so the chip
        // draws behind it.
        chipBg.GetComponent<RectTransform>().SetSiblingIndex(textFreeToday.transform.GetSiblingIndex());
        textFreeToday.alignment = TextAlignmentOptions.Center;
        textFreeToday.textWrappingMode = TextWrappingModes.NoWrap;

        RectTransform diaRt = textYourDiamond.rectTransform;
        pillBg = backPlate("Pill", diaRt, diaRt, new Vector2(250, 60), new Vector2(-85, 0));
        pillBg.color = UiPalette.Shade;
        // Takes the lower of the text's and the ImageDiamond icon's indices so the pill draws
        // behind both; with no ImageDiamond child, 999 lets the text's index win.
        int diaSib = Mathf.Min(textYourDiamond.transform.GetSiblingIndex(),
            diaRt.parent.Find("ImageDiamond") != null ? diaRt.parent.Find("ImageDiamond").GetSiblingIndex() : 999);
        pillBg.GetComponent<RectTransform>().SetSiblingIndex(diaSib);
        textYourDiamond.alignment = TextAlignmentOptions.Left;
        textYourDiamond.rectTransform.anchoredPosition += new Vector2(-15, 0);

        for (int i = 0; i < 9; i++)
        {
            RectTransform cell = cellImages[i].rectTransform;
            Image glow = backPlate("WinGlow" + i, cell, cell, new Vector2(190, 190), Vector2.zero);
            glow.sprite = UiShapes.Glow();
            glow.type = Image.Type.Simple;
            glow.color = new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.85f);
            // Placing the glow at the tile's index puts it just before the tile, so it shines from
            // behind the art.
            glow.GetComponent<RectTransform>().SetSiblingIndex(cell.GetSiblingIndex());
            UiIdleFx.Add(glow.gameObject, UiIdleFx.Mode.Breathe, 0.9f, 0.35f, i * 0.2f);
            glow.gameObject.SetActive(false);
            cellGlow[i] = glow;

            // The band owns the tile motion (PopRow): a double-scaling press fights it
            var oldCellPress = cellImages[i].GetComponent<UiPressScale>();
            if (oldCellPress != null) Destroy(oldCellPress);

            var txt = cellTexts[i];
            txt.alignment = TextAlignmentOptions.Center;
            RectTransform tr = txt.rectTransform;
            tr.pivot = tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0.5f);
            tr.sizeDelta = new Vector2(96, 36);
            tr.anchoredPosition = new Vector2(0, -58);   // dropped well under the tile art
            // The plate shares the text's offset of -58 but is slightly smaller, and it takes the
            // text's sibling index so the number draws on top of it.
            Image plate = ScrCommon.NewImage("Plate", cell, UiShapes.Round(), UiPalette.Paper,
                new Vector2(0, -58), new Vector2(92, 34), true);
            plate.transform.SetSiblingIndex(tr.GetSiblingIndex());
            cellPlate[i] = plate;
        }

        // Info button: 64 px touch target + press
        if (btnInfo != null)
        {
            RectTransform ir = (RectTransform)btnInfo.transform;
            ir.sizeDelta = new Vector2(Mathf.Max(ir.sizeDelta.x, 64), Mathf.Max(ir.sizeDelta.y, 64));
            if (btnInfo.GetComponent<UiPressScale>() == null) btnInfo.gameObject.AddComponent<UiPressScale>();
        }
    }

    /// <summary>
    /// Creates a rounded image as a sibling of like and copies the anchors and pivot of anchorTo,
    /// so offset is measured in the same frame; for example, the pill's (-85, 0) puts it 85 units
    /// left of the diamond text's position.
    /// </summary>
    static Image backPlate(string name, RectTransform like, RectTransform anchorTo, Vector2 size, Vector2 offset)
    {
        Image img = ScrCommon.NewImage(name, like.parent, UiShapes.Round(), Color.white,
            Vector2.zero, size, true);
        RectTransform rt = img.rectTransform;
        rt.anchorMin = anchorTo.anchorMin; rt.anchorMax = anchorTo.anchorMax; rt.pivot = anchorTo.pivot;
        rt.anchoredPosition = anchorTo.anchoredPosition + offset;
        rt.sizeDelta = size;
        return img;
    }

    /// <summary>
    /// Expects one row, with FreeAvailable read as true for the text "1" or "True"; if no row
    /// arrives, freeAvailable and diamondOwned keep their current values.
    /// </summary>
    IEnumerator loadState()
    {
        DataRow row = null;
        yield return Connect.Exec2("EXECUTE dbo.P2Scratch",
            (DataRow dr) => { row = dr; });

        if (row != null)
        {
            freeAvailable = row["FreeAvailable"].ToString() == "1" || row["FreeAvailable"].ToString() == "True";
            diamondOwned = long.Parse(row["Diamond"].ToString());
            updateFreeText();
            updateDiamondText();
        }
    }

    /// <summary>
    /// Three states in priority order: a round in progress shows progress (for example "Scratched
    /// 4/9"), otherwise the free turn, otherwise the per-scratch cost.
    /// </summary>
    void updateFreeText()
    {
        if (chipBg == null) return;
        if (board != null)
        {
            chipBg.color = UiPalette.CardFill;
            textFreeToday.color = UiPalette.Gold;
            textFreeToday.text = Lang.T("Scratched ") + revealedCount + "/9";
        }
        else if (freeAvailable)
        {
            chipBg.color = UiPalette.Green;
            textFreeToday.color = UiPalette.TextOnDark;
            textFreeToday.text = Lang.T("Free today: 1 turn");
        }
        else
        {
            chipBg.color = UiPalette.Wood;
            textFreeToday.color = UiPalette.TextOnDark;
            textFreeToday.text = Lang.T("Each scratch: 20 Diamond");
        }
    }

    void updateDiamondText()
    {
        if (textYourDiamond == null) return;
        textYourDiamond.text = ScrCommon.ShortNumber(diamondOwned);
        // Turns red below 20, the per-scratch price shown in the texts.
        textYourDiamond.color = diamondOwned >= 20 ? UiPalette.Gold : UiPalette.RedOnDark;
    }

    /// <summary>
    /// Revealed tiles are ignored; during a round a click reveals, and otherwise a click tries to
    /// start a round that will open this tile first.
    /// </summary>
    void onCellClick(int i)
    {
        if (revealed[i]) return;
        if (board != null)
        {
            StartCoroutine(revealCell(i));
        }
        else
        {
            pendingCellIndex = i;
            if (freeAvailable)
            {
                StartCoroutine(ScrCommon.Guarded(this, startRound(i)));
            }
            else
            {
                // The first two paid attempts ask for confirmation, and from the third on the
                // round starts directly.
                if (confirmShownCount < 2)
                {
                    confirmShownCount++;
                    txtScratchYesNo.text = Lang.T("This will cost 20 Diamond. Continue scratching?");
                    panelScratchYesNo.SetActive(true);
                }
                else
                {
                    StartCoroutine(ScrCommon.Guarded(this, startRound(i)));
                }
            }
        }
    }
    IEnumerator startRound(int firstCellIndex)
    {
        DataTable dt = null;
        yield return Connect.Exec3("EXECUTE dbo.P1Scratch", (DataTable d) => { dt = d; });

        // A missing or empty table, or a Result of "0", leaves board null, so the next click tries
        // to start a round again.
        if (dt == null || dt.Rows.Count == 0 || dt.Rows[0]["Result"].ToString() == "0")
        {
            pendingCellIndex = -1;
            StartCoroutine(notice(Lang.T("Not enough Diamond!")));
            yield break;
        }

        board = new CellResult[9];
        foreach (DataRow r in dt.Rows)
        {
            // Pos is 1-based, so Pos "1" fills board[0].
            int p = int.Parse(r["Pos"].ToString()) - 1;
            board[p] = new CellResult
            {
                Img = r["Img"].ToString(),
                Diamond = int.Parse(r["Diamond"].ToString()),
                Tier = byte.Parse(r["Tier"].ToString())
            };
        }
        // Round-level values (win tier, prize, free flag, new balance) are read from the first row
        // only.
        winTier = byte.Parse(dt.Rows[0]["WinTier"].ToString());
        winDiamond = int.Parse(dt.Rows[0]["WinDiamond"].ToString());
        bool wasFree = dt.Rows[0]["IsFree"].ToString() == "True" || dt.Rows[0]["IsFree"].ToString() == "1";
        diamondOwned = long.Parse(dt.Rows[0]["NewDiamond"].ToString());
        updateDiamondText();

        // Passes the new balance as text to ScrMain and sets its reload flag.
        ScrMain.strDiamond = dt.Rows[0]["NewDiamond"].ToString();
        ScrMain.needReload = true;

        // A free round uses up today's free turn
        if (wasFree)
        {
            freeAvailable = false;
            updateFreeText();
            ScrMain.HideScratchNotice();
        }

        // Starting a round also opens the clicked tile; revealCell then moves the chip to
        // "Scratched 1/9".
        StartCoroutine(revealCell(firstCellIndex));
    }

    // Flip a cell: squash to zero width, swap the sprite, then expand back
    IEnumerator flipTo(RectTransform rt, Image img, Sprite sp)
    {
        // Each half lasts 0.12 s, with x scale going 1→0 and then 0→1; the last frame usually
        // stops short, so the scale is snapped to exactly one at the end.
        float t = 0;
        while (t < 0.12f)
        {
            rt.localScale = new Vector3(1 - t / 0.12f, 1, 1);
            yield return null;
            t += Time.deltaTime;
        }
        img.sprite = sp;
        t = 0;
        while (t < 0.12f)
        {
            rt.localScale = new Vector3(t / 0.12f, 1, 1);
            yield return null;
            t += Time.deltaTime;
        }
        rt.localScale = Vector3.one;
    }

    IEnumerator flashCell(RectTransform cell)
    {
        // The overlay copies the tile's rect and fades linearly from alpha 0.8; at t = 0.15 s it
        // is at 0.4, and it is destroyed after 0.3 s.
        Image flash = ScrCommon.NewImage("Flash", cell.parent, UiShapes.Round(),
            new Color(1, 1, 1, 0.8f), Vector2.zero, cell.sizeDelta, true);
        RectTransform frt = flash.rectTransform;
        frt.anchorMin = cell.anchorMin; frt.anchorMax = cell.anchorMax; frt.pivot = cell.pivot;
        frt.anchoredPosition = cell.anchoredPosition;

        for (float t = 0; t < 0.3f; t += Time.deltaTime)
        {
            flash.color = new Color(1, 1, 1, 0.8f * (1 - t / 0.3f));
            yield return null;
        }
        Destroy(flash.gameObject);
    }

    // Burst of gold stars from a winning cell
    IEnumerator burst(RectTransform cell)
    {
        // Six stars: indices 0 and 3 are 34 units and the rest 24; even indices are gold and odd
        // ones white.
        Image[] stars = new Image[6];
        for (int i = 0; i < 6; i++)
        {
            stars[i] = ScrCommon.NewImage("Burst", cell.parent, UiShapes.Star(),
                (i % 2 == 0 ? UiPalette.Gold : Color.white), Vector2.zero,
                Vector2.one * (i % 3 == 0 ? 34 : 24), false);
            stars[i].raycastTarget = false;
        }
        Vector3 origin = cell.position;
        // Star positions are set in world space, so the 90-unit radius is multiplied by the tile's
        // world scale to stay in proportion.
        float s = cell.lossyScale.x;
        for (float t = 0; t < 0.5f; t += Time.deltaTime)
        {
            float k = t / 0.5f;
            for (int i = 0; i < 6; i++)
            {
                // The stars are 60° apart, starting from 0.3 rad.
                float a = i * Mathf.PI / 3f + 0.3f;
                // A sine ease-out: at k = 0.5 the radius is already about 0.707 × 90 ≈ 64 units,
                // and it reaches 90 at the end.
                float r = Mathf.Sin(k * Mathf.PI * 0.5f) * 90f * s;
                stars[i].transform.position = origin + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * r;
                stars[i].transform.localRotation = Quaternion.Euler(0, 0, k * 200f);
                Color c = stars[i].color; c.a = 1 - k; stars[i].color = c;
            }
            yield return null;
        }
        for (int i = 0; i < 6; i++) Destroy(stars[i].gameObject);
    }

    IEnumerator revealCell(int i)
    {
        revealed[i] = true;
        RectTransform rt = cellImages[i].rectTransform;

        // Two flips with a 0.2 s pause between them, first to an intermediate sprite and then to
        // the prize image; about 0.68 s per reveal before the number appears.
        yield return flipTo(rt, cellImages[i], guakaiSprite);
        yield return new WaitForSeconds(0.2f);
        yield return flipTo(rt, cellImages[i], ScrCommon.LoadSprite("Images/" + board[i].Img));

        // For example, with winTier 2 only Tier-2 tiles get the gold plate and glow; with winTier
        // 0 no tile counts as a win, even one whose Tier is 0.
        bool isWin = winTier > 0 && board[i].Tier == winTier;
        cellTexts[i].text = board[i].Diamond.ToString();
        cellTexts[i].color = UiPalette.Ink;
        cellPlate[i].color = isWin ? UiPalette.Gold : UiPalette.Paper;
        cellGlow[i].gameObject.SetActive(isWin);
        cellPlate[i].gameObject.SetActive(true);
        StartCoroutine(flashCell(rt));
        StartCoroutine(ScrCommon.PopIn(cellTexts[i].transform));

        revealedCount++;
        updateFreeText();

        if (revealedCount >= 9)
        {
            if (winTier > 0)
            {
                for (int j = 0; j < 9; j++)
                {
                    // Losers grey out to ~80 % behind a calm shake; winners burst gold
                    if (board[j].Tier == winTier)
                        StartCoroutine(burst(cellImages[j].rectTransform));
                    else
                        cellImages[j].color = new Color(0.8f, 0.8f, 0.8f, 1);
                }
                // Shakes the container holding the free-turn chip, and only on a win.
                yield return ScrCommon.Shake((RectTransform)textFreeToday.transform.parent, 12f, 0.35f);
            }
            yield return new WaitForSeconds(0.2f);
            if (winTier > 0 && panelReveal != null)
            {
                Sprite winImg = null;
                // The prize icon is the image of the first winning tile in board order.
                foreach (var c in board)
                    if (c.Tier == winTier) { winImg = ScrCommon.LoadSprite("Images/" + c.Img); break; }
                yield return ScrCommon.PlayRevealItems(panelReveal,
                    new List<KeyValuePair<Sprite, string>> { new KeyValuePair<Sprite, string>(winImg, "+" + winDiamond.ToString("N0") + " " + Lang.T("Diamond")) },
                    UiHalo.Style.Burst);
            }
            else if (winTier > 0)
            {
                yield return notice(Lang.T("Congratulations! You won ") + winDiamond + Lang.T(" Diamond!"));
            }
            else
            {
                yield return notice(Lang.T("Sorry, better luck next time!"));
            }
            // All tiles are revealed during the end sequence, so clicks are ignored until this
            // reset makes the next click start a new round.
            resetBoard();
        }
    }

    void resetBoard()
    {
        // With board null, onCellClick goes back to round-start mode.
        board = null;
        winTier = 0;
        winDiamond = 0;
        revealedCount = 0;
        for (int i = 0; i < 9; i++)
        {
            revealed[i] = false;
            cellImages[i].sprite = defaultCellSprite;
            cellImages[i].color = Color.white;
            cellImages[i].rectTransform.localScale = Vector3.one;
            cellTexts[i].text = "";
            if (cellGlow[i] != null) cellGlow[i].gameObject.SetActive(false);
            if (cellPlate[i] != null) cellPlate[i].gameObject.SetActive(false);
        }
        pendingCellIndex = -1;
        updateFreeText();
    }

    IEnumerator notice(string message)
    {
        // Shows the message for 2 s; callers that yield on it wait until it is done.
        yield return ScrCommon.Notice(panelNotice, txtNotice, message, 2f);
    }
}

/*
 * Runs a twelve-cell prize wheel screen that buys spins with Diamond through stored procedures and
 * animates the results. Start hides the template rows and panels, builds extra decoration in
 * buildLayout, wires the buttons, then loads wheel icons, event status and the recent-win log one
 * after another. Update runs the marquee lamps, the clock hand, a countdown every quarter second,
 * the dim overlay and a per-cell glow that reads the heat array and holdCell, which
 * playWheelAnimation and blink write. A spin goes from askSpin through a yes/no dialog into the
 * spin coroutine: it calls the server, steps the wheel, shows the reward, then reloads the log and
 * status. isSpinning keeps spins from overlapping and holds back countdown refetches, and lastPos
 * carries the wheel position from one spin to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ConnectSv;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Scene-bound screen controller; imageItem and imageBorder are indexed 0 to 11, and the server's
/// wheel positions 1 to 12 map onto them as position minus one.
/// </summary>
public class ScrTurnplate : MonoBehaviour
{
  public TextMeshProUGUI txtYourDiamond;
  public TextMeshProUGUI txtFrom;
  public TextMeshProUGUI txtTo;
  public TextMeshProUGUI txtGrandPrizeValue;
  public TextMeshProUGUI txtDiamond;
  public TextMeshProUGUI txtInfo;
  public GameObject btn1Time;
  public GameObject btn10Time;
  public GameObject btnInfo;
  public GameObject btnCloseInfo;
  public GameObject panelInfo;
  public GameObject btnViewRank;
  public GameObject panelRank;
  public GameObject btnCloseRank;
  public TextMeshProUGUI txtPrize;
  public Image imgPrize;
  public RectTransform contentLog;
  public RectTransform contentRank;
  public GameObject panelReveal;
  public GameObject panelYesNo;
  public Image imgRevealBg;
  public Image imgRevealIcon;
  public TextMeshProUGUI txtRevealLabel;
  public GameObject panelRevealKeep;
  public Image imgRevealKeepIcon;
  public TextMeshProUGUI txtRevealKeepLabel;
  public Button btnRevealKeep;
  public GameObject panelNotice;
  public TextMeshProUGUI txtNotice;
  /// <summary>
  /// Price of one spin; the confirmation text multiplies it by the spin count, while the x10 button
  /// label is built from a separate literal.
  /// </summary>
  private const int SpinCost = 350;
  private const float WheelStepDurMin = 0.05f;
  private const float WheelStepDurMax = 0.28f;
  private GameObject rootLogRow;
  private GameObject rootRankRow;
  /// <summary>
  /// Set by the keep button's listener and polled by the WaitUntil in spin; spin clears it before
  /// it waits.
  /// </summary>
  private bool revealKeepClicked;
  /// <summary>
  /// True from the start of spin until its final status reload, and also while the server call
  /// returns nothing and the status is reloaded; askSpin and refreshCountdown both check it.
  /// </summary>
  private bool isSpinning;
  public TMP_FontAsset fontTitle;
  public TMP_FontAsset fontUI;
  public Material matTitle;
  public Material matUI;
  /// <summary>
  /// Space-separated "x,y" pairs that buildMarquee scales by 536 and 508 onto the background
  /// image's rect to place one lamp per pair.
  /// </summary>
  private const string LampData = "12,10 37,8 60,8 84,8 108,8 132,8 157,8 181,8 206,8 230,8 255,8 280,8 305,8 329,8 354,8 379,8 404,8 428,8 450,8 473,8 500,8 528,10 12,33 12,57 12,81 12,105 12,130 12,154 12,179 12,203 12,228 12,253 12,278 12,302 12,327 12,352 12,377 12,401 12,423 528,33 528,57 528,81 528,105 528,130 528,154 528,179 528,203 528,228 528,253 528,278 528,302 528,327 528,352 528,377 528,401 528,423 13,445 31,447 49,448 487,448 507,448 527,445 50,473 487,471 51,496 76,496 104,496 131,496 157,496 181,496 206,496 230,496 255,496 280,496 305,496 329,496 354,496 380,496 405,496 431,496 459,496 485,496";
  /// <summary>
  /// Zero-based index of the cell that gets permanent rays and a pulsing glow; it is position 12 on
  /// the server's numbering.
  /// </summary>
  private const int JackpotCell = 11;
  private const float BtnFont = 26f;
  public Image[] imageItem = new Image[12];
  public Image[] imageBorder = new Image[12];
  /// <summary>
  /// One-based position the wheel last landed on; it is 0 before the first spin, so the first spin
  /// counts its distance from 0.
  /// </summary>
  private int lastPos;
  private readonly Image[] cellGlow = new Image[12];
  /// <summary>
  /// Glow level per cell from 0 to 1; the wheel steps and holdCell set it to 1 and Update lowers it
  /// by heatDecay per second.
  /// </summary>
  private readonly float[] heat = new float[12];
  /// <summary>
  /// Zero-based cell held at full heat, or -1 for none.
  /// </summary>
  private int holdCell = -1;
  private Image[] lamps = new Image[0];
  private UiIdleFx raysFx;
  private RectTransform board;
  private ScrTurnplate.LampMode lampMode;
  private float lampClock;
  /// <summary>
  /// 4 per second at rest; playWheelAnimation lowers it to 2.2 while stepping so lit cells leave a
  /// longer trail.
  /// </summary>
  private float heatDecay = 4f;
  /// <summary>
  /// -1 means no jackpot value has been shown yet; loadStatus clamps it to 0 as the count-up start.
  /// </summary>
  private long shownJackpot = -1L;
  private Sprite gemSprite;
  private Image dim;
  private DateTime openAt;
  private DateTime closeAt;
  /// <summary>
  /// True only when both EventFrom and EventTo parsed; otherwise the countdown shows "-".
  /// </summary>
  private bool timesKnown;
  private bool eventIsOpen;
  private float tickTimer;
  /// <summary>
  /// Unscaled time before which refreshCountdown will not start another status load, which limits
  /// refetches at zero time left to one every 10 seconds.
  /// </summary>
  private float nextRefetch;
  private RectTransform clockHand;
  private TextMeshProUGUI txtClock;

  /// <summary>
  /// Runs as a coroutine so the three loads happen in order after all the synchronous setup and
  /// listener wiring.
  /// </summary>
  private IEnumerator Start()
  {
    // Child 0 of each list is the row template; loadLog and openRank destroy children from index 1
    // up, so the template must stay first.
    this.rootLogRow = this.contentLog.GetChild(0).gameObject;
    this.rootRankRow = this.contentRank.GetChild(0).gameObject;
    this.rootLogRow.SetActive(false);
    this.rootRankRow.SetActive(false);
    this.panelInfo.SetActive(false);
    this.panelRank.SetActive(false);
    this.panelReveal.SetActive(false);
    this.panelRevealKeep.SetActive(false);
    this.panelNotice.SetActive(false);
    this.buildLayout();
    // Borders start hidden; Update shows each one only while its cell's heat is above 0.5.
    foreach (Component component in this.imageBorder)
    {
      if (component != null)
        component.gameObject.SetActive(false);
    }
    this.txtDiamond.text = SpinCost.ToString();
    this.btn1Time.GetComponent<Button>().onClick.AddListener(() => this.askSpin((byte) 1));
    this.btn10Time.GetComponent<Button>().onClick.AddListener(() => this.askSpin((byte) 10));
    this.btnInfo.GetComponent<Button>().onClick.AddListener(() => this.panelInfo.SetActive(true));
    this.btnCloseInfo.GetComponent<Button>().onClick.AddListener(() => this.panelInfo.SetActive(false));
    this.btnViewRank.GetComponent<Button>().onClick.AddListener(() => this.StartCoroutine(this.openRank()));
    this.btnCloseRank.GetComponent<Button>().onClick.AddListener(() => this.panelRank.SetActive(false));
    this.btnRevealKeep.onClick.AddListener(() => this.revealKeepClicked = true);
    // The text is translated first, and the spin price is then put into the {0} slot of the
    // translated string.
    string localized = Lang.T("[h]Spin for [y]{0}[/] Diamond (or 10 at once) to win a random prize[/h]\n[*] Every spin fuels the [g]Grand Prize[/] - land on it to win big\n[*] Spin the most to top the rankings and claim a [g]Legend Equip[/]\n[*] [r]Runs 2 days on, 2 off[/], alternating with Legendary Ninja").Replace("{0}", SpinCost.ToString());
    UiInfoPopup.Setup(this.btnInfo, this.txtInfo, localized);
    yield return this.loadWheelIcons();
    yield return this.loadStatus();
    yield return this.loadLog();
  }

  /// <summary>
  /// Applies the title or UI font and its material, falling back to the font's own material when
  /// none is assigned; the outline settings are applied only when no material field is set for that
  /// font kind, because the method returns early otherwise.
  /// </summary>
  private void style(TextMeshProUGUI t, Color c, float size, float outline = 0.22f, bool title = true)
  {
    if (t == null)
      return;
    TMP_FontAsset tmpFontAsset = title ? this.fontTitle : this.fontUI;
    Material material = title ? this.matTitle : this.matUI;
    if (tmpFontAsset != null)
    {
      t.font = tmpFontAsset;
      t.fontSharedMaterial = material != null ? material : tmpFontAsset.material;
    }
    t.color = c;
    t.fontSize = size;
    t.fontStyle = FontStyles.Normal;
    if (!(material == null))
      return;
    t.outlineWidth = outline;
    t.outlineColor = new Color32((byte) 58, (byte) 30, (byte) 10, byte.MaxValue);
  }

  /// <summary>
  /// A size with non-positive x leaves sizeDelta unchanged, so a caller can pass a zero size to
  /// move a rect without resizing it.
  /// </summary>
  private static void place(RectTransform rt, Vector2 pos, Vector2 size)
  {
    rt.anchoredPosition = pos;
    if ((double) size.x <= 0.0)
      return;
    rt.sizeDelta = size;
  }

  /// <summary>
  /// A direct cast, so a non-null Transform that is not a RectTransform throws InvalidCastException
  /// here.
  /// </summary>
  private static RectTransform rect(Transform t)
  {
    return !(t == null) ? (RectTransform) t : null;
  }

  /// <summary>
  /// Expects every wheel cell to share the parent of imageItem[0], which becomes the board;
  /// children looked up by name are skipped when they are absent.
  /// </summary>
  private void buildLayout()
  {
    Transform panel = this.imageItem[0].transform.parent;
    this.board = (RectTransform) panel;
    Transform bg = panel.Find("ImageBg1");
    Image rays = ScrCommon.NewImage("Rays", panel, UiShapes.Rays(), new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.16f), bg != null ? ScrTurnplate.rect(bg).anchoredPosition : Vector2.zero, Vector2.one * 640f);
    // Puts the rotating rays right above the background, so they draw behind the wheel cells.
    if (bg != null)
      rays.transform.SetSiblingIndex(bg.GetSiblingIndex() + 1);
    this.raysFx = UiIdleFx.Add(rays.gameObject, UiIdleFx.Mode.Spin, 10f, 0.0f, 0.0f);
    Transform diamond = panel.Find("ImageDiamond");
    if (diamond != null)
      this.gemSprite = diamond.GetComponent<Image>().sprite;
    this.buildMarquee(panel, bg);
    Transform house = panel.Find("ImageHouse");
    if (house != null)
      UiIdleFx.Add(house.gameObject, UiIdleFx.Mode.Pulse, 0.5f, 0.025f, 0.0f);
    for (int index = 0; index < 12; ++index)
    {
      Image itemCell = this.imageItem[index];
      if (!(itemCell == null))
      {
        RectTransform rectTransform = itemCell.rectTransform;
        // Cells still showing the sprite named "0" are hidden until loadWheelIcons gives them an
        // icon and enables them; the jackpot cell is always left visible.
        if (index != JackpotCell && itemCell.sprite != null && itemCell.sprite.name == "0")
          itemCell.enabled = false;
        Image plate = ScrCommon.NewImage("Plate" + index.ToString(), rectTransform.parent, UiShapes.Round(), new Color(UiPalette.CardFill.r, UiPalette.CardFill.g, UiPalette.CardFill.b, 0.3f), rectTransform.anchoredPosition, new Vector2(112f, 112f), true);
        Image glow = ScrCommon.NewImage("Glow" + index.ToString(), rectTransform.parent, UiShapes.Glow(), new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.0f), rectTransform.anchoredPosition, new Vector2(190f, 190f));
        // Setting the glow and then the plate to the cell's old index pushes the cell up, so the
        // draw order is plate, then glow, then cell.
        int siblingIndex = rectTransform.GetSiblingIndex();
        glow.transform.SetSiblingIndex(siblingIndex);
        plate.transform.SetSiblingIndex(siblingIndex);
        this.cellGlow[index] = glow;
        if (index == JackpotCell)
        {
          Image jackpotRays = ScrCommon.NewImage("JackpotRays", rectTransform.parent, UiShapes.Rays(), new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.5f), rectTransform.anchoredPosition, Vector2.one * 150f);
          // Inserted at the old index plus one, so the jackpot rays sit above the plate and below
          // the glow and the cell.
          jackpotRays.transform.SetSiblingIndex(siblingIndex + 1);
          UiIdleFx.Add(jackpotRays.gameObject, UiIdleFx.Mode.Spin, 35f, 0.0f, 0.0f);
        }
        Image border = this.imageBorder[index];
        if (border != null)
        {
          border.sprite = UiShapes.Round();
          border.type = Image.Type.Sliced;
          border.pixelsPerUnitMultiplier = 2f;
          border.color = new Color(1f, 0.93f, 0.55f, 0.18f);
          // Reuses an Outline already on the border so that repeated setup doesn't stack a second
          // one.
          Outline outline = border.GetComponent<Outline>() ?? border.gameObject.AddComponent<Outline>();
          outline.effectColor = new Color(1f, 0.85f, 0.3f, 1f);
          outline.effectDistance = new Vector2(3f, 3f);
          border.raycastTarget = false;
          RectTransform borderRect = border.rectTransform;
          Vector2 center = new Vector2(0.5f, 0.5f);
          borderRect.pivot = center;
          // Centres the border on its cell at a fixed 106 by 106, whatever anchors it had in the
          // scene.
          borderRect.anchorMax = center;
          borderRect.anchorMin = center;
          borderRect.anchoredPosition = Vector2.zero;
          borderRect.sizeDelta = new Vector2(106f, 106f);
        }
      }
    }
    Transform grandPrize = panel.Find("TextGrandPrize");
    if (grandPrize != null)
    {
      TextMeshProUGUI grandPrizeText = grandPrize.GetComponent<TextMeshProUGUI>();
      ScrTurnplate.place((RectTransform) grandPrize, new Vector2(0.0f, 22f), new Vector2(260f, 44f));
      grandPrizeText.alignment = TextAlignmentOptions.Center;
      grandPrizeText.textWrappingMode = TextWrappingModes.NoWrap;
      this.style(grandPrizeText, Color.white, BtnFont, title: false);
    }
    ScrTurnplate.place(this.txtGrandPrizeValue.rectTransform, new Vector2(0.0f, -42f), new Vector2(280f, 60f));
    this.txtGrandPrizeValue.alignment = TextAlignmentOptions.Center;
    this.txtGrandPrizeValue.textWrappingMode = TextWrappingModes.NoWrap;
    this.style(this.txtGrandPrizeValue, UiPalette.Gold, 40f, 0.28f, true);
    UiIdleFx.Add(this.txtGrandPrizeValue.gameObject, UiIdleFx.Mode.Pulse, 0.8f, 0.06f, 0.0f);
    Transform yourDiamond = panel.Find("ImageYourDiamond");
    Image pill = ScrCommon.NewImage("Pill", panel, UiShapes.Round(), UiPalette.Shade, new Vector2(-125f, 395f), new Vector2(230f, 54f), true);
    ScrTurnplate.framePill(pill);
    // The pill goes below whichever of the diamond icon or text comes first; 999 stands in when
    // the icon is missing, so the text's index wins.
    pill.transform.SetSiblingIndex(UnityEngine.Mathf.Min(yourDiamond != null ? yourDiamond.GetSiblingIndex() : 999, this.txtYourDiamond.transform.GetSiblingIndex()));
    if (yourDiamond != null)
      ScrTurnplate.place((RectTransform) yourDiamond, new Vector2(-215f, 395f), new Vector2(44f, 44f));
    ScrTurnplate.place(this.txtYourDiamond.rectTransform, new Vector2(-110f, 395f), new Vector2(130f, 48f));
    this.txtYourDiamond.alignment = TextAlignmentOptions.Left;
    this.style(this.txtYourDiamond, UiPalette.TextOnDark, 30f);
    Image chip = ScrCommon.NewImage("Chip", panel, UiShapes.Round(), UiPalette.Shade, new Vector2(0.0f, 335f), new Vector2(300f, 56f), true);
    ScrTurnplate.framePill(chip);
    // The chip, the countdown text and the clock icon take txtFrom's slot in that order, and the
    // original from/to texts are hidden in favour of the single countdown.
    int fromIndex = this.txtFrom.transform.GetSiblingIndex();
    chip.transform.SetSiblingIndex(fromIndex);
    this.txtFrom.gameObject.SetActive(false);
    RectTransform clockRect = ScrCommon.NewRect("ClockText", panel, new Vector2(26f, 335f), new Vector2(210f, 56f));
    this.txtClock = clockRect.gameObject.AddComponent<TextMeshProUGUI>();
    this.txtClock.raycastTarget = false;
    this.txtClock.alignment = TextAlignmentOptions.Center;
    this.txtClock.textWrappingMode = TextWrappingModes.NoWrap;
    this.style(this.txtClock, UiPalette.TextOnDark, 38f, title: false);
    clockRect.SetSiblingIndex(fromIndex + 1);
    this.buildClockIcon(panel, new Vector2(-96f, 335f), fromIndex + 2);
    this.txtTo.gameObject.SetActive(false);
    ScrTurnplate.place(ScrTurnplate.rect(this.btnViewRank.transform), new Vector2(140f, 395f), new Vector2(170f, 64f));
    ScrTurnplate.place(ScrTurnplate.rect(this.btnInfo.transform), new Vector2(290f, 395f), new Vector2(110f, 64f));
    Transform gem = panel.Find("ImageDiamond");
    this.buildSpinButton(this.btn1Time, "x1", SpinCost, this.txtDiamond, gem, new Vector2(-135f, -262f));
    // A clone of txtDiamond for the x10 button, needed because buildSpinButton reparents the
    // original into the x1 button.
    TextMeshProUGUI costText = UnityEngine.Object.Instantiate<GameObject>(this.txtDiamond.gameObject, panel).GetComponent<TextMeshProUGUI>();
    this.buildSpinButton(this.btn10Time, "x10", 3500, costText, gem, new Vector2(135f, -262f));
    // The source gem is hidden only after buildSpinButton has copied it into both buttons.
    if (gem != null)
      gem.gameObject.SetActive(false);
    Image btnGlow = ScrCommon.NewImage("BtnGlow", panel, UiShapes.Glow(), new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.4f), new Vector2(-135f, -262f), new Vector2(340f, 150f));
    // Takes the x1 button's index so the breathing glow draws just behind that button.
    btnGlow.transform.SetSiblingIndex(this.btn1Time.transform.GetSiblingIndex());
    UiIdleFx.Add(btnGlow.gameObject, UiIdleFx.Mode.Breathe, 0.9f, 0.15f, 0.0f);
    this.btn1Time.GetComponent<Image>().color = new Color(0.55f, 0.78f, 0.6f);
    this.addShine(this.btn1Time.transform);
  }

  /// <summary>
  /// Puts a masked box the size of the button at child index 0, so the sweeping shine is clipped to
  /// the button and drawn under its label and icon.
  /// </summary>
  private void addShine(Transform btn)
  {
    RectTransform child = ScrCommon.NewRect("ShineBox", btn, Vector2.zero, ((RectTransform) btn).sizeDelta);
    child.gameObject.AddComponent<RectMask2D>();
    child.SetSiblingIndex(0);
    Image shine = ScrCommon.NewImage("Shine", child, UiShapes.Round(), new Color(1f, 1f, 1f, 0.18f), Vector2.zero, new Vector2(34f, 120f));
    shine.rectTransform.localRotation = Quaternion.Euler(0.0f, 0.0f, 18f);
    UiIdleFx.Add(shine.gameObject, UiIdleFx.Mode.Sweep, 0.3f, 170f, 0.0f);
  }

  /// <summary>
  /// Copies the sprite of the cell at holdCell, so holdCell must be a valid index when this starts;
  /// playWheelAnimation sets it before calling. The eased value is smoothstep: at t = 0.2 s,
  /// progress is 0.5 and m = 0.5 × 0.5 × (3 − 1) = 0.5, halfway to the point above centre at 2.2
  /// times size.
  /// </summary>
  private IEnumerator flyIcon(RectTransform cell)
  {
    Image ic = this.imageItem[this.holdCell].sprite == null ? null : ScrCommon.NewImage("Fly", cell.parent, this.imageItem[this.holdCell].sprite, Color.white, cell.anchoredPosition, cell.sizeDelta);
    if (!(ic == null))
    {
      Vector2 from = cell.anchoredPosition;
      for (float t = 0.0f; (double) t < 0.40000000596046448; t += Time.deltaTime)
      {
        float progress = t / 0.4f;
        float m = (float) ((double) progress * (double) progress * (3.0 - 2.0 * (double) progress));
        ic.rectTransform.anchoredPosition = Vector2.Lerp(from, new Vector2(0.0f, 20f), m);
        ic.rectTransform.localScale = Vector3.one * UnityEngine.Mathf.Lerp(1f, 2.2f, m);
        yield return null;
      }
      UnityEngine.Object.Destroy(ic.gameObject);
    }
  }

  /// <summary>
  /// Builds a small clock face; only the minute hand is kept in clockHand, and Update turns it by
  /// 18 degrees per second, while the hour hand stays fixed.
  /// </summary>
  private void buildClockIcon(Transform panel, Vector2 pos, int sibling)
  {
    RectTransform rt = ScrCommon.NewRect("Clock", panel, pos, new Vector2(44f, 44f));
    rt.SetSiblingIndex(sibling);
    ScrCommon.NewImage("Face", rt, UiShapes.Disc(), new Color(0.16f, 0.1f, 0.05f, 1f), Vector2.zero, new Vector2(40f, 40f));
    ScrCommon.NewImage("Rim", rt, UiShapes.Ring(), UiPalette.Gold, Vector2.zero, new Vector2(44f, 44f));
    RectTransform hourHand = ScrCommon.NewImage("Hour", rt, null, UiPalette.TextOnDark, new Vector2(0.0f, 5f), new Vector2(4f, 12f)).rectTransform;
    hourHand.pivot = new Vector2(0.5f, 0.0f);
    hourHand.anchoredPosition = Vector2.zero;
    RectTransform minuteHand = ScrCommon.NewImage("Min", rt, null, UiPalette.Gold, Vector2.zero, new Vector2(3f, 15f)).rectTransform;
    minuteHand.pivot = new Vector2(0.5f, 0.0f);
    this.clockHand = minuteHand;
    ScrCommon.NewImage("Pin", rt, UiShapes.Disc(), UiPalette.TextOnDark, Vector2.zero, new Vector2(7f, 7f));
    UiIdleFx.Add(rt.gameObject, UiIdleFx.Mode.Pulse, 0.5f, 0.06f, 0.0f);
  }

  /// <summary>
  /// Rounds up and clamps negatives to zero, and adds a day prefix at 86400 seconds or more; for
  /// example 90061.2 becomes 90062, which is "1d 01:01:02".
  /// </summary>
  private static string clockText(double seconds)
  {
    int total = Math.Max(0, (int) Math.Ceiling(seconds));
    string str = string.Format("{0:00}:{1:00}:{2:00}", total / 3600 % 24, total / 60 % 60, total % 60);
    return total >= 86400 ? (total / 86400).ToString() + "d " + str : str;
  }

  /// <summary>
  /// DateTime values pass through unchanged and other values are parsed as text with the invariant
  /// culture; null or DBNull gives false with a default time.
  /// </summary>
  private static bool parseTime(object v, out DateTime t)
  {
    t = new DateTime();
    if (v == null || v == DBNull.Value)
      return false;
    if (v is DateTime)
    {
      t = (DateTime) v;
      return true;
    }
    return DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
  }

  /// <summary>
  /// Counts down to closeAt while the event is open and to openAt while it is closed; when the
  /// count reaches zero and no spin is running, it reloads the status at most once every 10 seconds
  /// of unscaled time.
  /// </summary>
  private void refreshCountdown()
  {
    if (!this.timesKnown)
    {
      this.txtClock.text = "-";
    }
    else
    {
      // Current UTC plus seven hours is compared with the server times as they were parsed.
      double totalSeconds = ((this.eventIsOpen ? this.closeAt : this.openAt) - DateTime.UtcNow.AddHours(7.0)).TotalSeconds;
      // Turns red only while the event is open and 600 seconds or less remain.
      this.txtClock.color = !this.eventIsOpen || totalSeconds > 600.0 ? UiPalette.TextOnDark : UiPalette.RedOnDark;
      this.txtClock.text = ScrTurnplate.clockText(totalSeconds);
      if (totalSeconds > 0.0 || this.isSpinning || (double) Time.unscaledTime < (double) this.nextRefetch)
        return;
      this.nextRefetch = Time.unscaledTime + 10f;
      this.StartCoroutine(this.loadStatus());
    }
  }

  private static void framePill(Image img)
  {
    img.color = new Color(UiPalette.CardFill.r, UiPalette.CardFill.g, UiPalette.CardFill.b, 0.85f);
    Outline outline = img.gameObject.AddComponent<Outline>();
    outline.effectColor = new Color(UiPalette.Gold.r, UiPalette.Gold.g, UiPalette.Gold.b, 0.9f);
    outline.effectDistance = new Vector2(2f, 2f);
  }

  /// <summary>
  /// Places the lamps on the background's rect; it does nothing when there is no background, so
  /// lamps stays empty and updateMarquee returns early.
  /// </summary>
  private void buildMarquee(Transform panel, Transform bg)
  {
    if (bg == null)
      return;
    RectTransform rt = ScrTurnplate.rect(bg);
    Vector2 size = rt.rect.size;
    Vector2 anchoredPosition = rt.anchoredPosition;
    string[] points = LampData.Split(' ');
    List<Vector2> list = new List<Vector2>();
    foreach (string point in points)
    {
      string[] parts = point.Split(',');
      // x maps as x/536 − 0.5 of the width and y as 0.5 − y/508 of the height, flipped so it
      // points up; on a 536 by 508 rect, "12,10" becomes (−256, 244) plus the background's
      // position.
      if (parts.Length == 2)
        list.Add(new Vector2((float.Parse(parts[0]) / 536f - 0.5f) * size.x, (0.5f - float.Parse(parts[1]) / 508f) * size.y) + anchoredPosition);
    }
    // The y term is multiplied by zero, so the sort centre is the background's own position.
    Vector2 c = anchoredPosition + new Vector2(0.0f, size.y * 0.0f);
    // Sorting by angle around the centre in descending order lays the lamps out clockwise starting
    // from the left, which gives the chase a continuous direction.
    list.Sort((a, b) => UnityEngine.Mathf.Atan2(b.y - c.y, b.x - c.x).CompareTo(UnityEngine.Mathf.Atan2(a.y - c.y, a.x - c.x)));
    this.lamps = new Image[list.Count];
    this.dim = ScrCommon.NewImage("Dim", panel, UiShapes.Round(), new Color(0.0f, 0.0f, 0.0f, 0.0f), anchoredPosition, size * 0.96f, true);
    // The rays sit at bg + 1, the dim overlay at bg + 2 and the lamps from bg + 3 onward, all
    // under the cells.
    this.dim.transform.SetSiblingIndex(bg.GetSiblingIndex() + 2);
    int firstLamp = bg.GetSiblingIndex() + 3;
    for (int index = 0; index < list.Count; ++index)
    {
      this.lamps[index] = ScrCommon.NewImage("Lamp" + index.ToString(), panel, UiShapes.Glow(), new Color(1f, 0.9f, 0.45f, 0.0f), list[index], Vector2.one * 34f);
      this.lamps[index].transform.SetSiblingIndex(firstLamp + index);
    }
  }

  /// <summary>
  /// In Idle and Spin modes, lamp i is lit when frac((i − clock)/3) &lt; 0.34, which lights every
  /// third lamp; the pattern moves one lamp per clock unit, so 3 lamps a second at idle and 14
  /// while spinning. In Win mode the clock stops and all lamps flash together, with the even ones
  /// white.
  /// </summary>
  private void updateMarquee(float dt)
  {
    if (this.lamps.Length == 0)
      return;
    float speed = this.lampMode == ScrTurnplate.LampMode.Spin ? 14f : (this.lampMode == ScrTurnplate.LampMode.Win ? 0.0f : 3f);
    this.lampClock += dt * speed;
    int length = this.lamps.Length;
    for (int index = 0; index < length; ++index)
    {
      float alpha;
      Color color = new Color(1f, 0.9f, 0.45f);
      if (this.lampMode == ScrTurnplate.LampMode.Win)
      {
        alpha = (double) UnityEngine.Mathf.Sin(Time.time * 22f) > 0.0 ? 1f : 0.2f;
        if (index % 2 == 0)
          color = Color.white;
      }
      else
        alpha = (double) Mathf.Repeat((float) index / 3f - this.lampClock / 3f, 1f) < 0.34000000357627869 ? 1f : 0.08f;
      color.a = alpha;
      this.lamps[index].color = color;
    }
  }

  /// <summary>
  /// Ease-out cubic count from one value to another; halfway through the time the display has
  /// covered 1 − 0.5³ = 87.5% of the gap, and the last line writes the exact target after the loop
  /// ends.
  /// </summary>
  private IEnumerator countUp(TextMeshProUGUI t, long from, long to, float dur)
  {
    for (float e = 0.0f; (double) e < (double) dur; e += Time.deltaTime)
    {
      float eased = 1f - UnityEngine.Mathf.Pow(1f - e / dur, 3f);
      t.text = ((long) UnityEngine.Mathf.Lerp((float) from, (float) to, eased)).ToString("N0");
      yield return null;
    }
    t.text = to.ToString("N0");
  }

  /// <summary>
  /// An expanding ring that grows from 90 to 300 units over 0.5 s while its alpha fades from 0.9 to
  /// zero, and is then destroyed.
  /// </summary>
  private IEnumerator shockwave(RectTransform cell)
  {
    Image ring = ScrCommon.NewImage("Shock", cell.parent, UiShapes.Ring(), new Color(1f, 0.9f, 0.5f, 0.9f), cell.anchoredPosition, Vector2.one * 90f);
    for (float t = 0.0f; (double) t < 0.5; t += Time.deltaTime)
    {
      float progress = t / 0.5f;
      ring.rectTransform.sizeDelta = Vector2.one * UnityEngine.Mathf.Lerp(90f, 300f, progress);
      Color color = ring.color;
      color.a = 0.9f * (1f - progress);
      ring.color = color;
      yield return null;
    }
    UnityEngine.Object.Destroy(ring.gameObject);
  }

  /// <summary>
  /// Drops 26 gem copies from y = 520 on the board, each with its own x, fall speed, spin rate and
  /// start delay of up to 0.8 s; after 2.4 s all of them are destroyed. It does nothing when there
  /// is no gem sprite.
  /// </summary>
  private IEnumerator coinRain()
  {
    if (!(this.gemSprite == null))
    {
      Image[] coins = new Image[26];
      float[] x = new float[26];
      float[] v = new float[26];
      float[] rot = new float[26];
      float[] delay = new float[26];
      for (int i = 0; i < 26; ++i)
      {
        x[i] = UnityEngine.Random.Range(-290f, 290f);
        v[i] = UnityEngine.Random.Range(520f, 820f);
        rot[i] = UnityEngine.Random.Range(-240f, 240f);
        delay[i] = UnityEngine.Random.Range(0.0f, 0.8f);
        float coinSize = UnityEngine.Random.Range(30f, 52f);
        coins[i] = ScrCommon.NewImage("Rain", this.board, this.gemSprite, Color.white, new Vector2(x[i], 520f), new Vector2(coinSize, coinSize));
      }
      for (float t = 0.0f; (double) t < 2.4000000953674316; t += Time.deltaTime)
      {
        for (int i = 0; i < 26; ++i)
        {
          // A coin stays at its start point until its delay has passed; the slowest, latest coin
          // still falls 520 × 1.6 = 832 units.
          float elapsed = Mathf.Max(0.0f, t - delay[i]);
          coins[i].rectTransform.anchoredPosition = new Vector2(x[i], 520f - v[i] * elapsed);
          coins[i].rectTransform.localRotation = Quaternion.Euler(0.0f, 0.0f, rot[i] * elapsed);
        }
        yield return null;
      }
      for (int i = 0; i < 26; ++i)
        UnityEngine.Object.Destroy(coins[i].gameObject);
    }
  }

  /// <summary>
  /// Lays out a spin button as a label at −66, a gem copy at −14 and a cost at +51 from its centre,
  /// and moves costText into the button.
  /// </summary>
  private void buildSpinButton(
    GameObject btn,
    string label,
    int cost,
    TextMeshProUGUI costText,
    Transform gemSrc,
    Vector2 pos)
  {
    ScrTurnplate.place((RectTransform) btn.transform, pos, new Vector2(250f, 84f));
    if (btn.GetComponent<UiPressScale>() == null)
      btn.AddComponent<UiPressScale>();
    TextMeshProUGUI labelText = btn.GetComponentInChildren<TextMeshProUGUI>(true);
    if (labelText != null)
    {
      labelText.text = label;
      labelText.alignment = TextAlignmentOptions.Center;
      labelText.textWrappingMode = TextWrappingModes.NoWrap;
      RectTransform labelRect = labelText.rectTransform;
      Vector2 center = new Vector2(0.5f, 0.5f);
      labelRect.pivot = center;
      labelRect.anchorMax = center;
      labelRect.anchorMin = center;
      ScrTurnplate.place(labelRect, new Vector2(-66f, 0.0f), new Vector2(64f, 60f));
      this.style(labelText, Color.white, BtnFont);
      labelText.enableAutoSizing = false;
    }
    costText.transform.SetParent(btn.transform, false);
    costText.text = cost.ToString("N0");
    costText.alignment = TextAlignmentOptions.Left;
    costText.textWrappingMode = TextWrappingModes.NoWrap;
    ScrTurnplate.place(costText.rectTransform, new Vector2(51f, 0.0f), new Vector2(90f, 40f));
    this.style(costText, UiPalette.TextOnDark, BtnFont);
    costText.raycastTarget = false;
    if (gemSrc == null)
      return;
    RectTransform rectTransform = (RectTransform) UnityEngine.Object.Instantiate<GameObject>(gemSrc.gameObject, btn.transform).transform;
    ScrTurnplate.place(rectTransform, new Vector2(-14f, 0.0f), new Vector2(30f, 30f));
    rectTransform.GetComponent<Image>().raycastTarget = false;
  }

  /// <summary>
  /// Per-frame visuals; the countdown refresh runs only every 0.25 s, which avoids rebuilding the
  /// clock text each frame.
  /// </summary>
  private void Update()
  {
    float deltaTime = Time.deltaTime;
    this.updateMarquee(deltaTime);
    if (this.clockHand != null)
      this.clockHand.Rotate(0.0f, 0.0f, -18f * deltaTime);
    this.tickTimer += deltaTime;
    if ((double) this.tickTimer >= 0.25)
    {
      this.tickTimer = 0.0f;
      this.refreshCountdown();
    }
    if (this.dim != null)
    {
      Color color = this.dim.color;
      // The board darkens toward 0.38 alpha while lamps are in Spin mode and clears otherwise,
      // moving 1.5 alpha per second.
      color.a = UnityEngine.Mathf.MoveTowards(color.a, this.lampMode == ScrTurnplate.LampMode.Spin ? 0.38f : 0.0f, deltaTime * 1.5f);
      this.dim.color = color;
    }
    for (int index = 0; index < 12; ++index)
    {
      if (!(this.cellGlow[index] == null))
      {
        // The held cell stays at full heat, and the other cells fade at heatDecay per second.
        if (index == this.holdCell)
          this.heat[index] = 1f;
        else if ((double) this.heat[index] > 0.0)
          this.heat[index] = Mathf.Max(0.0f, this.heat[index] - deltaTime * this.heatDecay);
        float heat = this.heat[index];
        // The jackpot cell's glow never falls below a sine pulse between 0.15 and 0.45 alpha.
        float jackpotGlow = index != JackpotCell ? 0.0f : 0.3f + 0.15f * UnityEngine.Mathf.Sin(Time.time * 3f);
        Color color = this.cellGlow[index].color;
        color.a = Mathf.Max(0.9f * heat, jackpotGlow);
        this.cellGlow[index].color = color;
        if (this.imageBorder[index] != null)
          this.imageBorder[index].gameObject.SetActive((double) heat > 0.5);
        // Lit cells scale up to 1.12 times their size in step with their heat.
        float x = 1f + 0.12f * heat;
        if (this.imageItem[index] != null)
          this.imageItem[index].rectTransform.localScale = new Vector3(x, x, 1f);
      }
    }
  }

  /// <summary>
  /// Applies one icon per returned row; a Position that fails to parse or falls outside 1 to 12 is
  /// skipped.
  /// </summary>
  private IEnumerator loadWheelIcons()
  {
    DataTable dt = null;
    yield return Connect.Exec3("EXECUTE dbo.P3TurnplateWheel", d => dt = d);
    if (dt != null)
    {
      foreach (DataRow row in dt.Rows)
      {
        int position = 0;
        int.TryParse(row["Position"].ToString(), out position);
        if (position >= 1 && position <= 12 && !(this.imageItem[position - 1] == null))
        {
          this.imageItem[position - 1].sprite = ScrCommon.LoadSprite("Images/" + row["Img"].ToString());
          this.imageItem[position - 1].enabled = true;
        }
      }
    }
  }

  /// <summary>
  /// Refreshes the buttons, the countdown, the balance, the jackpot and the top prize from the
  /// status row; nothing changes when the call returns null.
  /// </summary>
  private IEnumerator loadStatus()
  {
    DataRow dr = null;
    yield return Connect.Exec2("EXECUTE dbo.P2TurnplateStatus", d => dr = d);
    if (dr != null)
    {
      bool open = dr["EventOpen"].ToString() == "1";
      // These buttons are enabled only from here, so the status reload at the end of spin is what
      // turns them back on.
      this.btn1Time.GetComponent<Button>().interactable = open;
      this.btn10Time.GetComponent<Button>().interactable = open;
      // The && skips parsing EventTo when EventFrom fails, and the countdown then shows "-".
      this.timesKnown = ScrTurnplate.parseTime(dr["EventFrom"], out this.openAt) && ScrTurnplate.parseTime(dr["EventTo"], out this.closeAt);
      this.eventIsOpen = open;
      this.refreshCountdown();
      this.txtTo.gameObject.SetActive(false);
      // Stores the balance in a static field on ScrMain, so other screens can read the balance
      // seen here.
      ScrMain.strDiamond = dr["Diamond"].ToString();
      this.txtYourDiamond.text = ScrCommon.ShortNumber(ScrMain.strDiamond);
      long jackpot;
      if (long.TryParse(dr["Jackpot"].ToString(), out jackpot))
      {
        // Counts up from the previously shown value, or from 0 on the first load, only when the
        // value has changed.
        if (jackpot != this.shownJackpot)
          this.StartCoroutine(this.countUp(this.txtGrandPrizeValue, Math.Max(0L, this.shownJackpot), jackpot, 0.8f));
        this.shownJackpot = jackpot;
      }
      else
        this.txtGrandPrizeValue.text = dr["Jackpot"].ToString();
      bool hasPrize = dr["EquipName"] != DBNull.Value && !string.IsNullOrEmpty(dr["EquipName"].ToString());
      this.txtPrize.text = Lang.T("Top Prize: ") + (hasPrize ? ScrCommon.ItemName(dr["EquipName"].ToString()) : "-");
      this.imgPrize.sprite = hasPrize ? ScrCommon.LoadSprite("Images/" + dr["EquipImg"].ToString()) : null;
    }
  }

  /// <summary>
  /// Rebuilds the recent-win list from the template row, placing rows 40 units apart in the order
  /// they are returned.
  /// </summary>
  private IEnumerator loadLog()
  {
    DataTable dt = null;
    yield return Connect.Exec3("EXECUTE dbo.P3TurnplateLog", d => dt = d);
    for (int i = this.contentLog.childCount - 1; i >= 1; --i)
      UnityEngine.Object.Destroy(this.contentLog.GetChild(i).gameObject);
    RectTransform rootRect = this.rootLogRow.GetComponent<RectTransform>();
    float rootY = rootRect.anchoredPosition.y;
    float rowHeight = 40f;
    float nextY = rootY;
    if (dt != null)
    {
      int count = 0;
      foreach (DataRow row in dt.Rows)
      {
        GameObject item = UnityEngine.Object.Instantiate<GameObject>(this.rootLogRow, this.contentLog);
        item.SetActive(true);
        item.GetComponent<RectTransform>().anchoredPosition = new Vector2(rootRect.anchoredPosition.x, nextY);
        TextMeshProUGUI nameText = item.transform.Find("TextName").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI giftText = item.transform.Find("TextGift").GetComponent<TextMeshProUGUI>();
        nameText.text = row["Name"].ToString();
        giftText.text = ScrCommon.ItemName(row["ItemName"].ToString());
        nameText.color = UiPalette.Ink;
        giftText.color = UiPalette.Red;
        if (this.fontUI != null)
        {
          nameText.font = this.fontUI;
          giftText.font = this.fontUI;
          giftText.fontSharedMaterial = nameText.fontSharedMaterial = this.matUI != null ? this.matUI : this.fontUI.material;
        }
        nameText.fontStyle = FontStyles.Bold;
        giftText.fontStyle = FontStyles.Bold;
        if (count < 6)
        {
          // Only the first six rows pop in, staggered by 0.05 s; later rows appear at full scale
          // at once.
          item.transform.localScale = Vector3.zero;
          this.StartCoroutine(ScrCommon.PopRow(item.transform, (float) count * 0.05f));
        }
        ++count;
        nextY -= rowHeight;
      }
    }
    // The content height equals the row count times 40, for example 200 for five rows and 0 when
    // none come back.
    this.contentLog.sizeDelta = new Vector2(this.contentLog.sizeDelta.x, rootY - nextY);
  }

  /// <summary>
  /// Fetches the rankings before it shows the panel, numbering rows from 1 in the order they are
  /// returned and spacing them 50 units apart.
  /// </summary>
  private IEnumerator openRank()
  {
    DataTable dt = null;
    yield return Connect.Exec3("EXECUTE dbo.P3TurnplateRank", d => dt = d);
    for (int i = this.contentRank.childCount - 1; i >= 1; --i)
      UnityEngine.Object.Destroy(this.contentRank.GetChild(i).gameObject);
    RectTransform rootRect = this.rootRankRow.GetComponent<RectTransform>();
    float rootY = rootRect.anchoredPosition.y;
    float rowHeight = 50f;
    float nextY = rootY;
    int rank = 1;
    if (dt != null)
    {
      foreach (DataRow row in dt.Rows)
      {
        GameObject item = UnityEngine.Object.Instantiate<GameObject>(this.rootRankRow, this.contentRank);
        item.SetActive(true);
        item.GetComponent<RectTransform>().anchoredPosition = new Vector2(rootRect.anchoredPosition.x, nextY);
        item.transform.Find("TextRank").GetComponent<TextMeshProUGUI>().text = rank.ToString();
        item.transform.Find("TextName").GetComponent<TextMeshProUGUI>().text = row["Name"].ToString();
        item.transform.Find("TextScore").GetComponent<TextMeshProUGUI>().text = row["SpinCount"].ToString();
        ++rank;
        nextY -= rowHeight;
      }
    }
    this.contentRank.sizeDelta = new Vector2(this.contentRank.sizeDelta.x, rootY - nextY);
    this.panelRank.SetActive(true);
  }

  /// <summary>
  /// The cost shown is SpinCost times the count, so 10 spins display 3,500 formatted for the
  /// current culture.
  /// </summary>
  private void askSpin(byte times)
  {
    if (this.isSpinning)
      return;
    ScrCommon.AskYesNo(this.panelYesNo, Lang.T("This will cost {0} Diamond. Continue?").Replace("{0}", (SpinCost * (int) times).ToString("N0")), () =>
    {
      // Checked again inside the callback because a spin may have started while the dialog was
      // open.
      if (this.isSpinning)
        return;
      this.StartCoroutine(ScrCommon.Guarded(this, this.spin(times)));
    });
  }

  /// <summary>
  /// Sets isSpinning and disables both buttons first, so a second tap during the server call cannot
  /// start another spin.
  /// </summary>
  private IEnumerator spin(byte times)
  {
    this.isSpinning = true;
    this.btn1Time.GetComponent<Button>().interactable = false;
    this.btn10Time.GetComponent<Button>().interactable = false;
    DataRow dr = null;
    yield return Connect.Exec2("EXECUTE dbo.P1TurnplateSpin @Times = " + times.ToString(), d => dr = d);
    // With no result row the status is reloaded, which turns the buttons back on according to the
    // event state.
    if (dr == null)
    {
      yield return this.loadStatus();
      this.isSpinning = false;
    }
    else
    {
      string resultCode = dr["Result"].ToString();
      // "1" is success, "2" is not enough Diamond, "4" is event closed, and anything else is a
      // failure; the notices run in the background and control falls through to the status reload.
      if (resultCode == "2")
        this.StartCoroutine(this.notice(Lang.T("Not enough Diamond!")));
      else if (resultCode == "4")
        this.StartCoroutine(this.notice(Lang.T("Event Closed!")));
      else if (resultCode != "1")
      {
        this.StartCoroutine(this.notice(Lang.T("Spin Failed!")));
      }
      else
      {
        int position = 0;
        // A Position that fails to parse stays 0, which playWheelAnimation clamps to cell 1.
        int.TryParse(dr["Position"].ToString(), out position);
        bool isJackpot = dr["IsJackpot"].ToString() == "1";
        yield return this.playWheelAnimation(position, isJackpot);
        if (isJackpot)
        {
          this.imgRevealKeepIcon.sprite = ScrCommon.LoadSprite("Images/" + dr["RewardImg"].ToString());
          this.txtRevealKeepLabel.text = Lang.T("Jackpot!\n+") + dr["RewardQty"].ToString() + Lang.T(" Diamond");
          this.panelRevealKeep.SetActive(true);
          // Cleared before the wait, so a click from an earlier jackpot reveal cannot skip this
          // one.
          this.revealKeepClicked = false;
          yield return new WaitUntil(() => this.revealKeepClicked);
          this.panelRevealKeep.SetActive(false);
        }
        else
        {
          Sprite sprite = ScrCommon.LoadSprite("Images/" + dr["RewardImg"].ToString());
          yield return ScrCommon.PlayReveal(this.panelReveal, this.imgRevealBg, this.imgRevealIcon, this.txtRevealLabel, sprite, ScrCommon.ItemName(dr["RewardName"].ToString()), 1.2f, UiHalo.Style.Burst);
        }
        // Releases the held cell before the log reload so its glow can fade.
        this.holdCell = -1;
        yield return this.loadLog();
      }
      this.holdCell = -1;
      yield return this.loadStatus();
      this.isSpinning = false;
    }
  }

  /// <summary>
  /// Steps the highlight two full laps plus the distance to the landing cell. From lastPos 0 to 5
  /// that is 24 + 5 = 29 steps, and the last one lights (0 + 29 − 1) % 12 + 1 = 5; when landing on
  /// the same cell, a distance of 0 becomes 12, giving 36 steps.
  /// </summary>
  private IEnumerator playWheelAnimation(int landPosition, bool jackpot)
  {
    this.holdCell = -1;
    this.heatDecay = 2.2f;
    this.lampMode = ScrTurnplate.LampMode.Spin;
    if (this.raysFx != null)
      this.raysFx.speed = 90f;
    int land = UnityEngine.Mathf.Clamp(landPosition, 1, 12);
    int distance = ((land - this.lastPos) % 12 + 12) % 12;
    if (distance == 0)
      distance = 12;
    int totalSteps = 24 + distance;
    for (int step = 1; step <= totalSteps; ++step)
    {
      // A one-based position that wraps from 12 back to 1, starting one cell past lastPos.
      int position = (this.lastPos + step - 1) % 12 + 1;
      this.heat[position - 1] = 1f;
      float progress = (float) step / (float) totalSteps;
      float stepDuration;
      // Each step's delay drops from 0.09 s to 0.045 s over the first 15% of steps, holds until
      // 70%, then rises quadratically to 0.32 s at the last step.
      if ((double) progress < 0.15000000596046448)
      {
        stepDuration = UnityEngine.Mathf.Lerp(0.09f, 0.045f, progress / 0.15f);
      }
      else if ((double) progress < 0.699999988079071)
      {
        stepDuration = 0.045f;
      }
      else
      {
        float slowdown = (progress - 0.7f) / 0.3f;
        stepDuration = UnityEngine.Mathf.Lerp(0.045f, 0.32f, slowdown * slowdown);
      }
      yield return new WaitForSeconds(stepDuration);
    }
    if (jackpot)
      yield return new WaitForSeconds(0.5f);
    // lastPos is updated before the blink, because blink re-pins holdCell from lastPos.
    this.lastPos = land;
    this.holdCell = land - 1;
    this.heatDecay = 4f;
    this.lampMode = ScrTurnplate.LampMode.Win;
    if (this.raysFx != null)
      this.raysFx.speed = 10f;
    // land has been clamped to 1..12, so holdCell is a valid cell index here.
    RectTransform cell = this.imageItem[this.holdCell].rectTransform;
    this.StartCoroutine(this.flash(cell));
    this.StartCoroutine(this.shockwave(cell));
    // Flash, shockwave, stars and, for a jackpot, coin rain run in parallel, while the blink, the
    // shake and the flying icon run one after another.
    this.StartCoroutine(this.burst(cell, jackpot ? 12 : 6));
    if (jackpot)
      this.StartCoroutine(this.coinRain());
    yield return this.blink(jackpot ? 5 : 3, jackpot);
    yield return ScrCommon.Shake(this.board, jackpot ? 16f : 6f, jackpot ? 0.5f : 0.25f);
    yield return this.flyIcon(cell);
    yield return new WaitForSeconds(0.1f);
    // The lamps drop back to the idle chase only after the landing effects have finished.
    this.lampMode = ScrTurnplate.LampMode.Idle;
  }

  /// <summary>
  /// Turns the held cell off and on every 0.1 s; with all set, every cell's heat is forced to 0 and
  /// then 1 so the whole board flashes. Without it, the held cell fades for 0.1 s at decay 4 to
  /// about 0.6 heat before it is pinned again, and it ends pinned on lastPos.
  /// </summary>
  private IEnumerator blink(int times, bool all)
  {
    for (int i = 0; i < times; ++i)
    {
      this.holdCell = -1;
      if (all)
      {
        for (int index = 0; index < 12; ++index)
          this.heat[index] = 0.0f;
      }
      yield return new WaitForSeconds(0.1f);
      this.holdCell = this.lastPos - 1;
      if (all)
      {
        for (int index = 0; index < 12; ++index)
          this.heat[index] = 1f;
      }
      yield return new WaitForSeconds(0.1f);
    }
    this.holdCell = this.lastPos - 1;
  }

  private IEnumerator flash(RectTransform cell)
  {
    // A white overlay the size of the cell whose alpha falls linearly from 0.85 to zero over 0.3
    // s.
    Image f = ScrCommon.NewImage("Flash", cell.parent, UiShapes.Round(), new Color(1f, 1f, 1f, 0.85f), cell.anchoredPosition, cell.sizeDelta, true);
    for (float t = 0.0f; (double) t < 0.30000001192092896; t += Time.deltaTime)
    {
      f.color = new Color(1f, 1f, 1f, 0.85f * (1f - t / 0.3f));
      yield return null;
    }
    UnityEngine.Object.Destroy(f.gameObject);
  }

  /// <summary>
  /// Spreads n stars evenly around the cell, offset by 0.3 radians, working in world space so that
  /// the 110-unit radius scales with the cell's lossy scale; the radius eases out along a quarter
  /// sine wave while the stars rotate to 200 degrees and fade over 0.6 s.
  /// </summary>
  private IEnumerator burst(RectTransform cell, int n)
  {
    Image[] stars = new Image[n];
    for (int i = 0; i < n; ++i)
      stars[i] = ScrCommon.NewImage("Burst", cell.parent, UiShapes.Star(), i % 2 == 0 ? UiPalette.Gold : Color.white, Vector2.zero, Vector2.one * (i % 3 == 0 ? 36f : 24f));
    Vector3 origin = cell.position;
    float scale = cell.lossyScale.x;
    for (float t = 0.0f; (double) t < 0.60000002384185791; t += Time.deltaTime)
    {
      float progress = t / 0.6f;
      for (int i = 0; i < n; ++i)
      {
        float angle = (float) i * (6.28318548f / (float) n) + 0.3f;
        float radius = UnityEngine.Mathf.Sin(progress * 3.14159274f * 0.5f) * 110f * scale;
        stars[i].transform.position = origin + new Vector3(UnityEngine.Mathf.Cos(angle), UnityEngine.Mathf.Sin(angle), 0.0f) * radius;
        stars[i].transform.localRotation = Quaternion.Euler(0.0f, 0.0f, progress * 200f);
        Color color = stars[i].color;
        color.a = 1f - progress;
        stars[i].color = color;
      }
      yield return null;
    }
    for (int i = 0; i < n; ++i)
      UnityEngine.Object.Destroy(stars[i].gameObject);
  }

  /// <summary>
  /// Lets spin start the shared notice popup as its own coroutine with a 2 s display time.
  /// </summary>
  private IEnumerator notice(string text)
  {
    yield return ScrCommon.Notice(this.panelNotice, this.txtNotice, text, 2f);
  }

  /// <summary>
  /// Selects how updateMarquee drives the lamps and whether Update dims the board; only Spin
  /// darkens it.
  /// </summary>
  private enum LampMode
  {
    Idle,
    Spin,
    Win,
  }
}

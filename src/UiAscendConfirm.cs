/*
 * Builds a confirmation dialog on top of an existing panel. Attach adds the component and runs
 * build once, which hides the panel's original text, enlarges the panel and box, moves the
 * existing buttons down, and creates an icon row with an arrow, a chance readout, two cost chips
 * and a warning line. Show must follow Attach, since it writes into the text objects that build
 * created. Show fills those texts and calls layoutIcons, which chooses how many icons to show and
 * marks the last one, and Update then pulses that icon every frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

// 轉生(覺醒)確認框
// - 官方面板的原文字層隱藏,底框沿用官方、只放大
// - 上半另加圖示列與機率,下方為兩塊費用框與警告文字

public class UiAscendConfirm : MonoBehaviour {
  public struct Fonts {
    public TMPro.TMP_FontAsset vi, name, num;
    public Material viTitleMat, nameMat, numMat;
  }
  /// <summary>
  /// Font set handed in by Attach. build fills vi from the hidden original text when the caller
  /// left it null, and makeText falls back to vi, so that assignment happens before any text is
  /// created.
  /// </summary>
  Fonts f;
  Transform title;
  TMPro.TextMeshProUGUI txtChance, txtChanceLabel, txtSoul, txtGold, txtWarn, txtArrow;
  RectTransform iconRow;
  readonly Image[] icons = new Image[16];
  /// <summary>
  /// Icon that Update pulses; it stays null until the first Show, so Update does nothing before
  /// then.
  /// </summary>
  Image newest;

  static readonly Color Ink = new Color(0.29f, 0.18f, 0.07f, 1f);
  static readonly Color Green = new Color(0.45f, 1.00f, 0.40f, 1f);
  static readonly Color GoldC = new Color(0.95f, 0.76f, 0.29f, 1f);
  static readonly Color Red = new Color(0.75f, 0.22f, 0.17f, 1f);

  public static UiAscendConfirm Attach(GameObject panel, TMPro.TextMeshProUGUI original,
    Fonts fonts, Sprite soulIcon, Sprite goldIcon) {
    var c = panel.AddComponent<UiAscendConfirm>();
    c.f = fonts;
    c.build(panel.transform, original, soulIcon, goldIcon);
    return c;
  }

  void build(Transform root, TMPro.TextMeshProUGUI original, Sprite soulIcon, Sprite goldIcon) {
    if (f.vi == null) { f.vi = original.font; }
    original.gameObject.SetActive(false);

    // 底框沿用官方,只放大、不替換
    ((RectTransform)root).sizeDelta = new Vector2(540, 400);
    var box = root.Find("Box");
    if (box != null) { ((RectTransform)box).sizeDelta = new Vector2(570, 430); }

    // 標題:關掉 LocalizedText,文字改由 Show 寫入
    title = root.Find("Title");
    if (title != null) {
      var lt = title.GetComponent<LocalizedText>();
      if (lt != null) { lt.enabled = false; }
      ((RectTransform)title).anchoredPosition = new Vector2(0, 160);
      var tt = title.GetComponent<TMPro.TextMeshProUGUI>();
      // The title gets the custom font only when a title material is also supplied; otherwise it
      // keeps its own font and material.
      if (tt != null && f.viTitleMat != null) { tt.font = f.vi; tt.fontSharedMaterial = f.viTitleMat; }
    }
    // 兩顆按鈕沿用官方,配合底框加高下移
    foreach (var n in new[] { "ButtonUpgradeConfirm", "ButtonUpgradeReject" }) {
      var b = root.Find(n) as RectTransform;
      if (b != null) { b.anchoredPosition = new Vector2(b.anchoredPosition.x, -158); }
    }

    // 上半內容
    var iGo = new GameObject("AscIcons", typeof(RectTransform));
    iGo.transform.SetParent(root, false);
    iconRow = iGo.GetComponent<RectTransform>();
    iconRow.anchorMin = iconRow.anchorMax = new Vector2(0.5f, 0.5f);
    iconRow.sizeDelta = new Vector2(480, 44);
    iconRow.anchoredPosition = new Vector2(0, 104);
    var sp = ScrCommon.LoadSprite("Images/newui/icon_ascend");
    for (int i = 0; i < icons.Length; i++) {
      // Every slot gets the same sprite; if loading failed the sprite is null and layoutIcons
      // keeps every slot hidden.
      icons[i] = makeImage(iconRow, "Icon" + i, sp, Color.white, Vector2.zero, new Vector2(36, 36));
    }
    // 箭頭與圖示同一列
    txtArrow = makeText(iconRow, "Arrow", f.num, f.numMat, 30, GoldC, Vector2.zero, new Vector2(40, 40));
    txtArrow.text = ">";
    txtChance = makeText(root, "AscChance", f.num, f.numMat, 64, GoldC, new Vector2(0, 44), new Vector2(300, 80));
    txtChanceLabel = makeText(root, "AscChanceLabel", f.vi, null, 20, Ink, new Vector2(0, -4), new Vector2(400, 28));
    txtChanceLabel.text = Lang.T("Success rate");
    txtSoul = costChip(root, "AscSoul", soulIcon, new Vector2(-130, -52));
    txtGold = costChip(root, "AscGold", goldIcon, new Vector2(130, -52));
    txtWarn = makeText(root, "AscWarn", f.vi, null, 22, Red, new Vector2(0, -98), new Vector2(520, 30));
    txtWarn.fontStyle = TMPro.FontStyles.Bold;
  }

  // 費用框:深色圓角底,圖示偏左、數字靠右
  TMPro.TextMeshProUGUI costChip(Transform root, string name, Sprite icon, Vector2 pos) {
    var frame = makeImage(root, name, UiShapes.Round(), new Color(0.23f, 0.15f, 0.08f, 0.92f), pos, new Vector2(230, 56));
    frame.type = Image.Type.Sliced;
    makeImage(frame.transform, "Icon", icon, Color.white, new Vector2(-80, 0), new Vector2(42, 42)).enabled = icon != null;
    return makeText(frame.transform, "Text", f.num, f.numMat, 30, Color.white, new Vector2(22, 0), new Vector2(170, 44));
  }

  public void Show(string ninjaName, int cur, int chance, int soul, int gold, bool auto = false) {
    gameObject.SetActive(true);
    if (title != null) {
      var tt = title.GetComponent<TMPro.TextMeshProUGUI>();
      if (tt != null) { tt.text = Lang.T("Notice"); }
    }
    layoutIcons(cur);
    txtChance.text = chance + "%";
    // Thresholds: 60 and up is green, 20 to 59 gold, below 20 red; for example 59 gives gold and
    // 19 gives red.
    txtChance.color = chance >= 60 ? Green : chance >= 20 ? GoldC : Red;
    txtSoul.text = ScrCommon.FormatK(soul);
    txtGold.text = ScrCommon.FormatK(gold);
    // The auto message takes precedence; otherwise the warning appears only below 20 percent, and
    // it is cleared to an empty string so an earlier warning does not linger.
    txtWarn.text = auto ? Lang.T("Auto: retries until success!") :
      chance < 20 ? Lang.T("Very low chance!") : "";
  }

  void layoutIcons(int cur) {
    // cur is clamped to 0..7, and the row shows 2*idx+1 icons: idx current ones, the arrow, then
    // idx+1 more, with the arrow placed just before icon idx.
    int idx = Mathf.Clamp(cur, 0, 7);
    int show = idx * 2 + 1;
    // Icons stay at 36 until they no longer fit in the row width minus the 40 units kept for the
    // arrow. For cur=3, show=7 and (480-40)/7-2 is about 60.9, so sz=36, gap=38 and x starts at
    // -(266+40)/2=-153. For cur=7, show=15, sz is about 27.3 and the row spans exactly 480.
    float sz = Mathf.Min(36f, (iconRow.sizeDelta.x - 40) / show - 2);
    float gap = sz + 2;
    float x = -(show * gap + 40) / 2;
    for (int i = 0; i < icons.Length; i++) {
      // Hides slots past show, so a later Show with a smaller cur clears icons left over from an
      // earlier call.
      icons[i].gameObject.SetActive(i < show && icons[i].sprite != null);
      if (i >= show) { continue; }
      if (i == idx) {
        // 箭頭擺在第 idx 顆的左側,分隔當前與升級後
        txtArrow.rectTransform.anchoredPosition = new Vector2(x + 20, 0);
        // Skips the 40-unit slot the arrow occupies, so icon idx and every icon after it sit to
        // the right of the arrow.
        x += 40;
      }
      icons[i].rectTransform.sizeDelta = new Vector2(sz, sz);
      icons[i].rectTransform.anchoredPosition = new Vector2(x + gap / 2, 0);
      icons[i].transform.localScale = Vector3.one;
      x += gap;
    }
    newest = icons[show - 1]; // 脈衝強調最後一顆
  }

  void Update() {
    if (newest == null) { return; }
    // s runs from 0 to 1, so the scale swings between 1 and 1.2 about 0.8 times a second; unscaled
    // time keeps it moving while the time scale is zero.
    float s = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f);
    newest.transform.localScale = Vector3.one * (1f + 0.2f * s);
  }

  static Image makeImage(Transform parent, string name, Sprite sp, Color color, Vector2 pos, Vector2 size) {
    var go = new GameObject(name, typeof(RectTransform), typeof(Image));
    go.transform.SetParent(parent, false);
    var rt = go.GetComponent<RectTransform>();
    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
    rt.sizeDelta = size;
    rt.anchoredPosition = pos;
    var img = go.GetComponent<Image>();
    img.sprite = sp;
    img.color = color;
    // 圓角底需自由拉伸,其餘圖示保持比例
    img.preserveAspect = sp != UiShapes.Round();
    img.raycastTarget = false;
    return img;
  }

  TMPro.TextMeshProUGUI makeText(Transform parent, string name, TMPro.TMP_FontAsset font,
    Material mat, float size, Color color, Vector2 pos, Vector2 sz) {
    var go = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
    go.transform.SetParent(parent, false);
    var rt = go.GetComponent<RectTransform>();
    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
    rt.sizeDelta = sz;
    rt.anchoredPosition = pos;
    var t = go.GetComponent<TMPro.TextMeshProUGUI>();
    t.font = font != null ? font : f.vi;
    if (font != null && mat != null) { t.fontSharedMaterial = mat; }
    t.fontSize = size;
    t.color = color;
    t.alignment = TMPro.TextAlignmentOptions.Center;
    t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
    t.raycastTarget = false;
    t.text = "";
    return t;
  }
}

/*
 * Plays a failure animation as a coroutine over a canvas. It first renders a blurred copy of the
 * camera view, then builds a full-screen overlay and runs it through a charge-up, a sprite swap
 * with a white flash, a fade-in of the blur, tint and title, and a shake. It then waits for a tap
 * or two seconds and fades out. All timing uses unscaled delta time, so it runs while the time
 * scale is zero. Play owns both the overlay and the blur texture and destroys them at the end.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

// 轉生失敗演出:圖示蓄光 → 換成失敗圖 → 白閃 + 模糊背景 + 失敗標題 → 震動
// 點畫面任一處或等待片刻後淡出關閉
public class UiAscendFail : MonoBehaviour {
  bool closed;

  public static IEnumerator Play(Canvas canvas, Vector3 stageWorld, TMPro.TMP_FontAsset font, Material titleMat, string title) {
    var spOk = ScrCommon.LoadSprite("Images/newui/icon_ascend");
    var spFail = ScrCommon.LoadSprite("Images/newui/icon_ascend_fail");
    var root = (RectTransform)canvas.transform;
    var cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
    // Captured before the overlay exists, so the rendered view does not contain it; with no camera
    // there is no blur layer.
    var blur = cam != null ? captureBlur(cam) : null;

    var host = new GameObject("AscendFail", typeof(RectTransform));
    host.transform.SetParent(root, false);
    host.transform.SetAsLastSibling();
    var hr = (RectTransform)host.transform;
    hr.anchorMin = Vector2.zero; hr.anchorMax = Vector2.one;
    hr.offsetMin = hr.offsetMax = Vector2.zero;
    var self = host.AddComponent<UiAscendFail>();

    // 模糊背景以貼齊 Canvas 的 UV 顯示
    RawImage bg = null;
    if (blur != null) {
      bg = stretch<RawImage>(hr, "Blur");
      bg.texture = blur;
      bg.uvRect = canvasUv(canvas, cam);
      bg.color = new Color(1, 1, 1, 0f);
    }
    var tint = stretch<Image>(hr, "Tint");
    tint.color = new Color(0.05f, 0.03f, 0.02f, 0f);
    // Raycasts are on from the start, so the overlay blocks input to the UI underneath for its
    // whole life, even before it can be closed.
    tint.raycastTarget = true;

    var center = (Vector2)hr.InverseTransformPoint(stageWorld);

    // 蓄光:圖示放大、抖動,光暈漸強
    var glow = icon(hr, "Glow", UiShapes.Glow(), center, 180);
    glow.color = new Color(1f, 0.62f, 0.18f, 0f);
    var ic = icon(hr, "Icon", spOk, center, 110);
    var flash = stretch<Image>(hr, "Flash");
    flash.color = new Color(1, 1, 1, 0f);
    float d = 0;
    while (d < 1.3f) {
      float t = d / 1.3f;
      // Over 1.3 seconds the icon grows from 0.3 to 1.4 with smoothstep easing while its jitter
      // radius grows linearly to 5 units; the glow grows from 0.5 to 2.2 with an 8 percent wobble.
      float s = Mathf.Lerp(0.3f, 1.4f, Mathf.SmoothStep(0, 1, t));
      ic.transform.localScale = new Vector3(s, s, 1);
      ic.rectTransform.anchoredPosition = center + Random.insideUnitCircle * 5f * t;
      glow.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 2.2f, t) * (1f + 0.08f * Mathf.Sin(d * 30));
      glow.color = new Color(1f, 0.62f, 0.18f, Mathf.Lerp(0.2f, 1f, t));
      yield return null;
      d += Time.unscaledDeltaTime;
    }
    ic.sprite = spFail != null ? spFail : spOk;
    ic.rectTransform.anchoredPosition = center;  // 換成失敗圖並歸位

    // 標題帶:暗紅底 + 紅框
    // 底色用圓角膠囊(Image Type=Sliced 拉伸,左右兩端保留圓角、不變形)
    var banner = icon(hr, "Banner", UiShapes.Round(), center + new Vector2(0, -150), 0);
    banner.type = Image.Type.Sliced;
    banner.preserveAspect = false;
    banner.rectTransform.sizeDelta = new Vector2(600, 76);
    banner.color = new Color(0.10f, 0.04f, 0.03f, 0f);
    var bo = banner.gameObject.AddComponent<Outline>();
    bo.effectColor = new Color(1, 0.42f, 0.35f, 0f);
    bo.effectDistance = new Vector2(2, -2);
    var txtTitle = text(hr, "Title", font, titleMat, 46, new Color(1f, 0.62f, 0.55f), center + new Vector2(0, -150), title);
    // 自動縮放,最大 46、最小 24
    txtTitle.rectTransform.sizeDelta = new Vector2(570, 60);
    txtTitle.enableAutoSizing = true;
    txtTitle.fontSizeMin = 24;
    txtTitle.fontSizeMax = 46;
    txtTitle.fontStyle = TMPro.FontStyles.Bold;
    txtTitle.outlineWidth = 0.25f;
    txtTitle.outlineColor = new Color32(40, 10, 5, 255);

    // 白閃 + 圖示縮回 + 霧化 + 轉色
    float t2 = 0;
    while (t2 < 0.6f) {
      float k = t2 / 0.6f;
      flash.color = new Color(1, 1, 1, Mathf.Lerp(0.95f, 0f, k));
      if (bg != null) { bg.color = new Color(1, 1, 1, k); }
      tint.color = new Color(0.05f, 0.03f, 0.02f, Mathf.Lerp(0f, 0.45f, k));
      // Ease-out from 1.9 to 1.3: k=0.5 gives 1-(0.5)^2=0.75 and a scale of 1.45, so most of the
      // shrink happens early.
      float s = Mathf.Lerp(1.9f, 1.3f, 1 - (1 - k) * (1 - k));
      ic.transform.localScale = new Vector3(s, s, 1);
      glow.color = new Color(0.8f, 0.3f, 0.2f, Mathf.Lerp(1f, 0.35f, k));
      // text created the title fully transparent, so it fades in together with the blur and the
      // banner.
      setAlpha(txtTitle, k);
      banner.color = new Color(0.10f, 0.04f, 0.03f, 0.9f * k);
      bo.effectColor = new Color(1, 0.42f, 0.35f, 0.8f * k);
      yield return null;
      t2 += Time.unscaledDeltaTime;
    }
    yield return ScrCommon.Shake(ic.rectTransform, 10f, 0.4f);

    // 點按任一處關閉
    var btn = tint.gameObject.AddComponent<Button>();
    btn.transition = Selectable.Transition.None;
    btn.onClick.AddListener(() => { self.closed = true; });

    float t3 = 0;
    // Ends on a tap or after two seconds, whichever comes first, while the glow pulses between
    // alpha 0.25 and 0.45.
    while (!self.closed && t3 < 2f) {
      float k = 0.5f + 0.5f * Mathf.Sin(t3 * 3f);
      glow.color = new Color(0.8f, 0.3f, 0.2f, 0.25f + 0.2f * k);
      yield return null;
      t3 += Time.unscaledDeltaTime;
    }
    // A CanvasGroup fades every overlay element together over 0.35 seconds.
    var cg = host.AddComponent<CanvasGroup>();
    float t4 = 0;
    while (t4 < 0.35f) { cg.alpha = 1f - t4 / 0.35f; yield return null; t4 += Time.unscaledDeltaTime; }
    Destroy(host);
    // The blur is a plain RenderTexture made by captureBlur, so it is released and destroyed here
    // rather than returned to the temporary pool.
    if (blur != null) { blur.Release(); Destroy(blur); }
  }

  // 降採樣數次後再用 bilinear 拉回,近似模糊
  static RenderTexture captureBlur(Camera cam) {
    // Renders at half resolution, then halves twice more with bilinear blits; 1920x1080 becomes
    // 960x540, then 480x270, then 240x135, and stretching that back up gives the blur. The floors
    // of 16 and 8 keep tiny cameras from reaching zero size.
    int w = Mathf.Max(16, cam.pixelWidth / 2), h = Mathf.Max(16, cam.pixelHeight / 2);
    var tmp = RenderTexture.GetTemporary(w, h, 16);
    tmp.filterMode = FilterMode.Bilinear;
    var prev = cam.targetTexture;
    cam.targetTexture = tmp;
    cam.Render();
    cam.targetTexture = prev;
    for (int i = 0; i < 2; i++) {
      w = Mathf.Max(8, w / 2); h = Mathf.Max(8, h / 2);
      var t = RenderTexture.GetTemporary(w, h, 0);
      t.filterMode = FilterMode.Bilinear;
      Graphics.Blit(tmp, t);
      RenderTexture.ReleaseTemporary(tmp);
      tmp = t;
    }
    // Copied into a non-temporary texture so it outlives the released temporaries; clamp wrapping
    // keeps edges from sampling the opposite side when stretched.
    var dst = new RenderTexture(w, h, 0);
    dst.filterMode = FilterMode.Bilinear;
    dst.wrapMode = TextureWrapMode.Clamp;
    Graphics.Blit(tmp, dst);
    RenderTexture.ReleaseTemporary(tmp);
    return dst;
  }

  /// <summary>
  /// Maps the canvas's world corners (index 0 bottom-left, 2 top-right) to viewport coordinates, so
  /// the blur texture is cropped to the part of the camera view that the canvas covers.
  /// </summary>
  static Rect canvasUv(Canvas canvas, Camera cam) {
    var corners = new Vector3[4];
    ((RectTransform)canvas.transform).GetWorldCorners(corners);
    var bl = cam.WorldToViewportPoint(corners[0]);
    var tr = cam.WorldToViewportPoint(corners[2]);
    return new Rect(bl.x, bl.y, tr.x - bl.x, tr.y - bl.y);
  }

  static T stretch<T>(RectTransform parent, string name) where T : Graphic {
    var go = new GameObject(name, typeof(RectTransform), typeof(T));
    go.transform.SetParent(parent, false);
    var rt = (RectTransform)go.transform;
    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
    rt.offsetMin = rt.offsetMax = Vector2.zero;
    var g = go.GetComponent<T>();
    g.raycastTarget = false;
    return g;
  }

  static Image icon(RectTransform parent, string name, Sprite sp, Vector2 pos, float size) {
    var go = new GameObject(name, typeof(RectTransform), typeof(Image));
    go.transform.SetParent(parent, false);
    var rt = (RectTransform)go.transform;
    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
    rt.sizeDelta = new Vector2(size, size);
    rt.anchoredPosition = pos;
    var img = go.GetComponent<Image>();
    img.sprite = sp;
    img.preserveAspect = true;
    img.raycastTarget = false;
    return img;
  }

  /// <summary>
  /// Fixed 660x50 box with no wrapping; the color's alpha is forced to zero, so callers fade the
  /// text in with setAlpha.
  /// </summary>
  static TMPro.TextMeshProUGUI text(RectTransform parent, string name, TMPro.TMP_FontAsset font, Material mat, float size, Color color, Vector2 pos, string s) {
    var go = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
    go.transform.SetParent(parent, false);
    var rt = (RectTransform)go.transform;
    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
    rt.sizeDelta = new Vector2(660, 50);
    rt.anchoredPosition = pos;
    var t = go.GetComponent<TMPro.TextMeshProUGUI>();
    if (font != null) { t.font = font; }
    if (font != null && mat != null) { t.fontSharedMaterial = mat; }
    t.fontSize = size;
    t.alignment = TMPro.TextAlignmentOptions.Center;
    t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
    t.raycastTarget = false;
    t.text = s;
    t.color = new Color(color.r, color.g, color.b, 0f);
    return t;
  }

  static void setAlpha(TMPro.TextMeshProUGUI t, float a) {
    var c = t.color; c.a = a; t.color = c;
  }
}

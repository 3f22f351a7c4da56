/*
 * Builds a character-creation screen where the player picks one of four starter ninjas and types a
 * name. Start wires the buttons and calls buildChooser to make the stage, arrows, info row and
 * card strip. It then runs intro, which waits for the cards to pop in before it selects the first
 * ninja. Card taps, arrows and horizontal swipes all go through select, which stops any running
 * switchNinja and starts a new one to animate the old ninja out and the new one in. The shared
 * field sel is also read by createUser, which sends the chosen id with the name and, on a numeric
 * reply, runs a server-selection call before it loads the next scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;
using ConnectSv;
using System.Collections;
using System.Collections.Generic;

// Tạo nhân vật: chọn 1 trong 4 ninja khởi đầu (chạm card, mũi tên hoặc vuốt).
// Ninja cũ lướt đi, chớp sáng + vòng tỏa + sao bắn ra, ninja mới lao tới và nảy
// vào; ninja bồng bềnh, hào quang tự quay.
public class ScrNewUser : MonoBehaviour
{
    public TMP_InputField ipfName;
    public Button btnNewUser;
    public Button btnBack;
    public TextMeshProUGUI txtNotice;
    public GameObject panelNotice;
    public TextMeshProUGUI txtTitle;
    public RectTransform frame;
    public TMP_FontAsset fontNinjaName;
    public Material matNinjaName;
    public Sprite spArrow; // mũi tên dùng cho nút đổi ninja

    /// <summary>
    /// These three arrays run in parallel and are indexed by sel, so they must keep the same length
    /// and order; starterIds.Length also sets the number of cards, the wrap-around in step and the
    /// intro delay, and each id builds sprite paths and is sent to the server.
    /// </summary>
    static readonly int[] starterIds = new int[] { 21, 15, 22, 69 };
    static readonly string[] starterNames = new string[]
    { "Naruto Uzumaki", "Sasuke Uchiha", "Sakura Haruno", "Kakashi Hatake" };
    /// <summary>
    /// Each value is passed to UiElement.Color, UiElement.Name and LoadAttributeSprite to pick the
    /// aura colour, element label and element icon.
    /// </summary>
    static readonly int[] starterAttr = new int[] { 2, 1, 3, 4 };

    const int StarterStar = 4; // số ngôi sao hiển thị

    /// <summary>
    /// -1 means no ninja has been shown yet; switchNinja skips the slide-out when prev is -1, and
    /// createUser raises it to 0 with Mathf.Max.
    /// </summary>
    int sel = -1;
    const float StageY = 330f;
    const float CardY = -90f;
    /// <summary>
    /// Horizontal distance between card centres; with four cards the centres land at -225, -75, 75
    /// and 225.
    /// </summary>
    const float CardStep = 150f;
    const float CardSize = 120f;
    RectTransform stage, ninjaBob, ninjaRt, cardsRow;
    Image imgNinja, imgRays, imgGlow, imgAttr;
    TextMeshProUGUI txtName, txtAttr;
    readonly List<Image> cards = new List<Image>();
    readonly List<Image> cardGlows = new List<Image>();
    /// <summary>
    /// Holds the running switchNinja so a new selection can stop it; switchNinja sets it back to
    /// null when it finishes.
    /// </summary>
    Coroutine switching;
    /// <summary>
    /// Set on BeginDrag and read on EndDrag to measure the swipe distance.
    /// </summary>
    float dragStartX;

    void Start()
    {
        UiInputMirror.Attach(ipfName);
        btnNewUser.onClick.AddListener(() =>
        {
            // Only an exactly empty string is rejected here, and no request is sent.
            if (ipfName.text == "") { StartCoroutine(notice(Lang.T("Create failed!"))); return; }
            StartCoroutine(ScrCommon.Guarded(this, createUser()));
        });
        btnBack.onClick.AddListener(() => SceneManager.LoadScene("SceneSelectSv"));
        buildChooser();
        StartCoroutine(intro());
    }

    IEnumerator intro()
    {
        // chờ card xuất hiện xong rồi mới lên ninja
        yield return new WaitForSeconds(0.15f + starterIds.Length * 0.08f + 0.25f);
        // Direction 0 with prev -1 means the first ninja has no slide-out and enters from the
        // centre, only scaling and fading in; the wait above is 0.15 + 4 * 0.08 + 0.25 = 0.72 s,
        // after the last card's 0.39 s pop delay.
        select(0, 0);
    }

    void Update()
    {
        // Moves the parent ninjaBob on a sine with amplitude 8 and period about 2.86 s;
        // switchNinja moves the child ninjaRt, so the two motions add up instead of overwriting
        // each other.
        if (ninjaBob != null)
            ninjaBob.anchoredPosition = new Vector2(0f, Mathf.Sin(Time.time * 2.2f) * 8f);
    }

    // ---- roster ----------------------------------------------------------
    void buildChooser()
    {
        // Every new element goes under the frame's parent, so it sits beside the frame rather than
        // inside it.
        Transform root = frame.parent;
        // nền tối đậm hơn nữa làm khung sân khấu
        Image dim = ScrCommon.NewImage("Dim", root, null, new Color(0f, 0f, 0f, 0.86f),
            Vector2.zero, Vector2.zero);
        dim.rectTransform.anchorMin = Vector2.zero; dim.rectTransform.anchorMax = Vector2.one;
        // Index 0 makes the dim layer draw behind every other child of root.
        dim.transform.SetSiblingIndex(0);

        frame.anchoredPosition = new Vector2(0f, -430f);
        frame.sizeDelta = new Vector2(600f, 420f);
        // khung có viền thì kéo giãn kiểu Sliced để không bị méo
        Image frameImg = frame.GetComponent<Image>();
        // Only a sprite with nine-slice borders gets the Sliced type; other sprites keep their
        // current type.
        if (frameImg != null && frameImg.sprite != null
            && frameImg.sprite.border != Vector4.zero)
            frameImg.type = Image.Type.Sliced;

        // tiêu đề / ipf / nút sửa sẵn trong scene: tiêu đề nằm sát trên khung,
        // ipf ngay dưới cùng, New User lui xuống sát viền dưới, Back nhỏ lấn sang
        // mép trái
        ((RectTransform)txtTitle.transform).anchoredPosition = new Vector2(0f, -280f);
        ((RectTransform)ipfName.transform).anchoredPosition = new Vector2(0f, -385f);
        ((RectTransform)btnNewUser.transform).anchoredPosition = new Vector2(0f, -505f);
        ((RectTransform)btnBack.transform).anchoredPosition = new Vector2(-235f, -280f);
        btnBack.transform.SetAsLastSibling(); // luôn nhận click
        // The heading is cloned from txtTitle to reuse its font and style; the copied
        // LocalizedText is removed before the new text is set.
        TextMeshProUGUI heading = Object.Instantiate(txtTitle, root);
        heading.name = "TextChoose";
        dropLocalized(heading);
        heading.text = Lang.T("Choose your starting ninja");
        lightText(heading, new Color(1f, 0.93f, 0.6f));
        RectTransform hrt = (RectTransform)heading.transform;
        hrt.anchoredPosition = new Vector2(0f, 585f);
        hrt.sizeDelta = new Vector2(500f, 70f);
        heading.raycastTarget = false;

        // sân khấu: quầng sáng + hào quang rạng + ninja
        stage = ScrCommon.NewRect("Stage", root, new Vector2(0f, StageY), new Vector2(560f, 440f));
        // Glow and Rays start fully transparent; the first switchNinja fades them into the element
        // colour.
        imgGlow = ScrCommon.NewImage("Glow", stage, UiShapes.Glow(),
            new Color(1, 1, 1, 0f), Vector2.zero, new Vector2(540f, 540f));
        UiIdleFx.Add(imgGlow.gameObject, UiIdleFx.Mode.Pulse, 0.6f, 0.05f, 0f);
        imgRays = ScrCommon.NewImage("Rays", stage, UiShapes.Rays(),
            new Color(1, 1, 1, 0f), Vector2.zero, new Vector2(680f, 680f));
        UiIdleFx.Add(imgRays.gameObject, UiIdleFx.Mode.Spin, 14f, 0f, 0f);
        // bóng tối dưới chân ninja
        ScrCommon.NewImage("FeetShadow", stage, UiShapes.Disc(),
            new Color(0f, 0f, 0f, 0.4f), new Vector2(0f, -190f), new Vector2(240f, 44f));
        // Bob container and ninja image are kept separate so Update can own one transform and
        // switchNinja the other.
        ninjaBob = ScrCommon.NewRect("NinjaBob", stage, Vector2.zero, new Vector2(420f, 420f));
        // ninja nằm giữa sân khấu
        imgNinja = ScrCommon.NewImage("Ninja", ninjaBob, null, new Color(1, 1, 1, 0f),
            Vector2.zero, new Vector2(420f, 420f));
        imgNinja.preserveAspect = true;
        ninjaRt = imgNinja.rectTransform;

        // vuốt ngang đổi ninja (EventTrigger)
        Image swipeArea = ScrCommon.NewImage("Swipe", stage, null, new Color(0, 0, 0, 0f),
            Vector2.zero, new Vector2(560f, 440f));
        // An invisible full-stage image with raycastTarget on is what receives the drag events; it
        // is created after the ninja, so it lies above it.
        swipeArea.raycastTarget = true;
        EventTrigger et = swipeArea.gameObject.AddComponent<EventTrigger>();
        addTrigger(et, EventTriggerType.BeginDrag, (e) => dragStartX = ((PointerEventData)e).position.x);
        addTrigger(et, EventTriggerType.EndDrag, (e) =>
        {
            float dx = ((PointerEventData)e).position.x - dragStartX;
            // Drags under 61 px are ignored; a drag from x = 400 to x = 300 gives dx = -100 and
            // steps to the next ninja, while a drag to the right steps back.
            if (Mathf.Abs(dx) > 60f) step(dx < 0 ? +1 : -1);
        });

        // nút đổi ninja (mũi tên ở hai bên sân khấu)
        makeArrow(root, -1);
        makeArrow(root, +1);

        // tên ninja to ngay dưới sân khấu
        txtName = makeName(root);
        // tên hệ + 4 ngôi sao
        RectTransform info = ScrCommon.NewRect("Info", root, new Vector2(0f, 58f), new Vector2(520f, 44f));
        imgAttr = ScrCommon.NewImage("Attr", info, null, Color.white, new Vector2(-150f, 0f), new Vector2(40f, 40f));
        imgAttr.preserveAspect = true;
        // Hidden until switchNinja assigns the first element sprite, so no empty icon shows during
        // the intro.
        imgAttr.enabled = false;
        txtName.text = "";
        txtAttr = Object.Instantiate(txtTitle, info);
        txtAttr.name = "TextAttr";
        dropLocalized(txtAttr);
        txtAttr.fontSize = UiTypography.Size(UiTypography.Style.Heading) - 4f;
        txtAttr.alignment = TextAlignmentOptions.Left;
        lightText(txtAttr, Color.white);
        txtAttr.text = "";
        RectTransform attrRt = (RectTransform)txtAttr.transform;
        attrRt.anchoredPosition = new Vector2(-38f, 0f);
        attrRt.sizeDelta = new Vector2(180f, 44f);
        Sprite starSp = ScrCommon.LoadSprite("Images/star/icon");
        // If the star resource does not load, a generated star shape is used instead.
        if (starSp == null) starSp = UiShapes.Star();
        for (int i = 0; i < StarterStar; i++)
        {
            Image st = ScrCommon.NewImage("Star" + i, info, starSp, Color.white,
                new Vector2(84f + i * 34f, 0f), new Vector2(32f, 32f));
            st.preserveAspect = true;
            UiIdleFx.Add(st.gameObject, UiIdleFx.Mode.Pulse, 1.2f, 0.08f, i * 0.6f);
        }

        // dải card thu nhỏ phía dưới + quang viền, hiện dần lúc vào
        cardsRow = ScrCommon.NewRect("Cards", root,
            new Vector2(0f, CardY), new Vector2(600f, 160f));
        for (int i = 0; i < starterIds.Length; i++)
        {
            // Copies the loop variable so each card's listener keeps its own index.
            int idx = i;
            float cx = (i - (starterIds.Length - 1) / 2f) * CardStep;
            Image gl = ScrCommon.NewImage("CardGlow" + i, cardsRow, UiShapes.Glow(),
                Color.white, new Vector2(cx, 0f), new Vector2(228f, 228f));
            gl.enabled = false;
            cardGlows.Add(gl);
            Image c = ScrCommon.NewImage("Card" + i, cardsRow, ScrCommon.LoadSprite("Images/ninja/head/" + starterIds[i]),
                Color.white, new Vector2(cx, 0f), new Vector2(CardSize, CardSize));
            c.raycastTarget = true;
            UiCardSparks.ApplyFrame(c, SvReference.Card.Synchro, 0, false, null, true);
            Button b = c.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            // Tapping the card already shown does nothing; the direction comes from comparing
            // indices, so before any selection (sel = -1) tapping any card gives +1.
            b.onClick.AddListener(() => { if (idx != sel) select(idx, idx > sel ? +1 : -1); });
            cards.Add(c);
            // Cards pop in at 0.15, 0.23, 0.31 and 0.39 s, left to right.
            StartCoroutine(ScrCommon.PopRow(c.transform, 0.15f + i * 0.08f));
        }
    }

    /// <summary>
    /// Clones the title for its base style, removes localization, applies the optional font and
    /// material, and sets a white-top, gold-bottom vertex gradient; the UiTextRole style is set to
    /// match the big font size chosen here.
    /// </summary>
    TextMeshProUGUI makeName(Transform root)
    {
        TextMeshProUGUI t = Object.Instantiate(txtTitle, root);
        t.name = "TextNinjaName";
        dropLocalized(t);
        if (fontNinjaName != null) t.font = fontNinjaName;
        if (matNinjaName != null) t.fontSharedMaterial = matNinjaName;
        t.fontSize = UiTypography.Size(UiTypography.Style.NinjaNameBig);
        t.color = Color.white;
        t.enableVertexGradient = true;
        t.colorGradient = new VertexGradient(Color.white, Color.white,
            new Color(1f, 0.82f, 0.3f), new Color(1f, 0.82f, 0.3f));
        UiTextRole nameRole = t.GetComponent<UiTextRole>();
        if (nameRole == null) nameRole = t.gameObject.AddComponent<UiTextRole>();
        nameRole.style = UiTypography.Style.NinjaNameBig;
        RectTransform rt = (RectTransform)t.transform;
        rt.anchoredPosition = new Vector2(0f, 112f);
        rt.sizeDelta = new Vector2(640f, 70f);
        return t;
    }

    // mũi tên đổi ninja: asset mũi tên riêng của game, dựng trực tiếp
    void makeArrow(Transform root, int dir)
    {
        // Arrows sit 300 units left and right of centre at the stage's height; the left one is the
        // same sprite turned 180 degrees.
        Image a = ScrCommon.NewImage(dir < 0 ? "ArrowLeft" : "ArrowRight", root,
            spArrow, Color.white, new Vector2(dir * 300f, StageY),
            new Vector2(64f, 64f));
        a.preserveAspect = true;
        a.raycastTarget = true; // dựng bằng NewImage mặc định không nhận click
        if (dir < 0) a.rectTransform.localEulerAngles = new Vector3(0, 0, 180);
        Button b = a.gameObject.AddComponent<Button>();
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(() => step(dir));
        UiIdleFx.Add(a.gameObject, UiIdleFx.Mode.Pulse, 1.4f, 0.1f, dir < 0 ? 0f : 1.5f);
    }

    /// <summary>
    /// Turns off any gradient copied from the clone, sets one flat colour and adds a drop shadow 2
    /// units right and down; each call adds another Shadow component.
    /// </summary>
    static void lightText(TextMeshProUGUI t, Color c)
    {
        t.enableVertexGradient = false;
        t.color = c;
        Shadow s = t.gameObject.AddComponent<Shadow>();
        s.effectColor = new Color(0, 0, 0, 0.85f);
        s.effectDistance = new Vector2(2f, -2f);
    }

    static void dropLocalized(TextMeshProUGUI t)
    {
        LocalizedText l = t.GetComponent<LocalizedText>();
        if (l != null) Object.DestroyImmediate(l);
    }

    /// <summary>
    /// Builds one EventTrigger entry for the given event type and adds the callback to it.
    /// </summary>
    static void addTrigger(EventTrigger et, EventTriggerType type, UnityAction<BaseEventData> cb)
    {
        EventTrigger.Entry e = new EventTrigger.Entry();
        e.eventID = type;
        e.callback.AddListener(cb);
        et.triggers.Add(e);
    }

    // ---- chuyển cảnh ninja: vọt out / burst / nảy in --------------------
    void step(int dir)
    {
        int n = starterIds.Length;
        // C# % can return a negative result, so n is added before the second modulo: sel 0 with
        // dir -1 gives -1 % 4 = -1, then (-1 + 4) % 4 = 3; sel 3 with dir +1 gives 0.
        select(((sel + dir) % n + n) % n, dir);
    }

    void select(int idx, int dir)
    {
        // sel changes at once, so quick repeated taps or arrows count from the newest choice even
        // while an animation runs.
        int prev = sel; sel = idx;
        // A stopped switch leaves the ninja wherever it was; the next slide-out starts from that
        // position because it reads anchoredPosition rather than assuming the centre.
        if (switching != null) StopCoroutine(switching);
        switching = StartCoroutine(switchNinja(prev, idx, dir));
    }

    IEnumerator switchNinja(int prev, int idx, int dir)
    {
        Color col = UiElement.Color(starterAttr[idx]);
        // hào quang chuyển sắc từ màu hiện tại, không tween lại từ trắng
        Color fromCol = imgRays.color;
        for (int i = 0; i < cards.Count; i++)
        {
            bool on = i == idx;
            // Unselected cards are dimmed to 55% grey, and only the selected card's glow is
            // enabled.
            cards[i].color = on ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
            cardGlows[i].enabled = on;
            cardGlows[i].color = new Color(col.r, col.g, col.b, 0.85f);
        }
        if (prev >= 0)
        {
            // ninja cũ vọt trái/phải + thu nhỏ + tan
            Vector2 p0 = ninjaRt.anchoredPosition;
            float t = 0f;
            while (t < 0.14f)
            {
                float k = t / 0.14f;
                // The old ninja leaves toward -dir * 170 over 0.14 s, the side opposite to where
                // the new one enters (dir * 170).
                ninjaRt.anchoredPosition = Vector2.Lerp(p0, new Vector2(-dir * 170f, 0f), k);
                ninjaRt.localScale = Vector3.one * Mathf.Lerp(1f, 0.82f, k);
                imgNinja.color = new Color(1, 1, 1, 1f - k);
                yield return null;
                // Time is added after the yield, so the first frame draws k = 0.
                t += Time.deltaTime;
            }
        }
        // Sprite and texts are swapped after the fade-out, while the ninja is invisible.
        imgNinja.sprite = ScrCommon.LoadSprite("Images/ninja/" + starterIds[idx]);
        txtName.text = starterNames[idx];
        // ký hiệu + tên hệ
        imgAttr.sprite = ScrCommon.LoadAttributeSprite(starterAttr[idx], SvReference.Icon.Element);
        imgAttr.enabled = true;
        txtAttr.text = Lang.T("Element") + ": " + Lang.T(UiElement.Name(starterAttr[idx]));
        // Burst and punch run as separate coroutines, in parallel with the slide-in; stopping
        // switching does not stop them.
        StartCoroutine(burst(col));
        // thẻ tên nở ra
        StartCoroutine(punch(txtName.transform, 1.35f, 0.3f));
        // ninja mới lao tới + nảy in + phóng to + rõ dần; rạng đổi sắc theo hệ
        Vector2 from = new Vector2(dir * 170f, 0f);
        {
            float t = 0f;
            while (t < 0.36f)
            {
                float k = t / 0.36f;
                // easeOutBack rises past 1 to about 1.1 near k = 0.58, so the ninja passes the
                // centre by about 17 units and reaches a scale near 1.04 before settling.
                float e = easeOutBack(k);
                ninjaRt.anchoredPosition = Vector2.LerpUnclamped(from, Vector2.zero, e);
                ninjaRt.localScale = Vector3.one * Mathf.LerpUnclamped(0.6f, 1f, e);
                // Alpha reaches 1 at k = 0.4, about 0.14 s into the 0.36 s entry.
                imgNinja.color = new Color(1, 1, 1, Mathf.Clamp01(k * 2.5f));
                Color c = Color.Lerp(fromCol, new Color(col.r, col.g, col.b, 0.95f), k);
                imgRays.color = c;
                // quầng sáng cùng màu hào quang
                imgGlow.color = new Color(c.r, c.g, c.b, 1f);
                yield return null;
                t += Time.deltaTime;
            }
        }
        // The loop ends with k just under 1, so the final position, scale and colours are set
        // exactly here.
        ninjaRt.anchoredPosition = Vector2.zero;
        ninjaRt.localScale = Vector3.one;
        imgNinja.color = Color.white;
        imgRays.color = new Color(col.r, col.g, col.b, 0.95f);
        imgGlow.color = new Color(col.r, col.g, col.b, 1f);
        switching = null;
    }

    // bùng lóe: chớp sáng + vòng tỏa + sao bắn ra
    IEnumerator burst(Color col)
    {
        Image flash = ScrCommon.NewImage("Flash", stage, UiShapes.Glow(),
            Color.white, Vector2.zero, new Vector2(300f, 300f));
        Image ring = ScrCommon.NewImage("Ring", stage, UiShapes.Ring(), col,
            Vector2.zero, new Vector2(200f, 200f));
        // Each insert at ninjaBob's index pushes ninjaBob up one place, giving the order flash,
        // ring, ninja, so both effects draw behind the ninja but above the glow, rays and shadow.
        flash.transform.SetSiblingIndex(ninjaBob.GetSiblingIndex());
        ring.transform.SetSiblingIndex(ninjaBob.GetSiblingIndex());
        Sprite starSp = UiShapes.Star();
        Image[] sparks = new Image[12];
        Vector2[] vel = new Vector2[12];
        for (int i = 0; i < 12; i++)
        {
            // Twelve sparks are spaced 30 degrees apart, each jittered by up to 0.2 radians.
            float a = i / 12f * Mathf.PI * 2f + Random.Range(-0.2f, 0.2f);
            sparks[i] = ScrCommon.NewImage("Spark", stage, starSp,
                i % 3 == 0 ? Color.white : col, Vector2.zero,
                Vector2.one * Random.Range(18f, 30f));
            // vel is the spark's final offset, not a speed: the position is vel times an
            // ease-out-cubic factor, which reaches vel at the end.
            vel[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(200f, 300f);
        }
        for (float t = 0f; t < 0.55f; t += Time.deltaTime)
        {
            float k = t / 0.55f, inv = 1f - k;
            // The square root makes growth fast early; at k = 0.25 the flash scale is 1.25.
            flash.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.3f, 2.2f, Mathf.Sqrt(k));
            flash.color = new Color(1, 1, 1, 0.9f * inv * inv);
            ring.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.2f, 2.6f, Mathf.Sqrt(k));
            ring.color = new Color(col.r, col.g, col.b, inv);
            for (int i = 0; i < 12; i++)
            {
                sparks[i].rectTransform.anchoredPosition = vel[i] * (1f - inv * inv * inv);
                // Even sparks turn one way and odd sparks the other, one full turn over 0.55 s.
                sparks[i].rectTransform.localEulerAngles = new Vector3(0, 0, k * 360f * (i % 2 == 0 ? 1f : -1f));
                // Only the alpha changes, so each spark keeps its own white or element colour.
                Color sparkCol = sparks[i].color; sparkCol.a = inv; sparks[i].color = sparkCol;
            }
            yield return null;
        }
        Destroy(flash.gameObject); Destroy(ring.gameObject);
        for (int i = 0; i < 12; i++) Destroy(sparks[i].gameObject);
    }

    // "nảy" kiểu game: phóng ra to rồi lún về 1 (easeOutBack)
    static IEnumerator punch(Transform t, float from, float dur)
    {
        // Mathf.Lerp clamps its parameter, so the part of easeOutBack above 1 holds the scale at 1
        // instead of going below it; the scale shrinks from from to 1 with a fast start.
        for (float p = 0f; p < dur; p += Time.deltaTime)
        {
            float v = Mathf.Lerp(from, 1f, easeOutBack(p / dur));
            t.localScale = new Vector3(v, v, 1f);
            yield return null;
        }
        t.localScale = Vector3.one;
    }

    static float easeOutBack(float p)
    {
        const float c1 = 1.70158f, c3 = c1 + 1f;
        float u = p - 1f;
        // Gives 0 at p = 0 and 1 at p = 1, with a peak of about 1.1 near p = 0.58.
        return 1f + c3 * u * u * u + c1 * u * u;
    }

    // ---- tạo nhân vật ---------------------------------------------------
    IEnumerator createUser()
    {
        // Stays null if the callback never runs; null matches no code and fails TryParse, so it
        // shows "Create failed!".
        string getReturn = null;
        // Mathf.Max sends the first starter's id if nothing has been selected yet.
        yield return Connect.NewUser(ipfName.text, starterIds[Mathf.Max(0, sel)],
            (r) => getReturn = r);

        // "-1", "-2" and "0" are error replies; any other reply must parse as the new character
        // id.
        if (getReturn == "-1") StartCoroutine(notice(Lang.T("Account is being used on this server!")));
        else if (getReturn == "-2") StartCoroutine(notice(Lang.T("Server is overloaded! Please try again later.")));
        else if (getReturn == "0") StartCoroutine(notice(Lang.T("Create failed!")));
        else
        {
            int newId;
            if (!int.TryParse(getReturn, out newId))
            {
                StartCoroutine(notice(Lang.T("Create failed!")));
                yield break;
            }
            // The parsed id is stored with the current user name and server value through a stored
            // procedure, and the scene changes once that call has finished.
            yield return Connect0.Exec0("EXECUTE dbo.P0SelectSv @UName = " + Sql.Str(Session.UName)
                + ", @SvValue = " + ScrSelectSv.SvValue + ", @Id = " + newId);
            SceneManager.LoadScene("SceneNewbie");
        }
    }

    IEnumerator notice(string notice)
    {
        // Shows the message in the notice panel for 2 seconds through ScrCommon.Notice.
        yield return ScrCommon.Notice(panelNotice, txtNotice, notice, 2.0f);
    }
}

using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI 위로 나뭇잎이 베지어 곡선을 따라 흩날리고, 그 뒤를 바람 이펙트가 따라가는 연출.
///
/// - battlefx_windgust 아틀라스 — 바람 프레임 (GustFrames에 든 번호만 쓴다)
/// - Images/battlefx/leaf — 나뭇잎 스프라이트
/// </summary>
public class UiLeafWind : MonoBehaviour
{
    /// <summary>나뭇잎이 날아다니는 영역. 비어 있으면 자기 자신.</summary>
    public RectTransform area;
    public float minGap = 2.5f, maxGap = 4f;
    public float flyDuration = 2f;

    /// <summary>나뭇잎 크기.</summary>
    const float LeafW = 60f;
    const float LeafH = 33f;

    /// 바람 이펙트 크기
    const float GustW = 300f;
    const float GustH = 149f;

    Sprite[] gust;
    readonly Image[] leaves = new Image[2];
    readonly Image[] winds = new Image[2];
    readonly Image[] windsNext = new Image[2];
    
    /// <summary>
    /// Frame numbers as parsed by frameNo from the sprite name suffix.
    /// </summary>
    static readonly int[] GustFrames = { 0, 1, 3, 4, 5, 6, 7, 10, 11 };
    
    
    void OnEnable()
    {
        if (area == null) area = (RectTransform)transform;

        // 이미지는 처음 켜질 때 한 번만 만든다
        if (leaves[0] == null)
        {
            var leafSprite = ScrCommon.LoadSprite("Images/battlefx/leaf");
            gust = loadGust();
            for (int i = 0; i < leaves.Length; i++)
            {
                winds[i] = makeImage(
                    "Wind" + i,
                    gust != null ? gust[0] : null,
                    new Vector2(GustW, GustH),
                    new Vector2(0.5f, 0.5f));

                // 다음 바람 프레임을 겹쳐 섞기 위한 자식 이미지
                windsNext[i] = makeImage("Next", null, new Vector2(GustW, GustH), new Vector2(0.5f, 0.5f));
                // Set as a child of the wind so it follows the wind's position, rotation and
                // mirrored scale.
                windsNext[i].rectTransform.SetParent(winds[i].rectTransform, false);
                windsNext[i].rectTransform.anchoredPosition = Vector2.zero;
                windsNext[i].gameObject.SetActive(true);

                leaves[i] = makeImage("Leaf" + i, leafSprite, new Vector2(LeafW, LeafH), new Vector2(0.5f, 0.5f));
            }
        }
        // Each enable starts a fresh loop; disabling the object stops the running coroutines.
        StartCoroutine(loop());
    }

    void OnDisable()
    {
        foreach (var l in leaves) if (l != null) l.gameObject.SetActive(false);
        foreach (var w in winds) if (w != null) w.gameObject.SetActive(false);
    }

    /// <summary>바람 프레임을 번호순으로 정렬해 <see cref="GustFrames"/>에 든 것만 고른다.
    /// 고른 것이 하나 이하면 전체를 쓴다.</summary>
    static Sprite[] loadGust()
    {
        var atlas = ScrCommon.GetAtlas("battlefx_windgust");
        if (atlas == null || atlas.spriteCount == 0) return null;
        var all = new Sprite[atlas.spriteCount];
        atlas.GetSprites(all);

        // 아틀라스에서 꺼낸 순서는 보장되지 않으므로 이름 끝 번호로 정렬한다.
        System.Array.Sort(all, (a, b) => frameNo(a.name).CompareTo(frameNo(b.name)));

        var sel = System.Array.FindAll(all, s => System.Array.IndexOf(GustFrames, frameNo(s.name)) >= 0);
        // One frame or none cannot blend, so the whole atlas is used instead.
        return sel.Length > 1 ? sel : all;
    }

    static int frameNo(string n)
    {
        n = n.Replace("(Clone)", "");
        int i = n.LastIndexOf('_');
        // A name without a "_" suffix number sorts as 0.
        return i >= 0 && int.TryParse(n.Substring(i + 1), out int v) ? v : 0;
    }

    Image makeImage(string name, Sprite sp, Vector2 size, Vector2 pivot)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(area, false);
        rt.sizeDelta = size;
        rt.pivot = pivot;
        var img = go.AddComponent<Image>();
        img.sprite = sp;
        img.raycastTarget = false;
        go.SetActive(false);
        return img;
    }

    IEnumerator loop()
    {
        // Each cycle waits for the flight, 0.3 s extra, and then a random gap between minGap and
        // maxGap.
        yield return new WaitForSeconds(0.6f);
        while (true)
        {
            float halfW = area.rect.width * 0.5f;
            float h = area.rect.height;

            // 시작 높이를 무작위로 고른다
            float startY = Random.Range(0.05f, 0.35f) * h;

            // 오른쪽 화면 밖에서 들어와 아래로 처졌다가 왼쪽 위로 빠져나가는 곡선
            Vector2 p0 = new Vector2(halfW + 40f, startY);                    // 오른쪽 화면 밖 시작
            Vector2 p1 = new Vector2(halfW * 0.2f, startY - 170f);            // 아래로 처짐
            Vector2 p2 = new Vector2(-halfW * 0.35f, startY - 40f);           // 다시 올라옴
            Vector2 p3 = new Vector2(-halfW - LeafW, startY + 110f);          // 왼쪽 화면 밖 끝

            StartCoroutine(fly(0, p0, p1, p2, p3, 1f, 0f));

            // 60% 확률로 작은 나뭇잎 하나가 조금 늦게, 약간 다른 높이로 따라간다
            if (Random.value < 0.6f)
            {
                Vector2 jitter = new Vector2(0f, Random.Range(-35f, 25f));
                StartCoroutine(fly(1, p0 + jitter, p1 + jitter, p2 + jitter, p3 + jitter,
                                   0.7f, Random.Range(0.15f, 0.25f)));
            }

            yield return new WaitForSeconds(flyDuration + 0.3f + Random.Range(minGap, maxGap));
        }
    }

    IEnumerator fly(int i, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float scale, float delay)
    {
        var leaf = leaves[i];
        var wind = winds[i];
        var windNext = windsNext[i];
        // The leaf is skipped if its sprite did not load.
        if (leaf == null || leaf.sprite == null) yield break;
        if (delay > 0f) yield return new WaitForSeconds(delay);

        var lr = leaf.rectTransform;
        var wr = wind.rectTransform;
        float flips = Random.Range(1.5f, 2f);    // 날아가는 동안 뒤집히는 횟수
        float spin = Random.Range(-90f, 90f);    // 날아가는 동안 더해지는 회전

        leaf.gameObject.SetActive(true);
        if (gust != null) wind.gameObject.SetActive(true);

        float t = 0f;
        while (t < flyDuration)
        {
            float u = t / flyDuration;
            Vector2 pos = bezier(p0, p1, p2, p3, u);
            Vector2 tan = bezierTangent(p0, p1, p2, p3, u);

            // 진행 방향 각도
            float heading = Mathf.Atan2(tan.y, tan.x) * Mathf.Rad2Deg;

            // 처음과 끝에서 페이드
            float visible = Mathf.Clamp01(Mathf.Min(u, 1f - u) * 6f);

            lr.anchoredPosition = pos;

            // 가로 크기를 코사인으로 흔들어 잎이 뒤집히는 것처럼 보이게 한다
            float flip = Mathf.Cos(u * flips * Mathf.PI * 2f);
            // The width never drops below 45% of its size, so the leaf stays visible through the
            // flip while still changing sign.
            lr.localScale = new Vector3(scale * Mathf.Sign(flip) * Mathf.Max(0.45f, Mathf.Abs(flip)), scale, 1f);

            // 진행 방향에 회전과 흔들림을 더한다
            lr.localEulerAngles = new Vector3(0, 0, heading + 180f + spin * u + Mathf.Sin(u * 9f) * 18f);
            setAlpha(leaf, visible);

            if (gust != null)
            {
                // 바람은 잎보다 조금 뒤처져 따라간다
                float wu = Mathf.Max(0f, u - 0.06f);
                wr.anchoredPosition = bezier(p0, p1, p2, p3, wu);

                // 프레임 사이를 두 이미지로 섞는다
                float fi = Mathf.Min((gust.Length - 1), wu * 1.2f * (gust.Length - 1));
                int idx = (int)fi;
                float f = fi - idx;

                wind.sprite = gust[idx];
                windNext.sprite = gust[Mathf.Min(gust.Length - 1, idx + 1)];

                wr.localEulerAngles = new Vector3(0, 0, heading + 180f);
                float ws = scale * Mathf.Lerp(0.6f, 1.45f, wu);
                // Negative x mirrors the gust sprite.
                wr.localScale = new Vector3(-ws, ws, 1f);

                // 빠르게 나타났다가 70% 이후 서서히 사라진다
                float windAlpha = Mathf.Clamp01(wu * 8f) * (u < 0.7f ? 1f : Mathf.Lerp(1f, 0f, (u - 0.7f) / 0.3f));
                setAlpha(wind, windAlpha * (1f - f));
                setAlpha(windNext, windAlpha * f);
            }

            t += Time.deltaTime;
            yield return null;
        }

        leaf.gameObject.SetActive(false);
        // The wind is hidden even when gust is null, which is harmless.
        wind.gameObject.SetActive(false);
    }

    #region 보조

    
    static Vector2 bezier(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float t)
    {
        float inv = 1f - t;
        return inv * inv * inv * a + 3f * inv * inv * t * b + 3f * inv * t * t * c + t * t * t * d;
    }
    static Vector2 bezierTangent(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float t)
    {
        float inv = 1f - t;
        return 3f * inv * inv * (b - a) + 6f * inv * t * (c - b) + 3f * t * t * (d - c);
    }

    static void setAlpha(Image img, float a)
    {
        Color c = img.color; c.a = a; img.color = c;
    }
    #endregion
}

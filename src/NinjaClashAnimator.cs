using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 두 닌자가 화면 양쪽에서 미끄러져 들어온 뒤 마주 달려가 부딪히고, 부딪힌 자리에 슬래시 이펙트가 재생된다.
/// 살아남은 쪽은 맞은 순간 뒤로 튕겼다가 제자리로 물러나고, 패배한 쪽은 기울며 날아가 사라진다.
/// </summary>
public class NinjaClashAnimator : MonoBehaviour
{
    public float slideDuration = 0.20f;   // 양쪽 미끄러짐
    public float moveDuration = 0.55f;    // 마주 달려 만날 때까지
    public float collisionDuration = 0.60f; // 부딪힘+슬래시
    public float retreatDuration = 0.25f;

    public Image fightImage;    // atk 쪽 슬래시 이펙트
    public Sprite[] fightFrames;
    public AudioSource hitAudio;
    public AudioClip hitClip;

    private RectTransform atkRect;
    private RectTransform defRect;
    private Image atkImg;
    private Image defImg;
    private Vector2 atkHome;
    private Vector2 defHome;
    private Image fightImage2;   // def 쪽 슬래시 (프리팹에서 복제)

    const float MeetGap = 55f;     // 중앙에서 좌우로 벌어진 거리
    const float Knockback = 18f;   // 맞은 순간 반동
    const float KnockbackTime = 0.15f;

    void Awake()
    {
        if (fightImage == null) return;
        // 두 번째 슬래시 이미지 — 양쪽이 각자 맞기 때문에
        fightImage.enabled = false;
        // The clone starts disabled too because fightImage was disabled just above; showSlash
        // enables each one at impact.
        fightImage2 = Instantiate(fightImage, fightImage.transform.parent);
        fightImage2.name = fightImage.name + "2";
        fightImage2.transform.SetSiblingIndex(fightImage.transform.GetSiblingIndex() + 1);
        // Mirrored on x so the def-side slash faces the opposite way from the atk-side one.
        fightImage2.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
    }

    public void Setup(RectTransform atk, Image atkImage, RectTransform def, Image defImage)
    {
        atkRect = atk; atkImg = atkImage;
        defRect = def; defImg = defImage;
        // Home positions are captured once here; SlideIn, PlayClash and ResetPositions all return
        // to these, so call Setup again if the layout moves.
        atkHome = atkRect.anchoredPosition;
        defHome = defRect.anchoredPosition;
    }

    /// <summary>슬라이드 인 없이 두 닌자를 바로 보이게 한다.</summary>
    public void ShowNinjas()
    {
        setAlpha(atkImg, 1f);
        setAlpha(defImg, 1f);
        atkImg.gameObject.SetActive(true);
        defImg.gameObject.SetActive(true);
    }

    /// <summary>두 닌자를 홈 위치·기울기 0·불투명으로 되돌리고 슬래시를 끈다.</summary>
    public void ResetPositions()
    {
        if (atkRect == null) return;
        atkRect.anchoredPosition = atkHome;
        defRect.anchoredPosition = defHome;
        atkRect.localEulerAngles = defRect.localEulerAngles = Vector3.zero;
        setAlpha(atkImg, 1f);
        setAlpha(defImg, 1f);
        if (fightImage != null) fightImage.enabled = false;
        if (fightImage2 != null) fightImage2.enabled = false;
    }

    /// <summary>
    /// 옆에서 날아 들어오는 모션 — 홈 위치에서 바깥쪽으로 빠진 곳에서 출발해
    /// easeOut으로 감속하며 홈에 멈춘다.
    /// </summary>
    public IEnumerator SlideIn(bool isAtk, Func<float> speed, Func<bool> skip)
    {
        RectTransform rt = isAtk ? atkRect : defRect;
        Vector2 home = isAtk ? atkHome : defHome;
        // Starts 500 units further out on the side the ninja already sits on; a ninja at x = 0
        // comes in from the right.
        Vector2 from = home + new Vector2(Mathf.Sign(home.x == 0f ? 1f : home.x) * 500f, 0f);

        float t = 0f;
        while (t < slideDuration && !skip())
        {
            t += Time.deltaTime * speed();
            float k = Mathf.Clamp01(t / slideDuration);
            // easeOut: at half time k = 0.5 becomes 0.75, so most of the distance is covered
            // early.
            k = 1f - (1f - k) * (1f - k);   // easeOut
            rt.anchoredPosition = Vector2.Lerp(from, home, k);
            yield return null;
        }
        // Snaps to home even when skipped or when the last frame undershot.
        rt.anchoredPosition = home;
    }

    /// <summary>
    /// 두 닌자가 마주 달려 부딪히고 슬래시가 재생된 뒤, 살아남은 쪽은 물러나고 패배한 쪽은 쓰러진다.
    /// </summary>
    /// <param name="onBeforeImpact">부딪히기 조금 전(이동이 끝나기 0.3초 전)에 불린다.</param>
    /// <param name="onImpact">부딪히는 순간(슬래시가 켜지는 때)에 불린다.</param>
    public IEnumerator PlayClash(bool atkDied, bool defDied, Func<float> speed, Func<bool> skip,
                                 Action onBeforeImpact, Action onImpact = null)
    {
        // 슬라이드로 끝난 곳에서 출발
        atkRect.anchoredPosition = atkHome;
        defRect.anchoredPosition = defHome;

        // Each fighter stops MeetGap short of the midpoint, so they end 110 units apart rather
        // than overlapping.
        Vector2 center = (atkHome + defHome) * 0.5f;
        Vector2 dir = (defHome - atkHome).normalized;      // atk → def
        Vector2 atkMeet = center - dir * MeetGap;
        Vector2 defMeet = center + dir * MeetGap;

        // With moveDuration 0.55 the callback fires at t = 0.25; durations under 0.3 fire it on
        // the first frame.
        float impactCallbackAt = Mathf.Max(0f, moveDuration - 0.30f);
        bool impactFired = false;

        // 마주 달려 만남 — 초반에 천천히, 끝에서 가속.
        float t = 0f;
        while (t < moveDuration && !skip())
        {
            t += Time.deltaTime * speed();
            if (!impactFired && t >= impactCallbackAt) { impactFired = true; onBeforeImpact?.Invoke(); }
            float k = Mathf.Clamp01(t / moveDuration);
            // easeIn: at half time only a quarter of the distance is covered, so the rush speeds
            // up toward the meet point.
            k *= k;   // easeIn (가속 달리기)
            atkRect.anchoredPosition = Vector2.Lerp(atkHome, atkMeet, k);
            defRect.anchoredPosition = Vector2.Lerp(defHome, defMeet, k);
            yield return null;
        }
        if (!impactFired) onBeforeImpact?.Invoke();   // 스킵 등으로 타이밍을 놓친 경우에도 한 번은 부른다
        
        if (!skip())
        {
            // A stored "sound" value of 1 mutes the hit; a missing key reads as 0 and plays.
            if (hitAudio != null && hitClip != null && PlayerPrefs.GetInt("sound") != 1)
                hitAudio.PlayOneShot(hitClip, GameAudio.SoundVolume);

            showSlash(fightImage, atkMeet);
            showSlash(fightImage2, defMeet);
            onImpact?.Invoke();
        }

        // 패배한 닌자는 부딪히자마자 슬래시와 동시에 쓰러지기 시작한다.
        int dying = 0;
        if (!skip())
        {
            // The decrement callbacks keep dying counting the running dieRoutines, which the wait
            // before ResetPositions depends on.
            if (atkDied) { dying++; StartCoroutine(dieRoutine(atkRect, atkImg, atkMeet, -dir, speed, skip, () => dying--)); }
            if (defDied) { dying++; StartCoroutine(dieRoutine(defRect, defImg, defMeet, dir, speed, skip, () => dying--)); }
        }

        // 부딪힘: fightFrames를 collisionDuration 동안 고르게 나눠 차례로 보여준다.
        int lastIdx = -1;
        float ct = 0f;
        while (ct < collisionDuration && !skip())
        {
            if (fightFrames != null && fightFrames.Length > 0)
            {
                // With 6 frames over 0.6 s each frame shows for 0.1 s; the clamp keeps ct near
                // collisionDuration from indexing past the end.
                int idx = Mathf.Clamp((int)(ct / collisionDuration * fightFrames.Length), 0, fightFrames.Length - 1);
                if (idx != lastIdx)
                {
                    lastIdx = idx;
                    if (fightImage != null) fightImage.sprite = fightFrames[idx];
                    if (fightImage2 != null) fightImage2.sprite = fightFrames[idx];
                }
            }

            // 살아남은 쪽은 맞은 순간 뒤로 튕겼다가 제자리
            float kb = Mathf.Sin(Mathf.Clamp01(ct / KnockbackTime) * Mathf.PI) * Knockback;
            if (!atkDied) atkRect.anchoredPosition = atkMeet - dir * kb;
            if (!defDied) defRect.anchoredPosition = defMeet + dir * kb;

            // Advanced after drawing, so the first collision frame shows frame 0 and no knockback.
            ct += Time.deltaTime * speed();
            yield return null;
        }
        if (fightImage != null) fightImage.enabled = false;
        if (fightImage2 != null) fightImage2.enabled = false;

        // 물러남 (넘어진 쪽은 그 자리에 남는다)
        float rt = 0f;
        while (rt < retreatDuration && !skip())
        {
            rt += Time.deltaTime * speed();
            float k = Mathf.Clamp01(rt / retreatDuration);
            if (!atkDied) atkRect.anchoredPosition = Vector2.Lerp(atkMeet, atkHome, k);
            if (!defDied) defRect.anchoredPosition = Vector2.Lerp(defMeet, defHome, k);
            yield return null;
        }

        while (dying > 0 && !skip()) yield return null;   // 넘어지는 중이면 잠깐 더 머문다

        // Dead fighters are also reset to home, full alpha and no tilt before being hidden, so
        // they are ready for the next Setup or ShowNinjas.
        ResetPositions();
        if (atkDied) atkImg.gameObject.SetActive(false);
        if (defDied) defImg.gameObject.SetActive(false);
    }

    #region 넘어짐
    const float DeadFly = 0.95f;
    const float KnockDist = 120f;   // 맞고 밀려난 총 거리
    const float KnockLift = 22f;    // 날아가는 포물선
    const float FallAngle = 75f;    // 얼마나 눕나

    /// <summary>
    /// 넘어짐 — 밀려나면서 기울어지고 위로 솟았다가 내려오며 사라진다.
    ///
    /// 기울기에 따른 위치 보정으로 몸 가운데를 축으로 돌아가는 것처럼 보이게 한다.
    /// </summary>
    IEnumerator dieRoutine(RectTransform rt, Image img, Vector2 from, Vector2 away, Func<float> speed, Func<bool> skip, Action done)
    {
        // Pushed toward +x tilts by -75 degrees (clockwise), toward -x by +75.
        float fall = away.x >= 0f ? -FallAngle : FallAngle;   // 밀려나는 쪽으로 넘어진다
        // Half the rect height measured from the pivot; used to offset the position so the tilt
        // appears to pivot around the body's middle.
        Vector2 half = new Vector2(0f, rt.rect.height * 0.5f);

        float t = 0f;
        while (t < DeadFly && !skip())
        {
            t += Time.deltaTime * speed();
            float k = Mathf.Clamp01(t / DeadFly);
            float ease = easeOutCubic(k);

            // 기울기는 조금 늦게 시작해서 easeOut으로 눕는다
            float angle = fall * easeOutCubic(Mathf.Clamp01((k - 0.1f) / 0.9f));
            rt.localEulerAngles = new Vector3(0, 0, angle);

            // Rises to 22 units at k = 0.3, back to 0 at k = 0.6, then stays on the straight push.
            float lift = KnockLift * Mathf.Sin(Mathf.Clamp01(k / 0.6f) * Mathf.PI);

            Vector2 tilted = Quaternion.Euler(0, 0, angle) * half;
            rt.anchoredPosition = from + away * KnockDist * ease
                                       + Vector2.up * lift
                                       + (tilted - half);

            // 후반 45% 동안 서서히 사라진다
            setAlpha(img, 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - 0.55f) / 0.45f)));
            yield return null;
        }

        // Forced to 0 because a skip can end the loop before the fade completes.
        setAlpha(img, 0f);
        done?.Invoke();
    }

    static float easeOutCubic(float x)
    {
        float inv = 1f - x;
        return 1f - inv * inv * inv;
    }
    #endregion

    static void showSlash(Image img, Vector2 at)
    {
        if (img == null) return;
        img.rectTransform.anchoredPosition = at;
        img.enabled = true;   // 스프라이트는 부딪힘 동안 프레임별로 교체된다
    }

    static void setAlpha(Image img, float a)
    {
        if (img == null) return;
        Color c = img.color; c.a = a; img.color = c;
    }
}

using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Image의 sprite를 스프라이트 배열에서 시간에 따라 넘기는 프레임 애니메이션.
/// loop=false면 마지막 프레임에서 멈춘다.
/// </summary>
public class SpriteFrameAnimator : MonoBehaviour
{
    public Sprite[] frames;
    public float fps = 8f;
    public bool loop = true;

    /// <summary>왕복 재생.</summary>
    public bool pingPong;

    /// <summary>
    /// crossfade에서 한 프레임 시간 중 다음 프레임으로 섞이는 구간의 비율.
    /// 1이면 프레임 시간 전체에 걸쳐 섞인다.
    /// </summary>
    [Range(0f, 1f)] public float fadePortion = 0.75f;

    /// <summary>현재 진행 방향 (1 또는 -1).</summary>
    int dir = 1;

    /// <summary>현재 표시 위치를 0(첫 프레임)~1(마지막 프레임)로 나타낸 값. 섞이는 중인 다음 프레임까지 반영한다.</summary>
    public float Progress { get; private set; }

    /// <summary>현재 프레임 인덱스.</summary>
    public int Index => index;

    /// <summary>섞이고 있는 다음 프레임 인덱스.</summary>
    public int NextIndex { get; private set; }

    /// <summary>다음 프레임이 섞인 비율 (0~1).</summary>
    public float Blend { get; private set; }

    /// 마지막 프레임에 도착했을 때 (breathFrames가 있으면 처음 한 번만)
    public event Action OnPeak;

    Image img;
    Image next;            // crossfade용 겹침 이미지
    int index;
    float timer;
    bool introDone;        // 마지막 프레임에 한 번 도착했는지
    bool peaked;

    /// <summary>진행도에 비례해 숨쉬듯 커졌다 작아지는 크기 폭. 0이면 끈다.</summary>
    public float breathScale;
    /// 숨쉬기 속도 (초당 횟수)
    public float breathSpeed = 0.9f;
    public int breathFrames;   // 마지막 프레임 도착 뒤 왕복할 끝 프레임 수
    public float startDelay;   // 시작 지연 (초)
    public bool crossfade;

    void Awake()
    {
        img = GetComponent<Image>();
        if (frames != null && frames.Length > 0)
            img.sprite = frames[0];

        if (crossfade) buildNext();

        // 시작 지연은 음수 타이머로 처리한다
        timer = -startDelay;
    }

    /// <summary>crossfade용 겹침 이미지를 자식으로 만든다.</summary>
    void buildNext()
    {
        var go = new GameObject("Next", typeof(RectTransform));
        var rt = go.GetComponent<RectTransform>();
        // worldPositionStays false keeps the child in the parent's local space; the zero offsets
        // below stretch it to cover the parent exactly.
        rt.SetParent(transform, false);
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        next = go.AddComponent<Image>();
        next.raycastTarget = false;
        next.preserveAspect = img.preserveAspect;
        next.material = img.material;
        // Starts transparent so it shows nothing until setFade raises its alpha.
        next.color = new Color(img.color.r, img.color.g, img.color.b, 0f);
    }

    /// <summary>다음에 보여줄 인덱스와 그때의 진행 방향. 더 이상 없으면 -1.</summary>
    int peek(out int nextDir)
    {
        nextDir = dir;
        if (pingPong || breathFrames > 0)
        {
            // 도착 뒤에는 끝 breathFrames개 안에서만 왕복한다
            int lo = breathFrames > 0 && introDone ? Mathf.Max(0, frames.Length - breathFrames) : 0;
            int n = index + dir;
            // Reverses at either bound: with 5 frames and breathFrames 2, after the peak index
            // bounces between 3 and 4.
            if (n < lo || n >= frames.Length) nextDir = -dir;
            return index + nextDir;
        }
        if (index + 1 >= frames.Length) return loop ? 0 : -1;
        return index + 1;
    }

    void Update()
    {
        // One frame or none leaves nothing to animate, and setFade would divide by zero.
        if (frames == null || frames.Length < 2) return;
        // Lets crossfade be switched on after Awake.
        if (crossfade && next == null) buildNext();

        // 숨쉬기 크기
        if (breathScale > 0f)
        {
            // The sway grows with Progress, so it is absent on the first frame and full on the
            // last; 6.2832 turns breathSpeed into cycles per second.
            float s = 1f + breathScale * Mathf.Sin(Time.time * breathSpeed * 6.2832f) * Progress;
            transform.localScale = new Vector3(s, s, 1f);
        }

        float frameTime = 1f / fps;
        timer += Time.deltaTime;

        // During the start delay the first frame is held with no blend.
        if (timer < 0f) { setFade(index, 0f); return; }

        int n = peek(out int nextDir);

        if (timer >= frameTime)
        {
            // Subtracting rather than zeroing keeps leftover time, so frame timing does not drift.
            timer -= frameTime;

            if (n < 0)
            {
                timer = 0f;  // 끝에서 멈춤
                setFade(index, 0f);
                return;
            }

            index = n;
            dir = nextDir;
            img.sprite = frames[index];
            if (index == frames.Length - 1)
            {
                introDone = true;
                if (OnPeak != null && (breathFrames <= 0 || !peaked)) OnPeak();
                peaked = true;
            }
            // Peeked again because index and dir changed, so the blend targets the frame after the
            // new one.
            n = peek(out nextDir);
        }

        float f = 0f;
        if (crossfade && n >= 0)
        {
            float u = timer / frameTime;
            if (fadePortion >= 0.999f) f = u;                                 // 프레임 시간 전체에 걸쳐 선형
            else
            {
                // With fadePortion 0.75 the blend starts at a quarter of the frame time and
                // reaches 1 at its end.
                f = Mathf.Clamp01((u - (1f - fadePortion)) / Mathf.Max(0.001f, fadePortion));
                f = f * f * (3f - 2f * f);                                    // smoothstep
            }
        }
        setFade(n < 0 ? index : n, f);
    }
    
    void setFade(int ni, float f)
    {
        if (next != null)
        {
            next.sprite = frames[ni];
            // Follows the main image's alpha so the overlay fades with it.
            var c = img.color; c.a *= f;   // 겹침 이미지 알파
            next.color = c;
        }
        NextIndex = ni;
        Blend = f;
        // Divides by Length - 1, which Update already guarantees is at least 1.
        Progress = Mathf.Lerp(index, ni, f) / (frames.Length - 1);
    }
}

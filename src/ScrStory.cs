/*
 * Shows a fixed four-page story strip by sliding one content RectTransform sideways in 720-unit
 * steps. The previous/next buttons or the ISwipeSlotTarget swipe callbacks drive it. currentPage
 * sets both the resting position and which buttons are visible. While an animation runs,
 * isSwipeAnimating blocks buttons, drags and swipe ends. swipeDragX carries the live drag offset
 * into the animation, so the slide starts from wherever the drag left the content.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class ScrStory : MonoBehaviour, ISwipeSlotTarget
{

    [Header("References")]
    public RectTransform content;
    public GameObject btnPrevious;
    public GameObject btnNext;

    private const int TotalPages = 4;
    /// <summary>
    /// Pages are 1-based, and page n rests at x = -(n-1) * SwipeWidth, so page 3 sits at -1440.
    /// </summary>
    private int currentPage = 1;

    private const float SwipeWidth = 720f;
    private const float SwipeAnimDuration = 0.15f;

    private bool isSwipeAnimating;
    private float swipeDragX;

    private void Start()
    {
        updateNavButtons();

        if (btnPrevious != null)
        {
            btnPrevious.GetComponent<Button>().onClick.AddListener(() =>
            {
                // Clicks are ignored mid-animation and at the ends, even though updateNavButtons
                // also hides the buttons there.
                if (!isSwipeAnimating && currentPage > 1)
                {
                    StartCoroutine(animateSwipe(-1));
                }
            });
        }
        if (btnNext != null)
        {
            btnNext.GetComponent<Button>().onClick.AddListener(() =>
            {
                if (!isSwipeAnimating && currentPage < TotalPages)
                {
                    StartCoroutine(animateSwipe(1));
                }
            });
        }
    }

    private void OnDisable()
    {
        // Coroutines stop when the object is disabled without running finally, so input is
        // unlocked here.
        isSwipeAnimating = false;
        swipeDragX = 0f;
    }

    private void updateNavButtons()
    {
        if (btnPrevious != null)
        {
            btnPrevious.SetActive(currentPage > 1);
        }
        if (btnNext != null)
        {
            btnNext.SetActive(currentPage < TotalPages);
        }
    }

    public void SetPage(int page)
    {
        // Jumps without animation; out-of-range values clamp, so 0 goes to page 1 and 9 goes to
        // page 4.
        currentPage = Mathf.Clamp(page, 1, TotalPages);
        content.anchoredPosition = new Vector2(-(currentPage - 1) * SwipeWidth, content.anchoredPosition.y);
        updateNavButtons();
    }

    public void OnSwipeDrag(float deltaX)
    {
        if (isSwipeAnimating)
        {
            return;
        }
        // A rightward drag on the first page or a leftward drag on the last page is flattened to
        // 0, so the content never moves past either edge.
        if (currentPage == 1 && deltaX > 0)
        {
            deltaX = 0;
        }
        if (currentPage == TotalPages && deltaX < 0)
        {
            deltaX = 0;
        }
        swipeDragX = deltaX;
        content.anchoredPosition = new Vector2(-(currentPage - 1) * SwipeWidth + deltaX, content.anchoredPosition.y);
    }

    public void OnSwipeEnd(float deltaX, float threshold)
    {
        if (isSwipeAnimating)
        {
            return;
        }
        // A leftward swipe (negative deltaX) past the threshold advances, and a rightward one goes
        // back. A shorter swipe, or one pushing past an edge, snaps back. For example, with
        // threshold 100, a deltaX of -150 on page 2 moves to page 3.
        if (deltaX <= -threshold && currentPage < TotalPages)
        {
            StartCoroutine(animateSwipe(1));
        }
        else if (deltaX >= threshold && currentPage > 1)
        {
            StartCoroutine(animateSwipe(-1));
        }
        else
        {
            StartCoroutine(animateSnapBack());
        }
    }

    private IEnumerator animateSnapBack()
    {
        isSwipeAnimating = true;
        // The flag is cleared in finally on completion, and OnDisable clears it because a stopped
        // coroutine skips finally.
        try
        {
            // Starts from the dragged position and returns to the current page's resting x.
            float from = -(currentPage - 1) * SwipeWidth + swipeDragX;
            float to = -(currentPage - 1) * SwipeWidth;
            yield return slideContent(from, to);
            swipeDragX = 0f;
        }
        finally
        {
            isSwipeAnimating = false;
        }
    }

    private IEnumerator animateSwipe(int direction)
    {
        isSwipeAnimating = true;
        try
        {
            float from = -(currentPage - 1) * SwipeWidth + swipeDragX;
            // The page is advanced before the slide, so the nav buttons update at the start of the
            // animation rather than the end.
            currentPage += direction;
            updateNavButtons();
            float to = -(currentPage - 1) * SwipeWidth;
            yield return slideContent(from, to);

            swipeDragX = 0f;
        }
        finally
        {
            isSwipeAnimating = false;
        }
    }

    private IEnumerator slideContent(float from, float to)
    {
        float t = 0f;

        while (t < SwipeAnimDuration)
        {
            t += Time.deltaTime;
            float u = Mathf.Clamp01(t / SwipeAnimDuration);
            // Smoothstep easing slows both ends: u = 0.5 stays 0.5, while u = 0.25 becomes
            // 0.15625.
            u = u * u * (3f - 2f * u);
            content.anchoredPosition = new Vector2(Mathf.Lerp(from, to, u), content.anchoredPosition.y);
            yield return null;
        }

        content.anchoredPosition = new Vector2(to, content.anchoredPosition.y);
    }
}

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Horizontal page deck for the house screen: flick/swipe snaps between
// pages and arrow buttons at the screen edges step a page with the same
// animation. The ScrollRect only tracks the drag; this script owns the snap.
[RequireComponent(typeof(ScrollRect))]
public class HouseCarousel : MonoBehaviour, IBeginDragHandler, IEndDragHandler
{
    public int pageCount = 5;
    public int startPage = 2;        // zero-based landing page
    public float pageWidth = 720f;
    public float snapTime = 0.25f;
    public float flickSpeed = 600f;  // px/s that counts as a flick, not a microscroll
    public float dragThreshold = 0.2f; // fraction of a page dragged to force a change
    public Button btnPrev, btnNext;  // optional page-arrow tabs

    ScrollRect scroll;
    RectTransform content;
    int page, dragStartPage;
    bool snapping;
    float snapVelocity, targetX;

    void Awake()
    {
        scroll = GetComponent<ScrollRect>();
        content = scroll.content;
        page = Mathf.Clamp(startPage, 0, pageCount - 1);
        // The lambdas read page when clicked. GoTo clamps, so a press past either end stays on the
        // edge page.
        if (btnPrev != null) btnPrev.onClick.AddListener(() => GoTo(page - 1));
        if (btnNext != null) btnNext.onClick.AddListener(() => GoTo(page + 1));
    }

    void Start()
    {
        scroll.inertia = true;           // kept on so the drag velocity is tracked; OnEndDrag zeroes it and the snap animates
        // Page 0 sits at x = 0 and each later page shifts content left by pageWidth: startPage 2
        // at 720 gives x = -1440.
        setX(-page * pageWidth);
        refreshArrows();
    }

    void OnEnable()
    {
        snapping = false;
        // On the first enable OnEnable runs before Start, and content may be null if the
        // ScrollRect has none.
        if (content != null) setX(-page * pageWidth); // re-land on the current page
        refreshArrows();
    }

    // -- Page control (arrow tabs) -----------------------------
    public void GoTo(int target)
    {
        // Out-of-range targets, such as a flick past the last page, land on the first or last
        // page.
        page = Mathf.Clamp(target, 0, pageCount - 1);
        targetX = -page * pageWidth;
        snapVelocity = 0f;
        snapping = true;
        refreshArrows();
    }

    // -- Drag handling -----------------------------------------
    public void OnBeginDrag(PointerEventData eventData)
    {
        // Without this, Update would keep pulling the content against the finger.
        snapping = false;                // drag takes over mid-snap
        dragStartPage = page;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Flick = velocity past the speed gate. Drag = position check from
        // the gesture's own start page.
        float x = content.anchoredPosition.x;
        float velX = scroll.velocity.x;
        int target = dragStartPage;
        // Negative velocity means content moving left, so the next page is shown. A flick moves at
        // most one page from dragStartPage.
        if (Mathf.Abs(velX) > flickSpeed)
            target = velX < 0 ? dragStartPage + 1 : dragStartPage - 1;
        else
        {
            // Offset from the gesture's start page: at 720 px and 0.2, more than 144 px left
            // selects the next page.
            float offset = x - (-dragStartPage * pageWidth);
            if (offset < -pageWidth * dragThreshold) target = dragStartPage + 1;
            else if (offset > pageWidth * dragThreshold) target = dragStartPage - 1;
        }
        // Otherwise ScrollRect inertia would keep moving content while SmoothDamp drives it.
        scroll.velocity = Vector2.zero;  // kill the residual toss; GoTo animates instead
        GoTo(target);
    }

    // -- Snap animation ----------------------------------------
    void Update()
    {
        if (!snapping) return;
        // Unscaled time keeps the snap running when Time.timeScale is 0.
        float x = Mathf.SmoothDamp(content.anchoredPosition.x, targetX,
                                   ref snapVelocity, snapTime, Mathf.Infinity, Time.unscaledDeltaTime);

        // Within half a pixel and under 1 px/s, it lands exactly on targetX so SmoothDamp stops
        // creeping.
        if (Mathf.Abs(x - targetX) < 0.5f && Mathf.Abs(snapVelocity) < 1f)
        {
            x = targetX;
            snapping = false;
        }
        setX(x);
    }

    // -- Helpers -----------------------------------------------
    void setX(float x)
    {
        Vector2 p = content.anchoredPosition;
        p.x = x;
        content.anchoredPosition = p;
    }

    void refreshArrows()
    {
        if (btnPrev != null) btnPrev.gameObject.SetActive(page > 0);
        if (btnNext != null) btnNext.gameObject.SetActive(page < pageCount - 1);
    }
}

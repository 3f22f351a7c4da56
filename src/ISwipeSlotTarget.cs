/// <summary>
/// A screen whose detail panel is paged by a horizontal swipe: the panel follows the finger while
/// dragging, and a release past the threshold slides it on to the neighbouring slot. deltaX is the
/// drag distance from where the swipe started (positive = to the right).
/// </summary>
public interface ISwipeSlotTarget
{
    void OnSwipeDrag(float deltaX);
    // threshold: how far the finger must travel before the release changes slot.
    void OnSwipeEnd(float deltaX, float threshold);
}

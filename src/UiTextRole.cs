using UnityEngine;

// Marks which UiTypography style a text was given.
public class UiTextRole : MonoBehaviour
{
    public UiTypography.Style style;
}

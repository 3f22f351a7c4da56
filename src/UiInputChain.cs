using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Enter/Tab from one TMP field jumps to the next and Enter on the last one
// presses submit (login/register) so users can move id -> pw -> login without
// touching the mouse/touch. Fields must follow the panel's layout order.
public class UiInputChain : MonoBehaviour
{
    TMP_InputField[] fields; // in tab order (typically top->bottom layout)
    Button submit;

    public static void Link(Button submit, params TMP_InputField[] fields)
    {
        // Each call adds a new component, so linking the same button twice fires submit twice.
        UiInputChain chain = submit.gameObject.AddComponent<UiInputChain>();
        chain.submit = submit;
        chain.fields = fields;
        for (int i = 0; i < fields.Length; i++)
        {
            int idx = i;
            // idx copies i so that each closure keeps its own index.
            fields[i].onSubmit.AddListener(delegate(string _) { chain.onEnter(idx); });
        }
    }

    void onEnter(int idx)
    {
        if (idx < fields.Length - 1)
        {
            focus(fields[idx + 1]);
            return;
        }
        // Enter on the last field clicks submit only when it is active and interactable.
        if (submit.interactable && submit.gameObject.activeInHierarchy) submit.onClick.Invoke();
    }

    void Update()
    {
        if (fields == null || !Input.GetKeyDown(KeyCode.Tab)) return;
        // Tab does nothing unless one of the chained fields has focus.
        int cur = Array.FindIndex(fields, delegate(TMP_InputField f) { return f != null && f.isFocused; });
        if (cur < 0) return;
        bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        int n = fields.Length;
        for (int step = 1; step < n; step++)
        {
            // Adding n before the modulo keeps the index non-negative when stepping backward, for
            // example (0 - 1 + 3) % 3 = 2.
            TMP_InputField next = fields[((back ? cur - step : cur + step) % n + n) % n];
            if (next != null && next.gameObject.activeInHierarchy && next.interactable)
            { // skip hidden/disabled fields
                focus(next);
                return;
            }
        }
    }

    static void focus(TMP_InputField f)
    {
        f.Select();
        f.ActivateInputField(); // Select() alone leaves the caret hidden
    }
}

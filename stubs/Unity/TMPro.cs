// Stand-in for the Unity engine's TextMeshPro package: texts, input fields and dropdowns keep their values
// and raise their events when the host types or picks; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        string value = "";
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public string text
        {
            get { return value; }
            set { string v = value ?? ""; if (v == this.value) return; this.value = v; onValueChanged.Invoke(v); }
        }
        public void SetTextWithoutNotify(string input) { value = input ?? ""; }
    }

    public class TMP_Dropdown : Selectable
    {
        public class OptionData { public string text; public OptionData() { } public OptionData(string text) { this.text = text; } }
        public class DropdownEvent : UnityEvent<int> { }

        int index;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public int value
        {
            get { return index; }
            set { if (value == index) return; index = value; onValueChanged.Invoke(value); }
        }
    }
}

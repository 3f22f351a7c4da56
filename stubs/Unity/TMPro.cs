// Stand-in for the Unity engine's TextMeshPro package. Texts keep their values and measure themselves with a
// plain metric (a character is half the font size wide, a line 1.2 font sizes high, rich-text tags take no
// room); input fields and dropdowns raise their events when the host types or picks. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Texts keep their settings and, through layout, turn their string into lines of visible
    /// characters, each with a link index; preferred sizes, bounds, textInfo and link hits are all
    /// read from those lines. Input fields and dropdowns hold a value and raise their change events
    /// from their setters when it changes.
    /// </summary>
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public static class ShaderUtilities
    {
        public static int ID_FaceDilate = 1, ID_OutlineColor = 2, ID_OutlineWidth = 3, ID_UnderlayColor = 4,
            ID_UnderlayDilate = 5, ID_UnderlayOffsetX = 6, ID_UnderlayOffsetY = 7, ID_UnderlaySoftness = 8;
        public static string Keyword_Underlay = "UNDERLAY_ON";
    }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight;
        }
    }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    /// <summary>A blank font: it has every character.</summary>
    public class TMP_FontAsset : TMP_Asset
    {
        public FaceInfo faceInfo = new FaceInfo { meanLine = 25f, pointSize = 50f, scale = 1f };
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            missingCharacters = "";
            return true;
        }
    }

    public struct TMP_LineInfo
    {
        public float baseline;
    }

    public struct TMP_LinkInfo
    {
        internal string id;
        public string GetLinkID() { return id; }
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    /// <summary>Finds the link under a screen point, with the text laid out from its rect's top-left
    /// corner in the plain metric.</summary>
    public static class TMP_TextUtilities
    {
        /// <summary>
        /// The camera argument is ignored; Unity uses it to map the point onto a non-overlay canvas
        /// and takes null for an overlay one, which is the only case this matches.
        /// </summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            text.measure();
            RectTransform rt = text.rectTransform;
            Vector3 p = rt.InverseTransformPoint(position);
            Rect r = rt.rect;
            int line = Mathf.FloorToInt((r.yMax - p.y) / text.lineHeight);
            int col = Mathf.FloorToInt((p.x - r.xMin) / text.charWidth);
            var lines = text.layout(text.text, r.width, new List<string>());
            if (line < 0 || line >= lines.Count || col < 0 || col >= lines[line].Count) return -1;
            return lines[line][col].link;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string value = "";
        public string text { get { return value; } set { this.value = value ?? ""; } }
        public float fontSize = 36f;
        public float fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        // A new text gets TMP's default font asset (TMP Settings), as in Unity.
        public TMP_FontAsset font = defaultFont;
        static readonly TMP_FontAsset defaultFont = new TMP_FontAsset { name = "LiberationSans SDF" };
        Material fontInstance;
        // As in TMP, the first read gives the text a material instance of its own.
        public Material fontMaterial { get { return fontInstance ?? (fontInstance = new Material()); } set { fontInstance = value; } }
        public Material fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get { return (HorizontalAlignmentOptions)((int)alignment & 0xFF); }
            set { alignment = (TextAlignmentOptions)(((int)alignment & ~0xFF) | (int)value); }
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get { return (VerticalAlignmentOptions)((int)alignment & ~0xFF); }
            set { alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        }
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get { return textWrappingMode == TextWrappingModes.Normal; }
            set { textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        }
        public TextOverflowModes overflowMode;
        public float characterSpacing, lineSpacing, paragraphSpacing;
        public bool richText = true;
        public bool extraPadding;
        public Vector4 margin;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public float outlineWidth;
        public bool enableVertexGradient;
        public VertexGradient colorGradient;
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>Width and height the text needs, wrapped at width when wrapping is on (width 0: no limit).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float w = 0f;
            List<List<Glyph>> lines = layout(text, width);
            foreach (List<Glyph> l in lines) w = Mathf.Max(w, l.Count * charWidth);
            return new Vector2(w, lines.Count * lineHeight);
        }

        public Vector2 GetPreferredValues(string text) { return GetPreferredValues(text, 0f, 0f); }

        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues(value, rectWidth, 0f);
                return new Bounds(Vector3.zero, new Vector3(size.x, size.y, 0f));
            }
        }

        internal float charWidth { get { return fontSize * 0.5f + characterSpacing; } }
        internal float lineHeight { get { return fontSize * 1.2f; } }
        float rectWidth { get { return rectTransform != null ? rectTransform.rect.width : 0f; } }

        internal struct Glyph { public char c; public int link; }

        static readonly Regex tag = new Regex("^<(/?)([a-zA-Z]+)(?:=\"?([^\">]*)\"?)?[^>]*>");

        // The visible characters line by line, each with the index of the link it lies in (-1 for
        // none); rich-text tags take no room, words wrap at width.
        internal List<List<Glyph>> layout(string text, float width, List<string> links = null)
        {
            var lines = new List<List<Glyph>>();
            var line = new List<Glyph>();
            int link = -1;
            bool noparse = false;
            text = text ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<' && richText)
                {
                    Match m = tag.Match(text.Substring(i));
                    string name = m.Success ? m.Groups[2].Value.ToLowerInvariant() : "";
                    if (m.Success && (!noparse || (name == "noparse" && m.Groups[1].Value == "/")))
                    {
                        if (name == "noparse") noparse = m.Groups[1].Value == "";
                        else if (name == "link" && m.Groups[1].Value == "")
                        {
                            if (links != null) links.Add(m.Groups[3].Value);
                            link = links != null ? links.Count - 1 : 0;
                        }
                        else if (name == "link") link = -1;
                        i += m.Length - 1;
                        continue;
                    }
                }
                if (c == '\n') { lines.Add(line); line = new List<Glyph>(); continue; }
                line.Add(new Glyph { c = c, link = link });
                // Unlike TMP, which measures each glyph, every character here is charWidth wide.
                // At font size 36 a character is 18 units, so in a 100-wide rect the sixth
                // character reaches 108, crosses the edge and starts the wrap.
                if (textWrappingMode == TextWrappingModes.Normal && width > 0f && line.Count * charWidth > width && c != ' ')
                {
                    // The word that crosses the edge moves to the next line.
                    int space = line.FindLastIndex(g => g.c == ' ');
                    if (space < 0) space = line.Count - 1;
                    lines.Add(line.GetRange(0, space));
                    line = line.GetRange(space + (line[space].c == ' ' ? 1 : 0), line.Count - space - (line[space].c == ' ' ? 1 : 0));
                }
            }
            lines.Add(line);
            return lines;
        }

        /// <summary>
        /// Only the line count, each line's baseline (the first 0.8 line heights below the top) and
        /// the link ids are filled. TMP fills textInfo with characters, words and more on every
        /// mesh update; here setting text does not refresh it, but ForceMeshUpdate and
        /// FindIntersectingLink do.
        /// </summary>
        internal void measure()
        {
            var links = new List<string>();
            List<List<Glyph>> lines = layout(value, rectWidth, links);
            textInfo.lineCount = lines.Count;
            textInfo.lineInfo = new TMP_LineInfo[lines.Count];
            for (int i = 0; i < lines.Count; i++) textInfo.lineInfo[i].baseline = -(i + 0.8f) * lineHeight;
            textInfo.linkInfo = links.ConvertAll(id => new TMP_LinkInfo { id = id }).ToArray();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public float preferredWidth { get { return GetPreferredValues(text).x; } }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { measure(); }
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        string value = "";
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TMP_Text textComponent;
        public Graphic placeholder;
        public ContentType contentType;
        public TouchScreenKeyboardType keyboardType;
        public int characterLimit;
        public bool richText = true;
        public bool onFocusSelectAll = true;
        public int stringPosition { get; set; }
        public bool isFocused { get; internal set; }
        public TouchScreenKeyboard touchScreenKeyboard { get { return null; } }

        public string text
        {
            get { return value; }
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == this.value) return;
                this.value = v;
                ForceLabelUpdate();
                onValueChanged.Invoke(v);
            }
        }
        public void SetTextWithoutNotify(string input) { value = input ?? ""; ForceLabelUpdate(); }
        public void ActivateInputField() { isFocused = true; }
        // The label shows stars for a password, as TextMeshPro draws it.
        public void ForceLabelUpdate()
        {
            if (textComponent != null) textComponent.text = contentType == ContentType.Password ? new string('*', value.Length) : value;
        }
        /// <summary>
        /// shift is ignored. When shift is true, TMP extends the selection to the end; here the
        /// caret just moves there.
        /// </summary>
        public void MoveTextEnd(bool shift) { stringPosition = value.Length; }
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
            // TMP clamps the value to the option indices and refreshes the caption; here any index
            // is stored, even when there are no options.
            set { if (value == index) return; index = value; onValueChanged.Invoke(value); }
        }
        public void SetValueWithoutNotify(int input) { index = input; }
        public void ClearOptions() { options.Clear(); index = 0; }
        public void AddOptions(List<string> options) { foreach (string o in options) this.options.Add(new OptionData(o)); }
    }
}

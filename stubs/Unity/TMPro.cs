// Stand-in for TextMesh Pro (TMPro): text components hold their text and style; nothing is drawn. Sizes are
// measured plainly (rich-text tags left out; a character is 0.5 em wide, a line 1.2 em high; wrapped at the
// given width when wrapping is on). TMP_InputField keeps its text and listeners; the host types with
// `field.text = "..."` (onValueChanged) and ends with field.onSubmit / onEndEdit .Invoke(field.text).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight,
        MidlineLeft, Midline, MidlineRight, CaplineLeft, Capline, CaplineRight, BaselineLeft, Baseline, BaselineRight,
    }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : Graphic, ILayoutElement
    {
        static readonly Regex s_tags = new Regex("<[^>]*>");
        string _text = "";

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public bool richText { get; set; } = true;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        public float minWidth => 0f;
        public float minHeight => 0f;
        public float preferredWidth => GetPreferredValues(text).x;
        public float preferredHeight => GetPreferredValues(text, rectTransform.rect.width, 0f).y;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        // The width and height the text needs, wrapped at `width` (when wrapping is on); `height` does not limit it.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? s_tags.Replace(text ?? "", "") : text ?? "";
            float charWidth = fontSize * 0.5f + characterSpacing * fontSize / 100f, lineHeight = fontSize * 1.2f;
            bool wraps = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            float room = width - margin.x - margin.z;
            int perLine = wraps && room > 0f && !float.IsInfinity(room) ? Math.Max(1, (int)(room / charWidth)) : int.MaxValue;
            int lines = 0, longest = 0;
            foreach (var line in plain.Split('\n'))
            {
                int used = 0, count = 1;
                foreach (var word in line.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need > perLine && used > 0) { count += 1; longest = Math.Max(longest, used); used = word.Length; }
                    else used = need;
                    while (used > perLine) { count++; longest = perLine; used -= perLine; }
                }
                longest = Math.Max(longest, used);
                lines += count;
            }
            return new Vector2(longest * charWidth + margin.x + margin.z, lines * lineHeight + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        string _text = "";

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public bool richText { get; set; } = true;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f);
        public bool customCaretColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public TMP_FontAsset fontAsset { get; set; }
        public char asteriskChar { get; set; } = '*';
        public int characterLimit { get; set; }

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => _text;
            set
            {
                if (SetText(value)) onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string input) => SetText(input);

        // Keeps the text within the character limit (and digits only for an integer field), and shows it
        // in the text component (masked for a password).
        bool SetText(string value)
        {
            value ??= "";
            if (contentType == ContentType.IntegerNumber) value = new string(value.Where((ch, i) => char.IsDigit(ch) || (i == 0 && ch == '-')).ToArray());
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            bool changed = value != _text;
            _text = value;
            if (textComponent != null) textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string(asteriskChar, value.Length) : value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            return changed;
        }

        internal override void AfterClone()
        {
            base.AfterClone();
            onEndEdit = new SubmitEvent();
            onSubmit = new SubmitEvent();
            onValueChanged = new OnChangeEvent();
        }
    }
}

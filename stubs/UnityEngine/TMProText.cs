// Stand-in for TextMesh Pro (TMPro): text components, the input field and the font asset, as plain
// data on GameObjects. A run types into an input field by setting its text.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        string _text = "";
        bool _focused;

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public bool isFocused => _focused;

        // The font and size go on to the text and the placeholder.
        public TMP_FontAsset fontAsset
        {
            set { foreach (var t in Texts()) t.font = value; }
        }

        public float pointSize
        {
            set { foreach (var t in Texts()) t.fontSize = value; }
        }

        // A new text is cut to the character limit, shown in the text component (the placeholder only
        // while it is empty) and reported to the listeners.
        public string text
        {
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                if (placeholder != null) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }

        void OnDisable() => _focused = false;

        System.Collections.Generic.IEnumerable<TMP_Text> Texts()
        {
            if (textComponent != null) yield return textComponent;
            if (placeholder is TMP_Text hint && hint != null) yield return hint;
        }
    }
}

// Stand-in for Unity's TextMesh Pro package (TMPro): text components that keep their text and style,
// and lay the text out by a fixed metric (no font is drawn here): each character advances half the
// font size (CJK and full-width characters the full size), a line is 1.2 font sizes high, words wrap at
// the rect's width. textInfo and the preferred sizes are computed from that layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public float width;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spaceCount;
        public int wordCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
    }

    public static class TMP_Settings
    {
        /// <summary>No TMP settings asset is loaded here; the default font is whatever code sets.</summary>
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic, ILayoutElement
    {
        [SerializeField] protected string m_text = "";
        private float m_fontSize = 36f;
        private bool dirty = true;
        private readonly TMP_TextInfo m_textInfo;
        private float layoutWidth, layoutHeight, unwrappedWidth;

        protected TMP_Text() { m_textInfo = new TMP_TextInfo(this); }

        public event Action<TMP_TextInfo> OnPreRenderText;

        public virtual string text
        {
            get => m_text;
            set { if (m_text == value) return; m_text = value ?? ""; MarkDirty(); }
        }

        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; MarkDirty(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Auto-sizing is stored but ignored by this stub's layout, which always uses fontSize.
        /// TextMesh Pro fits the size between fontSizeMin and fontSizeMax when this is on.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        /// <summary>
        /// The overflow mode is stored but has no effect on this stub's layout or textInfo. In
        /// TextMesh Pro, modes such as Ellipsis and Truncate change which characters are shown.
        /// </summary>
        public TextOverflowModes overflowMode { get; set; }
        private bool wrapping = true;
        public bool enableWordWrapping { get => wrapping; set { wrapping = value; MarkDirty(); } }
        public bool richText { get; set; } = true;
        private float spacing;
        public float characterSpacing { get => spacing; set { spacing = value; MarkDirty(); } }
        public float lineSpacing { get; set; }
        private Vector4 m_margin;
        public virtual Vector4 margin { get => m_margin; set { m_margin = value; MarkDirty(); } }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        // Texts whose mesh is out of date; they are "rendered" (laid out, OnPreRenderText raised) after the
        // frame's LateUpdate, as TextMesh Pro regenerates meshes before the canvases render.
        private static readonly HashSet<TMP_Text> pendingMeshes = new HashSet<TMP_Text>();
        private static bool hooked;

        private void MarkDirty()
        {
            dirty = true;
            if (!hooked) { hooked = true; EngineLoop.AfterLateUpdate += RenderPending; }
            pendingMeshes.Add(this);
        }

        private static void RenderPending()
        {
            var texts = new List<TMP_Text>(pendingMeshes);
            pendingMeshes.Clear();
            foreach (var t in texts)
                if (t != null && t.isActiveAndEnabled) t.ForceMeshUpdate();
        }

        public override void SetAllDirty() => MarkDirty();

        /// <summary>
        /// This stub lays the text out again on read whenever it is dirty or the rect width has
        /// changed, so textInfo is current right after text is set. TextMesh Pro fills textInfo
        /// only when the mesh is generated, so it can be stale until ForceMeshUpdate or the next
        /// render.
        /// </summary>
        public TMP_TextInfo textInfo { get { Layout(); return m_textInfo; } }
        public float preferredWidth { get { Layout(); return unwrappedWidth + m_margin.x + m_margin.z; } }
        public float preferredHeight { get { Layout(); return layoutHeight + m_margin.y + m_margin.w; } }
        public float minWidth => 0f;
        public float minHeight => 0f;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public int layoutPriority => 0;
        /// <summary>
        /// These bounds are always centred on the origin in this stub. TextMesh Pro returns the
        /// mesh's bounds, whose centre follows the alignment and the pivot.
        /// </summary>
        public Bounds bounds { get { Layout(); return new Bounds(Vector3.zero, new Vector3(layoutWidth, layoutHeight, 0f)); } }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(StringBuilder sourceText) => text = sourceText?.ToString();
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0, 0, 0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1, 0);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);

        /// <summary>TextMesh Pro's number format: {i} and {i:n} (n decimals) or {i:0.00} (as many decimals as zeros).</summary>
        private static string Format(string format, float a0, float a1, float a2)
        {
            if (format == null) return "";
            var sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                int close = format[i] == '{' ? format.IndexOf('}', i) : -1;
                if (close < 0) { sb.Append(format[i]); continue; }
                string spec = format.Substring(i + 1, close - i - 1);
                string[] parts = spec.Split(':');
                if (!int.TryParse(parts[0], out int index) || index < 0 || index > 2) { sb.Append(format[i]); continue; }
                float v = index == 0 ? a0 : index == 1 ? a1 : a2;
                int decimals = 0;
                if (parts.Length > 1)
                {
                    int dot = parts[1].IndexOf('.');
                    decimals = dot >= 0 ? parts[1].Length - dot - 1 : int.TryParse(parts[1], out int d) ? d : 0;
                }
                sb.Append(v.ToString("F" + decimals, CultureInfo.InvariantCulture));
                i = close;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Both arguments are ignored here, and an inactive text is laid out and raises
        /// OnPreRenderText too. TextMesh Pro skips inactive objects unless ignoreActiveState is
        /// true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            dirty = true;
            pendingMeshes.Remove(this);
            Layout();
            OnPreRenderText?.Invoke(m_textInfo);
        }



        private static bool IsWide(char c) => c >= 0x2E80 && c <= 0xD7FF || c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFF60;

        /// <summary>Strips rich-text tags (a sprite tag is one character), wraps words at the rect's width, and fills textInfo.</summary>
        private float laidOutWidth = float.NaN;

        private void Layout()
        {
            float width = rectTransform != null ? rectTransform.rect.width - m_margin.x - m_margin.z : 0f;
            if (!dirty && width == laidOutWidth) return;
            dirty = false;
            laidOutWidth = width;
            var chars = new List<char>();
            string s = m_text ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                if (richText && s[i] == '<')
                {
                    int end = s.IndexOf('>', i);
                    if (end > i && s.IndexOf('<', i + 1, end - i - 1) < 0)
                    {
                        if (s.Substring(i + 1, end - i - 1).StartsWith("sprite", StringComparison.OrdinalIgnoreCase)) chars.Add('\uE000');
                        i = end;
                        continue;
                    }
                }
                chars.Add(s[i]);
            }

            float size = m_fontSize;
            float lineHeight = size * 1.2f + lineSpacing * size * 0.01f;
            bool wrap = wrapping && width > 0f;
            var info = m_textInfo;
            if (info.characterInfo.Length < chars.Count) info.characterInfo = new TMP_CharacterInfo[Mathf.Max(chars.Count, info.characterInfo.Length * 2)];
            var lines = new List<TMP_LineInfo>();
            float x = 0f, widest = 0f, unwrapped = 0f, unwrappedLine = 0f;
            int line = 0, lineStart = 0, lastSpace = -1, words = 0, spaces = 0;
            bool inWord = false;
            float Advance(char c) => (c == '\uE000' ? size : IsWide(c) ? size : size * 0.5f) + spacing * size * 0.01f;

            void EndLine(int lastIndex, float w)
            {
                lines.Add(new TMP_LineInfo { firstCharacterIndex = lineStart, lastCharacterIndex = lastIndex, characterCount = lastIndex - lineStart + 1, width = w });
                widest = Mathf.Max(widest, w);
                line++;
                lineStart = lastIndex + 1;
            }

            for (int i = 0; i < chars.Count; i++)
            {
                char c = chars[i];
                bool visible = !char.IsWhiteSpace(c) && !char.IsControl(c);
                info.characterInfo[i] = new TMP_CharacterInfo { character = c, index = i, lineNumber = line, isVisible = visible };
                if (c == ' ' || c == '\t') spaces++;
                if (visible && !inWord) words++;
                inWord = visible;
                if (c == '\n') { unwrapped = Mathf.Max(unwrapped, unwrappedLine); unwrappedLine = 0f; EndLine(i, x); x = 0f; lastSpace = -1; continue; }
                float adv = Advance(c);
                unwrappedLine += adv;
                if (wrap && visible && x + adv > width && i > lineStart)
                {
                    int breakAt = lastSpace >= lineStart ? lastSpace : i - 1;
                    float w = 0f;
                    for (int k = lineStart; k < breakAt; k++) w += Advance(chars[k]);
                    EndLine(breakAt, w);
                    x = 0f;
                    for (int k = lineStart; k <= i; k++) { x += Advance(chars[k]); var ci = info.characterInfo[k]; ci.lineNumber = line; info.characterInfo[k] = ci; }
                    continue;
                }
                if (c == ' ') lastSpace = i;
                x += adv;
            }
            unwrapped = Mathf.Max(unwrapped, unwrappedLine);
            if (chars.Count > lineStart || chars.Count == 0 || chars[chars.Count - 1] == '\n') EndLine(chars.Count - 1, x);
            if (chars.Count == 0) lines.Clear();

            info.characterCount = chars.Count;
            info.spaceCount = spaces;
            info.wordCount = words;
            info.lineCount = lines.Count;
            info.lineInfo = lines.Count > info.lineInfo.Length ? lines.ToArray() : CopyInto(info.lineInfo, lines);
            layoutWidth = widest;
            unwrappedWidth = unwrapped;
            layoutHeight = lines.Count * lineHeight;
        }

        private static TMP_LineInfo[] CopyInto(TMP_LineInfo[] target, List<TMP_LineInfo> lines)
        {
            for (int i = 0; i < lines.Count; i++) target[i] = lines[i];
            return target;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>The world-space text component; its renderer's sorting order is kept.</summary>
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }

    public class TMP_SubMeshUI : MaskableGraphic
    {
        public TMP_FontAsset fontAsset { get; set; }
    }
}

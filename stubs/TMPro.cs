// Stand-in for TextMesh Pro (TMPro, and UnityEngine.TextCore.LowLevel): text components, the input field and
// font assets, with only the members the plugin and the host example call. Nothing is rendered: a font asset
// reads the character map of a TrueType file, so a glyph is known to be there or missing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDFAA = 4165 }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 257, Center = 258, Right = 260 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }

    public class TMP_Text : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public FontStyles fontStyle;
        public bool richText = true, enableAutoSizing;
        public float fontSize, fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
    }
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Character
    {
        public uint unicode, glyphIndex;
    }

    public class TMP_FontAsset : UnityEngine.Object
    {
        byte[] m_file;
        int m_map = -1;
        public Material material = new Material();
        public AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic;
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();

        /// <summary>An asset for a TrueType file with a Unicode character map, else null.</summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding, UnityEngine.TextCore.LowLevel.GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            try
            {
                var asset = new TMP_FontAsset { m_file = File.ReadAllBytes(fontFilePath), name = Path.GetFileNameWithoutExtension(fontFilePath) };
                asset.m_map = asset.FindUnicodeMap();
                return asset.m_map < 0 ? null : asset;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or IndexOutOfRangeException) { return null; }
        }

        /// <summary>Adds each character the font has a glyph for; the others come back in missingCharacters.</summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures = false)
        {
            // TextMesh Pro rejects every character for a font asset whose atlas population mode is
            // Static, and it renders each added glyph into its atlas; this stub ignores the mode
            // and only records each glyph index in the lookup table.
            var missing = new StringBuilder();
            foreach (char c in characters)
            {
                uint glyph = Glyph(c);
                if (glyph == 0) missing.Append(c);
                else characterLookupTable[c] = new TMP_Character { unicode = c, glyphIndex = glyph };
            }
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }

        int U16(int at) => m_file[at] << 8 | m_file[at + 1];
        int U32(int at) => U16(at) << 16 | U16(at + 2);

        // The offset of the format 4 subtable of a Unicode (platform 0, or Windows 3/1) entry of the 'cmap' table.
        int FindUnicodeMap()
        {
            for (int i = 0; i < U16(4); i++)
            {
                int record = 12 + 16 * i;
                if (Encoding.ASCII.GetString(m_file, record, 4) != "cmap") continue;
                int cmap = U32(record + 8);
                for (int j = 0; j < U16(cmap + 2); j++)
                {
                    int entry = cmap + 4 + 8 * j, table = cmap + U32(entry + 4);
                    if ((U16(entry) == 0 || U16(entry) == 3 && U16(entry + 2) == 1) && U16(table) == 4) return table;
                }
            }
            return -1;
        }

        uint Glyph(char c)
        {
            int segments = U16(m_map + 6) / 2, ends = m_map + 14, starts = ends + 2 * segments + 2, deltas = starts + 2 * segments, ranges = deltas + 2 * segments;
            for (int i = 0; i < segments; i++)
            {
                if (c > U16(ends + 2 * i)) continue;
                int start = U16(starts + 2 * i), delta = U16(deltas + 2 * i), range = U16(ranges + 2 * i);
                if (c < start) return 0;
                int glyph = range == 0 ? c : U16(ranges + 2 * i + range + 2 * (c - start));
                return glyph == 0 ? 0 : (uint)((glyph + delta) & 0xFFFF);
            }
            return 0;
        }
    }

    public class TMP_InputField : InputFieldCore
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onSubmit = new SubmitEvent();
        public ContentType contentType;
        public InputType inputType;
        public TMP_Text textComponent;
        public int selectionStringAnchorPosition { get => anchor; set => anchor = value; }
        public int selectionStringFocusPosition { get => focus; set => focus = value; }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void ActivateInputField() => base.ActivateInputField();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnSelect(BaseEventData eventData) => base.OnSelect(eventData);
        public void ForceLabelUpdate() { if (textComponent) textComponent.text = Label(contentType == ContentType.Password || inputType == InputType.Password); }
    }
}

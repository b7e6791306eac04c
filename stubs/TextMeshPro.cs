// Stand-in for TextMeshPro (TMPro): font assets made from font files and a plain text layout computed
// from the text, with no glyph drawn. Each character advances half its font size, a full-width one
// (CJK, kana, full-width forms) its whole size; a line is the font size high; rich-text tags take no room.
// A font asset holds every character it is asked for: TMP adds it through TryAddCharacterInternal, the
// method that the plugin's prefix patches, unless the font's lookup table has it already.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace TMPro
{
    public enum AtlasPopulationMode { Dynamic }

    public class TMP_Character
    {
        public uint unicode;
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_MainTex = 1, ID_TextureWidth = 2, ID_TextureHeight = 3,
            ID_GradientScale = 4, ID_WeightNormal = 5, ID_WeightBold = 6;
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public AtlasPopulationMode atlasPopulationMode;
        public bool isMultiAtlasTexturesEnabled;
        public int atlasWidth, atlasHeight, atlasPadding;
        public float normalStyle = 0f, boldStyle = 0.75f;
        public readonly Dictionary<uint, TMP_Character> characterLookupTable = new Dictionary<uint, TMP_Character>();

        /// <summary>
        /// Null for a file that isn't a font (no SFNT or collection header), or a face index past a
        /// collection's faces; else an asset whose SDF material carries its atlas texture.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(string fontFilePath, int faceIndex, int samplingPointSize, int atlasPadding,
            GlyphRenderMode renderMode, int atlasWidth, int atlasHeight)
        {
            uint tag, faces = 1;
            using (var reader = new BinaryReader(File.OpenRead(fontFilePath)))
            {
                if (reader.BaseStream.Length < 12)
                    return null;
                tag = BigEndian(reader);
                if (tag == 0x74746366) // 'ttcf': version, then the face count
                {
                    BigEndian(reader);
                    faces = BigEndian(reader);
                }
            }
            // TrueType 1.0, 'OTTO', 'true' or a collection.
            if ((tag != 0x00010000 && tag != 0x4F54544F && tag != 0x74727565 && tag != 0x74746366) || faceIndex >= faces)
                return null;

            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = Path.GetFileNameWithoutExtension(fontFilePath);
            asset.atlasWidth = atlasWidth;
            asset.atlasHeight = atlasHeight;
            asset.atlasPadding = atlasPadding;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = asset.name + " Atlas Material" };
            asset.material.SetTexture(ShaderUtilities.ID_MainTex, new Texture2D(atlasWidth, atlasHeight));
            asset.material.SetFloat(ShaderUtilities.ID_TextureWidth, atlasWidth);
            asset.material.SetFloat(ShaderUtilities.ID_TextureHeight, atlasHeight);
            asset.material.SetFloat(ShaderUtilities.ID_GradientScale, atlasPadding + 1);
            asset.material.SetFloat(ShaderUtilities.ID_WeightNormal, asset.normalStyle);
            asset.material.SetFloat(ShaderUtilities.ID_WeightBold, asset.boldStyle);
            return asset;
        }

        private static uint BigEndian(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(4);
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }

        /// <summary>Adds the character to the lookup table. Not inlined, so that a Harmony prefix takes effect.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryAddCharacterInternal(uint unicode, out TMP_Character character)
        {
            character = new TMP_Character { unicode = unicode };
            characterLookupTable[unicode] = character;
            return true;
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public TMP_FontAsset fontAsset;
    }

    public class TMP_TextInfo
    {
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMax { get; set; } = 72f;
        public float fontSizeMin { get; set; } = 18f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public string text { get; set; }
        public Vector4 margin { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Bounds textBounds { get; private set; }
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>The laid-out size of the text at the current font size, wrapped within width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        /// <summary>Lays the text out in the rect less its margin, and finds the font of each character.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Rect rect = rectTransform != null ? rectTransform.rect : default(Rect);
            Vector2 size = Measure(text, rect.width - margin.x - margin.z);
            textBounds = new Bounds(new Vector3(rect.center.x, rect.center.y, 0f), new Vector3(size.x, size.y, 0f));

            string plain = Plain(text);
            var characters = new List<TMP_CharacterInfo>();
            for (int i = 0; i < plain.Length; i += char.IsSurrogatePair(plain, i) ? 2 : 1)
                characters.Add(new TMP_CharacterInfo { character = plain[i], fontAsset = FontOf((uint)char.ConvertToUtf32(plain, i)) });
            textInfo.characterInfo = characters.ToArray();
        }

        public override void SetAllDirty() => ForceMeshUpdate();

        /// <summary>The text's font, else the first of its fallbacks, that has or adds the character.</summary>
        private TMP_FontAsset FontOf(uint unicode)
        {
            if (font == null)
                return null;
            return new[] { font }.Concat(font.fallbackFontAssetTable)
                .FirstOrDefault(f => f != null && (f.characterLookupTable.ContainsKey(unicode) || f.TryAddCharacterInternal(unicode, out _)));
        }

        /// <summary>With wrapping and a width, a line breaks at its last space that fits, or anywhere where it has none.</summary>
        private Vector2 Measure(string s, float width)
        {
            var lines = new List<float>();
            float line = 0f, beforeSpace = 0f;
            bool space = false;
            foreach (char c in Plain(s))
            {
                if (c == '\n')
                {
                    lines.Add(line);
                    line = 0f;
                    space = false;
                    continue;
                }
                float advance = char.IsLowSurrogate(c) ? 0f : IsFullWidth(c) ? fontSize : fontSize * 0.5f;
                if (enableWordWrapping && width > 0f && line > 0f && line + advance > width)
                {
                    if (c == ' ')
                    {
                        lines.Add(line);
                        line = 0f;
                        space = false;
                        continue;
                    }
                    lines.Add(space ? beforeSpace : line);
                    line = space ? line - beforeSpace - fontSize * 0.5f : 0f;
                    space = false;
                }
                if (c == ' ')
                {
                    space = true;
                    beforeSpace = line;
                }
                line += advance;
            }
            if (line > 0f || lines.Count > 0)
                lines.Add(line);
            return lines.Count == 0 ? new Vector2(0f, 0f) : new Vector2(lines.Max(), lines.Count * fontSize);
        }

        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "");

        private static bool IsFullWidth(char c)
            => (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF01 && c <= 0xFF60)
               || (c >= 0xFFE0 && c <= 0xFFE6) || char.IsHighSurrogate(c);
    }

    public class TextMeshProUGUI : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable() => base.OnEnable();
    }

    public class TextMeshPro : TMP_Text
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnEnable() => base.OnEnable();
    }
}

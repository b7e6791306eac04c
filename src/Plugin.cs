/*
 * Replaces the font of TextMeshPro texts with a TMP font asset built at runtime from a font file
 * picked in the config, and rescales text sizes by a configured factor. Awake scans font folders
 * into fontEntries, binds the config (the scanned names become the Font entry's allowed values),
 * installs Harmony patches and builds the selected font. Texts enter through ApplyFontToText,
 * which records each text's original font, material and size by instance ID so they can later be
 * restored or rescaled; OnSceneLoaded feeds it every text in loaded scenes. Update then polls the
 * config, rebuilding or re-applying when the font, character filter or scale changes, and every
 * 0.1 s rechecks wrapping and sizes of texts whose content changed. Fixed-size texts are sized
 * through ComputeTargetSize and FitAvoidOverlap, while auto-sized texts get their min and max
 * limits scaled instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace REPO_FontChanger
{
    /// <summary>
    /// The plugin GUID is the same string used as the Harmony ID in Awake.
    /// </summary>
    [BepInPlugin("jp.repofontchanger.plugin", "REPO Font Changer", "1.3.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and reset to null in OnDestroy.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Created in Awake before PatchTMPText runs, and used to remove every patch in OnDestroy.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Bound in Awake; Update polls selectedFontName, fontSizeScale and the five character
        /// flags each frame, while the other entries are read where they are used.
        /// </summary>
        private ConfigEntry<string> selectedFontName;
        private ConfigEntry<float> fontSizeScale;
        private ConfigEntry<bool> includeSystemFonts;
        private ConfigEntry<bool> preventWordBreak;
        private ConfigEntry<bool> fitToBox;
        private ConfigEntry<string> keepSizeObjects;
        private ConfigEntry<bool> debugLogTexts;
        private ConfigEntry<bool> useForKanji;
        private ConfigEntry<bool> useForKana;
        private ConfigEntry<bool> useForAlphabet;
        private ConfigEntry<bool> useForNumbers;
        private ConfigEntry<bool> useForSymbols;

        /// <summary>
        /// Sentinel for "use the game's fonts"; AddFontFile skips any font whose display name
        /// equals it, so a real font can never be mistaken for it.
        /// </summary>
        private const string NoneFontName = "None";
        private string customFontDir;
        /// <summary>
        /// Text content at the moment its size was last evaluated, keyed by instance ID;
        /// UpdateTextLayout resizes a text only when its current text differs from this entry or
        /// when the entry is missing.
        /// </summary>
        private readonly Dictionary<int, string> lastLayoutText = new Dictionary<int, string>();
        /// <summary>
        /// Holds an entry only for texts whose wrapping this code turned off, so the presence of a
        /// key means "restore this later".
        /// </summary>
        private readonly Dictionary<int, bool> originalWrap = new Dictionary<int, bool>();
        /// <summary>
        /// Starts at 0, so the first Update runs a layout pass at once.
        /// </summary>
        private float nextWrapCheckTime = 0f;

        /// <summary>
        /// One selectable font face: the file to load and which face inside it, where FaceIndex is
        /// the position of that face in the list returned for the file.
        /// </summary>
        private class FontFileEntry
        {
            public string FilePath;
            public int FaceIndex;
            public string DisplayName;
        }
        /// <summary>
        /// Compared in Update against the config; lastAppliedFontSize becomes real during Awake,
        /// because CreateSelectedFont runs ApplyFontToCachedTexts, which records it.
        /// </summary>
        private string lastAppliedFontName = null;
        private float lastAppliedFontSize = -1f;
        /// <summary>
        /// Keyed by display name with ordinal comparison; the first file to claim a name keeps it.
        /// </summary>
        private readonly Dictionary<string, FontFileEntry> fontEntries =
            new Dictionary<string, FontFileEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Original font per text instance ID, written once on first sight and used to restore the
        /// text when no font is selected.
        /// </summary>
        private readonly Dictionary<int, TMP_FontAsset> originalFonts = new Dictionary<int, TMP_FontAsset>();
        private readonly Dictionary<int, Material> originalMaterials = new Dictionary<int, Material>();
        private readonly Dictionary<int, float> originalFontSizes = new Dictionary<int, float>();
        /// <summary>
        /// Every text seen so far; entries whose Unity object has been destroyed are pruned in
        /// ApplyFontToCachedTexts.
        /// </summary>
        private readonly Dictionary<int, TMP_Text> cachedTexts = new Dictionary<int, TMP_Text>();
        /// <summary>
        /// Keyed by font ID in the high 32 bits combined with material ID in the low 32 bits, so
        /// each (font, material) pair gets its own converted material.
        /// </summary>
        private readonly Dictionary<long, Material> convertedMaterials = new Dictionary<long, Material>();
        /// <summary>
        /// One runtime font asset per original game font, keyed by the original's instance ID; key
        /// 0 holds the probe variant built without an original.
        /// </summary>
        private readonly Dictionary<int, TMP_FontAsset> fontVariants = new Dictionary<int, TMP_FontAsset>();
        /// <summary>
        /// Instance IDs of every font asset created here; IsOurFont checks this set.
        /// </summary>
        private readonly HashSet<int> ourFontIds = new HashSet<int>();
        private string lastCharFilterKey = "";
        /// <summary>
        /// Null means the game's fonts are used; FontActive reads this.
        /// </summary>
        private FontFileEntry selectedEntry;

        /// <summary>
        /// Matches rich-text tags with a plain number value, such as &lt;pos=120&gt; or
        /// &lt;size=36px&gt;, but not a percentage such as &lt;size=150%&gt;, since only an
        /// optional "px" may precede the closing bracket.
        /// </summary>
        private static readonly Regex AbsoluteLayoutTag = new Regex(
            @"<\s*(pos|space|voffset|indent|line-indent|line-height|margin|margin-left|margin-right|mspace|cspace|size)\s*=\s*[+-]?\d+(\.\d+)?\s*(px)?\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A text's bounds at its original size in the space of its group transform; Group holds
        /// the group's instance ID so rectangles from another group are ignored.
        /// </summary>
        private struct ReservedRect
        {
            public int Group;
            public Rect Rect;
        }

        private readonly Dictionary<int, ReservedRect> originalRects = new Dictionary<int, ReservedRect>();

        // 動き回るサイズだとレイアウト組み直しで文字がチラつくので、
        // 短時間に適用する回数に上限を設けて打ち止めにする
        private const int MaxFitsPerPass = 40;

        /// <summary>
        /// Each set makes its log line appear once per text ID.
        /// </summary>
        private readonly HashSet<int> loggedFixedLayout = new HashSet<int>();
        private readonly HashSet<int> loggedDebug = new HashSet<int>();

        /// <summary>
        /// Last config string parsed; starting as null forces a parse on the first call.
        /// </summary>
        private string keepSizeSource = null;
        private string[] keepSizeNames = new string[0];

        /// <summary>
        /// Auto-size limits as first seen; they are stored and read as a pair.
        /// </summary>
        private readonly Dictionary<int, float> originalSizeMax = new Dictionary<int, float>();
        private readonly Dictionary<int, float> originalSizeMin = new Dictionary<int, float>();
        /// <summary>
        /// Composite test result per text ID, computed once and reused until the text is pruned.
        /// </summary>
        private readonly Dictionary<int, bool> compositeCache = new Dictionary<int, bool>();

        private void Awake()
        {
            Instance = this;
            Logger.LogInfo("REPO Font Changer v1.3.0 loading...");
            // AcceptableValueRange keeps the scale between 0.3 and 1.5.
            fontSizeScale = Config.Bind(
                "Font Settings",
                "Font Size",
                1f,
                new ConfigDescription(
                    "ゲーム内の文字サイズ倍率",
                    new AcceptableValueRange<float>(0.3f, 1.5f)
                )
            );
            includeSystemFonts = Config.Bind(
                "Font Settings",
                "Include System Fonts",
                false,
                "Windowsの全フォント（C:\\Windows\\Fonts）も一覧に入れます。数が多くなるので通常はオフ推奨です。変更後はゲームの再起動が必要です。"
            );
            preventWordBreak = Config.Bind(
                "Font Settings",
                "Prevent Word Break",
                true,
                "値段などスペースの無い短い文字が、枠に入りきらず途中で改行されるのを防ぎます。"
            );
            fitToBox = Config.Bind(
                "Font Settings",
                "Fit Text To Box",
                true,
                "文字を大きくしたとき、元の枠からはみ出す分だけ小さくして、隣の文字と重ならないようにします。"
            );
            useForKanji = Config.Bind("Font Characters", "Kanji", true, "漢字を選んだフォントで表示します。オフにすると元のゲームフォントのままになります。");
            useForKana = Config.Bind("Font Characters", "Hiragana Katakana", true, "ひらがな・カタカナ（長音「ー」、半角カナを含む）を選んだフォントで表示します。オフにすると元のゲームフォントのままになります。");
            useForAlphabet = Config.Bind("Font Characters", "Alphabet", true, "アルファベット（全角を含む）を選んだフォントで表示します。オフにすると元のゲームフォントのままになります。");
            useForNumbers = Config.Bind("Font Characters", "Numbers", true, "数字（全角を含む）を選んだフォントで表示します。オフにすると元のゲームフォントのままになります。");
            useForSymbols = Config.Bind("Font Characters", "Symbols", true, "記号（$ / ! ？ 、など、上のどれにも入らない文字）を選んだフォントで表示します。オフにすると元のゲームフォントのままになります。");
            keepSizeObjects = Config.Bind(
                "Advanced",
                "Keep Size Objects",
                "",
                "文字サイズを変えないオブジェクト名（カンマ区切り、部分一致）。例: Health,Energy"
            );
            debugLogTexts = Config.Bind(
                "Advanced",
                "Debug Log Texts",
                false,
                "オンにすると、文字のオブジェクト名と中身をログ（LogOutput.log）に出します。Keep Size Objectsに書く名前を調べる用です。"
            );
            // Fonts must be scanned before the Font entry is bound, because its
            // AcceptableValueList is built from the scan; since scanning happens only here, fonts
            // added later appear only after a restart.
            ScanFonts(includeSystemFonts.Value);
            // "None" always comes first, followed by the display names sorted case-insensitively.
            var values = new List<string> { NoneFontName };
            values.AddRange(fontEntries.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));

            selectedFontName = Config.Bind(
                "Font Settings",
                "Font",
                NoneFontName,
                new ConfigDescription(
                    "使用するフォント。Noneの場合はゲーム標準フォントです。",
                    new AcceptableValueList<string>(values.ToArray())
                )
            );

            Logger.LogInfo("Font folder: " + customFontDir);
            Logger.LogInfo("Available fonts: " + fontEntries.Count);
            foreach (var v in fontEntries.Values.OrderBy(v => v.DisplayName))
            {
                Logger.LogInfo("[Font] " + v.DisplayName + " <= " + v.FilePath + " #" + v.FaceIndex);
            }
            harmony = new Harmony("jp.repofontchanger.plugin");
            PatchTMPText();
            // Unsubscribed in OnDestroy.
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Runs last, when the config, patches and font list are all ready.
            CreateSelectedFont(selectedFontName.Value);

            Logger.LogInfo("REPO Font Changer v1.3.0 loaded!");
        }

        private bool FontActive { get { return selectedEntry != null; } }

        /// <summary>
        /// Rebuilds the font state for a name. The old variants and materials are collected before
        /// the caches are cleared, and destroyed only after ApplyFontToCachedTexts has moved every
        /// cached text onto the new assets or back to its originals, so no live text is left
        /// pointing at a destroyed asset.
        /// </summary>
        private void CreateSelectedFont(string fontName)
        {
            lastAppliedFontName = fontName;
            // Recording the filter key here keeps Update from triggering another rebuild for the
            // same settings.
            lastCharFilterKey = GetCharFilterKey();

            var oldVariants = fontVariants.Values.ToList();
            var oldMaterials = convertedMaterials.Values.ToList();

            fontVariants.Clear();
            convertedMaterials.Clear();
            // Assets from the previous font no longer count as ours once this set is cleared.
            ourFontIds.Clear();
            selectedEntry = null;

            if (fontName != NoneFontName)
            {
                FontFileEntry entry;
                if (fontEntries.TryGetValue(fontName, out entry))
                {
                    selectedEntry = entry;
                    // 読み込めたか確かめる（壊れているフォントは外して元のフォントに戻す）
                    if (GetVariant(null) == null)
                    {
                        // The probe variant failed to build, so FontActive becomes false and
                        // ApplyFontToCachedTexts restores the originals.
                        selectedEntry = null;
                        Logger.LogWarning("Could not load font. Using original font: " + fontName);
                    }
                }
                else
                {
                    Logger.LogWarning("Font not found in list: " + fontName);
                }
            }

            ApplyFontToCachedTexts();

            foreach (var material in oldMaterials)
            {
                if (material != null)
                    Destroy(material);
            }

            foreach (var variant in oldVariants)
            {
                if (variant != null)
                    Destroy(variant);
            }

            Logger.LogInfo(FontActive
                ? "Font loaded: " + fontName + " (" + DescribeCharFilter() + ")"
                : "Using original game font.");
        }

        /// <summary>
        /// Returns the runtime asset that stands in for one original font, or null when no font is
        /// selected or loading fails. A cached variant is reused unless Unity has destroyed it;
        /// otherwise a new asset is built from the selected file and cached under the original's
        /// ID, 0 for null.
        /// </summary>
        private TMP_FontAsset GetVariant(TMP_FontAsset originalFont)
        {
            if (selectedEntry == null)
                return null;

            int key = originalFont != null ? originalFont.GetInstanceID() : 0;
            TMP_FontAsset variant;

            if (fontVariants.TryGetValue(key, out variant) && variant != null)
                return variant;

            variant = TryCreateFont(selectedEntry);

            if (variant == null)
                return null;

            if (originalFont != null)
            {
                variant.name = "REPOFontChanger_" + selectedEntry.DisplayName + "_" + originalFont.name;

                // With the original as a fallback, characters the new asset does not supply can
                // still be drawn from the game's font through TMP's fallback lookup.
                variant.fallbackFontAssetTable.Add(originalFont);
            }

            fontVariants[key] = variant;
            ourFontIds.Add(variant.GetInstanceID());

            return variant;
        }

        /// <summary>
        /// Builds a TMP font asset straight from the font file, with sampling size 90, padding 9,
        /// SDF anti-aliased rendering and a 2048×2048 atlas. Dynamic population adds glyphs as they
        /// are requested, and multi-atlas lets it grow extra textures once the first one fills. A
        /// null result or any exception is logged and turned into null.
        /// </summary>
        private TMP_FontAsset TryCreateFont(FontFileEntry entry)
        {
            try
            {
                TMP_FontAsset variant = TMP_FontAsset.CreateFontAsset(
                    entry.FilePath,
                    entry.FaceIndex,
                    90,
                    9,
                    GlyphRenderMode.SDFAA,
                    2048,
                    2048
                );

                if (variant == null)
                {
                    Logger.LogError("TMP Font creation returned NULL: " + entry.FilePath);
                    return null;
                }

                variant.name = "REPOFontChanger_" + entry.DisplayName;

                variant.atlasPopulationMode = AtlasPopulationMode.Dynamic;

                variant.isMultiAtlasTexturesEnabled = true;

                // GetVariant adds to this list, so it has to exist.
                if (variant.fallbackFontAssetTable == null)
                    variant.fallbackFontAssetTable = new List<TMP_FontAsset>();

                Logger.LogInfo("TMP Font created: " + variant.name);

                return variant;
            }
            catch (Exception exception)
            {
                Logger.LogError("Font loading failed: " + exception);
                return null;
            }
        }
        /// <summary>
        /// Five 0/1 flags in the order kanji, kana, alphabet, numbers, symbols; with everything on
        /// except numbers the key is "11101".
        /// </summary>
        private string GetCharFilterKey()
        {
            return (useForKanji.Value ? "1" : "0") +
                   (useForKana.Value ? "1" : "0") +
                   (useForAlphabet.Value ? "1" : "0") +
                   (useForNumbers.Value ? "1" : "0") +
                   (useForSymbols.Value ? "1" : "0");
        }

        private string DescribeCharFilter()
        {
            return "漢字:" + (useForKanji.Value ? "ON" : "OFF") +
                   " かな:" + (useForKana.Value ? "ON" : "OFF") +
                   " 英字:" + (useForAlphabet.Value ? "ON" : "OFF") +
                   " 数字:" + (useForNumbers.Value ? "ON" : "OFF") +
                   " 記号:" + (useForSymbols.Value ? "ON" : "OFF");
        }

        internal bool IsOurFont(TMP_FontAsset font)
        {
            return font != null && ourFontIds.Contains(font.GetInstanceID());
        }

        /// <summary>
        /// Maps a code point to the flag for its kind; spaces are always allowed, and anything
        /// unclassified follows the Symbols flag.
        /// </summary>
        internal bool IsCharAllowed(uint c)
        {
            switch (GetCharKind(c))
            {
                case CharKind.Kanji: return useForKanji.Value;
                case CharKind.Kana: return useForKana.Value;
                case CharKind.Alphabet: return useForAlphabet.Value;
                case CharKind.Number: return useForNumbers.Value;
                case CharKind.Space: return true;
                default: return useForSymbols.Value;
            }
        }

        private enum CharKind { Kanji, Kana, Alphabet, Number, Space, Other }

        /// <summary>
        /// Ranges are tested in order and the first match wins. Numbers include fullwidth digits;
        /// Alphabet covers ASCII letters, fullwidth Latin and accented Latin up to U+024F, except ×
        /// (0xD7) and ÷ (0xF7). Kana covers hiragana, katakana including the prolonged mark, the
        /// phonetic extensions and halfwidth katakana; Kanji covers the CJK blocks, including
        /// supplementary planes up to U+3134F, plus 々, 〆 and 〇. For example, U+FF21 'Ａ' is
        /// Alphabet, while U+3002 '。' matches nothing and is Other.
        /// </summary>
        private static CharKind GetCharKind(uint c)
        {
            if ((c >= '0' && c <= '9') || (c >= 0xFF10 && c <= 0xFF19))
                return CharKind.Number;
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                || (c >= 0xFF21 && c <= 0xFF3A) || (c >= 0xFF41 && c <= 0xFF5A)
                || (c >= 0xC0 && c <= 0x24F && c != 0xD7 && c != 0xF7))
                return CharKind.Alphabet;
            if ((c >= 0x3041 && c <= 0x309F) || (c >= 0x30A0 && c <= 0x30FF)
                || (c >= 0x31F0 && c <= 0x31FF) || (c >= 0xFF66 && c <= 0xFF9F))
                return CharKind.Kana;
            if ((c >= 0x4E00 && c <= 0x9FFF) || (c >= 0x3400 && c <= 0x4DBF)
                || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0x20000 && c <= 0x3134F)
                || c == 0x3005 || c == 0x3006 || c == 0x3007)
                return CharKind.Kanji;
            if (c == ' ' || c == 0x3000 || c == '\t' || c == 0xA0)
                return CharKind.Space;
            return CharKind.Other;
        }

        /// <summary>
        /// Copies the text's original material, keeping its shader and settings, and then swaps in
        /// the new font's atlas texture and the values that depend on the atlas. When either
        /// material is missing, the font's own material is used. Results are cached per (font,
        /// material) pair.
        /// </summary>
        private Material GetConvertedMaterial(Material original, TMP_FontAsset font)
        {
            if (font == null)
                return null;

            Material fontMaterial = font.material;

            if (original == null || fontMaterial == null)
                return fontMaterial;

            // The uint cast keeps a negative material ID from sign-extending over the font bits:
            // font 5 with material -3 gives (5 << 32) ^ 0xFFFFFFFD.
            long key = ((long)font.GetInstanceID() << 32) ^ (uint)original.GetInstanceID();
            Material converted;

            if (convertedMaterials.TryGetValue(key, out converted) && converted != null)
                return converted;

            try
            {
                converted = new Material(original);
                converted.name = original.name + " (REPOFontChanger)";

                Texture texture = fontMaterial.GetTexture(ShaderUtilities.ID_MainTex);
                converted.SetTexture(ShaderUtilities.ID_MainTex, texture);

                if (converted.HasProperty(ShaderUtilities.ID_TextureWidth))
                    converted.SetFloat(ShaderUtilities.ID_TextureWidth, font.atlasWidth);

                if (converted.HasProperty(ShaderUtilities.ID_TextureHeight))
                    converted.SetFloat(ShaderUtilities.ID_TextureHeight, font.atlasHeight);

                if (converted.HasProperty(ShaderUtilities.ID_GradientScale))
                    converted.SetFloat(ShaderUtilities.ID_GradientScale, font.atlasPadding + 1);

                if (converted.HasProperty(ShaderUtilities.ID_WeightNormal))
                    converted.SetFloat(ShaderUtilities.ID_WeightNormal, font.normalStyle);

                if (converted.HasProperty(ShaderUtilities.ID_WeightBold))
                    converted.SetFloat(ShaderUtilities.ID_WeightBold, font.boldStyle);
            }
            catch
            {
                // If the copy fails, the font's own material is cached instead, so the copy is not
                // retried for this pair.
                converted = fontMaterial;
            }

            convertedMaterials[key] = converted;

            return converted;
        }
        /// <summary>
        /// Entry point for a single text. Its originals are recorded only on first sight, then it
        /// is registered in cachedTexts and the current font and size are applied. Exceptions
        /// become warnings, so one bad text does not stop its caller.
        /// </summary>
        internal void ApplyFontToText(TMP_Text text)
        {
            if (text == null)
                return;

            try
            {
                int id = text.GetInstanceID();

                if (!originalFonts.ContainsKey(id))
                {
                    // A copy the game makes of a text already in our variant arrives carrying what
                    // we set on it. It takes the originals of the text it was copied from, the one
                    // showing the same font, material, size, size limit and wrapping.
                    int source = IsOurFont(text.font) ? cachedTexts.FirstOrDefault(p => p.Value != null && p.Value.font == text.font
                        && p.Value.fontSharedMaterial == text.fontSharedMaterial && p.Value.fontSize == text.fontSize
                        && p.Value.fontSizeMax == text.fontSizeMax && p.Value.enableWordWrapping == text.enableWordWrapping).Key : 0;
                    // When no recorded text matches, copy is false and the text's current font,
                    // material and size become its originals.
                    bool copy = originalFonts.ContainsKey(source);
                    originalFonts[id] = copy ? originalFonts[source] : text.font;
                    originalMaterials[id] = copy ? originalMaterials[source] : text.fontSharedMaterial;
                    originalFontSizes[id] = copy ? originalFontSizes[source] : text.fontSize;
                    if (copy && originalWrap.ContainsKey(source))
                        originalWrap[id] = originalWrap[source];
                    if (copy && originalSizeMax.ContainsKey(source))
                    {
                        originalSizeMax[id] = originalSizeMax[source];
                        originalSizeMin[id] = originalSizeMin[source];
                    }
                }

                // Overwritten on every call, so the newest reference for an ID is kept.
                cachedTexts[id] = text;

                ApplyFontToSingleText(text, id);
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Text update failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Switches one text to the variant for its original font, or back to its original font and
        /// material when no font is active or the variant could not be built. Properties are
        /// assigned only when they differ, and then the size is applied in the light (non-full)
        /// mode.
        /// </summary>
        private void ApplyFontToSingleText(TMP_Text text, int id)
        {
            if (text == null)
                return;

            TMP_FontAsset originalFont;
            Material originalMaterial;

            originalFonts.TryGetValue(id, out originalFont);
            originalMaterials.TryGetValue(id, out originalMaterial);

            TMP_FontAsset targetFont = FontActive ? GetVariant(originalFont) : null;

            if (targetFont != null)
            {
                if (text.font != targetFont)
                    text.font = targetFont;

                Material converted = GetConvertedMaterial(originalMaterial, targetFont);

                if (converted != null && text.fontSharedMaterial != converted)
                    text.fontSharedMaterial = converted;
            }
            else
            {
                if (originalFont != null && text.font != originalFont)
                    text.font = originalFont;

                if (originalMaterial != null && text.fontSharedMaterial != originalMaterial)
                    text.fontSharedMaterial = originalMaterial;
            }

            ApplySize(text, id, false);

            text.SetAllDirty();
        }

        /// <summary>
        /// Re-applies font and size to every cached text. Destroyed texts, which compare equal to
        /// null, are gathered first and removed from every per-text map after the loop, because
        /// removing from a Dictionary while enumerating it throws.
        /// </summary>
        private void ApplyFontToCachedTexts()
        {
            var missing = new List<int>();

            foreach (var pair in cachedTexts)
            {
                if (pair.Value == null)
                {
                    missing.Add(pair.Key);
                    continue;
                }
                try
                {
                    ApplyFontToSingleText(pair.Value, pair.Key);
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Cached text update failed: " + exception.Message);
                }
            }

            foreach (var k in missing)
            {
                cachedTexts.Remove(k);
                originalFonts.Remove(k);
                originalMaterials.Remove(k);
                originalFontSizes.Remove(k);
                originalWrap.Remove(k);
                lastLayoutText.Remove(k);
                originalRects.Remove(k);
                originalSizeMax.Remove(k);
                originalSizeMin.Remove(k);
                compositeCache.Remove(k);
            }
            // Recording the scale here is what stops Update from re-applying it again on the next
            // frame.
            lastAppliedFontSize = fontSizeScale.Value;
        }

        /// <summary>
        /// A change of font name or character filter rebuilds everything, and the rebuild also
        /// reapplies sizes; a change of scale alone only reapplies. Approximately avoids
        /// re-applying because of float noise.
        /// </summary>
        private void Update()
        {
            if (selectedFontName.Value != lastAppliedFontName ||
                GetCharFilterKey() != lastCharFilterKey)
            {
                CreateSelectedFont(selectedFontName.Value);
            }
            else if (!Mathf.Approximately(fontSizeScale.Value, lastAppliedFontSize))
            {
                ApplyFontToCachedTexts();
            }

            if (Time.unscaledTime >= nextWrapCheckTime)
            {
                // Unscaled time keeps the 0.1 s layout pass running while the game's time scale is
                // zero.
                nextWrapCheckTime = Time.unscaledTime + 0.1f;
                UpdateTextLayout();
            }
        }

        // 文字ごとのサイズ調整（スクロールテキストなど一部の文字だけ大きく変えたくない場合）

        private bool IsKeepSizeObject(Transform t)
        {
            // The comma list is reparsed only when the config string changes, so " Health,
            // ,Energy" becomes ["Health", "Energy"].
            if (keepSizeSource != keepSizeObjects.Value)
            {
                keepSizeSource = keepSizeObjects.Value;
                keepSizeNames = (keepSizeSource ?? "")
                    .Split(',')
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0)
                    .ToArray();
            }
            if (keepSizeNames.Length == 0)
                return false;

            // Checks the object and up to three ancestors for a case-insensitive substring, so
            // "Health" matches a parent named "PlayerHealthBar".
            for (int i = 0; t != null && i < 4; i++, t = t.parent)
            {
                foreach (string name in keepSizeNames)
                {
                    if (t.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            return false;
        }

        // 複数の文字を1つのUIに並べているかを調べる
        private bool IsCompositeText(TMP_Text text, int id)
        {
            // Computed once per ID, so later changes to the hierarchy are not seen.
            bool cached;
            if (compositeCache.TryGetValue(id, out cached))
                return cached;

            bool composite = false;
            Transform tr = text.transform;

            // 親に文字があれば、並べて配置された一部
            if (tr.parent != null && tr.parent.GetComponent<TMP_Text>() != null)
                composite = true;

            // 子に文字があれば、複数の文字をまとめたUI
            if (!composite)
            {
                for (int i = 0; i < tr.childCount; i++)
                {
                    if (tr.GetChild(i).GetComponent<TMP_Text>() != null)
                    {
                        composite = true;
                        break;
                    }
                }
            }
            compositeCache[id] = composite;
            return composite;
        }

        /// <summary>
        /// Builds a name path of at most four levels, such as "Canvas/HUD/Panel/Label", for debug
        /// logging.
        /// </summary>
        private static string GetPath(Transform t)
        {
            string s = t.name;
            for (int i = 0; i < 3 && t.parent != null; i++)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }

        /// <summary>
        /// Sizes one text from its recorded original size; a text with no recorded size is left
        /// alone. full is false when called right after a font is applied and true from the
        /// periodic layout pass, which is the only path that logs and runs the overlap fitting for
        /// enlarged texts.
        /// </summary>
        private void ApplySize(TMP_Text text, int id, bool full)
        {
            float originalSize;
            if (!originalFontSizes.TryGetValue(id, out originalSize))
                return;

            if (full && debugLogTexts.Value && !string.IsNullOrEmpty(text.text) && loggedDebug.Add(id))
            {
                Logger.LogInfo("[Text] " + GetPath(text.transform)
                    + " | size " + originalSize + " -> " + text.fontSize
                    + " | " + text.text.Replace("\n", "\\n"));
            }

            // AutoSizing=ONは、はみ出さないよう自力で大きさを決める機構なので
            // 自動サイズ調整の上限・下限の値を、文字の大きさに合わせて変える方式にする
            // （fontSizeを直接触ると上限・下限でかき消されてしまうため）
            if (text.enableAutoSizing)
            {
                // The limits are captured the first time the text is seen auto-sizing, and the
                // stored values, not the current ones, are scaled, so repeated calls do not
                // compound.
                if (!originalSizeMax.ContainsKey(id))
                {
                    originalSizeMax[id] = text.fontSizeMax;
                    originalSizeMin[id] = text.fontSizeMin;
                }
                // Keep Size Objects, and grouped auto-sized texts when enlarging with fitting on,
                // keep their original limits. Otherwise both limits scale, e.g. max 36 at ×1.2 → 43.2.
                float autoScale = (fontSizeScale.Value > 1.0f && fitToBox.Value && IsCompositeText(text, id))
                    || IsKeepSizeObject(text.transform) ? 1.0f : fontSizeScale.Value;
                float autoMax = originalSizeMax[id] * autoScale;
                float autoMin = originalSizeMin[id] * autoScale;
                if (!Mathf.Approximately(text.fontSizeMax, autoMax))
                    text.fontSizeMax = autoMax;
                if (!Mathf.Approximately(text.fontSizeMin, autoMin))
                    text.fontSizeMin = autoMin;

                // Recording the text keeps the layout pass from resizing this text again until its
                // content changes.
                lastLayoutText[id] = text.text ?? "";
            }
            else
            {
                // スクロールに追いつけない間は、大きさを計算し直さず、
                // 一度決めた大きさをそのまま使う（大きさの再計算が表示速度に響くのを防ぐ）
                float targetSize;
                if (!full && fitToBox.Value && fontSizeScale.Value > 1.0f)
                {
                    // The text goes back to its original size and its entry is removed, so the
                    // next layout pass sees a difference and computes the fitted size in full
                    // mode.
                    targetSize = originalSize;
                    lastLayoutText.Remove(id);
                }
                else
                {
                    targetSize = ComputeTargetSize(text, originalSize);
                    if (fitToBox.Value)
                        targetSize = FitAvoidOverlap(text, id, originalSize, targetSize);
                    lastLayoutText[id] = text.text ?? "";
                }
                // Assigning only on a real change avoids needless relayout.
                if (!Mathf.Approximately(text.fontSize, targetSize))
                    text.fontSize = targetSize;
                if (full)
                    text.SetAllDirty();
            }
        }

        // 複数文字のグループ（オブジェクト1つに見える並び）を見分ける目印。
        // スクロールUIでは、並んで見えるオブジェクトが別々のRectの上にいることがあるため
        private static Transform GetGroupTransform(TMP_Text text)
        {
            // UGUI texts on a canvas are grouped by the root canvas, and any other text by its
            // parent.
            var tmp = text as TextMeshProUGUI;
            if (tmp != null && tmp.canvas != null) return tmp.canvas.rootCanvas.transform;
            return text.transform.parent;
        }

        // 文字をグループの座標で囲む四角（見えている範囲のworld座標から出す）
        private static bool TryGetBounds(TMP_Text t, Transform space, out Rect rect)
        {
            // Maps the four corners of the text's local bounds into world space and then into the
            // group's space, taking the min and max so rotation or scaling still yields an
            // axis-aligned rectangle. Empty bounds, as for text with nothing visible, return
            // false.
            rect = default(Rect);
            Bounds b = t.textBounds;
            if (b.size.x <= 0f || b.size.y <= 0f) return false;
            var corners = new Vector3[]
            {
                new Vector3(b.min.x, b.min.y, 0f),
                new Vector3(b.min.x, b.max.y, 0f),
                new Vector3(b.max.x, b.min.y, 0f),
                new Vector3(b.max.x, b.max.y, 0f),
            };
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector3 c in corners)
            {
                Vector3 p = space.InverseTransformPoint(t.transform.TransformPoint(c));
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y);
            }
            rect = Rect.MinMaxRect(minX, minY, maxX, maxY);
            return true;
        }

        private static bool OverlapsAny(Rect r, List<Rect> others)
        {
            foreach (Rect o in others)
                if (r.Overlaps(o)) return true;
            return false;
        }

        // 大きくしたとき、他の文字と重なるなら、重ならない大きさに下げる
        // 枠は初期配置（元の大きさ）のもの。縮めた枠を基準にすると、縮めるたびに枠が小さくなって重なりが消え、元に戻ってしまう
        private float FitAvoidOverlap(TMP_Text text, int id, float originalSize, float size)
        {
            // With no text or no group there is nothing to compare, so the requested size stands.
            if (string.IsNullOrEmpty(text.text))
                return size;
            Transform group = GetGroupTransform(text);
            if (group == null)
                return size;
            int groupId = group.GetInstanceID();
            // The trial sizes set below are undone in the finally block, so this method only
            // measures and the caller decides the final size.
            float keep = text.fontSize;
            try
            {
                // 自分の初期配置の枠（元の大きさで測る。fontSizeは最後に元へ戻す）
                text.fontSize = originalSize;
                // Forcing a mesh update makes textBounds reflect the trial size before it is read.
                text.ForceMeshUpdate(false, false);
                Rect mine;
                if (!TryGetBounds(text, group, out mine))
                    return size;
                // Recorded on every call, even when the text is not enlarged, so other texts can
                // measure against this text's footprint at its original size.
                originalRects[id] = new ReservedRect { Group = groupId, Rect = mine };

                if (size <= originalSize + 0.01f)
                    return size;

                // 他の文字は、その初期配置（同じ配下にある文字だけ）
                var others = new List<Rect>();
                foreach (var pair in cachedTexts)
                {
                    if (pair.Key == id) continue;
                    TMP_Text o = pair.Value;
                    if (o == null || !o.isActiveAndEnabled || string.IsNullOrEmpty(o.text)) continue;
                    // 初期配置を記録してある文字は、その大きさを使う（fontSizeの現在値は見ない）
                    // 記録が無い文字は、今の枠で重なりを確かめる
                    Rect r;
                    ReservedRect rr;
                    if (originalRects.TryGetValue(pair.Key, out rr) && rr.Group == groupId)
                        r = rr.Rect;
                    else
                    {
                        if (GetGroupTransform(o) != group) continue;
                        if (!TryGetBounds(o, group, out r)) continue;
                    }
                    // Texts that already overlap at original size are skipped; counting them would
                    // make every larger size fail and pin the result to originalSize.
                    if (r.Overlaps(mine)) continue;
                    others.Add(r);
                }
                if (others.Count == 0)
                    return size;

                // The full requested size is tried first, and if it clears every other text it is
                // used unchanged.
                text.fontSize = size;
                text.ForceMeshUpdate(false, false);
                Rect fit;
                if (TryGetBounds(text, group, out fit) && !OverlapsAny(fit, others))
                    return size;

                // 二分探索で、重ならない最大の大きさを探す
                float lo = originalSize, hi = size;
                for (int i = 0; i < 6; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    text.fontSize = mid;
                    text.ForceMeshUpdate(false, false);
                    Rect r;
                    if (TryGetBounds(text, group, out r) && OverlapsAny(r, others))
                        hi = mid;
                    else
                        lo = mid;
                }
                return lo;
            }
            finally
            {
                text.fontSize = keep;
            }
        }

        /// <summary>
        /// Returns the scaled size, the original size for excluded, composite or absolutely
        /// positioned texts, or, for enlarged texts in box-fit mode, the largest size up to the
        /// scale that still fits the unchanged rect, never below the original.
        /// </summary>
        private float ComputeTargetSize(TMP_Text text, float originalSize)
        {
            float scaled = originalSize * fontSizeScale.Value;

            // 除外対象の文字はサイズを変えない
            if (IsKeepSizeObject(text.transform))
                return originalSize;

            // 枠内に収める機能を使わない場合は、指定倍率をそのまま使う
            if (!fitToBox.Value || scaled <= originalSize || text.enableAutoSizing)
                return scaled;

            // 文字が無い枠は合わせようがないので、指定倍率をそのまま使う
            string s = text.text;
            if (string.IsNullOrEmpty(s))
                return scaled;

            // 複数文字のグループの一部は大きくしない（並び位置を守る）
            if (IsCompositeText(text, text.GetInstanceID()))
                return originalSize;

            // 絶対配置の指定がある文字は、配置が崩れないようサイズを変えない
            if (AbsoluteLayoutTag.IsMatch(s))
            {
                int id = text.GetInstanceID();
                if (loggedFixedLayout.Add(id))
                    Logger.LogInfo("[Keep size] " + text.name + ": " + s);
                return originalSize;
            }

            // 文字の枠サイズは初期値のままなので、それに収まる大きさを求める
            Rect rect = text.rectTransform.rect;
            Vector4 margin = text.margin;
            float usableWidth = rect.width - margin.x - margin.z;
            float usableHeight = rect.height - margin.y - margin.w;

            bool wrapping = text.enableWordWrapping;

            float previousFontSize = text.fontSize;
            Vector2 preferred;

            try
            {
                text.fontSize = scaled;

                // The rect width is used as the wrap limit only when wrapping is on and the width
                // is positive; otherwise 100000 leaves the line effectively unbounded.
                preferred = text.GetPreferredValues(
                    s,
                    wrapping && usableWidth > 0f ? usableWidth : 100000f,
                    100000f
                );
            }
            finally
            {
                text.fontSize = previousFontSize;
            }

            if (preferred.x <= 0f || preferred.y <= 0f)
                return scaled;

            float ratio = originalSize / scaled;

            // Taking the max with the size at the original scale (preferred × ratio) keeps text
            // that already overflowed its box from being shrunk below its original footprint.
            float maxWidth = Mathf.Max(
                usableWidth,
                preferred.x * ratio
            );

            float maxHeight = Mathf.Max(
                usableHeight,
                preferred.y * ratio
            );

            // Example: original 20, scale 1.5 gives 30; with a usable width of 250 and a preferred
            // width of 300, ratio is 2/3, maxWidth is max(250, 200) = 250, fit is 0.833 and the
            // result is 25. With a usable width of 200 the result is clamped to 20.
            float fit = Mathf.Min(
                1f,
                Mathf.Min(
                    maxWidth / preferred.x,
                    maxHeight / preferred.y
                )
            );

            return Mathf.Max(
                originalSize,
                scaled * fit
            );
        }

        // スペースの無い短い文字は折り返しを止め、
        // 内容や折り返しが変わった文字はサイズを確かめ直す
        private void UpdateTextLayout()
        {
            // Line keeping applies only when the option is on and something is actually changed,
            // meaning a font is active or the text is enlarged.
            bool keepLine = preventWordBreak.Value && (FontActive || fontSizeScale.Value > 1.0f);

            // Caps ApplySize calls per pass; texts that are skipped keep a stale lastLayoutText
            // entry, so a later pass picks them up.
            int fits = 0;
            foreach (var pair in cachedTexts)
            {
                TMP_Text t = pair.Value;
                if (t == null || !t.isActiveAndEnabled)
                    continue;
                int id = pair.Key;

                bool textChanged = false;

                bool hasOriginal = originalWrap.TryGetValue(id, out bool originalWrapping);
                if (keepLine && ShouldKeepOneLine(t.text))
                {
                    // Only a text that currently wraps is recorded; one that already does not wrap
                    // is left untouched and never recorded.
                    if (!hasOriginal && t.enableWordWrapping)
                    {
                        originalWrap[id] = true;
                        hasOriginal = true;
                    }
                    if (hasOriginal && t.enableWordWrapping)
                    {
                        // 折り返しを止めて、途中で改行されないようにする
                        t.enableWordWrapping = false;
                        textChanged = true;
                    }
                }
                else if (hasOriginal)
                {
                    // 条件から外れたら、元の折り返し設定に戻す
                    t.enableWordWrapping = originalWrapping;
                    originalWrap.Remove(id);
                    textChanged = true;
                }

                // 内容が新しいときだけサイズを確かめる
                string prev;
                lastLayoutText.TryGetValue(id, out prev);
                // A change of wrapping also forces a resize, since it changes line widths; null
                // text compares as "".
                if ((textChanged || prev != (t.text ?? "")) && fits < MaxFitsPerPass)
                {
                    fits++;
                    try { ApplySize(t, id, true); }
                    catch (Exception e) { Logger.LogWarning("Size update failed: " + e.Message); }
                }
            }
        }

        // 値段やXPのように、スペースの無い短い文字は改行させない
        // スペース区切りの文は全角スペースを無くすと元の位置で行が折り返せなくなり、枠に入りきらず重なるため対象外とする
        private static bool ShouldKeepOneLine(string s)
        {
            // The raw length, tags included, must be 24 or less. With tags stripped, any
            // whitespace disqualifies the text: "<b>$1,200</b>" becomes "$1,200" and is kept on
            // one line, "Buy now" is not, and "<br>" strips to nothing and is not.
            if (string.IsNullOrEmpty(s)
                || s.Length > 24)
                return false;

            string plain = Regex.Replace(s, "<[^>]*>", "");

            foreach (char ch in plain)
            {
                if (char.IsWhiteSpace(ch))
                    return false;
            }

            return plain.Length > 0;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets; the scene check drops
        /// those that are not in a loaded scene. Texts already seen come through again on later
        /// loads, and ApplyFontToText leaves their recorded originals as they are.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            int count = 0;
            foreach (TMP_Text text in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (text == null)
                    continue;

                if (!text.gameObject.scene.IsValid())
                    continue;

                ApplyFontToText(text);
                count++;
            }

            Logger.LogInfo("Scene text initialized: " + count);
        }

        /// <summary>
        /// Unsubscribes, removes every patch and destroys the materials and font assets created
        /// here.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (harmony != null)
                harmony.UnpatchSelf();

            foreach (Material material in convertedMaterials.Values)
            {
                if (material != null)
                    Destroy(material);
            }

            foreach (TMP_FontAsset variant in fontVariants.Values)
            {
                if (variant != null)
                    Destroy(variant);
            }

            Instance = null;
        }

        /// <summary>
        /// Collects candidate folders in priority order: a Fonts folder beside the plugin (created
        /// if missing), the per-user fonts folder under LocalApplicationData, and the system fonts
        /// folder only when requested. Because AddFontFile keeps the first file for a name, this
        /// order decides which file wins a duplicate name.
        /// </summary>
        private void ScanFonts(bool includeSystem)
        {
            var dirs = new List<string>();

            // プラグインと同じ場所の Fonts フォルダ
            try
            {
                string pluginDir = Path.GetDirectoryName(Info.Location);
                customFontDir = Path.Combine(pluginDir, "Fonts");
                Directory.CreateDirectory(customFontDir);
                dirs.Add(customFontDir);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not create font folder: " + e.Message);
            }

            // ユーザー単位でインストールされたフォントの置き場所
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(local))
                    dirs.Add(Path.Combine(local, "Microsoft", "Windows", "Fonts"));
            }
            catch
            {
                // 取得できなければ、この場所は候補から外す
            }

            if (includeSystem)
            {
                try
                {
                    string winFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                    if (string.IsNullOrEmpty(winFonts))
                        winFonts = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Fonts");
                    dirs.Add(winFonts);
                }
                catch
                {
                }
            }

            foreach (string dir in dirs)
            {
                if (!Directory.Exists(dir))
                    continue;

                string[] files;
                try
                {
                    // Searches subfolders too; if reading fails, the whole folder is skipped with
                    // a warning.
                    files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("Could not read folder " + dir + ": " + e.Message);
                    continue;
                }

                foreach (string file in files)
                {
                    // The extension check is case-insensitive, so ".TTF" passes.
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc" && ext != ".otc")
                        continue;

                    AddFontFile(file);
                }
            }
        }

        // ファイル1つを一覧に登録する（TTCは中に入っているフォントの数だけ）
        private void AddFontFile(string file)
        {
            // One (name, style) pair per face, whose index becomes FaceIndex; if reading fails, a
            // single empty pair keeps the file listed under its file name as face 0.
            List<KeyValuePair<string, string>> names;
            try
            {
                names = FontNameReader.Read(file);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Could not read font name: " + file + " (" + e.Message + ")");
                names = new List<KeyValuePair<string, string>>
                    { new KeyValuePair<string, string>(null, null) };
            }

            for (int face = 0; face < names.Count; face++)
            {
                string baseName = names[face].Key;
                string style = names[face].Value;
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = Path.GetFileNameWithoutExtension(file);

                // 表示名はフォント名。Regular以外のときはスタイル名を付け足す
                string display = baseName.Trim();
                // A pair such as ("MyFont", "Bold") becomes "MyFont Bold", while ("MyFont",
                // "Regular") stays "MyFont".
                if (!IsRegularStyle(style))
                    display = display + " " + style.Trim();

                // Quotes and line breaks are stripped so the name stays on one line in the
                // config's list of allowed values.
                display = display.Replace("\"", "").Replace("\n", " ").Replace("\r", "");

                if (display == NoneFontName || fontEntries.ContainsKey(display))
                    continue;

                fontEntries[display] = new FontFileEntry
                {
                    FilePath = file,
                    FaceIndex = face,
                    DisplayName = display
                };
            }
        }

        /// <summary>
        /// An empty or whitespace style counts as regular; otherwise the trimmed, lowercased style
        /// is compared against a fixed set of names.
        /// </summary>
        private static bool IsRegularStyle(string style)
        {
            if (string.IsNullOrWhiteSpace(style))
                return true;

            string s = style.Trim().ToLowerInvariant();

            return (s == "regular") || (s == "normal") || (s == "book") ||
                   (s == "roman") || (s == "標準") || (s == "r");
        }

        private void PatchTMPText()
        {
            // ゲームのバージョンによって、文字を作る入口の関数の形が違うため、
            // 名前で全部探してひっかける
            try
            {
                // Each overload named TryAddCharacterInternal that takes a uint unicode and a ref
                // TMP_Character and returns bool gets the same prefix; the count is logged, and a
                // warning is logged when nothing matched.
                var tryAddCharacterPrefix = new HarmonyMethod(typeof(TMPTextHarmonyPatch), nameof(TMPTextHarmonyPatch.TryAddCharacterPrefix));
                int count = 0;
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(TMP_FontAsset)))
                {
                    if (m.Name != "TryAddCharacterInternal") continue;
                    // unicode と ref TMP_Character を受け取り bool を返す形だけを対象にする
                    ParameterInfo[] pr = m.GetParameters();
                    if (!pr.Any(x => x.Name == "unicode" && x.ParameterType == typeof(uint))
                        || !pr.Any(x => x.Name == "character" && x.ParameterType == typeof(TMP_Character).MakeByRefType()))
                        continue;
                    if (m.ReturnType != typeof(bool)) continue;
                    harmony.Patch(m, prefix: tryAddCharacterPrefix);
                    count++;
                }
                if (count > 0)
                    Logger.LogInfo("Harmony patch installed: TMP_FontAsset.TryAddCharacterInternal x" + count);
                else
                    Logger.LogWarning("TMP_FontAsset.TryAddCharacterInternal was not found. Character filter will not work.");
            }
            catch (Exception e)
            {
                // This failure is caught separately, so the OnEnable patches below are still
                // installed.
                Logger.LogError("Character filter patch failed: " + e);
            }

            var onEnablePostfix = new HarmonyMethod(typeof(TMPTextHarmonyPatch), nameof(TMPTextHarmonyPatch.OnEnablePostfix));

            // Each type is patched in its own try block, so one failure does not stop the other.
            foreach (Type type in new Type[] { typeof(TextMeshProUGUI), typeof(TextMeshPro) })
            {
                try
                {
                    // それぞれのクラス自身が宣言しているOnEnableを対象にする
                    MethodInfo target = AccessTools.DeclaredMethod(type, "OnEnable");

                    if (target == null)
                    {
                        Logger.LogWarning(type.Name + ".OnEnable was not found.");
                        continue;
                    }

                    harmony.Patch(
                        target,
                        postfix: onEnablePostfix
                    );

                    Logger.LogInfo("Harmony patch installed: " + type.Name + ".OnEnable");
                }
                catch (Exception exception)
                {
                    Logger.LogError("Harmony patch failed (" + type.Name + "): " + exception);
                }
            }
        }
    }
}

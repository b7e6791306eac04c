/*
 * Exercises each plugin feature end to end through the Game harness: the font list, font
 * replacement and its fallbacks, the character-kind filter, size scaling, word-break prevention,
 * debug logging and unloading. Each test writes its font files into the Fonts folder before the
 * plugin loads. It then changes config entries through Set, which runs frames after every entry,
 * and checks the resulting TMP_Text state against the game font, Game.Font.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One test for each of the plugin's jobs, as a player meets it.</summary>
public class JobTests : PluginTest
{
    [Fact]
    public void FontListOffersAFontInTheFontsFolderByItsFamilyName()
    {
        WriteFont("test.ttf", "Test Sans");
        Plugin = Game.LoadPlugin();
        // "None" always leads, and the font is listed by the family in its name table rather than
        // by its file name "test".
        Assert.Equal(new[] { "None", "Test Sans" }, FontChoices());
    }

    [Fact]
    public void FontReplacementSwitchesEveryTextAndNoneOrABrokenFileKeepsTheGameFont()
    {
        WriteFont("test.ttf", "Test Sans");
        WriteFile("broken.ttf", "not a font");
        // Start makes the last text, "Hidden", inactive, so replacement must also reach texts that
        // are not enabled.
        List<TMP_Text> texts = Start(new[] { "Shown=Hello", "Hidden=World" });
        texts.Add(Game.AddText<TextMeshPro>("Later", "Hi", null, 0f));
        texts[2].enableAutoSizing = true;
        Set("Font Settings/Font=Test Sans", "Font Settings/Font Size=1.5");
        // Copies the game makes of texts already changed keep the originals: size and auto-size limits grow once.
        List<TMP_Text> clones = new[] { texts[0], texts[2] }.Select(Clone).ToList();
        Game.Frames(Plugin);
        // A clone keeps the original's already scaled size and maximum, which shows the 1.5 factor
        // was not applied a second time.
        Assert.Equal((texts[0].fontSize, texts[2].fontSizeMax), (clones[0].fontSize, clones[1].fontSizeMax));
        texts.AddRange(clones);
        foreach (TMP_Text text in texts)
        {
            // Every text gets a variant asset named after the family, with the game font as its
            // only fallback and a material copy that samples the variant's own atlas texture.
            Assert.StartsWith("REPOFontChanger_Test Sans_", text.font.name);
            Assert.Equal(new[] { Game.Font }, text.font.fallbackFontAssetTable);
            Assert.Equal("LiberationSans SDF Material (REPOFontChanger)", text.fontSharedMaterial.name);
            Assert.Same(text.font.material.GetTexture(ShaderUtilities.ID_MainTex), text.fontSharedMaterial.GetTexture(ShaderUtilities.ID_MainTex));
        }
        // Both "None" and a file that cannot be loaded put the game font and its material back on
        // every text, clones included.
        foreach (string font in new[] { "None", "broken" })
        {
            Set("Font Settings/Font=" + font);
            Assert.All(texts, text => Assert.Same(Game.Font, text.font));
            Assert.All(texts, text => Assert.Same(Game.Font.material, text.fontSharedMaterial));
        }
        Assert.Contains("Could not load font. Using original font: broken", Log.ToString());
    }

    [Fact]
    public void CharacterFilterTakesAKindSwitchedOffFromTheGameFont()
    {
        WriteFont("test.ttf", "Test Sans");
        List<TMP_Text> texts = Start(new[] { "Label=漢か", "Hidden=" }, "Font Settings/Font=Test Sans");
        // With every kind on, the kanji and the kana are both drawn from the variant.
        Assert.Equal(new[] { texts[0].font, texts[0].font }, FontsOf(texts[0]));
        // Turning kanji off sends only the kanji back to the game font, while the kana stays on
        // the variant.
        Set("Font Characters/Kanji=false");
        Assert.Equal(new[] { Game.Font, texts[0].font }, FontsOf(texts[0]));
    }

    [Fact]
    public void TextSizeEnlargesButStaysClearOfTheNeighboursBox()
    {
        Plugin = Game.LoadPlugin();
        TMP_Text left = null, right = null;
        // The two texts sit 150 units apart in a Shop canvas, close enough that a full 1.5 times
        // growth would make them collide.
        SceneManager.LoadScene("Shop", () =>
        {
            Transform canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
            left = Game.AddText<TextMeshProUGUI>("Left", "ABCDEFGHIJKL", canvas, 0f);
            right = Game.AddText<TextMeshProUGUI>("Right", "ABCDEFGHIJKL", canvas, 150f);
        });
        // The boxes are measured before scaling, so each grown text is tested against its
        // neighbour's original box.
        Rect leftBox = Box(left), rightBox = Box(right);
        Set("Font Settings/Font Size=1.5");
        // The range runs from just above the starting 24 to 24 × 1.5 = 36: the text must grow, but
        // it may stop short of 36.
        Assert.InRange(left.fontSize, 24.5f, 36f);
        Assert.InRange(right.fontSize, 24.5f, 36f);
        Assert.False(Box(left).Overlaps(rightBox));
        Assert.False(Box(right).Overlaps(leftBox));
    }

    [Fact]
    public void PreventWordBreakKeepsAShortTextOnOneLineUntilItHasASpace()
    {
        WriteFont("test.ttf", "Test Sans");
        List<TMP_Text> texts = Start(new[] { "Price=$120", "Hidden=" }, "Font Settings/Font=Test Sans");
        // "$120" has no space, so wrapping is turned off.
        Assert.False(texts[0].enableWordWrapping);
        TMP_Text clone = Clone(texts[0]);
        // Adding a space makes the text wrappable again after the next frames.
        texts[0].text = "$120 each";
        Game.Frames(Plugin);
        Assert.True(texts[0].enableWordWrapping);
        Set("Font Settings/Font=None");
        // Switching the font to None restores wrapping on the clone as well, even though the clone
        // only copied the changed value.
        Assert.True(clone.enableWordWrapping);
    }

    [Fact]
    public void DebugLogTextsLogsTheTextsPathAndContent()
    {
        // The texts load after logging is switched on, so the plugin logs them as it meets them.
        Start(new string[0], "Font Settings/Font Size=1.5", "Advanced/Debug Log Texts=true");
        Game.LoadScene(new[] { "Label=Hello there", "Hidden=" });
        Game.Frames(Plugin);
        // The entry gives the canvas path, the starting size 24 and the new size.
        Assert.Contains("[Text] Canvas/Label | size 24 -> ", Log.ToString());
        Assert.Contains(" | Hello there", Log.ToString());
    }

    [Fact]
    public void UnloadRemovesThePatchesAndDestroysTheFontsAndMaterials()
    {
        WriteFont("test.ttf", "Test Sans");
        List<TMP_Text> texts = Start(new[] { "Label=Hello", "Hidden=" }, "Font Settings/Font=Test Sans");
        TMP_FontAsset variant = texts[0].font;
        Material material = texts[0].fontSharedMaterial;
        Assert.StartsWith("REPOFontChanger_", variant.name);
        Object.Destroy(Plugin.gameObject);
        // Unity's overloaded == reports destroyed objects as null, so these checks show the
        // variant and material were destroyed.
        Assert.True(variant == null);
        Assert.True(material == null);
        // The prefix on TryAddCharacterInternal and the postfix on OnEnable are both gone after
        // unload.
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(TMP_FontAsset), "TryAddCharacterInternal")).Prefixes);
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(TextMeshProUGUI), "OnEnable")).Postfixes);
    }
}

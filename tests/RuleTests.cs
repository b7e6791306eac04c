/*
 * Checks the finer rules behind the features: how a display name is chosen from a font's name
 * records, how the font list is filtered and ordered, which characters fall into which kind, which
 * texts keep their size, and when wrapping is turned off. The font files are built by WriteFont
 * from (platform, language, name ID, text) records.
 */
using System.Collections.Generic;
using TMPro;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void FontNamesPreferJapaneseThenEnglishThenWindowsAndTheTypographicFamily()
    {
        // The Japanese record wins over the English one.
        WriteFont("ja.ttf", new[] { (3, 0x409, 1, "English A"), (3, 0x411, 1, "日本語") });
        WriteFont("en.ttf", new[] { (3, 0x407, 1, "Deutsch"), (3, 0x409, 1, "English B") });
        // Platform 1 is written in ASCII; the platform 3 record wins even though its language is
        // not English.
        WriteFont("win.ttf", new[] { (1, 0, 1, "Mac Name"), (3, 0x407, 1, "Windows C") });
        // Name ID 16 wins over ID 1.
        WriteFont("typo.ttf", new[] { (3, 0x409, 1, "Family"), (3, 0x409, 16, "Typographic D") });
        // A blank ID 16 is skipped in favour of ID 1.
        WriteFont("empty.ttf", new[] { (3, 0x409, 16, " "), (3, 0x409, 1, "Fallback E") });
        // Each face of a collection gets its own entry.
        WriteFont("pair.ttc", new[] { (3, 0x409, 1, "Face F1") }, new[] { (3, 0x409, 1, "Face F2") });
        // Without a name table, the file name is used.
        WriteFont("NoNameTable.ttf", ((int, int, int, string)[])null);
        Plugin = Game.LoadPlugin();
        // After "None", the entries are sorted.
        Assert.Equal(new[] { "None", "English B", "Face F1", "Face F2", "Fallback E", "NoNameTable", "Typographic D", "Windows C", "日本語" },
            FontChoices());
    }

    [Fact]
    public void FontListAddsTheStyleFallsBackToTheFileNameAndLeavesOutNoneAndRepeats()
    {
        // A style other than Regular is appended to the family.
        WriteFont("bold.ttf", "Styled", "Bold");
        WriteFont("regular.ttf", "Plain", "Regular");
        // An unreadable file is still listed, under its file name.
        WriteFile("Unreadable.ttf", "not a font");
        // A family called "None" is dropped so that it does not repeat the first choice.
        WriteFont("none.ttf", "None");
        WriteFont("same.ttf", "Same");
        WriteFont("same.otf", "Same");
        // Only font extensions are scanned, so the .txt file is ignored.
        WriteFont("notes.txt", "Not A Font File");
        Plugin = Game.LoadPlugin();
        Assert.Equal(new[] { "None", "Plain", "Same", "Styled Bold", "Unreadable" }, FontChoices());
    }

    [Fact]
    public void CharacterKindsCountTheLongVowelAndHalfWidthKanaAsKanaAndMathSignsAsSymbols()
    {
        WriteFont("test.ttf", "Test Sans");
        List<TMP_Text> texts = Start(new[] { "Label=ーｱ×÷\U00020000 Aé1", "Hidden=" },
            "Font Settings/Font=Test Sans", "Font Characters/Symbols=false");
        TMP_FontAsset ours = texts[0].font, game = Game.Font;
        // The nine characters are ー, ｱ, ×, ÷, the supplementary ideograph, the space, A, é and 1;
        // only the two maths signs go back to the game font.
        Assert.Equal(new[] { ours, ours, game, game, ours, ours, ours, ours, ours }, FontsOf(texts[0]));
    }

    [Fact]
    public void SizingKeepsNamedGroupedAndAbsolutelyLaidOutTextsAndScalesAutoSizeLimits()
    {
        List<TMP_Text> texts = Start(new[] { "Health=100", "Group=A", "Absolute=<size=30>B", "Relative=<size=50%>C", "Auto=D",
            "Overflow=WWWW WWWW WWWW WWWW WWWW WWWW", "Hidden=" });
        // A child text under "Group" keeps its size along with its parent.
        TMP_Text child = Game.AddText<TextMeshProUGUI>("Child", "a", texts[1].transform, 0f);
        texts[4].enableAutoSizing = true;
        Set("Advanced/Keep Size Objects=Health", "Font Settings/Font Size=1.5");
        foreach (TMP_Text text in new[] { texts[0], texts[1], child, texts[2] })
            Assert.Equal(24f, text.fontSize);
        Assert.Equal(36f, texts[3].fontSize);
        // The auto-size limits scale by 1.5: 18 to 27 and 72 to 108.
        Assert.Equal((27f, 108f), (texts[4].fontSizeMin, texts[4].fontSizeMax));
        // The overflowing text grows, but its growth may be capped below 36.
        Assert.InRange(texts[5].fontSize, 24f, 36f);
    }

    [Fact]
    public void WordBreakIgnoresTagsAndLeavesLongOrTagOnlyTextsWrapping()
    {
        List<TMP_Text> texts = Start(new[] { "Tagged=<link=\"a b\">$120</link>", "Long=ABCDEFGHIJKLMNOPQRSTUVWXYZ", "Tags=<b></b>", "Hidden=" },
            "Font Settings/Font Size=1.5");
        // The link tag's attribute contains a space, but tags are ignored, so the visible "$120"
        // has none.
        Assert.False(texts[0].enableWordWrapping);
        Assert.True(texts[1].enableWordWrapping);
        Assert.True(texts[2].enableWordWrapping);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using REPO_FontChanger;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugin is a singleton and Harmony patches are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs in a new game folder (so a new config file) with an empty Fonts folder beside the
/// plugin; the game is played through the example's Game, and the plugin is unloaded at the end.
/// </summary>
public abstract class PluginTest : IDisposable
{
    private static readonly string FontDir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Fonts");
    private readonly TextWriter console = Console.Out;
    private readonly string gameDir = Directory.CreateTempSubdirectory("repo-game-").FullName;
    protected readonly StringWriter Log = new StringWriter();
    protected Plugin Plugin;

    protected PluginTest()
    {
        Directory.SetCurrentDirectory(gameDir);
        if (Directory.Exists(FontDir))
            Directory.Delete(FontDir, true);
        Directory.CreateDirectory(FontDir);
        Console.SetOut(Log);
    }

    public void Dispose()
    {
        if (Plugin != null)
            Object.Destroy(Plugin.gameObject);
        Console.SetOut(console);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(gameDir, true);
    }

    /// <summary>Loads the plugin, then a scene of texts "Name=Text" (the last one inactive), and runs frames after each setting.</summary>
    protected List<TMP_Text> Start(string[] texts, params string[] settings)
    {
        Plugin = Game.LoadPlugin();
        List<TMP_Text> scene = Game.LoadScene(texts);
        Set(settings);
        return scene;
    }

    protected void Set(params string[] settings)
    {
        foreach (string setting in settings)
        {
            Game.Set(Plugin, setting);
            Game.Frames(Plugin);
        }
    }

    /// <summary>The Font setting's acceptable values, as the config file offers them.</summary>
    protected static string[] FontChoices()
    {
        string line = File.ReadLines(Path.Combine("BepInEx", "config", "jp.repofontchanger.plugin.cfg"))
            .Single(l => l.StartsWith("# Acceptable values: "));
        return line.Substring("# Acceptable values: ".Length).Split(", ");
    }

    /// <summary>A font whose name table gives this family and style (Windows, English).</summary>
    protected static void WriteFont(string fileName, string family, string style = "Regular")
        => WriteFont(fileName, new[] { (3, 0x409, 1, family), (3, 0x409, 2, style) });

    /// <summary>
    /// An SFNT whose only table is 'name', with (platformID, languageID, nameID, text) records; a null face
    /// has no table, and several faces make a collection.
    /// </summary>
    protected static void WriteFont(string fileName, params (int Platform, int Language, int Id, string Text)[][] faces)
    {
        var body = new List<byte>();
        var offsets = new List<int>();
        int headerSize = faces.Length > 1 ? 12 + 4 * faces.Length : 0;
        foreach (var names in faces)
        {
            int face = headerSize + body.Count;
            offsets.Add(face);
            body.AddRange(U32(0x00010000).Concat(U16(names == null ? 0 : 1)).Concat(new byte[6]));
            if (names == null)
                continue;
            var records = new List<byte>();
            var strings = new List<byte>();
            foreach (var name in names)
            {
                byte[] text = (name.Platform == 1 ? Encoding.ASCII : Encoding.BigEndianUnicode).GetBytes(name.Text);
                foreach (int field in new[] { name.Platform, name.Platform == 1 ? 0 : 1, name.Language, name.Id, text.Length, strings.Count })
                    records.AddRange(U16(field));
                strings.AddRange(text);
            }
            int tableSize = 6 + records.Count + strings.Count;
            body.AddRange(Encoding.ASCII.GetBytes("name").Concat(U32(0)).Concat(U32(face + 28)).Concat(U32(tableSize)));
            body.AddRange(U16(0).Concat(U16(names.Length)).Concat(U16(6 + records.Count)).Concat(records).Concat(strings));
        }
        var file = new List<byte>();
        if (faces.Length > 1)
            file.AddRange(Encoding.ASCII.GetBytes("ttcf").Concat(U32(0x00010000)).Concat(U32(faces.Length)).Concat(offsets.SelectMany(o => U32(o))));
        file.AddRange(body);
        File.WriteAllBytes(Path.Combine(FontDir, fileName), file.ToArray());
    }

    protected static void WriteFile(string fileName, string content) => File.WriteAllText(Path.Combine(FontDir, fileName), content);

    private static byte[] U16(int v) => new[] { (byte)(v >> 8), (byte)v };
    private static byte[] U32(long v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

    /// <summary>As the game's Instantiate: a copy beside the text, enabled carrying what the text shows now.</summary>
    protected static TMP_Text Clone(TMP_Text text)
    {
        var gameObject = new GameObject(text.name + "(Clone)", typeof(RectTransform));
        gameObject.SetActive(false);
        gameObject.transform.SetParent(text.transform.parent);
        gameObject.transform.localPosition = text.transform.localPosition;
        ((RectTransform)gameObject.transform).sizeDelta = ((RectTransform)text.transform).sizeDelta;
        var clone = (TMP_Text)gameObject.AddComponent(text.GetType());
        (clone.font, clone.fontSharedMaterial, clone.fontSize, clone.text) = (text.font, text.fontSharedMaterial, text.fontSize, text.text);
        (clone.enableWordWrapping, clone.enableAutoSizing, clone.fontSizeMin, clone.fontSizeMax) = (text.enableWordWrapping, text.enableAutoSizing, text.fontSizeMin, text.fontSizeMax);
        gameObject.SetActive(true);
        return clone;
    }

    /// <summary>Which font drew each character of the text, as its mesh has it.</summary>
    protected static TMP_FontAsset[] FontsOf(TMP_Text text)
    {
        text.ForceMeshUpdate();
        return text.textInfo.characterInfo.Select(c => c.fontAsset).ToArray();
    }

    /// <summary>The text's laid-out box in its canvas.</summary>
    protected static Rect Box(TMP_Text text)
    {
        text.ForceMeshUpdate();
        Vector3 min = text.transform.TransformPoint(text.textBounds.min), max = text.transform.TransformPoint(text.textBounds.max);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
}

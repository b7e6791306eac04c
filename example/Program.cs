// The start. The plugin is hosted code, so this program does the host's part, BepInEx's and the game's:
// it loads the plugin as the chainloader does, loads a scene of texts, runs frames, applies settings from
// standard input as the in-game config manager would, and prints what the texts show.
//   dotnet run --project example -- "Price=$120" "Title=ようこそ R.E.P.O. へ"
// Each argument Name=Text is a text; standard input takes lines Section/Key=Value, such as
// Font Settings/Font=Noto Sans JP. The tests play the host through Game as well.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using REPO_FontChanger;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class Game
{
    /// <summary>The game's own font asset and its SDF material, as the game's assets would be.</summary>
    public static readonly TMP_FontAsset Font = MakeFont();

    private static TMP_FontAsset MakeFont()
    {
        var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "LiberationSans SDF";
        font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
        font.material.SetTexture(ShaderUtilities.ID_MainTex, new Texture2D(1024, 1024));
        font.material.SetFloat(ShaderUtilities.ID_TextureWidth, 1024);
        font.material.SetFloat(ShaderUtilities.ID_TextureHeight, 1024);
        font.material.SetFloat(ShaderUtilities.ID_GradientScale, 10);
        font.material.SetFloat(ShaderUtilities.ID_WeightNormal, 0);
        font.material.SetFloat(ShaderUtilities.ID_WeightBold, 0.75f);
        return font;
    }

    /// <summary>As BepInEx's chainloader: the plugin on a GameObject, which Unity wakes.</summary>
    public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    /// <summary>
    /// A scene: a canvas holding one text per "Name=Text", each in a 160 × 40 box, side by side with no gap;
    /// the last sits in an inactive panel, so it reaches the plugin only through sceneLoaded.
    /// </summary>
    public static List<TMP_Text> LoadScene(IList<string> namedTexts)
    {
        var texts = new List<TMP_Text>();
        SceneManager.LoadScene("Main", () =>
        {
            Transform canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
            for (int i = 0; i < namedTexts.Count; i++)
            {
                Transform parent = canvas;
                if (i == namedTexts.Count - 1)
                {
                    var panel = new GameObject("Panel", typeof(RectTransform));
                    panel.transform.SetParent(canvas);
                    panel.SetActive(false);
                    parent = panel.transform;
                }
                string[] pair = namedTexts[i].Split('=', 2);
                texts.Add(AddText<TextMeshProUGUI>(pair[0], pair.Length > 1 ? pair[1] : "", parent, 160f * i));
            }
        });
        return texts;
    }

    /// <summary>A text in the game's font and material, size 24, wrapping: set up first, then enabled.</summary>
    public static T AddText<T>(string name, string content, Transform parent, float x) where T : TMP_Text
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.SetActive(false);
        gameObject.transform.SetParent(parent);
        gameObject.transform.localPosition = new Vector3(x, 0f, 0f);
        ((RectTransform)gameObject.transform).sizeDelta = new Vector2(160f, 40f);
        var text = gameObject.AddComponent<T>();
        text.font = Font;
        text.fontSharedMaterial = Font.material;
        text.fontSize = 24f;
        text.enableWordWrapping = true;
        text.text = content;
        gameObject.SetActive(true);
        return text;
    }

    /// <summary>Frames about 0.1 s apart, as Unity calls Update.</summary>
    public static void Frames(Plugin plugin, int count = 3)
    {
        for (int i = 0; i < count; i++)
        {
            plugin.gameObject.SendMessage("Update");
            Thread.Sleep(110);
        }
    }

    /// <summary>A line "Section/Key=Value", set as the in-game config manager sets it.</summary>
    public static void Set(Plugin plugin, string line)
    {
        int slash = line.IndexOf('/'), equals = line.IndexOf('=');
        plugin.Config[line.Substring(0, slash), line.Substring(slash + 1, equals - slash - 1)].SetSerializedValue(line.Substring(equals + 1));
    }

    /// <summary>The text's path, font, material, size and wrapping, and which font drew each run of characters.</summary>
    public static string Describe(TMP_Text text)
    {
        text.ForceMeshUpdate();
        string path = text.name;
        for (Transform t = text.transform.parent; t != null; t = t.parent)
            path = t.name + "/" + path;
        string size = text.enableAutoSizing ? text.fontSize + " (auto " + text.fontSizeMin + "-" + text.fontSizeMax + ")" : text.fontSize.ToString();
        var runs = new List<string>();
        string run = "";
        TMP_CharacterInfo[] characters = text.textInfo.characterInfo;
        for (int i = 0; i < characters.Length; i++)
        {
            run += characters[i].character;
            if (i == characters.Length - 1 || characters[i + 1].fontAsset != characters[i].fontAsset)
            {
                runs.Add("\"" + run + "\" " + NameOf(characters[i].fontAsset));
                run = "";
            }
        }
        return path + ": font " + NameOf(text.font) + ", material " + NameOf(text.fontSharedMaterial) + ", size " + size
            + (text.enableWordWrapping ? ", wraps" : ", one line") + "\n    " + string.Join(" | ", runs);
    }

    private static string NameOf(Object o) => o != null ? o.name : "(none)";
}

public static class Program
{
    public static void Main(string[] args)
    {
        Plugin plugin = Game.LoadPlugin();
        List<TMP_Text> texts = Game.LoadScene(args);
        // Made after the load, world space: it reaches the plugin only through the patched OnEnable.
        texts.Add(Game.AddText<TextMeshPro>("WorldText", "R.E.P.O.", null, 0f));
        Show(plugin, texts);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0)
                continue;
            Console.WriteLine("> " + line.Trim());
            Game.Set(plugin, line.Trim());
            Show(plugin, texts);
        }

        Object.Destroy(plugin.gameObject);
        Console.WriteLine("Plugin unloaded. Methods still patched: "
            + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0));
        foreach (TMP_Text text in texts)
            Console.WriteLine(Game.Describe(text));
    }

    private static void Show(Plugin plugin, List<TMP_Text> texts)
    {
        Game.Frames(plugin);
        foreach (TMP_Text text in texts)
            Console.WriteLine(Game.Describe(text));
    }
}

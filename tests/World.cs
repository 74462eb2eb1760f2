using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using LoinclothOfShame;
using UnityEngine;
using Xunit;

// The plugin's state is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plugin loaded once, as the example loads it, when the tests load, with its settings in a fresh config folder
/// (Brightness 100, so a full-cloth texel shows the look's colour exactly).
/// </summary>
internal static class World
{
    private static long _lastProfile = 1000;

    [ModuleInitializer]
    internal static void Load()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "shame-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, ShameState.CustomDataKey + ".cfg"), "[Look]\nBrightness = 100\n");
        Host.StartGame(_lastProfile);
        Host.LoadPlugins();
    }

    /// <summary>A character no test has played yet.</summary>
    public static long NewProfile()
    {
        Host.StartGame(++_lastProfile);
        return _lastProfile;
    }

    public static string SavePath(long id) => Path.Combine(Paths.ConfigPath, "LoinclothOfShame", $"shame_{id}.txt");

    public static string LegacyPath(long id) =>
        Path.Combine(Path.GetDirectoryName(typeof(LoinclothOfShamePlugin).Assembly.Location), $"shame_{id}.dat");

    public static void Save(long id, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath(id)));
        File.WriteAllText(SavePath(id), text);
    }

    /// <summary>A new character, saved with the given look if any, spawned as the local player.</summary>
    public static GameObject Spawn(string saved = null)
    {
        var id = NewProfile();
        if (saved != null) Save(id, saved);
        return Host.Spawn(new ZDO());
    }

    public static string Output(Action action)
    {
        var was = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        try { action(); }
        finally { Console.SetOut(was); }
        return text.ToString();
    }

    public static Color32 Pixel(Texture texture) => ((Texture2D)texture).GetPixels32()[0];
}

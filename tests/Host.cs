using System.Reflection;
using Il2CppSLZ.Bonelab;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Viewfinder.Tests;

// The mod as the game runs it: a fresh game in a folder of its own, the mod loaded through its MelonInfo, and the log kept.
// Preferences live in memory for the whole run, so each host starts from the defaults; `before` runs before the mod loads.
public sealed class Host : IDisposable
{
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    private readonly string previous = Environment.CurrentDirectory;
    public string Folder { get; } = Directory.CreateTempSubdirectory("viewfinder").FullName;
    public MelonMod Mod { get; }

    public Host(bool level = true, Action before = null)
    {
        // The working directory is switched so the mod's UserData lands in Folder, where the tests
        // read it back.
        Environment.CurrentDirectory = Folder;
        Console.SetOut(log);
        Game.Start();
        // Preferences outlive each host, so the four settings are put back to their defaults.
        // CreateEntry returns an entry that already exists, hence the explicit Value assignments.
        var settings = Settings;
        (settings.CreateEntry("CaptureDepth", 12f).Value, settings.CreateEntry("PlacementDistance", 3f).Value) = (12, 3);
        (settings.CreateEntry("PhotoScale", 1f).Value, settings.CreateEntry("GrabPicture", false).Value) = (1, false);
        before?.Invoke();
        Mod = Melons.Load(Assembly.GetAssembly(typeof(Mod)));
        Game.Frame();
        if (level) Game.Step("level");
    }

    public static MelonPreferences_Category Settings => MelonPreferences.CreateCategory("Viewfinder");
    public static T Setting<T>(string name) => Settings.CreateEntry(name, default(T)).Value;
    public string Log => log.ToString();
    public string Photos => Path.Combine(Folder, "UserData", "Viewfinder", "Photos");
    /// <summary>
    /// This counts non-overlapping occurrences by the length removed. For example, "ab" in "abxab"
    /// gives (5 − 1) / 2 = 2.
    /// </summary>
    public int Count(string text) => (Log.Length - Log.Replace(text, "").Length) / text.Length;
    public static GameObject Root(string name) => Game.Roots().FirstOrDefault(o => o.name == name);
    public static int Roots(string name) => Game.Roots().Count(o => o.name == name);

    public void Play(params string[] steps)
    {
        foreach (var step in steps) Game.Step(step);
    }

    public void Shoot() => Play("key:F7", "right-trigger", "frames:45");

    public void Until(string text)
    {
        for (int frame = 0; !Log.Contains(text); frame++)
        {
            // The wait gives up after 500 frames instead of spinning forever.
            Assert.True(frame < 500, $"No \"{text}\" in the log.");
            Game.Frame();
        }
    }

    public void Dispose()
    {
        // Game.Start runs again before the console and directory are restored, so the next host
        // starts from a fresh game.
        Game.Start();
        Console.SetOut(console);
        Environment.CurrentDirectory = previous;
        Directory.Delete(Folder, true);
    }
}

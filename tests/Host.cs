using System.Reflection;
using Il2CppSLZ.Bonelab;
using MelonLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Viewfinder.Tests;

// The mod as the game runs it: a fresh game in a folder of its own, the mod loaded through its MelonInfo, and the log kept.
public sealed class Host : IDisposable
{
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    private readonly string previous = Environment.CurrentDirectory;
    public string Folder { get; } = Directory.CreateTempSubdirectory("viewfinder").FullName;

    public Host(bool level = true)
    {
        Environment.CurrentDirectory = Folder;
        Console.SetOut(log);
        Game.Start();
        Melons.Load(Assembly.GetAssembly(typeof(Mod)));
        Game.Frame();
        if (level) Game.Step("level");
    }

    public string Log => log.ToString();

    public void Play(params string[] steps)
    {
        foreach (var step in steps) Game.Step(step);
    }

    public void Dispose()
    {
        Game.Start();
        Console.SetOut(console);
        Environment.CurrentDirectory = previous;
        Directory.Delete(Folder, true);
    }
}

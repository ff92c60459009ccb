// The host's part: loads Viewfinder.dll as MelonLoader does, plays the player's steps on the stand-in game, and prints the log,
// then what the player would see of the mod's work.
using System.Reflection;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

var steps = args.Length > 0 ? args
    : new[] { "level", "menu:Viewfinder/Toggle photo mode", "right-trigger", "frames:40", "right-trigger", "frames:10" };
Game.Start();
Melons.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Viewfinder.dll")));
Game.Frame();
int exit = 0;
foreach (var step in steps)
{
    Console.WriteLine("> " + step);
    try { Game.Step(step); }
    catch (Exception error) when (error is ArgumentException or FormatException)
    {
        Console.WriteLine(error.Message);
        exit = 1;
        break;
    }
}
foreach (var root in Game.Roots().Where(root => root.name.StartsWith("Viewfinder.", StringComparison.Ordinal)))
    Console.WriteLine($"{root.name}: {(root.activeSelf ? "active" : "inactive")} at {root.transform.position}, " +
        $"{root.GetComponentsInChildren<Renderer>(true).Length} renderers, {root.GetComponentsInChildren<Collider>(true).Length} colliders, " +
        $"{root.GetComponentsInChildren<Rigidbody>(true).Length} rigidbodies, {root.GetComponentsInChildren<Grip>(true).Length} grips");
return exit;

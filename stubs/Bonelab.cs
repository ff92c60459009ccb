// Stand-in for BONELAB itself: the body log's parts, a plain test level with the player's rig, the game's frame loop, and the
// player's steps (keys, controller buttons, grabs, BoneMenu) that the example and the tests play.
using System.Globalization;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Il2CppSLZ.Bonelab;

public sealed class PullCordDevice : MonoBehaviour { }
public sealed class PullCordHandle : MonoBehaviour { }
public sealed class PullCordReceiver : MonoBehaviour { }

public static class Game
{
    private static bool levelLoaded;
    private static double frameStart;
    private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

    // A fresh game: no mods, no scene, BoneMenu's root made.
    public static void Start()
    {
        foreach (var mod in Melons.Loaded.ToArray()) Melons.Unload(mod);
        foreach (var root in Roots()) Object.Destroy(root);
        Player.RigManager = null;
        Player.Head = null;
        Player.LeftHand = Player.RightHand = null;
        Player.LeftController = Player.RightController = null;
        levelLoaded = false;
        Page.Root = new Page("BoneMenu", Color.white);
    }

    public static GameObject[] Roots() => Object.All<GameObject>().Where(o => o.transform.parent is null).ToArray();

    // One frame, as the game runs it: at most 90 a second, so that work on other threads has its time.
    public static void Frame()
    {
        Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, frameStart + 1.0 / 90 - clock.Elapsed.TotalSeconds)));
        frameStart = clock.Elapsed.TotalSeconds;
        Time.unscaledTime += 1f / 90;
        foreach (var mod in Melons.Loaded.ToArray())
        {
            try { mod.OnLateUpdate(); }
            catch (Exception error) { MelonLogger.Error(error.ToString()); }
        }
        MelonCoroutines.Step(false);
        Camera.RenderAll();
        MelonCoroutines.Step(true);
        AsyncGPUReadback.EndOfFrame();
        Keyboard.current.Clear();
        foreach (var controller in new[] { Player.LeftController, Player.RightController })
            if (controller != null) (controller.trigger, controller.thumbStickDown, controller.bButtonDown) = (0, false, false);
    }

    // One of the player's steps, then one frame.
    public static void Step(string step)
    {
        var (verb, argument) = step.Contains(':') ? (step[..step.IndexOf(':')], step[(step.IndexOf(':') + 1)..]) : (step, "");
        switch (verb)
        {
            case "level": LoadLevel(); break;
            case "menu": Menu(argument); break;
            case "key": Key(argument).wasPressedThisFrame = true; break;
            case "right-trigger": Player.RightController.trigger = 1; break;
            case "left-trigger": Player.LeftController.trigger = 1; break;
            case "right-stick": Player.RightController.thumbStickDown = true; break;
            case "b-button": Player.RightController.bButtonDown = true; break;
            case "grab": Player.RightHand.AttachObject(Roots().FirstOrDefault(o => o.name == argument) ?? throw new ArgumentException($"There is no object named {argument}.")); break;
            case "release": Player.RightHand.DetachObject(); break;
            case "turn": Turn(float.Parse(argument, CultureInfo.InvariantCulture)); break;
            case "frames": for (int frame = 1; frame < int.Parse(argument); frame++) Frame(); break;
            default: throw new ArgumentException($"{step} is not a step.");
        }
        Frame();
    }

    // The right hand turns about its own vertical axis, and what it holds turns in place with it.
    private static void Turn(float degrees)
    {
        foreach (var part in new[] { Player.RightController.transform, Player.GetObjectInHand(Player.RightHand)?.transform.root })
            if (part != null) part.rotation = Quaternion.AngleAxis(degrees, part.up) * part.rotation;
    }

    private static KeyControl Key(string name)
    {
        var keyboard = Keyboard.current;
        return name switch
        {
            "F7" => keyboard.f7Key, "Escape" => keyboard.escapeKey, "Backspace" => keyboard.backspaceKey,
            "R" => keyboard.rKey, "Space" => keyboard.spaceKey,
            _ => throw new ArgumentException($"{name} is not a key here."),
        };
    }

    private static void Menu(string argument)
    {
        var parts = argument.Split('=', 2);
        var element = Page.Root.Find(parts[0]) ?? throw new ArgumentException($"BoneMenu has no {parts[0]}.");
        if (element is FunctionElement function) function.Callback();
        else if (parts.Length < 2) throw new ArgumentException($"{parts[0]} needs a value.");
        else if (element is BoolElement flag) flag.Value = bool.Parse(parts[1]);
        else if (element is FloatElement number) number.Value = float.Parse(parts[1], CultureInfo.InvariantCulture);
        else if (element is StringElement text) text.Value = parts[1];
        else throw new ArgumentException($"{parts[0]} is a page.");
    }

    public static void LoadLevel()
    {
        var level = new LevelInfo { title = "Viewfinder test range" };
        if (levelLoaded) Hooking.Unloaded();
        HelperMethods.loading = true;
        Hooking.Loading(level);
        foreach (var root in Roots()) Object.Destroy(root);
        BuildLevel();
        HelperMethods.loading = false;
        levelLoaded = true;
        Hooking.Loaded(level);
    }

    private static void BuildLevel()
    {
        var ground = Material(new Color(0.55f, 0.5f, 0.42f));
        Box("Floor", new Vector3(0, -0.25f, 4.5f), Quaternion.identity, new Vector3(12, 0.5f, 11), ground);
        Box("Crate", new Vector3(-1.5f, 0.5f, 4), Quaternion.Euler(0, 20, 0), Vector3.one, Material(new Color(0.6f, 0.4f, 0.2f)));
        var prop = Box("Prop", new Vector3(0.4f, 0.15f, 2.8f), Quaternion.identity, Vector3.one * 0.3f, Material(new Color(0.2f, 0.5f, 0.8f)));
        var body = prop.AddComponent<Rigidbody>();
        body.mass = 2;
        var pillar = Box("Pillar", new Vector3(1.4f, 0.75f, 5.5f), Quaternion.identity, new Vector3(0.5f, 1.5f, 0.5f), ground);
        pillar.GetComponent<MeshFilter>().sharedMesh.UploadMeshData(true);
        var ramp = new GameObject("Ramp");
        ramp.transform.SetPositionAndRotation(new Vector3(2.2f, 0.35f, 3.8f), Quaternion.Euler(-20, 0, 0));
        ramp.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.1f, 2);

        // The terrain's first metre is flat under the floor's end, as ground often overlaps there.
        var heights = new float[17, 17];
        for (int row = 0; row < 17; row++)
            for (int column = 0; column < 17; column++)
                heights[row, column] = row < 3 ? 0 : 0.6f + 0.5f * Mathf.Sin(column * 0.7f) * Mathf.Cos(row * 0.5f) + row * 0.05f;
        var holes = new bool[16, 16];
        holes[3, 8] = holes[3, 9] = true;
        var data = new TerrainData { heights = heights, holes = holes, size = new Vector3(12, 2, 8) };
        var terrain = new GameObject("Terrain");
        terrain.transform.localPosition = new Vector3(-6, 0, 9);
        terrain.AddComponent<Terrain>().terrainData = data;
        terrain.AddComponent<TerrainCollider>().terrainData = data;

        var rig = new GameObject("[RigManager (Blank)]");
        Player.RigManager = rig.AddComponent<RigManager>();
        var head = Part(rig, "Head", new Vector3(0, 1.6f, 0), 15);
        var camera = head.AddComponent<Camera>();
        head.tag = "MainCamera";
        camera.stereoEnabled = true;
        camera.backgroundColor = new Color(0.55f, 0.7f, 0.9f);
        Player.Head = head.transform;
        Player.LeftController = Part(rig, "LeftController", new Vector3(-0.25f, 1.2f, 0.35f), 20).AddComponent<BaseController>();
        Player.RightController = Part(rig, "RightController", new Vector3(0.25f, 1.2f, 0.35f), 20).AddComponent<BaseController>();
        Player.LeftHand = Part(Player.LeftController.gameObject, "LeftHand", Vector3.zero, 0).AddComponent<Hand>();
        Player.RightHand = Part(Player.RightController.gameObject, "RightHand", Vector3.zero, 0).AddComponent<Hand>();
    }

    private static GameObject Part(GameObject parent, string name, Vector3 position, float pitch)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = position;
        part.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
        return part;
    }

    private static Material Material(Color color)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Checker" };
        texture.SetPixels(new[] { color, Color.white, Color.white, color });
        texture.Apply(false, true);
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { mainTexture = texture };
        material.SetColor("_BaseColor", color);
        return material;
    }

    // A unit cube on a renderer and a box collider.
    private static GameObject Box(string name, Vector3 position, Quaternion rotation, Vector3 scale, Material material)
    {
        var points = new List<Vector3>();
        var normals = new List<Vector3>();
        var uv = new List<Vector2>();
        var triangles = new List<int>();
        foreach (var normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            var side = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.5f ? Vector3.forward : Vector3.up);
            var across = Vector3.Cross(normal, side);
            int first = points.Count;
            foreach (var (u, v) in new[] { (-1, -1), (-1, 1), (1, 1), (1, -1) })
            {
                points.Add((normal + side * u + across * v) * 0.5f);
                normals.Add(normal);
                uv.Add(new Vector2((u + 1) / 2, (v + 1) / 2));
            }
            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }
        var mesh = new Mesh { name = name, vertices = points.ToArray(), normals = normals.ToArray(), uv = uv.ToArray() };
        mesh.triangles = triangles.ToArray();
        var box = new GameObject(name);
        box.transform.SetPositionAndRotation(position, rotation);
        box.transform.localScale = scale;
        box.AddComponent<MeshFilter>().sharedMesh = mesh;
        box.AddComponent<MeshRenderer>().sharedMaterial = material;
        box.AddComponent<BoxCollider>();
        return box;
    }
}

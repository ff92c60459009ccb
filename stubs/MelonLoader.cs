// Stand-in for MelonLoader: loading a mod assembly through its MelonInfo attribute, the logger (printed to the console),
// preferences in memory, coroutines stepped by the frame loop, and the UserData directory.
using System.Collections;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is dropped here, while MelonLoader's attribute keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null) =>
            (SystemType, Name, Version, Author) = (type, name, version, author);
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) => (Developer, Name) = (developer, name);
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class Melons
    {
        public static readonly List<MelonMod> Loaded = new();

        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new BadImageFormatException($"{assembly.GetName().Name} has no MelonInfo.");
            if (!assembly.GetCustomAttributes<MelonGameAttribute>().Any(game => game.Developer == "Stress Level Zero" && game.Name == "BONELAB"))
                throw new BadImageFormatException($"{info.Name} is not made for BONELAB.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            MelonLogger.Msg($"Melon loaded: {info.Name} v{info.Version} by {info.Author}");
            Loaded.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        public static void Unload(MelonMod mod)
        {
            mod.OnDeinitializeMelon();
            Loaded.Remove(mod);
        }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, object> entries = new();
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value) =>
            (MelonPreferences_Entry<T>)(entries.TryGetValue(identifier, out var entry) ? entry : entries[identifier] = new MelonPreferences_Entry<T> { Value = default_value });
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> categories = new();
        public static MelonPreferences_Category CreateCategory(string identifier) =>
            categories.TryGetValue(identifier, out var category) ? category : categories[identifier] = new();
    }

    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public IEnumerator Steps;
            public int Frame;
            public bool EndOfFrame;
        }

        private static readonly List<Routine> routines = new();
        private static int frame;

        public static object Start(IEnumerator steps)
        {
            var routine = new Routine { Steps = steps };
            routines.Add(routine);
            Advance(routine);
            return routine;
        }

        public static void Stop(object routine) => routines.Remove((Routine)routine);

        // Resumes the routines waiting for this point of the frame: after the update, or at its end.
        internal static void Step(bool endOfFrame)
        {
            if (!endOfFrame) frame++;
            foreach (var routine in routines.ToArray())
                if (routine.EndOfFrame == endOfFrame && routine.Frame < frame && routines.Contains(routine)) Advance(routine);
        }

        private static void Advance(Routine routine)
        {
            if (!routine.Steps.MoveNext()) { routines.Remove(routine); return; }
            routine.Frame = frame;
            // Only WaitForEndOfFrame is told apart here. Any other yielded value, WaitForSeconds
            // or a nested IEnumerator included, resumes after the next frame update. MelonLoader
            // instead waits out the seconds and runs a nested enumerator first.
            routine.EndOfFrame = routine.Steps.Current is UnityEngine.WaitForEndOfFrame;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}

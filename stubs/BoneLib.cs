// Stand-in for BoneLib: the player's rig, the level hooks, loading state, and BoneMenu pages whose elements the host finds by
// path and presses or sets.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public sealed class LevelInfo
    {
        public string title;
    }

    public static class Player
    {
        public static RigManager RigManager { get; internal set; }
        public static Transform Head { get; internal set; }
        public static Hand LeftHand { get; internal set; }
        public static Hand RightHand { get; internal set; }
        public static BaseController LeftController { get; internal set; }
        public static BaseController RightController { get; internal set; }
        public static GameObject GetObjectInHand(Hand hand) => hand == null ? null : hand.held;
    }

    public static class HelperMethods
    {
        internal static bool loading;
        public static bool IsLoading() => loading;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoading, OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        internal static void Loading(LevelInfo level) => OnLevelLoading?.Invoke(level);
        internal static void Loaded(LevelInfo level) => OnLevelLoaded?.Invoke(level);
        internal static void Unloaded() => OnLevelUnloaded?.Invoke();
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) => (ElementName, ElementColor) = (name, color);
        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public sealed class FunctionElement : Element
    {
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => Callback = callback;
        public Action Callback { get; }
    }

    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> callback;
        private T value;
        protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color) => (this.value, this.callback) = (value, callback);
        public T Value { get => value; set { this.value = Limit(value); callback?.Invoke(this.value); } }
        protected virtual T Limit(T value) => value;
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }
    }

    public sealed class StringElement : ValueElement<string>
    {
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color, value, callback) { }
    }

    public sealed class FloatElement : ValueElement<float>
    {
        private readonly float min, max;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color, value, callback) => (Increment, this.min, this.max) = (increment, min, max);
        public float Increment { get; }
        protected override float Limit(float value) => Mathf.Clamp(value, min, max);
    }

    public sealed class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color) => LinkedPage = page;
        public Page LinkedPage { get; }
    }

    public sealed class Page
    {
        private readonly List<Element> elements = new();
        public Page(string name, Color color) => (Name, Color) = (name, color);
        public static Page Root { get; internal set; }
        public string Name { get; }
        public Color Color { get; }
        public IReadOnlyList<Element> Elements => elements;

        private T Add<T>(T element) where T : Element
        {
            elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            if (createLink) Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) => Add(new StringElement(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, min, max, callback));
        public void RemovePage(Page page) => elements.RemoveAll(element => element is PageLinkElement link && link.LinkedPage == page);
        public void RemoveAll() => elements.Clear();

        // The element at a path of names below this page, e.g. "Viewfinder/Settings/Capture depth"; a name may hold a "/".
        public Element Find(string path) => elements.FirstOrDefault(e => e.ElementName == path) ?? elements.OfType<PageLinkElement>()
            .Where(link => path.StartsWith(link.ElementName + "/", StringComparison.Ordinal))
            .Select(link => link.LinkedPage.Find(path[(link.ElementName.Length + 1)..])).FirstOrDefault(found => found != null);
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; }
        public static void OpenPage(Page page) => CurrentPage = page;
    }
}

// Stand-in for Il2CppInterop and Il2CppSystem: the interop base, casts, type handles, arrays and lists the mod uses.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}.");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> : IEnumerable<T> where T : unmanaged
    {
        private readonly T[] items;
        public Il2CppStructArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        public Type(System.Type type) => SystemType = type;
        public System.Type SystemType { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

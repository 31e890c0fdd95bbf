// Stand-in for Il2CppInterop and the Il2CppSystem types it exposes: plain managed objects, no native runtime.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;
        private nint _pointer;

        /// <summary>The native object's address in the game; here a unique number per object.</summary>
        public nint Pointer => _pointer != 0 ? _pointer : _pointer = (nint)Interlocked.Increment(ref _nextPointer);

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public Il2CppReferenceArray(long size) => _items = new T[size];
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void CopyTo(T[] array, int index) => _items.CopyTo(array, index);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Types the plug-in registered; the managed runtime needs nothing more to use them.</summary>
        public static readonly HashSet<Type> RegisteredTypes = new();
        public static void RegisterTypeInIl2Cpp(Type type) => RegisteredTypes.Add(type);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    /// <summary>An Il2Cpp delegate: made from a managed Action by a cast, combined with +=.</summary>
    public class Action : Object
    {
        private readonly System.Action _action;
        public Action(System.Action action) => _action = action;
        public void Invoke() => _action?.Invoke();
        public static implicit operator Action(System.Action action) => action == null ? null : new Action(action);
        public static Action operator +(Action a, Action b) => a == null ? b : b == null ? a : new Action(a._action + b._action);
        public static Action operator -(Action a, Action b) => a == null || b == null ? a : new Action(a._action - b._action);
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>The Il2Cpp enumerator a coroutine runs on; wraps the managed one it was made from.</summary>
    public class IEnumerator : Object
    {
        public readonly System.Collections.IEnumerator Managed;
        public IEnumerator(System.Collections.IEnumerator managed) => Managed = managed;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

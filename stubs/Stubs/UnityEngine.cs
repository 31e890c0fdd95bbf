// Stand-in for the Unity engine's core (UnityEngine): objects, game objects and components with their messages,
// coroutines, frames, time and input. No renderer: materials, textures and meshes hold their data in managed memory.
using System.Collections;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        private int _id = Interlocked.Increment(ref _nextId);
        internal bool Destroyed;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;

        /// <summary>As in the engine, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// Unlike Unity, which destroys objects at the end of the current frame, this stub destroys
        /// at once: OnDisable and OnDestroy run inside the call, and the object compares equal to
        /// null right after it.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        /// <summary>
        /// The body is empty here, while Unity moves the object to a scene that is kept across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (original is GameObject go) return Engine.CloneTree(go, parent, instantiateInWorldSpace) as T;
            if (original is Component comp)
            {
                var clone = Engine.CloneTree(comp.gameObject, parent, instantiateInWorldSpace);
                return clone.GetComponents(comp.GetType())[Array.IndexOf(comp.gameObject.GetComponents(comp.GetType()), comp)] as T;
            }
            var copy = (T)original.CloneObject();
            copy.name = original.name + " (Clone)";
            return copy;
        }

        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = Interlocked.Increment(ref _nextId);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            var was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Engine.AddComponent(this, type);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public Component[] GetComponents(Type type) => Components.Where(c => !c.Destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Engine.Tree(this).Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.GetComponents(typeof(T))).Cast<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            // This walk also returns components on inactive objects, unlike Unity, whose
            // GetComponentInParent without an includeInactive argument skips inactive game
            // objects.
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(typeof(T)) is { } c) return (T)(object)c;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine) => Engine.StartCoroutine(this, routine.Managed);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new(1, 1, 1);
        public Vector3 position
        {
            // Unlike Unity, the world position here only adds the parents' positions and ignores
            // their rotation and scale; TransformPoint and Translate below likewise ignore
            // rotation and scale.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            var wasActive = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            // Only the world position is kept here, while Unity keeps the world rotation and scale
            // as well.
            if (worldPositionStays) position = world;
            if (wasActive != gameObject.activeInHierarchy) Engine.ActiveChanged(gameObject, !wasActive);
        }

        /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public void Translate(Vector3 translation) => position += translation;
        public Vector3 TransformPoint(Vector3 point) => position + point;
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }
    }

    /// <summary>
    /// The members here are numbered in order, while Unity's KeyCode gives them fixed integer
    /// values of its own, so casts between KeyCode and int do not match Unity's.
    /// </summary>
    public enum KeyCode { None, Backspace, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2 }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new();
        internal float WaitUntil;
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();
        internal static readonly HashSet<KeyCode> Pressed = new();
        /// <summary>
        /// Unlike Unity, which reads the keyboard, a key counts as down only during the Step after
        /// Engine.PressKey added it, and GetKeyDown is false outside Step because Step clears the
        /// set when it ends.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Application
    {
        /// <summary>
        /// Quit only raises this event in this stub; unlike Unity, the process keeps running and
        /// Step can still be called afterwards.
        /// </summary>
        public static event Action quitting;
        /// <summary>Ends the game: raises <see cref="quitting"/>.</summary>
        public static void Quit() => quitting?.Invoke();
    }

    /// <summary>
    /// maxTextureSize is a fixed number in this stub, while Unity reports the limit of the graphics
    /// device in use.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>The largest texture side the graphics device takes.</summary>
        public static int maxTextureSize => 16384;
    }

    /// <summary>
    /// The engine's player loop, which the host stand-in drives: component messages, frames, coroutines.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Behaviour> Behaviours = new();
        private static readonly HashSet<Behaviour> Started = new();
        private static readonly HashSet<Component> Awoken = new();
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Presses a key: GetKeyDown sees it during the next frame.</summary>
        public static void PressKey(KeyCode key) { lock (Input.Pressed) Input.Pressed.Add(key); }

        /// <summary>Runs one frame: Start for new behaviours, Update, coroutines; time moves on by deltaTime.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            lock (Input.Pressed) { Input.Down.UnionWith(Input.Pressed); Input.Pressed.Clear(); }
            var running = Coroutines.ToList();
            foreach (var b in Behaviours.ToList().Where(b => !b.Destroyed && b.isActiveAndEnabled && Started.Add(b)))
                Send(b, "Start");
            foreach (var b in Behaviours.ToList().Where(b => !b.Destroyed && b.isActiveAndEnabled && Started.Contains(b)))
                Send(b, "Update");
            foreach (var c in running.Where(c => !c.Done && Time.time >= c.WaitUntil))
                Advance(c);
            Coroutines.RemoveAll(c => c.Done);
            Input.Down.Clear();
        }

        internal static void Send(Component target, string message)
        {
            var type = target.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            method?.Invoke(target, null);
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A RectTransform takes the place of the object's Transform, keeping its place in the tree.
                var old = go.transform;
                if (old.GetType() == type) return old;
                var rt = (Transform)Activator.CreateInstance(type, true);
                rt.gameObject = go;
                rt.CopyFrom(old);
                var parent = old.parent;
                foreach (var child in old.Children.ToList()) child.SetParent(rt, false);
                old.SetParent(null, false);
                go.Components[go.Components.IndexOf(old)] = rt;
                go.transform = rt;
                rt.SetParent(parent, false);
                return rt;
            }
            var comp = (Component)Activator.CreateInstance(type, true);
            comp.gameObject = go;
            go.Components.Add(comp);
            if (comp is Behaviour b) Behaviours.Add(b);
            if (go.activeInHierarchy) Wake(comp);
            return comp;
        }

        private static void Wake(Component comp)
        {
            if (!Awoken.Add(comp)) return;
            Send(comp, "Awake");
            if (!comp.Destroyed && comp is Behaviour { enabled: true } b) Send(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject root, bool active)
        {
            bool Reached(GameObject g) => g == root || g.activeSelf && Reached(g.transform.parent.gameObject);
            foreach (var comp in Tree(root).Where(Reached).SelectMany(g => g.Components.ToList()))
            {
                if (comp.Destroyed) continue;
                if (active && !Awoken.Contains(comp)) Wake(comp);
                else if (comp is Behaviour { enabled: true } b) Send(b, active ? "OnEnable" : "OnDisable");
            }
        }

        internal static IEnumerable<GameObject> Tree(GameObject root)
        {
            yield return root;
            foreach (var child in root.transform.Children.ToList())
                foreach (var g in Tree(child.gameObject)) yield return g;
        }

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.Children.ToList()) Destroy(child.gameObject);
                foreach (var comp in go.Components.ToList()) Destroy(comp);
                go.transform.SetParent(null, false);
                go.Destroyed = true;
                return;
            }
            if (obj is Component c)
            {
                if (c is Behaviour { enabled: true } b && c.gameObject.activeInHierarchy && Awoken.Contains(c)) Send(b, "OnDisable");
                if (Awoken.Remove(c)) Send(c, "OnDestroy");
                if (c is Behaviour bh) { Behaviours.Remove(bh); Started.Remove(bh); }
                Coroutines.ForEach(r => r.Done |= r.Owner == c);
                // Unity refuses to destroy a Transform and logs an error; here the call on a live
                // object's Transform just returns and leaves the Transform in place.
                if (c is not Transform || c.gameObject.Destroyed) c.gameObject.Components.Remove(c);
                else return;
            }
            obj.Destroyed = true;
        }

        /// <summary>
        /// Clones a game object with its children and components, references inside the tree pointing to the clones.
        /// As in the engine, a script component is made anew and takes only its public fields from the original.
        /// </summary>
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clone = CloneObjects(original, map);
            clone.name = original.name + " (Clone)";
            foreach (var (source, copy) in map)
                if (copy is Component comp)
                    for (var t = comp.GetType(); t != typeof(Component); t = t.BaseType)
                    {
                        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly | (IsEngineType(t) ? BindingFlags.NonPublic : 0);
                        // For script components, private fields marked SerializeField are not
                        // copied here, although Unity copies them, and public fields of types
                        // Unity cannot serialize are copied here, although Unity leaves them at
                        // their initial values.
                        foreach (var f in t.GetFields(flags).Where(f => !f.IsInitOnly))
                            f.SetValue(comp, CopyValue(f.GetValue(source), map));
                    }
            clone.transform.SetParent(parent, worldPositionStays);
            if (clone.activeInHierarchy)
                foreach (var comp in Tree(clone).Where(g => g.activeInHierarchy).SelectMany(g => g.Components.ToList()))
                    Wake(comp);
            return clone;
        }

        private static bool IsEngineType(Type t) => t.Namespace is "UnityEngine" or "UnityEngine.UI" or "TMPro";

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.GetValueOrDefault(o, o);
                case Array array:
                    var copy = (Array)array.Clone();
                    for (var i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    return copy;
                case IEnumerable items when value.GetType().IsGenericType && value.GetType().GetMethod("Add") is { } add && add.GetParameters().Length == 1:
                    var list = Activator.CreateInstance(value.GetType());
                    foreach (var item in items) add.Invoke(list, new[] { CopyValue(item, map) });
                    return list;
                default: return value;
            }
        }

        private static GameObject CloneObjects(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name);
            go.Components.Clear();
            if (!original.activeSelf) go.SetActive(false);
            map[original] = go;
            foreach (var comp in original.Components)
            {
                var copy = IsEngineType(comp.GetType()) ? (Component)comp.CloneObject() : (Component)Activator.CreateInstance(comp.GetType(), true);
                copy.gameObject = go;
                go.Components.Add(copy);
                map[comp] = copy;
                if (copy is Transform t)
                {
                    go.transform = t;
                    typeof(Transform).GetField("_parent", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(t, null);
                    typeof(Transform).GetField(nameof(Transform.Children), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(t, new List<Transform>());
                }
                else if (copy is Behaviour b)
                {
                    typeof(Behaviour).GetField("_enabled", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(b, ((Behaviour)comp).enabled);
                    Behaviours.Add(b);
                }
            }
            foreach (var child in original.transform.Children)
                CloneObjects(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c != null) c.Done = true;
        }

        /// <summary>Runs a coroutine up to its next yield: null waits a frame, WaitForSeconds waits, an enumerator runs nested.</summary>
        private static void Advance(Coroutine c)
        {
            while (!c.Done)
            {
                // Unlike Unity, where deactivating the game object stops its coroutines, a
                // coroutine here ends only when its owner is destroyed, it is stopped or its
                // routine runs out.
                if (c.Owner == null) { c.Done = true; return; }
                var top = c.Stack.Peek();
                if (!top.MoveNext())
                {
                    c.Stack.Pop();
                    c.Done = c.Stack.Count == 0;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: c.Stack.Push(nested); continue;
                    case Il2CppSystem.Collections.IEnumerator wrapped: c.Stack.Push(wrapped.Managed); continue;
                    case WaitForSeconds wait: c.WaitUntil = Time.time + wait.Seconds; return;
                    // A yielded Coroutine or any other YieldInstruction just waits one frame here,
                    // whereas Unity waits for a yielded Coroutine to finish.
                    default: return;
                }
            }
        }
    }
}

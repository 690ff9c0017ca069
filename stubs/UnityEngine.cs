// Stand-in for the Unity engine (not rebuilt): objects with Unity's null, the GameObject/Component
// hierarchy and its look-ups, Instantiate, renderers and materials, LineRenderer, Camera, box
// raycasts, Time, Input, Cursor, and the frame step that the host calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        private bool _destroyed;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);

        // Unity's null: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => name;

        internal bool IsDestroyed => _destroyed;
        internal virtual void DestroyNow() { _destroyed = true; }

        /// <summary>
        /// The object, and for a GameObject its whole tree, is marked destroyed at once here; Unity
        /// waits until the end of the frame, so code after Destroy in the same frame sees a live
        /// object in Unity but null here.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.DestroyNow(); }
        /// <summary>
        /// Does nothing here, and EngineLoop.Reset still destroys such objects, unlike Unity, where
        /// they survive a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// The copy keeps the source's name and no Awake runs on its behaviours, unlike Unity,
        /// which appends "(Clone)" to the name and calls Awake on the behaviours of an active copy.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null) throw new ArgumentException("Instantiate: nothing to copy");
            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CloneTree(source, map);
            foreach (Object o in map.Values) Remap(o, map);
            Vector3 world = source.transform.position;
            copy.transform.SetParent(parent);
            if (worldPositionStays) copy.transform.position = world;
            return (T)map[original];
        }

        // Fields of a copy that point inside the original hierarchy are pointed at the copies.
        private static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(Il2CppObjectBase); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(copy);
                    if (v is Object o) { if (map.TryGetValue(o, out Object to)) f.SetValue(copy, to); }
                    else if (v is Array arr)
                    {
                        var fresh = (Array)arr.Clone();
                        for (int i = 0; i < fresh.Length; i++)
                            if (fresh.GetValue(i) is Object e && map.TryGetValue(e, out Object te)) fresh.SetValue(te, i);
                        f.SetValue(copy, fresh);
                    }
                    else if (v is IList list && v.GetType().IsGenericType)
                    {
                        var fresh = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list) fresh.Add(e is Object eo && map.TryGetValue(eo, out Object te) ? te : e);
                        f.SetValue(copy, fresh);
                    }
                    else if (v is IDictionary dict)
                    {
                        var fresh = (IDictionary)Activator.CreateInstance(v.GetType());
                        foreach (DictionaryEntry e in dict) fresh[e.Key] = e.Value;
                        f.SetValue(copy, fresh);
                    }
                }
            }
        }

        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.GiveNewPointer();
            return copy;
        }

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(GameObject.LiveComponents(false).Where(c => type.Managed.IsInstanceOfType(c)).ToArray<Object>());
    }

    public static class Resources
    {
        /// <summary>
        /// Lists only components of objects not destroyed, inactive ones included; Unity's also
        /// returns assets such as materials, shaders and prefabs.
        /// </summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(GameObject.LiveComponents(true).Where(c => type.Managed.IsInstanceOfType(c)).ToArray<Object>());
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        // The components of every object not destroyed; of active objects only, unless told otherwise.
        internal static IEnumerable<Component> LiveComponents(bool includeInactive) =>
            Live.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components);
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            Live.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        private GameObject(string name, bool active) { this.name = name; _active = active; Live.Add(this); }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the behaviours whose
        /// hierarchy changes state.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        private void Attach(Component c) { c.Owner = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type type) => AddComponent(type.Managed);
        /// <summary>
        /// Only Awake is called here; Unity also calls OnEnable when the object is active.
        /// </summary>
        private Component AddComponent(Type t)
        {
            // A behaviour of the plug-in is built through its (IntPtr) constructor, as the interop does.
            ConstructorInfo ptrCtor = t.GetConstructor(new[] { typeof(IntPtr) });
            var c = (Component)(ptrCtor != null ? ptrCtor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t, true));
            Attach(c);
            if (c is MonoBehaviour) EngineLoop.Call(c, "Awake");
            return c;
        }

        public Component GetComponent(Il2CppSystem.Type type) => Components.FirstOrDefault(c => type.Managed.IsInstanceOfType(c) && c != null);
        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault(c => (c as Object) != null);

        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (GameObject g in child.gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }

        public Component GetComponentInChildren(Il2CppSystem.Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class =>
            GetComponentsInChildren(new Il2CppSystem.Type(typeof(T)), includeInactive).OfType<T>().FirstOrDefault();
        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            new Il2CppReferenceArray<Component>(SelfAndDescendants(includeInactive).SelectMany(g => g.Components)
                .Where(c => type.Managed.IsInstanceOfType(c)).ToArray());

        public Component GetComponentInParent(Il2CppSystem.Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (IsDestroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToList()) c.MarkDestroyed();
            transform.SetParent(null);
            Live.Remove(this);
            base.DestroyNow();
        }

        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source._active);
            map[source] = copy;
            foreach (Component c in source.Components)
            {
                var cc = (Component)c.CloneRaw();
                copy.Attach(cc);
                map[c] = cc;
            }
            copy.transform.ResetLinks();
            foreach (Transform child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;
        public override string name { get => Owner != null ? Owner.name : ""; set { if (Owner != null) Owner.name = value; } }

        public Component GetComponent(Il2CppSystem.Type type) => Owner.GetComponent(type);
        public T GetComponent<T>() where T : class => Owner.GetComponent<T>();
        public Component GetComponentInChildren(Il2CppSystem.Type type) => Owner.GetComponentInChildren(type);
        public T GetComponentInChildren<T>() where T : class => Owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => Owner.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) => Owner.GetComponentsInChildren(type, includeInactive);

        internal void MarkDestroyed() { base.DestroyNow(); }
        internal override void DestroyNow()
        {
            if (this is Transform) return; // a GameObject's transform goes only with it, as in Unity
            Owner?.Components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward { get; set; } = Vector3.forward;
        public Vector3 position
        {
            // Adds the parent's position and nothing more; Unity also applies the parents'
            // rotation and scale, so localScale here has no effect on children.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Keeps localPosition, so the world position moves with the new parent; Unity's
        /// one-argument SetParent keeps the world position instead.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        internal void ResetLinks() { Children = new List<Transform>(); _parent = null; }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// Subtracts positions only, without the inverse rotation and scale that Unity applies.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get => new Vector2(localPosition.x, localPosition.y); set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> BuiltIn = new Dictionary<string, Shader>();
        /// <summary>
        /// Any non-empty name gives a shader, the same one for the same name; Unity returns null
        /// for a name it has no shader for.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!BuiltIn.TryGetValue(name, out Shader s) || s == null) BuiltIn[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// True only for a property set on this material or on the one it was copied from; Unity
        /// answers from the shader's properties, set or not.
        /// </summary>
        public bool HasProperty(string prop) => _colors.ContainsKey(prop) || _textures.ContainsKey(prop);
        public Color GetColor(string prop) => _colors.TryGetValue(prop, out Color c) ? c : default;
        public void SetColor(string prop, Color value) { _colors[prop] = value; }
        public Texture GetTexture(string prop) => _textures.TryGetValue(prop, out Texture t) ? t : null;
        public void SetTexture(string prop, Texture value) { _textures[prop] = value; }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>();
        public void SetColor(string prop, Color value) { Colors[prop] = value; }
        public Color GetColor(string prop) => Colors.TryGetValue(prop, out Color c) ? c : default;
        public bool HasColor(string prop) => Colors.ContainsKey(prop);
        public void Clear() { Colors.Clear(); }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center) { this.center = center; }
        public Vector3 center;
    }

    public class Renderer : Component
    {
        private Dictionary<string, Color> _block = new Dictionary<string, Color>();
        private Material _own;

        public bool isVisible { get; set; } = true;
        public Material sharedMaterial { get; set; }
        // The renderer's own copy of its material, made on first use, as Unity does.
        public Material material
        {
            get { if (_own == null && sharedMaterial != null) sharedMaterial = _own = new Material(sharedMaterial); return _own; }
            set { sharedMaterial = _own = value; }
        }
        /// <summary>
        /// A point at the transform's position; Unity's bounds enclose the rendered mesh.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position);

        public void GetPropertyBlock(MaterialPropertyBlock block)
        {
            block.Clear();
            foreach (var kv in _block) block.Colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block) { _block = new Dictionary<string, Color>(block.Colors); }
    }

    public class MeshRenderer : Renderer { }

    public enum LineAlignment { View, TransformZ }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
        public Vector3 GetPosition(int index) => _positions[index];
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first enabled camera on an active object; Unity's main is the first enabled camera
        /// tagged "MainCamera".
        /// </summary>
        public static Camera main =>
            GameObject.LiveComponents(false).OfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public class Collider : Component { }

    // An axis-aligned box: its transform's position and size (no rotation or scale).
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Collider2D : Behaviour { }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; }
        public Vector2 offset { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            bool hit = false;
            foreach (BoxCollider box in GameObject.LiveComponents(false).OfType<BoxCollider>())
            {
                Vector3 c = box.transform.position, h = box.size * 0.5f;
                if (!Slab(origin.x, d.x, c.x - h.x, c.x + h.x, out float n0, out float f0)) continue;
                if (!Slab(origin.y, d.y, c.y - h.y, c.y + h.y, out float n1, out float f1)) continue;
                if (!Slab(origin.z, d.z, c.z - h.z, c.z + h.z, out float n2, out float f2)) continue;
                float near = Math.Max(n0, Math.Max(n1, n2)), far = Math.Min(f0, Math.Min(f1, f2));
                if (near > far || far < 0f) continue;
                // A ray that starts inside a box hits it at distance 0 here; Unity's Raycast does
                // not report colliders that contain the ray's origin.
                float dist = Math.Max(near, 0f);
                if (dist > maxDistance || (hit && dist >= hitInfo.distance)) continue;
                hit = true;
                hitInfo = new RaycastHit { point = origin + d * dist, distance = dist };
            }
            return hit;
        }

        // The ray's entry and exit distances between two parallel planes.
        private static bool Slab(float o, float d, float min, float max, out float near, out float far)
        {
            if (Math.Abs(d) < 1e-8f)
            {
                near = float.NegativeInfinity; far = float.PositiveInfinity;
                return o >= min && o <= max;
            }
            float a = (min - o) / d, b = (max - o) / d;
            near = Math.Min(a, b); far = Math.Max(a, b);
            return true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)EngineLoop.Clock.Elapsed.TotalSeconds;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Cursor
    {
        /// <summary>
        /// Starts hidden here, and Reset hides it again; Unity's cursor starts visible.
        /// </summary>
        public static bool visible { get; set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    // The host's side of the engine: one frame step, and a fresh world.
    public static class EngineLoop
    {
        internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        // Advances Time, then calls Update on every enabled behaviour of an active object, then LateUpdate.
        public static void Step(float deltaTime, params KeyCode[] keysDown)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Input.Down.Clear();
            foreach (KeyCode k in keysDown) Input.Down.Add(k);
            // Start and the other messages are never sent here; Unity calls Start once before a
            // behaviour's first Update.
            foreach (string method in new[] { "Update", "LateUpdate" })
            {
                var behaviours = GameObject.LiveComponents(false).OfType<MonoBehaviour>().ToList();
                foreach (MonoBehaviour b in behaviours)
                    if (b != null && b.enabled && b.gameObject.activeInHierarchy) Call(b, method);
            }
            Input.Down.Clear();
        }

        // Destroys every object and sets the clock, keys and cursor back, for a new world.
        public static void Reset()
        {
            foreach (GameObject g in GameObject.Live.ToList()) Object.Destroy(g);
            Time.time = 0f; Time.deltaTime = 0f; Time.frameCount = 0;
            Input.Down.Clear();
            Cursor.visible = false;
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(object target, string method)
        {
            var key = (target.GetType(), method);
            if (!Methods.TryGetValue(key, out MethodInfo m))
                Methods[key] = m = key.Item1.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(method + " of " + target.GetType().Name + " threw: " + e.InnerException); }
        }
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent { }
}

namespace UnityEngine.UI
{
    // A UI picture; the settings rows' backgrounds.
    public class Image : Behaviour { }
}

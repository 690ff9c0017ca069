// Stand-in for Il2CppInterop and Il2CppSystem: the interop layer that wraps the game's IL2CPP objects.
// Here every object is a plain managed object; a pointer is a unique number and a cast is `as`.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private IntPtr _pointer;

        public Il2CppObjectBase() { _pointer = NewPointer(); }
        public Il2CppObjectBase(IntPtr pointer) { _pointer = pointer != IntPtr.Zero ? pointer : NewPointer(); }

        public IntPtr Pointer => _pointer;

        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _nextPointer, 16));
        internal void GiveNewPointer() { _pointer = NewPointer(); }

        /// <summary>
        /// The managed type decides here, and a match returns this same object; the real TryCast
        /// checks the IL2CPP class and, except for injected types, wraps the pointer in a new T.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using System.Collections.Generic;

    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        /// <summary>
        /// The array is wrapped, not copied, so setting an element here also changes the caller's
        /// array; the real Il2CppReferenceArray copies the elements into a new IL2CPP array.
        /// </summary>
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base((string[])items.Clone()) { }
        public Il2CppStringArray(long size) : base(new string[size]) { }
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    // The il2cpp_* calls answer from the object's real type: a "class" pointer is a handle to it,
    // its name and namespace come back as ANSI strings that the caller reads with Marshal.
    public static class IL2CPP
    {
        private static readonly Dictionary<IntPtr, System.Type> Classes = new Dictionary<IntPtr, System.Type>();
        private static readonly Dictionary<System.Type, IntPtr> ClassOf = new Dictionary<System.Type, IntPtr>();
        private static readonly Dictionary<IntPtr, IntPtr> Objects = new Dictionary<IntPtr, IntPtr>();
        private static readonly Dictionary<string, IntPtr> Strings = new Dictionary<string, IntPtr>();

        public static IntPtr Il2CppObjectBaseToPtr(Il2CppObjectBase obj)
        {
            if (obj == null) return IntPtr.Zero;
            IntPtr klass = ClassHandle(obj.GetType());
            lock (Objects) Objects[obj.Pointer] = klass;
            return obj.Pointer;
        }

        /// <summary>
        /// Only objects first passed to Il2CppObjectBaseToPtr have a class here, and any other
        /// pointer gives IntPtr.Zero; the real runtime reads the class of any live object.
        /// </summary>
        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            lock (Objects) return Objects.TryGetValue(obj, out var klass) ? klass : IntPtr.Zero;
        }

        public static IntPtr il2cpp_class_get_name(IntPtr klass) => Ansi(TypeOf(klass)?.Name);
        public static IntPtr il2cpp_class_get_namespace(IntPtr klass) => Ansi(TypeOf(klass)?.Namespace ?? "");

        private static IntPtr ClassHandle(System.Type t)
        {
            lock (Classes)
            {
                if (!ClassOf.TryGetValue(t, out var h))
                {
                    h = Il2CppObjectBase.NewPointer();
                    ClassOf[t] = h;
                    Classes[h] = t;
                }
                return h;
            }
        }

        private static System.Type TypeOf(IntPtr klass)
        {
            lock (Classes) return Classes.TryGetValue(klass, out var t) ? t : null;
        }

        private static IntPtr Ansi(string s)
        {
            if (s == null) return IntPtr.Zero;
            lock (Strings)
            {
                if (!Strings.TryGetValue(s, out var p)) { p = Marshal.StringToHGlobalAnsi(s); Strings[s] = p; }
                return p;
            }
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Nothing needs registering: the stand-in's engine builds behaviours from their managed type.
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        public Type(System.Type managed) { Managed = managed; }
        public System.Type Managed { get; }
    }

    public class Action<T>
    {
        private readonly System.Action<T> _action;
        public Action(System.Action<T> action) { _action = action; }
        public void Invoke(T arg) { _action?.Invoke(arg); }
        public static implicit operator Action<T>(System.Action<T> action) => action == null ? null : new Action<T>(action);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) { _items.Add(item); }
    }
}

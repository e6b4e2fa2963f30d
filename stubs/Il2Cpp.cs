// Stand-in for Il2CppInterop and Il2CppSystem: managed objects that carry a native pointer of their own,
// arrays laid out as IL2CPP lays them out in unmanaged memory, and the interop helpers the plug-in calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> Live = new();
        private static long _nextPointer = 0x10000;

        public IntPtr Pointer { get; private set; }

        protected Il2CppObjectBase()
        {
            Pointer = NewPointer();
            Live[Pointer] = this;
        }

        /// <summary>A wrapper of the object at the pointer: it takes over that object's state and stands
        /// for it from now on. A pointer that holds nothing yet is given to this object.</summary>
        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            if (Live.TryGetValue(pointer, out var existing) && existing != this)
            {
                for (Type type = GetType(); type != null && type != typeof(Il2CppObjectBase); type = type.BaseType)
                {
                    if (!type.IsInstanceOfType(existing)) continue;
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(this, field.GetValue(existing));
                }
                existing.Rewrapped(this);
            }
            Live[pointer] = this;
        }

        internal void SetPointer(IntPtr pointer)
        {
            Pointer = pointer;
            Live[pointer] = this;
        }

        public static IntPtr NewPointer() => new IntPtr(_nextPointer += 16);

        /// <summary>Called on the old wrapper when a new one takes its object over.</summary>
        protected virtual void Rewrapped(Il2CppObjectBase wrapper) { }

        /// <summary>
        /// A cast here succeeds only when the last wrapper registered for the pointer already is a
        /// T, and otherwise gives null; Il2CppInterop checks the object's native class and makes a
        /// wrapper of T for it.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase =>
            Live.TryGetValue(Pointer, out var live) ? live as T : this as T;

        public Il2CppSystem.Type GetIl2CppType() => Il2CppSystem.Type.Of(GetType());
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public sealed class Type
    {
        public System.Type ManagedType { get; }
        private Type(System.Type type) => ManagedType = type;
        public string Name => ManagedType.Name;
        public static Type Of(System.Type type) => new(type);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();
        public void Insert(int index, T item) => _items.Insert(index, item);
        public int IndexOf(T item) => _items.IndexOf(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>IL2CPP's array layout: the element count as a 64-bit integer 24 bytes from the pointer,
    /// the elements from byte 32.</summary>
    public sealed unsafe class Il2CppStructArray<T> : Il2CppSystem.Object where T : unmanaged
    {
        private const int LengthOffset = 24;
        private const int DataOffset = 32;

        public Il2CppStructArray(long size) : base(Allocate(size)) { }

        private static IntPtr Allocate(long size)
        {
            IntPtr memory = Marshal.AllocHGlobal((IntPtr)(DataOffset + size * sizeof(T)));
            new Span<byte>((void*)memory, (int)(DataOffset + size * sizeof(T))).Clear();
            *(long*)((byte*)memory + LengthOffset) = size;
            return memory;
        }

        public int Length => (int)*(long*)((byte*)Pointer + LengthOffset);

        public T this[int index]
        {
            get => *Element(index);
            set => *Element(index) = value;
        }

        private T* Element(int index)
        {
            if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
            return (T*)((byte*)Pointer + DataOffset) + index;
        }

        public static implicit operator Il2CppStructArray<T>(T[] values)
        {
            var array = new Il2CppStructArray<T>(values.Length);
            for (int i = 0; i < values.Length; i++) array[i] = values[i];
            return array;
        }

        public T[] ToArray()
        {
            var values = new T[Length];
            for (int i = 0; i < values.Length; i++) values[i] = this[i];
            return values;
        }
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppSystem.Object where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        /// <summary>
        /// The conversion wraps the given array itself, so writes through either one reach both;
        /// Il2CppInterop copies the elements into a new native array.
        /// </summary>
        public static implicit operator Il2CppReferenceArray<T>(T[] values) => new(values);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => Il2CppSystem.Type.Of(type);
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>
        /// This gives a plain managed delegate of type T over the same target and method, so it
        /// throws when the signatures differ; Il2CppInterop builds a native delegate that calls
        /// into the managed one.
        /// </summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            // Only the type is noted here; no native class is made for it.
            Registered.Add(typeof(T));
        }

        public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.Contains(type);
    }
}

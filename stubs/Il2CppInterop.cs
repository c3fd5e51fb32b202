// Stand-in for Il2CppInterop, the bridge between managed plug-ins and the game's IL2CPP objects: the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }
        public IntPtr Pointer { get; }
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Native memory laid out as an IL2CPP array: a header holding the length, then the elements.</summary>
    public unsafe class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        private const int Header = 16;

        public Il2CppStructArray(IntPtr pointer) : base(pointer) { }
        public Il2CppStructArray(long length) : base(Allocate(length)) { }

        private static IntPtr Allocate(long length)
        {
            var p = (IntPtr)NativeMemory.AllocZeroed((nuint)(Header + length * sizeof(T)));
            *(long*)p = length;
            return p;
        }

        public int Length => (int)*(long*)Pointer;

        public T this[int index]
        {
            get => ((Span<T>)this)[index];
            set => ((Span<T>)this)[index] = value;
        }

        public static implicit operator Span<T>(Il2CppStructArray<T> array) =>
            new((byte*)array.Pointer + Header, array.Length);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

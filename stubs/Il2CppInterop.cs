// Stand-in for Il2CppInterop, which wraps the game's native IL2CPP objects for managed mods.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        public IntPtr Pointer { get; } = (IntPtr)(_next += 16); // made up, distinct per object
        public bool WasCollected { get; internal set; }
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(long size) => _items = new T[size];
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
    }
}

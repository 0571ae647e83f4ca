/*
 * Stand-in for Il2CppInterop: every wrapped object gets a unique fake native pointer, and WasCollected turns true once
 * the object is destroyed. Arrays are managed arrays, delegates convert by re-binding their method, and injected
 * types need no registration because the stand-in's components are plain managed objects.
 */
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        static long _nextPointer = 0x10000;

        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Add(ref _nextPointer, 16);
        public bool WasCollected { get; internal set; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        readonly T[] _items;
        public Il2CppStructArray(long size) => _items = new T[size];
        public int Length => _items.Length;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

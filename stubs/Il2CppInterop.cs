// Stand-in for Il2CppInterop: with no IL2CPP runtime, managed types stand for themselves, a cast is a
// plain type test, and registering an injected type only records it.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> Registered = new();
        public static bool IsTypeRegisteredInIl2Cpp<T>() => Registered.Contains(typeof(T));
        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

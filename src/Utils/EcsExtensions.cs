/*
 * Extension methods that read, write and query components and buffers on an Entity in the captured
 * client world. Component types are resolved through Il2CppType.Of, so the managed T maps to the
 * game's registered type. Every method except Exists goes through Plugin.EntityManager, which
 * throws once the session has ended, so they are meant for use inside a live session.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using PrivaFen.Models;
using Unity.Entities;

namespace PrivaFen.Utils;

static class EcsExtensions
{
  /// <summary>
  /// Builds a new ComponentType on every call; nothing is cached.
  /// </summary>
  static int TypeIndexOf<T>() => new ComponentType(Il2CppType.Of<T>()).TypeIndex;
  static ComponentType TypeOf<T>() => new(Il2CppType.Of<T>());

  /// <summary>
  /// Reads the component data for a struct type T by raw pointer.
  /// </summary>
  internal static T Read<T>(this Entity self) where T : struct
  {
    unsafe
    {
      // Treats the raw read-only pointer as a T, so T's layout must match the game's component
      // exactly; the value returned is a copy.
      return Unsafe.AsRef<T>(Plugin.EntityManager.GetComponentDataRawRO(self, TypeIndexOf<T>()));
    }
  }

  /// <summary>
  /// Writes the component data for a struct type T by raw pointer.
  /// </summary>
  internal static void Write<T>(this Entity self, T value) where T : struct
  {
    unsafe
    {
      // Marshals the struct into a stack buffer of its unmanaged size, then copies exactly that
      // many bytes into the component.
      int size = Marshal.SizeOf<T>();
      byte* ptr = stackalloc byte[size];
      Marshal.StructureToPtr(value, (IntPtr)ptr, false);
      Plugin.EntityManager.SetComponentDataRaw(self, TypeIndexOf<T>(), ptr, size);
    }
  }

  internal static void With<T>(this Entity self, RefAction<T> edit) where T : struct
  {
    unsafe
    {
      EntityManager em = Plugin.EntityManager;
      // Copies the component out through the read-write pointer, lets edit change the copy by ref,
      // then writes the whole struct back.
      T data = Marshal.PtrToStructure<T>((IntPtr)em.GetComponentDataRawRW(self, TypeIndexOf<T>()));
      edit(ref data);
      em.SetComponentData(self, data);
    }
  }

  internal static bool Has<T>(this Entity self)
  {
    return Plugin.EntityManager.HasComponent(self, TypeOf<T>());
  }

  internal static bool TryGetComponent<T>(this Entity self, out T value) where T : struct
  {
    bool exists = self.Has<T>();
    // value is default when the component is absent.
    value = exists ? self.Read<T>() : default;
    return exists;
  }

  /// <summary>
  /// Gets the read-write buffer for a struct type T.
  /// </summary>
  internal static DynamicBuffer<T> ReadBuffer<T>(this Entity self) where T : struct
  {
    // false requests a writable buffer.
    return Plugin.EntityManager.GetBuffer<T>(self, false);
  }

  internal static DynamicBuffer<T> AddBuffer<T>(this Entity self) where T : struct
  {
    return Plugin.EntityManager.AddBuffer<T>(self);
  }

  internal static bool TryGetBuffer<T>(this Entity self, out DynamicBuffer<T> buffer) where T : struct
  {
    return Plugin.EntityManager.TryGetBuffer(self, out buffer);
  }

  internal static bool TryGetBufferReadOnly<T>(this Entity self, out DynamicBuffer<T> buffer) where T : struct
  {
    return Plugin.EntityManager.TryGetBufferReadOnly(self, out buffer);
  }

  internal static void Add<T>(this Entity self)
  {
    Plugin.EntityManager.AddComponent(self, TypeOf<T>());
  }

  internal static void Remove<T>(this Entity self)
  {
    Plugin.EntityManager.RemoveComponent(self, TypeOf<T>());
  }

  internal static bool Exists(this Entity self)
  {
    // Unlike the other helpers this uses TryGetEntityManager, so it returns false instead of
    // throwing after the session ends.
    if (!Plugin.TryGetEntityManager(out EntityManager em) || self == Entity.Null)
    {
      return false;
    }

    // A negative index or one at or past EntityCapacity returns false before em.Exists is called.
    return self.Index >= 0 && self.Index < em.EntityCapacity && em.Exists(self);
  }
}

// Stand-in for Unity.Entities and Unity.Collections: a small in-memory entity store. Components are
// blittable structs kept in unmanaged memory by type index (so the plug-in's raw-pointer reads and
// writes work), buffers are lists, and a query lists the entities that carry all of its types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable
    {
        readonly T[] _items;
        public NativeArray(T[] items) { _items = items; }
        public int Length => _items?.Length ?? 0;
        public T this[int index] => _items[index];
        /// <summary>
        /// Dispose releases nothing, and the array can still be read after it, unlike Unity's
        /// NativeArray, which frees its memory on Dispose so that later reads are invalid.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>UTF-8 text of up to 509 bytes, held inline so a component that carries it stays blittable.</summary>
    public unsafe struct FixedString512Bytes
    {
        ushort _length;
        fixed byte _bytes[510];

        public FixedString512Bytes(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            _length = (ushort)Math.Min(bytes.Length, 509);
            fixed (byte* to = _bytes)
                for (var i = 0; i < _length; i++) to[i] = bytes[i];
        }

        public string Value
        {
            get { fixed (byte* from = _bytes) return Encoding.UTF8.GetString(from, _length); }
        }

        public static implicit operator FixedString512Bytes(string text) => new FixedString512Bytes(text);
        public override string ToString() => Value;
    }
}

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public bool Equals(Entity o) => Index == o.Index && Version == o.Version;
        public override bool Equals(object o) => o is Entity e && Equals(e);
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    public struct ComponentType
    {
        public enum AccessMode { ReadWrite, ReadOnly, Exclude }

        static readonly List<Type> Types = new() { null };
        internal static Type TypeOf(int index) => Types[index];

        public int TypeIndex;

        /// <summary>
        /// accessMode is dropped, so every type counts as read-write. A type passed to a query with
        /// Exclude is therefore required there, not excluded as it is in Unity.
        /// </summary>
        public ComponentType(Type type, AccessMode accessMode = AccessMode.ReadWrite)
        {
            lock (Types)
            {
                TypeIndex = Types.IndexOf(type);
                if (TypeIndex < 0) { Types.Add(type); TypeIndex = Types.Count - 1; }
            }
        }

        internal static ComponentType Of<T>() => new ComponentType(typeof(T));
    }

    /// <summary>A list of elements on one entity; an element is copied out and written back by index.</summary>
    public struct DynamicBuffer<T> where T : struct
    {
        readonly List<T> _items;
        internal DynamicBuffer(List<T> items) { _items = items; }
        public int Length => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
    }

    public struct EntityQuery
    {
        readonly World _world;
        readonly int[] _all;
        internal EntityQuery(World world, params ComponentType[] all) { _world = world; _all = all.Select(t => t.TypeIndex).ToArray(); }

        public Collections.NativeArray<Entity> ToEntityArray(Collections.Allocator allocator)
        {
            var store = _world.Store;
            var all = _all;
            return new Collections.NativeArray<Entity>(store.Live().Where(e => all.All(t => store.Has(e, t))).ToArray());
        }
    }

    public struct EntityManager
    {
        readonly World _world;
        internal EntityManager(World world) { _world = world; }
        EntityStore Store => _world.Store;

        public int EntityCapacity => Store.Capacity;
        public EntityQuery CreateEntityQuery(params ComponentType[] all) => new EntityQuery(_world, all);
        public bool Exists(Entity e) => Store.Exists(e);
        public Entity CreateEntity(params ComponentType[] types) => Store.Create(types);
        public void DestroyEntity(Entity e) => Store.Destroy(e);
        public bool HasComponent(Entity e, ComponentType type) => Store.Has(e, type.TypeIndex);
        public void AddComponent(Entity e, ComponentType type) => Store.Add(e, type.TypeIndex);
        public void RemoveComponent(Entity e, ComponentType type) => Store.Remove(e, type.TypeIndex);
        public unsafe void* GetComponentDataRawRO(Entity e, int typeIndex) => Store.Pointer(e, typeIndex);
        /// <summary>
        /// This gives the same pointer as the read-only call, because this store keeps no change
        /// versions. In Unity, read-write access also marks the component's chunk as changed.
        /// </summary>
        public unsafe void* GetComponentDataRawRW(Entity e, int typeIndex) => Store.Pointer(e, typeIndex);

        public unsafe void SetComponentDataRaw(Entity e, int typeIndex, void* data, int size) =>
            Buffer.MemoryCopy(data, Store.Pointer(e, typeIndex), size, size);

        public unsafe T GetComponentData<T>(Entity e) where T : struct =>
            Marshal.PtrToStructure<T>((IntPtr)Store.Pointer(e, ComponentType.Of<T>().TypeIndex));

        public unsafe void SetComponentData<T>(Entity e, T value) where T : struct =>
            Marshal.StructureToPtr(value, (IntPtr)Store.Pointer(e, ComponentType.Of<T>().TypeIndex), false);

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : struct => new(Store.Buffer<T>(e, true));

        /// <summary>
        /// isReadOnly is ignored, so writes through the returned buffer land, and the same holds
        /// for TryGetBufferReadOnly. Unity, with its safety checks on, rejects writes to a
        /// read-only buffer.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity e, bool isReadOnly = false) where T : struct =>
            new(Store.Buffer<T>(e, false) ?? throw new ArgumentException($"{e} has no buffer of {typeof(T).Name}"));

        public bool TryGetBuffer<T>(Entity e, out DynamicBuffer<T> buffer) where T : struct
        {
            var items = Store.Buffer<T>(e, false);
            buffer = items == null ? default : new DynamicBuffer<T>(items);
            return items != null;
        }

        public bool TryGetBufferReadOnly<T>(Entity e, out DynamicBuffer<T> buffer) where T : struct => TryGetBuffer(e, out buffer);
    }

    /// <summary>The entities of one world: per entity, its components' bytes and its buffers.</summary>
    sealed unsafe class EntityStore
    {
        readonly List<int> _versions = new() { 0 };
        readonly Dictionary<int, Dictionary<int, IntPtr>> _components = new();
        /// <summary>
        /// Buffers are kept apart from components, keyed by element type, so HasComponent and
        /// queries never see a buffer here. In Unity, a buffer's element type is a component type
        /// that both of them match.
        /// </summary>
        readonly Dictionary<int, Dictionary<Type, object>> _buffers = new();

        public int Capacity => _versions.Count;
        public bool Exists(Entity e) => e.Index > 0 && e.Index < _versions.Count && _versions[e.Index] == e.Version && _components.ContainsKey(e.Index);
        public IEnumerable<Entity> Live() => _components.Keys.OrderBy(i => i).Select(i => new Entity { Index = i, Version = _versions[i] }).ToList();

        public Entity Create(ComponentType[] types)
        {
            _versions.Add(1);
            var e = new Entity { Index = _versions.Count - 1, Version = 1 };
            _components[e.Index] = new Dictionary<int, IntPtr>();
            _buffers[e.Index] = new Dictionary<Type, object>();
            foreach (var t in types) Add(e, t.TypeIndex);
            return e;
        }

        public void Destroy(Entity e)
        {
            if (!Exists(e)) return;
            foreach (var p in _components[e.Index].Values) NativeMemory.Free((void*)p);
            _components.Remove(e.Index);
            _buffers.Remove(e.Index);
            _versions[e.Index]++;
        }

        public bool Has(Entity e, int typeIndex) => Exists(e) && _components[e.Index].ContainsKey(typeIndex);

        public void Add(Entity e, int typeIndex)
        {
            if (!Exists(e) || Has(e, typeIndex)) return;
            var size = (nuint)Math.Max(1, Marshal.SizeOf(ComponentType.TypeOf(typeIndex)));
            _components[e.Index][typeIndex] = (IntPtr)NativeMemory.AllocZeroed(size);
        }

        public void Remove(Entity e, int typeIndex)
        {
            if (!Has(e, typeIndex)) return;
            NativeMemory.Free((void*)_components[e.Index][typeIndex]);
            _components[e.Index].Remove(typeIndex);
        }

        public void* Pointer(Entity e, int typeIndex) =>
            Has(e, typeIndex) ? (void*)_components[e.Index][typeIndex]
                : throw new ArgumentException($"{e} has no {ComponentType.TypeOf(typeIndex)?.Name}");

        public List<T> Buffer<T>(Entity e, bool create)
        {
            if (!Exists(e)) return null;
            var buffers = _buffers[e.Index];
            if (buffers.TryGetValue(typeof(T), out var found)) return (List<T>)found;
            if (!create) return null;
            var list = new List<T>();
            buffers[typeof(T)] = list;
            return list;
        }

        public void Clear()
        {
            foreach (var e in Live().ToList()) Destroy(e);
        }
    }

    public class World : IDisposable
    {
        static ulong _sequence;
        internal readonly EntityStore Store = new();
        readonly List<ComponentSystemBase> _systems = new();

        public string Name { get; }
        public bool IsCreated { get; private set; } = true;
        public ulong SequenceNumber { get; } = ++_sequence;
        public EntityManager EntityManager => IsCreated ? new EntityManager(this) : throw new ObjectDisposedException(Name);

        public World(string name) { Name = name; }

        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => _systems.OfType<T>().FirstOrDefault();

        /// <summary>Adds a system to this world, as the game's bootstrap does.</summary>
        public T AddSystem<T>(T system) where T : ComponentSystemBase
        {
            system.World = this;
            _systems.Add(system);
            return system;
        }

        public void Dispose()
        {
            if (!IsCreated) return;
            Store.Clear();
            IsCreated = false;
        }
    }

    public abstract class ComponentSystemBase
    {
        public World World { get; internal set; }
    }

    public abstract class SystemBase : ComponentSystemBase { }
}

// Stand-in for the game client's types (ProjectM, Stunlock, VersionString): the components, systems
// and views that the plug-in reads or patches. Components are blittable, as the entity store needs.
// Patched methods are not inlined, so Harmony's patches run; the client stand-in calls them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>The main menu's version label, whose text carries the game's font.</summary>
public class VersionString : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

namespace Stunlock.Core
{
    public struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public int GuidHash;
        public PrefabGUID(int guidHash) { GuidHash = guidHash; }
        public bool Equals(PrefabGUID o) => GuidHash == o.GuidHash;
        public override bool Equals(object o) => o is PrefabGUID g && Equals(g);
        public override int GetHashCode() => GuidHash;
    }
}

namespace Stunlock.Localization
{
    public struct LocalizationKey
    {
        internal string Key;
        public LocalizationKey(string key) { Key = key; }
        public bool IsEmpty => string.IsNullOrEmpty(Key);
    }

    /// <summary>The game's text table; an unknown key reads as "LocalizationKey.Empty".</summary>
    public static class Localization
    {
        public static readonly Dictionary<string, string> Table = new();
        public static string Get(LocalizationKey key) => key.Key != null && Table.TryGetValue(key.Key, out var text) ? text : "LocalizationKey.Empty";
    }
}

namespace ProjectM
{
    public struct ModifiableFloat
    {
        public float _Value;
        public float Value => _Value;
        public ModifiableFloat(float value) { _Value = value; }
    }

    public struct ModifiablePrefabGUID
    {
        public PrefabGUID _Value;
    }

    /// <summary>An entity reference as the network sends it.</summary>
    public struct NetworkedEntity
    {
        public Entity _Entity;
        public NetworkedEntity(Entity entity) { _Entity = entity; }
        public Entity GetEntityOnServer() => _Entity;
    }

    public struct Health
    {
        public float Value;
        public ModifiableFloat MaxHealth;
        [MarshalAs(UnmanagedType.U1)] public bool IsDead;
    }

    public struct Equipment
    {
        public ModifiableFloat ArmorLevel, WeaponLevel, SpellLevel;
        public float GetFullLevel() => ArmorLevel.Value + WeaponLevel.Value + SpellLevel.Value;
    }

    public struct FollowerBuffer { public NetworkedEntity Entity; }
    public struct AbilityGroupSlotBuffer { public NetworkedEntity GroupSlotEntity; public PrefabGUID BaseAbilityGroupOnSlot; }
    public struct AbilityGroupSlot { public ModifiablePrefabGUID GroupGuid; public NetworkedEntity StateEntity; }
    public struct AbilityStateBuffer { public NetworkedEntity StateEntity; }
    public struct AbilityChargesData { public int MaxCharges; }
    public struct AbilityChargesState { public int CurrentCharges; public float ChargeTime; }
    public struct AbilityCooldownState { public double CooldownEndTime; public float CurrentCooldown; }
    public struct AbilityCooldownData { public ModifiableFloat Cooldown; }
    /// <summary>One input of a recipe, on the recipe's prefab entity.</summary>
    public struct RecipeRequirementBuffer { public PrefabGUID Guid; public int Amount; }
    public struct LocalUser { }
    public struct LocalCharacter { }

    public struct ServerTime { public double TimeOnServer; }

    public sealed class ClientGameManager
    {
        public ServerTime ServerTime { get; set; }
    }

    public interface IInputContext { }

    public enum ButtonInputAction { None, Primary, Ability1, Ability2, Ability3, Ability4 }

    public class InputActionSystem : SystemBase
    {
        readonly List<IInputContext> _contexts = new();
        public readonly Dictionary<InputAction, ButtonInputAction> _ButtonInputActions = new();
        public bool HasLoadedInputActions => _ButtonInputActions.Count > 0;

        /// <summary>Gameplay input is blocked while any context is registered over it.</summary>
        public bool Blocked => _contexts.Count > 0;

        public bool IsContextRegistered(IInputContext context) => _contexts.Contains(context);
        public void AddInputContext(IInputContext context, World world, int priority) => _contexts.Add(context);
        public void RemoveInputContext(IInputContext context) => _contexts.Remove(context);
    }

    public class GameplayInputSystem : SystemBase
    {
        public InputActionSystem _InputActionSystem => World.GetExistingSystemManaged<InputActionSystem>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    public class CommonClientDataSystem : SystemBase
    {
        public EntityQuery __query_1840110770_0 => World.EntityManager.CreateEntityQuery(ComponentType.Of<LocalUser>());
        public EntityQuery __query_1840110770_1 => World.EntityManager.CreateEntityQuery(ComponentType.Of<LocalCharacter>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() { }
    }

    public class ManagedItemData
    {
        public LocalizationKey Name;
        public Sprite Icon;
    }

    public class ManagedCharacterHUD
    {
        public LocalizationKey Name;
    }

    /// <summary>The game's data by prefab and kind.</summary>
    public class ManagedDataRegistry
    {
        readonly Dictionary<(Type, int), object> _data = new();

        public void Register<T>(PrefabGUID guid, T data) where T : class => _data[(typeof(T), guid.GuidHash)] = data;

        public T GetOrDefault<T>(PrefabGUID guid, T defaultValue) where T : class =>
            _data.TryGetValue((typeof(T), guid.GuidHash), out var found) ? (T)found : defaultValue;

        public T GetOrDefaultWithoutLogging<T>(PrefabGUID guid) where T : class => GetOrDefault<T>(guid, null);
    }

    public class GameDataSystem : SystemBase
    {
        public ManagedDataRegistry ManagedDataRegistry { get; } = new();
    }
}

namespace ProjectM.Shared
{
    public class ManagedUnitBloodTypeData
    {
        public LocalizationKey Name;
    }
}

namespace ProjectM.Network
{
    public enum ChatMessageType { Global, Local, Team, Whisper, System }
    public enum ServerChatMessageType { Global, Local, Team, Whisper, System, WhisperFrom, WhisperTo }

    public struct NetworkId { public int Normal; }
    public struct User { public ulong PlatformId; }
    public struct FromCharacter { public Entity User; public Entity Character; }
    public struct SendNetworkEventTag { }

    public struct NetworkEventType
    {
        [MarshalAs(UnmanagedType.U1)] public bool IsAdminEvent;
        [MarshalAs(UnmanagedType.U1)] public bool IsDebugEvent;
        public int EventId;
    }

    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 101;
    }

    public struct ChatMessageEvent
    {
        public ChatMessageType MessageType;
        public FixedString512Bytes MessageText;
        public NetworkId ReceiverEntity;
    }

    public struct ChatMessageServerEvent
    {
        public ServerChatMessageType MessageType;
        public FixedString512Bytes MessageText;
    }
}

namespace ProjectM.UI
{
    public class ClientChatSystem : SystemBase
    {
        /// <summary>The input context the chat box registers while it has focus: gameplay input pauses under it.</summary>
        public class ChatFocusedInputContext : Il2CppObjectBase, IInputContext { }

        public EntityQuery _ReceiveChatMessagesQuery => World.EntityManager.CreateEntityQuery(ComponentType.Of<ChatMessageServerEvent>());

        /// <summary>The chat box: every server message this system received, oldest first.</summary>
        public readonly List<string> Shown = new();

        /// <summary>The messages received this frame go into the chat box.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void OnUpdate()
        {
            var em = World.EntityManager;
            var entities = _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
            for (var i = 0; i < entities.Length; i++)
            {
                var message = *(ChatMessageServerEvent*)em.GetComponentDataRawRO(entities[i], ComponentType.Of<ChatMessageServerEvent>().TypeIndex);
                Shown.Add(message.MessageText.Value);
                em.DestroyEntity(entities[i]);
            }
        }
    }

    public class UICanvasBase : MonoBehaviour
    {
        public Transform HUDMenuParent;
    }

    public class UICanvasSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateHideIfDisabled(UICanvasBase canvas) { }
    }

    public class EscapeMenuView : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    public class CharacterHUDEntry : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }
    }
}

namespace ProjectM.Scripting
{
    public class ClientScriptMapper : SystemBase
    {
        public ClientGameManager _ClientGameManager { get; } = new();
    }
}

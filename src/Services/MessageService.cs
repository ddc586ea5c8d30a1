using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using PrivaFen.Utils;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using static ProjectM.Network.ChatMessageType;

namespace PrivaFen.Services;

/// <remarks>
/// Sends a command as the LOCAL player: a ChatMessageEvent entity shaped the way the client's own chat
/// builds one. The local user and character are handed in from the session's own spawns.</remarks>
internal static class MessageService
{
    private static Entity _user;
    private static Entity _character;
    private static bool _ready;
    private static bool _pumpHooked;

    private const ComponentType.AccessMode In = ComponentType.AccessMode.ReadOnly;

    private static readonly Queue<(string Text, bool IsProbe)> _outbox = new();
    /// <summary>
    /// MinValue lets the first pass after Destroy send at once.
    /// </summary>
    private static DateTime _lastPass = DateTime.MinValue;

    private static readonly ComponentType[] EventShape =
    {
        new ComponentType(Il2CppType.Of<FromCharacter>(), In),
        new ComponentType(Il2CppType.Of<NetworkEventType>(), In),
        new ComponentType(Il2CppType.Of<SendNetworkEventTag>(), In),
        new ComponentType(Il2CppType.Of<ChatMessageEvent>(), In),
    };

    /// <summary>
    /// Both handles and an active client world are needed.
    /// </summary>
    internal static bool IsReady => _ready && Plugin.HasActiveClientWorld;
    internal static Entity LocalUser => _user;

    internal static void EnqueueMessage(string text) => _outbox.Enqueue((text, false));
    internal static void EnqueueProbe(string text) => _outbox.Enqueue((text, true));

    internal static void StartPump()
    {
        // Hooked once; Pump stays on the tick for the rest of the process.
        if (_pumpHooked) return;
        _pumpHooked = true;
        SessionTick.Frame += Pump;
    }

    internal static void SetUser(Entity user)
    {
        _user = user;
        RefreshReady();
    }

    internal static void SetCharacter(Entity character)
    {
        _character = character;
        RefreshReady();
    }

    internal static void Destroy()
    {
        _user = Entity.Null;
        _character = Entity.Null;
        // Queued commands do not carry over into the next session.
        _outbox.Clear();
        _ready = false;
        _lastPass = DateTime.MinValue;
    }

    private static void RefreshReady() =>
        _ready = _user != Entity.Null && _character != Entity.Null;

    /// <remarks>
    /// Sends one queued message per command delay, once both handles are known.
    /// </remarks>
    private static void Pump()
    {
        // While not ready, the queue is kept and the pacing clock does not advance.
        if (!IsReady) return;

        var now = DateTime.Now;
        if ((now - _lastPass).TotalMilliseconds < Config.Settings.CommandDelayInMilliseconds) return;
        // Advanced even when the queue is empty, so a command queued during idle waits up to one
        // delay. With a 1000 ms delay, passes come at least 1000 ms apart.
        _lastPass = now;
        if (_outbox.Count == 0) return;

        var entry = _outbox.Dequeue();
        Send(entry.Text, entry.IsProbe);
    }

    // Probes go out as Local chat, commands as Whisper; the receiver is the local user's own network id.
    private static void Send(string text, bool probe)
    {
        var em = Plugin.EntityManager;
        // Created with all four components at once; the writes below only fill them in.
        var evt = em.CreateEntity(EventShape);
        evt.Write(new FromCharacter { Character = _character, User = _user });
        evt.Write(new NetworkEventType { IsAdminEvent = false, IsDebugEvent = false, EventId = NetworkEvents.EventId_ChatMessageEvent });

        evt.Write(new ChatMessageEvent
        {
            MessageText = text,
            MessageType = probe ? Local : Whisper,
            ReceiverEntity = _user.Read<NetworkId>(),
        });
    }
}

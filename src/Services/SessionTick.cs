using System;
using System.Collections.Generic;
using PrivaFen.Kit;
using PrivaFen.Utils;

namespace PrivaFen.Services;

/// <summary>
/// The jobs that ride the per-frame session tick, in the order they subscribed. Each runs in its own try; a
/// failing one is logged once.
/// </summary>
internal static class SessionTick
{
    /// <summary>
    /// Handlers run in the order they subscribed.
    /// </summary>
    private static readonly List<Action> _handlers = new();

    // Per-handler failure latch.
    private static readonly HashSet<string> _failed = new();

    private static bool _hooked;

    // The list the tick enumerates; rebuilt lazily after a subscription changes, so a handler may subscribe or
    // unsubscribe during a tick and the change takes effect on the next one.
    private static Action[] _snapshot;

    internal static event Action Frame
    {
        add
        {
            _handlers.Add(value);
            // The next Run rebuilds the snapshot.
            _snapshot = null;
        }
        remove
        {
            // Removes one subscription; a handler added twice runs twice until it is removed
            // twice.
            _handlers.Remove(value);
            _snapshot = null;
        }
    }

    internal static void Start()
    {
        if (_hooked) return;
        _hooked = true;
        // Hooked once.
        KitHost.Always += Run;
    }

    private static void Run()
    {
        // No handler runs until the plugin is initialized and the client session is monitored.
        if (!Plugin.IsInitialized || !Plugin.MonitorClientSession()) return;

        foreach (var handler in _snapshot ?? (_snapshot = _handlers.ToArray()))
        {
            try { handler(); }
            catch (Exception e)
            {
                // Keyed by type and method name, so handlers sharing a method share one log line.
                var name = handler.Method.DeclaringType?.Name + "." + handler.Method.Name;
                if (_failed.Add(name))
                    LogUtils.LogWarning($"[SessionTick] {name} failed (logged once): {e}");
            }
        }
    }
}

using System;
using Il2CppInterop.Runtime;

namespace PrivaFen.Kit
{
    /// <summary>
    /// With both sinks null, messages are dropped. Warn never uses InfoSink.
    /// </summary>
    internal static class KitLog
    {
        // wired by Huds at load; the kit never references BepInEx
        internal static Action<string> Sink;
        // informational notes: routed to their own sink when one is set,
        // otherwise to the main sink
        internal static Action<string> InfoSink;

        internal static void Warn(string message) { Sink?.Invoke("[Kit] " + message); }
        // faults stay loud, informational notes do not spam the console
        internal static void Info(string message) { var s = InfoSink ?? Sink; s?.Invoke("[Kit] " + message); }
    }
}

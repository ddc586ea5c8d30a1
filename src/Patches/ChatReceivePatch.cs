/*
 * Runs before the game's client chat update, with Harmony's first priority, to tick both sync
 * services and then offer each received server chat message to them. QualeniaLink sees each
 * message first, and EclipseSync gets it only when QualeniaLink does not handle it.
 */
using HarmonyLib;
using PrivaFen.Services;
using PrivaFen.Utils;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Collections;

namespace PrivaFen.Patches;

[HarmonyPatch(typeof(ClientChatSystem))]
internal static class ChatReceivePatch
{
    [HarmonyPriority(Priority.First)]
    [HarmonyPrefix]
    [HarmonyPatch("OnUpdate")]
    static void ReadSystemMessages(ClientChatSystem __instance)
    {
        if (!Plugin.MonitorClientSession())
            return;

        EclipseSync.Tick();
        QualeniaLink.Tick();

        // The temporary array is freed in finally, so it is released even if a handler throws.
        var entities = __instance._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < entities.Length; i++)
            {
                var entity = entities[i];
                if (!entity.Has<ChatMessageServerEvent>())
                    continue;

                var message = entity.Read<ChatMessageServerEvent>();
                // A message QualeniaLink handles is not passed to EclipseSync.
                if (!QualeniaLink.TryHandle(entity, message))
                    EclipseSync.TryHandle(entity, message);
            }
        }
        finally
        {
            entities.Dispose();
        }
    }
}

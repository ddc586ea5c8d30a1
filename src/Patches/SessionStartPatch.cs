/*
 * Starts the client side in two steps. A waking character HUD entry builds the UI if it has not
 * started. After that, each client data update passes the world to game data setup and, unless the
 * message service is ready and the stored character still exists, reads the local user and
 * character from the system's queries.
 */
using System;
using HarmonyLib;
using PrivaFen.Services;
using PrivaFen.Utils;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;

namespace PrivaFen.Patches;

[HarmonyPatch]
internal static class SessionStartPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterHUDEntry), "Awake")]
    static void BuildUi()
    {
        // Exceptions are logged instead of reaching the game's Awake.
        try
        {
            if (Plugin.UiStarted)
                return;

            LogUtils.LogInfo("Creating the UI");
            Plugin.UIOnInitialize();
        }
        catch (Exception ex)
        {
            LogUtils.LogError(ex.ToString());
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CommonClientDataSystem), "OnUpdate")]
    static void LocatePlayer(CommonClientDataSystem __instance)
    {
        if (!Plugin.UiStarted)
            return;

        Plugin.GameDataOnInitialize(__instance.World);

        var character = Plugin.LocalCharacter;
        if (MessageService.IsReady && character != Entity.Null && character.Exists())
            return;

        var users = __instance.__query_1840110770_0.ToEntityArray(Allocator.Temp);
        try
        {
            // Only the first query result is used, and only if it carries LocalUser or, below,
            // LocalCharacter.
            if (users.Length > 0 && users[0].Has<LocalUser>())
                MessageService.SetUser(users[0]);
        }
        finally
        {
            users.Dispose();
        }

        var characters = __instance.__query_1840110770_1.ToEntityArray(Allocator.Temp);
        try
        {
            if (characters.Length == 0 || !characters[0].Has<LocalCharacter>())
                return;

            MessageService.SetCharacter(characters[0]);
            Plugin.LocalCharacter = characters[0];
        }
        finally
        {
            characters.Dispose();
        }
    }
}

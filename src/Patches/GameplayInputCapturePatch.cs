/*
 * Before each gameplay input update, gives the system to TypingInputLock, which keeps the first
 * input action system it reads.
 */
using HarmonyLib;
using PrivaFen.Services;
using ProjectM;

namespace PrivaFen.Patches;

[HarmonyPatch(typeof(GameplayInputSystem), "OnUpdate")]
public static class GameplayInputCapturePatch
{
    [HarmonyPrefix]
    public static void Prefix(GameplayInputSystem __instance)
    {
        TypingInputLock.CaptureFrom(__instance);
    }
}

/*
 * Ends the client session just before the escape menu view's OnDestroy runs.
 */
using HarmonyLib;
using ProjectM.UI;

namespace PrivaFen.Patches;

[HarmonyPatch(typeof(EscapeMenuView))]
internal static class SessionEndPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("OnDestroy")]
    static void EndSession()
    {
        Plugin.EndClientSession("escape menu destroyed");
    }
}

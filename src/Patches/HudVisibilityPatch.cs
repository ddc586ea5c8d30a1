/*
 * After canvas hiding updates, and once the UI has started, tells the kit whether the HUD counts
 * as shown: the menu parent is active and none of its children is.
 */
using HarmonyLib;
using ProjectM.UI;

namespace PrivaFen.Patches;

[HarmonyPatch(typeof(UICanvasSystem))]
internal static class HudVisibilityPatch
{
    static bool _shown;

    [HarmonyPostfix]
    [HarmonyPatch("UpdateHideIfDisabled")]
    static void SyncFrames(UICanvasBase canvas)
    {
        var menuParent = canvas.HUDMenuParent;
        if (!menuParent.gameObject.active || !Plugin.UiStarted)
            return;

        bool shown = true;
        for (int i = 0; i < menuParent.childCount && shown; i++)
            shown = !menuParent.GetChild(i).gameObject.active;

        // Only changes are reported; _shown starts false, so the first shown state is sent.
        if (shown == _shown)
            return;

        _shown = shown;
        PrivaFen.Kit.Kit.SetGameHudVisible(shown);
    }
}

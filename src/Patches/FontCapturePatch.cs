/*
 * Hands the font and material of the version text's TextMeshPro child to the kit, then unpatches
 * itself. With no text found the patch stays, so a later Start can try again.
 */
using HarmonyLib;
using PrivaFen.Kit;
using TMPro;

namespace PrivaFen.Patches;

[HarmonyPatch(typeof(VersionString))]
internal static class FontCapturePatch
{
    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    static void TakeFont(VersionString __instance)
    {
        var text = __instance.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text == null)
            return;

        KitHost.SetFont(text.font, text.fontMaterial);
        Plugin.FontCapturePatchHarmony?.UnpatchSelf();
    }
}

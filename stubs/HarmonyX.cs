// Stand-in for HarmonyX's additions over the real Lib.Harmony: Harmony.CreateAndPatchAll(Type) and
// harmony.UnpatchSelf(), as extension members.
using System;

namespace HarmonyLib
{
    public static class HarmonyXShim
    {
        extension(Harmony harmony)
        {
            /// <summary>Patches every [HarmonyPatch] of one class under a new instance; throws when a target is missing.</summary>
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var created = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                created.CreateClassProcessor(type).Patch();
                return created;
            }

            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}

using Il2CppInterop.Runtime;
using PrivaFen.Utils;
using ProjectM;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace PrivaFen.Services;

/// <summary>
/// The server's extra recipe, mirrored into the game's data so the crafting station shows what the
/// server charges: the primal jewel recipe takes the configured item and quantity.
/// </summary>
internal static class ExtraRecipes
{
    /// <summary>The game's primal jewel recipe prefab.</summary>
    internal const int PrimalJewelRecipe = 1320120339;

    internal static void ApplyFromQualenia(QualeniaSections.Config config)
    {
        var cost = config?.PrimalJewel;
        if (cost == null || cost.Guid == 0 || !Plugin.TryGetEntityManager(out EntityManager em)) return;
        var recipes = em.CreateEntityQuery(new ComponentType(Il2CppType.Of<PrefabGUID>())).ToEntityArray(Allocator.Temp);
        try
        {
            for (int i = 0; i < recipes.Length; i++)
            {
                var recipe = recipes[i];
                if (recipe.Read<PrefabGUID>().GuidHash != PrimalJewelRecipe || !recipe.TryGetBuffer<RecipeRequirementBuffer>(out var needs))
                    continue;
                var need = new RecipeRequirementBuffer { Guid = new PrefabGUID(cost.Guid), Amount = cost.Quantity ?? 1 };
                if (needs.Length == 0) needs.Add(need);
                else needs[0] = need;
                LogUtils.LogInfo($"[ExtraRecipes] primal jewel takes {need.Amount} x {cost.Name ?? cost.Guid.ToString()}");
                return;
            }
        }
        finally
        {
            recipes.Dispose();
        }
    }
}

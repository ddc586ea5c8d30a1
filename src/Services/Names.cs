using System.Collections.Generic;
using PrivaFen.Config;
using PrivaFen.Utils;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace PrivaFen.Services;

/// <summary>
/// Display names for prefab guids, read from the game's own managed data (character HUD, item and blood
/// type entries) and cached once found.
/// </summary>
internal static class Names
{
    private static readonly Dictionary<int, string> _cache = new();

    // Null, not "", when there is no name: callers fall back.
    private const string EmptyKey = "LocalizationKey.Empty";

    private static GameDataSystem _gameData;
    private static bool _failureNoted;

    internal static string Of(int guid)
    {
        // Guid 0 is never looked up.
        if (guid == 0) return null;
        if (_cache.TryGetValue(guid, out var name)) return name;

        name = FromGame(guid);
        // Misses are not cached, so a name that loads later is still found.
        if (name == null) return null;

        // Names stay cached for the process and are not cleared with the world.
        _cache[guid] = name;
        return name;
    }

    // Tried in order: character HUD, item, blood type; the first with a name wins.
    private static string FromGame(int guid)
    {
        // Any call into the game may throw: a miss is not cached, so the name is asked again later.
        try
        {
            var reg = Registry();
            if (reg == null) return null;
            var key = new PrefabGUID(guid);

            var character = reg.GetOrDefaultWithoutLogging<ManagedCharacterHUD>(key);
            if (character != null && Text(character.Name) is { } a) return a;

            var item = reg.GetOrDefaultWithoutLogging<ManagedItemData>(key);
            if (item != null && Text(item.Name) is { } b) return b;

            var blood = reg.GetOrDefaultWithoutLogging<ManagedUnitBloodTypeData>(key);
            if (blood != null && Text(blood.Name) is { } c) return c;
        }
        catch (System.Exception e) { NoteFailure(e); }
        return null;
    }

    private static ManagedDataRegistry Registry()
    {
        // Forgotten with the world: a new world gets its own system.
        var world = Plugin.ClientWorld;
        if (world == null)
        {
            // Dropped so the next world's own system is fetched.
            _gameData = null;
            return null;
        }
        // Fetched once per world; while the system is missing, it is asked for again on each call.
        _gameData ??= world.GetExistingSystemManaged<GameDataSystem>();
        return _gameData?.ManagedDataRegistry;
    }

    // Null-or-empty: both mean no name.
    private static string Text(LocalizationKey key)
    {
        if (key.IsEmpty) return null;
        var s = Localization.Get(key);
        // The key's own empty placeholder also counts as no name.
        return string.IsNullOrEmpty(s) || s == EmptyKey ? null : s;
    }

    // Logged once per process.
    private static void NoteFailure(System.Exception e)
    {
        if (_failureNoted) return;
        _failureNoted = true;
        LogUtils.LogWarning($"[Names] the game's data lookup failed, names show their fallback: {e.Message}");
    }
}

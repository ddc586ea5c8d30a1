using System;
using PrivaFen.Utils;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;

namespace PrivaFen.Hud;

/// <summary>
/// Icons the game already ships, taken from its data registry rather than bundled.
///
/// Lost on a world reload, so the world stamp discards the cache instead of returning sprites
/// that have been destroyed.
/// </summary>
internal static class GameIcons
{
    /// <summary>
    /// Only sprites that were actually found are stored, keyed by GUID.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Sprite> _cache = new();
    private static ulong _world;

    /// <summary>The item's own icon, or null when this world's registry has none for the GUID.</summary>
    internal static Sprite Item(int guid)
    {
        // GUID 0 is never looked up.
        if (guid == 0) return null;
        World w = Plugin.ClientWorld;
        if (w == null || !w.IsCreated) return null;

        // A new SequenceNumber means a different world, so every sprite cached from the old one is
        // dropped.
        if (_world != w.SequenceNumber)
        {
            _cache.Clear();
            _world = w.SequenceNumber;
        }

        // Unity's bool check is false for a destroyed sprite, so a cached but destroyed icon is
        // fetched again.
        if (_cache.TryGetValue(guid, out Sprite hit) && hit) return hit;

        Sprite icon;
        try
        {
            icon = w.GetExistingSystemManaged<GameDataSystem>()
                ?.ManagedDataRegistry
                ?.GetOrDefault<ManagedItemData>(new PrefabGUID(guid), null)
                ?.Icon;
        }
        catch (Exception ex)
        {
            // A registry that stops answering must not take the frame down with it.
            LogUtils.LogWarning($"[GameIcons] item {guid}: {ex.Message}");
            icon = null;
        }

        // Misses are not cached, so a GUID without an icon is looked up again on every call.
        if (icon) _cache[guid] = icon;
        return icon;
    }
}

using Kit = PrivaFen.Kit;
using HudData = PrivaFen.Hud.HudData;
using PrivaFen.Services;
using PrivaFen.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Entities;
using UnityEngine;

namespace PrivaFen.Window
{
    // The window's read path. Every value it shows comes from the panel's
    // data plus the static tables.
    internal static class WindowData
    {
        private static readonly string[] Bloods =
        {
            "Worker", "Warrior", "Scholar", "Rogue", "Mutant",
            "Draculin", "Immortal", "Creature", "Brute", "Corruption"
        };

        /// <summary>
        /// Matches between a lowercase and an uppercase letter, so "TwinBlades" becomes "Twin
        /// Blades".
        /// </summary>
        private static readonly Regex WordBreak = new Regex("(?<=[a-z])(?=[A-Z])");

        internal static QualeniaSections.Char Char => HudData.Char;
        internal static QualeniaSections.Config Config => HudData.Config;

        // Staleness is a property of the link, not of the data: the character
        // and config only describe where the last sync left them.
        internal static bool OnEclipse => !QualeniaStore.Live("char");
        internal static bool Stale => QualeniaStore.State == Services.QualeniaLinkState.Reconnecting;

        // Every key of the section, held or not.
        internal static List<string> Keys(bool weapon)
        {
            var keys = new List<string>();
            // An empty config list falls back the same way as a missing one.
            var defs = Config == null ? null : weapon ? Config.Weapons : Config.Bloods;
            if (defs != null && defs.Count > 0)
            {
                // Keys come in the config's own order.
                foreach (var (key, _) in defs) keys.Add(key);
                return keys;
            }
            // No config yet: fall back to Eclipse's published order, with the
            // spaces taken out of each name.
            foreach (var n in weapon ? EclipseSectionMap.Weapons : Bloods) keys.Add(n.Replace(" ", ""));
            return keys;
        }

        // The key of the running character's own weapon/blood, when there is one.
        internal static string HeldKey(bool weapon)
        {
            var track = weapon ? Char?.Weapon : Char?.Blood;
            return track?.Key;
        }

        // A described item's track. Reads the per-item tracks when the plugin
        // serves them, falling back to the running character's own meter for
        // the held item.
        internal static QualeniaSections.Track Track(bool weapon, string key)
        {
            if (key == null) return null;
            // Per-item tracks are used only off Eclipse and only when the plugin serves them; a
            // key missing from them falls through.
            if (!OnEclipse && QualeniaStore.Serves("tracks"))
            {
                var tracks = QualeniaStore.Tracks;
                if (tracks != null
                    && (weapon ? tracks.Weapons : tracks.Bloods).TryGetValue(key, out var t)) return t;
            }
            // An item that is not held has no track without the per-item tables.
            return key == HeldKey(weapon) ? (weapon ? Char?.Weapon : Char?.Blood) : null;
        }

        // The section's name for a key, spaced when the config has none of its own.
        internal static string Name(bool weapon, string key)
        {
            var name = Config?.Name(weapon, key);
            // A config name equal to the key counts as no name of its own.
            return name == null || name == key ? Spaced(key) : name;
        }

        // Splits a run-together name at its case changes; already-spaced
        // names pass through unchanged.
        internal static string Spaced(string key) =>
            string.IsNullOrEmpty(key) ? key : WordBreak.Replace(key, " ");

        internal static List<QualeniaSections.StatDef> Stats(bool weapon) =>
            (weapon ? Config?.WeaponStats : Config?.BloodStats) ?? new List<QualeniaSections.StatDef>();

        internal static List<string> Synergy(bool weapon)
        {
            var def = Char?.Class == null ? null : Config?.Class(Char.Class);
            // No class, or a class the config doesn't know, gives no synergy stats.
            return def == null ? new List<string>() : weapon ? def.WeaponStats : def.BloodStats;
        }

        internal static int Slots(bool weapon) =>
            (weapon ? Config?.WeaponSlots : Config?.BloodSlots) ?? 3;

        // What the plugin charges to clear this section: "free" when it names
        // no cost, null while on Eclipse.
        internal static string ResetCost(bool weapon)
        {
            if (OnEclipse) return null;
            var cost = weapon ? Config?.WeaponReset : Config?.BloodReset;
            if (cost == null) return "free";
            // N0 adds the culture's group separators and no decimals: 1500 becomes "1,500"
            // followed by the name.
            return cost.Quantity is { } q ? $"{q:N0} {cost.Name}" : cost.Name;
        }

        // The character's gear level, rounded down; null when there is no
        // character with equipment to read.
        internal static int? GearLevel()
        {
            // Any failure while reading the entity gives null instead of throwing into the window.
            try
            {
                var entity = Plugin.LocalCharacter;
                if (entity == Entity.Null || !entity.Exists() || !entity.Has<ProjectM.Equipment>())
                    return null;
                // Rounded down: 79.9 shows as 79.
                return (int)Math.Floor(entity.Read<ProjectM.Equipment>().GetFullLevel());
            }
            catch { return null; }
        }

        // The 1-based position of a stat in Eclipse's list, or 0 when absent.
        internal static int ChatStatNumber(bool weapon, string key)
        {
            var names = weapon ? EclipseSectionMap.WeaponStats : EclipseSectionMap.BloodStats;
            for (int i = 0; i < names.Length; i++)
                if (names[i].Replace(" ", "") == key) return i + 1;
            return 0;
        }
    }
}

using Kit = PrivaFen.Kit;
using PrivaFen.Services;
using System;
using UnityEngine;

namespace PrivaFen.Window
{
    // Atlas cells the window draws.
    internal static class WindowIcons
    {
        internal static Sprite Sigil(string classKey)
        {
            int row = ClassRow(classKey);
            // The sigil atlas has three columns: row 4 is column 1 of atlas row 1.
            return row < 0 ? null : Kit.KitSprites.Cell("class_sigils_atlas.png", row % 3, row / 3);
        }

        // A class's row in the class atlases: its place in Eclipse's list,
        // skipping the first entry; -1 when unknown.
        private static int ClassRow(string classKey)
        {
            var classes = EclipseSectionMap.Classes;
            for (int i = 1; i < classes.Length; i++)
                if (classes[i].Replace(" ", "") == classKey) return i - 1;
            return -1;
        }

        // Spell slot 0 has one shared icon; slots 1–5 read the class's row.
        internal static Sprite Spell(string classKey, int index)
        {
            // Slot 0 is found even when the class is unknown.
            if (index == 0) return Kit.KitSprites.Cell("class_abilities_atlas.png", 0, 6);
            int row = ClassRow(classKey);
            return row >= 0 && index >= 1 && index <= 5
                ? Kit.KitSprites.Cell("class_abilities_atlas.png", index - 1, row)
                : null;
        }

        internal static Sprite Proc(string classKey, bool followUp)
        {
            int row = ClassRow(classKey);
            // The proc icons sit in columns 5 and 6, after the five spell columns.
            return row < 0 ? null : Kit.KitSprites.Cell("class_abilities_atlas.png", followUp ? 6 : 5, row);
        }

        // Weapons sit four to a row, in Eclipse's order.
        internal static Sprite Weapon(string key)
        {
            var weapons = EclipseSectionMap.Weapons;
            for (int i = 0; i < weapons.Length; i++)
                if (weapons[i].Replace(" ", "") == key)
                    return Kit.KitSprites.Cell("weapon_icons_atlas.png", i % 4, i / 4);
            return null;
        }

        // One atlas of eight columns: weapon stats first, blood stats from
        // cell 12.
        internal static Sprite Stat(bool weapon, string key)
        {
            int i = Array.FindIndex(weapon ? EclipseSectionMap.WeaponStats : EclipseSectionMap.BloodStats, n => n.Replace(" ", "") == key);
            if (i < 0) return null;
            // Blood stat 3 is cell 15, which is column 7, row 1.
            int cell = weapon ? i : 12 + i;
            return Kit.KitSprites.Cell("stat_icons_atlas.png", cell % 8, cell / 8);
        }

        // Summary icons, read from the stat atlas's fourth row.
        internal enum Summary { Level = 0, Prestige = 1, Weapon = 2, Blood = 3, Familiar = 4, DailyQuest = 5, Locked = 6, EmptySlot = 7 }
        /// <summary>
        /// Each enum value is its column in that row.
        /// </summary>
        internal static Sprite Glance(Summary s) => Kit.KitSprites.Cell("stat_icons_atlas.png", (int)s, 3);

        // The tint each blood type is drawn in.
        internal static Color BloodTint(string key) => key switch
        {
            "Worker" => Kit.KTheme.Hex(0xB08A5A),
            "Warrior" => Kit.KTheme.Hex(0xC0392B),
            "Scholar" => Kit.KTheme.Hex(0x6A9CC8),
            "Rogue" => Kit.KTheme.Hex(0x7FA84C),
            "Mutant" => Kit.KTheme.Hex(0xA85CA0),
            "Draculin" => Kit.KTheme.Hex(0xE0463C),
            "Immortal" => Kit.KTheme.Hex(0xD8B25A),
            "Creature" => Kit.KTheme.Hex(0x4FB38A),
            "Brute" => Kit.KTheme.Hex(0xC0704A),
            "Corruption" => Kit.KTheme.Hex(0x9A7FE0),
            _ => Color.white,
        };
    }
}

/*
 * Turns a decoded EclipseProgress and EclipseConfig into the store's QualeniaSections objects.
 * Index tables map wire indices to display names and to keys with the spaces removed. BuildChar,
 * BuildFam, BuildQuests and BuildProf each build one progress section, and BuildConfig builds the
 * config section. The matching *Sig methods hash each section's input fields, so a caller can skip
 * rebuilding a section whose hash has not changed. Stat bonus values are not computed here:
 * BuildChar takes a BonusFn from the caller and calls it for each stat row with the row's index,
 * level, prestige, track kind and class index.
 */
using System;
using System.Collections.Generic;

namespace PrivaFen.Services;

// Translates Eclipse's progression object into the store's neutral
// sections: only borders and colours, no per-skill branching.
internal static class EclipseSectionMap
{
    // Class indices are one-based; slot 0 is unused.
    internal static readonly string[] Classes =
        {
          null,
          "Blood Knight",
          "Demon Hunter",
          "Vampire Lord",
          "Shadow Blade",
          "Arcane Sorcerer",
          "Death Mage"
        };
    /// <summary>
    /// Runs parallel to Classes, so the same one-based class index selects a class's colour string.
    /// </summary>
    internal static readonly string[] ClassColors =
        { null, "#C0392B", "#C88E1E", "#4A7FA8", "#8C3C84", "#4FB3BF", "#6F8F3C" };

    /// <summary>
    /// ExpertiseType indexes this table. Each name also becomes a key with its spaces removed, so
    /// "Great Sword" becomes "GreatSword".
    /// </summary>
    internal static readonly string[] Weapons =
        {
          "Sword", "Axe", "Mace", "Spear", "Crossbow", "Great Sword",
          "Slashers", "Pistols", "Reaper", "Longbow", "Whip", "Unarmed",
          "Fishing Pole", "Twin Blades", "Daggers", "Claws" };

    /// <summary>
    /// LegacyType indexes this table. BuildChar can name any entry, but BuildConfig leaves three of
    /// them out of the selectable list.
    /// </summary>
    internal static readonly string[] Bloods =
        {
          "Worker", "Warrior", "Scholar", "Rogue", "Mutant", "VBlood",
          "None", "Gate Boss", "Draculin", "Immortal", "Creature",
          "Brute", "Corruption" };

    /// <summary>
    /// The position of each name is the stat index used in packed expertise stats, in
    /// WeaponStatCaps and in WeaponSynergies, so the order must match those config arrays.
    /// </summary>
    internal static readonly string[] WeaponStats =
        {
          "Max Health", "Movement Speed", "Primary Attack Speed",
          "Physical Life Leech", "Spell Life Leech", "Primary Life Leech",
          "Physical Power", "Spell Power", "Physical Crit Chance",
          "Physical Crit Damage", "Spell Crit Chance",
          "Spell Crit Damage" };

    /// <summary>
    /// The position of each name is the stat index used in packed legacy stats, in BloodStatCaps
    /// and in BloodSynergies.
    /// </summary>
    internal static readonly string[] BloodStats =
        { "Healing Received", "Damage Reduction", "Physical Resistance",
          "Spell Resistance", "Resource Yield", "Reduced Blood Drain",
          "Spell Cooldown Recovery Rate", "Weapon Cooldown Recovery Rate",
          "Ultimate Cooldown Recovery Rate", "Minion Damage",
          "Ability Attack Speed", "Corruption Damage Reduction" };

    /// <summary>
    /// Position i reads pair i of EclipseProgress.Professions.
    /// </summary>
    internal static readonly string[] ProfessionNames =
        { // INDICES: 0 Enchanting .. 7 Fishing
          "Enchanting", "Alchemy", "Harvesting", "Blacksmithing",
          "Tailoring", "Woodcutting", "Mining", "Fishing" };

    /// <summary>
    /// Converts a 0–100 wire percent to a clamped fraction: 42 gives 0.42, 150 gives 1 and -5 gives
    /// 0.
    /// </summary>
    private static float Percent(int percent) => Math.Clamp(percent / 100f, 0f, 1f);

    /// <summary>
    /// Returns null instead of throwing, so an unknown type index simply produces no name.
    /// </summary>
    private static string At(string[] table, int index) =>
        index >= 0 && index < table.Length ? table[index] : null;

    /// <summary>
    /// Returns null when the value is null, empty or too short. For example, "123" with start 0 and
    /// length 4 gives null, which then makes int.TryParse fail.
    /// </summary>
    private static string Slice(string value, int start, int length) =>
        string.IsNullOrEmpty(value) || value.Length < start + length
            ? null : value.Substring(start, length);

    // The caller supplies the bonus for a stat row: its cap scaled by
    // level / maxLevel, the class multiplier for synergies and
    // (1 + prestigeMultiplier * prestige).
    internal delegate double BonusFn(int index, int level, int prestige, bool weapon, int classIndex);

    /// <summary>
    /// Both tracks receive the character's ClassIndex so the bonus function can apply class
    /// synergies. The weapon flag chooses between the weapon and blood stat tables and caps.
    /// </summary>
    internal static QualeniaSections.Char BuildChar(EclipseProgress p, BonusFn bonus)
    {
        // A ClassIndex of 0 or one past the table leaves cls null, and the ?. operator then leaves
        // Class null.
        var cls = At(Classes, p.ClassIndex);
        return new QualeniaSections.Char
        {
            Level = p.Level,
            Prestige = p.Prestige,
            PercentOnly = Percent(p.ExpPercent),
            Class = cls?.Replace(" ", ""),
            Weapon = BuildTrack(At(Weapons, p.ExpertiseType), p.ExpertiseLevel,
                p.ExpertisePrestige, p.ExpertisePercent, p.ExpertiseStats,
                WeaponStats, true, p.ClassIndex, bonus),
            Blood = BuildTrack(At(Bloods, p.LegacyType), p.LegacyLevel,
                p.LegacyPrestige, p.LegacyPercent, p.LegacyStats,
                BloodStats, false, p.ClassIndex, bonus)
        };
    }

    /// <summary>
    /// Returns null when the type index has no name, so the section has no track for an unknown
    /// weapon or blood type.
    /// </summary>
    private static QualeniaSections.Track BuildTrack(
        string name, int level, int prestige, int percent,
        string packed, string[] statNames, bool weapon,
        int classIndex, BonusFn bonus)
    {
        if (name == null)
            return null;
        var track = new QualeniaSections.Track
        {
            Key = name.Replace(" ", ""),
            Level = level,
            Prestige = prestige,
            PercentOnly = Percent(percent)
        };
        // Each index from PackedIndexes becomes one row, in the order it is yielded. A repeated
        // index gives a repeated row, and indices outside statNames are dropped.
        foreach (int i in EclipseProtocol.PackedIndexes(packed))
        {
            if (i >= 0 && i < statNames.Length)
            {
                // NaN marks a row with no bonus available. Bonus also returns NaN when no config
                // is available yet.
                double bonusValue = bonus != null
                    ? bonus(i, level, prestige, weapon, classIndex) : double.NaN;
                track.Stats.Add(
                    (statNames[i].Replace(" ", ""), bonusValue));
            }
        }
        return track;
    }

    internal static QualeniaSections.Fam BuildFam(EclipseProgress p)
    {
        // A familiar counts as bound if it has a name or a positive level. Otherwise only Bound =
        // false is sent.
        bool bound = !string.IsNullOrEmpty(p.FamiliarName) || p.FamiliarLevel > 0;
        if (!bound)
            return new QualeniaSections.Fam { Bound = false };
        var fam = new QualeniaSections.Fam
        {
            Bound = true,
            Name = p.FamiliarName,
            Level = p.FamiliarLevel,
            Prestige = p.FamiliarPrestige,
            PercentOnly = Percent(p.FamiliarPercent),
            Live = true
        };
        // The first four characters of FamiliarStats are read as current HP, so a value starting
        // "0450" gives 450. A short, non-numeric or zero value leaves Current unset.
        if (int.TryParse(Slice(p.FamiliarStats, 0, 4), out int hp) && hp > 0)
            fam.Current = new QualeniaSections.FamValues { Hp = hp };
        return fam;
    }

    internal static QualeniaSections.Quests BuildQuests(EclipseProgress p) =>
        new QualeniaSections.Quests
        {
            Daily = BuildQuest(p.Daily),
            Weekly = BuildQuest(p.Weekly)
        };

    private static QualeniaSections.Quest BuildQuest(EclipseQuest q)
    {
        if (q == null || !q.IsActive)
            return null; // absent or completed
        return new QualeniaSections.Quest
        {
            Type = q.Type.ToString(),
            Progress = q.Progress,
            Goal = q.Goal,
            Target = new QualeniaSections.Named { Guid = 0, Name = q.Target },
            VBlood = q.IsVBlood
        };
    }

    // Professions holds (percent, level) pairs in table order.
    internal static Dictionary<string, QualeniaSections.Track> BuildProf(EclipseProgress p)
    {
        var prof = new Dictionary<string, QualeniaSections.Track>(StringComparer.Ordinal);
        if (p.Professions == null)
            return prof;
        // The loop stops at whichever runs out first, the name table or the complete pairs. For
        // example, {40, 12, 75, 3} gives Enchanting level 12 at 0.40 and Alchemy level 3 at 0.75.
        // A trailing odd value is ignored.
        for (int i = 0; i < ProfessionNames.Length && i * 2 + 1 < p.Professions.Length; i++)
        {
            prof[ProfessionNames[i]] = new QualeniaSections.Track
            {
                Key = ProfessionNames[i],
                Level = p.Professions[i * 2 + 1],
                PercentOnly = Percent(p.Professions[i * 2])
            };
        }
        return prof;
    }

    internal static QualeniaSections.Config BuildConfig(EclipseConfig c)
    {
        var config = new QualeniaSections.Config
        {
            Crev = "eclipse",
            MaxLevel = c.MaxPlayerLevel,
            MaxWeapon = c.MaxExpertiseLevel,
            MaxBlood = c.MaxLegacyLevel,
            MaxFamiliar = c.MaxFamiliarLevel,
            MaxProfession = c.MaxProfessionLevel,
            SynergyMultiplier = c.ClassStatMultiplier,
            PrestigeMultiplier = c.PrestigeStatMultiplier
        };
        foreach (string w in Weapons)
            config.Weapons.Add((w.Replace(" ", ""), w));
        foreach (string b in Bloods)
        {
            // Of the 13 blood names, VBlood, None and Gate Boss are not offered as blood choices,
            // which leaves 10 entries.
            if (b != "VBlood" && b != "None" && b != "Gate Boss")
                config.Bloods.Add((b.Replace(" ", ""), b));
        }
        foreach (string p in ProfessionNames)
            config.Professions.Add((p, p));
        for (var i = 0; i < WeaponStats.Length; i++)
        {
            // A cap array that is missing or too short gives a cap of 0 for the stats it does not
            // cover.
            config.WeaponStats.Add(new QualeniaSections.StatDef
            {
                Key = WeaponStats[i].Replace(" ", ""),
                Name = WeaponStats[i],
                Cap = c.WeaponStatCaps != null && i < c.WeaponStatCaps.Length
                    ? c.WeaponStatCaps[i] : 0f,
                // 0/6/7 render as ints, 1 is movement speed (two
                // decimals), the rest are percents.
                Format = (i == 0 || i == 6 || i == 7) ? "int"
                    : i == 1 ? "f2" : "pct"
            });
        }
        for (var i = 0; i < BloodStats.Length; i++)
        {
            config.BloodStats.Add(new QualeniaSections.StatDef
            {
                Key = BloodStats[i].Replace(" ", ""),
                Name = BloodStats[i],
                Cap = c.BloodStatCaps != null && i < c.BloodStatCaps.Length
                    ? c.BloodStatCaps[i] : 0f,
                Format = "pct"
            });
        }
        // Starts at 1 so the null slot 0 never becomes a ClassDef. A class with no entry in
        // c.Classes still gets a ClassDef, with empty stat lists.
        for (int cls = 1; cls < Classes.Length; cls++)
        {
            var def = new QualeniaSections.ClassDef
            {
                Key = Classes[cls].Replace(" ", ""),
                Name = Classes[cls]
            };
            // c.Classes is dereferenced unconditionally, so it must not be null here.
            if (c.Classes.TryGetValue(cls, out var synergies))
            {
                foreach (int index in synergies.WeaponSynergies ?? Array.Empty<int>())
                {
                    if (index >= 0 && index < WeaponStats.Length)
                        def.WeaponStats.Add(WeaponStats[index].Replace(" ", ""));
                }
                foreach (int index in synergies.BloodSynergies ?? Array.Empty<int>())
                {
                    if (index >= 0 && index < BloodStats.Length)
                        def.BloodStats.Add(BloodStats[index].Replace(" ", ""));
                }
            }
            config.Classes.Add(def);
        }
        return config;
    }

    /// <summary>
    /// Hashes the same progress fields that BuildChar reads. Config-dependent bonus values are not
    /// covered, so a config change needs a separate rebuild.
    /// </summary>
    internal static int CharSig(EclipseProgress p)
    {
        var hash = new HashCode();
        hash.Add(p.Level);
        hash.Add(p.Prestige);
        hash.Add(p.ExpPercent);
        hash.Add(p.ClassIndex);
        hash.Add(p.ExpertiseType);
        hash.Add(p.ExpertiseLevel);
        hash.Add(p.ExpertisePrestige);
        hash.Add(p.ExpertisePercent);
        hash.Add(p.ExpertiseStats);
        hash.Add(p.LegacyType);
        hash.Add(p.LegacyLevel);
        hash.Add(p.LegacyPrestige);
        hash.Add(p.LegacyPercent);
        hash.Add(p.LegacyStats);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Covers the familiar fields that BuildFam reads, including the stats string that HP is taken
    /// from.
    /// </summary>
    internal static int FamSig(EclipseProgress p) => HashCode.Combine(
        p.FamiliarName, p.FamiliarLevel, p.FamiliarPrestige, p.FamiliarPercent, p.FamiliarStats);

    internal static int QuestSig(EclipseProgress p) =>
        HashCode.Combine(QSig(p.Daily), QSig(p.Weekly));

    /// <summary>
    /// A null quest contributes the default value 0 to the combined quest hash.
    /// </summary>
    private static int QSig(EclipseQuest q) => q == null ? default
        : HashCode.Combine(q.Type, q.Progress, q.Goal, q.Target, q.IsVBlood);

    /// <summary>
    /// Hashes the values in order, so swapping two professions' numbers changes the signature. A
    /// null array and an empty array give the same hash.
    /// </summary>
    internal static int ProfSig(EclipseProgress p)
    {
        var hash = new HashCode();
        if (p.Professions != null)
        {
            foreach (int value in p.Professions)
                hash.Add(value);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Hashes the limits, the multipliers, every cap and each class's synergy lists.
    /// </summary>
    internal static int ConfigSig(EclipseConfig c)
    {
        var hash = new HashCode();
        hash.Add(c.MaxPlayerLevel);
        hash.Add(c.MaxExpertiseLevel);
        hash.Add(c.MaxLegacyLevel);
        hash.Add(c.MaxFamiliarLevel);
        hash.Add(c.MaxProfessionLevel);
        hash.Add(c.ClassStatMultiplier);
        hash.Add(c.PrestigeStatMultiplier);
        if (c.WeaponStatCaps != null)
            foreach (float f in c.WeaponStatCaps) hash.Add(f);
        if (c.BloodStatCaps != null)
            foreach (float f in c.BloodStatCaps) hash.Add(f);
        foreach (var (classIndex, synergies) in c.Classes)
        {
            hash.Add(classIndex);
            if (synergies.WeaponSynergies != null)
                foreach (int i in synergies.WeaponSynergies) hash.Add(i);
            // The -1 and -2 separators end each class's weapon list and blood list. Without them,
            // weapon {3} with blood {} and weapon {} with blood {3} would feed the same sequence
            // into the hash.
            hash.Add(-1);
            if (synergies.BloodSynergies != null)
                foreach (int i in synergies.BloodSynergies) hash.Add(i);
            hash.Add(-2);
        }
        return hash.ToHashCode();
    }
}

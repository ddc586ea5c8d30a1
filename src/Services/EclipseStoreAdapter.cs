/*
 * Keeps the store's Eclipse sections in step with the latest decoded progress and config. A
 * section is rebuilt and raised only when its EclipseSectionMap signature differs from the last
 * one recorded. The last progress and config are kept in static fields: the config feeds Bonus,
 * which BuildChar calls for each stat row, and the last progress lets a newly arrived config
 * rebuild the character section. Reset clears all of this, so the next Apply of each kind rebuilds
 * every section.
 */
using System;

namespace PrivaFen.Services;

// Routes decoded Eclipse state into the store. Each section is rebuilt
// and raised only when its signature changed, so updates fire only on
// real changes.
internal static class EclipseStoreAdapter
{
    /// <summary>
    /// Null means the section was never built. An int never equals null, so the first Apply always
    /// builds and raises each section.
    /// </summary>
    private static int? _charSig, _famSig, _questSig, _profSig, _configSig;
    private static EclipseProgress _last;
    private static EclipseConfig _config;

    internal static void Reset()
    {
        _configSig = _profSig = _questSig = _famSig = _charSig = null;
        _last = null;
        _config = null;
    }

    internal static void Apply(EclipseProgress p)
    {
        if (p == null)
            return;
        // Kept so that a config arriving later can rebuild the character section with real bonus
        // values.
        _last = p;
        int sig = EclipseSectionMap.CharSig(p);
        if (sig != _charSig)
        {
            _charSig = sig;
            // Bonus is passed as a delegate and reads _config when it is called, so this build
            // uses whatever config is stored at that moment.
            QualeniaStore.Eclipse.Char = EclipseSectionMap.BuildChar(p, Bonus);
            QualeniaStore.Eclipse.Raise("char");
        }
        sig = EclipseSectionMap.FamSig(p);
        if (sig != _famSig)
        {
            _famSig = sig;
            QualeniaStore.Eclipse.Fam = EclipseSectionMap.BuildFam(p);
            QualeniaStore.Eclipse.Raise("fam");
        }
        sig = EclipseSectionMap.QuestSig(p);
        if (sig != _questSig)
        {
            _questSig = sig;
            QualeniaStore.Eclipse.Quests = EclipseSectionMap.BuildQuests(p);
            QualeniaStore.Eclipse.Raise("quests");
        }
        sig = EclipseSectionMap.ProfSig(p);
        if (sig != _profSig)
        {
            _profSig = sig;
            QualeniaStore.Eclipse.Prof = EclipseSectionMap.BuildProf(p);
            QualeniaStore.Eclipse.Raise("prof");
        }
    }

    internal static void Apply(EclipseConfig c)
    {
        if (c == null)
            return;
        // Stored even when the signature turns out unchanged, so Bonus always reads the newest
        // config object.
        _config = c;
        int sig = EclipseSectionMap.ConfigSig(c);
        if (sig == _configSig)
            return;
        _configSig = sig;
        QualeniaStore.Eclipse.Config = EclipseSectionMap.BuildConfig(c);
        QualeniaStore.Eclipse.Raise("config");
        // Config caps arrive at a different time than progress: rebuild the
        // track rows so their bonus values pick the caps up.
        if (_last != null)
        {
            // _charSig is left alone here, because the character signature does not include config
            // and the rebuild is forced instead.
            QualeniaStore.Eclipse.Char = EclipseSectionMap.BuildChar(_last, Bonus);
            QualeniaStore.Eclipse.Raise("char");
        }
    }

    // cap * (level / maxLevel) * synergy * (1 + prestigeMultiplier * prestige).
    private static double Bonus(int index, int level, int prestige, bool weapon, int classIndex)
    {
        // For example, a cap of 10, a synergy multiplier of 1.5, prestige 2 with a prestige
        // multiplier of 0.1, and level 50 of max 100 give 10 × 1.5 = 15, then × 1.2 = 18, then ×
        // 0.5 = 9.
        var config = _config;
        float[] caps = weapon ? config?.WeaponStatCaps : config?.BloodStatCaps;
        if (caps == null || index >= caps.Length)
            return double.NaN;
        int max = weapon ? config.MaxExpertiseLevel : config.MaxLegacyLevel;
        // A maximum of 0 or less returns NaN before the division by max.
        if (max <= 0)
            return double.NaN;
        float value = caps[index];
        if (IsSynergy(config, classIndex, index, weapon))
            value *= config.ClassStatMultiplier;
        value *= 1f + config.PrestigeStatMultiplier * prestige;
        return value * ((float)level / max);
    }

    private static bool IsSynergy(EclipseConfig config, int classIndex, int statIndex, bool weapon)
    {
        // A class with no entry in Classes has no synergies, so the class multiplier is not
        // applied.
        if (!config.Classes.TryGetValue(classIndex, out var synergies))
            return false;
        int[] list = weapon ? synergies.WeaponSynergies : synergies.BloodSynergies;
        return list != null && Array.IndexOf(list, statIndex) >= 0;
    }
}

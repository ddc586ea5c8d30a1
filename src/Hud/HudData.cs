using System;
using PrivaFen.Services;
using PrivaFen.Kit;
using UnityEngine;

namespace PrivaFen.Hud;

/// <summary>
/// What the HUDs read and where it comes from. A section is served from the live connection
/// while that section is live; otherwise the HUDs read the eclipse snapshot instead.
/// </summary>
internal static class HudData
{
    /// <summary>
    /// The live/snapshot choice is made per section, so each HUD can fall back on its own.
    /// </summary>
    private static bool Link(string section) => QualeniaStore.Live(section);

    internal static QualeniaSections.Char Char
        => Link("char") ? QualeniaStore.Char : QualeniaStore.Eclipse.Char;

    internal static QualeniaSections.Fam Fam
        => Link("fam") ? QualeniaStore.Fam : QualeniaStore.Eclipse.Fam;

    internal static QualeniaSections.Quests Quests
        => Link("quests") ? QualeniaStore.Quests : QualeniaStore.Eclipse.Quests;

    internal static System.Collections.Generic.Dictionary<string, QualeniaSections.Track> Prof
        => Link("prof") ? QualeniaStore.Prof : QualeniaStore.Eclipse.Prof;

    /// <summary>
    /// Config is chosen by QualeniaStore.Serves, unlike the other sections, which use Live.
    /// </summary>
    internal static QualeniaSections.Config Config
        => QualeniaStore.Serves("config") ? QualeniaStore.Config : QualeniaStore.Eclipse.Config;

    /// <summary>True when the character section is not live and is read from the eclipse snapshot.</summary>
    internal static bool OnEclipse => !Link("char");

    /// <summary>True for any single HUD's section when it has fallen back to the snapshot.</summary>
    internal static bool OnEclipseFor(string section) => !Link(section);

    /// <summary>
    /// The dot's colour, derived from the link state: good while live, warning while
    /// reconnecting, iron otherwise.
    /// </summary>
    internal static Color LinkColor => QualeniaStore.State switch
    {
        QualeniaLinkState.Live => KTheme.Good,
        QualeniaLinkState.Reconnecting => KTheme.Warn,
        _ => KTheme.Iron
    };

    /// <summary>True while the link is reconnecting.</summary>
    internal static bool Stale => QualeniaStore.State == QualeniaLinkState.Reconnecting;

    // ------------------------------------------------------------------ display names

    internal static string ClassName(string key)
        => string.IsNullOrEmpty(key) ? null : Config?.Class(key)?.Name ?? Spaced(key);

    internal static Color ClassColor(string key)
    {
        // Classes and ClassColors are read with the same index, starting at 1, so index 0 never
        // matches. Spaces are removed from the class name before comparing, because keys have
        // none.
        if (!string.IsNullOrEmpty(key))
            for (int i = 1; i < EclipseSectionMap.Classes.Length; i++)
                if (EclipseSectionMap.Classes[i].Replace(" ", "") == key
                    && ColorUtility.TryParseHtmlString(EclipseSectionMap.ClassColors[i], out Color c))
                    return c;
        // Ember is used when nothing matches or the colour string does not parse.
        return KTheme.Ember;
    }

    /// <summary>
    /// The configured name is used only when it differs from the key. Otherwise, and when config is
    /// null, the key is split into words.
    /// </summary>
    internal static string TrackName(QualeniaSections.Track t, bool weapon)
        => t == null ? null : Config?.Name(weapon, t.Key) is { } name && name != t.Key
            ? name
            : Spaced(t.Key);

    /// <summary>Engine stat keys run together; this splits them into words.</summary>
    private static string Spaced(string key)
        => string.IsNullOrEmpty(key) ? key : WordBreak.Replace(key, " ");

    /// <summary>
    /// A break goes only between a lowercase and an uppercase letter: "MaxHealth" becomes "Max
    /// Health", while "HP" and digits stay together.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex WordBreak
        = new(@"(?<=[a-z])(?=[A-Z])");

    // ------------------------------------------------------------------ formatting

    /// <summary>A stat chip's abbreviation; unlisted keys fall back to the key itself.</summary>
    internal static string ShortName(string key)
        => key != null && Short.TryGetValue(key, out string s) ? s : key;

    /// <summary>
    /// Ordinal, so the match is case-sensitive: "maxhealth" is not found and prints as itself.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> Short = new(StringComparer.Ordinal)
    {
        ["MaxHealth"] = "HP", ["MovementSpeed"] = "MS", ["PrimaryAttackSpeed"] = "PAS",
        ["PhysicalLifeLeech"] = "PLL", ["SpellLifeLeech"] = "SLL", ["PrimaryLifeLeech"] = "PrLL",
        ["PhysicalPower"] = "PP", ["SpellPower"] = "SP", ["PhysicalCritChance"] = "PCC",
        ["PhysicalCritDamage"] = "PCD", ["SpellCritChance"] = "SCC", ["SpellCritDamage"] = "SCD",
        ["HealingReceived"] = "HR", ["DamageReduction"] = "DR", ["PhysicalResistance"] = "PR",
        ["SpellResistance"] = "SR", ["ResourceYield"] = "RY", ["ReducedBloodDrain"] = "RBD",
        ["SpellCooldownRecoveryRate"] = "SCR", ["WeaponCooldownRecoveryRate"] = "WCR",
        ["UltimateCooldownRecoveryRate"] = "UCR", ["MinionDamage"] = "MD",
        ["AbilityAttackSpeed"] = "AAS", ["CorruptionDamageReduction"] = "CDR",
    };

    /// <summary>
    /// The track's stats as chips, in one string the HUDs print inline.
    /// </summary>
    internal static string StatLine(QualeniaSections.Track t, bool weapon)
    {
        // A null or stat-less track gives null rather than an empty string.
        if (t == null || t.Stats.Count == 0) return null;
        QualeniaSections.Config c = Config;
        System.Text.StringBuilder sb = new(64);
        string label = KTheme.HexOf(KTheme.StatLabel);
        string value = KTheme.HexOf(KTheme.Bone);
        for (int i = 0; i < t.Stats.Count; i++)
        {
            var (key, v) = t.Stats[i];
            if (i > 0) sb.Append("  ");
            sb.Append("<color=").Append(label).Append('>').Append(ShortName(key)).Append("</color> ");
            sb.Append("<color=").Append(value).Append('>');
            // NaN prints as "?". A missing config or stat entry formats as a percentage.
            sb.Append(double.IsNaN(v) ? "?" : Format(v, c?.Stat(weapon, key)?.Format ?? "pct"));
            sb.Append("</color>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// "int" truncates toward zero (12.9 → "12", -3.7 → "-3"). "f2" drops trailing zeros (2.0 →
    /// "2", 1.456 → "1.46"). Any other format reads v as a fraction (0.125 → "12.5%"). The
    /// invariant culture always uses a dot.
    /// </summary>
    internal static string Format(double v, string format) => format switch
    {
        "int" => Math.Truncate(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
        "f2" => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        _ => (v * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%"
    };

    /// <summary>Whether a track has reached this ruleset's ceiling.</summary>
    internal static bool AtMax(QualeniaSections.Track t, bool weapon)
    {
        QualeniaSections.Config c = Config;
        if (t == null || c == null) return false;
        int cap = weapon ? c.MaxWeapon : c.MaxBlood;
        // A cap of 0 or less means no ceiling, and a null config means never at max.
        return cap > 0 && t.Level >= cap;
    }

    /// <summary>
    /// A profession's own icon, cut from the profession icon atlas.
    /// </summary>
    internal static Sprite ProfessionIcon(int index)
        => KitSprites.Cell("profession_icons_atlas.png", index, 0, 128);

    /// <summary>
    /// Time left on a quest's window, as a countdown while it runs and "now" once it has come round.
    /// </summary>
    internal static string ResetIn(QualeniaSections.Quest q, out bool due)
        => QualeniaSections.ResetIn(q?.ResetAt, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), out due);
    internal static readonly string[] Professions =
    { "Enchanting", "Alchemy", "Harvesting", "Blacksmithing", "Tailoring", "Woodcutting", "Mining", "Fishing" };
}

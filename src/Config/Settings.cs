/*
 * Binds the plug-in's settings to its BepInEx config file and exposes each one as a static
 * property. Until InitConfig has run, every backing entry is null and each getter returns a
 * fallback equal to the default it is later bound with. InitConfig needs Plugin.Instance.Config to
 * be ready. Set writes an entry by its property name, through reflection on the matching private
 * field.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;

namespace PrivaFen.Config;

/// <summary>
/// The plug-in's settings, bound on its own config file. Each entry is read through a static property
/// of the same name, and written by that name through <see cref="Set"/>.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Each entry is null until InitConfig binds it. Set finds these fields by name, so a field
    /// must stay "_" plus its property's name with a lowercase first letter.
    /// </summary>
    static ConfigEntry<bool> _perfLog, _eclipseSyncEnabled, _useQualeniaLink, _characterHudOpen, _familiarHudOpen,
        _questHudOpen, _isCombatButtonEnabled, _isPrestigeButtonEnabled, _blockGameInput, _blockGameInputOverPanels,
        _shiftCooldownSlot, _statsOnlyWithValue;
    static ConfigEntry<string> _shiftSpellPadButton, _linkAddress;
    static ConfigEntry<int> _commandDelayInMilliseconds;

    /// <summary>
    /// Each fallback equals the default passed to Bind, so a value read before binding matches the
    /// one read right after.
    /// </summary>
    public static bool PerfLog => _perfLog?.Value ?? false;
    public static bool EclipseSyncEnabled => _eclipseSyncEnabled?.Value ?? true;
    /// <summary>
    /// Before InitConfig the setter does nothing, and the getter keeps returning true.
    /// </summary>
    public static bool UseQualeniaLink { get => _useQualeniaLink?.Value ?? true; set { if (_useQualeniaLink != null) _useQualeniaLink.Value = value; } }
    public static bool CharacterHudOpen => _characterHudOpen?.Value ?? true;
    public static bool FamiliarHudOpen => _familiarHudOpen?.Value ?? false;
    public static bool QuestHudOpen => _questHudOpen?.Value ?? false;
    public static bool IsCombatButtonEnabled => _isCombatButtonEnabled?.Value ?? true;
    public static bool IsPrestigeButtonEnabled => _isPrestigeButtonEnabled?.Value ?? true;
    public static bool BlockGameInput => _blockGameInput?.Value ?? true;
    public static bool BlockGameInputOverPanels => _blockGameInputOverPanels?.Value ?? true;
    public static bool ShiftCooldownSlot => _shiftCooldownSlot?.Value ?? true;
    public static bool StatsOnlyWithValue => _statsOnlyWithValue?.Value ?? true;
    public static string ShiftSpellPadButton => _shiftSpellPadButton?.Value ?? "None";
    public static int CommandDelayInMilliseconds => _commandDelayInMilliseconds?.Value ?? 500;

    /// <summary>The link's gate address (ws://host:port/path); empty uses the code's own endpoints.</summary>
    public static string LinkAddress => _linkAddress?.Value ?? "";

    /// <summary>
    /// An instance method that returns itself, so the call can be chained. It fills the static
    /// entries in four sections: Connection, HUDs, Input and Debug.
    /// </summary>
    public Settings InitConfig()
    {
        ConfigFile cfg = Plugin.Instance.Config;
        _useQualeniaLink = cfg.Bind("Connection", "UseQualeniaLink", true, "Use the PrivaFen connection; off uses Eclipse's chat feed and chat commands.");
        _linkAddress = cfg.Bind("Connection", "LinkAddress", "", "The link's gate address (ws://host:port/path); empty uses the built-in endpoints.");
        _eclipseSyncEnabled = cfg.Bind("Connection", "EclipseSyncEnabled", true, "Read the server's signed progress and config messages from chat.");
        _commandDelayInMilliseconds = cfg.Bind("Connection", "CommandDelayInMilliseconds", 500, "The least time between two chat commands sent by PrivaFen, in milliseconds.");
        _characterHudOpen = cfg.Bind("HUDs", "CharacterHudOpen", true, "The Character HUD is open.");
        _familiarHudOpen = cfg.Bind("HUDs", "FamiliarHudOpen", false, "The Familiar HUD is open.");
        _questHudOpen = cfg.Bind("HUDs", "QuestHudOpen", false, "The Quest HUD is open.");
        _isCombatButtonEnabled = cfg.Bind("HUDs", "IsCombatButtonEnabled", true, "Show the Combat button on the top bar.");
        _isPrestigeButtonEnabled = cfg.Bind("HUDs", "IsPrestigeButtonEnabled", true, "Show the Prestige button on the top bar.");
        _shiftCooldownSlot = cfg.Bind("HUDs", "ShiftCooldownSlot", true, "Show the Shift spell's icon and cooldown on the ability bar.");
        _statsOnlyWithValue = cfg.Bind("HUDs", "StatsOnlyWithValue", true, "The Stats page lists only stats with a value.");
        _blockGameInput = cfg.Bind("Input", "BlockGameInput", true, "Block game input while typing in a PrivaFen field.");
        _blockGameInputOverPanels = cfg.Bind("Input", "BlockGameInputOverPanels", true, "Block game input while the pointer is over a PrivaFen panel or HUD.");
        _shiftSpellPadButton = cfg.Bind("Input", "ShiftSpellPadButton", "None", "The controller button added to the Shift spell: L3, R3 or None. Applies on restart.");
        _perfLog = cfg.Bind("Debug", "PerfLog", false, "Log [perf] timing lines.");
        return this;
    }

    /// <summary>Writes the entry behind the static property of that name.</summary>
    public static void Set(string name, object value)
    {
        // The field name is built as "_" plus the name with its first letter lowercased, e.g.
        // "UseQualeniaLink" → "_useQualeniaLink". An empty name throws on name[0], and a name with
        // no such field throws ArgumentException.
        var field = typeof(Settings).GetField("_" + char.ToLowerInvariant(name[0]) + name[1..], BindingFlags.NonPublic | BindingFlags.Static)
            ?? throw new ArgumentException($"no setting named {name}", nameof(name));
        // An entry not yet bound is null and is skipped without writing. The value must match the
        // entry's type, or the reflected SetValue throws.
        if (field.GetValue(null) is ConfigEntryBase entry)
            entry.GetType().GetProperty("Value").SetValue(entry, value);
    }
}

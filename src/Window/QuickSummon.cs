/*
 * Keeps the quick-summon choice in BepInEx config: a pinned familiar GUID, the last GUID seen
 * bound, and a comma-separated set of locked GUIDs mirrored in _lockSet. Ensure binds these
 * entries lazily once the plugin config exists, and the members that read or write them call it
 * first. Target uses the pin, falling back to LastBound, whose getter also records the bound
 * familiar from QualeniaStore. SetPin, ToggleLock and Prune raise Changed when they alter
 * anything. TrySummon and CallOrDismiss send "fam" actions through QualeniaLink, and CallOrDismiss
 * falls back to a chat command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using PrivaFen.Hud;
using PrivaFen.Services;

namespace PrivaFen.Window;

/// <summary>
/// Which familiar Quick summon and the T binding use. With no choice it uses the last one
/// seen bound. BepInEx keeps both the choice and the last seen familiar in the config.
/// </summary>
internal static class QuickSummon {
    private const string Section = "QualeniaFamiliars";
    /// <summary>
    /// Null until Ensure succeeds; the members that use them guard with Ensure.
    /// </summary>
    private static ConfigEntry<int> _pin, _last;
    private static ConfigEntry<string> _locks;
    /// <summary>
    /// Working copy of _locks; SaveLocks writes it back after each change.
    /// </summary>
    private static readonly HashSet<int> _lockSet = [];
    private static bool _ready;

    internal static event Action Changed;

    /// <summary>
    /// Returns false while Plugin.Instance or its config is missing, so the pin then reads as 0 and
    /// no entry is written. Parsing "12, 0,abc,12" yields {12}: zero and unparsable parts are
    /// skipped and duplicates merge.
    /// </summary>
    private static bool Ensure() {
        if (_ready) return true;
        var cfg = Plugin.Instance?.Config;
        if (cfg == null) return false;
        _pin = cfg.Bind(Section, "QuickSummonGuid", 0,
            "The familiar (prefab GUID) that quick summon binds. 0 = none: it then summons the last bound one.");
        _last = cfg.Bind(Section, "LastBoundGuid", 0,
            "The last familiar (prefab GUID) seen bound; quick summon's fallback.");
        _locks = cfg.Bind(Section, "LockedGuids", "",
            "Familiars (prefab GUIDs, comma separated) whose delete and move buttons are locked on the Familiars page.");
        foreach (var part in (_locks.Value ?? "").Split(',')) {
            if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id != 0)
                _lockSet.Add(id);
        }
        _ready = true;
        return true;
    }

    private static int PinGuid => Ensure() ? _pin.Value : 0;

    /// <summary>
    /// Reading this has a side effect: outside the "fam" eclipse it stores the currently bound
    /// familiar's GUID, and during the eclipse it returns the stored value.
    /// </summary>
    private static int LastBound {
        get {
            if (!Ensure()) return 0;
            if (!HudData.OnEclipseFor("fam")) {
                var fam = QualeniaStore.Fam;
                if (fam != null && fam.Bound && fam.Guid != 0 && fam.Guid != _last.Value) _last.Value = fam.Guid;
            }
            return _last.Value;
        }
    }

    /// <summary>What Quick summon uses: the pin, or the last familiar bound. 0 = nothing yet.</summary>
    internal static int Target => PinGuid != 0 ? PinGuid : LastBound;
    /// <summary>
    /// False during the "fam" eclipse even when a pin is set.
    /// </summary>
    internal static bool HasTarget => !HudData.OnEclipseFor("fam") && Target != 0;

    internal static string TargetName => HasTarget ? NameOf(Target) : null;
    internal static bool Pinned => PinGuid != 0;
    internal static int Pin => PinGuid;

    /// <summary>
    /// Tries Names.Of first, then the bound familiar's name when its GUID matches, and otherwise
    /// "Familiar".
    /// </summary>
    internal static string NameOf(int guid) {
        var name = Names.Of(guid);
        if (name != null) return name;
        var fam = QualeniaStore.Fam;
        if (fam != null && fam.Bound && fam.Guid == guid && !string.IsNullOrEmpty(fam.Name)) return fam.Name;
        return "Familiar";
    }

    /// <summary>
    /// SetPin(0) clears the pin. Changed is not raised when the value is unchanged or the config is
    /// unavailable.
    /// </summary>
    internal static void SetPin(int guid) {
        if (!Ensure() || _pin.Value == guid) return;
        _pin.Value = guid;
        Changed?.Invoke();
    }

    // Locked familiars: the Familiars page refuses delete and move action.
    internal static bool IsLocked(int guid) => Ensure() && _lockSet.Contains(guid);

    /// <summary>
    /// Remove returns false when the GUID is absent, so the same call adds it instead; GUID 0 is
    /// ignored, matching the parse rule.
    /// </summary>
    internal static void ToggleLock(int guid) {
        if (!Ensure() || guid == 0) return;
        if (!_lockSet.Remove(guid)) _lockSet.Add(guid);
        SaveLocks();
        Changed?.Invoke();
    }

    /// <summary>Drop a pin and its locks once the box is really gone (never on unknown box data).</summary>
    internal static void Prune(QualeniaSections.Boxes boxes) {
        if (boxes == null || !Ensure()) return;
        var changed = false;
        if (_pin.Value != 0 && boxes.Find(_pin.Value).box == null) { _pin.Value = 0; changed = true; }
        if (_lockSet.Count > 0) {
            // Stale IDs are collected first because removing from a HashSet while enumerating it
            // throws.
            var stale = new List<int>();
            foreach (var id in _lockSet) if (boxes.Find(id).box == null) stale.Add(id);
            foreach (var id in stale) _lockSet.Remove(id);
            if (stale.Count > 0) { SaveLocks(); changed = true; }
        }
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Sorting gives a stable string for the same set; an empty set writes "".
    /// </summary>
    private static void SaveLocks() {
        var ids = new List<int>(_lockSet); ids.Sort();
        _locks.Value = string.Join(",", ids);
    }

    /// <summary>Binds the target familiar through the dashboard. True = tried.</summary>
    internal static bool TrySummon() {
        if (!HasTarget) return false;
        return QualeniaLink.Act("fam.bind", new() { ["g"] = Target });
    }

    /// <summary>
    /// Same as TrySummon with its result discarded.
    /// </summary>
    internal static void Summon() => TrySummon();

    /// <summary>
    /// The chat fallback ".fam t" runs during the "fam" eclipse or when Act returns false, and it
    /// does not carry wantOut.
    /// </summary>
    internal static void CallOrDismiss(bool wantOut) {
        if (!HudData.OnEclipseFor("fam") && QualeniaLink.Act("fam.call", new() { ["out"] = wantOut })) return;
        MessageService.EnqueueMessage(".fam t");
    }
}

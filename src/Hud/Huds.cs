/*
 * Opens and closes the five HUD panels and remembers in the mod's config which ones are open.
 * Start wires the kit's logging, sprite folders and layout storage, binds the settings, and then
 * reopens the panels that were left open. Each panel is built lazily on its first Show and is kept
 * afterwards, so Hide only hides its frame. Three panels store their open state in Settings, and
 * the two compact panels use their own entries in the "QualeniaHuds" section. Panel layouts go
 * through a nested store that keeps each layout as a string entry under [Panels].
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using PrivaFen.Config;
using PrivaFen.Kit;
using PrivaFen.Utils;
using PrivaFen.Window;
using UnityEngine;

namespace PrivaFen.Hud;

/// <summary>
/// The HUDs, opened and closed on demand, with whether each is open remembered in the settings.
/// </summary>
internal static class Huds
{
    private const string Section = "QualeniaHuds";
    private static CharacterHud _character;
    private static FamiliarHud _familiar;
    private static QuestHud _quest;
    private static CornerCompactHud _corner;
    private static LineCompactHud _line;
    private static ConfigEntry<bool> _cornerOpen, _lineOpen;

    internal static void Start()
    {
        // The sinks, sprite folders and KitHost.Init are set before any frame is created by the
        // Show calls below.
        KitLog.Sink = LogUtils.LogWarning;
        KitLog.InfoSink = LogUtils.LogInfo;
        KitSprites.Directories = SpriteDirectories();
        KitHost.Init();

        // Layouts are kept in the mod's own config file, under [Panels].
        ConfigFile cfg = Plugin.Instance.Config;
        // The layout store is installed before any Show call, and TopBar.Start runs last, after
        // the panels are restored.
        Frames.UseStore(new ConfigLayoutStore(cfg));
        CharacterWindow.Bind(cfg);
        TopBar.Bind(cfg);
        // ??= binds each entry only once, even if Start runs again.
        _cornerOpen ??= cfg.Bind(Section, "CornerCompactOpen", false, "The Corner Compact HUD is open.");
        _lineOpen ??= cfg.Bind(Section, "LineCompactOpen", false, "The Line Compact HUD is open.");

        if (Settings.CharacterHudOpen) Show(HudKind.Character);
        if (Settings.FamiliarHudOpen) Show(HudKind.Familiar);
        if (Settings.QuestHudOpen) Show(HudKind.Quest);
        if (_cornerOpen.Value) Show(HudKind.CornerCompact);
        if (_lineOpen.Value) Show(HudKind.LineCompact);

        TopBar.Start();
    }

    internal static void Stop() => KitHost.Shutdown();

    /// <summary>
    /// A HUD that was never created counts as closed; FrameOf is not allowed to create it here.
    /// </summary>
    internal static bool IsOpen(HudKind kind) => FrameOf(kind)?.Visible ?? false;

    internal static void Toggle(HudKind kind)
    {
        if (IsOpen(kind)) Hide(kind); else Show(kind);
    }

    internal static void Show(HudKind kind)
    {
        // Before the kit is ready, Show does nothing and leaves the stored state unchanged.
        if (!KitHost.Ready) return;
        try { FrameOf(kind, create: true)?.Show(); }
        catch (Exception ex)
        {
            // A broken panel must not take the mod with it.
            LogUtils.LogWarning($"[HUD] opening {kind} failed: {ex.Message}");
            // A failed open is not remembered, so a panel that throws is not reopened on the next
            // Start.
            return;
        }
        Remember(kind, true);
    }

    internal static void Hide(HudKind kind)
    {
        // Hide never creates a panel, but it still records it as closed.
        FrameOf(kind, create: false)?.Hide();
        Remember(kind, false);
    }

    /// <summary>
    /// Each case builds its HUD only when create is true and keeps it in its field. Kinds with no
    /// case give null.
    /// </summary>
    private static Frame FrameOf(HudKind kind, bool create = false) => kind switch
    {
        HudKind.Character => (_character ?? (create ? _character = new CharacterHud() : null))?.Frame,
        HudKind.Familiar => (_familiar ?? (create ? _familiar = new FamiliarHud() : null))?.Frame,
        HudKind.Quest => (_quest ?? (create ? _quest = new QuestHud() : null))?.Frame,
        HudKind.CornerCompact => (_corner ?? (create ? _corner = new CornerCompactHud() : null))?.Frame,
        HudKind.LineCompact => (_line ?? (create ? _line = new LineCompactHud() : null))?.Frame,
        _ => null
    };

    private static void Remember(HudKind kind, bool open)
    {
        switch (kind)
        {
            case HudKind.Character: Settings.Set(nameof(Settings.CharacterHudOpen), open); break;
            case HudKind.Familiar: Settings.Set(nameof(Settings.FamiliarHudOpen), open); break;
            case HudKind.Quest: Settings.Set(nameof(Settings.QuestHudOpen), open); break;
            // The compact entries are null until Start binds them, so earlier calls change nothing
            // for these two kinds.
            case HudKind.CornerCompact: if (_cornerOpen != null) _cornerOpen.Value = open; break;
            case HudKind.LineCompact: if (_lineOpen != null) _lineOpen.Value = open; break;
        }
    }

    /// <summary>
    /// Where the shipped sprites are looked for: <c>Sprites/</c> beside the assembly, the
    /// assembly's own folder, and <c>Sprites/</c> in the plugins folder.
    /// </summary>
    private static string[] SpriteDirectories()
    {
        string loc = typeof(Huds).Assembly.Location;
        // An empty Location gives a null folder. The first two entries of the array are then null,
        // and only the plugins folder is a real path.
        string asmDir = string.IsNullOrEmpty(loc) ? null : Path.GetDirectoryName(loc);
        return new[]
        {
            asmDir == null ? null : Path.Combine(asmDir, "Sprites"),
            asmDir,
            Path.Combine(Paths.PluginPath, "Sprites")
        };
    }

    /// <summary>
    /// Layouts stored as entries in the mod's own BepInEx config file.
    /// </summary>
    private sealed class ConfigLayoutStore : IKitLayoutStore
    {
        private readonly ConfigFile _cfg;

        internal ConfigLayoutStore(ConfigFile cfg) { _cfg = cfg; }

        /// <summary>
        /// On first use, a key gets an empty default, so a layout that was never saved loads as an
        /// empty string.
        /// </summary>
        public string Load(string key) => Entry(key).Value;
        public void Save(string key, string value) => Entry(key).Value = value;

        /// <summary>
        /// The entry is looked up before it is bound, and the help text depends on whether the key
        /// ends with the opacity suffix.
        /// </summary>
        private ConfigEntry<string> Entry(string key)
            => _cfg.TryGetEntry<string>("Panels", key, out ConfigEntry<string> e)
                ? e
                : _cfg.Bind("Panels", key, "",
                    key.EndsWith(Frames.OpacitySuffix, StringComparison.Ordinal)
                        ? "HUD frame opacity, whole percent (empty = the default)."
                        : "HUD size and place (w,h|x,y|pinned).");
    }
}

using BepInEx.Configuration;
using PrivaFen.Kit;
using UnityEngine;

namespace PrivaFen.Window;

/// The Qualenia Character window: one window with sections and tabs. The tree is
/// built once on first open and kept, hidden, keyed by its frame.
internal static class CharacterWindow
{
    private static ConfigEntry<Density> _density;
    private static ConfigEntry<CharacterTab> _tab;
    private static ConfigEntry<WindowSection> _section;
    private static ConfigEntry<int> _opacity;
    private static Frame _frame;
    private static Shell _shell;

    internal static void Bind(ConfigFile cfg)
    {
        // ??= makes repeat Bind calls keep the first entries.
        _density ??= cfg.Bind("QualeniaWindow", "Density", Density.Compact,
            "The Character window's density.");
        _tab ??= cfg.Bind("QualeniaWindow", "Tab", CharacterTab.Weapon,
            "The Character window's last tab.");
        _section ??= cfg.Bind("QualeniaWindow", "Section", WindowSection.Character,
            "The window's last section.");
        _opacity ??= cfg.Bind("QualeniaWindow", "Opacity", 100,
            "The window's backing opacity, whole percent (60-100).");
        CharacterActions.Bind(cfg);
    }

    internal static bool IsOpen => _frame?.Visible == true;

    /// Open (first call builds), or bring to front when already up.
    internal static void Show()
    {
        // A null entry means Bind has not run yet.
        if (!KitHost.Ready || _density == null) return;   // no mount, no window
        try
        {
            if (_frame == null)
            {
                _frame = Frame.Create(new FrameSpec
                {
                    LayoutKey = "QualeniaWindow",
                    Title = "Character window",
                    DefaultSize = new Vector2(1240, 800), MinSize = new Vector2(1100, 640),
                    Anchor = new Vector2(0.5f, 0.5f), Pivot = new Vector2(0.5f, 0.5f),
                    DefaultPos = Vector2.zero,
                    Framed = true, Resizable = true,
                    Background = KTheme.WindowBg
                });
                _shell = new Shell(_frame, _density.Value, _section.Value, _tab.Value);
                // Hiding lets the shell release what it no longer shows; the frame and shell
                // themselves are kept.
                _frame.VisibilityChanged += v => { if (!v) _shell?.ReleaseHidden(); };
                // The stored opacity is applied to the new frame only when below 100.
                if (OpacityPercent < 100)
                    _frame.Opacity = OpacityPercent / 100f;
            }
            _frame.Show();
        }
        catch (System.Exception e) { KitLog.Warn($"opening the Character window failed: {e}"); }
    }

    internal static void Hide() { _frame?.Hide(); }

    internal static void Toggle() { if (IsOpen) Hide(); else Show(); }

    /// Open to a section, optionally a tab.
    internal static void Open(WindowSection section, CharacterTab? tab = null)
    {
        Show();
        // Show catches and logs its own failures, so openness is checked rather than assumed.
        if (!IsOpen) return;   // the build failed and logged why
        _shell?.Go(section, tab);
        _frame.BringToFront();
    }

    /// The window's density. Setting it rebuilds the shell in place, keeping
    /// the current section and tab.
    internal static Density Density
    {
        get => _density?.Value ?? Density.Compact;
        set
        {
            if (_density == null || _density.Value == value) return;
            _density.Value = value;
            // Before the first Show there is no shell; the stored density is used when it is
            // built.
            if (_shell == null) return;
            // Read the section and tab before Dispose so the new shell opens where the old one
            // was.
            var section = _shell.Section;
            var tab = _shell.Tab;
            _shell.Dispose();   // two Shells never feed one frame
            _shell = new Shell(_frame, value, section, tab);
        }
    }

    /// The backing opacity, whole percent [60..100], in steps of 5.
    internal static int OpacityPercent
    {
        // Clamps a hand-edited config value into range; 150 reads as 100.
        get => Mathf.Clamp(_opacity?.Value ?? 100, 60, 100);
        set
        {
            // Integer division rounds down to a step of 5 before clamping, so 87 becomes 85 and 58
            // becomes 55, then 60.
            int v = Mathf.Clamp(value / 5 * 5, 60, 100);
            if (_opacity != null) _opacity.Value = v;
            if (_frame != null) _frame.Opacity = v / 100f;
        }
    }

    /// Opens the window on Familiars with its shop showing.
    internal static void OpenEchoes()
    {
        Open(WindowSection.Familiars);
        if (IsOpen) _shell?.SetShop(true);
    }

    /// Persist the last tab.
    internal static void RememberTab(CharacterTab tab)
    { if (_tab != null) _tab.Value = tab; }

    internal static void RememberSection(WindowSection section)
    { if (_section != null) _section.Value = section; }
}

/*
 * Builds an editable, height-fitting frame holding a class header, a level meter, weapon and blood
 * meters and a status line, and redraws all of them whenever the "char" or "config" section
 * changes through a Binding. Draw reads HudData.Char. With no data it resets every widget to
 * placeholder text. Otherwise it fills the header with class and level, sets the level meter and
 * its rested overlay, and hands the weapon and blood tracks to the shared Track helper. It then
 * picks the status line from HudData.Stale and HudData.OnEclipse.
 */
using PrivaFen.Kit;
using PrivaFen.Services;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Hud;

/// <summary>
/// Character HUD: class header, level bar with a rested overlay, and weapon and blood progress via
/// HudMeter.SetProgress, plus a status line.
/// </summary>
internal sealed class CharacterHud
{
    internal readonly Frame Frame;
    private readonly HudHeader _head;
    private readonly HudMeter _xp, _wep, _bld;
    private readonly KText _status;

    internal CharacterHud()
    {
        Frame = Frame.Create(new FrameSpec
        {
            LayoutKey = "CharacterHud",
            Title = "Character HUD",
            Editable = true,
            FitHeight = true,
            DefaultSize = new Vector2(300, 128),   // header + level + weapon + blood = 4 rows
            MinSize = new Vector2(220, 110),
            Anchor = new Vector2(0, 1),
            Pivot = new Vector2(0, 1),
            DefaultPos = new Vector2(24, -320)
        });

        var root = Ui.Column(Frame.Content, fill: true);

        _head = new HudHeader(root);

        _xp = new HudMeter(root, KTheme.Xp);
        _wep = new HudMeter(root, KTheme.Weapon);
        _bld = new HudMeter(root, KTheme.BloodBar);

        _status = Ui.Text(root, KTheme.FontSmall, KTheme.Muted);
        Ui.Size(_status.Rect, -1, 14);

        // char for the fields; config for maxlevel.
        new Binding(Frame, new[] { "char", "config" }, _ => Draw());
    }

    private void Draw()
    {
        _head.SetLink();
        var c = HudData.Char;
        if (c == null)
        {
            _head.Title.Set("<color=#7C7770>No data yet</color>");
            _head.Note.Set("");
            _xp.Clear("Level"); _wep.Clear("Weapon"); _bld.Clear("Blood");
            _status.Set("");
            return;
        }

        string cls = HudData.ClassName(c.Class);
        _head.Title.Set(cls ?? "No class");
        _head.Title.Color = cls == null ? KTheme.Dim : HudData.ClassColor(c.Class);
        _head.Note.Set(c.Level is int lv
            ? (c.Prestige is > 0 ? $"lv {lv}  <color=#8E8880>+{c.Prestige}</color>" : $"lv {lv}")
            : "");

        // ---- level -------------------------------------------------------------------------
        if (c.Level is int level)
        {
            bool showRest = c.Exact && c.Rested is > 0 && c.Next > 0;
            _xp.Left.Set(showRest
                ? $"Level {level}  <color={KTheme.HexOf(KTheme.Rested)}>· rested ×2</color>"
                : $"Level {level}");
            var cfg = HudData.Config;
            // The last argument marks the meter as maxed only when config is loaded with a
            // positive MaxLevel, so a MaxLevel of 0 never marks a level as maximum.
            _xp.SetProgress(c.Exact, c.Xp, c.Next, c.Fraction, cfg != null && cfg.MaxLevel > 0 && level >= cfg.MaxLevel);
            // The overlay runs from the current fill to (Xp + 2 × Rested) / Next, clamped to 1;
            // with Xp 400, Rested 100 and Next 1000 it ends at 0.6.
            if (showRest) _xp.Bar.SetOverlay(c.Fraction, Mathf.Clamp01((c.Xp + 2f * c.Rested!.Value) / c.Next));
            else _xp.Bar.ClearOverlay();
        }
        else _xp.Clear("Level");

        Track(_wep, c.Weapon, true, "Weapon");
        Track(_bld, c.Blood, false, "Blood");

        // Stale wins over OnEclipse, and with neither set the line is emptied.
        _status.Set(HudData.Stale
            ? $"<color={KTheme.HexOf(KTheme.Warn)}>reconnecting · last known progress</color>"
            : HudData.OnEclipse ? $"rested XP <i><color={KTheme.HexOf(KTheme.Dim)}>{KText.GapText}</color></i>" : "");
    }

    /// <summary>
    /// The weapon flag is passed through to TrackName and AtMax, and a null track clears the meter
    /// under the given label.
    /// </summary>
    private static void Track(HudMeter m, QualeniaSections.Track? t, bool weapon, string empty)
    {
        if (t == null) { m.Clear(empty); return; }
        m.Left.Set($"{HudData.TrackName(t, weapon)} · lv {t.Level}");
        m.SetProgress(t.Exact, t.Xp, t.Next, t.Fraction, HudData.AtMax(t, weapon));
    }
}

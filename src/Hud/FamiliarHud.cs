/*
 * Builds the familiar's HUD panel and keeps it current. The panel holds a header, a health meter,
 * an experience meter and a narrow rail of controls. A binding redraws the whole panel whenever
 * the "fam" or "config" section changes. Health is also polled on the kit's tick, at most every
 * quarter second while the frame is visible. Live health needs the client to have found the
 * familiar's entity; otherwise the health line falls back to the section's own maximum with an
 * empty bar.
 */
using System.Globalization;
using PrivaFen.Kit;
using PrivaFen.Services;
using PrivaFen.Utils;
using UnityEngine;

namespace PrivaFen.Hud;

/// <summary>
/// A compact HUD for the familiar: its health, its experience, and the controls that summon or
/// return it. Live health is only shown once the client has found the familiar's entity;
/// until then the health line shows the baseline's maximum with an empty bar.
/// </summary>
internal sealed class FamiliarHud
{
    internal readonly Frame Frame;
    private readonly HudHeader _head;
    private readonly HudMeter _hp;
    private readonly HudMeter _xp;
    private readonly FamControls _controls;

    /// <summary>
    /// Unscaled time before which PollHealth skips work, so pauses or time scaling do not stall the
    /// health refresh.
    /// </summary>
    private float _nextHealth;
    /// <summary>
    /// Set on the first "unseen" log and cleared once the condition ends, so each stretch of the
    /// mismatch is logged only once.
    /// </summary>
    private bool _unseenLogged;

    internal FamiliarHud()
    {
        Frame = Frame.Create(new FrameSpec
        {
            LayoutKey = "FamiliarHud",
            Title = "Familiar HUD",
            Editable = true,
            FitHeight = true,
            DefaultSize = new Vector2(320, 104),
            MinSize = new Vector2(250, 100),
            Anchor = new Vector2(0, 1),
            Pivot = new Vector2(0, 1),
            DefaultPos = new Vector2(24, -460)
        });

        // The body row is stretched over the whole content area; the left column takes the spare
        // width and the 24-wide rail holds the controls.
        RectTransform body = Ui.Row(Frame.Content, 9);
        body.anchorMin = Vector2.zero;
        body.anchorMax = Vector2.one;
        body.offsetMin = body.offsetMax = Vector2.zero;
        body.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;

        RectTransform left = Ui.Column(body, -1);
        Ui.Size(left, -1, -1, 1);

        RectTransform rail = Ui.Column(body, 5);
        Ui.Size(rail, 24);
        _controls = new FamControls(rail);

        _head = new HudHeader(left);
        _hp = new HudMeter(left, KTheme.Familiar);
        _xp = new HudMeter(left, KTheme.Xp);
        _hp.Left.Set("Health");
        _xp.Left.Set("Experience");

        // Redraws on changes to either section, because the experience line's "max" state depends
        // on the config's familiar cap.
        new Binding(Frame, new[] { "fam", "config" }, _ => Draw());

        // Health changes between section updates, so it is polled on the kit's tick.
        KitHost.Tick += PollHealth;
    }

    /// <summary>
    /// Redraws everything from HudData.Fam, which comes from the live section or from the eclipse
    /// snapshot.
    /// </summary>
    private void Draw()
    {
        _head.SetLink();
        QualeniaSections.Fam f = HudData.Fam;
        // The controls are drawn before the early return, so they also update when there is no
        // data or no bound familiar.
        _controls.Draw(f);

        if (f == null || !f.Bound)
        {
            _head.Title.Set(f == null ? "<color=#7C7770>No data yet</color>" : "No familiar");
            _head.Note.Set("");
            _hp.Right.Set("-");
            _hp.Bar.Set(0f);
            _xp.Right.Set("-");
            _xp.Bar.Set(0f);
            return;
        }

        bool summoned = f.Live;
        // Only a live section can be compared with the client's entity lookup; on the snapshot, a
        // missing entity is not logged.
        if (summoned && !HudData.OnEclipseFor("fam") && !FamiliarStateService.IsBound)
            LogUnseen();
        else
            _unseenLogged = false;

        // The "dismissed" tag appears only when the section is live and the familiar is not out,
        // because the snapshot does not support that judgement.
        _head.Title.Set(summoned || HudData.OnEclipseFor("fam")
            ? f.Name
            : f.Name + "  <color=" + KTheme.HexOf(KTheme.Warn) + ">dismissed</color>");
        _head.Note.Set(f.Prestige > 0 ? $"lv {f.Level}  <color=#5FA36A>+{f.Prestige}</color>" : $"lv {f.Level}");

        QualeniaSections.Config config = HudData.Config;
        // A cap of zero or less, or no config, means no ceiling, so the experience meter never
        // shows "max". For example, a cap of 90 and level 90 gives atMax.
        bool atMax = config is { MaxFamiliar: > 0 } && f.Level >= config.MaxFamiliar;
        _xp.SetProgress(f.Exact, f.Xp, f.Next, f.Fraction, atMax);

        DrawHealth(f);
    }

    private void LogUnseen()
    {
        if (_unseenLogged) return;
        _unseenLogged = true;
        LogUtils.LogInfo("[Fam] server says the familiar is out, but the client has not found its entity (health shows max only)");
    }

    // ------------------------------------------------------------------ health
    private void PollHealth()
    {
        // The poll runs only while the frame is visible; a hidden panel does no work and catches
        // up when the binding next redraws.
        if (!Frame.Visible || Time.unscaledTime < _nextHealth) return;
        _nextHealth = Time.unscaledTime + 0.25f;

        QualeniaSections.Fam f = HudData.Fam;
        if (f is { Bound: true }) DrawHealth(f);
    }

    private void DrawHealth(QualeniaSections.Fam f)
    {
        FamStats entity = FamiliarStateService.FamStats;
        // Live health needs a bound entity and a maximum that parses, in invariant culture, to a
        // value above zero, which keeps the bar division finite.
        if (FamiliarStateService.IsBound && entity != null
            && float.TryParse(entity.MaxHealth, NumberStyles.Float, CultureInfo.InvariantCulture, out float maxHp)
            && maxHp > 0f)
        {
            // An unparsable current value leaves 0, so the bar shows empty rather than failing.
            // For example, "450" of "600" shows 450 and fills 0.75.
            float.TryParse(entity.CurrentHealth, NumberStyles.Float, CultureInfo.InvariantCulture, out float current);
            _hp.Right.SetInt(Mathf.RoundToInt(current));
            _hp.Bar.Set(current / maxHp);
            return;
        }

        // No entity, so no live number: the baseline's maximum is shown plain, with nothing filled.
        double? max = f.Current?.Hp ?? f.Base?.Hp;
        _hp.Right.Set(max.HasValue ? $"max {max.Value:N0}" : "-");
        _hp.Bar.Set(0f);
    }
}

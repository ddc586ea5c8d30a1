/*
 * Builds a single-row HUD strip and keeps it in step with HudData. The constructor lays out an
 * identity block (link dot, class, level), four caption/value/bar cells and a FamControls row. It
 * then registers a Binding so Draw reruns whenever the char, config, fam or quests data changes,
 * and Draw rewrites every cell from the current snapshot. Familiar health is also polled four
 * times a second from KitHost.Tick, and DrawHealth skips the text update unless hp, max hp or
 * level changed since its last write.
 */
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;

namespace PrivaFen.Hud
{
    // One thin strip: class · level · xp · weapon · blood · familiar · daily/weekly quests. Familiar actions
    // are owned by FamControls; this file is layout.
    internal sealed class LineCompactHud
    {
        internal readonly Frame Frame;
        private readonly KDot _dot;
        private readonly KText _class, _level;
        private readonly Cell _xp, _tracks, _fam, _quests;
        private readonly FamControls _controls;

        /// <summary>
        /// Unscaled time before which PollHealth does nothing; each poll that gets through moves it
        /// 0.25 s ahead.
        /// </summary>
        private float _nextHealth;
        private double? _lastMax;
        /// <summary>
        /// Values last written by DrawHealth, used to skip identical redraws; the -2 start differs
        /// from the -1 used for a missing live reading, so the first DrawHealth call always writes.
        /// </summary>
        private int _lastLevel = -1, _lastHp = -2;

        internal LineCompactHud()
        {
            Frame = Frame.Create(new FrameSpec
            {
                LayoutKey = "StripHud", Title = "Line Compact", Editable = true, FitHeight = true,
                DefaultSize = new Vector2(980f, 46f),
                MinSize = new Vector2(620f, 42f),
                Anchor = new Vector2(0.5f, 0f), Pivot = new Vector2(0.5f, 0f), DefaultPos = new Vector2(0f, 150f),
            });

            // The root row fills the frame content because its anchors stretch over the whole rect
            // with zero offsets.
            var root = Ui.Row(Frame.Content, 14f, -1f);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;

            var id = Ui.Row(root, 6f, -1f);
            Ui.Size(id, 190f, -1f, 0f);
            _dot = Ui.Dot(id, 7f);
            _class = Ui.Text(id, KTheme.FontTitle, KTheme.Ember, TextAlignmentOptions.MidlineLeft, "Text");
            Ui.Size(_class.Rect, -1f, 20f, 1f);
            _level = Ui.Text(id, KTheme.FontBody, KTheme.Bone, TextAlignmentOptions.MidlineRight, "Text");
            Ui.Size(_level.Rect, 64f, 20f, 0f);

            _xp = new Cell(root, "XP", KTheme.Xp);
            _tracks = new Cell(root, "WEAPON · BLOOD", KTheme.Weapon);
            _fam = new Cell(root, "FAMILIAR", KTheme.Familiar);
            _quests = new Cell(root, "QUESTS", KTheme.Xp);
            var famRow = Ui.Row(root, 4f, -1f);
            Ui.Size(famRow, 80f, 24f, 0f);
            _controls = new FamControls(famRow);

            new Binding(Frame, new[] { "char", "config", "fam", "quests" }, _ => Draw());
            KitHost.Tick += PollHealth;
        }

        private void Draw()
        {
            _dot.Color = HudData.LinkColor;

            var c = HudData.Char;
            var cls = c == null ? null : HudData.ClassName(c.Class);
            // With no character data the label reads "No data yet"; with data but no resolvable
            // class name it reads "No class"; both cases use the dim colour.
            _class.Set(cls ?? (c == null ? "No data yet" : "No class"));
            _class.Color = cls == null ? KTheme.Dim : HudData.ClassColor(c.Class);
            // A prestige above zero adds a grey suffix, e.g. level 40 with prestige 2 shows "Lv 40
            // +2"; a missing level leaves the text empty.
            _level.Set(c?.Level is int lv
                ? (c.Prestige is > 0 ? $"Lv {lv} <color=#8E8880>+{c.Prestige}</color>" : $"Lv {lv}")
                : "");

            if (c?.Level is int)
            {
                if (c.Exact && c.Next > 0)
                {
                    _xp.Value.SetPair(c.Xp, c.Next);
                }
                else
                {
                    _xp.Value.SetPercent(c.Fraction);
                }
                _xp.Bar.Set(c.Fraction);

                if (c.Exact && c.Rested > 0 && c.Next > 0)
                {
                    // The overlay runs from the current fraction to (Xp + 2 × Rested) / Next,
                    // clamped to 1; e.g. Xp 400, Rested 100, Next 1000 with Fraction 0.4 gives an
                    // overlay from 0.4 to 0.6.
                    _xp.Bar.SetOverlay(c.Fraction, Mathf.Clamp01((c.Xp + 2f * c.Rested.Value) / c.Next));
                }
                else
                {
                    _xp.Bar.ClearOverlay();
                }
            }
            else
            {
                _xp.Value.Set("-");
                _xp.Bar.Set(0f);
                _xp.Bar.ClearOverlay();
            }

            var w = c?.Weapon;
            var b = c?.Blood;
            // The caption names the current weapon and blood tracks and falls back to WEAPON and
            // BLOOD when TrackName yields null; the bar follows the weapon track alone.
            _tracks.Caption.Set((HudData.TrackName(w, true) ?? "WEAPON").ToUpperInvariant() + " · "
                                + (HudData.TrackName(b, false) ?? "BLOOD").ToUpperInvariant());
            _tracks.Value.Set((w == null ? "-" : "lv " + w.Level) + " · " + (b == null ? "-" : "lv " + b.Level));
            _tracks.Bar.Set(w?.Fraction ?? 0f);

            var f = HudData.Fam;
            _controls.Draw(f);
            // For a bound familiar the value text comes from DrawHealth. _lastHp is reset to -2
            // first so that call cannot be skipped by its cache, because the unbound branch may
            // have overwritten the value with "-" or "none" in the meantime.
            if (f is { Bound: true })
            {
                _fam.Caption.Set((f.Name ?? "FAMILIAR").ToUpperInvariant());
                _fam.Bar.Set(f.Fraction);
                _lastHp = -2;
                DrawHealth(f);
            }
            else
            {
                _fam.Caption.Set("FAMILIAR");
                // Null familiar data shows "-", while data without a bound familiar shows "none".
                _fam.Value.Set(f == null ? "-" : "none");
                _fam.Bar.Set(0f);
            }

            var quests = HudData.Quests;
            _quests.Value.Set("daily " + Quest(quests?.Daily) + " · weekly " + Quest(quests?.Weekly));
            // The bar tracks weekly progress only; daily state appears only in the value text.
            _quests.Bar.Set(quests?.Weekly?.Fraction ?? 0f);
        }

        private static string Quest(QualeniaSections.Quest q)
        {
            // A missing quest reads "?" when HudData reports an eclipse for quests and "-"
            // otherwise; finished quests show a green "done", others show Progress/Goal such as
            // 3/5.
            if (q == null)
            {
                return HudData.OnEclipseFor("quests") ? "?" : "-";
            }
            return q.Done ? "<color=" + KTheme.HexOf(KTheme.Good) + ">done</color>" : $"{q.Progress}/{q.Goal}";
        }

        private void PollHealth()
        {
            // Does nothing while the frame is hidden and checks at most once per 0.25 s of
            // unscaled time.
            if (!Frame.Visible || Time.unscaledTime < _nextHealth)
            {
                return;
            }
            _nextHealth = Time.unscaledTime + 0.25f;
            if (HudData.Fam is { Bound: true } f)
            {
                DrawHealth(f);
            }
        }

        private void DrawHealth(QualeniaSections.Fam f)
        {
            var live = FamiliarStateService.FamStats;
            var current = 0f;
            // Live health is used only when the familiar service reports bound stats whose
            // CurrentHealth parses with the invariant culture; otherwise hp is -1 and the maximum
            // hp from the HUD snapshot is shown instead.
            var hasLive = FamiliarStateService.IsBound && live != null
                          && float.TryParse(live.CurrentHealth, System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out current);
            var hp = hasLive ? Mathf.RoundToInt(current) : -1;
            var max = hasLive ? null : f.Current?.Hp;
            // When nothing changed since the last write, the text is left alone so the
            // quarter-second poll does not reset it each time.
            if (hp == _lastHp && max == _lastMax && f.Level == _lastLevel)
            {
                return;
            }
            _lastHp = hp;
            _lastMax = max;
            _lastLevel = f.Level;
            // Examples: live 1234.6 gives "lv 5 · 1,235 hp" (digit grouping follows the current
            // culture); no live reading and max 900 gives "lv 5 · max 900"; neither gives "lv 5 ·
            // -".
            var hpText = hasLive ? hp.ToString("N0") + " hp" : max == null ? "-" : $"max {max.Value:N0}";
            _fam.Value.Set($"lv {f.Level} · {hpText}");
        }

        /// <summary>
        /// Holds a column of caption, value text and a bar filled with the given colour; Draw
        /// writes the three parts directly.
        /// </summary>
        private sealed class Cell
        {
            internal readonly KText Caption, Value;
            internal readonly KBar Bar;

            internal Cell(Transform parent, string caption, Color fill)
            {
                var col = Ui.Column(parent, 1f, false);
                Ui.Size(col, -1f, -1f, 1f);
                Caption = Ui.Text(col, KTheme.FontSmall - 2f, KTheme.Muted, TextAlignmentOptions.MidlineLeft, "Text");
                Ui.Size(Caption.Rect, -1f, 11f, 0f);
                Caption.Set(caption);
                Value = Ui.Text(col, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.MidlineLeft, "Text");
                Ui.Size(Value.Rect, -1f, 15f, 0f);
                Bar = Ui.Bar(col, fill, 5f);
            }
        }
    }
}

/*
 * Builds a frameless, fixed-size floating frame anchored bottom-right that stacks experience,
 * blood, weapon and familiar blocks, a class line, one row of profession cells and weekly and
 * daily quest bands. A single Binding over five sections calls Draw with the changed section's
 * name, and Draw routes it to the matching partial redraws; "link" triggers all four. Two
 * KitHost.Tick handlers run beside it. One reverts profession icon tints after their highlight
 * expires, and one redraws the quests once per wall-clock minute while visible so that countdowns
 * advance without new data. DrawChar keeps the previous XP and level between calls so it can flash
 * the amount gained.
 */
using PrivaFen.Kit;
using PrivaFen.Services;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Hud;

/// <summary>
/// Bottom-right compact HUD: experience, blood, weapon and familiar bars, a row of profession cells
/// and the weekly / daily quest bands.
/// </summary>
internal sealed class CornerCompactHud
{
    private const float Width = 290f;

    internal readonly Frame Frame;
    private readonly Block _xp, _blood, _weapon, _fam;
    private readonly KText _class;
    private readonly KFlash _gain;
    /// <summary>
    /// One cell per entry in HudData.Professions; cell i shows Professions[i] and also takes
    /// Prof.Colors[i] and ProfessionIcon(i).
    /// </summary>
    private readonly Prof[] _profs = new Prof[HudData.Professions.Length];
    private readonly QuestBand _weekly, _daily;
    /// <summary>
    /// -1 means no exact reading yet, so the first draw never flashes a gain.
    /// </summary>
    private int _lastXp = -1, _lastLevel = -1;
    private long _minute;   // quest countdowns run without a server update – refresh them while shown

    // Shared warm-gold so a gain stands out against every profession's own hue
    private static readonly Color ProfTint = new(1.00f, 0.78f, 0.35f, 1);

    internal CornerCompactHud()
    {
        Frame = Frame.Create(new FrameSpec
        {
            LayoutKey = "CompactHud",
            DefaultSize = new Vector2(Width, 560),
            MinSize = new Vector2(240, 420),
            Anchor = new Vector2(1, 0),
            Pivot = new Vector2(1, 0),
            DefaultPos = new Vector2(-6, 96),
            Framed = false,                 // floats – no backdrop, no header, no resize
            Resizable = false,
            FitHeight = true,
            Title = "Corner Compact",
            Editable = true,
            MinOpacity = 0f,                // MinOpacity 0 = no floor
            DefaultOpacity = 0f
        });

        var col = Ui.Column(Frame.Content, gap: 6, fill: true);

        // xpExtra is the experience block's spare header slot, and the gain flash sits there
        // right-aligned.
        _xp = new Block(col, "Experience", KTheme.Xp, out var xpExtra);
        _gain = new KFlash(Ui.Text(xpExtra, KTheme.FontSmall, KTheme.Xp, TMPro.TextAlignmentOptions.MidlineRight), KTheme.Xp);
        _class = Ui.Text(col, KTheme.FontSmall, KTheme.Ember, TMPro.TextAlignmentOptions.Center);
        Ui.Size(_class.Rect, -1, 14);

        _blood = new Block(col, "Blood", KTheme.BloodBar, out _);
        _weapon = new Block(col, "Weapon", KTheme.Weapon, out _);
        _fam = new Block(col, "Familiar", KTheme.Familiar, out _);

        // one row of 8 profession cells
        var grid = Ui.Row(col, 0, 96);
        // Force-expanding width makes the profession cells share the row equally.
        grid.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        for (var i = 0; i < _profs.Length; i++) _profs[i] = new Prof(grid, i);

        // weekly in ember, daily in silver
        _weekly = new QuestBand(col, "Weekly", KTheme.Ember);
        _daily = new QuestBand(col, "Daily", KTheme.Silver);

        // Draw receives the name of the changed section, so each change redraws only its own part.
        new Binding(Frame, new[] { "char", "config", "fam", "quests", "prof" }, Draw);
        KitHost.Tick += FadeProfTints;
        // keeps the quest reset countdown current
        KitHost.Tick += MinuteTick;
    }

    /// <summary>
    /// Unix seconds divided by 60 give a whole-minute index (125 s → 2), so DrawQuests runs at most
    /// once per minute. A hidden frame leaves _minute unchanged, so the first tick after it is
    /// shown redraws.
    /// </summary>
    private void MinuteTick()
    {
        if (!Frame.Visible) return;
        long m = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        if (m == _minute) return;
        _minute = m;
        DrawQuests();
    }

    private void Draw(string section)
    {
        // "config" feeds both the character and familiar parts, and "link" redraws every part.
        if (section is "char" or "config" or "link") DrawChar();
        if (section is "fam" or "config" or "link") DrawFam();
        if (section is "prof" or "link") DrawProf();
        if (section is "quests" or "link") DrawQuests();
    }

    private void DrawChar()
    {
        var c = HudData.Char;
        // The link dot is painted before the data check, so it reflects the connection even when
        // there is nothing else to show.
        _xp.Dot.Color = HudData.LinkColor;
        // A missing level clears XP, class, blood and weapon together. _lastXp and _lastLevel keep
        // their values across this early return.
        if (c?.Level is not int lv) { _xp.Clear(); _class.Set(""); _blood.Clear(); _weapon.Clear(); return; }

        _xp.Badge.SetInt(lv);
        _xp.Extra.Set(c.Prestige is > 0 ? $"+{c.Prestige}" : "");
        _xp.Bar.Set(c.Fraction);
        // Same overlay rule as the level bar in CharacterHud: exact XP, positive rested and
        // positive Next, with the end at (Xp + 2 × Rested) / Next, clamped to 1.
        if (c.Exact && c.Rested is > 0 && c.Next > 0)
            _xp.Bar.SetOverlay(c.Fraction, Mathf.Clamp01((c.Xp + 2f * c.Rested.Value) / c.Next));
        else _xp.Bar.ClearOverlay();
        _class.Set(HudData.ClassName(c.Class) ?? "");
        _class.Color = HudData.ClassColor(c.Class);

        // flash the XP gained since the last draw; level-ups are skipped
        if (c.Exact && lv == _lastLevel && c.Xp > _lastXp && _lastXp >= 0)
            _gain.Show("+" + (c.Xp - _lastXp).ToString("N0"));
        // An inexact reading stores -1, so the next exact draw cannot compare against an
        // approximate value. Going from 1,200 to 1,450 at the same level flashes "+250".
        _lastXp = c.Exact ? c.Xp : -1;
        _lastLevel = lv;

        Track(_blood, c.Blood, false);
        Track(_weapon, c.Weapon, true);
    }

    /// <summary>
    /// A null track clears the block. A null stat line becomes empty text, and the tick shows only
    /// when AtMax holds.
    /// </summary>
    private static void Track(Block b, QualeniaSections.Track? t, bool weapon)
    {
        if (t == null) { b.Clear(); return; }
        b.Title.Set(HudData.TrackName(t, weapon));
        b.Badge.SetInt(t.Level);
        b.Bar.Set(t.Fraction);
        b.Sub.Set(HudData.StatLine(t, weapon) ?? "");
        b.Tick.Visible = HudData.AtMax(t, weapon);
    }

    private void DrawFam()
    {
        var f = HudData.Fam;
        // Clear runs before the title is set. A missing familiar section keeps the generic
        // "Familiar" title, and an unbound familiar reads "No familiar".
        if (f == null || !f.Bound) { _fam.Clear(); _fam.Title.Set(f == null ? "Familiar" : "No familiar"); return; }
        _fam.Title.Set(f.Name);
        _fam.Badge.SetInt(f.Level);
        _fam.Extra.Set(f.Prestige is > 0 ? $"+{f.Prestige}" : "");
        // The familiar block never shows the max tick or a sub line, and its link dot stays clear.
        _fam.Bar.Set(f.Fraction);
    }

    private void DrawProf()
    {
        // When the profession map is null, TryGetValue is skipped and t stays null, so every cell
        // shows "-".
        var p = HudData.Prof;
        for (var i = 0; i < _profs.Length; i++)
        {
            QualeniaSections.Track? t = null;
            p?.TryGetValue(HudData.Professions[i], out t);
            _profs[i].Set(t);
        }
    }

    // reverts profession icon tints once their highlight has run out
    private void FadeProfTints()
    {
        // Hidden frames skip fading, so a tint that expires while hidden reverts on the first tick
        // after the frame is shown.
        if (!Frame.Visible) return;
        foreach (var p in _profs) p.Fade();
    }

    private void DrawQuests()
    {
        var q = HudData.Quests;
        // A null quest section passes noData; a loaded section with no weekly or daily quest shows
        // the "none" wording instead.
        _weekly.Set(q?.Weekly, q == null);
        _daily.Set(q?.Daily, q == null);
    }

    // ---- one weapon/blood/familiar line: bar + left-hand level badge ---------------------------

    private sealed class Block
    {
        internal readonly KText Title, Badge, Extra, Sub;
        internal readonly KDot Dot;
        internal readonly KBar Bar;
        internal readonly KTick Tick;
        private readonly string _title;

        /// <summary>
        /// Lays out a header row (title, max tick, link dot, extra text and a flexible spare slot),
        /// then a badge-and-bar row, then a centred sub line. The spare slot is handed back through
        /// extraSlot for the caller's own content.
        /// </summary>
        internal Block(Transform parent, string title, Color fill, out Transform extraSlot)
        {
            _title = title;
            var root = Ui.Column(parent, 3, fill: false);

            // header row — title, max tick, link dot, extra text and a spare slot
            var head = Ui.Row(root, 6, 18);
            Title = Ui.Text(head, KTheme.FontTitle, KTheme.Bone, TMPro.TextAlignmentOptions.MidlineLeft);
            Title.Style = TMPro.FontStyles.SmallCaps;
            Title.Set(title); Ui.Size(Title.Rect, -1, 18);
            Tick = Ui.Tick(head, 11, KTheme.Bone); Tick.Visible = false;   // track at its ceiling
            Dot = Ui.Dot(head, 6);
            Extra = Ui.Text(head, KTheme.FontSmall, KTheme.Silver, TMPro.TextAlignmentOptions.MidlineLeft);
            Ui.Size(Extra.Rect, 28, 18);
            // spare slot takes the remaining width
            extraSlot = Ui.Size(Ui.Node(head, "Spare"), -1, 18, flex: 1);

            // bar + badge
            var row = Ui.Row(root, 8, 18);
            Badge = Ui.Badge(row, 30, 18);
            Bar = Ui.Bar(row, fill);

            Sub = Ui.Text(root, KTheme.FontSmall, KTheme.Bone, TMPro.TextAlignmentOptions.Center);
            Ui.Size(Sub.Rect, -1, 14);

            Dot.Color = KTheme.Clear;   // HudData.LinkColor paints each draw
        }

        /// <summary>
        /// Restores the constructor title and a "-" badge and empties the bar, overlay and texts;
        /// the link dot colour is left untouched.
        /// </summary>
        internal void Clear()
        {
            Title.Set(_title);
            Badge.Set("-");
            Extra.Set("");
            Bar.Set(0);
            Bar.ClearOverlay();
            Sub.Set("");
            Tick.Visible = false;
        }
    }

    // One profession cell: level text, a thin vertical fill track and the icon; the icon tints
    // for 3 seconds on a gain.
    private sealed class Prof
    {
        /// <summary>
        /// Indexed by cell index, so the eight entries pair in order with the profession cells.
        /// </summary>
        private static readonly Color[] Colors =
        {
            new(0.55f, 0.42f, 0.75f), // violet
            new(0.45f, 0.62f, 0.45f), // sage
            new(0.70f, 0.20f, 0.22f), // oxblood
            new(0.55f, 0.55f, 0.58f), // grey
            new(0.62f, 0.45f, 0.35f), // clay
            new(0.80f, 0.60f, 0.28f), // mustard
            new(0.40f, 0.55f, 0.75f), // slate blue
            new(0.40f, 0.60f, 0.62f)  // teal-sage
        };

        private readonly KText _level;
        private readonly RectTransform _fill;
        private readonly KIcon _icon;
        /// <summary>
        /// The unscaled time at which the gain tint ends; 0 means no tint is active.
        /// </summary>
        private float _tintUntil;
        private int _lastLevel = -1;
        /// <summary>
        /// -1 for both level and fraction means no reading yet, so the first Set never pulses.
        /// </summary>
        private float _lastFrac = -1f;

        internal Prof(Transform parent, int index)
        {
            var col = Ui.Column(parent, 2, fill: false);
            var lay = col.GetComponent<VerticalLayoutGroup>();
            lay.childAlignment = TextAnchor.UpperCenter;
            lay.childForceExpandWidth = false;

            _level = Ui.Text(col, KTheme.FontSmall - 1, KTheme.Silver, TMPro.TextAlignmentOptions.Center);
            Ui.Size(_level.Rect, 24, 12);

            var track = Ui.Size(Ui.Node(col, "Track"), 6, 56, flex: 0);
            var bg = track.gameObject.AddComponent<Image>();
            bg.sprite = KitSprites.Pill; bg.type = Image.Type.Sliced; bg.color = KTheme.Track; bg.raycastTarget = false;
            _fill = Ui.Node(track, "Fill");
            // The fill is anchored to the track's bottom edge with zero offsets, so anchorMax.y
            // alone sets its height as a fraction of the track.
            _fill.anchorMin = Vector2.zero; _fill.anchorMax = new Vector2(1, 0); _fill.offsetMin = _fill.offsetMax = Vector2.zero;
            var bar = _fill.gameObject.AddComponent<Image>();
            bar.sprite = KitSprites.Pill; bar.type = Image.Type.Sliced; bar.color = Colors[index]; bar.raycastTarget = false;

            _icon = Ui.Icon(col, HudData.ProfessionIcon(index), 22);
        }

        internal void Set(QualeniaSections.Track? t)
        {
            // No data shows "-" and collapses the fill to zero height, while the last level and
            // fraction are kept for the next comparison.
            if (t == null) { _level.Set("-"); _fill.anchorMax = new Vector2(1, 0); return; }
            var f = t.Fraction;
            // pulse when either the level ticks over or XP runs forward within the same level
            bool gain = _lastLevel >= 0 && (t.Level > _lastLevel || (t.Level == _lastLevel && f > _lastFrac + 0.0001f));
            // Level 10 at 0.40 then level 10 at 0.45 pulses, as does level 11 at 0.05. The 0.0001
            // margin ignores float jitter at an unchanged fraction.
            _lastLevel = t.Level; _lastFrac = f;
            _level.SetInt(t.Level);
            _fill.anchorMax = new Vector2(1, Mathf.Clamp01(f));
            // Unscaled time keeps the 3-second tint independent of time scale; Fade reverts it on
            // a later tick.
            if (gain) { _tintUntil = Time.unscaledTime + 3f; _icon.Color = ProfTint; }
        }

        internal void Fade()
        {
            // The > 0 check stops the icon colour being reset on every tick once no tint is
            // active.
            if (_tintUntil > 0 && Time.unscaledTime > _tintUntil) { _tintUntil = 0f; _icon.Color = Color.white; }
        }
    }

    private sealed class QuestBand
    {
        private readonly KText _label, _line;
        private readonly KIcon _icon;
        private readonly KTick _done;   // shown once the quest is done

        internal QuestBand(Transform parent, string label, Color labelColor)
        {
            var row = Ui.Row(parent, 6, 40);
            var bg = row.gameObject.AddComponent<Image>();
            bg.color = KTheme.Charcoal; bg.raycastTarget = false;
            Ui.Fill(row, "Top", KTheme.Iron, 1f);
            var lay = row.GetComponent<HorizontalLayoutGroup>();
            lay.padding = new RectOffset { left = 8, right = 6, top = 3, bottom = 3 };

            var col = Ui.Column(row, 0, false);
            Ui.Size(col, -1, 34, flex: 1);
            _label = Ui.Text(col, KTheme.FontBody, labelColor, TMPro.TextAlignmentOptions.MidlineLeft);
            _label.Style = TMPro.FontStyles.SmallCaps;
            _label.Set(label); Ui.Size(_label.Rect, -1, 16);
            var prog = Ui.Row(col, 4, 16);
            _line = Ui.Text(prog, KTheme.FontSmall, KTheme.Bone, TMPro.TextAlignmentOptions.MidlineLeft);
            Ui.Size(_line.Rect, -1, 16, flex: 1);
            _done = Ui.Tick(prog, 11, KTheme.Good); _done.Visible = false;

            _icon = Ui.Icon(row, null, 30);
        }

        /// <summary>
        /// The done tick is hidden first so that only the completed branch shows it.
        /// </summary>
        internal void Set(QualeniaSections.Quest? q, bool noData)
        {
            _done.Visible = false;
            if (q == null)
            {
                // No section loaded reads "no data yet". When OnEclipseFor("quests") holds, an
                // absent quest can't be told apart from a finished one, so it reads "done or
                // none".
                _line.Set(noData ? "<color=#7C7770>no data yet</color>"
                    : HudData.OnEclipseFor("quests") ? "<i><color=#7C7770>done or none</color></i>"
                    : "<color=#7C7770>none</color>");
                _icon.Rect.gameObject.SetActive(false);
                return;
            }

            // A missing target looks up Guid 0, and the icon is hidden whenever no sprite comes
            // back.
            var sprite = GameIcons.Item(q.Target?.Guid ?? 0);
            _icon.Sprite = sprite;
            _icon.Rect.gameObject.SetActive(sprite != null);

            // target name, falling back to the quest kind
            string name = q.Target?.Name ?? q.Kind;
            // A completed quest shows its name, then "refresh due" when the reset has passed or a
            // "new in" countdown otherwise, and shows the done tick.
            if (q.Done)
            {
                // done: say when the next one comes
                string? when = HudData.ResetIn(q, out bool due);
                // With no reset time only the name shows. A due reset reads "refresh due"
                // instead of a countdown.
                _line.Set(when == null ? name : $"{name}  <color=#7C7770>· {(due ? "refresh due" : $"new in {when}")}</color>");
                _done.Visible = true; return;
            }
            // An open quest shows its progress against the goal, such as "3/10", in the XP colour.
            _line.Set($"{name}: <color={KTheme.HexOf(KTheme.Xp)}>{q.Progress}/{q.Goal}</color>");
        }
    }
}

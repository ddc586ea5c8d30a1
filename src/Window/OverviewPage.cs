/*
 * Builds and refreshes a summary page of the character window: a hero strip with class, level,
 * on-hit procs and shift spell, three tiles for weapon, blood and familiar, and a lower grid of
 * reminders, quests and professions. The constructor lays out every widget once and leaves the
 * page hidden. SetShown then enables two data bindings and subscribes Poll to KitHost.Tick. Both
 * paths lead to Draw, which re-reads WindowData, HudData and the stores and pushes the values into
 * cached widgets. Poll throttles itself and only calls Draw on a new minute or a gear change;
 * otherwise it refreshes familiar health alone. The nested classes are reusable cells that own
 * their widgets and expose Draw or Set methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using UnityEngine;
using UnityEngine.UI;
using static PrivaFen.Services.QualeniaSections;
using Char = PrivaFen.Services.QualeniaSections.Char;

namespace PrivaFen.Window;

/// <summary>The overview page: one place to see where you are and what to do next. Everything
/// here is a summary that reads data the HUD already keeps warm.</summary>
internal sealed class OverviewPage : IWindowPage
{
    private readonly KScale _s;
    private readonly Binding _character;
    private readonly Binding _huds;
    /// <summary>
    /// Draw sets its alpha to 0.6 while WindowData reports stale data, and to 1 otherwise.
    /// </summary>
    private readonly CanvasGroup _fade;

    // Hero: one line above the panels - sigil, class, level tag and the on-hit/shift readout.
    private readonly KIcon _sigil;
    private readonly KIcon _procA, _procB, _arrow;
    private readonly KIcon _spellIcon;
    private readonly KText _className, _heroTag, _school;
    private readonly KText _procAName, _procBName, _hitGap;
    private readonly KText _spellName;
    /// <summary>
    /// Hidden whenever the level/prestige tag would be empty.
    /// </summary>
    private readonly RectTransform _heroTagPill;

    /// <summary>
    /// Weapon and blood share the Tile class; the bool passed at construction picks which one each
    /// tile is.
    /// </summary>
    private readonly Tile _weaponTile, _bloodTile;
    private readonly FamTile _fam;

    /// <summary>
    /// Rows are reused by index: DrawTodos shows one row per reminder and trims the rest.
    /// </summary>
    private readonly KRows<TodoRow> _todos;
    private readonly KText _todoEmpty;
    private readonly QuestLine _daily, _weekly;
    private readonly KText _questNote;

    private readonly KText _profTitle;
    private readonly KText _profEmpty;
    private readonly KRows<ProfPair> _profRows;
    /// <summary>
    /// Reused on every draw rather than reallocated; holds name and icon pairs in display order.
    /// </summary>
    private readonly List<(string Name, string Icon)> _profNames = new();

    /// <summary>The ON HIT row pieces, hidden as a group when the class has no names of its own.</summary>
    private readonly RectTransform[] _hitParts;

    /// <summary>
    /// Gear level from the last Draw, or null when WindowData.GearLevel has none; Poll compares
    /// against it to detect a change.
    /// </summary>
    private int? _gear;
    public RectTransform Root { get; }
    /// <summary>
    /// True while Poll is subscribed to KitHost.Tick, so SetShown and Dispose never add or remove
    /// the handler twice.
    /// </summary>
    private bool _ticking;

    // Re-check the time-based rows and gear at most four times a second; a new minute always redraws.
    private long _minute;
    /// <summary>
    /// Time.unscaledTime before which Poll skips its work, unless the minute has changed.
    /// </summary>
    private float _nextPoll;

    internal OverviewPage(Transform host, Frame frame, KScale s)
    {
        _s = s;
        Root = Ui.Column(host, s.Gap, true);
        _fade = Root.gameObject.AddComponent<CanvasGroup>();

        KScroll scroll = new(Root, s.Gap);
        var col = scroll.Content;

        // Hero strip. Forcing child height lets the vertical rule and both columns span the full
        // panel height.
        var left = W.Row(W.Panel(col, s.Pad + 6, 0), 18, -1);
        left.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        _sigil = Ui.Icon(left, null, 64);
        var cls = Ui.Size(W.Column(left, 6), 0, -1, 1);
        cls.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        _className = W.Text(cls, s.FontTitle + 9, KTheme.Bone);
        var tags = W.Row(cls, 10, -1);
        _heroTag = W.Tag(tags, s.FontSmall - 1, out _heroTagPill);
        _school = W.Text(tags, s.FontSmall + 1, KTheme.Silver);

        // Full-height rule between the two columns of hero information.
        var rule = Ui.Size(Ui.Node(left, "Rule"), 1, -1).gameObject.AddComponent<Image>();
        rule.color = KTheme.Hex(0x2C3234); rule.raycastTarget = false;

        var right = Ui.Size(W.Column(left, 8), 0, -1, 1.25f);
        right.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        var hit = W.Row(right, 8, 26);
        var onHit = W.Text(hit, s.FontSmall - 1, KTheme.Muted, "ON HIT", TMPro.FontStyles.Bold);
        onHit.Tmp.characterSpacing = 6; Ui.Size(onHit.Rect, 92, -1);
        _procA = Ui.Icon(hit, null, 22);
        _procAName = W.Text(hit, s.FontSmall + 1, KTheme.Bone);
        _arrow = Ui.Icon(hit, KitGlyphs.Get(KGlyph.Arrow), 14); _arrow.Color = KTheme.Gold;
        _procB = Ui.Icon(hit, null, 22);
        _procBName = W.Text(hit, s.FontSmall + 1, KTheme.Bone);
        _hitGap = W.Text(hit, s.FontSmall + 1, KTheme.Dim);

        var shift = W.Row(right, 8, 26);
        var shiftLabel = W.Text(shift, s.FontSmall - 1, KTheme.Muted, "SHIFT SPELL", TMPro.FontStyles.Bold);
        shiftLabel.Tmp.characterSpacing = 6; Ui.Size(shiftLabel.Rect, 92, -1);
        _spellIcon = Ui.Icon(shift, null, 22);
        _spellName = W.Text(shift, s.FontSmall + 1, KTheme.Bone);
        // Only the proc pieces go in here; the ON HIT label stays visible, and _hitGap is toggled
        // opposite to these parts.
        _hitParts = new[] { _procA.Rect, _procB.Rect, _arrow.Rect, _procAName.Rect, _procBName.Rect };

        // The active-state panels side by side.
        var tiles = W.Row(col, s.Gap, -1);
        tiles.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        _weaponTile = new(tiles, s, true);
        _bloodTile = new(tiles, s, false);
        _fam = new(tiles, s);

        var lower = W.Row(col, s.Gap, -1);
        lower.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        var todoCard = Card(lower, s, "Things to do");
        _todos = new(todoCard, p => new TodoRow(p, s), r => r.Rect);
        _todoEmpty = W.Text(todoCard, s.FontSmall + 1, KTheme.Silver, "Nothing waiting on you.", TMPro.FontStyles.Italic);
        var questCard = Card(lower, s, "Quests");
        _daily = new(questCard, s);
        _weekly = new(questCard, s);
        _questNote = W.Text(questCard, s.FontSmall, KTheme.Muted);
        // The professions card has no fixed title; DrawProfessions writes it, including the
        // profession count.
        var profCard = Card(lower, s, null, out _profTitle);
        _profRows = new(profCard, _ => new ProfPair(_, s), r => r.Rect);
        _profEmpty = W.Text(profCard, s.FontSmall, KTheme.Dim, "", TMPro.FontStyles.Italic);

        // Each binding calls Draw when one of its listed keys updates. Both start disabled, and
        // SetShown switches them on and off with the page.
        _character = new(frame, new[] { "char", "config", "tracks", "prof" }, _ => Draw());
        _huds = new(frame, new[] { "fam", "quests" }, _ => Draw());
        _character.Enabled = false;
        _huds.Enabled = false; // bound only while this page shows
        Root.gameObject.SetActive(false);
    }

    private static RectTransform Card(Transform row, KScale s, string title)
        => Card(row, s, title, out _);

    /// <summary>A titled panel in the lower grid.</summary>
    private static RectTransform Card(Transform row, KScale s, string title, out KText titleText)
    {
        var card = Ui.Size(W.Panel(row, s.Pad + 4, 6), flex: 1);
        // A null title stays null through ?., so the caller can fill the text in later, as the
        // professions card does.
        titleText = W.Text(card, s.FontSmall - 1, KTheme.Muted, title?.ToUpperInvariant(), TMPro.FontStyles.Bold);
        titleText.Tmp.characterSpacing = 8;
        return card;
    }

    public void SetShown(bool shown)
    {
        Root.gameObject.SetActive(shown);
        _character.Enabled = shown;
        _huds.Enabled = shown;
        // Subscribe only on the first show, so repeated SetShown(true) calls don't stack Poll
        // handlers.
        if (shown && !_ticking) { KitHost.Tick += Poll; _ticking = true; }
        if (!shown && _ticking) { KitHost.Tick -= Poll; _ticking = false; }
    }

    public void Dispose()
    {
        // Unsubscribes before disposing the bindings, so Poll stops receiving ticks once the page
        // is disposed.
        if (_ticking) { KitHost.Tick -= Poll; _ticking = false; }
        _character.Dispose(); _huds.Dispose();
    }

    /// <summary>Gear changes are computed, not snapshotted, and the time-based text (familiar
    /// health) needs polling - kept deliberately rare and cheap. Dead cheap when the
    /// page isn't shown.</summary>
    private void Poll()
    {
        // A hidden page returns before any clock or gear read.
        if (!Root.gameObject.activeInHierarchy) return;
        // Whole minutes since the Unix epoch. A change here forces a full Draw even inside the
        // throttle window, and because _minute starts at zero, the first poll after the page is
        // shown draws in full.
        long minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        // Throttle live state reads; a new minute goes straight through to a full draw.
        if (Time.unscaledTime < _nextPoll && minute == _minute) return;
        // Example: a tick at unscaledTime 12.1 moves the next allowed poll to 12.35; ticks before
        // then in the same minute return at once.
        _nextPoll = Time.unscaledTime + 0.25f;
        int? g = WindowData.GearLevel();
        // Same minute and same gear: only the familiar health text and bar refresh, and the full
        // Draw is skipped.
        if (minute == _minute && g == _gear) { _fam.DrawHealth(HudData.Fam); return; }
        _minute = minute;
        Draw();
    }

    /// <summary>The professions the store serves, falling back to Eclipse's when the store
    /// doesn't serve them (or on Eclipse) or has none yet.</summary>
    private static Dictionary<string, Track> Prof
        => WindowData.OnEclipse || !QualeniaStore.Serves("prof") ? QualeniaStore.Eclipse.Prof
            : QualeniaStore.Prof ?? QualeniaStore.Eclipse.Prof;

    private void Draw()
    {
        // Does nothing while the page is inactive, so binding updates cost nothing then.
        if (!Root.gameObject.activeInHierarchy) return;
        _fade.alpha = WindowData.Stale ? 0.6f : 1f;
        // _gear is stored before DrawHero because the level tag compares it with the character
        // level.
        _gear = WindowData.GearLevel();
        Char c = WindowData.Char;
        DrawHero(c);
        // Prefers the track from WindowData.Track, keyed by the character's weapon or blood key,
        // and falls back to the snapshot held on the character. Both are null when that slot is
        // empty.
        var wTrack = c?.Weapon == null ? null : WindowData.Track(true, c.Weapon.Key);
        var bTrack = c?.Blood == null ? null : WindowData.Track(false, c.Blood.Key);
        // The second argument tells the tile whether to say "No data yet" (no character) or
        // "Unarmed"/"No blood".
        _weaponTile.Draw(wTrack ?? c?.Weapon, c == null);
        _bloodTile.Draw(bTrack ?? c?.Blood, c == null);
        var fam = HudData.Fam;
        _fam.Draw(fam);
        // Reminders receive the same blood track as the tile, so the free-slot count agrees with
        // the tile's "n of m" text.
        DrawTodos(c, bTrack ?? c?.Blood, fam);
        DrawQuests();
        DrawProfessions();
    }

    private void DrawHero(Char c)
    {
        // With no character, every hero field is cleared and the proc row collapses to an empty
        // gap text.
        if (c == null)
        {
            _sigil.Sprite = null;
            _className.Set("No data yet"); _className.Color = KTheme.Dim;
            _heroTagPill.gameObject.SetActive(false); _school.Set("");
            HitGap(true, "");
            _spellIcon.Sprite = null; _spellName.Set("");
            return;
        }
        string cls = HudData.ClassName(c.Class);
        _sigil.Sprite = WindowIcons.Sigil(c.Class);
        // An unknown class name reads "No class" in the dim colour instead of the class colour.
        _className.Set(cls ?? "No class"); _className.Color = cls == null ? KTheme.Dim : HudData.ClassColor(c.Class);
        var tag = new StringBuilder();
        if (c.Level is int lv)
        {
            tag.Append($"Level {lv}");
            // Gear is appended only when known and different from the level. Example: level 80
            // with gear 76 reads "Level 80 · gear 76"; gear 80 adds nothing.
            if (c.Level is int cap && _gear is int g && g != cap) tag.Append($" · gear {g}");
        }
        // The " · " separator is added only after a level part. Example: level 80 and prestige 2
        // read "Level 80 · Prestige 2"; prestige alone reads "Prestige 2".
        if (c.Prestige is int p) tag.Append(tag.Length > 0 ? " · " : "").Append($"Prestige {p}");
        _heroTagPill.gameObject.SetActive(tag.Length > 0);
        _heroTag.Set(tag.ToString());
        string school = ClassText.For(c.Class)?.School;
        _school.Set(school == null ? "" : school + " school");
        // Class definition from the server config. It is null with no class or no config, and both
        // DrawOnHit and DrawShift handle that.
        var def = c.Class == null ? null : WindowData.Config?.Class(c.Class);
        DrawOnHit(def);
        DrawShift(c, def);
    }

    /// <summary>The class's two on-hit procs. Hidden whole when the class has no names, since
    /// blank label slots read as missing data.</summary>
    private void DrawOnHit(ClassDef def)
    {
        var a = def?.OnHitPrimary; var b = def?.OnHitSecondary;
        // Both procs must be named. If either is missing, the row collapses to the gap text, whose
        // wording depends on WindowData.OnEclipse.
        if (a == null || b == null)
        {
            HitGap(true, WindowData.OnEclipse ? W.Gap : "off on this server");
            return;
        }
        HitGap(false, "");
        // Proc icons are looked up by the class key, with the bool choosing the secondary proc.
        _procA.Sprite = WindowIcons.Proc(def.Key, false);
        _procB.Sprite = WindowIcons.Proc(def.Key, true);
        _procAName.Set(ClassText.OnHitName(a.Name));
        _procBName.Set(ClassText.OnHitName(b.Name));
    }

    private void HitGap(bool gap, string text)
    {
        // Only objects whose state differs are flipped, so repeated draws make no redundant
        // SetActive calls. gap true hides the proc parts and shows _hitGap.
        foreach (var part in _hitParts) if (part.gameObject.activeSelf == gap) part.gameObject.SetActive(!gap);
        if (_hitGap.Rect.gameObject.activeSelf != gap) _hitGap.Rect.gameObject.SetActive(gap);
        _hitGap.Set(text);
    }

    private void DrawShift(Char c, ClassDef def)
    {
        // Cleared first so that every early return below leaves no stale icon behind.
        _spellIcon.Sprite = null;
        // Under Eclipse the shift spell isn't known here, so it reads as a gap.
        if (WindowData.OnEclipse) { _spellName.Set(W.Gap); return; }
        // locked is null when the pref can't be read, and that counts as not locked; only an
        // explicit false shows "off".
        bool? locked = QualeniaLink.TryGetPref("shiftLock", out bool l) ? l : null;
        // The server feature check comes before the pref, so a disabled feature overrides the
        // player's setting.
        if (WindowData.Config?.Feature("shift") != true) { _spellName.Set("off on this server"); return; }
        if (locked == false || c.Shift == null) { _spellName.Set(locked == false ? "off" : "none equipped"); return; }
        // Matches the equipped spell to the class spell list by Guid. The result is -1 with no
        // class definition or no match, which leaves the icon empty while the name still shows.
        int di = def == null ? -1 : def.Spells.FindIndex(x => x.Guid == c.Shift.Guid);
        _spellIcon.Sprite = di >= 0 ? WindowIcons.Spell(def.Key, di) : null;
        _spellName.Set(c.Shift.Name ?? "?");
    }

    private void DrawTodos(Char c, Track blood, Fam fam)
    {
        // n counts the reminders shown and doubles as the next row index; rows are filled in order
        // and Trim hides the unused ones.
        int n = 0;
        var cfg = WindowData.Config;
        // Prestige: at the level cap with prestige still below its cap.
        if (c?.Level is int lv && c.Prestige is int pr
            && cfg?.MaxPrestigeXp is int cap
            && cfg.MaxLevel > 0 && lv >= cfg.MaxLevel && pr < cap && cfg.Feature("prestige"))
        {
            // Example: MaxLevel 90, level 90, prestige 3 and MaxPrestigeXp 10 with the prestige
            // feature on give "Experience prestige 4 is available".
            _todos.Show(n++).Set(WindowIcons.Glance(WindowIcons.Summary.Prestige), Color.white,
                $"Experience prestige {pr + 1} is available", "PRESTIGE", WindowSection.Prestige, null);
        }
        // Blood: the free stat slot you haven't picked.
        if (blood != null && !WindowData.OnEclipse)
        {
            // Example: Slots(false) of 3 with one chosen stat leaves 2, read as "2 stat slots
            // free"; zero or less adds no row.
            int free = WindowData.Slots(false) - blood.Stats.Count;
            if (free > 0)
            {
                string bn = WindowData.Name(false, blood.Key);
                _todos.Show(n++).Set(WindowIcons.Glance(WindowIcons.Summary.Blood), WindowIcons.BloodTint(blood.Key),
                    $"{bn} blood: {free} stat slot{(free > 1 ? "s" : "")} free", "BLOOD", WindowSection.Character, CharacterTab.Blood);
            }
        }
        // Daily quest not done yet: target, progress, goal.
        var q = HudData.Quests?.Daily;
        // A null daily quest, whether there is no data or no quest, adds no reminder.
        if (q != null && !q.Done)
        {
            _todos.Show(n++).Set(WindowIcons.Glance(WindowIcons.Summary.DailyQuest), Color.white,
                $"Daily quest: {q.Target?.Name} {q.Progress} / {q.Goal}", "QUESTS", WindowSection.Quests, null);
        }
        // Summon: no pinned quick-summon target.
        if (!QuickSummon.Pinned)
        {
            // Shown whenever nothing is pinned, even if a last-bound target would still work for
            // quick summon.
            _todos.Show(n++).Set(WindowIcons.Glance(WindowIcons.Summary.Familiar), Color.white,
                "No quick summon set", "FAMILIARS", WindowSection.Familiars, null);
        }
        _todos.Trim(n);
        // The "Nothing waiting on you." line appears only when no reminder was added.
        _todoEmpty.Visible = n == 0;
    }

    private void DrawQuests()
    {
        var q = HudData.Quests;
        // Decides whether a missing quest reads as unavailable rather than none, and whether reset
        // times are shown.
        bool eclipse = HudData.OnEclipseFor("quests");
        _daily.Set("Daily", q?.Daily, q == null, eclipse);
        _weekly.Set("Weekly", q?.Weekly, q == null, eclipse);
        // Reset countdowns for each quest; either can be null and then shows as "?" beside the
        // other.
        string d = HudData.ResetIn(q?.Daily, out _), w = HudData.ResetIn(q?.Weekly, out _);
        // Empty with no quest data; the gap text when OnEclipseFor("quests") holds; empty when
        // neither countdown is known; otherwise both countdowns joined in one line.
        _questNote.Set(q == null ? ""
            : eclipse ? "Reset times: " + W.Gap
            : d == null && w == null ? ""
            : "Daily resets in " + (d ?? "?") + " · weekly in " + (w ?? "?"));
    }

    /// <summary>Every profession the server runs, with its level and a bar toward the cap.</summary>
    private void DrawProfessions()
    {
        var prof = Prof;                   // may be empty (a brand-new character) - that's real
        var names = _profNames;
        // Rebuilt on every draw, so a change to the configured profession list shows up at once.
        names.Clear();
        var configured = WindowData.Config?.Professions;
        // Configured entries carry their own icon names; otherwise each HudData profession name is
        // paired with itself.
        if (configured is { Count: > 0 }) names.AddRange(configured);
        else foreach (var p in HudData.Professions) names.Add((p, p));
        // The title counts names even when no profession data exists.
        _profTitle.Set("PROFESSIONS · " + names.Count);
        // Only a null prof counts as missing. An empty dictionary still draws every profession,
        // each with "-".
        _profEmpty.Visible = prof == null;
        _profEmpty.Set(prof == null ? W.GapAs("Not available yet") + "." : "");
        // Two columns of professions, as many rows as the server has.
        int pairs = prof == null ? 0 : (names.Count + 1) / 2;
        for (int r = 0; r < pairs; r++)
        {
            var row = _profRows.Show(r);
            for (int col = 0; col < 2; col++)
            {
                int i = r * 2 + col;
                if (i >= names.Count) { row.Items[col].Visible = false; continue; }
                // Icon index: the name's position in HudData.Professions, or its position in the
                // displayed list when it isn't there.
                int stock = Array.IndexOf(HudData.Professions, names[i].Name);
                // prof is non-null here because pairs is zero otherwise. t stays null when the
                // character has no entry for this name, and the cell then shows "-" with an empty
                // bar.
                _ = prof!.TryGetValue(names[i].Name, out Track t);
                row.Items[col].Visible = true;
                // MaxProfession falls back to 0, which leaves the bar on the raw fraction.
                row.Items[col].Set(HudData.ProfessionIcon(stock < 0 ? i : stock), t, WindowData.Config?.MaxProfession ?? 0);
            }
        }
        // Hides the rows past the pair count, which is all of them when prof is null.
        _profRows.Trim(pairs);
    }

    // --- cells --------------------------------------------------------------

    /// <summary>The small dark well at the foot of a tile, holding its caption and buttons.</summary>
    private static RectTransform Inset(Transform parent, KScale s)
    {
        var host = W.Row(parent, 9, s.Control + 4, 10);
        var bg = host.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded; bg.type = Image.Type.Sliced;
        bg.color = KTheme.Hex(0x12181A); bg.raycastTarget = false;
        Ui.Outline(host, KTheme.Hex(0x2C3234));
        return host;
    }

    /// <summary>A padded, rounded panel for a tile.</summary>
    private static RectTransform TilePanel(Transform row, KScale s)
        => Ui.Size(W.Panel(row, s.Pad + 4, 9), flex: 1);

    /// <summary>Tile head: icon, the muted panel name, the entity name and its level tag.</summary>
    private static (KIcon Icon, KText Label, KText Name, KText Tag, RectTransform TagPill) TileHead(Transform panel, KScale s)
    {
        var head = W.Row(panel, 11, -1);
        var icon = Ui.Icon(head, null, 40);
        var text = W.Flex(W.Column(head, 1), 1, 0);
        var label = W.Text(text, s.FontSmall - 2, KTheme.Muted, null, TMPro.FontStyles.Bold);
        label.Tmp.characterSpacing = 6;
        var name = W.Text(text, s.FontBody + 4, KTheme.Bone);
        // The pill is returned so that callers can hide the whole tag, not just blank its text.
        var tag = W.Tag(head, s.FontSmall - 1, out var pill);
        return (icon, label, name, tag, pill);
    }

    /// <summary>Left/right captions above a bar. The row has a fixed height so a caption-less
    /// tile aligns with one that has them.</summary>
    private static (KText Left, KText Right, KBar Bar, RectTransform Box) Meter(Transform panel, KScale s, Color fill)
    {
        var meter = W.Column(panel, 5);
        var captions = W.Row(meter, 6, 16);
        var left = W.Text(captions, s.FontSmall, KTheme.Silver);
        W.Flex(left.Rect, 1, 0);
        var right = W.Text(captions, s.FontSmall, KTheme.Bone, null, TMPro.FontStyles.Bold, TMPro.TextAlignmentOptions.MidlineRight);
        // Box is the whole meter column, returned so FamTile can hide the captions and bar
        // together.
        return (left, right, Ui.Bar(meter, fill, 8), meter);
    }

    /// <summary>Weapon or blood: current expertise, or a nudge when you haven't picked one.</summary>
    private sealed class Tile
    {
        /// <summary>
        /// Picks weapon or blood for the icons, names, slot count, bar colour and the character tab
        /// the button opens.
        /// </summary>
        private readonly bool _weapon;
        private readonly KIcon _icon;
        private readonly KText _label, _name, _tag, _left, _right, _stats;
        private readonly RectTransform _tagPill;
        private readonly KBar _bar;
        private readonly KButton _open;

        internal Tile(Transform row, KScale s, bool weapon)
        {
            _weapon = weapon;
            var panel = TilePanel(row, s);
            (_icon, _label, _name, _tag, _tagPill) = TileHead(panel, s);
            (_left, _right, _bar, _) = Meter(panel, s, weapon ? KTheme.Weapon : KTheme.BloodBar);

            var inset = Inset(panel, s);
            Ui.Icon(inset, WindowIcons.Glance(WindowIcons.Summary.EmptySlot), 18);
            _stats = W.Text(inset, s.FontSmall, KTheme.Silver);
            W.Flex(_stats.Rect, 1, 0);

            // The lambda reads _weapon at click time to open the matching Weapon or Blood tab.
            _open = new KButton(inset, s.Control - 6, KButtonStyle.Secondary, false, () => CharacterWindow.Open(WindowSection.Character, _weapon ? CharacterTab.Weapon : CharacterTab.Blood));
            _open.Text = weapon ? "Open Weapon" : "Open Blood";
            _left.Set(weapon ? "Expertise" : "Legacy");
            _label.Set(weapon ? "Weapon" : "Blood");
        }

        internal void Draw(Track t, bool noChar)
        {
            // The level pill shows only when a track is present.
            _tagPill.gameObject.SetActive(t != null);
            if (t == null)
            {
                // Name fallback: "No data yet" without a character, otherwise "Unarmed" or "No
                // blood" in the dim colour.
                _icon.Sprite = null; _name.Set(noChar ? "No data yet" : _weapon ? "Unarmed" : "No blood"); _name.Color = KTheme.Dim;
                _right.Set(""); _bar.Set(0); _stats.Set("");
                return;
            }
            _icon.Sprite = _weapon ? WindowIcons.Weapon(t.Key) : WindowIcons.Glance(WindowIcons.Summary.Blood);
            // Blood tiles all use one glyph and differ only by the tint derived from the blood
            // key.
            _icon.Color = _weapon ? Color.white : WindowIcons.BloodTint(t.Key);
            _name.Set(WindowData.Name(_weapon, t.Key)); _name.Color = KTheme.Bone;
            _tag.Set("LV " + t.Level);
            bool max = HudData.AtMax(t, _weapon);
            // The percentage is floored. Example: Fraction 0.456 at level 12 reads "45% to 13"; at
            // max it reads "Max level" with a full bar.
            _right.Set(max ? "Max level" : Mathf.FloorToInt(t.Fraction * 100) + "% to " + (t.Level + 1));
            _bar.Set(max ? 1 : t.Fraction);
            // Example: 2 chosen stats with 3 slots read "2 of 3 stats chosen"; when
            // WindowData.OnEclipse is true the gap text replaces the count.
            _stats.Set(WindowData.OnEclipse ? "chosen stats " + W.Gap : $"<b>{t.Stats.Count} of {WindowData.Slots(_weapon)}</b> stats chosen");
        }
    }

    /// <summary>The bound familiar: name, health, and the quick-summon controls.</summary>
    private sealed class FamTile
    {
        private readonly KIcon _icon;
        private readonly KText _label, _name, _tag, _left, _right, _hint, _quick;
        private readonly RectTransform _tagPill, _meterBox;
        private readonly KBar _bar;
        private readonly KIconButton _summon, _call;
        /// <summary>
        /// Whether the familiar counts as out, as of the last Draw. The call button's click passes
        /// !_out to CallOrDismiss, so Draw must run before the button means anything.
        /// </summary>
        private bool _out = true;

        internal FamTile(Transform row, KScale s)
        {
            var panel = TilePanel(row, s);
            (_icon, _label, _name, _tag, _tagPill) = TileHead(panel, s);
            _icon.Sprite = WindowIcons.Glance(WindowIcons.Summary.Familiar);
            (_left, _right, _bar, _meterBox) = Meter(panel, s, KTheme.Familiar);
            _left.Set("Health");
            _hint = W.Text(panel, s.FontSmall, KTheme.Silver, "Bind one on the Familiars page, or use quick summon.");
            _hint.Wrap = true;

            var inset = Inset(panel, s);
            _quick = W.Text(inset, s.FontSmall, KTheme.Silver);
            W.Flex(_quick.Rect, 1, 0);
            float btn = s.Control - 4;
            _summon = Ui.IconButton(inset, KGlyph.Star, btn, () => QuickSummon.Summon(), false);
            _call = Ui.IconButton(inset, KGlyph.Moon, btn, () => QuickSummon.CallOrDismiss(!_out), false);
        }

        internal void Draw(Fam f)
        {
            // Bound needs a familiar record with Bound set; every visibility choice below keys off
            // it.
            bool bound = f != null && f.Bound;
            bool linked = !HudData.OnEclipseFor("fam");
            // "bound" or "dismissed" is shown only while the link serves fam; elsewhere a bound
            // familiar always reads "bound".
            _label.Set(f == null ? "Familiar" : bound ? "Familiar · " + (!linked || f.Live ? "bound" : "dismissed") : "Familiar");
            _name.Set(f == null ? W.Gap : bound ? f.Name : "Nothing bound");
            _name.Color = bound ? KTheme.Bone : KTheme.Dim;
            _tagPill.gameObject.SetActive(bound);
            _meterBox.gameObject.SetActive(bound);
            _hint.Visible = !bound;
            // Example: level 30 with prestige 2 shows "LV 30 · +2"; prestige 0 or missing shows
            // "LV 30".
            if (bound) { _tag.Set(f.Prestige is int fp && fp > 0 ? $"LV {f.Level} · +{f.Prestige}" : $"LV {f.Level}"); DrawHealth(f); }

            bool hasTarget = QuickSummon.HasTarget;
            // The target name is shown in bold bone colour, and "(last bound)" marks a target that
            // isn't pinned.
            _quick.Set(hasTarget
                ? "Quick summon  <color=" + KTheme.HexOf(KTheme.Bone) + "><b>" + QuickSummon.TargetName + "</b></color>" + (QuickSummon.Pinned ? "" : " (last bound)")
                : "Quick summon  <b>not set</b>");
            _summon.Visible = hasTarget;
            _summon.Set(KGlyph.Star, bound ? KTheme.Good : KTheme.Ember, bound ? KTheme.Iron : KTheme.Ember);
            _summon.Tip = hasTarget ? "Summon " + QuickSummon.TargetName + (bound ? " (swaps from the bound familiar)" : "") : "";
            // Off the link the familiar is always treated as out, and the call button reads
            // as a plain toggle. Otherwise a missing Live value also counts as out.
            _out = !linked || (f?.Live ?? true);
            // Call/dismiss is offered only for a bound familiar.
            _call.Visible = bound;
            _call.Set(_out ? KGlyph.Moon : KGlyph.Sun, !linked ? KTheme.Silver : _out ? KTheme.Good : KTheme.Ember, bound && !_out ? KTheme.Ember : KTheme.Iron);
            _call.Tip = !linked ? "Call or dismiss (stays bound)" : _out ? "Dismiss (stays bound)" : "Call your familiar back";
        }

        internal void DrawHealth(Fam f)
        {
            // Unbound familiars are skipped, which leaves the meter as last drawn; Draw hides the
            // meter in that case.
            if (f == null || !f.Bound) return;
            var live = FamiliarStateService.FamStats;
            // Live stats are used when the service reports a bound familiar and a positive max
            // health parses under the invariant culture.
            if (FamiliarStateService.IsBound && live != null
                && float.TryParse(live.MaxHealth, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float max) && max > 0)
            {
                // A failed parse of current health leaves cur at 0, which draws an empty bar.
                // Example: "1234.6" of "2000" shows 1235 / 2000 and a bar of about 0.62.
                float.TryParse(live.CurrentHealth, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float cur);
                _right.SetPair((int)Mathf.Round(cur), (int)Mathf.Round(max));
                _bar.Set(cur / max);
                return;
            }
            // Fallback: the record's current stats, else its base stats. Only the max is shown,
            // with no decimals, and the bar stays empty.
            double? cal = f.Current != null ? f.Current.Hp : f.Base?.Hp;
            _right.Set(cal is double hp ? $"max {hp:N0}" : "-");
            _bar.Set(0);
        }
    }

    /// <summary>One actionable reminder: opens the section it concerns when clicked.</summary>
    private sealed class TodoRow
    {
        internal RectTransform Rect { get; }
        private readonly KIcon _icon;
        private readonly KText _text, _where;
        /// <summary>
        /// Stored by Set and read when clicked, so a reused row always opens its latest section and
        /// tab.
        /// </summary>
        private WindowSection _section;
        private CharacterTab? _tab;

        internal TodoRow(Transform parent, KScale s)
        {
            Rect = W.Row(parent, 10, s.Control + 4, 10);
            var bg = Rect.gameObject.AddComponent<Image>();
            bg.sprite = KitSprites.Rounded; bg.type = Image.Type.Sliced;
            bg.color = KTheme.Hex(0x1B2123);
            var button = Rect.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            var colors = button.colors;
            colors.normalColor = new Color(0.86f, 0.86f, 0.86f, 1f);
            colors.highlightedColor = Color.white;
            // Selected matches normal, so a clicked row doesn't stay highlighted afterwards.
            colors.selectedColor = colors.normalColor;
            colors.fadeDuration = 0.05f;
            button.colors = colors;
            // Rows take no part in keyboard or gamepad navigation.
            button.navigation = new UnityEngine.UI.Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener((Action)(() => CharacterWindow.Open(_section, _tab)));
            Ui.Outline(Rect, KTheme.Hex(0x33393A));
            _icon = Ui.Icon(Rect, null, 20);
            _text = W.Text(Rect, s.FontSmall + 1, KTheme.Bone);
            W.Flex(_text.Rect, 1, 0);
            _where = W.Tag(Rect, s.FontSmall - 2, out _);
        }

        internal void Set(Sprite icon, Color tint, string text, string where, WindowSection section, CharacterTab? tab)
        {
            _icon.Sprite = icon; _icon.Color = tint;
            _text.Set(text); _where.Set(where);
            _section = section; _tab = tab;
        }
    }

    /// <summary>A daily/weekly target line with its own bar.</summary>
    private sealed class QuestLine
    {
        private readonly KText _title, _val;
        private readonly KBar _bar;

        internal QuestLine(Transform parent, KScale s)
        {
            var col = W.Column(parent, 5);
            var titleRow = W.Row(col, 6, 18);
            _title = W.Text(titleRow, s.FontSmall + 1, KTheme.Silver);
            W.Flex(_title.Rect, 1, 0);
            _val = W.Text(titleRow, s.FontSmall + 1, KTheme.Bone, null, TMPro.FontStyles.Bold, TMPro.TextAlignmentOptions.MidlineRight);
            _bar = Ui.Bar(col, KTheme.Xp, 7);
        }

        internal void Set(string label, Quest q, bool noData, bool eclipse)
        {
            if (q == null)
            {
                // Explains why the slot is empty: no quest data at all, quests unavailable through
                // that source, or simply no quest.
                string why = noData ? "no data yet" : eclipse ? "done or none (unavailable)" : "none";
                _title.Set(label + " · <color=" + KTheme.HexOf(KTheme.Dim) + ">" + why + "</color>");
                _val.Set(""); _bar.Set(0);
                return;
            }
            _title.Set(label + " · <color=" + KTheme.HexOf(KTheme.Bone) + "><b>" + q.Target?.Name + "</b></color>");
            _val.Set(q.Done ? "<color=" + KTheme.HexOf(KTheme.Good) + ">done</color>" : q.Progress + " / " + q.Goal);
            // A finished quest turns the bar the good colour, while Fraction still sets the fill
            // amount.
            _bar.FillColor = q.Done ? KTheme.Good : KTheme.Xp;
            _bar.Set(q.Fraction);
        }
    }

    /// <summary>One row of the professions grid: two professions side by side.</summary>
    private sealed class ProfPair
    {
        internal RectTransform Rect { get; }
        internal readonly ProfMini[] Items = new ProfMini[2];
        internal ProfPair(Transform parent, KScale s)
        {
            Rect = W.Row(parent, 14, 22);
            // Width is split evenly between the two cells, so columns line up from row to row.
            Rect.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            for (int c = 0; c < 2; c++) Items[c] = new ProfMini(Rect, s);
        }
    }

    /// <summary>One profession in the overview grid: icon, level, a bar toward the cap.</summary>
    private sealed class ProfMini
    {
        private readonly RectTransform _rect;
        private readonly KIcon _icon;
        private readonly KBar _bar;
        private readonly KText _level;
        internal ProfMini(Transform parent, KScale s)
        {
            _rect = Ui.Size(W.Row(parent, 7, 22), 0, 22, 1);
            _icon = Ui.Icon(_rect, null, 18);
            _bar = Ui.Bar(_rect, KTheme.Xp, 5);
            _level = W.Text(_rect, s.FontSmall, KTheme.Bone, null, TMPro.FontStyles.Bold, TMPro.TextAlignmentOptions.MidlineRight);
            Ui.Size(_level.Rect, 28, -1);
        }
        /// <summary>
        /// Touches the GameObject only when the state actually changes.
        /// </summary>
        internal bool Visible { set { if (_rect.gameObject.activeSelf != value) _rect.gameObject.SetActive(value); } }

        internal void Set(Sprite icon, Track t, int max)
        {
            _icon.Sprite = icon;
            // Example with max 50: level 50 gives a full bar, level 49 at fraction 0.3 gives 0.3,
            // and max 0 always uses the fraction.
            _level.Set(t == null ? "-" : t.Level.ToString());
            // At cap the bar sits full instead of placing a fraction between the level and the cap.
            _bar.Set(t == null ? 0f : max > 0 && t.Level >= max ? 1f : t.Fraction);
        }
    }
}

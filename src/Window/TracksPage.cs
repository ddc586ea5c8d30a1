/*
 * Builds one window page for either the weapon track or the blood track, chosen by a constructor
 * flag. The left side is a filterable list of tracks. The right side shows the selected track's
 * level and XP, the class synergy note, the chosen-stat slots and a two-column stat picker. The
 * search boxes, the switch, row clicks, the data binding and CharacterActions.Changed all call
 * Draw. Draw settles the selection, refills the pooled rows and calls DrawDetail, which fills the
 * hero and then calls DrawChosen and DrawStats. Reset and Choose send actions whose string keys
 * the drawing code compares with CharacterActions.PendingKey.
 */
using System;
using System.Collections.Generic;
using PrivaFen.Kit;
using PrivaFen.Services;
using UnityEngine;
using UnityEngine.UI;
using static PrivaFen.Window.W;

namespace PrivaFen.Window;

/// <summary>The Blood track and the Weapon track. They are the same screen of a different kind: pick a
/// blood or a weapon, read its level and the stats it has chosen, and choose or reset.</summary>
internal sealed class TracksPage : IWindowPage
{
    /// <summary>
    /// Fixed at construction, this flag picks the data source, the labels, the icons and the chat
    /// command prefixes, so each kind needs its own page instance.
    /// </summary>
    private readonly bool _weapon;

    public RectTransform Root { get; }
    private string Kind => _weapon ? "Weapon" : "Blood";
    /// <summary>
    /// This short code goes into the action keys and into the "track" field of every payload that
    /// Reset and Choose send.
    /// </summary>
    private string Track => _weapon ? "wep" : "bld";
    private readonly Kit.KScale _s;
    private readonly Kit.Binding _binding;

    private string _query = string.Empty;
    /// <summary>
    /// This can name a key that has since left the list; Draw then replaces it before anything
    /// reads it. Null means there is nothing to show.
    /// </summary>
    private string? _selected;
    private string _statQuery = string.Empty;
    private bool _includeChosen;

    private readonly CanvasGroup _fade;
    private readonly Kit.KText _count;
    private readonly Kit.KText _empty;
    private readonly Kit.KRows<TrackRow> _rows;
    private readonly Kit.KIcon _heroIcon;
    private readonly Kit.KText _heroName, _heroTag, _heroMeta, _xpLabel, _xpPct, _xpExact;
    private readonly Kit.KBar _xp;
    private readonly RectTransform _synBox, _chosenPanel, _statsPanel, _gapPanel, _cardsRow;
    private readonly Kit.KText _syn, _slotsHead, _slotsState, _slotsHint, _statsTitle, _context, _gapText;
    private readonly RectTransform _pipRow;
    /// <summary>
    /// Cards and pips are only ever added, never destroyed. Those past the current slot count are
    /// hidden instead, so a later track with more slots reuses them.
    /// </summary>
    private readonly List<ChosenCard> _cards = [];
    private readonly List<Kit.KDot> _pips = [];
    private readonly Kit.KButton _reset;
    private readonly Kit.KSwitch _include;
    private readonly Kit.KRows<StatPair> _statRows;

    /// <summary>
    /// The widget tree is built once here and Draw only updates it afterwards. The page starts
    /// inactive with its binding disabled, so it does not draw until SetShown(true). The Changed
    /// subscription made here must be undone in Dispose.
    /// </summary>
    internal TracksPage(Transform host, Kit.Frame frame, Kit.KScale s, bool weapon)
    {
        _weapon = weapon;
        _s = s;
        // Full height in its slice, stretched.
        Root = Kit.Ui.Row(host, s.Gap);
        Root.anchorMin = Vector2.zero;
        Root.anchorMax = Vector2.one;
        Root.offsetMin = Root.offsetMax = Vector2.zero;
        Root.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        // The CanvasGroup lets Draw dim the whole page in one step when the data is stale.
        _fade = Root.gameObject.AddComponent<CanvasGroup>();
        // The master list.
        RectTransform list = Panel(Root, s.Pad, s.Gap);
        Kit.Ui.Size(list, 240, -1f);
        Flex(list, 0f, 1f);
        // The query is trimmed, so input made only of spaces counts as empty, and Matches lets
        // every track through.
        new Kit.KSearch(list, weapon ? "Find a weapon…" : "Find a blood…", s.Control, q =>
        { _query = q.Trim(); Draw(); }, compact: true);
        RectTransform countRow = Row(list, 6, 20);
        _ = Flex(Eyebrow(countRow, s.FontSmall, weapon ? "Weapons" : "Blood legacies").Rect, 1, 0);
        _count = Text(countRow, s.FontSmall - 1, Kit.KTheme.Muted, align: TMPro.TextAlignmentOptions.MidlineRight);
        Kit.KScroll plist = new(list, 2);
        _rows = new Kit.KRows<TrackRow>(plist.Content, p => new TrackRow(p, s, this), r => r.Rect);
        // This message shares the scroll content with the pooled rows, which is why Draw moves it
        // after them on every pass.
        _empty = Text(plist.Content, s.FontSmall, Kit.KTheme.Dim, "No match. Try a shorter name.",
            TMPro.FontStyles.Italic, TMPro.TextAlignmentOptions.MidlineLeft);
        // The detail side: a hero, the synergy note, the chosen-stat cards and the stat picker.
        RectTransform side = Flex(Column(Root, s.Gap), 1f, 1f);
        RectTransform heroBox = Row(side, 16, 76);
        heroBox.gameObject.AddComponent<Image>().sprite = Kit.KitSprites.Rounded;
        heroBox.gameObject.GetComponent<Image>().type = Image.Type.Sliced;
        heroBox.gameObject.GetComponent<Image>().color = Kit.KTheme.Hex(0x192226);
        heroBox.gameObject.GetComponent<Image>().raycastTarget = false;
        Kit.Ui.Outline(heroBox, Kit.KTheme.PanelEdge);
        Pad(heroBox.GetComponent<HorizontalLayoutGroup>(), 18, 18, 10, 10);
        _heroIcon = Kit.Ui.Icon(heroBox, null, 50);
        RectTransform titles = Flex(Column(heroBox, 6), 1f, 0f);
        _heroName = Text(titles, s.FontTitle + 5, Kit.KTheme.Bone, style: TMPro.FontStyles.UpperCase);
        _heroName.Tmp.characterSpacing = 6;
        RectTransform chips = Row(titles, 10, -1);
        _heroTag = Tag(chips, s.FontSmall - 1, out _);
        _heroMeta = Text(chips, s.FontSmall + 1, Kit.KTheme.Silver);
        RectTransform xpBox = Column(heroBox, 5);
        Kit.Ui.Size(xpBox, 280, -1f);
        RectTransform xpTop = Row(xpBox, 6, 16);
        _xpLabel = Text(xpTop, s.FontSmall, Kit.KTheme.Silver);
        _ = Flex(_xpLabel.Rect, 1, 0);
        _xpPct = Text(xpTop, s.FontSmall, Kit.KTheme.Bone, align: TMPro.TextAlignmentOptions.MidlineRight, style: TMPro.FontStyles.Bold);
        _xp = Kit.Ui.Bar(xpBox, weapon ? Kit.KTheme.Weapon : Kit.KTheme.BloodBar, 8);
        _xpExact = Text(xpBox, s.FontSmall, Kit.KTheme.Silver, align: TMPro.TextAlignmentOptions.MidlineRight);
        _synBox = Panel(side, 10, 0, Kit.KTheme.Hex(0x1D292D), Kit.KTheme.Hex(0x395966));
        _syn = Text(_synBox, s.FontSmall, Kit.KTheme.Bone);
        _syn.Wrap = true;
        // This panel takes the place of the synergy, chosen and stats panels whenever the selected
        // track has no progress data.
        _gapPanel = Panel(side, s.Pad, 6);
        _ = Text(_gapPanel, s.FontTitle, Kit.KTheme.Bone, "Chosen stats");
        _gapText = Text(_gapPanel, s.FontSmall + 1, Kit.KTheme.Silver);
        _gapText.Wrap = true;
        _chosenPanel = Panel(side, s.Pad, s.Gap);
        RectTransform chosenHead = Row(_chosenPanel, 8, 24);
        _ = Flex(Text(chosenHead, s.FontTitle, Kit.KTheme.Bone, "Chosen stats").Rect, 1f, 0f);
        _slotsHead = Text(chosenHead, s.FontSmall, Kit.KTheme.Muted, align: TMPro.TextAlignmentOptions.MidlineRight);
        _cardsRow = Row(_chosenPanel, 8);
        RectTransform foot = Row(_chosenPanel, 10, s.Control);
        _pipRow = Row(foot, 4, 8);
        _slotsState = Text(foot, s.FontSmall, Kit.KTheme.Bone, style: TMPro.FontStyles.Bold);
        _slotsHint = Text(foot, s.FontSmall, Kit.KTheme.Silver);
        _ = Flex(_slotsHint.Rect, 1f, 0f);
        _reset = new Kit.KButton(foot, s.Control, Kit.KButtonStyle.Danger, true, Reset);
        _statsPanel = Flex(Panel(side, s.Pad, s.Gap), 1f, 1f);
        RectTransform statsHead = Row(_statsPanel, 12, s.Control);
        _statsTitle = Text(statsHead, s.FontTitle, Kit.KTheme.Bone);
        Spacer(statsHead);
        _include = new Kit.KSwitch(statsHead, "Include chosen", on =>
        { _includeChosen = on; Draw(); });
        Kit.KSearch statSearch = new(statsHead, "Find a stat…", s.Control - 4, q =>
        { _statQuery = q.Trim(); Draw(); }, compact: true);
        Kit.Ui.Size(statSearch.Rect, 200, s.Control - 4);
        // The stats have their own scroll.
        Kit.KScroll statsScroll = new(_statsPanel, 4);
        _statRows = new Kit.KRows<StatPair>(statsScroll.Content,
            p => new StatPair(p, s, Choose), r => r.Rect);
        _context = Text(_statsPanel, s.FontSmall, Kit.KTheme.Silver);
        // The binding redraws when the frame reports changes under these three names. It stays off
        // while the page is hidden, so background updates cost nothing.
        _binding = new Kit.Binding(frame, ["char", "config", "tracks"], _ => Draw());
        _binding.Enabled = false;
        CharacterActions.Changed += Draw;
        Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Visibility and the binding are switched together. CharacterActions.Changed still calls Draw
    /// while the page is hidden, but Draw returns at once because the root is inactive.
    /// </summary>
    public void SetShown(bool shown)
    {
        Root.gameObject.SetActive(shown);
        _binding.Enabled = shown;
    }

    public void Dispose()
    {
        _binding.Dispose();
        CharacterActions.Changed -= Draw;
    }

    /// <summary>
    /// Clicking the row that is already selected does nothing. Any other selection first disarms
    /// buttons, so an armed confirmation cannot carry over to a different track.
    /// </summary>
    internal void Select(string? key)
    {
        if (key == _selected)
        {
            return;
        }
        Kit.KButton.DisarmAny();
        _selected = key;
        Draw();
    }

    private void Draw()
    {
        // activeInHierarchy is false when this page or any of its parents is hidden, so hidden
        // pages skip all work.
        if (!Root.gameObject.activeInHierarchy)
        {
            return;
        }
        _fade.alpha = WindowData.Stale ? 0.6f : 1f;
        List<string> keys = WindowData.Keys(_weapon);
        string? held = WindowData.HeldKey(_weapon);
        // The fallback order is the held track, then the first key, then null. For example, with
        // keys ["a","b"], no held track and a removed selection "c", the selection becomes "a".
        if (_selected == null || !keys.Contains(_selected))
        {
            _selected = held ?? (keys.Count > 0 ? keys[0] : null);
        }
        // The held track comes first; pooled rows recycle.
        int shown = 0;
        if (held != null && Matches(held))
        {
            _rows.Show(shown++).Set(held, held, _selected);
        }
        foreach (string key in keys)
        {
            if (key != held && Matches(key))
            {
                _rows.Show(shown++).Set(key, held, _selected);
            }
        }
        // Pooled rows at index shown and above are trimmed, which leaves exactly the rows that
        // were filled on this pass.
        _rows.Trim(shown);
        // The singular form is used only for exactly one track, so zero tracks reads "0 tracks".
        _count.Set(shown == 1 ? "1 track" : $"{shown} tracks");
        _empty.Visible = shown == 0;
        // Show may add new row objects at the end, so the message is moved after them to stay
        // below the list.
        _empty.Rect.SetAsLastSibling();
        DrawDetail(held);
    }

    /// <summary>
    /// The search compares against the display name, not the key, as a case-insensitive substring.
    /// For example, "sword" matches "Greatsword".
    /// </summary>
    private bool Matches(string key) => _query.Length == 0
        || WindowData.Name(_weapon, key).IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Weapons get a per-key icon with no tint. Every blood shares one summary icon that TintFor
    /// colours per key.
    /// </summary>
    internal Sprite? IconFor(string key) => _weapon ? WindowIcons.Weapon(key) : WindowIcons.Glance(WindowIcons.Summary.Blood);
    internal Color TintFor(string key) => _weapon ? Color.white : WindowIcons.BloodTint(key);
    internal bool Weapon => _weapon;

    // The hero.
    private void DrawDetail(string? held)
    {
        Services.QualeniaSections.Track? track = WindowData.Track(_weapon, _selected);
        bool isHeld = _selected != null && _selected == held;
        _heroIcon.Sprite = _selected == null ? null : IconFor(_selected);
        _heroIcon.Color = _selected == null ? Kit.KTheme.Clear : TintFor(_selected);
        _heroName.Set(_selected == null ? string.Empty : WindowData.Name(_weapon, _selected));
        _heroTag.Set(isHeld ? (_weapon ? "In your hand" : "In your veins")
            : (_weapon ? "Not equipped" : "Not active"));
        _xpLabel.Set(_weapon ? "Weapon experience" : "Legacy experience");
        // With no track data, the gap panel replaces the others, and its text depends on whether
        // WindowData reports OnEclipse.
        if (track == null)
        {
            _heroMeta.Set(Gap);
            _xpPct.Set(string.Empty);
            _xp.Set(0);
            _xpExact.Set(Gap);
            _synBox.gameObject.SetActive(false);
            _chosenPanel.gameObject.SetActive(false);
            _statsPanel.gameObject.SetActive(false);
            _gapPanel.gameObject.SetActive(true);
            _gapText.Set(WindowData.OnEclipse
                ? GapAs("Unavailable") + ". " + (_weapon ? "Equip this weapon" : "Switch to this blood") + " to view progress."
                : GapAs("Not available yet") + ". The server has sent no progress on this track.");
            return;
        }
        // The prestige part appears only when the track carries one, for example "Level 42 ·
        // Prestige 3".
        _heroMeta.Set(track.Prestige is int prestige ? $"Level {track.Level} · Prestige {prestige}" : $"Level {track.Level}");
        bool atMax = Hud.HudData.AtMax(track, _weapon);
        // The percentage is floored. For example, Fraction 0.456 at Level 42 becomes "45% to level
        // 43". At max level the bar is drawn full whatever the fraction.
        _xpPct.Set(atMax ? "Max level" : $"{Mathf.FloorToInt(track.Fraction * 100)}% to level {track.Level + 1}");
        _xp.Set(atMax ? 1 : track.Fraction);
        // Inexact data shows the gap marker. At max level this line is empty. Otherwise it shows
        // amounts such as "12,345 / 20,000 XP", with grouping from the current culture.
        _xpExact.Set(!track.Exact ? "exact XP " + Gap : (atMax ? string.Empty : $"{track.Xp:N0} / {track.Next:N0} XP"));
        _gapPanel.gameObject.SetActive(false);
        // Synergy, for the character currently playing.
        List<string> syn = WindowData.Synergy(_weapon);
        // Without a config the multiplier defaults to 1. The format is culture-invariant with up
        // to two decimals: 1.5 gives "×1.5", 2 gives "×2" and 1.333 gives "×1.33".
        double multiplier = WindowData.Config?.SynergyMultiplier ?? 1;
        string multText = "×" + multiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        Services.QualeniaSections.Char? character = WindowData.Char;
        _synBox.gameObject.SetActive(syn.Count > 0);
        if (syn.Count > 0)
        {
            List<string> labels = [];
            foreach (string key in syn)
            {
                labels.Add(StatName(key));
            }
            // The class colour goes into a rich-text colour tag. A missing character passes a null
            // class to both the colour helper and the name helper.
            _syn.Set($"<b><color={Hex(Hud.HudData.ClassColor(character?.Class))}>" +
                $"{Hud.HudData.ClassName(character?.Class)} bonus</color></b>: {multText} on " +
                $"{string.Join(", ", labels)}. See Stats for totals.");
        }
        // Both calls come after the synergy list is built, because they mark synergy stats with
        // the same list and multiplier text.
        DrawChosen(track, isHeld, syn, multText);
        DrawStats(track, syn, multText);
    }

    private void DrawChosen(Services.QualeniaSections.Track track, bool isHeld, List<string> syn, string multText)
    {
        _chosenPanel.gameObject.SetActive(true);
        int slots = WindowData.Slots(_weapon);
        int used = track.Stats.Count;
        _slotsHead.Set($"{used} of {slots} slots used");
        // Cards are created up to the current slot count. Surplus cards from a track with more
        // slots stay alive but are hidden by the loop below.
        while (_cards.Count < slots)
        {
            _cards.Add(new ChosenCard(_cardsRow, _s));
        }
        for (int i = 0; i < _cards.Count; i++)
        {
            ChosenCard card = _cards[i];
            card.Visible = i < slots;
            if (i >= slots)
            {
                continue;
            }
            // The first used cards show the chosen stats in track order, and the remaining visible
            // cards show the empty-slot icon.
            if (i < used)
            {
                (string stat, double bonus) = track.Stats[i];
                Services.QualeniaSections.StatDef? def = StatDef(stat);
                card.SetStat(WindowIcons.Stat(_weapon, stat), StatName(stat),
                    Value(bonus, def), Cap(def), Fraction(bonus, def),
                    syn.Contains(stat) ? multText + " synergy" : string.Empty);
            }
            else
            {
                card.SetEmpty(WindowIcons.Glance(WindowIcons.Summary.EmptySlot));
            }
        }
        while (_pips.Count < slots)
        {
            _pips.Add(Kit.Ui.Dot(_pipRow, 8));
        }
        for (int i = 0; i < _pips.Count; i++)
        {
            _pips[i].Color = i < used ? Kit.KTheme.Good : Kit.KTheme.Track;
            _pips[i].Visible = i < slots;
        }
        // For example, 3 slots with 1 used shows "2 slots free", and 3 of 3 used shows "All slots
        // used".
        bool full = used >= slots;
        _slotsState.Set(full ? "All slots used" : (slots - used == 1 ? "1 slot free" : $"{slots - used} slots free"));
        _slotsHint.Set(full ? "Reset to choose again." : "Choosing is permanent until you reset.");
        // Reset appears only when at least one stat is chosen and CharacterActions offers
        // "stats.reset" for this held state. The cost text is not computed otherwise.
        bool canReset = used > 0 && CharacterActions.Offered("stats.reset", isHeld);
        _reset.Visible = canReset;
        if (!canReset)
        {
            return;
        }
        string cost = WindowData.ResetCost(_weapon) ?? "cost unavailable";
        ActionMode mode = CharacterActions.Mode;
        // Label precedence is paused first, then a pending reset on this exact track, then the
        // normal label with its cost.
        _reset.Text = mode == ActionMode.Paused ? "Reset · paused while reconnecting"
            : (CharacterActions.PendingKey == ResetKey ? "Resetting…" : "Reset choices · " + cost);
        _reset.ArmedText = "Click again to reset · " + cost;
        // The button is clickable only in Act or Chat mode while no other action is busy. Any
        // other mode leaves it visible but disabled.
        _reset.Interactable = (mode == ActionMode.Act || mode == ActionMode.Chat) && !CharacterActions.Busy;
    }

    private void DrawStats(Services.QualeniaSections.Track track, List<string> syn, string multText)
    {
        _statsPanel.gameObject.SetActive(true);
        int slots = WindowData.Slots(_weapon);
        // A full track keeps the picker visible for browsing; canChoose below then hides every
        // Choose button.
        bool full = track.Stats.Count >= slots;
        _statsTitle.Set(full ? "Explore other stats" : "Choose a stat");
        // The switch is set from the stored state so it matches after each redraw.
        _include.On = _includeChosen;
        List<Services.QualeniaSections.StatDef> all = WindowData.Stats(_weapon);
        List<Services.QualeniaSections.StatDef> visible = [];
        foreach (Services.QualeniaSections.StatDef def in all)
        {
            // Chosen stats are skipped unless the switch is on. The search then matches the stat
            // name, or the key when there is no name.
            if (IsChosen(track, def.Key) && !_includeChosen)
            {
                continue;
            }
            if (_statQuery.Length > 0 && !(def.Name ?? def.Key).Contains(_statQuery, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            visible.Add(def);
        }
        // Unlike reset, choosing is checked with true rather than the held flag.
        bool canChoose = !full && CharacterActions.Offered("stats.choose", true);
        // Two columns; the second cell is hidden when a row has one stat.
        int rows = (visible.Count + 1) / 2;
        for (int r = 0; r < rows; r++)
        {
            StatPair pair = _statRows.Show(r);
            DrawCell(pair.Left, visible[r * 2], track, syn, multText, canChoose);
            if (r * 2 + 1 < visible.Count)
            {
                pair.Right.Visible = true;
                DrawCell(pair.Right, visible[r * 2 + 1], track, syn, multText, canChoose);
            }
            else
            {
                pair.Right.Visible = false;
            }
        }
        _statRows.Trim(rows);
        // The context message is picked in this order: no match, then full slots, then choosable,
        // then unavailable.
        _context.Set(visible.Count == 0 ? $"<i>No matching stat.</i>" :
            full ? "<b>Slots full.</b> Reset choices to change stats." :
            canChoose ? $"<b>{slots - track.Stats.Count} slots free.</b> Click Choose twice to confirm. Choices stay until reset." :
            "Choosing is not available here.");
    }

    /// <summary>
    /// The cell's bonus comes from scanning the track's chosen stats; if the stat is not chosen it
    /// stays 0, and Value formats 0 in the stat's format.
    /// </summary>
    private void DrawCell(StatCell cell, Services.QualeniaSections.StatDef d, Services.QualeniaSections.Track track,
        List<string> syn, string multText, bool canChoose)
    {
        bool chosen = IsChosen(track, d.Key);
        double bonus = 0;
        foreach ((string key, double value) in track.Stats)
        {
            if (key == d.Key)
            {
                bonus = value;
            }
        }
        cell.Set(d.Key, WindowIcons.Stat(_weapon, d.Key), d.Name ?? WindowData.Spaced(d.Key),
            chosen, Value(bonus, d), "/ " + Cap(d), syn.Contains(d.Key) ? multText : "—",
            syn.Contains(d.Key));
        ActionMode mode = CharacterActions.Mode;
        // Button state.
        cell.Choose.Visible = canChoose && !chosen;
        cell.Choose.Interactable = (mode == ActionMode.Act || mode == ActionMode.Chat) && !CharacterActions.Busy;
        // The button shows "…" only while this exact track and stat is the pending action.
        cell.Choose.Text = CharacterActions.PendingKey == ChooseKey(d.Key) ? "…" : "Choose";
    }

    private static bool IsChosen(Services.QualeniaSections.Track track, string key)
    {
        foreach ((string chosen, double _) in track.Stats)
        {
            if (chosen == key)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With no config this returns null. Callers then fall back to the spaced key for the name,
    /// "pct" for the format, "unavailable" for the cap and 0 for the fraction.
    /// </summary>
    private Services.QualeniaSections.StatDef? StatDef(string key) => WindowData.Config?.Stat(_weapon, key);
    private string StatName(string key) => StatDef(key)?.Name ?? WindowData.Spaced(key);
    /// <summary>
    /// A NaN bonus is shown as "?" rather than formatted.
    /// </summary>
    private static string Value(double bonus, Services.QualeniaSections.StatDef? d) =>
        double.IsNaN(bonus) ? "?" : Hud.HudData.Format(bonus, d?.Format ?? "pct");
    private static string Cap(Services.QualeniaSections.StatDef? d) =>
        d != null && d.Cap > 0 ? Hud.HudData.Format(d.Cap, d.Format ?? "pct") : "unavailable";
    /// <summary>
    /// For example, bonus 0.05 with cap 0.1 gives 0.5, and bonus 0.15 clamps to 1. A missing cap, a
    /// zero cap or a NaN bonus gives 0.
    /// </summary>
    private static float Fraction(double bonus, Services.QualeniaSections.StatDef? d) =>
        d != null && d.Cap > 0 && !double.IsNaN(bonus) ? Mathf.Clamp01((float)(bonus / d.Cap)) : 0f;

    /// <summary>
    /// Both keys embed the current _selected value. A pending action therefore shows its
    /// in-progress text only while that track is the selected one.
    /// </summary>
    private string ResetKey => "reset:" + Track + ":" + _selected;
    private string ChooseKey(string stat) => $"choose:{Track}:{_selected}:{stat}";

    /// <summary>
    /// The held state is read again at click time. A chat command is passed only for the held
    /// track, and the immediate Draw shows the pending label.
    /// </summary>
    private void Reset()
    {
        if (_selected == null)
        {
            return;
        }
        bool isHeld = _selected == WindowData.HeldKey(_weapon);
        CharacterActions.Send(ResetKey, "stats.reset",
            new Dictionary<string, object?> { ["track"] = Track, ["type"] = _selected },
            isHeld ? (_weapon ? ".wep rst" : ".bl rst") : null, "Resetting " + WindowData.Name(_weapon, _selected));
        Draw();
    }

    internal void Choose(string stat)
    {
        if (_selected == null || stat == null)
        {
            return;
        }
        // A number of zero or less passes no chat command. Otherwise the command is the prefix,
        // the selected key and the number, for example ".bl cst X 3" for key X and number 3.
        int number = WindowData.ChatStatNumber(_weapon, stat);
        CharacterActions.Send(ChooseKey(stat), "stats.choose",
            new Dictionary<string, object?> { ["track"] = Track, ["type"] = _selected, ["stat"] = stat },
            number <= 0 ? null : $"{(_weapon ? ".wep cst" : ".bl cst")} {_selected} {number}",
            "Choosing " + StatName(stat));
        Draw();
    }
}

/// <summary>One weapon or blood in the master list: icon, name, and its level on the right.</summary>
internal sealed class TrackRow
{
    /// <summary>
    /// The page supplies the icon, the tint, the kind and the Select callback for this row.
    /// </summary>
    private readonly TracksPage _page;
    private readonly Image _bg;
    private readonly Kit.KIcon _icon;
    private readonly Kit.KText _name;
    private readonly Kit.KText _tag, _level;
    private readonly RectTransform _tagPill;
    /// <summary>
    /// The key is replaced on every Set. Because of this, the one click listener made in the
    /// constructor always selects whatever this pooled row currently shows.
    /// </summary>
    private string? _key;

    internal RectTransform Rect { get; }

    internal TrackRow(Transform parent, Kit.KScale s, TracksPage page)
    {
        _page = page;
        Rect = Row(parent, 10, s.Row + 8, 8);
        _bg = Rect.gameObject.AddComponent<Image>();
        _bg.sprite = Kit.KitSprites.Rounded;
        _bg.type = Image.Type.Sliced;
        Button button = Rect.gameObject.AddComponent<Button>();
        button.targetGraphic = _bg;
        // The lambda is cast to UnityAction explicitly to match the AddListener parameter type.
        button.onClick.AddListener((UnityEngine.Events.UnityAction)(() => _page.Select(_key)));
        _icon = Kit.Ui.Icon(Rect, null, 24);
        _name = Text(Rect, s.FontBody, Kit.KTheme.Bone);
        _tag = Tag(Rect, s.FontSmall - 2, out _tagPill);
        Spacer(Rect);
        _level = Text(Rect, s.FontSmall, Kit.KTheme.Silver, align: TMPro.TextAlignmentOptions.MidlineRight);
    }

    internal void Set(string key, string? held, string? selected)
    {
        _key = key;
        bool isSelected = key == selected;
        bool isHeld = key == held;
        // The selected row gets the highlight background, and all other rows are cleared, because
        // pooled rows keep their old colour otherwise.
        _bg.color = isSelected ? Kit.KTheme.Selected : Kit.KTheme.Clear;
        _icon.Sprite = _page.IconFor(key);
        _icon.Color = _page.TintFor(key);
        _name.Set(WindowData.Name(_page.Weapon, key));
        // Name colour precedence is selected (white), then held (gold), then the default bone
        // colour.
        _name.Color = isSelected ? Color.white : (isHeld ? Kit.KTheme.Gold : Kit.KTheme.Bone);
        if (_tagPill.gameObject.activeSelf)
        {
            _tagPill.gameObject.SetActive(false);
        }
        Services.QualeniaSections.Track? track = WindowData.Track(_page.Weapon, key);
        // Tracks with no data show a dim italic "n/a" in place of the level.
        _level.Set(track == null ? "<i><color=" + Hex(Kit.KTheme.Dim) + ">n/a</color></i>" : $"Lv {track.Level}");
        _level.Color = isSelected ? Color.white : Kit.KTheme.Silver;
    }
}

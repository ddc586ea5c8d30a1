/*
 * Builds and draws a two-pane ranking page. The left pane lists boards under group headings. The
 * right pane shows the selected board's top rows, tie markers and the viewer's own rank. The
 * constructor flag decides whether data comes from QualeniaStore.Collection or
 * QualeniaStore.Leaderboard. QualeniaLink.Pull requests that data on show, when the frame becomes
 * visible, from the Refresh button, and on a link change while connected. SetShown(true) hooks the
 * store's Changed event and the KitHost tick; SetShown(false) and Dispose unhook them. Draw is the
 * single redraw path. It reuses pooled KRows entries and trims the leftovers, and the tick only
 * rewrites the age text, at most once per wall-clock second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

/// <summary>A ranking, and not the event: draws whatever the server sends. It
/// sorts nothing, totals nothing and guesses nothing, so if these boards rank
/// the wrong thing the mod is right to follow. `=` marks a tie, and stays in
/// sync with the rule printed under the boards because that rule is printed
/// from the same `since` this is drawn against.</summary>
internal sealed class BoardsPage : IWindowPage
{
    /// <summary>
    /// Headings for the left list, indexed by the numbers GroupOf returns (0 to 3 here), so
    /// reordering one without the other mislabels groups.
    /// </summary>
    private static readonly string[] LeaderboardGroups = { "General", "Weapons", "Blood", "Other" };
    /// <summary>
    /// Collection-mode headings, matching GroupOf's 0 to 2.
    /// </summary>
    private static readonly string[] CollectionGroups = { "Familiars", "By kind", "Other" };
    private readonly KScale _s;
    private readonly Frame _frame;
    public RectTransform Root { get; }

    private readonly KRows<BoardItem> _items;
    private readonly KText _title, _meta, _updated, _rule, _me, _emptyTitle, _emptyText, _countHead;
    private readonly KButton _refresh;
    private readonly RectTransform _board, _empty;
    private readonly KRows<RankLine> _lines;
    private readonly KText _none;
    private readonly string _section;
    private readonly bool _collection;
    private string _selected;
    /// <summary>
    /// Time.unscaledTime when this page's section last arrived; -1 means never, and DrawUpdated
    /// then shows blank text.
    /// </summary>
    private float _receivedAt = -1f;
    private bool _shown, _ticking;
    /// <summary>
    /// Last unix second in which Tick redrew the age text, so the work happens once per second
    /// rather than every frame.
    /// </summary>
    private long _second;

    internal BoardsPage(Transform host, Frame frame, KScale s, bool collection)
    {
        _s = s;
        _frame = frame;
        // Held for the page's whole lifetime: only Dispose removes it, unlike the store and tick
        // handlers that follow SetShown.
        _frame.VisibilityChanged += OnFrameVisible;
        _collection = collection;
        // This string is both the section pulled from QualeniaLink and the name OnStore compares
        // against, so it must match what the store raises.
        _section = collection ? "collection" : "leaderboard";
        Root = Ui.Row(host, s.Gap);
        Root.anchorMin = Vector2.zero;
        Root.anchorMax = Vector2.one;
        Root.offsetMin = Root.offsetMax = Vector2.zero;
        // Children are forced to full height so the list panel and the main column stretch
        // vertically.
        Root.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;

        var list = W.Panel(Root, s.Pad, s.Gap);
        Ui.Size(list, 220f);
        W.Flex(list, 0f, 1f);
        var l = new KScroll(list);
        W.Flex(l.Rect, 1f, 1f);
        // Rows are built on demand by the factory and reused across draws; each BoardItem calls
        // Select with its board id.
        _items = new KRows<BoardItem>(l.Content, p => new BoardItem(p, s, Select), r => r.Rect);

        var main = W.Flex(W.Column(Root, s.Gap), 1f, 1f);
        _empty = W.Panel(main, s.Pad + 6f, 4f);
        _emptyTitle = W.Text(_empty, s.FontBody + 1f, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
        _emptyText = W.Text(_empty, s.FontSmall + 1f, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        _emptyText.Wrap = true;

        _board = W.Flex(W.Column(main, s.Gap), 1f, 1f);
        var head = W.Row(_board, 10f);
        var titles = W.Flex(W.Column(head, 2f), 1f, 0f);
        _title = W.Text(titles, s.FontTitle + 2f, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
        _meta = W.Text(titles, s.FontSmall, KTheme.Muted, null, 0, TextAlignmentOptions.MidlineLeft);
        _updated = W.Text(head, s.FontSmall, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineRight);
        // The button only pulls; the redraw comes later, when OnStore sees the section arrive.
        _refresh = new KButton(head, s.Control - 4f, KButtonStyle.Secondary, false, () => Fetch()) { Text = "Refresh" };
        Ui.Size(_refresh.Rect, 104f, s.Control - 4f);
        _rule = W.Text(_board, s.FontSmall, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        _rule.Wrap = true;

        var board = W.Flex(W.Panel(_board, s.Pad, s.Gap), 1f, 1f);
        var x = W.Row(board, 8f, s.Control - 6f);
        Head(x, "Rank", RankLine.RankWidth, TextAlignmentOptions.MidlineLeft);
        Head(x, "Character", 0f, TextAlignmentOptions.MidlineLeft);
        // Kept as a field because Draw sets its text again on every full draw.
        _countHead = Head(x, collection ? "Owned" : "Prestige", RankLine.CountWidth, TextAlignmentOptions.MidlineRight);
        Head(x, "Reached", RankLine.DateWidth, TextAlignmentOptions.MidlineRight);
        Ui.Fill(Ui.Size(Ui.Node(board, "Rule"), -1f, 1f), "Line", KTheme.Hex(0x2C3234));
        _lines = new KRows<RankLine>(board, p => new RankLine(p, s), r => r.Rect);
        _none = W.Text(board, s.FontSmall + 1f, KTheme.Silver, null, FontStyles.Italic, TextAlignmentOptions.MidlineLeft);
        _none.Wrap = true;

        _me = W.Text(_board, s.FontSmall + 1f, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
        // Starts hidden; SetShown controls visibility and the hooks.
        Root.gameObject.SetActive(false);
    }

    private KText Head(Transform row, string text, float width, TextAlignmentOptions align)
    {
        var t = W.Text(row, _s.FontSmall - 1f, KTheme.Muted, text, FontStyles.Bold, align);
        // A positive width fixes the column, while zero makes it flexible so it takes the rest of
        // the row, as the Character column does.
        if (width > 0) Ui.Size(t.Rect, width);
        else W.Flex(t.Rect, 1f, 0);
        return t;
    }

    public void SetShown(bool shown)
    {
        _shown = shown;
        Root.gameObject.SetActive(shown);
        if (shown)
        {
            // Removed first, so a repeated show leaves one handler.
            QualeniaStore.Changed -= OnStore;
            QualeniaStore.Changed += OnStore;
            // The flag stops a second SetShown(true) from adding the tick handler twice.
            if (!_ticking)
            {
                KitHost.Tick += Tick;
                _ticking = true;
            }
            // Pulls first, then draws what is already stored, so the page shows older data or the
            // loading text until the answer arrives.
            Fetch();
            Draw();
        }
        else Unhook();
    }

    public void Dispose()
    {
        Unhook();
        _frame.VisibilityChanged -= OnFrameVisible;
    }

    private void OnFrameVisible(bool visible)
    {
        // Reopening the frame refreshes this page only if it is the shown one.
        if (!visible || !_shown) return;
        Fetch();
        Draw();
    }

    private void Unhook()
    {
        QualeniaStore.Changed -= OnStore;
        if (_ticking)
        {
            KitHost.Tick -= Tick;
            _ticking = false;
        }
    }

    private void Fetch() => QualeniaLink.Pull(_section);

    /// <summary>The track behind this page, whichever the tabs chose.</summary>
    private QualeniaSections.Boards Data => _collection ? QualeniaStore.Collection : QualeniaStore.Leaderboard;

    /// <summary>Listens for the section delivery and for link changes, and
    /// redraws on either.</summary>
    private void OnStore(string section)
    {
        // Stamped before Draw so the age text reads "just now" on delivery.
        if (section == _section) _receivedAt = Time.unscaledTime;
        // A link change re-pulls only while this page is shown and the link is connected; the Draw
        // below still runs, which is how the disconnected message appears.
        if (section == "link" && _shown && QualeniaLink.Connected) Fetch();
        if (section == _section || section == "link") Draw();
    }
    private void Tick()
    {
        // activeInHierarchy is also false when the frame is closed while this page is still marked
        // shown.
        if (!Root.gameObject.activeInHierarchy) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (now == _second) return;
        _second = now;
        DrawUpdated();
    }
    private void DrawUpdated()
    {
        if (_receivedAt < 0) { _updated.Set(""); return; }
        var age = (int)(Time.unscaledTime - _receivedAt);
        // The int cast truncates. Example: 3 s gives "Updated just now", 42 s gives "Updated 42 s
        // ago", and 150 s gives "Updated 2 min ago" through integer division.
        _updated.Set(age < 5 ? "Updated just now" : age < 60 ? $"Updated {age} s ago" : $"Updated {age / 60} min ago");
    }
    private void Select(string id)
    {
        // Clicking the board that is already selected does nothing.
        if (_selected == id) return;
        _selected = id;
        Draw();
    }

    private void Draw()
    {
        if (!_shown) return;
        var data = Data;
        var offered = QualeniaLink.Offers(_section);
        var unavailable = QualeniaLink.Unavailable(_section);
        // Refresh is shown only when the server offers this section and has not marked it
        // unavailable.
        _refresh.Rect.gameObject.SetActive(offered && !unavailable);
        DrawUpdated();

        // With no data, the checks run in order (disconnected, not offered, unavailable, then
        // loading), and the first match picks the message.
        if (data == null)
        {
            _items.Trim(0);
            _board.gameObject.SetActive(false);
            _empty.gameObject.SetActive(true);
            if (!QualeniaLink.Connected) { _emptyTitle.Set("Rankings unavailable · disconnected"); _emptyText.Set(""); }
            else if (!offered) { _emptyTitle.Set("Rankings unavailable on this server."); _emptyText.Set(""); }
            else if (unavailable) { _emptyTitle.Set("Rankings unavailable"); _emptyText.Set("Rejoin to load rankings again."); }
            else { _emptyTitle.Set("Loading rankings…"); _emptyText.Set(""); }
            return;
        }
        _empty.gameObject.SetActive(false);
        _board.gameObject.SetActive(true);

        // One flat ordering feeds the left list: group first, then the
        // server's own order inside each group, so a category keeps its
        // General-first reading. The sort is stable, so the fixed index
        // settles anything both criteria call equal.
        var ordered = new List<(int group, int index, QualeniaSections.Board board)>();
        for (var i = 0; i < data.List.Count; i++)
            ordered.Add((GroupOf(data.List[i].Id), i, data.List[i]));
        // Example: ids AxeExpertise, Experience, BloodLegacy get groups 1, 0, 2 and come out as
        // Experience, AxeExpertise, BloodLegacy.
        ordered.Sort((a, b) => a.group != b.group ? a.group.CompareTo(b.group) : a.index.CompareTo(b.index));

        // A selection missing from the new data falls back to the first ordered board, or to null
        // when the list is empty.
        if (_selected == null || !data.List.Exists(b => b.Id == _selected))
            _selected = ordered.Count > 0 ? ordered[0].board.Id : null;

        // n counts header rows and board rows together, because both come from the same pool.
        var n = 0;
        var last = -1;
        QualeniaSections.Board current = null;
        foreach (var (group, _, board) in ordered)
        {
            // A heading is inserted each time the group number changes, so groups with no boards
            // get no heading.
            if (group != last)
            {
                _items.Show(n++).DrawGroup(GroupNames[group]);
                last = group;
            }
            _items.Show(n++).DrawBoard(board.Id, Label(board.Id), board.Id == _selected);
            if (board.Id == _selected) current = board;
        }
        // Hides pooled rows beyond n that were left over from a longer earlier draw.
        _items.Trim(n);

        // This happens only when the list is empty, because the selection was reset to an existing
        // board above.
        if (current == null)
        {
            _title.Set(_collection ? "No boards yet" : "No one has prestiged yet");
            _meta.Set("");
            _rule.Set("");
            _lines.Trim(0);
            _none.Rect.gameObject.SetActive(true);
            _none.Set(_collection
                ? "The collection boards appear once the server has counted them."
                : "A board appears once someone earns their first prestige in that track.");
            _me.Set("");
            return;
        }

        _title.Set(Label(current.Id));
        _meta.Set(_collection
            ? current.Of is int total ? $"Different V Bloods owned, out of {total} · highest first"
                                       : "Different familiars owned · highest first"
            : "Prestige count · highest first · only players with at least one");
        // A Since of zero or less prints "records began", via Day.
        _rule.Set("Ties: earliest first. Equal counts before " + Day(data.Since) + " share a rank.");
        _countHead.Set(_collection ? "Owned" : "Prestige");

        // A shared rank only means something when another row carries it.
        var shared = new HashSet<int>();
        // Example: ranks 1, 2, 2, 4 make the second 2 fail seen.Add, so shared is {2} and the rows
        // read 1, =2, =2, 4.
        var seen = new HashSet<int>();
        foreach (var r in current.Top)
            if (!seen.Add(r.Rank)) shared.Add(r.Rank);
        // The viewer's own rank takes part too, so a Me rank equal to a Top rank marks both as
        // tied.
        if (current.Me != null && !seen.Add(current.Me.Rank)) shared.Add(current.Me.Rank);

        for (var i = 0; i < current.Top.Count; i++)
            _lines.Show(i).Draw(current.Top[i], shared.Contains(current.Top[i].Rank), current.Of, data.Since);
        _lines.Trim(current.Top.Count);
        // The italic note replaces the table only when the board has no rows.
        _none.Rect.gameObject.SetActive(current.Top.Count == 0);
        if (current.Top.Count == 0)
            _none.Set(_collection ? "No one owns one of these yet." : "No one has prestiged in this track yet.");

        // Uses the separate Me row when the server sends one, else a Top row flagged as the
        // viewer's.
        var mine = current.Me ?? current.Top.Find(r => r.Me);
        _me.Set(mine != null
            ? $"Your rank: <color=#D0AA70>{(shared.Contains(mine.Rank) ? "=" : "#")}{mine.Rank}</color> · "
              + Count(mine.Count, current.Of) + " · " + "reached " + (mine.At is long at ? When(at) : "before " + Day(data.Since))
            : _collection ? "You're not on this board yet." : "Earn a prestige to appear here.");
    }

    private string[] GroupNames => _collection ? CollectionGroups : LeaderboardGroups;

    private int GroupOf(string id)
    {
        if (_collection)
            return id == "All" || id == "VBlood" ? 0
                 : id == "Human" || id == "Undead" || id == "Demon" || id == "Mechanical" || id == "Beast" ? 1
                 : 2;
        // Example: "Experience" gives 0, "SwordExpertise" gives 1, "UnholyLegacy" gives 2, and any
        // other id gives 3. Suffix tests are ordinal and case-sensitive.
        return id == "Experience" || id == "Exo" ? 0
             : id.EndsWith("Expertise", StringComparison.Ordinal) ? 1
             : id.EndsWith("Legacy", StringComparison.Ordinal) ? 2 : 3;
    }

    private string Label(string id)
    {
        string name;
        // Collection ids other than the two named ones are shown unchanged, without the word
        // split.
        if (_collection) return id switch { "All" => "All familiars", "VBlood" => "V Bloods", _ => id };
        // 9 and 6 are the lengths of "Expertise" and "Legacy". Example: "GreatSwordExpertise"
        // becomes "GreatSword", then "Great Sword".
        name = id.EndsWith("Expertise", StringComparison.Ordinal) ? id[..^9]
             : id.EndsWith("Legacy", StringComparison.Ordinal) ? id[..^6] : id;
        return Camel.Replace(name, " ");
    }

    private static string Count(int count, int? of)
        => of is { } total ? $"{count} / {total}" : count.ToString(CultureInfo.InvariantCulture);
    private static string When(long unix)
        => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("d MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
    private static string Day(long unix)
        => unix > 0 ? DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                    : "records began";

    /// <summary>Splits a CamelCase track name into readable words.</summary>
    private static readonly System.Text.RegularExpressions.Regex Camel =
        new(@"(?<=[a-z])(?=[A-Z])");

    private sealed class BoardItem
    {
        internal RectTransform Rect;
        private readonly KText _label, _group;
        private readonly Image _bg;
        private readonly Button _button;
        private string _id;
        private readonly Action<string> _select;
        internal BoardItem(Transform parent, KScale s, Action<string> select)
        {
            _select = select;
            Rect = Ui.Column(parent, 0f);
            _group = W.Text(Rect, s.FontSmall - 1f, KTheme.Gold, null, FontStyles.Bold, TextAlignmentOptions.MidlineLeft);
            _group.Tmp.characterSpacing = 6f;

            var row = W.Row(Rect, 8f, s.Control - 4f, 10f);
            _bg = row.gameObject.AddComponent<Image>();
            _bg.sprite = KitSprites.Rounded;
            _bg.type = Image.Type.Sliced;
            _button = row.gameObject.AddComponent<Button>();
            _button.targetGraphic = _bg;
            _button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Heading rows set _id to null and hide this row, so the click handler ignores
            // anything that is not a board.
            _button.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() => { if (_id != null) _select(_id); }));
            _label = W.Text(row, s.FontSmall + 1f, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
            W.Flex(_label.Rect, 1f, 0);
        }
        internal void DrawGroup(string name)
        {
            // Each pooled item is either a heading or a board; each Draw call toggles which child
            // is active, so a reused item never shows both.
            _id = null;
            _group.Rect.gameObject.SetActive(true);
            _bg.transform.gameObject.SetActive(false);
            _group.Set(name.ToUpperInvariant());
        }
        internal void DrawBoard(string id, string label, bool selected)
        {
            _id = id;
            _group.Rect.gameObject.SetActive(false);
            _bg.transform.gameObject.SetActive(true);
            // The selected board gets the Selected fill and white text; the others get a clear
            // background.
            _bg.color = selected ? KTheme.Selected : KTheme.Clear;
            _label.Color = selected ? Color.white : KTheme.Bone;
            _label.Set(label);
        }
    }

    private sealed class RankLine
    {
        /// <summary>
        /// The header cells use the same widths, so the column heads line up with every row.
        /// </summary>
        internal const float RankWidth = 54f, CountWidth = 90f, DateWidth = 170f;
        internal RectTransform Rect;
        private readonly KText _rank, _name, _count, _date;
        internal RankLine(Transform parent, KScale s)
        {
            Rect = W.Row(parent, 8f, s.Control - 4f);
            _rank = Cell(Rect, s, RankWidth, TextAlignmentOptions.MidlineLeft);
            _name = W.Text(Rect, s.FontSmall + 1f, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
            W.Flex(_name.Rect, 1f, 0);
            _count = Cell(Rect, s, CountWidth, TextAlignmentOptions.MidlineRight);
            _date = Cell(Rect, s, DateWidth, TextAlignmentOptions.MidlineRight);
        }
        private static KText Cell(Transform row, KScale s, float width, TextAlignmentOptions align)
        {
            var t = W.Text(row, s.FontSmall + 1f, KTheme.Silver, null, 0, align);
            Ui.Size(t.Rect, width);
            return t;
        }
        internal void Draw(QualeniaSections.BoardRow r, bool shared, int? of, long since)
        {
            // A leading "=" marks a rank that another row also holds.
            _rank.Set((shared ? "=" : "") + r.Rank.ToString(CultureInfo.InvariantCulture));
            _name.Set(string.IsNullOrEmpty(r.Name) ? "—" : r.Name);
            // The viewer's own row is tinted gold.
            _name.Color = r.Me ? KTheme.Gold : KTheme.Bone;
            _count.Set(Count(r.Count, of));
            // A row with no timestamp is shown as reached before the Since day.
            _date.Set(r.At is long at ? When(at) : "before " + Day(since));
        }
    }
}

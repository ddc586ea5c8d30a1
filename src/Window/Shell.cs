/*
 * Builds and drives the character window's shell: a title bar, a six-item section rail, a header
 * with help, summary cards, a shared tab row, a note banner, a page host and a status bar.
 * Navigation runs through Go, which hides whatever the old section was showing, records the new
 * section, tells CharacterActions which page is served, restyles the rail and shows the matching
 * head and page. The four Character tab pages are built up front. Other section pages and the
 * Echoes, Stats, Leaderboards and Collection sub-pages are created on first visit, kept, and can
 * be freed by ReleaseHidden. A Binding and three static events trigger redraws, and Dispose must
 * run to drop those subscriptions and destroy the UI.
 */
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using Il2CppInterop.Runtime.Injection;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window
{
    /// <summary>The character window: title, section rail, status bar and the section pages.</summary>
    internal sealed class Shell
    {
        /// <summary>
        /// Heads for the Character section, indexed by (int)CharacterTab. The order must match the
        /// tab row labels and the _pages array (class, weapon tracks, blood tracks, professions),
        /// because Go and SetTab read Heads[(int)_tab]. Eyebrow, Title and Sub fill the header,
        /// HelpName and HelpBody fill the help control, and Tab is the muted note at the right of
        /// the tab row.
        /// </summary>
        private static readonly (string Eyebrow, string Title, string Sub, string HelpName, string HelpBody, string Tab)[] Heads =
        {
            ("Character / Class", "Choose your path",
                "Your class sets stat synergy, your on-hit sequence and your Shift spell.",
                "How classes work",
                "Your class multiplies its synergy stats when you choose them for a weapon or blood slot; synergy "
                + "does not grant a stat by itself. Dealing damage can trigger the class's on-hit sequence. Shift "
                + "spells stay equipped when you switch weapons, and each slot shows the experience prestige that "
                + "unlocks it. Turning the Shift slot on or changing its spell needs one free inventory slot.",
                "Select a class to inspect it; your current class is marked."),

            ("Character / Arsenal", "Master your weapons",
                "Every weapon you have trained, with its chosen stats.",
                "How stats work",
                "Each weapon levels on its own. Choose stats for it up to its slot count; a choice is permanent "
                + "until you reset that weapon, which costs what the button shows. Values are Bloodcraft's bonus "
                + "from this weapon, not your total. Your class's synergy stats count extra when chosen.",
                "Select a track to inspect; actions apply to that track."),

            ("Character / Legacy", "Deepen your blood",
                "Every blood legacy you have fed, with its chosen stats.",
                "How legacies work",
                "Each blood type has its own legacy level. Choose stats for it up to its slot count; a choice is "
                + "permanent until you reset that legacy. Values are Bloodcraft's bonus from this legacy, not "
                + "your total. Your class's synergy stats count extra when chosen.",
                "Select a legacy to inspect; actions apply to that legacy."),

            ("Character / Crafts", "Your professions",
                "Levels and progress for all eight professions.",
                "How professions work",
                "Professions level from the work itself: gathering, crafting and fishing. Bonuses grow with level; "
                + "max is their strength at level 100. Each roll is a chance for an extra drop, not a sure one. "
                + "Holy potions gain duration only.",
                "Professions level as you gather and craft."),
        };

        // Indexed by WindowSection; Character keeps its own per-tab heads.
        private static readonly (string Eyebrow, string Title, string Sub, string HelpName, string HelpBody, string Tab)?[]
            SectionHeads =
        {
            ("Overview", "Your chronicle", "Where you stand, and what is waiting on you.",
                "How this page works",
                "Everything here is what the server already sends. Each line under \"Things to do\" opens the page that acts on it; "
                + "nothing on this page changes anything by itself except the familiar buttons.", null),
            null, // Character
            ("Familiars / Boxes", "Your familiars", "Every familiar you have unlocked, box by box.",
                "How familiars work",
                "Each box holds up to ten familiars. Bind summons one to fight beside you (the one out is unbound first). "
                + "Move and delete act on the familiar you selected, wherever it is, so nothing shifts under you. Delete is "
                + "permanent, needs two clicks, and refuses the bound familiar. Quick summon and the padlock are PrivaFen's "
                + "own: the padlock only stops a misclick here, never a command typed in chat. Familiar prestige is on the "
                + "Prestige page.", null),
            ("Quests / Daily & weekly", "Your hunts", "Today's and this week's quests, and where to find the target.",
                "How quests work",
                "The daily quest refreshes every day and the weekly one every week, when the time shown runs out. Track "
                + "asks the server for the nearest living target of an ordinary kill quest and tells you its distance and "
                + "direction. V Bloods are tracked with the game's own V Blood menu.", "Track points you at the nearest target of a kill quest."),
            ("Prestige", "Begin again, stronger",
                "Reset a finished track for a permanent benefit.",
                "How prestige works",
                "Prestige is optional. It resets one finished track (your level, one weapon, one blood or your "
                + "familiar) in exchange for a permanent benefit, and it cannot be undone. Every prestige here needs "
                + "two clicks, and the button says exactly what it costs and what it resets. In chat, the Exo and "
                + "Shroud switches are .prestige exoform and .prestige shroud.", "Select a track to see what its prestige does."),
            ("Settings", "Settings", "Saved as you change them.",
                "About these settings",
                "Settings are kept in PrivaFen's config file on your PC. The switches under \"Progress in chat\" "
                + "are the server's own settings, the same ones the chat commands change, so they show \"…\" "
                + "until the server confirms.", null),
        };

        // The Stats page has its head here; the Boards page is the Prestige tabs' sub-head.
        private static readonly (string Eyebrow, string Title, string Sub, string HelpName, string HelpBody, string Tab) StatsHead =
            ("Overview / Stats", "Your stats", "Every stat as the server computes it.",
                "How stats work",
                "Base & gear + Bloodcraft bonus = Total, as the server reports it. Base & gear covers your gear, blood and passives. "
                + "Temporary spell buffs are not included. Tested on our server against a training dummy: with Spell Crit Damage at "
                + "401%, three of four crits hit for 4.01× a normal hit (one for 4.50×), past the game's usual 300% limit. Only "
                + "that stat was tested, so judge the rest for yourself.", null);

        /// <summary>
        /// Shared by both the Leaderboards and the Collection sub-pages of Prestige. Go shows it
        /// whenever _prSub is above zero, so only the crumb tells the two apart.
        /// </summary>
        private static readonly (string Eyebrow, string Title, string Sub, string HelpName, string HelpBody, string Tab) BoardsHead =
            ("Prestige / Boards", "Leaderboards", "Bloodcraft's prestige boards and Qualenia Crom's familiar collection. Top 10 each.",
                "How the boards work",
                "Highest first. Each prestige track has its own board: Experience, Exo, every weapon and every blood; you need "
                + "at least one prestige in a track to appear on it. Collection counts the different familiars you own, not "
                + "levels or copies. Same count? Whoever reached it first ranks higher, and the Reached column shows when, so "
                + "catching up later doesn't overtake. Counts reached before PrivaFen started recording dates show \"before\" "
                + "that day and share a rank. Admin-only accounts can be left off the boards.", null);

        /// <summary>
        /// Shown in place of the Familiars section head while the Echoes shop is open. It is the
        /// only one of the three single heads with a Tab note, so among sub-pages only the shop
        /// shows text at the right of the tab row.
        /// </summary>
        private static readonly (string Eyebrow, string Title, string Sub, string HelpName, string HelpBody, string Tab) EchoesHead =
            ("Familiars / Echoes", "The Echoes shop", "Every V Blood this server offers as a familiar, and which ones you already have.",
                "How the shop works",
                "Each V Blood can be unlocked as a familiar once. The shop lists them all and ticks the ones already in your boxes: "
                + "those can't be bought or claimed again (Bloodcraft's rule). The price grows with the V Blood's level and is paid "
                + "in the currency Exo prestige awards. A claim token takes any one you don't own, for free. The server rechecks "
                + "everything when you buy, and a V Blood you get goes into your last box, or a new box when that one is full.",
                "Select a V Blood to see its price.");

        // Sub-pages, each built on first visit and kept so it keeps its own selection.
        private IWindowPage _echoes;
        /// <summary>
        /// Created by Go when Overview's Stats sub-tab is shown; ReleaseHidden frees it whenever
        /// that sub-tab is not on screen.
        /// </summary>
        private IWindowPage _stats;
        /// <summary>
        /// Prestige sub-page 1, a BoardsPage built with false, created only through
        /// PrestigeSub(create: true).
        /// </summary>
        private IWindowPage _leaderboard;
        /// <summary>
        /// Prestige sub-page 2, a BoardsPage built with true.
        /// </summary>
        private IWindowPage _collection;
        /// <summary>
        /// Persists while another section is open, so returning to Prestige reopens the same view.
        /// Values above zero route Go to PrestigeSub instead of _sectionPages.
        /// </summary>
        private int _prSub; // 0 Tracks, 1 Leaderboards, 2 Collection
        /// <summary>
        /// Also picks the served name: Go sends "echoes" instead of "boxes" while this is set on
        /// Familiars.
        /// </summary>
        private bool _shop;    // Familiars: false boxes, true shop
        /// <summary>
        /// Remembered across section changes like _shop, and only changed by SetOverviewStats.
        /// </summary>
        private bool _ovStats; // Overview: false summary, true stats
        /// <summary>
        /// Subscribed to UiScale.Changed in the constructor and removed in Dispose, so the button
        /// label follows scale changes made from anywhere.
        /// </summary>
        private void DrawScale()
        {
            _scaleButton.Text = "Scale " + UiScale.Current;
        }

        /// <summary>
        /// Cards in the summary row, refreshed by DrawSummary; Go hides the whole row on Overview
        /// and Settings.
        /// </summary>
        private readonly SummaryCard _class;
        private readonly SummaryCard _weapon;
        private readonly SummaryCard _blood;
        private readonly SummaryCard _familiar;

        private readonly RectTransform _summary;
        private readonly RectTransform _tabRow;
        private readonly RectTransform _pageHost;
        /// <summary>
        /// Built once in the constructor and indexed by (int)CharacterTab; ReleaseHidden never
        /// frees these, only Dispose does.
        /// </summary>
        private readonly IWindowPage[] _pages;
        /// <summary>
        /// Indexed by (int)WindowSection and filled lazily by Go through MakePage. The Character
        /// slot always stays null because its pages live in _pages.
        /// </summary>
        private readonly IWindowPage[] _sectionPages = new IWindowPage[6];

        /// <summary>
        /// Filled by Nav, one entry per section; Go restyles all six on each section change.
        /// </summary>
        private readonly (Image Bg, Image[] Edges, KText Text)[] _nav = new (Image, Image[], KText)[6];

        /// <summary>
        /// Calls DrawShell when "char", "config" or "fam" data changes; the changed key passed to
        /// the callback is ignored.
        /// </summary>
        private readonly Binding _binding;
        private readonly KButton _scaleButton;
        private readonly KChip _chip;
        private readonly KText _crumb;
        private readonly KText _eyebrow;
        private readonly KText _title;
        private readonly KText _sub;
        private readonly KText _tabNote;
        private readonly KText _note;
        private readonly KText _source;
        private readonly KText _status;
        private readonly KText _mode;
        private readonly RectTransform _noteBox;
        private readonly Image _noteBg;
        private readonly KHelp _help;
        private readonly KSegmented _tabs;
        private readonly KSegmented _famTabs;
        private readonly KSegmented _ovTabs;
        private readonly KSegmented _prTabs;
        private CharacterTab _tab;
        /// <summary>
        /// Starts at -1, which matches no section, so the constructor's first Go call is not
        /// skipped by the same-section check. The sub-tab setters reset it to -1 for the same
        /// reason.
        /// </summary>
        private WindowSection _section = (WindowSection)(-1);
        private readonly PrivaFen.Kit.Frame _frame;
        private readonly KScale _s;
        private readonly RectTransform _root;
        internal CharacterTab Tab => _tab;
        internal WindowSection Section => _section;

        /// <summary>The name under which the server is told which section is open.</summary>
        private static string ServedFrom(WindowSection section) => section switch
        {
            WindowSection.Familiars => "boxes",
            WindowSection.Quests => "quests",
            _ => "char",
        };

        /// <summary>
        /// Builds every part top to bottom, so the order of calls is the layout order.
        /// Subscriptions come after all widgets exist because each handler writes to these fields.
        /// The starting tab is stored before Go so its Character branch shows the right page.
        /// </summary>
        internal Shell(PrivaFen.Kit.Frame frame, Density density, WindowSection section, CharacterTab tab)
        {
            _frame = frame;
            _s = KTheme.Scale(density);
            _root = Ui.Column(frame.Content, 0f, fill: true);
            _root.name = "Shell";

            // The title bar is also the frame's drag handle; Dispose clears that handle again
            // before destroying it.
            var title = W.Row(_root, 18f, 50f, 14f);
            _frame.DragHandle = title;
            Ui.Icon(title, KitSprites.Cell("qualenia_mark.png", 0, 0, 128), 38f);
            W.Text(title, _s.FontTitle + 4f, KTheme.Bone, "PRIVAFEN", FontStyles.Bold,
                    TextAlignmentOptions.Left).Tmp.characterSpacing = 10f;
            W.Text(title, _s.FontTitle + 4f, KTheme.Ember, "BLOODCRAFT", FontStyles.Bold,
                    TextAlignmentOptions.Left).Tmp.characterSpacing = 10f;
            // Breadcrumb set by Go and SetTab, which use TMP rich-text color tags to whiten its
            // last part.
            _crumb = W.Text(title, _s.FontBody, KTheme.Silver, null, FontStyles.Normal,
                    TextAlignmentOptions.Left);
            W.Spacer(title);
            _chip = new KChip(title, 30f);
            // The callback only calls UiScale.Next; the label is updated through DrawScale,
            // subscribed just below.
            _scaleButton = new KButton(title, 30f, KButtonStyle.Subtle, false, () => UiScale.Next());
            DrawScale();
            UiScale.Changed += DrawScale;
            Ui.IconButton(title, KGlyph.Close, 30f, CharacterWindow.Hide).Tip = "Close";
            Ui.Fill(Ui.Size(Ui.Node(_root, "Rule"), -1f, 1f, 0f), "Line", KTheme.Hex(0x765A39), -1f);

            var body = W.Flex(Ui.Row(_root, 0f, -1f), 1f);
            // Stretches the rail and the main column to the full height of the body row.
            body.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
            BuildRail(body);

            var main = W.Flex(W.Column(body, _s.Gap), 1f);
            W.Pad(main.GetComponent<VerticalLayoutGroup>(), _s.Pad + 8f, _s.Pad + 8f, _s.Pad, _s.Pad);

            var head = W.Row(main, 12f, -1f, 0f);
            var hText = W.Flex(W.Column(head, 2f), 1f, 0f);
            _eyebrow = W.Eyebrow(hText, _s.FontSmall);
            _title = W.Text(hText, _s.FontTitle + 11f, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.Left);
            Ui.Size(_title.Rect, -1f, _s.FontTitle + 18f, 0f);
            _sub = W.Text(hText, _s.FontBody, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Left);
            // ShowHead closes this help control and replaces its text on every head change.
            _help = new KHelp(head, _frame.Rect, _s.Control);
            head.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;

            var summary = _summary = W.Row(main, _s.Gap, -1f, 0f);
            summary.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
            W.Flex(summary, 1f, 0f);
            _class = new SummaryCard(summary, _s, "Class");
            _weapon = new SummaryCard(summary, _s, "Equipped weapon");
            _blood = new SummaryCard(summary, _s, "Blood");
            _familiar = new SummaryCard(summary, _s, "Familiar");

            // One row holds four segmented controls. After each Go call at most one of them is
            // active, the one for the current section; only the Character tabs start active.
            var tabRow = _tabRow = W.Row(main, 10f, _s.Control + 6f, 0f);
            _tabs = new KSegmented(tabRow, new[] { "Class", "Weapon", "Blood", "Professions" }, true,
                _s.Control + 6f, _s.FontBody, i => SetTab((CharacterTab)i));
            // Index 1 opens the Echoes shop and index 0 returns to the boxes.
            _famTabs = new KSegmented(tabRow, new[] { "Boxes", "Echoes shop" }, true, _s.Control + 6f, _s.FontBody,
                i => SetShop(i == 1));
            _famTabs.Rect.gameObject.SetActive(false);
            _ovTabs = new KSegmented(tabRow, new[] { "Summary", "Stats" }, true, _s.Control + 6f, _s.FontBody,
                i => SetOverviewStats(i == 1));
            _ovTabs.Rect.gameObject.SetActive(false);
            // The index is passed straight to SetPrestigeSub, so the segment order must match
            // _prSub: 0 Tracks, 1 Leaderboards, 2 Collection.
            _prTabs = new KSegmented(tabRow, new[] { "Tracks", "Leaderboards", "Collection" }, true, _s.Control + 6f,
                _s.FontBody, SetPrestigeSub);
            _prTabs.Rect.gameObject.SetActive(false);
            W.Spacer(tabRow);
            _tabNote = W.Text(tabRow, _s.FontSmall, KTheme.Muted, null, FontStyles.Normal, TextAlignmentOptions.Left);
            Ui.Fill(Ui.Size(Ui.Node(main, "TabRule"), -1f, 1f, 0f), "Line", KTheme.Hex(0x3B4A55), -1f);

            // Banner for connection or basic-mode notices; DrawNote hides it when there is nothing
            // to say.
            _noteBox = W.Panel(main, 10f, 0f, null, null);
            _noteBg = _noteBox.GetComponent<Image>();
            _note = W.Text(_noteBox, _s.FontSmall + 1f, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.Left);
            _note.Wrap = true;

            // Every page is parented to this host and shown or hidden rather than swapped; Go
            // keeps exactly one shown.
            var pages = _pageHost = W.Flex(Ui.Node(main, "Pages"), 1f);
            _pages = new IWindowPage[] { new ClassPage(pages, _frame, _s), new TracksPage(pages, _frame, _s, true),
                new TracksPage(pages, _frame, _s, false), new ProfessionsPage(pages, _frame, _s) };
            // All Character pages start hidden; Go shows the one for the current tab.
            foreach (var page in _pages) page.SetShown(false);
            // Each section page is built on first visit and kept.

            var status = W.Row(main, 10f, 22f, 0f);
            // Pill that DrawStatus fills with the data source.
            var srcPill = Ui.Row(status, 0f, 20f);
            srcPill.gameObject.AddComponent<Image>().sprite = KitSprites.Pill;
            srcPill.GetComponent<Image>().type = Image.Type.Sliced;
            srcPill.GetComponent<Image>().color = KTheme.Charcoal;
            Ui.Outline(srcPill, KTheme.Iron);
            W.Pad(srcPill.GetComponent<HorizontalLayoutGroup>(), 8f, 8f, 0f, 0f);
            _source = W.Text(srcPill, _s.FontSmall - 1f, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Left);
            _status = W.Text(status, _s.FontSmall, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Left);
            W.Flex(_status.Rect, 1f, 0f);
            _mode = W.Text(status, _s.FontSmall, KTheme.Muted, null, FontStyles.Normal, TextAlignmentOptions.Right);

            _binding = new Binding(_frame, new[] { "char", "config", "fam" },
                _ => DrawShell());
            CharacterActions.Changed += DrawStatus;
            QualeniaStore.Changed += OnServedChanged;

            // Stored directly before Go runs; with _section still -1, Go takes the Character
            // branch with this tab if the section is Character.
            _tab = tab;
            _tabs.Select((int)tab);
            Go(section, null);
            // Go only draws the status line, so the chip, note and summary are drawn here when the
            // window is already open.
            if (_frame.Visible) DrawShell();
        }

        /// <summary>
        /// A fixed 180-wide column on the left. Its background ignores raycasts so it does not
        /// catch pointer input meant for the items.
        /// </summary>
        private void BuildRail(Transform body)
        {
            var rail = W.Column(body, 4f);
            Ui.Size(rail, 180f, -1f, 0f);
            W.Flex(rail, 0f, 1f);
            var railBg = rail.gameObject.AddComponent<Image>();
            railBg.color = KTheme.Rail;
            railBg.raycastTarget = false;
            W.Pad(rail.GetComponent<VerticalLayoutGroup>(), 10f, 10f, 18f, 12f);
            Ui.Size(W.Eyebrow(rail, _s.FontSmall, "Your chronicle").Rect, -1f, 24f, 0f);

            // col and row pick the cell in the nav icon atlas.
            Nav(rail, "Overview", 0, 0, WindowSection.Overview);
            Nav(rail, "Character", 1, 0, WindowSection.Character);
            Nav(rail, "Familiars", 2, 0, WindowSection.Familiars);
            Nav(rail, "Quests", 0, 1, WindowSection.Quests);
            Nav(rail, "Prestige", 1, 1, WindowSection.Prestige);
            Nav(rail, "Settings", 2, 1, WindowSection.Settings);
        }

        /// <summary>
        /// Builds one clickable rail item and stores its background, outline edges and label in
        /// _nav so Go can restyle it. A click calls Go with no tab, which returns at once when that
        /// section is already open.
        /// </summary>
        private void Nav(Transform rail, string text, int col, int row, WindowSection section)
        {
            var item = W.Row(rail, 10f, 42f, 10f);
            var bg = item.gameObject.AddComponent<Image>();
            bg.sprite = KitSprites.Rounded;
            bg.type = Image.Type.Sliced;
            bg.color = KTheme.Clear;
            var btn = item.gameObject.AddComponent<Button>();
            btn.targetGraphic = bg;
            // Turns off automatic selectable navigation for this button.
            btn.navigation = new Navigation { mode = Navigation.Mode.None };
            var colors = btn.colors;
            colors.highlightedColor = new Color(1f, 1f, 1f, 1f);
            btn.colors = colors;
            btn.onClick.AddListener(new System.Action(() => Go(section, null)));
            // Kept so Go can enable the outline only on the selected item.
            var edges = Ui.Outline(item, KTheme.SelectedEdge);
            Ui.Icon(item, KitSprites.Cell("nav_icons_atlas.png", col, row, 128), 26f);
            var t = W.Text(item, _s.FontBody, KTheme.Bone, text, FontStyles.Normal, TextAlignmentOptions.Left);
            W.Flex(t.Rect, 1f, 0f);
            _nav[(int)section] = (bg, edges, t);
        }

        /// <summary>
        /// The tab is applied before the same-section check, so asking for another tab of the open
        /// Character section still switches tabs. Example: on Character with the class tab,
        /// Go(Character, Weapon) runs SetTab, which hides the class page and shows the weapon page,
        /// then returns at the check.
        /// </summary>
        internal void Go(WindowSection section, CharacterTab? tab)
        {
            if (tab is CharacterTab want && section == WindowSection.Character) SetTab(want);
            if (section == _section) return;

            // Done before the old page is hidden, so no armed button or open popup carries into
            // the next page.
            KButton.DisarmAny();
            // A floating menu could follow a row the new page has moved away from.
            KPopup.CloseAny();
            // Hides what the old section actually shows, read from the sub-state flags before
            // _section changes. The -1 value matches no branch, so nothing is hidden the first
            // time or after a sub-tab setter reset it.
            if (_section == WindowSection.Character) _pages[(int)_tab].SetShown(false);
            else if (_section == WindowSection.Familiars && _shop) _echoes?.SetShown(false);
            else if (_section == WindowSection.Overview && _ovStats) _stats?.SetShown(false);
            else if (_section == WindowSection.Prestige && _prSub > 0) PrestigeSub(create: false)?.SetShown(false);
            else if (_section >= 0) _sectionPages[(int)_section]?.SetShown(false);
            _section = section;
            CharacterWindow.RememberSection(section);
            // Tell the server which page is now open.
            CharacterActions.ServeFrom(section == WindowSection.Familiars && _shop
                ? "echoes"
                : ServedFrom(section));

            // The selected item gets the selected fill, its outline and white text; every other
            // item is cleared.
            for (int i = 0; i < _nav.Length; i++)
            {
                bool on = i == (int)section;
                _nav[i].Bg.color = on ? KTheme.Selected : KTheme.Clear;
                var edges = _nav[i].Edges;
                for (int e = 0; e < edges.Length; e++) edges[e].enabled = on;
                _nav[i].Text.Color = on ? Color.white : KTheme.Bone;
            }

            bool character = section == WindowSection.Character;
            _tabs.Rect.gameObject.SetActive(character);
            _famTabs.Rect.gameObject.SetActive(section == WindowSection.Familiars);
            UpdateSubTabs();
            // Summary cards show on Character, Familiars, Quests and Prestige only.
            _summary.gameObject.SetActive(section != WindowSection.Overview
                                          && section != WindowSection.Settings);

            // Exactly one page is shown: the Character tab page, the sub-page chosen by _shop,
            // _ovStats or _prSub, or else the section's main page. Sub-pages are created on first
            // use and kept.
            if (character)
            {
                ShowHead(Heads[(int)_tab]);
                _crumb.Set($"Character  /  <color=#FFFFFF>{_tab}</color>");
                _pages[(int)_tab].SetShown(true);
            }
            else if (section == WindowSection.Familiars && _shop)
            {
                // The Echoes page gets ShowInBoxes so it can jump back to the boxes view at a
                // chosen familiar.
                ShowHead(EchoesHead);
                _crumb.Set("Familiars  /  <color=#FFFFFF>Echoes</color>");
                (_echoes ?? (_echoes = new EchoesPage(_pageHost, _frame, _s, ShowInBoxes))).SetShown(true);
            }
            else if (section == WindowSection.Overview && _ovStats)
            {
                ShowHead(StatsHead);
                _crumb.Set("Overview  /  <color=#FFFFFF>Stats</color>");
                (_stats ?? (_stats = new StatsPage(_pageHost, _frame, _s))).SetShown(true);
            }
            else if (section == WindowSection.Prestige && _prSub > 0)
            {
                ShowHead(BoardsHead);
                // _prSub 1 gives "Prestige / Leaderboards" and 2 gives "Prestige / Collection".
                _crumb.Set($"Prestige  /  <color=#FFFFFF>{(_prSub == 1 ? "Leaderboards" : "Collection")}</color>");
                PrestigeSub(create: true).SetShown(true);
            }
            else
            {
                // Only reached for non-Character sections, whose SectionHeads entries are all set;
                // Character is handled by the first branch.
                var head = SectionHeads[(int)section]!.Value;
                ShowHead(head);
                _crumb.Set($"<color=#FFFFFF>{section}</color>");
                // Stored after the first build so the page keeps its selection across leaving and
                // returning.
                var page = _sectionPages[(int)section]
                           ?? (_sectionPages[(int)section] = MakePage(section));
                page.SetShown(true);
            }
            // Only the status line is redrawn here; the rest of the shell is redrawn by the
            // Binding or the constructor.
            if (_frame.Visible) DrawStatus();
        }

        /// <summary>Frees every page that is not on screen; each is rebuilt when it is next shown.</summary>
        internal void ReleaseHidden()
        {
            // Each flag is false or zero unless its own section is open, so a remembered sub-tab
            // of another section protects nothing.
            bool shop = _section == WindowSection.Familiars && _shop;
            bool ovStats = _section == WindowSection.Overview && _ovStats;
            int prSub = _section == WindowSection.Prestige ? _prSub : 0;
            // A section page survives only if it belongs to the open section and that section
            // shows its main page. Example: on Prestige with Leaderboards open, prSub is 1, so the
            // Prestige tracks page is released too, _leaderboard is kept and _collection is
            // released.
            for (int i = 0; i < _sectionPages.Length; i++)
                if (_sectionPages[i] != null && (i != (int)_section || shop || ovStats || prSub > 0))
                    Release(ref _sectionPages[i]);
            if (_echoes != null && !shop) Release(ref _echoes);
            if (_stats != null && !ovStats) Release(ref _stats);
            if (_leaderboard != null && prSub != 1) Release(ref _leaderboard);
            if (_collection != null && prSub != 2) Release(ref _collection);
        }

        /// <summary>
        /// A failed Dispose is logged and swallowed so the GameObject is still destroyed and the
        /// field still set to null. The null lets the lazy builders in Go and PrestigeSub make a
        /// fresh page.
        /// </summary>
        private static void Release(ref IWindowPage page)
        {
            try { page.Dispose(); }
            catch (System.Exception ex) { KitLog.Warn("releasing a hidden page failed: " + ex.Message); }
            Object.Destroy(page.Root.gameObject);
            page = null;
        }

        /// <summary>
        /// Character has no case because its pages live in _pages; any other value, such as the -1
        /// start value, throws ArgumentOutOfRangeException.
        /// </summary>
        private IWindowPage MakePage(WindowSection section) => section switch
        {
            WindowSection.Quests => new QuestsPage(_pageHost, _frame, _s),
            WindowSection.Overview => new OverviewPage(_pageHost, _frame, _s),
            WindowSection.Prestige => new PrestigePage(_pageHost, _frame, _s),
            WindowSection.Settings => new SettingsPage(_pageHost, _frame, _s),
            WindowSection.Familiars => new FamiliarsPage(_pageHost, _tabRow, _frame, _s),
            _ => throw new System.ArgumentOutOfRangeException(nameof(section), section, "no page for this section"),
        };

        /// <summary>
        /// Closes the help before loading new text, so one page's explanation is not left open over
        /// another. A null Tab clears the tab-row note.
        /// </summary>
        private void ShowHead((string Eyebrow, string Title, string Sub, string HelpName, string HelpBody, string Tab) h)
        {
            _eyebrow.Set(h.Eyebrow);
            _title.Set(h.Title);
            _sub.Set(h.Sub);
            _help.Open = false;
            _help.Set(h.HelpName, h.HelpBody);
            _tabNote.Set(h.Tab ?? "");
        }

        /// <summary>
        /// Selects the segment even when nothing changes, keeping the control in step with callers
        /// like ShowInBoxes. Off Familiars only the flag changes and takes effect on the next
        /// visit. On Familiars the current page is hidden, then Go runs in full, which also sends
        /// "echoes" or "boxes" as the served name.
        /// </summary>
        internal void SetShop(bool shop)
        {
            _famTabs.Select(shop ? 1 : 0);
            if (shop == _shop) return;
            bool was = _section == WindowSection.Familiars;
            if (was)
            {
                KButton.DisarmAny();
                KPopup.CloseAny();
                if (_shop) _echoes?.SetShown(false);
                else _sectionPages[(int)WindowSection.Familiars]?.SetShown(false);
            }
            _shop = shop;
            if (!was) return;
            // Reset so Go's same-section check does not return early; the old page is already
            // hidden, and -1 keeps Go from hiding anything again.
            _section = (WindowSection)(-1);
            Go(WindowSection.Familiars, null);
        }

        /// <summary>
        /// Same pattern as SetShop, for Overview's Summary and Stats views.
        /// </summary>
        internal void SetOverviewStats(bool stats)
        {
            _ovTabs.Select(stats ? 1 : 0);
            if (stats == _ovStats) return;
            bool was = _section == WindowSection.Overview;
            if (was)
            {
                KButton.DisarmAny();
                KPopup.CloseAny();
                if (_ovStats) _stats?.SetShown(false);
                else _sectionPages[(int)WindowSection.Overview]?.SetShown(false);
            }
            _ovStats = stats;
            if (!was) return;
            _section = (WindowSection)(-1);
            Go(WindowSection.Overview, null);
        }

        /// <summary>Shows the Overview and Prestige sub-tabs only where the server offers them, or while
        /// one of them is open.</summary>
        private void UpdateSubTabs()
        {
            // Checking the open sub-tab first keeps its segment visible even when the server no
            // longer offers it.
            _ovTabs.Rect.gameObject.SetActive(_section == WindowSection.Overview
                                              && (_ovStats || QualeniaLink.Offers("stats")));
            // Example: Leaderboards offered, Collection not, _prSub 0: item 1 is shown, item 2
            // hidden, and the bar is shown on Prestige. With neither offered and Tracks open, the
            // whole bar is hidden.
            bool board = _prSub == 1 || QualeniaLink.Offers("leaderboard");
            bool collection = _prSub == 2 || QualeniaLink.Offers("collection");
            _prTabs.SetItemVisible(1, board);
            _prTabs.SetItemVisible(2, collection);
            _prTabs.Rect.gameObject.SetActive(_section == WindowSection.Prestige && (board || collection));
        }

        /// <summary>
        /// Tracks (0) yields null because its page is the Prestige section page. Callers that only
        /// hide pass false, so no page is built just to be hidden.
        /// </summary>
        private IWindowPage PrestigeSub(bool create) => _prSub switch
        {
            1 => create ? _leaderboard ?? (_leaderboard = new BoardsPage(_pageHost, _frame, _s, false)) : _leaderboard,
            2 => create ? _collection ?? (_collection = new BoardsPage(_pageHost, _frame, _s, true)) : _collection,
            _ => null,
        };

        /// <summary>
        /// Same pattern as SetShop; the index comes straight from the Prestige segmented control.
        /// </summary>
        private void SetPrestigeSub(int sub)
        {
            _prTabs.Select(sub);
            if (sub == _prSub) return;
            bool was = _section == WindowSection.Prestige;
            if (was)
            {
                KButton.DisarmAny();
                KPopup.CloseAny();
                // Hidden before _prSub changes, because PrestigeSub reads the field to find the
                // page.
                if (_prSub > 0) PrestigeSub(false)?.SetShown(false);
                else _sectionPages[(int)WindowSection.Prestige]?.SetShown(false);
            }
            _prSub = sub;
            if (!was) return;
            _section = (WindowSection)(-1);
            Go(WindowSection.Prestige, null);
        }

        /// <summary>
        /// From the open shop, SetShop(false) runs Go, which builds the boxes page if needed, so
        /// the cast then finds it. The null check covers a boxes page that was never built or has
        /// been released.
        /// </summary>
        private void ShowInBoxes(int guid)
        {
            SetShop(false);
            (_sectionPages[(int)WindowSection.Familiars] as FamiliarsPage)?.Reveal(guid);
        }

        /// <summary>
        /// Off Character only the choice is stored, selected in the tab row and remembered; Go
        /// shows it later. On Character the old page is hidden and the new head, crumb and page are
        /// shown directly, without a full Go pass.
        /// </summary>
        private void SetTab(CharacterTab tab)
        {
            if (tab == _tab) return;
            bool was = _section == WindowSection.Character;
            if (was) _pages[(int)_tab].SetShown(false);
            _tab = tab;
            _tabs.Select((int)tab);
            CharacterWindow.RememberTab(tab);
            if (!was) return;
            ShowHead(Heads[(int)tab]);
            KButton.DisarmAny();
            _crumb.Set($"Character  /  <color=#FFFFFF>{tab}</color>");
            _pages[(int)tab].SetShown(true);
        }

        /// <summary>Redraws the chip, the sub-tabs, the note, the summary cards and the status line.</summary>
        private void DrawShell()
        {
            _chip.Refresh();
            // Recomputed on every data change because the server's offers can change while the
            // section stays the same.
            UpdateSubTabs();
            DrawNote();
            DrawSummary();
            DrawStatus();
        }
        /// <summary>
        /// Shows at most one banner. The reconnect notice needs both a reconnecting link and
        /// link-based actions, and wins over the basic-mode notice when both hold. With neither,
        /// the banner is hidden and its colors are left as they were.
        /// </summary>
        private void DrawNote()
        {
            var state = QualeniaStore.State;
            string note = null;
            Color fill = KTheme.Card, edge = KTheme.CardEdge;
            if (state == QualeniaLinkState.Reconnecting && CharacterActions.OnLink)
            {
                note = "Reconnecting · showing last known progress. Actions wait until the connection is back.";
                fill = KTheme.Hex(0x332818);
                edge = KTheme.Hex(0x937342);
            }
            else if (WindowData.OnEclipse)
            {
                note = CharacterActions.Mode == ActionMode.Chat
                    ? "Basic mode · actions use chat commands. Some values are unavailable."
                    : "Basic mode · read only. Some values are unavailable.";
                fill = KTheme.Hex(0x232A2E);
                edge = KTheme.Hex(0x707576);
            }
            _noteBox.gameObject.SetActive(note != null);
            if (note == null) return;
            _note.Set(note);
            _noteBg.color = fill;
            // Only child images named Edge take the edge color; the panel fill was set through
            // _noteBg above.
            foreach (var img in _noteBox.GetComponentsInChildren<Image>())
                if (img.gameObject.name == "Edge") img.color = edge;
        }

        /// <summary>
        /// With no character data the class card reads "No data yet" and the others are blanked,
        /// all still marked with the stale flag.
        /// </summary>
        private void DrawSummary()
        {
            var ch = WindowData.Char;
            bool stale = WindowData.Stale;
            if (ch == null)
            {
                _class.Set(null, "No data yet", KTheme.Dim, "", stale, null);
                _weapon.Set(null, "", KTheme.Bone, "", stale, null);
                _blood.Set(null, "", KTheme.Bone, "", stale, null);
                _familiar.Set(null, "", KTheme.Bone, "", stale, null);
                return;
            }
            string cls = HudData.ClassName(ch.Class);
            string row = ch.Level is int lv ? $"Level {lv}" : "";
            // Example: Level 30, gear level 32 and Prestige 2 give "Level 30 · gear 32 · Prestige
            // 2"; an equal or unknown gear level leaves out the gear part.
            if (ch.Level is int level && (WindowData.GearLevel() is int gear) && gear != level) row += $" · gear {gear}";
            if (ch.Prestige is int p) row += $" · Prestige {p}";
            _class.Set(WindowIcons.Sigil(ch.Class), cls ?? "No class", cls == null ? KTheme.Dim : HudData.ClassColor(ch.Class), row, stale, null);

            var w = ch.Weapon;
            // Example: level 12 with Fraction 0.457 shows "Level 12 · 45% to 13"; FloorToInt means
            // 99.9% still shows 99%.
            _weapon.Set(w == null ? null : WindowIcons.Weapon(w.Key), w == null ? "Unarmed" : WindowData.Name(true, w.Key),
                KTheme.Bone, w == null ? "" : $"Level {w.Level} · {Mathf.FloorToInt(w.Fraction * 100f)}% to {w.Level + 1}",
                stale, null);

            var b = ch.Blood;
            // The blood icon is tinted by blood type, or left white when there is no blood.
            _blood.Set(WindowIcons.Glance(WindowIcons.Summary.Blood), b == null ? "No blood" : WindowData.Name(false, b.Key),
                KTheme.Bone, b == null ? "" : $"Level {b.Level}", stale, b == null ? Color.white : WindowIcons.BloodTint(b.Key));

            var fam = HudData.Fam;
            // No familiar data shows the gap text dimmed; data without a bound familiar shows
            // "None bound" and an empty detail row.
            _familiar.Set(WindowIcons.Glance(WindowIcons.Summary.Familiar),
                fam == null ? KText.GapText : fam.Bound ? fam.Name : "None bound",
                fam == null ? KTheme.Dim : KTheme.Bone,
                fam == null || !fam.Bound ? "" : $"Level {fam.Level} · {(fam.Live ? "summoned" : "dismissed")}",
                stale, null);
        }

        /// <summary>
        /// Subscribed to QualeniaStore.Changed; redraws the status line only when the changed
        /// section equals CharacterActions.Section and the frame is visible.
        /// </summary>
        private void OnServedChanged(string section)
        {
            if (section == CharacterActions.Section && _frame.Visible) DrawStatus();
        }

        /// <summary>
        /// The null guard returns while the status line is not yet built. A status message from
        /// CharacterActions replaces the default stale or live text, and any mode other than Act,
        /// Chat and Paused reads as hidden.
        /// </summary>
        private void DrawStatus()
        {
            if (_status == null) return;
            _source.Set(WindowData.OnEclipse ? "source: basic mode" : "source: PrivaFen connection");
            _status.Set(CharacterActions.Status ?? (WindowData.Stale ? "Showing last known progress." : "Updates automatically."));
            _mode.Set(CharacterActions.Mode switch
            {
                ActionMode.Act => "Actions: sent directly",
                ActionMode.Chat => "Actions: sent as chat commands",
                ActionMode.Paused => "Actions: paused",
                _ => "Actions: hidden (read only)",
            });
        }

        /// <summary>
        /// The static events are unsubscribed here. Without that, UiScale, CharacterActions and
        /// QualeniaStore would keep calling into this Shell after its root is destroyed.
        /// </summary>
        internal void Dispose()
        {
            _binding.Dispose();
            _chip.Dispose();
            CharacterActions.Changed -= DrawStatus;
            QualeniaStore.Changed -= OnServedChanged;
            UiScale.Changed -= DrawScale;
            // Covers lazily built pages too; the null checks skip sub-pages never built or already
            // released by ReleaseHidden.
            foreach (var page in _pages) page.Dispose();
            foreach (var page in _sectionPages) page?.Dispose();
            _echoes?.Dispose();
            _stats?.Dispose();
            _leaderboard?.Dispose();
            _collection?.Dispose();
            // Cleared because the title bar serving as drag handle is destroyed with _root on the
            // next line.
            _frame.DragHandle = null;
            Object.Destroy(_root.gameObject);
        }
    }
}

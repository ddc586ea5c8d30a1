/*
 * Builds and keeps current the prestige tab of the character window: a list on the left of
 * everything that can be reset, a detail card for the selected entry, an Exo form panel and a
 * Shroud switch. Every redraw goes through Draw. It first has Collect refill a reused pool of
 * Entry objects from WindowData, HudData and the server config, then settles the selection and
 * lets DrawCard, DrawExo and the Shroud panel each show or hide themselves for that entry. Redraws
 * come from three section bindings that are live only while the page is shown, from
 * CharacterActions.Changed, from the stat search box and from a throttled tick for the Exo charge.
 * Prestige, form choice and stat picks are sent through CharacterActions.Send under string keys,
 * so the same keys can later mark a pending request, and each is followed by a redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window
{
    /// Prestige: the character, tracks and bound familiar that can be reset.
    /// One list on the left, the chosen one's consequence card on the right.
    /// Also holds the Shroud choice, because permashroud is only ever one step
    /// down the prestige tree.
    internal sealed class PrestigePage : IWindowPage
    {
        /// One row of the list; the kind decides how it reads.
        internal sealed class Entry
        {
            /// <summary>
            /// Kind decides which fields count: headers use only Label, FamNone uses only Label and
            /// Icon, and the others fill in the level and prestige fields.
            /// </summary>
            internal Kind Kind;
            /// <summary>
            /// Identifies the entry across redraws, since selection is kept by key rather than by
            /// index. It is null for headers. Track keys get a "w:" or "b:" prefix, so the same key
            /// in the weapon and blood lists stays distinct.
            /// </summary>
            internal string Key;
            internal string Label;
            /// <summary>
            /// Type is what gets sent as the prestige "type" and appended to the chat command. A
            /// weapon key "Sword", for example, becomes "SwordExpertise".
            /// </summary>
            internal string Type;
            /// <summary>
            /// MaxLevel 0 means the cap is unknown, and every Ready rule then comes out false.
            /// </summary>
            internal int Level, MaxLevel, Pr;
            /// <summary>
            /// Null means no prestige limit; see Limit.
            /// </summary>
            internal int? MaxPr;
            /// <summary>
            /// NeedXp is set only on the Exo entry, so that DrawAction can explain the experience
            /// prerequisite. Held marks the track whose key matches WindowData.HeldKey.
            /// </summary>
            internal bool Ready, NeedXp, Held;
            internal Sprite Icon;
            internal Color Tint;
            internal bool IsHeader => Kind == Kind.Header;
        }
        /// <summary>
        /// Header rows only split the list. FamNone stands in when there is no familiar that can be
        /// prestiged.
        /// </summary>
        internal enum Kind { Header, Xp, Exo, Weapon, Blood, Fam, FamNone }

        /// <summary>
        /// Pool reused by every Collect. Only the first _n entries are valid, and the list never
        /// shrinks, so leftovers past _n are ignored rather than removed.
        /// </summary>
        private readonly List<Entry> _entries = new();
        /// <summary>
        /// Number of pool entries the last Collect filled.
        /// </summary>
        private int _n;
        /// <summary>
        /// Key of the selected entry. It survives redraws and is replaced by the first entry when
        /// its key is no longer in the list.
        /// </summary>
        private string _selected;

        /// <summary>
        /// All three start disabled and are switched together in SetShown, so data arriving while
        /// the page is hidden does not redraw it.
        /// </summary>
        private readonly Binding _binding, _famBinding, _exoBinding;
        /// <summary>
        /// Lets Draw dim the whole page to 0.6 alpha while WindowData is stale.
        /// </summary>
        private readonly CanvasGroup _fade;
        private readonly KText _readyCount, _empty;
        /// <summary>
        /// One row per entry, headers included, so a row's index equals its entry's index.
        /// </summary>
        private readonly KRows<PrestigeRow> _rows;

        private readonly KScale _s;
        private readonly RectTransform _card, _shroudPanel, _tagPill;
        private readonly KIcon _heroIcon;
        private readonly KText _heroName, _heroTag, _heroKind, _none;
        private readonly RectTransform _stepsRow, _effectsPanel, _actionRow;
        private readonly StepCell _levelCell, _prestigeCell, _costCell;
        /// <summary>
        /// Four lines: up to three effect texts, followed by the warning line that DrawCard places
        /// right after the last of them.
        /// </summary>
        private readonly KText[] _effects = new KText[4];
        /// <summary>
        /// Per-draw scratch for the effect texts. The Xp and Exo cases fill all three.
        /// </summary>
        private readonly string[] _effectText = new string[3];
        private readonly KText _sentAs;
        private readonly KButton _button;

        // ---- Exo ----

        private readonly RectTransform _exoPanel, _immPanel;
        private readonly KText _exoRank, _chargeValue, _chargeHint, _exoGap, _immText;
        private readonly KBar _charge;
        private readonly PrefSwitch _taunt, _shroud;
        private readonly RectTransform _exoBody;
        private readonly RectTransform _guideWarn, _guideOk;
        private readonly KText _guideWarnText, _guideOkText;
        /// <summary>
        /// Unscaled time of the last DrawExo, which RefreshCharge uses to throttle itself.
        /// </summary>
        private float _exoDrawnAt;
        private readonly FormTile[] _forms = new FormTile[2];

        // Milestone bonuses: the picking surface for the Exo stat picks.
        private readonly RectTransform _msPanel;
        private readonly KText _msSummary, _msHint, _msEmpty;
        private readonly PickSlot[] _slots = new PickSlot[3];
        /// <summary>
        /// Trimmed search text. When empty, every stat is listed.
        /// </summary>
        private string _pickQuery = "";
        private readonly RectTransform _weaponGroup, _bloodGroup;
        private readonly KText _weaponCount, _bloodCount;
        private readonly KRows<StatPair> _weaponRows, _bloodRows;

        public RectTransform Root { get; }

        /// <summary>
        /// Builds the whole widget tree once and leaves it hidden. Nothing is filled until Draw
        /// runs from a binding, CharacterActions.Changed, the search box or a selection.
        /// </summary>
        internal PrestigePage(Transform host, Frame frame, KScale s)
        {
            // Root stretches over the whole host, with zero offsets on both corners.
            Root = Ui.Row(host, s.Gap);
            Root.anchorMin = Vector2.zero;
            Root.anchorMax = Vector2.one;
            Root.offsetMin = Root.offsetMax = Vector2.zero;
            Root.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
            // A single CanvasGroup, so the stale dimming covers every child at once.
            _fade = Root.gameObject.AddComponent<CanvasGroup>();

            // List on the left; the card is as tall as its own content.
            var rows = W.Panel(Root, s.Pad, s.Gap);
            Ui.Size(rows, 260f);
            W.Flex(rows, 0f, 1f);

            var head = W.Row(rows, 6f, 20f);
            W.Flex(W.Eyebrow(head, s.FontSmall, "Prestige").Rect);
            _readyCount = W.Text(head, s.FontSmall - 1f, KTheme.Muted,
                align: TextAlignmentOptions.MidlineRight);

            var list = new KScroll(rows, 2f);
            // The factory hands each PrestigeRow this page, so a row can reach the page it belongs
            // to.
            _rows = new KRows<PrestigeRow>(list.Content,
                p => new PrestigeRow(p, s, this), r => r.Rect);
            // The empty message shares the scroll content with the rows, and Draw moves it to the
            // end each time.
            _empty = W.Text(list.Content, s.FontSmall, KTheme.Dim, "", FontStyles.Italic,
                TextAlignmentOptions.MidlineLeft);
            _empty.Wrap = true;

            // One scroller for everything on the right.
            var side = new KScroll(Root, s.Gap);
            var rightRoot = side.Content;

            // Card: identity on the left, current stats large on the right.
            _card = W.Panel(rightRoot, s.Pad + 4f, s.Gap + 2f);
            var topRow = W.Row(_card, 14f, 56f);
            _heroIcon = Ui.Icon(topRow, null, 50f);
            var heroText = W.Flex(W.Column(topRow, 5f));
            _heroName = W.Text(heroText, s.FontTitle + 3f, KTheme.Bone, null, FontStyles.UpperCase);
            _heroName.Tmp.characterSpacing = 4f;
            var badges = W.Row(heroText, 10f);
            _heroTag = W.Tag(badges, s.FontSmall - 1f, out _tagPill);
            _heroKind = W.Text(badges, s.FontSmall, KTheme.Silver);

            // Level / prestige / cost as three fixed columns, so each reads as one
            // fact instead of the three sharing a value line.
            _stepsRow = W.Row(_card, 8f);
            ((HorizontalLayoutGroup)_stepsRow.GetComponent<HorizontalLayoutGroup>())
                .childForceExpandWidth = true;
            // Three cells, filled in this order by DrawCard: level, prestige and cost.
            _levelCell = new StepCell(_stepsRow, s);
            _prestigeCell = new StepCell(_stepsRow, s);
            _costCell = new StepCell(_stepsRow, s);

            // What does the reset actually do, spelled out in words.
            _effectsPanel = W.Panel(_card, 12f, 5f, KTheme.Hex(0x1D292D), KTheme.Hex(0x395966));
            // Builds all four lines up front. DrawCard only hides the ones it does not use.
            for (int i = 0; i < _effects.Length; i++)
            {
                _effects[i] = W.Text(_effectsPanel, s.FontSmall + 1f, KTheme.Bone);
                _effects[i].Wrap = true;
            }

            // The row is sized to the button it holds, so "Prestige" does not sit in a
            // stretched empty panel.
            _actionRow = W.Row(_card, 10f, s.Control + 4f);
            _sentAs = W.Text(_actionRow, s.FontSmall - 1f, KTheme.Muted);
            W.Flex(_sentAs.Rect);
            // Act runs on press. The armed text that DrawAction sets asks for a second click
            // before a prestige goes out.
            _button = new KButton(_actionRow, s.Control + 4f, KButtonStyle.Danger, true, Act);

            // Takes the place of the steps, effects and action rows for a FamNone entry.
            _none = W.Text(_card, s.FontSmall + 1f, KTheme.Silver);
            _none.Wrap = true;

            // Exo form: charge, Immortal blood, the two boss forms, the Taunt switch
            // and the milestone bonuses.
            _exoPanel = W.Panel(rightRoot, s.Pad + 4f, s.Gap);
            var exoHead = W.Row(_exoPanel, 8f, 20f);
            W.Eyebrow(exoHead, s.FontSmall, "Exo form");
            _exoRank = W.Text(exoHead, s.FontSmall, KTheme.Bone);
            W.Spacer(exoHead);

            // Shown instead of _exoBody while there is no Exo rank or no live Exo data.
            _exoGap = W.Text(_exoPanel, s.FontSmall, KTheme.Silver);
            _exoGap.Wrap = true;

            _exoBody = W.Column(_exoPanel, s.Gap);
            var chargeRow = W.Row(_exoBody, 6f, 18f);
            W.Flex(W.Text(chargeRow, s.FontSmall, KTheme.Silver, "Charge").Rect);
            _chargeValue = W.Text(chargeRow, s.FontSmall, KTheme.Bone,
                align: TextAlignmentOptions.MidlineRight);
            _charge = Ui.Bar(_exoBody, KTheme.Rested, 8f);
            _chargeHint = W.Text(_exoBody, s.FontSmall - 1f, KTheme.Muted);
            _chargeHint.Wrap = true;
            _immPanel = W.Panel(_exoBody, 9f, 2f, KTheme.Hex(0x14291F), KTheme.Hex(0x3D7F5B));
            _immText = W.Text(_immPanel, s.FontSmall, KTheme.Hex(0xB8EBC5));
            _immText.Wrap = true;

            // Dracula first: he is the earlier boss.
            var forms = W.Row(_exoBody, s.Gap);
            ((HorizontalLayoutGroup)forms.GetComponent<HorizontalLayoutGroup>()).childForceExpandWidth = true;
            // These keys are looked up in x.Forms, compared with x.Selected and sent as the "form"
            // value. They must match what the server uses.
            _forms[0] = new FormTile(forms, s, "EvolvedVampire", "Evolved Vampire", "Dracula", SelectForm);
            _forms[1] = new FormTile(forms, s, "CorruptedSerpent", "Corrupted Serpent", "Megara", SelectForm);

            // A guide, not a button: it says what Taunt will do with the forms and
            // the choice as they stand.
            _guideWarn = W.Panel(_exoBody, 9f, 2f, KTheme.Hex(0x2C261C), KTheme.Hex(0x886B3F));
            _guideWarnText = W.Text(_guideWarn, s.FontSmall, KTheme.Hex(0xEFD5A6));
            _guideWarnText.Wrap = true;
            _guideOk = W.Panel(_exoBody, 9f, 2f, KTheme.Hex(0x14291F), KTheme.Hex(0x3D7F5B));
            _guideOkText = W.Text(_guideOk, s.FontSmall, KTheme.Hex(0xB8EBC5));
            _guideOkText.Wrap = true;

            // The Taunt switch mirrors the live preference.
            var select = W.Row(_exoBody, 10f, s.Control);
            var taunt = W.Text(select, s.FontSmall, KTheme.Silver,
                "Taunt to transform; Taunt again to return.");
            taunt.Wrap = true;
            W.Flex(taunt.Rect);
            // Bound to the "exoTaunt" preference, the same one DrawExo reads through
            // QualeniaLink.TryGetPref to word its guide.
            _taunt = new PrefSwitch(select, s, "exoTaunt", "Taunt enters Exo form");

            _s = s;

            _msPanel = W.Panel(_exoBody, s.Pad, s.Gap, KTheme.Hex(0x12181A), KTheme.CardEdge);
            W.Eyebrow(_msPanel, s.FontSmall, "Milestone bonuses");
            _msSummary = W.Text(_msPanel, s.FontSmall, KTheme.Bone);
            _msSummary.Wrap = true;
            _msHint = W.Text(_msPanel, s.FontSmall - 1f, KTheme.Muted);
            _msHint.Wrap = true;
            var slotList = W.Column(_msPanel, 4f);
            // Three slots are built, and DrawMilestones shows only the first PickMax of them.
            for (int i = 0; i < _slots.Length; i++)
                _slots[i] = new PickSlot(slotList, s, PickStat);
            // Every change to the query redraws the whole page. Because of the trim, a query of
            // only spaces lists everything.
            new KSearch(_msPanel, "Find a stat…", s.Control, q =>
            {
                _pickQuery = q.Trim();
                Draw();
            }, true);

            _weaponGroup = W.Column(_msPanel, 4f);
            var weaponHead = W.Row(_weaponGroup, 6f, 20f);
            W.Flex(W.Eyebrow(weaponHead, s.FontSmall, "Weapon stats").Rect);
            _weaponCount = W.Text(weaponHead, s.FontSmall - 1f, KTheme.Muted,
                align: TextAlignmentOptions.MidlineRight);
            // Each StatPair holds two cells. Both groups send picks to PickStat, which toggles the
            // stat.
            _weaponRows = new KRows<StatPair>(_weaponGroup,
                p => new StatPair(p, s, PickStat), r => r.Rect);

            _bloodGroup = W.Column(_msPanel, 4f);
            var bloodHead = W.Row(_bloodGroup, 6f, 20f);
            W.Flex(W.Eyebrow(bloodHead, s.FontSmall, "Blood stats").Rect);
            _bloodCount = W.Text(bloodHead, s.FontSmall - 1f, KTheme.Muted,
                align: TextAlignmentOptions.MidlineRight);
            _bloodRows = new KRows<StatPair>(_bloodGroup,
                p => new StatPair(p, s, PickStat), r => r.Rect);

            _msEmpty = W.Text(_msPanel, s.FontSmall, KTheme.Dim, "No match. Try a shorter name.",
                FontStyles.Italic);

            // A route to the shop where the Exo reward is spent.
            var extra = W.Row(_exoBody, 8f, s.Control);
            W.Text(extra, s.FontSmall, KTheme.Silver,
                "Exo prestige pays in the currency that buys V Blood familiars.");
            var open = new KButton(extra, s.Control, KButtonStyle.Subtle, false, CharacterWindow.OpenEchoes);
            open.Text = "Open the Echoes shop";
            W.Spacer(extra);

            // Shown once the character has taken its first prestige.
            _shroudPanel = W.Panel(rightRoot, s.Pad + 4f, s.Gap);
            W.Eyebrow(_shroudPanel, s.FontSmall, "Shroud of the Forest");
            var shroud = W.Row(_shroudPanel, 10f, s.Control);
            var text = W.Text(shroud, s.FontSmall, KTheme.Silver,
                "Keep Shroud of the Forest without its cloak.");
            text.Wrap = true;
            W.Flex(text.Rect);
            // Bound to the "shroud" preference. The panel holding it appears only as Draw allows.
            _shroud = new PrefSwitch(shroud, s, "shroud", "Permashroud");

            // The section names decide which data changes trigger a redraw. The handler ignores
            // its argument.
            _binding = new Binding(frame, new[] { "char", "config", "tracks" },
                _ => Draw());
            _binding.Enabled = false;
            _famBinding = new Binding(frame, new[] { "fam" }, _ => Draw());
            _famBinding.Enabled = false;
            _exoBinding = new Binding(frame, new[] { "exo", "prefs" }, _ => Draw());
            _exoBinding.Enabled = false;
            // Subscribed for the page's whole lifetime, not just while shown. Draw returns early
            // while Root is inactive, and Dispose unsubscribes.
            CharacterActions.Changed += Draw;
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Root is activated first because Draw does nothing while it is inactive. The bindings and
        /// tick are then switched to match.
        /// </summary>
        public void SetShown(bool shown)
        {
            Root.gameObject.SetActive(shown);
            _binding.Enabled = shown;
            _famBinding.Enabled = shown;
            _exoBinding.Enabled = shown;
            // Reflect the live preference whenever this tab takes over the detail
            // pane, and stop mirroring it once the pane moves on.
            _taunt.Shown = shown;
            _shroud.Shown = shown;

            // The charge refills a little every hour; catch that without redrawing
            // on every tick.
            if (shown) KitHost.Tick += RefreshCharge;
            else KitHost.Tick -= RefreshCharge;
        }

        /// <summary>
        /// Tears down everything the page subscribed to. The tick is removed here too, in case the
        /// page is disposed while shown.
        /// </summary>
        public void Dispose()
        {
            _binding.Dispose();
            _famBinding.Dispose();
            _exoBinding.Dispose();
            _taunt.Shown = false;
            _shroud.Shown = false;
            KitHost.Tick -= RefreshCharge;
            CharacterActions.Changed -= Draw;
        }

        /// <summary>
        /// Reselecting the current key does nothing, so it does not disarm the button. Otherwise
        /// any armed confirmation is cancelled, so a click armed for one entry cannot confirm
        /// another.
        /// </summary>
        internal void Select(string key)
        {
            if (key == _selected) return;
            KButton.DisarmAny();
            _selected = key;
            Draw();
        }

        #region model

        /// <summary>
        /// Takes the next pool slot, growing the pool only when needed. Every field is reset, so
        /// values from the slot's previous occupant cannot leak into a new entry of another kind.
        /// </summary>
        private Entry Next(Kind kind, string key)
        {
            while (_entries.Count <= _n) _entries.Add(new Entry());
            var e = _entries[_n++];
            e.Kind = kind;
            e.Key = key;
            e.Label = e.Type = null;
            e.Level = e.MaxLevel = e.Pr = 0;
            e.MaxPr = null;
            e.Ready = e.NeedXp = e.Held = false;
            e.Icon = null;
            e.Tint = Color.white;
            return e;
        }

        // 0 is the plugin's "no limit", which is the same as no value at all.
        private static int? Limit(int? v) => v > 0 ? v : null;

        /// <summary>
        /// Refills the pool in a fixed order: the General header with experience and optional Exo,
        /// then the weapon tracks, the blood tracks, and the Familiar header with one familiar
        /// entry. Each section has its own visibility rule.
        /// </summary>
        private void Collect()
        {
            _n = 0;
            Services.QualeniaSections.Char ch = WindowData.Char;
            Services.QualeniaSections.Config cfg = WindowData.Config;
            bool onPlugin = !WindowData.OnEclipse;
            // On Eclipse prestige always shows. On the plugin it shows when no config has arrived
            // yet or when the config enables "prestige".
            bool any = !onPlugin || cfg == null || cfg.Feature("prestige");
            // Exo appears if the character reports an Exo value or the plugin config enables it.
            // Either way it needs the level branch below.
            bool exo = (ch != null && ch.Exo != null) || (onPlugin && cfg != null && cfg.Feature("exo"));
            // Without a character level there is no General section at all, neither experience nor
            // Exo.
            if (any && ch?.Level is { } level)
            {
                {
                    Next(Kind.Header, null).Label = "General";
                    var xp = Next(Kind.Xp, "Experience");
                    xp.Label = "Experience";
                    xp.Type = "Experience";
                    xp.Level = level;
                    xp.MaxLevel = cfg?.MaxLevel ?? 0;
                    xp.Pr = ch.Prestige ?? 0;
                    xp.MaxPr = Limit(cfg?.MaxPrestigeXp);
                    xp.Icon = WindowIcons.Glance(WindowIcons.Summary.Prestige);
                    // Example: MaxLevel 90, level 90, prestige 3, limit 10 gives Ready. With no
                    // config MaxLevel is 0, so it is never ready.
                    xp.Ready = xp.MaxLevel > 0 && level >= xp.MaxLevel
                               && (!xp.MaxPr.HasValue || xp.Pr < xp.MaxPr);

                    if (exo)
                    {
                        var ex = Next(Kind.Exo, "Exo");
                        ex.Label = "Exo";
                        ex.Type = "Exo";
                        ex.NeedXp = true;
                        ex.Level = level;
                        // Exo resets the character level, so it shares the experience level cap.
                        ex.MaxLevel = xp.MaxLevel;
                        ex.Pr = ch.Exo ?? 0;
                        ex.MaxPr = Limit(cfg?.MaxExo);
                        ex.Icon = WindowIcons.Glance(WindowIcons.Summary.Level);
                        // On top of the level and Exo limit, Exo also needs the experience
                        // prestige to be at its own limit.
                        ex.Ready = XpAtMax() && ex.MaxLevel > 0 && level >= ex.MaxLevel
                                   && (!ex.MaxPr.HasValue || ex.Pr < ex.MaxPr);
                    }
                }
            }

            if (any)
            {
                CollectTracks(true, "Weapons");
                CollectTracks(false, "Blood legacies");
            }

            // The familiar section shows when the fam data comes from Eclipse, when no config
            // exists, or when the config enables "famPrestige". Otherwise Collect ends here.
            if (!(HudData.OnEclipseFor("fam") || cfg == null || cfg.Feature("famPrestige"))) return;

            Next(Kind.Header, null).Label = "Familiar";
            Services.QualeniaSections.Fam f = HudData.Fam;
            // A missing or unbound familiar, or one without a prestige value, becomes FamNone.
            // DrawCard tells the two cases apart by comparing the label text "Nothing bound", so
            // the two must change together.
            if (f == null || !f.Bound || f.Prestige == null)
            {
                Entry none = Next(Kind.FamNone, "Familiar");
                none.Label = f == null || !f.Bound ? "Nothing bound" : "Not available";
                none.Icon = WindowIcons.Glance(WindowIcons.Summary.Familiar);
                return;
            }

            Entry fam = Next(Kind.Fam, "Familiar");
            fam.Label = string.IsNullOrEmpty(f.Name) ? "Familiar" : f.Name;
            fam.Level = f.Level;
            fam.MaxLevel = cfg?.MaxFamiliar ?? 0;
            fam.Pr = f.Prestige.Value;
            fam.MaxPr = Limit(cfg?.MaxFamiliarPrestige);
            fam.Icon = WindowIcons.Glance(WindowIcons.Summary.Familiar);
            // The prestige limit is checked first, and only under it do the level or the server
            // decide.
            fam.Ready = fam.MaxPr == null || fam.Pr < fam.MaxPr;
            // The server's own answer wins when it sends one.
            if (fam.Ready) fam.Ready = f.PrestigeNow != null
                ? f.PrestigeNow == "item" || f.PrestigeNow == "level"
                : fam.MaxLevel > 0 && !(f.Level < fam.MaxLevel);
        }

        /// Whether the experience track has reached its own ceiling. HP and energy
        /// only unlock at that ceiling, so this gates the Exo row.
        private static bool XpAtMax()
        {
            // With no limit, or no config at all, this returns true. With a limit of 10 and
            // prestige 7 it returns false.
            int? max = Limit(WindowData.Config?.MaxPrestigeXp);
            return max == null || (WindowData.Char?.Prestige ?? 0) >= max;
        }

        /// <summary>
        /// Adds one entry per started track, in the order WindowData.Keys gives. The section header
        /// is written lazily before the first kept track, so a section with no tracks gets no
        /// header.
        /// </summary>
        private void CollectTracks(bool weapon, string title)
        {
            Services.QualeniaSections.Config cfg = WindowData.Config;
            bool wrote = false; // only the section that actually has something in it
            foreach (string key in WindowData.Keys(weapon))
            {
                Services.QualeniaSections.Track t = WindowData.Track(weapon, key);
                if (t == null) continue;
                int pr = t.Prestige ?? 0;
                if (t.Level <= 1 && pr <= 0) continue; // never started, nothing to lose
                if (!wrote) { wrote = true; Next(Kind.Header, null).Label = title; }

                // The prefix keeps weapon and blood keys apart in selection and in PrestigeKey.
                Entry e = Next(weapon ? Kind.Weapon : Kind.Blood, (weapon ? "w:" : "b:") + key);
                e.Label = WindowData.Name(weapon, key);
                e.Type = key + (weapon ? "Expertise" : "Legacy");
                e.Level = t.Level;
                // Weapon and blood each read their own level and prestige caps.
                e.MaxLevel = weapon ? cfg?.MaxWeapon ?? 0 : cfg?.MaxBlood ?? 0;
                e.Pr = pr;
                e.MaxPr = Limit(weapon ? cfg?.MaxPrestigeWeapon : cfg?.MaxPrestigeBlood);
                e.Icon = weapon ? WindowIcons.Weapon(key) : WindowIcons.Glance(WindowIcons.Summary.Blood);
                e.Tint = weapon ? Color.white : WindowIcons.BloodTint(key);
                // Held only feeds the row. It does not change readiness.
                e.Held = key == WindowData.HeldKey(weapon);
                // Same rule as experience: at or above a known level cap and under the prestige
                // limit, if there is one.
                e.Ready = e.MaxLevel > 0 && t.Level >= e.MaxLevel && (e.MaxPr == null || pr < e.MaxPr);
            }
        }

        #endregion

        #region drawing

        /// <summary>
        /// Searches only the valid part of the pool and skips headers. It returns null when the
        /// stored key has dropped out, for example a track or familiar that is gone.
        /// </summary>
        private Entry Selected()
        {
            if (_selected == null) return null;
            for (int i = 0; i < _n; i++)
                if (!_entries[i].IsHeader && _entries[i].Key == _selected) return _entries[i];
            return null;
        }

        /// <summary>
        /// The single redraw path. It returns at once while the page is not active, so events
        /// arriving while it is hidden cost nothing.
        /// </summary>
        private void Draw()
        {
            if (!Root.gameObject.activeInHierarchy) return;
            _fade.alpha = WindowData.Stale ? 0.6f : 1f;

            // Collect runs before the selection lookup, so Selected searches this draw's entries
            // rather than the last ones.
            Collect();

            // Default to the first entry, so the card is filled the moment the page
            // opens.
            Entry sel = Selected();
            if (sel == null)
            {
                for (int i = 0; i < _n && sel == null; i++)
                    if (!_entries[i].IsHeader) sel = _entries[i];
                // Disarms only when the fallback actually changes the selected key.
                if (_selected != sel?.Key) KButton.DisarmAny();
                _selected = sel?.Key;
            }

            int ready = 0;
            for (int i = 0; i < _n; i++)
            {
                Entry e = _entries[i];
                if (e.Ready) ready++;
                // Header rows have a null key, so they are never highlighted.
                _rows.Show(i).Set(e, e.Key != null && e.Key == _selected);
            }

            // Hides rows left over from a longer list in an earlier draw.
            _rows.Trim(_n);
            _readyCount.Set(ready == 0 ? "" : $"{ready} ready");

            bool empty = sel == null;
            _empty.Rect.gameObject.SetActive(empty);
            // Show can add new row objects after the message, so it is moved back to the end each
            // draw.
            _empty.Rect.SetAsLastSibling();
            if (empty)
                _empty.Set(!WindowData.OnEclipse && WindowData.Config != null
                           && !WindowData.Config.Feature("prestige")
                    ? "Prestige is off on this server."
                    : "Waiting for the server's progress.");

            // Each of these hides its own panel when the entry does not apply, so both can be
            // called unconditionally.
            DrawCard(sel);
            DrawExo(sel);
            // Permashroud only exists once the character is underway, and only on
            // the page where the character itself is being reset.
            _shroudPanel.gameObject.SetActive(sel != null && sel.Kind == Kind.Xp && sel.Pr >= 1);
        }

        #region exo

        private void DrawExo(Entry sel)
        {
            // The Exo panel appears only while the Exo entry is selected. The store's Exo data is
            // used only when the "exo" section is live.
            bool show = sel?.Kind == Kind.Exo;
            _exoPanel.gameObject.SetActive(show);
            if (!show) return;
            // Recorded before any early return, so RefreshCharge's 30 s throttle counts from every
            // draw.
            _exoDrawnAt = Time.unscaledTime;

            Services.QualeniaSections.Exo x = QualeniaStore.Live("exo") ? QualeniaStore.Exo : null;
            _exoRank.Set(x != null && x.Rank > 0 ? $"Exo {x.Rank}" : "");
            // A rank of 0 or missing data shows the gap text instead of the body.
            bool open = x != null && x.Rank > 0;
            _exoBody.gameObject.SetActive(open);
            _exoGap.Rect.gameObject.SetActive(!open);
            if (!open)
            {
                // Three cases: data exists but there is no rank yet, Eclipse with no data
                // (pointing to the chat command), and anything else.
                _exoGap.Set(x != null
                    ? "<b>Unlock Exo form first.</b> Take your first Exo prestige; a form also needs a primordial essence, Dracula's or Megara's."
                    : WindowData.OnEclipse
                        ? "Exo details unavailable. Check <b>.prestige get Exo</b> in chat."
                        : "Exo details unavailable.");
                return;
            }

            // The charge comes from wall-clock Unix seconds through x.ChargeAt. Example: Duration
            // 60 and Minimum 15. A charge of 20 reads "full in" the time to 60, 10 reads "ready
            // in" the time to 15, and 60 or more reads "full".
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            double charge = x.ChargeAt(now);
            bool ready = charge >= x.Minimum;
            string state = charge >= x.Duration ? "full"
                : ready ? "full in " + Hms(x.SecondsUntil(x.Duration, now))
                : "ready in " + Hms(x.SecondsUntil(x.Minimum, now));
            _chargeValue.Set($"{charge:0.0} s of {x.Duration:0.0} s · {state}");
            // A zero duration gives an empty bar instead of a division by zero.
            _charge.Set(x.Duration > 0 ? (float)(charge / x.Duration) : 0f);
            _chargeHint.Set($"It refills over a day. You need {x.Minimum:0} s to transform, and the form lasts as long as the charge.");
            DrawImmortal(x);
            DrawMilestones(x);

            // Forms can only be picked over the direct link, while nothing else is
            // pending and the server offers the action.
            bool canPick = CharacterActions.Mode == ActionMode.Act
                           && !CharacterActions.Busy
                           && CharacterActions.Offered("exo.form", false);
            foreach (FormTile t in _forms)
            {
                // A form counts as unlocked only when its key is present and true. The tile's
                // pending state compares FormKey with the pending key.
                bool has = x.Forms.TryGetValue(t.Key, out bool b) && b;
                t.Set(has, x.Selected == t.Key, canPick, CharacterActions.PendingKey == FormKey(t.Key));
            }

            bool any = false;
            string selLabel = null;
            foreach (FormTile t in _forms)
            {
                if (x.Forms.TryGetValue(t.Key, out bool b) && b) any = true;
                if (x.Selected == t.Key) selLabel = t.Label;
            }

            bool taunt = QualeniaLink.TryGetPref("exoTaunt", out bool tc) && tc;
            // The warnings come in order: no unlocked form first, then no selection. With neither
            // problem the green guide is worded by the Taunt preference.
            string stop = !any
                ? "No form unlocked yet. Consume Dracula's or Megara's essence, then select that form here."
                : selLabel == null
                    ? "No form selected. Select an available form before Taunt will transform you."
                    : null;
            _guideWarn.gameObject.SetActive(stop != null);
            _guideOk.gameObject.SetActive(stop == null);
            if (stop != null)
            {
                _guideWarnText.Set(stop);
                return;
            }

            _guideOkText.Set(taunt
                ? $"{selLabel} selected. The Taunt emote transforms you once the charge reaches {x.Minimum:0} s."
                : $"{selLabel} selected. Turn on Taunt enters Exo form below to use the emote.");
        }

        /// <summary>
        /// A null Immortal hides the panel. Otherwise there are three states with matching colours:
        /// granted; "soon" when not granted and ImmortalAt is above the current rank (rank 20,
        /// ImmortalAt 50); and not offered, which includes an ImmortalAt of 0.
        /// </summary>
        private void DrawImmortal(Services.QualeniaSections.Exo x)
        {
            bool say = x.Immortal.HasValue;
            _immPanel.gameObject.SetActive(say);
            if (!say) return;

            bool yes = x.Immortal.Value;
            bool soon = !yes && x.ImmortalAt > x.Rank;
            _immPanel.GetComponent<Image>().color = yes ? KTheme.Hex(0x14291F)
                                                   : soon ? KTheme.Hex(0x2C261C) : KTheme.Hex(0x1B2326);
            _immText.Color = yes ? KTheme.Hex(0xB8EBC5)
                                 : soon ? KTheme.Hex(0xEFD5A6) : KTheme.Silver;
            _immText.Set(yes
                ? "<b>Immortal blood</b> · granted" + (x.ImmortalAt > 0 ? $" from Exo {x.ImmortalAt}" : "")
                  + " · while transformed; your own blood returns when the form ends."
                : soon
                    ? $"<b>Immortal blood at Exo {x.ImmortalAt}</b> · you are Exo {x.Rank}; until then the form runs on your own blood."
                    : "No Immortal blood in form on this server.");
        }

        #endregion

        #region milestone bonuses

        private void DrawMilestones(Services.QualeniaSections.Exo x)
        {
            bool show = x.MilestonesOn;
            _msPanel.gameObject.SetActive(show);
            if (!show) return;

            // Example: Step 10 and 2 milestones give a next milestone at Exo 30. The hint is
            // dropped once that passes MaxExo, or 100 when the config does not give one.
            int nextAt = (x.Milestones + 1) * x.Step;
            string next = nextAt <= (WindowData.Config?.MaxExo ?? 100)
                ? $" Next milestone at Exo {nextAt}." : "";
            // A GearStep of 0 or less hides the gear text. Gear 1 with GearStep 25 reads "+1" and
            // "next at Exo 50".
            string gear = x.GearStep <= 0 ? "" :
                $" Gear levels: <b>+{x.Gear}</b>"
                + ((x.Gear + 1) * x.GearStep <= (WindowData.Config?.MaxExo ?? 100)
                    ? $", next at Exo {(x.Gear + 1) * x.GearStep}" : "")
                + ".";
            _msSummary.Set($"<b>{x.Milestones}</b> milestone{(x.Milestones == 1 ? "" : "s")}"
                           + $" (one every {x.Step} Exo prestiges).{next}{gear}");
            _msHint.Set($"Pick {x.PickMax} stats. Each milestone adds a slice of the stat's cap, "
                        + $"on top of every limit. Picks can be changed any time.");

            ActionMode mode = CharacterActions.Mode;
            // Unlike form choice, picks also work over chat, because PickStat sends a chat command
            // as well.
            bool go = (mode == ActionMode.Act || mode == ActionMode.Chat)
                      && !CharacterActions.Busy && CharacterActions.Offered("exo.stat", true);
            for (int i = 0; i < _slots.Length; i++)
            {
                // Slots past PickMax are hidden. Filled slots show the bonus now and after the
                // next milestone, and the rest show as empty.
                bool on = i < x.PickMax;
                _slots[i].Visible = on;
                if (!on) continue;
                if (i < x.Picks.Count)
                {
                    string key = x.Picks[i];
                    bool weapon = IsWeaponStat(key);
                    Services.QualeniaSections.StatDef def = WindowData.Config?.Stat(weapon, key);
                    _slots[i].Set(key, weapon ? "Weapon" : "Blood", StatLabel(key),
                        Bonus(x, def, x.Milestones), Bonus(x, def, x.Milestones + 1),
                        nextAt, go, CharacterActions.PendingKey == PickKey(key));
                }
                else _slots[i].SetEmpty();
            }

            // Once every slot is used, the Pick buttons are hidden. Changing a pick then starts
            // from the slots.
            bool full = x.Picks.Count >= x.PickMax;
            int weapons = DrawGroup(_weaponRows, _weaponGroup, _weaponCount, x, true, go, full);
            int blood = DrawGroup(_bloodRows, _bloodGroup, _bloodCount, x, false, go, full);
            // The no-match line shows when both groups come out empty, whether because of the
            // query or because x.Stats is empty.
            _msEmpty.Rect.gameObject.SetActive(weapons + blood == 0);
        }

        /// <summary>
        /// Filters x.Stats to one group and then by a case-insensitive match of the query in the
        /// stat's label. It lays the matches out two to a row and returns how many matched.
        /// Example: 5 keys give 3 rows, and the last row's right cell is hidden.
        /// </summary>
        private int DrawGroup(KRows<StatPair> rows, RectTransform group, KText count,
            Services.QualeniaSections.Exo x, bool weapon, bool go, bool full)
        {
            var keys = new List<string>();
            foreach (string key in x.Stats)
            {
                if (IsWeaponStat(key) != weapon) continue;
                if (_pickQuery.Length > 0 && StatLabel(key).IndexOf(_pickQuery,
                    StringComparison.OrdinalIgnoreCase) < 0) continue;
                keys.Add(key);
            }
            group.gameObject.SetActive(keys.Count > 0);
            count.Set($"{keys.Count}");
            int pairs = (keys.Count + 1) / 2; // two to the row, left to right

            for (int p = 0; p < pairs; p++)
            {
                StatPair row = rows.Show(p);
                // Each cell says whether it is chosen, how to pick, and what it adds.
                DrawPickCell(row.Left, keys[2 * p], x, weapon, go, full);
                if (2 * p + 1 < keys.Count)
                {
                    row.Right.Visible = true;
                    DrawPickCell(row.Right, keys[2 * p + 1], x, weapon, go, full);
                }
                else row.Right.Visible = false;
            }
            rows.Trim(pairs);
            return keys.Count;
        }

        /// <summary>
        /// A chosen stat shows its current bonus, labelled "now". Any other stat shows what a
        /// single milestone would add.
        /// </summary>
        private void DrawPickCell(StatCell cell, string key,
            Services.QualeniaSections.Exo x, bool weapon, bool go, bool full)
        {
            bool chosen = x.Picks.Contains(key);
            Services.QualeniaSections.StatDef def = WindowData.Config?.Stat(weapon, key);
            cell.Set(key, WindowIcons.Stat(weapon, key), StatLabel(key), chosen,
                chosen ? Bonus(x, def, x.Milestones) : Bonus(x, def, 1),
                chosen ? "now" : "per milestone", "", false);
            cell.Choose.Visible = !chosen && !full;
            cell.Choose.Interactable = go;
            // The ellipsis marks the stat whose pick request is still pending.
            cell.Choose.Text = CharacterActions.PendingKey == PickKey(key) ? "…" : "Pick";
        }

        /// <summary>
        /// The bonus is Cap × Scale × Step / 100 × milestones. Example: Cap 20, Scale 0.5, Step 10
        /// and 2 milestones give 2, formatted as a percentage unless the stat names a format. A
        /// missing stat or a cap of 0 or less reads "unavailable".
        /// </summary>
        private static string Bonus(Services.QualeniaSections.Exo x, Services.QualeniaSections.StatDef d, int milestones)
        {
            if (d == null || d.Cap <= 0) return "unavailable";
            double extra = d.Cap * x.Scale * x.Step / 100d * milestones;
            return "+" + HudData.Format(extra, d.Format ?? "pct");
        }

        /// Whether a key appears in the weapon list the server sent. The list is the
        /// authority; anything else is a blood stat.
        private static bool IsWeaponStat(string key)
        {
            foreach (Services.QualeniaSections.StatDef d in WindowData.Stats(true))
                if (d.Key == key) return true;
            return false;
        }

        /// <summary>
        /// The server's name is preferred, weapon list first and then blood. A key found in neither
        /// falls back to WindowData.Spaced.
        /// </summary>
        private static string StatLabel(string key)
        {
            foreach (Services.QualeniaSections.StatDef d in WindowData.Stats(true))
                if (d.Key == key) return d.Name ?? WindowData.Spaced(key);
            foreach (Services.QualeniaSections.StatDef d in WindowData.Stats(false))
                if (d.Key == key) return d.Name ?? WindowData.Spaced(key);
            return WindowData.Spaced(key);
        }

        /// <summary>
        /// Used both to send the request and to recognise it as pending in the slots and cells.
        /// </summary>
        private static string PickKey(string stat) => "exostat:" + stat;

        /// <summary>
        /// Toggles the stat: unpick if it is already picked, otherwise pick. The chat fallback
        /// carries the same op. Nothing is sent when the store holds no Exo data. The redraw shows
        /// the pending state right away.
        /// </summary>
        private void PickStat(string stat)
        {
            Services.QualeniaSections.Exo x = QualeniaStore.Exo;
            if (x == null) return;
            string op = x.Picks.Contains(stat) ? "unpick" : "pick";
            CharacterActions.Send(PickKey(stat), "exo.stat",
                new Dictionary<string, object> { ["op"] = op, ["stat"] = stat },
                ".qualenia exostat " + op + " " + stat, (op == "pick" ? "Picking" : "Unpicking") + " " + StatLabel(stat));
            Draw();
        }

        #endregion

        /// Redraws the Exo panel at most every 30 seconds while it is up: the charge
        /// moves on its own clock.
        private void RefreshCharge()
        {
            if (Time.unscaledTime - _exoDrawnAt < 30f
                || !_exoPanel.gameObject.activeInHierarchy) return;
            // Redraws only the Exo panel for the current selection, leaving the list and card
            // untouched.
            DrawExo(Selected());
        }

        /// Minutes and seconds under an hour, hours and minutes from there on.
        private static string Hms(double seconds)
        {
            // Example: 3725 s gives "1h 2m", and 125 s gives "2m 5s". Seconds are rounded before
            // splitting.
            int s = (int)Math.Round(seconds), h = s / 3600, m = s % 3600 / 60;
            return h <= 0 ? $"{m}m {s % 60}s" : $"{h}h {m}m";
        }

        private static string FormKey(string form) => "exoform:" + form;

        /// <summary>
        /// Passes no chat command, which is why canPick requires the direct link.
        /// </summary>
        private void SelectForm(string form)
        {
            CharacterActions.Send(FormKey(form), "exo.form", new Dictionary<string, object> { ["form"] = form },
                null, "Choosing the Exo form");
            Draw();
        }

        /// <summary>
        /// Fills the card for one entry. FamNone shows only the explanation text. Every other kind
        /// gets the three step cells, the effect lines and the action button.
        /// </summary>
        private void DrawCard(Entry e)
        {
            _card.gameObject.SetActive(e != null);
            if (e == null) return;
            Services.QualeniaSections.Config cfg = WindowData.Config;
            // Here "fam" means FamNone only. A bound familiar (Kind.Fam) takes the full card.
            bool fam = e.Kind == Kind.FamNone;

            _heroIcon.Sprite = e.Icon;
            _heroIcon.Color = e.Tint;
            _heroName.Set(fam ? "Familiar prestige" : e.Label + " prestige");

            _none.Rect.gameObject.SetActive(fam);
            _stepsRow.gameObject.SetActive(!fam);
            _effectsPanel.gameObject.SetActive(!fam);
            _actionRow.gameObject.SetActive(!fam);
            _tagPill.gameObject.SetActive(!fam);
            if (fam)
            {
                _heroKind.Set("your bound familiar");
                // Tells the two FamNone cases apart by the label text Collect set.
                _none.Set(e.Label == "Nothing bound"
                    ? "Bind a familiar on the Familiars page to prestige it."
                    : "Familiar prestige is not available on this server.");
                return;
            }

            _heroTag.Set(e.Ready ? "Ready" : "Not yet");
            _heroKind.Set(e.Kind == Kind.Fam ? "your bound familiar"
                : e.Kind == Kind.Xp || e.Kind == Kind.Exo ? "your character"
                : e.Kind == Kind.Blood ? "blood legacy" : "weapon expertise");

            Services.QualeniaSections.Fam f = e.Kind == Kind.Fam ? HudData.Fam : null;
            // atMax and prOk colour the level and prestige cells, and prOk also feeds DrawAction's
            // reason text.
            bool atMax = e.MaxLevel > 0 && e.Level >= e.MaxLevel;
            bool prOk = !e.MaxPr.HasValue || e.Pr < e.MaxPr.Value;

            // What it costs, and what having reached max actually buys.
            string cost = "Free";
            // Counts the filled effect texts. The warning line goes at index fx.
            int fx = 0;
            int nextPr = e.Pr + 1;
            string warn, after;
            switch (e.Kind)
            {
                case Kind.Fam:
                {
                    bool item = f?.PrestigeNow == "item";
                    // The quantity is printed invariantly with a trailing space, or left empty
                    // when the config gives none. With 1000 and 250 carried this reads "1,000
                    // Schematics (you carry 250)".
                    string n = cfg?.FamiliarPrestige?.Quantity is { } q
                        ? q.ToString("N0", CultureInfo.InvariantCulture) + " " : "";
                    cost = item ? n + $"Schematics{(f?.Schematics is { } sch ? $" (you carry {sch:N0})" : "")}"
                                : e.MaxLevel > 0 ? $"Free at level {e.MaxLevel}" : "Free at max level";
                    _effectText[fx++] = f?.StepPp is { } pp && f.StepSp is { } sp
                        ? $"Adds {pp:0.#} Physical Power and {sp:0.#} Spell Power (10% of its base power). Health unchanged."
                        : "Adds 10% of its base Physical and Spell Power. Health unchanged.";
                    warn = item ? "Spends the schematics first; it keeps its level." : "Its level resets to 1.";
                    after = item ? $"Reach prestige {nextPr} · spends {n}Schematics, keeps its level"
                                 : $"Reach prestige {nextPr} · its level starts over";
                    break;
                }
                case Kind.Xp:
                    _effectText[fx++] = "Unlocks class Shift spells through prestige 5.";
                    _effectText[fx++] = "Improves weapon and blood progression rates.";
                    _effectText[fx++] = "The first one also grants the Shroud of the Forest effect.";
                    warn = "Your character level starts over. Your prestige only goes up.";
                    after = $"Reach prestige {nextPr} · character level starts over";
                    break;
                case Kind.Exo:
                    _effectText[fx++] = "Unlocks Exo form: a timed boss transformation (Dracula's Evolved Vampire, or Megara's Corrupted Serpent once you have consumed her essence), toggled with the Taunt emote.";
                    _effectText[fx++] = "Each Exo prestige lengthens the form: 15 s at Exo 1, up to 3 minutes at Exo 100. Its charge refills once a day.";
                    _effectText[fx++] = "Awards 500 Primal Stygian Shards (the currency that buys V Blood familiars).";
                    warn = "Your character level starts over. Your Exo prestige only goes up.";
                    after = $"Reach Exo {nextPr} · character level starts over";
                    break;
                default: // track
                {
                    bool blood = e.Kind == Kind.Blood;
                    string what = blood ? "legacy" : "weapon";
                    // A config multiplier of 0.1 reads 10%. A missing or non-positive multiplier
                    // also reads 10.
                    double m = cfg != null && cfg.PrestigeMultiplier > 0 ? cfg.PrestigeMultiplier * 100d : 10d;
                    _effectText[fx++] = $"Raises this {what}'s bonus-stat potential by {m:0.#}%.";
                    warn = $"Only this {what}'s level starts over, and its later levels get progressively slower. Its prestige only goes up.";
                    after = $"Reach prestige {nextPr} · {e.Label} {(blood ? "legacy" : "level")} starts over";
                    break;
                }
            }

            // Shows "unavailable" in place of a level cap of 0.
            _levelCell.Set($"{e.Level} / {(e.MaxLevel > 0 ? e.MaxLevel.ToString(CultureInfo.InvariantCulture) : "unavailable")}",
                e.Kind == Kind.Fam ? "level (or schematics)" : "level needed", atMax);
            _prestigeCell.Set(e.MaxPr != null ? $"{e.Pr} of {e.MaxPr.Value}" : e.Pr.ToString(CultureInfo.InvariantCulture),
                e.MaxPr != null ? "prestige" : $"prestige · limit <i><color={W.Hex(KTheme.Dim)}>{"unavailable"}</color></i>", prOk);
            // The cost cell is always marked as met.
            _costCell.Set(cost, "cost", true);

            // Lines before fx show effect texts, line fx shows the warning, and later lines are
            // hidden. Example: a track gives fx 1, so there is one effect, one warning and two
            // hidden lines. Xp and Exo give fx 3 and fill all four.
            for (int i = 0; i < _effects.Length; i++)
            {
                bool on = i <= fx;
                _effects[i].Rect.gameObject.SetActive(on);
                if (!on) continue;
                bool warning = i == fx;
                _effects[i].Set("•  " + (warning ? warn : _effectText[i]));
                _effects[i].Color = warning ? KTheme.Warn : KTheme.Bone;
            }

            DrawAction(e, after, prOk);
        }

        /// <summary>
        /// Here "fam" means Kind.Fam. The button is hidden unless the server offers the matching
        /// action. In chat mode the command that will be sent is shown beside it.
        /// </summary>
        private void DrawAction(Entry e, string label, bool prOk)
        {
            bool fam = e.Kind == Kind.Fam;
            bool offered = CharacterActions.Offered(fam ? "fam.prestige" : "prestige", true);
            ActionMode mode = CharacterActions.Mode;
            _sentAs.Set(mode == ActionMode.Chat ? "Sent as chat: " + ChatCommand(e) : "");
            _button.Visible = offered;
            if (!offered) return;

            // When not ready, the reason follows this order: Exo's missing experience prestige
            // first, then the prestige limit, then the level, with familiars also offered the
            // Schematics route.
            string why = !e.Ready
                ? e.NeedXp && !XpAtMax()
                    ? $"Needs experience prestige {WindowData.Config?.MaxPrestigeXp} first (you have {WindowData.Char?.Prestige ?? 0})."
                    : !prOk ? "At the prestige limit."
                    : fam ? $"Reach level {e.MaxLevel} or carry the Schematics first."
                    : $"Reach level {e.MaxLevel} first."
                : null;
            // Text priority: paused first, then this entry's pending request, then the action
            // label or the reason.
            _button.Text = mode == ActionMode.Paused ? "Prestige · paused while reconnecting"
                : CharacterActions.PendingKey == PrestigeKey(e) ? "Prestiging…"
                : e.Ready ? label : why;
            _button.ArmedText = "Click again to prestige · cannot be undone";
            _button.Interactable = e.Ready && (mode == ActionMode.Act || mode == ActionMode.Chat)
                                   && !CharacterActions.Busy;
        }

        /// <summary>
        /// Derived from the entry key, so the pending marker follows the same entry across redraws.
        /// </summary>
        private static string PrestigeKey(Entry e) => "prestige:" + e.Key;

        /// <summary>
        /// Example: the experience entry sends ".prestige me Experience".
        /// </summary>
        private static string ChatCommand(Entry e) =>
            e.Kind == Kind.Fam ? ".fam pr" : ".prestige me " + e.Type;

        /// <summary>
        /// Reads the selection and Ready again at click time, so a button left over from an older
        /// draw sends nothing when the entry is no longer ready. The familiar request carries no
        /// arguments.
        /// </summary>
        private void Act()
        {
            Entry e = Selected();
            if (e == null || !e.Ready) return;
            if (e.Kind == Kind.Fam)
                CharacterActions.Send(PrestigeKey(e), "fam.prestige",
                    new Dictionary<string, object>(), ".fam pr", "Prestiging " + e.Label);
            else
                CharacterActions.Send(PrestigeKey(e), "prestige",
                    new Dictionary<string, object> { ["type"] = e.Type }, ChatCommand(e), "Prestiging " + e.Label);
            Draw();
        }

        #endregion
    }
}

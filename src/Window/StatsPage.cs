/*
 * Shows the server-reported character stats as a foldable table of categories, groups and stat
 * rows, and splits each stat's total into a base-and-gear part and a Bloodcraft bonus. StatInfo
 * maps a stat key to its label, group, sort order and number format, and builds a label from the
 * key when the stat isn't in its table. While the page is shown it listens to
 * QualeniaStore.Changed, QualeniaLink.ActOutcome and KitHost.Tick. Pulls go through
 * QualeniaLink.Pull on the "stats" section, and redraws read QualeniaStore.Stats. Draw sorts rows
 * into a category-to-group tree and fills one reusable Line from KRows for each category, group
 * and stat. Folded categories and groups live in a static set that is saved as a comma list in the
 * plugin config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using PrivaFen.Config;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PrivaFen.Window
{
    // Stats: the server-reported values with the Bloodcraft bonus split out, under Offense/Defense/Sustain/Utility categories
    // and their groups. Stats this table doesn't know still get a row, labelled from their key.
    internal sealed class StatsPage : IWindowPage
    {
        /// <summary>
        /// Section name used both to pull from QualeniaLink and to recognise this page's store
        /// changes in OnStore.
        /// </summary>
        private const string Section = "stats";

        // A stat's display rules and place in the sheet: how to label it, which category and group it sits under, where it
        // sits within the group, and how its value reads (percent, whole number).
        internal readonly struct StatInfo
        {
            /// <summary>
            /// Category indices into CategoryNames and CategoryNotes; Draw's SortedDictionary
            /// orders categories by them, so Offense comes first and Other last.
            /// </summary>
            private const int Offense = 0, Defense = 1, Sustain = 2, Utility = 3, Other = 4;
            /// <summary>
            /// Group indices; each must equal its entry's position in Groups, because the
            /// constructor reads Groups[sub].Category and Draw reads Groups[sub] for the name and
            /// tint.
            /// </summary>
            private const int Phys = 0, Spell = 1, Speed = 2, Minion = 3, DmgVs = 4, Health = 5, Elem = 6, ResVs = 7,
                Leech = 8, Regen = 9, BloodG = 10, Move = 11, Cd = 12, Free = 13, Res = 14, OtherG = 15;

            /// <summary>
            /// Parallel to CategoryNotes, both indexed by category number; the name also serves as
            /// the fold key for a whole category.
            /// </summary>
            internal static readonly string[] CategoryNames = { "Offense", "Defense", "Sustain", "Utility", "Other" };
            internal static readonly string[] CategoryNotes = { "Power, crits and damage", "Health, mitigation and resistances", "Leech, regeneration and blood", "Movement, cooldowns and resources", "Stats PrivaFen doesn't know yet" };

            /// <summary>
            /// Indexed by group number; each group's Category field ties it to one category, so a
            /// stat's category follows from its group alone.
            /// </summary>
            internal static readonly (string Name, int Category, Color Color)[] Groups =
            {
                ("Physical", Offense, KTheme.Ember), ("Spell", Offense, KTheme.Rested), ("Attack speed", Offense, KTheme.Xp),
                ("Minions & siege", Offense, KTheme.Familiar), ("Damage vs creatures", Offense, KTheme.QuestKind),
                ("Health & mitigation", Defense, KTheme.Weapon), ("Elemental resistances", Defense, KTheme.Warn), ("Resistance vs creatures", Defense, KTheme.QuestKind),
                ("Life leech", Sustain, KTheme.BloodBar), ("Regeneration", Sustain, KTheme.Good), ("Blood", Sustain, KTheme.Ember),
                ("Movement", Utility, KTheme.Familiar), ("Cooldowns", Utility, KTheme.StatLabel), ("Free casts", Utility, KTheme.Rested), ("Resources", Utility, KTheme.QuestKind),
                ("Other", Other, KTheme.Iron),
            };

            /// <summary>
            /// Each entry gives a key, label, group and format flags; an entry's position in this
            /// array becomes its Order, so rows within a group list in this sequence. If both flags
            /// were set, Percent would win in Format.
            /// </summary>
            private static readonly (string Key, string Label, int Sub, bool Percent, bool Int)[] Known =
            {
                ("PhysicalPower", "Physical Power", Phys, false, false), ("BonusPhysicalPower", "Bonus Physical Power", Phys, true, false), ("PhysicalCriticalStrikeChance", "Physical Crit Chance", Phys, true, false), ("PhysicalCriticalStrikeDamage", "Physical Crit Damage", Phys, true, false), ("WeaponSkillPower", "Weapon Skill Power", Phys, true, false),
                ("SpellPower", "Spell Power", Spell, false, false), ("BonusSpellPower", "Bonus Spell Power", Spell, true, false), ("SpellCriticalStrikeChance", "Spell Crit Chance", Spell, true, false), ("SpellCriticalStrikeDamage", "Spell Crit Damage", Spell, true, false),
                ("PrimaryAttackSpeed", "Primary Attack Speed", Speed, true, false), ("AbilityAttackSpeed", "Ability Attack Speed", Speed, true, false),
                ("MinionDamage", "Minion Damage", Minion, true, false), ("SiegePower", "Siege Power", Minion, false, false),
                ("MaxHealth", "Max Health", Health, false, true), ("BonusMaxHealth", "Bonus Max Health", Health, true, false), ("DamageReduction", "Damage Reduction", Health, true, false), ("PhysicalResistance", "Physical Resistance", Health, true, false), ("SpellResistance", "Spell Resistance", Health, true, false), ("HealingReceived", "Healing Received", Health, true, false), ("CorruptionDamageReduction", "Corruption Damage Reduction", Health, true, false), ("IncreasedShieldEfficiency", "Shield Efficiency", Health, true, false), ("PvPResilience", "PvP Resilience", Health, false, true), ("CCReduction", "CC Reduction", Health, false, true), ("DemountProtection", "Demount Protection", Health, true, false),
                ("SunResistance", "Sun Resistance", Elem, false, true), ("FireResistance", "Fire Resistance", Elem, false, true), ("HolyResistance", "Holy Resistance", Elem, false, true), ("SilverResistance", "Silver Resistance", Elem, false, true), ("SilverCoinResistance", "Silver Coin Resistance", Elem, false, true), ("GarlicResistance", "Garlic Resistance", Elem, false, true),
                ("PrimaryLifeLeech", "Primary Life Leech", Leech, true, false), ("PhysicalLifeLeech", "Physical Life Leech", Leech, true, false), ("SpellLifeLeech", "Spell Life Leech", Leech, true, false),
                ("PassiveHealthRegen", "Passive Health Regen", Regen, true, false), ("HealthRecovery", "Health Recovery", Regen, true, false),
                ("ReducedBloodDrain", "Reduced Blood Drain", BloodG, true, false), ("BloodDrainMultiplier", "Blood Drain Multiplier", BloodG, true, false), ("BloodEfficiency", "Blood Efficiency", BloodG, true, false),
                ("MovementSpeed", "Movement Speed", Move, false, false), ("BonusMovementSpeed", "Bonus Movement Speed", Move, true, false), ("BonusShapeshiftMovementSpeed", "Shapeshift Movement Speed", Move, true, false), ("BonusMountMovementSpeed", "Mount Movement Speed", Move, true, false),
                ("SpellCooldownRecoveryRate", "Spell Cooldown Recovery", Cd, true, false), ("WeaponCooldownRecoveryRate", "Weapon Cooldown Recovery", Cd, true, false), ("UltimateCooldownRecoveryRate", "Ultimate Cooldown Recovery", Cd, true, false), ("FeedCooldownRecoveryRate", "Feed Cooldown Recovery", Cd, true, false), ("CooldownRecoveryRate", "Cooldown Recovery", Cd, true, false), ("TravelCooldownRecoveryRate", "Travel Cooldown Recovery", Cd, true, false), ("UltimateEfficiency", "Ultimate Efficiency", Cd, true, false),
                ("SpellFreeCast", "Spell Free Cast", Free, true, false), ("WeaponFreeCast", "Weapon Free Cast", Free, true, false),
                ("ResourceYield", "Resource Yield", Res, true, false), ("ResourcePower", "Resource Power", Res, false, false), ("ReducedResourceDurabilityLoss", "Reduced Durability Loss", Res, true, false),
            };

            /// <summary>
            /// Built once when StatInfo is first used, with ordinal matching, so keys are
            /// case-sensitive; a duplicate key would keep its last entry and that entry's index.
            /// </summary>
            private static readonly Dictionary<string, StatInfo> _byKey = Build();
            /// <summary>
            /// Matches the empty spot between a lowercase and an uppercase letter, where Of inserts
            /// a space.
            /// </summary>
            private static readonly Regex _camel = new Regex("(?<=[a-z])(?=[A-Z])");

            /// <summary>
            /// Label fills the Stat column, Category and Sub choose the headers the row sits under,
            /// and Order sorts rows within a group.
            /// </summary>
            internal readonly string Label;
            internal readonly int Category;
            internal readonly int Sub;
            internal readonly int Order;

            private static Dictionary<string, StatInfo> Build()
            {
                Dictionary<string, StatInfo> map = new Dictionary<string, StatInfo>(StringComparer.Ordinal);

                for (int i = 0; i < Known.Length; i++)
                {
                    (string Key, string Label, int Sub, bool Percent, bool Int) k = Known[i];
                    // Order is the index i, so PhysicalPower gets 0 and BonusPhysicalPower gets 1,
                    // and Draw's sort keeps the table's sequence.
                    map[k.Key] = new StatInfo(k.Label, k.Sub, i, k.Percent, k.Int);
                }

                return map;
            }

            // Stats the table doesn't name still get a row, labelled from their key.
            internal static StatInfo Of(string key)
            {
                // The per-ability DamageVs* / ResistVs* families aren't in the table; they file under their own groups
                // as percentages, the rest under "Other".
                StatInfo info;
                // Known keys return their prebuilt entry unchanged.
                if (_byKey.TryGetValue(key, out info))
                {
                    return info;
                }

                // Example: "DamageVsUndead" becomes "Damage Vs Undead" and then "Damage vs
                // Undead"; a key with no lowercase-to-uppercase step keeps its form.
                string label = _camel.Replace(key, " ").Replace(" Vs ", " vs ");
                int group = key.StartsWith("DamageVs", StringComparison.Ordinal) ? DmgVs
                    : key.StartsWith("ResistVs", StringComparison.Ordinal) ? ResVs : OtherG;
                bool percent = group != OtherG;
                // Unknown stats sort after every known one, whose orders stay below the table
                // length, by 1000 plus their first character's code, so "DamageVsUndead" gets 1068
                // and an empty key gets 1000. They are never formatted as whole numbers.
                return new StatInfo(label, group, 1000 + (key.Length > 0 ? key[0] : 0), percent, false);
            }

            private readonly bool _percent, _int;

            /// <summary>
            /// Category is always taken from the group, so a sub outside the Groups range would
            /// throw an index exception here.
            /// </summary>
            private StatInfo(string label, int sub, int order, bool percent, bool isInt)
            {
                Label = label;
                Sub = sub;
                Category = Groups[sub].Category;
                Order = order;
                _percent = percent;
                _int = isInt;
            }

            /// <summary>
            /// Formats one cell's value; with sign set, zero and positive values get a leading
            /// plus, while negative values carry the minus that ToString gives them.
            /// </summary>
            internal string Format(double v, bool sign)
            {
                string body;

                if (_percent)
                {
                    // Percent stats arrive as fractions: 0.1234 reads "12.3%" and 0.05 reads "5%".
                    body = (v * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%";
                }
                else if (_int)
                {
                    // Rounded and grouped with invariant commas: 1234.6 reads "1,235".
                    body = Math.Round(v).ToString("N0", CultureInfo.InvariantCulture);
                }
                else
                {
                    // Large plain values drop their decimals (150.4 reads "150"), while small ones
                    // keep up to two (3.456 reads "3.46").
                    body = v.ToString(Math.Abs(v) >= 100 ? "N0" : "0.##", CultureInfo.InvariantCulture);
                }

                return sign && v >= 0 ? "+" + body : body;
            }
        }

        /// <summary>
        /// Fold keys of shut categories ("Offense") and groups ("Offense/Spell"); the set is
        /// static, so every StatsPage shares one fold state, loaded and saved through _folded.
        /// </summary>
        private static readonly HashSet<string> Fold = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Config entry bound once by LoadFolded; while it is null, SaveFolded stores nothing.
        /// </summary>
        private static ConfigEntry<string> _folded;
        private readonly KScale _s;
        private readonly Frame _frame;
        private readonly KText _updated;
        private readonly KText _emptyTitle;
        private readonly KText _emptyText;
        private readonly KButton _refresh;
        private readonly KCheckbox _onlyValues;
        private readonly RectTransform _empty;
        private readonly RectTransform _table;
        private readonly KRows<Line> _rows;
        private bool _shown;
        /// <summary>
        /// True while Tick is subscribed to KitHost.Tick, so adding and removing the handler stay
        /// paired.
        /// </summary>
        private bool _ticking;
        /// <summary>
        /// Unix second of the last age-label refresh, so Tick updates that label at most once per
        /// second.
        /// </summary>
        private long _second;
        /// <summary>
        /// Weapon key recorded at the last successful pull; OnStore compares it with the current
        /// key to spot a swap.
        /// </summary>
        private string _weaponKey;

        public RectTransform Root { get; }

        /// <summary>
        /// Subscribes to frame visibility and loads the fold state first, then builds a top bar, an
        /// empty-state panel, the table and a footer note; the page stays hidden until
        /// SetShown(true).
        /// </summary>
        internal StatsPage(Transform host, Frame frame, KScale s)
        {
            _s = s;
            _frame = frame;
            frame.VisibilityChanged += OnFrameVisible;
            LoadFolded();
            Root = Ui.Column(host, s.Gap, true);
            RectTransform top = W.Row(Root, 10f, s.Control, 0f);
            _updated = W.Text(top, s.FontSmall + 1f, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Left);
            // Refresh only calls Fetch and doesn't redraw; redraws come from OnStore, visibility
            // events or fold and filter changes.
            _refresh = new KButton(top, s.Control - 4f, KButtonStyle.Secondary, false, delegate () { Fetch(); }) { Text = "Refresh" };
            Ui.Size(_refresh.Rect, 104f, s.Control - 4f, 0f);
            W.Spacer(top);
            // The checkbox writes the setting and redraws at once; Draw reads the setting back
            // into the box, so the two stay in step.
            _onlyValues = new KCheckbox(top, "Only stats with a value", s.FontSmall, delegate (bool on)
            {
                Settings.Set(nameof(Settings.StatsOnlyWithValue), on);
                Draw();
            });
            _empty = W.Panel(Root, s.Pad + 6f, 4f);
            _emptyTitle = W.Text(_empty, s.FontBody + 1f, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.Left);
            _emptyText = W.Text(_empty, s.FontSmall + 1f, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Left);

            // The stat table: a header row, a rule, and one scrolling list of category/group/stat lines.
            _table = W.Flex(W.Panel(Root, s.Pad, 2f), 1f, 1f);
            // Header widths reuse Line's column widths so they line up with the stat cells, and
            // the Stat header flexes like a row's name box.
            RectTransform head = W.Row(_table, 8f, s.Control - 6f, 0f);
            Header(head, "Stat", 0f, TextAlignmentOptions.Left, FontStyles.Normal);
            Header(head, "Base & gear", Line.ValueWidth, TextAlignmentOptions.Right, FontStyles.Normal);
            Header(head, "Bloodcraft bonus", Line.ValueWidth, TextAlignmentOptions.Right, FontStyles.Normal);
            Header(head, "Total", Line.TotalWidth, TextAlignmentOptions.Right, FontStyles.Bold);
            Ui.Fill(Ui.Size(Ui.Node(_table, "Rule"), -1f, 1f, 0f), "Line", KTheme.Hex(0x2c3234), -1f);
            KScroll scroll = new KScroll(_table, 2f);
            W.Flex(scroll.Rect, 1f, 1f);
            // KRows receives a factory for Line rows and a way to reach each row's Rect.
            _rows = new KRows<Line>(scroll.Content, delegate (Transform p) { return new Line(p, s); }, delegate (Line r) { return r.Rect; });
            W.Text(Root, s.FontSmall, KTheme.Muted, "Server-reported stats, including Bloodcraft bonuses. Temporary spell buffs excluded. Refresh after gear changes.", FontStyles.Normal, TextAlignmentOptions.Left);
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// A width of zero or less lets the header flex to fill the row; a positive width fixes its
        /// size.
        /// </summary>
        private void Header(Transform row, string text, float width, TextAlignmentOptions align, FontStyles style)
        {
            KText head = W.Text(row, _s.FontSmall - 1f, KTheme.Muted, text, style, align);
            if (width > 0f)
            {
                Ui.Size(head.Rect, width, -1f, 0f);
            }
            else
            {
                W.Flex(head.Rect, 1f, 0f);
            }
        }

        /// <summary>
        /// Showing hooks the store, act and tick events, pulls fresh stats and draws; hiding
        /// unhooks them all, so a hidden page gets no events.
        /// </summary>
        public void SetShown(bool shown)
        {
            _shown = shown;
            Root.gameObject.SetActive(shown);

            if (shown)
            {
                // Removed first, so a repeated show leaves one handler each.
                QualeniaStore.Changed -= OnStore;
                QualeniaLink.ActOutcome -= OnAct;
                QualeniaStore.Changed += OnStore;
                QualeniaLink.ActOutcome += OnAct;
                if (!_ticking)
                {
                    KitHost.Tick += Tick;
                    _ticking = true;
                }

                // Fetch comes before Draw, but Draw renders whatever the store already holds and
                // shows the loading state when nothing has arrived.
                Fetch();
                Draw();
            }
            else
            {
                Unhook();
            }
        }

        /// <summary>
        /// Also removes the frame handler, which stays attached while the page is only hidden.
        /// </summary>
        public void Dispose()
        {
            Unhook();
            _frame.VisibilityChanged -= OnFrameVisible;
        }

        private void OnFrameVisible(bool visible)
        {
            // Reopening the frame with this page shown refreshes the stats; hiding the frame, or a
            // visibility change while the page is hidden, does nothing.
            if (!visible || !_shown)
            {
                return;
            }

            Fetch();
            Draw();
        }

        private void Unhook()
        {
            QualeniaStore.Changed -= OnStore;
            QualeniaLink.ActOutcome -= OnAct;

            if (_ticking)
            {
                KitHost.Tick -= Tick;
                _ticking = false;
            }
        }

        // Remembers the weapon a pull was made with, so a later weapon swap pulls again.
        private void Fetch()
        {
            // Read before pulling so the recorded key matches the state the pull was sent for; if
            // Pull returns false, the previous key is left as it was.
            string before = WeaponKey();

            if (QualeniaLink.Pull(Section))
            {
                _weaponKey = before;
            }
        }

        private static string WeaponKey()
        {
            // Gives an empty string when there is no character or weapon, so "no weapon" compares
            // equal to "no weapon".
            return QualeniaStore.Char?.Weapon?.Key ?? "";
        }

        private void OnStore(string section)
        {
            // A link change while connected and shown pulls right away.
            if (section == "link" && _shown && QualeniaLink.Connected)
            {
                Fetch();
            }

            // A char or stats update pulls again only when the current weapon key differs from the
            // one recorded at the last successful pull.
            if ((section == "char" || section == Section) && _shown && QualeniaLink.Connected && WeaponKey() != _weaponKey)
            {
                Fetch();
            }

            // Redraws on stats data or link changes; a char change alone doesn't redraw.
            if (section == Section || section == "link")
            {
                Draw();
            }
        }

        private void OnAct(string id, string action, string status, string code, Dictionary<string, object> data)
        {
            // Only a confirmed act can have changed the values.
            if (status != "ok")
            {
                return;
            }

            // Only actions starting with "stats." or "class." trigger a pull; unlike Fetch, this
            // pull doesn't record the weapon key.
            if (action.StartsWith("stats.", StringComparison.Ordinal) || action.StartsWith("class.", StringComparison.Ordinal))
            {
                QualeniaLink.Pull(Section);
            }
        }

        /// <summary>
        /// Keeps the "Updated … ago" label current without a full redraw.
        /// </summary>
        private void Tick()
        {
            // Skips the work when the page or any of its parents is inactive.
            if (!Root.gameObject.activeInHierarchy)
            {
                return;
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (now == _second)
            {
                return;
            }

            _second = now;
            DrawUpdated(QualeniaStore.Stats, now);
        }

        private void DrawUpdated(QualeniaSections.Stats st, long now)
        {
            if (st == null)
            {
                // With no stats yet, shows "Loading…" only while connected and while the section
                // isn't marked unavailable; otherwise the label is blank and the empty panel
                // explains the state.
                _updated.Set(QualeniaLink.Connected && !QualeniaLink.Unavailable(Section) ? "Loading…" : "");
                return;
            }

            // Clamped at zero so a snapshot time ahead of the local clock reads "0 s ago".
            long age = Math.Max(0, now - st.At);
            // Integer division truncates: 59 reads "59 s ago", 125 reads "2 min ago" and 7300
            // reads "2 h ago".
            string word = age < 60 ? age + " s ago" : age < 3600 ? (age / 60) + " min ago" : (age / 3600) + " h ago";
            _updated.Set("Updated " + word);
        }

        private void Draw()
        {
            // A hidden page doesn't draw; SetShown draws again once the page is shown.
            if (!_shown)
            {
                return;
            }

            bool only = Settings.StatsOnlyWithValue;
            // Syncs the checkbox with the stored setting on every draw.
            _onlyValues.On = only;

            QualeniaSections.Stats st = QualeniaStore.Stats;
            bool offers = QualeniaLink.Offers(Section);
            bool unavailable = QualeniaLink.Unavailable(Section);
            // Refresh appears only when the server offers the stats section and hasn't marked it
            // unavailable.
            _refresh.Rect.gameObject.SetActive(offers && !unavailable);
            DrawUpdated(st, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            if (st == null)
            {
                _table.gameObject.SetActive(false);
                _empty.gameObject.SetActive(true);

                // Empty states are checked in this order: disconnected, section not offered,
                // marked unavailable, and otherwise still loading.
                if (!QualeniaLink.Connected)
                {
                    _emptyTitle.Set("Stats unavailable · disconnected");
                    _emptyText.Set("");
                }
                else if (!offers)
                {
                    _emptyTitle.Set("Stats unavailable on this server.");
                    _emptyText.Set("");
                }
                else if (unavailable)
                {
                    _emptyTitle.Set("Stats unavailable");
                    _emptyText.Set("Rejoin to load stats again.");
                }
                else
                {
                    _emptyTitle.Set("Loading stats…");
                    _emptyText.Set("");
                }

                return;
            }

            _empty.gameObject.SetActive(false);
            _table.gameObject.SetActive(true);

            // Counts every row per category and per group before the value filter, so headers can
            // show "shown / all".
            Dictionary<int, int> otherByCategory = new Dictionary<int, int>();
            Dictionary<int, int> otherBySub = new Dictionary<int, int>();

            // Bucket and filter first, so each header can say how many stats sit behind it, and so "only stats with a value" can drop empty groups too.
            SortedDictionary<int, SortedDictionary<int, List<QualeniaSections.StatRow>>> tree = new SortedDictionary<int, SortedDictionary<int, List<QualeniaSections.StatRow>>>();

            foreach (QualeniaSections.StatRow r in st.Rows)
            {
                StatInfo info = StatInfo.Of(r.Key);
                int n;

                otherByCategory[info.Category] = otherByCategory.TryGetValue(info.Category, out n) ? n + 1 : 1;
                otherBySub[info.Sub] = otherBySub.TryGetValue(info.Sub, out n) ? n + 1 : 1;
                // A stat is hidden only when its value is zero and it has no Bloodcraft bonus; a
                // zero value with a bonus still shows.
                if (only && r.Value == 0 && r.Bloodcraft == null)
                {
                    continue;
                }

                SortedDictionary<int, List<QualeniaSections.StatRow>> bySub;

                // Sorted keys make categories run from Offense to Other and groups run in Groups
                // order, whatever order the rows arrive in.
                if (!tree.TryGetValue(info.Category, out bySub))
                {
                    tree[info.Category] = bySub = new SortedDictionary<int, List<QualeniaSections.StatRow>>();
                }

                List<QualeniaSections.StatRow> stats;

                if (!bySub.TryGetValue(info.Sub, out stats))
                {
                    bySub[info.Sub] = stats = new List<QualeniaSections.StatRow>();
                }

                stats.Add(r);
            }

            // Index of the next reusable row; it advances once per category, group and stat line
            // drawn.
            int row = 0;
            foreach (KeyValuePair<int, SortedDictionary<int, List<QualeniaSections.StatRow>>> ce in tree)
            {
                int cat = ce.Key;
                SortedDictionary<int, List<QualeniaSections.StatRow>> bySub = ce.Value;
                string catName = StatInfo.CategoryNames[cat];
                // Rows in this category that passed the filter, compared with the unfiltered count
                // in the header.
                int shown = 0;

                foreach (List<QualeniaSections.StatRow> g in bySub.Values)
                {
                    shown += g.Count;
                }

                // A shut category draws only its own header and skips all of its groups and stats.
                bool catFold = Fold.Contains(catName);
                _rows.Show(row++).DrawCategory(catName, Count(shown, otherByCategory[cat]), StatInfo.CategoryNotes[cat], catFold,
                    delegate () { Toggle(catName); });
                if (catFold)
                {
                    continue;
                }

                foreach (KeyValuePair<int, List<QualeniaSections.StatRow>> gv in bySub)
                {
                    int sub = gv.Key;
                    List<QualeniaSections.StatRow> stats = gv.Value;
                    // Name and tint come from the group table; the category is already known from
                    // the outer loop.
                    var (subName, _, tint) = StatInfo.Groups[sub];

                    // Group folds are keyed by category and group ("Offense/Spell").
                    string key = catName + "/" + subName;
                    bool subFold = Fold.Contains(key);
                    // A shut group still draws its own header but none of its stats.
                    _rows.Show(row++).DrawGroup(subName, tint, Count(stats.Count, otherBySub[sub]), subFold, delegate () { Toggle(key); });
                    if (subFold)
                    {
                        continue;
                    }

                    // Sorts by Order, so known stats follow the Known table and unknown ones come
                    // after them, ordered by first letter.
                    stats.Sort(delegate (QualeniaSections.StatRow x, QualeniaSections.StatRow y) { return StatInfo.Of(x.Key).Order.CompareTo(StatInfo.Of(y.Key).Order); });

                    foreach (QualeniaSections.StatRow r in stats)
                    {
                        StatInfo info = StatInfo.Of(r.Key);
                        _rows.Show(row++).DrawStat(r, info);
                    }
                }
            }

            // Passes Trim the number of rows drawn in this pass.
            _rows.Trim(row);
        }

        // "4 / 12" when the value filter hides some stats, else just the total.
        private static string Count(int shown, int all) => shown == all ? shown.ToString(CultureInfo.InvariantCulture) : shown + " / " + all;

        /// <summary>
        /// Flips one fold key: Remove returns false when the key was absent, so the key is added
        /// instead; the method then saves the set and redraws.
        /// </summary>
        private void Toggle(string key)
        {
            if (!Fold.Remove(key))
            {
                Fold.Add(key);
            }

            SaveFolded();
            Draw();
        }

        // --- rows ---------------------------------------------------------------------------------

        // One row shape for the whole table: a kind (header or stat) decides which cells show, so KRows can reuse any row.
        private sealed class Line
        {
            /// <summary>
            /// Shared with the page's header row so the columns line up.
            /// </summary>
            internal const float ValueWidth = 104f;
            internal const float TotalWidth = 128f;
            private readonly KScale _s;
            private readonly RectTransform _head, _cells;
            private readonly RectTransform _stripe;
            private readonly Image _chevron, _stripeImg, _rowBg;
            private readonly KText _headTitle, _headCount, _headNote;
            private readonly KText _name, _base, _bc, _total;
            /// <summary>
            /// Click handler for the row's current kind; header draws set it and stat draws clear
            /// it, so clicking a stat does nothing.
            /// </summary>
            private Action _click;

            internal RectTransform Rect { get; }

            internal Line(Transform parent, KScale s)
            {
                _s = s;
                Rect = Ui.Column(parent, 0f, false);
                // A clear background image gives the row a target for clicks and later carries the
                // stat-row tint.
                _rowBg = Rect.gameObject.AddComponent<Image>();
                _rowBg.color = KTheme.Clear;
                // The row-wide Button has no visual transition and no keyboard navigation; it
                // forwards each click to whatever _click holds at that moment, so a reused row
                // follows its latest kind.
                Button locks = Rect.gameObject.AddComponent<Button>();
                locks.targetGraphic = _rowBg;
                locks.transition = Selectable.Transition.None;
                locks.navigation = new Navigation { mode = Navigation.Mode.None };
                locks.onClick.AddListener((UnityAction)new Action(delegate () { if (_click != null) { _click(); } }));

                // Header part: chevron, colour stripe, title, count and a right-aligned note.
                _head = Ui.Size(Ui.Row(Rect, 8f, -1f), -1f, s.Control - 4f, 0f);
                W.Pad(_head.GetComponent<HorizontalLayoutGroup>(), 4f, 8f, 0f, 0f);
                _chevron = KitChevron.Add(_head, 10f, true);
                _stripe = Ui.Size(Ui.Node(_head, "Stripe"), 3f, 14f, 0f);
                _stripeImg = _stripe.gameObject.AddComponent<Image>();
                _stripeImg.raycastTarget = false;
                _headTitle = W.Text(_head, s.FontSmall + 1f, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.Left);
                _headCount = W.Text(_head, s.FontSmall - 1f, KTheme.Muted, null, FontStyles.Normal, TextAlignmentOptions.Left);
                W.Spacer(_head);
                _headNote = W.Text(_head, s.FontSmall - 1f, KTheme.Muted, null, FontStyles.Normal, TextAlignmentOptions.Right);

                // Stat part: a flexible name and three fixed-width value cells that match the
                // header columns.
                _cells = Ui.Size(W.Row(Rect, 8f, -1f, 0f), -1f, s.Control, 0f);
                W.Pad(_cells.GetComponent<HorizontalLayoutGroup>(), 22f, 8f, 0f, 0f);   // expander's width, so both kinds' columns line up
                RectTransform nameBox = W.Flex(W.Row(_cells, 8f, -1f, 0f), 1f, 0f);
                _name = W.Text(nameBox, s.FontSmall + 1f, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.Left);
                _base = Cell(_cells, s, ValueWidth, KTheme.Silver, FontStyles.Normal);
                _bc = Cell(_cells, s, ValueWidth, KTheme.Silver, FontStyles.Normal);
                RectTransform totalBox = Ui.Size(Ui.Column(_cells, 2f, false), TotalWidth, -1f, 0f);
                // The total text sits right-aligned and vertically centred in its column box.
                totalBox.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
                _total = W.Text(totalBox, s.FontSmall + 2f, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.Right);
                Ui.Size(_total.Rect, TotalWidth, -1f, 0f);
            }

            private static KText Cell(Transform row, KScale s, float width, Color color, FontStyles style)
            {
                KText t = W.Text(row, s.FontSmall + 1f, color, null, style, TextAlignmentOptions.Right);
                Ui.Size(t.Rect, width, -1f, 0f);
                return t;
            }

            /// <summary>
            /// Exactly one of the two parts is active, so a reused row shows only what its current
            /// kind needs.
            /// </summary>
            private void Kind(bool head)
            {
                _head.gameObject.SetActive(head);
                _cells.gameObject.SetActive(!head);
            }

            internal void DrawCategory(string name, string count, string note, bool shut, Action click)
            {
                Kind(true);
                _click = click;
                _rowBg.color = KTheme.Clear;
                // The chevron angle is 0 when shut and -90 when open.
                KitChevron.Point(_chevron, shut ? 0f : -90f);
                // Categories have no stripe and use the body font size; groups show a tinted
                // stripe and a smaller title.
                _stripe.gameObject.SetActive(false);
                _headTitle.Tmp.fontSize = _s.FontBody;
                _headTitle.Set(name);
                _headCount.Set(count);
                _headNote.Set(note);
            }

            internal void DrawGroup(string name, Color color, string count, bool shut, Action click)
            {
                Kind(true);
                _click = click;
                _rowBg.color = KTheme.Clear;
                KitChevron.Point(_chevron, shut ? 0f : -90f);
                _stripe.gameObject.SetActive(true);
                _stripeImg.color = color;
                _headTitle.Tmp.fontSize = _s.FontSmall + 1f;
                _headTitle.Set(name);
                _headCount.Set(count);
                _headNote.Set("");
            }

            internal void DrawStat(QualeniaSections.StatRow r, StatInfo info)
            {
                Kind(false);
                _click = null;
                // Stat rows get a dark fill, and header draws reset it to clear, because rows are
                // reused across kinds.
                _rowBg.color = KTheme.Hex(0x1a1f21);
                _name.Set(info.Label);
                _total.Set(info.Format(r.Value, false));
                // The value includes the Bloodcraft bonus, so the base is what remains without it.
                if (r.Bloodcraft is double bc)
                {
                    // Example: a percent stat with value 0.25 and bonus 0.05 shows base "20%",
                    // bonus "+5%" and total "25%".
                    _base.Set(info.Format(r.Value - bc, false));
                    string bcText = info.Format(bc, true);
                    if (r.BloodcraftMultiply is double mul)
                    {
                        // A multiplier is appended to the bonus, giving for example "+5% ×1.5".
                        bcText += " ×" + mul.ToString("0.##", CultureInfo.InvariantCulture);
                    }
                    _bc.Set(bcText);
                    _bc.Color = KTheme.Ember;
                }
                else
                {
                    _base.Set(info.Format(r.Value, false));
                    // Without an additive bonus, the cell shows a multiplier if there is one and a
                    // dash otherwise, in the muted colour.
                    _bc.Set(r.BloodcraftMultiply is double mul ? "×" + mul.ToString("0.##", CultureInfo.InvariantCulture) : "—");
                    _bc.Color = KTheme.Muted;
                }
            }
        }

        // --- folded state -------------------------------------------------------------------------

        private static void LoadFolded()
        {
            // Binds once per process; with no plugin instance, Fold stays empty and nothing is
            // saved.
            if (_folded != null || Plugin.Instance == null)
            {
                return;
            }

            _folded = Plugin.Instance.Config.Bind("QualeniaWindow", "StatsFolded", "",
                "The Stats tab's categories and groups folded shut, as a comma list (\"Offense\", \"Offense/Spell\").");

            // Entries are trimmed and blanks dropped, so "Offense, Offense/Spell," yields two
            // keys.
            foreach (string part in _folded.Value.Split(','))
            {
                if (part.Trim().Length > 0)
                {
                    Fold.Add(part.Trim());
                }
            }
        }

        private static void SaveFolded()
        {
            if (_folded != null)
            {
                // Written as a comma list in the set's enumeration order; the order doesn't matter
                // because LoadFolded reads the list back into a set.
                _folded.Value = string.Join(",", Fold);
            }
        }
    }
}

/*
 * Builds the settings page of the PrivaFen window as a scrolling column of foldable groups, two
 * side-by-side columns followed by full-width groups. Each control's handler writes straight to
 * the setting, HUD, top bar or connection state it governs, and most then call Draw, which reads
 * every control back from that live state instead of trusting the control. SetShown drives the
 * page's lifetime: it activates the root, enables the config binding and chat-log switches, and
 * hooks the scale and link change events once, undoing all of it on hide or Dispose. Folded group
 * titles sit in a static set that is loaded once from a BepInEx config entry and written back as a
 * comma list on every toggle.
 */
using BepInEx.Configuration;
using PrivaFen.Config;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window {
    // Each group can be folded away by clicking its heading; the set is saved between launches.
    internal sealed class SettingsPage : IWindowPage {
        /// <summary>
        /// Top column of the page; SetShown toggles its active state, and Draw checks
        /// activeInHierarchy on it to skip work while hidden.
        /// </summary>
        public RectTransform Root { get; }

        // What the user folded away, QualeniaWindow.SettingsFolded.
        private static ConfigEntry<string> _folded;

        /// <summary>
        /// Static, so fold state is shared by every SettingsPage and survives rebuilding the page;
        /// keyed by group title, so groups with the same title fold together.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Fold = new();

        /// <summary>
        /// Each Group adds itself here from its constructor.
        /// </summary>
        private readonly System.Collections.Generic.List<Group> _groups = new();

        /// <summary>
        /// LoadFolded must run before any Group is built, because each Group paints its folded
        /// state from Fold at construction. The page ends hidden with its binding disabled, so
        /// nothing is live until SetShown(true).
        /// </summary>
        internal SettingsPage(Transform host, Frame frame, KScale s) {
            LoadFolded();
            Root = Ui.Column(host, s.Gap, true);

            _scroll = new KScroll(Root, s.Gap + 6);
            W.Pad(_scroll.Content.GetComponent<VerticalLayoutGroup>(), 0, 8, 0, s.Pad);

            W.Text(_scroll.Content, s.FontSmall, KTheme.Muted,
                "Cursor over PrivaFen? Press Esc twice for the game menu. Move the cursor away to return to the game.",
                align: TextAlignmentOptions.MidlineLeft).Wrap = true;

            // Two columns: Window and HUDs on the left, Input and Connection on the right.
            var columns = Ui.Row(_scroll.Content, s.Gap + 6);
            // Force-expanding width gives both columns equal shares of the row, and upper-left
            // alignment keeps the shorter column pinned to the top instead of centred.
            var hl = columns.GetComponent<HorizontalLayoutGroup>();
            hl.childForceExpandWidth = true;
            hl.childAlignment = TextAnchor.UpperLeft;

            var left = Column(columns, s);
            var right = Column(columns, s);

            var win = new Group(left, s, "Window", "Saved on this PC", _groups);

            var row = win.Row("UI size", "100% is standard at your screen height, including ultrawide.");
            // The handler indexes into UiScale.Presets, so the segment order is the preset order;
            // Draw maps back through UiScale.Index.
            _scale = Seg(row, s, UiScale.Presets, delegate (int i) {
                UiScale.Select(UiScale.Presets[i]);
                Draw();
            });

            row = win.Row("Window density", "Spacing in this window. HUDs keep their own look.");
            _density = new KDropdown(row, new[] {"Compact", "Normal", "Spacious"}, 140, s.Control - 4,
                delegate (int i) {
                    // The cast assumes the label order matches Density's numeric values. The value
                    // is captured before the change is deferred to the next frame, and this
                    // handler does not call Draw.
                    var d = (Density)i;
                    KitHost.NextFrame(() => CharacterWindow.Density = d);
                });
            row = win.Row("Window opacity", "HUD opacity is set on each HUD's gear.");
            // Steps from 60 to 100 in 5s; the value is truncated to int before it is stored.
            _opacity = new KStepper(row, 60, 100, 5, s.Control - 4, 56, delegate (float v) {
                CharacterWindow.OpacityPercent = (int)v;
                Draw();
            });
            // Shows 85 as "85%".
            _opacity.Format = (float v) => $"{(int)v}%";

            row = win.Row("Top bar layout", null);
            _layout = Seg(row, s, new[] {"Across", "Stacked"}, delegate (int i) {
                // Index 0 is Across and 1 is Stacked, cast straight to TopBarLayout, so labels and
                // enum values must stay in step.
                TopBar.Layout = (TopBarLayout)i;
                Draw();
            });

            var huds = new Group(left, s, "HUDs & top bar", "Choose what is shown", _groups);
            // Five HUD rows; each HudCheck redraws itself when Draw loops over this array.
            _huds = new HudCheck[5];
            _huds[0] = new HudCheck(huds.Row("Character HUD", null), s, HudKind.Character, "Shown");
            _huds[1] = new HudCheck(huds.Row("Familiar HUD", null), s, HudKind.Familiar, "Shown");
            _huds[2] = new HudCheck(huds.Row("Quest HUD", null), s, HudKind.Quest, "Shown");
            _huds[3] = new HudCheck(huds.Row("Corner Compact", "A slim column under the minimap."), s, HudKind.CornerCompact, "Shown");
            _huds[4] = new HudCheck(huds.Row("Line Compact", "One line above the hotbar."), s, HudKind.LineCompact, "Shown");
            // One box drives two settings. Draw shows it On only when both are enabled, so with
            // only one enabled it reads Off and clicking it turns both on.
            _topButtons = Check(huds.Row("Show Combat and Prestige on the top bar", null), s, delegate (bool on) {
                Settings.Set(nameof(Settings.IsCombatButtonEnabled), on);
                Settings.Set(nameof(Settings.IsPrestigeButtonEnabled), on);
                TopBar.Refresh();
                Draw();
            });
            _lockBar = Check(huds.Row("Lock the top bar in place", "Stops accidental dragging."), s, delegate (bool on) {
                TopBar.Locked = on;
                Draw();
            });
            _shiftSlot = Check(huds.Row("Shift spell on the ability bar", "Its icon and cooldown. Turn off Eclipse's Shift slot if you use both."), s, delegate (bool on) {
                Settings.Set(nameof(Settings.ShiftCooldownSlot), on);
                Draw();
            });

            var input = new Group(right, s, "Input & placement", "Saved on this PC", _groups);
            _blockTyping = Check(input.Row("Block game input while using PrivaFen", "Stops game controls while using PrivaFen."), s, delegate (bool on) {
                Settings.Set(nameof(Settings.BlockGameInput), on);
                Draw();
            });
            _blockOver = Check(input.Row("Block game input over PrivaFen panels and HUDs", "Hovering any PrivaFen window or HUD pauses movement, so clicks do not also attack. Turn off if HUDs get in your way in fights."), s, delegate (bool on) {
                Settings.Set(nameof(Settings.BlockGameInputOverPanels), on);
                Draw();
            });
            row = input.Row("Shift spell on controller", "Applies on restart. R3 also claims journal rewards.");
            // Stores the chosen label itself ("L3", "R3" or "None") rather than the index.
            _pad = Seg(row, s, Pads, delegate (int i) {
                Settings.Set(nameof(Settings.ShiftSpellPadButton), Pads[i]);
                Draw();
            });

            row = input.Row("Reset positions", "Reset sizes and positions. Unlocks HUDs; keeps opacity.");
            // After resetting layouts the top bar is refreshed so it picks up its reset position
            // before the page redraws.
            _reset = new KButton(row, s.Control - 4, KButtonStyle.Secondary, true, delegate {
                Kit.Kit.ResetLayouts();
                TopBar.Refresh();
                Draw();
            });
            // ArmedText is the label set for the button's armed state, alongside the normal text.
            _reset.Text = "Reset positions";
            _reset.ArmedText = "Click again to reset";

            var link = new Group(right, s, "Connection & fallback", "Saved on this PC", _groups);
            // The setting is written before QualeniaLink.OnToggled so the link sees the new value.
            _useLink = Check(link.Row("Use PrivaFen connection", "Off: use Eclipse and chat commands."), s, delegate (bool on) {
                Settings.UseQualeniaLink = on;
                QualeniaLink.OnToggled();
                Draw();
            });
            row = link.Row("Link status", null);
            // Its colour is set in Draw from the link state.
            _dot = Ui.Dot(row, 8);
            _linkText = W.Text(row, s.FontSmall, KTheme.Bone, align: TextAlignmentOptions.MidlineLeft);
            // Passing a tag puts "New" on the same line as the title.
            row = link.Row("When disconnected", "Chat: use chat commands. Read only: hide action buttons.", "New");
            _fallback = Seg(row, s, new[] {"Chat", "Read only"}, delegate (int i) {
                CharacterActions.Fallback = (FallbackActions)i;
                Draw();
            });

            // Parented to the scroll content rather than a column, so this group and About span
            // the full width below the two columns.
            var progress = new Group(_scroll.Content, s, "Progress in chat", "Saved by the server", _groups);
            (string, string, string)[] logs = {
                ("xpLog", "Experience", "Same as .lvl log"),
                ("questLog", "Quests", "Same as .quest log"),
                ("profLog", "Professions", "Same as .prof log"),
                ("wepLog", "Weapon expertise", "Same as .wep log"),
                ("bloodLog", "Blood legacy", "Same as .bl log"),
            };
            // Each tuple is (pref key, title, subtitle); for example "xpLog" becomes a row titled
            // "Experience". The switches' Shown flag follows the page.
            _logs = new PrefSwitch[logs.Length];
            for (var i = 0; i < logs.Length; i++) {
                _logs[i] = new PrefSwitch(progress.Row(logs[i].Item2, logs[i].Item3), s, logs[i].Item1, "");
            }

            // Not foldable, so its title is removed from Fold and a saved fold can never hide it.
            // Row with wide true returns the label column so the text uses the whole row.
            var about = new Group(_scroll.Content, s, "About", "", _groups, foldable: false);
            _about = W.Text(about.Row(null, null, null, true), s.FontSmall + 1, KTheme.Silver, align: TextAlignmentOptions.MidlineLeft);
            _about.Wrap = true;

            // Redraws whenever the frame's "config" data changes; disabled until the page is
            // shown.
            _binding = new Binding(frame, new[] {"config"}, _ => Draw());
            _binding.Enabled = false;
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// A flex weight of 1 on each side is what splits the row evenly between the two columns.
        /// </summary>
        private static RectTransform Column(Transform parent, KScale s) {
            var col = Ui.Column(parent, s.Gap + 6, false);
            Ui.Size(col, 0, -1, 0);
            return W.Flex(col, 1, 0);
        }

        private KSegmented Seg(Transform parent, KScale s, string[] labels, System.Action<int> onSelect) {
            return new KSegmented(parent, labels, false, s.Control - 4, s.FontSmall, onSelect);
        }

        /// <summary>
        /// Every box starts labelled "Off"; the first Draw sets the real state and text.
        /// </summary>
        private static KCheckbox Check(Transform parent, KScale s, System.Action<bool> onRequest) {
            return new KCheckbox(parent, "Off", s.FontSmall, onRequest);
        }

        public void SetShown(bool shown) {
            Root.gameObject.SetActive(shown);
            _binding.Enabled = shown;
            foreach (var log in _logs) {
                log.Shown = shown;
            }

            // _hooked keeps the events from being subscribed twice. Draw runs after Root is
            // activated, so its activeInHierarchy check can pass.
            if (shown && !_hooked) {
                _hooked = true;
                UiScale.Changed += Draw;
                QualeniaLink.Changed += Draw;
                Draw();
            }

            if (!shown && _hooked) {
                Unhook();
            }
        }

        /// <summary>
        /// Unhook returns early when not hooked, so disposing an already hidden page only releases
        /// the binding and the log switches.
        /// </summary>
        public void Dispose() {
            _binding.Dispose();
            foreach (var log in _logs) {
                log.Shown = false;
            }

            Unhook();
        }

        private void Unhook() {
            if (!_hooked) {
                return;
            }

            _hooked = false;
            UiScale.Changed -= Draw;
            QualeniaLink.Changed -= Draw;
        }

        /// <summary>
        /// Repaints every control from current state; returns at once while the page is not active
        /// in the hierarchy.
        /// </summary>
        private void Draw() {
            if (!Root.gameObject.activeInHierarchy) {
                return;
            }

            _scale.Select(UiScale.Index);
            _density.Selected = (int)CharacterWindow.Density;
            _opacity.Value = CharacterWindow.OpacityPercent;
            _layout.Select((int)TopBar.Layout);
            Set(_blockTyping, Settings.BlockGameInput);
            Set(_blockOver, Settings.BlockGameInputOverPanels);
            // A stored value missing from Pads gives IndexOf -1, which Max turns into 0, so the
            // segment shows L3.
            _pad.Select(System.Math.Max(0, System.Array.IndexOf(Pads, Settings.ShiftSpellPadButton)));
            foreach (var h in _huds) {
                h.Draw();
            }

            Set(_topButtons, Settings.IsCombatButtonEnabled && Settings.IsPrestigeButtonEnabled);
            Set(_lockBar, TopBar.Locked);
            Set(_shiftSlot, Settings.ShiftCooldownSlot);
            Set(_useLink, Settings.UseQualeniaLink);
            var state = QualeniaStore.State;
            // Live shows Good, Reconnecting shows Warn, and any other state shows Silver.
            _dot.Color = state == QualeniaLinkState.Live ? KTheme.Good : state == QualeniaLinkState.Reconnecting ? KTheme.Warn : KTheme.Silver;
            _linkText.Set(QualeniaLink.Status);
            _fallback.Select((int)CharacterActions.Fallback);

            var config = WindowData.Config;
            // A null Config makes every limit null, so each shows the placeholder.
            _about.Set($"PrivaFen {"1.0.1"} · connection: {QualeniaLink.Status} · server limits: level {Limit(config?.MaxLevel)} · expertise {Limit(config?.MaxWeapon)} · legacy {Limit(config?.MaxBlood)} · familiar {Limit(config?.MaxFamiliar)} · professions {Limit(config?.MaxProfession)}");
            return;

            // Only a positive value is printed: 90 gives "90", while null or 0 gives W.Gap.
            static string Limit(int? v) {
                return v is > 0 ? v.ToString() : W.Gap;
            }
        }

        /// <summary>
        /// Keeps the box label in step with its state, "On" or "Off".
        /// </summary>
        private static void Set(KCheckbox box, bool on) {
            box.On = on;
            box.Text = on ? "On" : "Off";
        }

        private KScroll _scroll;
        private readonly KSegmented _scale;
        private readonly KSegmented _layout;
        private readonly KSegmented _pad;
        private readonly KSegmented _fallback;
        private readonly KDropdown _density;
        private readonly KStepper _opacity;
        private readonly KCheckbox _blockTyping;
        private readonly KCheckbox _blockOver;
        private readonly KCheckbox _topButtons;
        private readonly KCheckbox _lockBar;
        private readonly KCheckbox _useLink;
        private readonly KCheckbox _shiftSlot;
        private readonly HudCheck[] _huds;
        private readonly PrefSwitch[] _logs;
        private readonly KButton _reset;
        private readonly KDot _dot;
        private readonly KText _linkText;
        private readonly KText _about;
        private readonly Binding _binding;
        private bool _hooked;
        /// <summary>
        /// Order matches the controller segment's labels and the values stored in
        /// ShiftSpellPadButton.
        /// </summary>
        private static readonly string[] Pads = {"L3", "R3", "None"};

        /// <summary>
        /// Binds only once per process. If Plugin.Instance is null it returns with _folded still
        /// null, so SaveFolded does nothing, folds live only in memory, and a later page tries
        /// again.
        /// </summary>
        private static void LoadFolded() {
            if (_folded != null || Plugin.Instance == null) {
                return;
            }

            _folded = Plugin.Instance.Config.Bind("QualeniaWindow", "SettingsFolded", "", "The Settings groups folded shut, as a comma list of their names.");
            // Trims each piece and skips empty ones, so "Window,, About " yields Window and About.
            foreach (var n in _folded.Value.Split(',')) {
                if (n.Trim().Length > 0) {
                    Fold.Add(n.Trim());
                }
            }
        }

        private static void SaveFolded() {
            if (_folded != null) {
                // Order follows HashSet enumeration; only membership matters when reloading.
                _folded.Value = string.Join(",", Fold);
            }
        }

        // A titled box, its rows, and a toggling heading.
        private sealed class Group {
            /// <summary>
            /// Folding acts on the whole group: the heading stays, and the rows swap with a
            /// one-line summary bar.
            /// </summary>
            internal Group(Transform parent, KScale s, string title, string note, System.Collections.Generic.List<Group> all, bool foldable = true) {
                _s = s;
                _title = title;
                all.Add(this);
                var col = Ui.Column(parent, 4, false);

                // The whole heading is the control, text included.
                var header = Ui.Size(Ui.Row(col, 8), -1, s.Control - 4, 0);
                // A transparent Image gives the button a raycast target over the full heading; no
                // transition and no navigation keep it visually static and out of Unity's
                // automatic keyboard and controller navigation.
                var bg = header.gameObject.AddComponent<Image>();
                bg.color = KTheme.Clear;
                var btn = header.gameObject.AddComponent<Button>();
                btn.targetGraphic = bg;
                btn.transition = Selectable.Transition.None;
                btn.navigation = new Navigation {mode = Navigation.Mode.None};
                if (foldable) {
                    btn.onClick.AddListener((System.Action)Toggle);
                } else {
                    // Drops any saved fold for a group that cannot be unfolded.
                    Fold.Remove(title);
                }

                W.Pad(header.GetComponent<HorizontalLayoutGroup>(), 4, 4, 0, 0);
                _chevron = KitChevron.Add(header, 10, true);
                // The chevron is hidden on a non-foldable group.
                _chevron.gameObject.SetActive(foldable);
                W.Eyebrow(header, s.FontSmall + 1, title);
                W.Spacer(header);
                W.Text(header, s.FontSmall, KTheme.Muted, note, align: TextAlignmentOptions.MidlineRight);

                // _list holds the rows and is shown when open; _bar holds the summary and is shown
                // when folded.
                _list = W.Panel(col, 0, 0);
                _bar = W.Panel(col, 8, 0);
                _barText = W.Text(_bar, s.FontSmall, KTheme.Muted, align: TextAlignmentOptions.MidlineLeft);
                Paint();
            }

            internal RectTransform Row(string title, string sub, string tag = null, bool wide = false) {
                // Post-increment puts a divider before every row except the first.
                if (_rows++ > 0) {
                    Ui.Fill(Ui.Size(Ui.Node(_list, "Divider"), -1, 1), "Line", KTheme.Hex(0x2c3436));
                }

                var row = Ui.Row(_list, 12, -1);
                var hl = row.GetComponent<HorizontalLayoutGroup>();
                W.Pad(hl, 14, 14, 8, 8);
                hl.childAlignment = TextAnchor.MiddleLeft;
                var labels = W.Flex(W.Column(row), 1, 0);
                Ui.Size(labels, 0, -1, 1);
                if (title != null) {
                    if (tag == null) {
                        W.Text(labels, _s.FontBody, KTheme.Bone, title, align: TextAlignmentOptions.MidlineLeft).Wrap = true;
                    } else {
                        var line = Ui.Row(labels, 8, -1);
                        W.Text(line, _s.FontBody, KTheme.Bone, title, align: TextAlignmentOptions.MidlineLeft);
                        W.Tag(line, _s.FontSmall, out _).Set(tag);
                    }
                }

                if (sub != null) {
                    W.Text(labels, _s.FontSmall, KTheme.Muted, sub, align: TextAlignmentOptions.MidlineLeft).Wrap = true;
                }

                // Recounted on each added row, so after three rows the bar reads "3 settings ·
                // folded", and after one "1 setting · folded".
                _barText.Set($"{_rows} {(_rows == 1 ? "setting" : "settings")} · folded");
                // A wide row returns the label column for content; otherwise a ControlWidth-wide
                // slot is added to the right for the caller's control.
                return wide ? labels : Ui.Size(Ui.Row(row, 6, -1), ControlWidth);
            }

            /// <summary>
            /// Remove returns false when the title is absent, so the fold flips either way. It then
            /// saves, closes any open popup and repaints.
            /// </summary>
            private void Toggle() {
                if (!Fold.Remove(_title)) {
                    Fold.Add(_title);
                }

                SaveFolded();
                KPopup.CloseAny();
                Paint();
            }

            private void Paint() {
                var folded = Fold.Contains(_title);
                // Chevron angle 0 when folded, -90 when open.
                KitChevron.Point(_chevron, folded ? 0 : -90);
                _list.gameObject.SetActive(!folded);
                _bar.gameObject.SetActive(folded);
            }

            private readonly KScale _s;
            private readonly string _title;
            private readonly RectTransform _list;
            private readonly RectTransform _bar;
            private readonly Image _chevron;
            private readonly KText _barText;
            private int _rows;
        }

        /// <summary>
        /// Width of the control slot on the right of each non-wide row.
        /// </summary>
        private const float ControlWidth = 200;
    }
}

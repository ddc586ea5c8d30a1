/*
 * Builds and maintains the top bar in two layouts: across, which is one row, and stacked, which is
 * one column. Each layout is a Bar built the first time it is chosen, and each keeps its collapse
 * flag in its own config entry. Bind must run first, because Start returns early while the layout
 * entry is null or the kit host is not ready. Start subscribes to store, link and scale events
 * once, hides the other layout's bar, then builds, shows and draws the chosen one. Those events
 * come back through Refresh, and each Bar's Draw reads config, link state and HUD data to set its
 * controls.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using PrivaFen.Config;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

internal static class TopBar {
    /// <summary>
    /// Config section that holds all three entries bound below.
    /// </summary>
    const string Section = "QualeniaTopBar";
    /// <summary>
    /// Kept apart from the stacked flag so each layout remembers its own collapse state; it is
    /// handed to that layout's Bar at construction.
    /// </summary>
    static ConfigEntry<bool> _acrossCollapsed;
    static ConfigEntry<bool> _stackedCollapsed;
    static ConfigEntry<TopBarLayout> _layout;
    static Bar _across;
    static Bar _stacked;
    /// <summary>
    /// Guards the subscriptions in Start, which runs again on every layout change, so handlers are
    /// added only once.
    /// </summary>
    static bool _hooked;

    internal static void Bind(ConfigFile cfg) {
        // Each entry is bound only while still null, so a later Bind call keeps the entries from
        // the first one.
        _layout ??= cfg.Bind(Section, "Layout", TopBarLayout.Across, "The top bar's layout, across or stacked.");
        _acrossCollapsed ??= cfg.Bind(Section, "AcrossCollapsed", false, "The across top bar is collapsed.");
        _stackedCollapsed ??= cfg.Bind(Section, "StackedCollapsed", false, "The stacked top bar is collapsed.");
    }

    internal static TopBarLayout Layout {
        // Reads as Across until Bind has run.
        get => _layout?.Value ?? TopBarLayout.Across;
        set {
            // Does nothing before Bind or when the value is unchanged, so Start is not rerun for a
            // no-op set.
            if (_layout == null || _layout.Value == value) return;
            _layout.Value = value;
            Start();
        }
    }

    internal static bool Locked {
        // Reports the pin of the current layout's bar; it is false while that bar has not been
        // built.
        get => (Layout == TopBarLayout.Across ? _across : _stacked)?.Frame.Pinned == true;
        set {
            // Pins only the current layout's bar; if that bar is not built yet, the value is
            // dropped.
            Bar bar = Layout == TopBarLayout.Across ? _across : _stacked;
            if (bar == null) return;
            bar.Frame.Pinned = value;
            Refresh();
        }
    }

    // Each layout is built the first time it is chosen; only one shows, the
    // other is hidden.
    internal static void Start() {
        // Returning here makes early calls harmless; a later call after the host is ready and Bind
        // has run does the work.
        if (!KitHost.Ready || _layout == null) return;
        // Any failure while building or drawing is logged as a warning instead of escaping to the
        // caller.
        try {
            UiScale.Apply();
            if (!_hooked) {
                _hooked = true;
                QualeniaStore.Changed += OnStore;
                QualeniaStore.Eclipse.Changed += OnStore;
                QualeniaLink.Changed += Refresh;
                UiScale.Changed += Refresh;
            }
            bool across = Layout == TopBarLayout.Across;
            // Hiding the other bar matters because Refresh redraws only visible frames, so the
            // hidden layout stops updating.
            if (across) _stacked?.Frame.Hide();
            else _across?.Frame.Hide();
            // Built once per layout with its own collapse entry (false means across); later
            // switches reuse the existing Bar.
            var bar = across ? _across ??= new Bar(false, _acrossCollapsed) : _stacked ??= new Bar(true, _stackedCollapsed);
            bar.Frame.Show();
            bar.Draw();
        } catch (System.Exception e) { KitLog.Warn($"the top bar failed: {e}"); }
    }

    internal static void Refresh() {
        // Each bar is redrawn only while its frame is visible.
        if (_across?.Frame.Visible == true) _across.Draw();
        if (_stacked?.Frame.Visible == true) _stacked.Draw();
    }

    /// <summary>
    /// Both the main store and the Eclipse store route here; only the "link" and "fam" sections
    /// cause a redraw.
    /// </summary>
    static void OnStore(string section) { if (section is "link" or "fam") Refresh(); }

    // One bar: a lock toggle, the K UI title button and a collapse arrow, with
    // the character menu (or its stacked buttons) behind it.
    sealed class Bar {
        internal readonly Frame Frame;
        readonly bool _stackedLayout;
        readonly Binding _fam;
        readonly ConfigEntry<bool> _collapsed;
        readonly KIconButton _lock;
        readonly CanvasGroup _lockFade;
        readonly KDot _dot;
        readonly Image _arrow;
        readonly RectTransform _body;
        readonly RectTransform _prestige;
        readonly KSwitch _combatSwitch;
        readonly KText _combatStacked;
        readonly KText _size;
        readonly RectTransform _combatStackedRect;
        /// <summary>
        /// Known fam combat state, or null when it is unknown; Draw sets it and ToggleCombat reads
        /// it.
        /// </summary>
        bool? _combatOn;

        void FadeLock() {
            // Alpha is 1 only when the pointer is over the UI and the topmost frame under it is
            // this bar, so a window covering the bar hides the lock.
            float target = Kit.Kit.PointerOver && Frames.HitTest(Kit.Kit.Pointer) == Frame ? 1 : 0;
            // Runs every tick, so the alpha is written only when it changes.
            if (_lockFade.alpha != target) _lockFade.alpha = target;
        }

        /// <summary>
        /// Every menu made by Menu is added here.
        /// </summary>
        readonly List<KMenu> _menus = [];

        internal Bar(bool stacked, ConfigEntry<bool> collapsed) {
            _stackedLayout = stacked;
            _collapsed = collapsed;
            // Each layout has its own layout key and default place: across at top centre, 6 px
            // down; stacked 560 px left of centre, 60 px down. The frame fits its content and
            // cannot be resized.
            Frame = Frame.Create(new FrameSpec {
                LayoutKey = stacked ? "QualeniaTopBarStacked" : "QualeniaTopBarAcross",
                Title = "Top bar",
                Anchor = new Vector2(0.5f, 1),
                Pivot = new Vector2(0.5f, 1),
                DefaultPos = stacked ? new Vector2(-560, -60) : new Vector2(0, -6),
                DefaultSize = stacked ? new Vector2(60, 300) : new Vector2(640, 32),
                MinSize = new Vector2(40, 24),
                Framed = false,
                Resizable = false,
                FitWidth = true,
                FitHeight = true,
                Background = new Color(0.06f, 0.065f, 0.07f, 0.94f)
            });

            // Binding on the "fam" section with an empty callback; Draw sets its Enabled from the
            // combat-button setting.
            _fam = new Binding(Frame, ["fam"], _ => { });

            // Across is one row, stacked is one column of rows.
            RectTransform row = stacked ? Ui.Column(Frame.Content, 4, false) : Ui.Row(Frame.Content, 6, 30);
            var rowPad = new RectOffset();
            // Across pads 6 at the sides and 1 above and below, so a 30-high row fills the 32-high
            // default bar (30 + 1 + 1); stacked pads 5 and 6.
            rowPad.left = rowPad.right = stacked ? 5 : 6;
            rowPad.top = rowPad.bottom = stacked ? 6 : 1;
            if (stacked) {
                VerticalLayoutGroup layout = row.GetComponent<VerticalLayoutGroup>();
                layout.padding = rowPad;
                layout.childAlignment = TextAnchor.UpperCenter;
            } else {
                HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
                layout.padding = rowPad;
                layout.childAlignment = TextAnchor.MiddleLeft;
            }

            // The lock leads each layout; stacked, it shares a row with the dot.
            RectTransform locks = stacked ? Ui.Row(row, 4, 24) : row;
            // The click flips the pin and redraws at once so the lock colour and tip follow.
            _lock = Ui.IconButton(locks, KGlyph.Lock, 22, () => {
                Frame.Pinned = !Frame.Pinned;
                Draw();
            });
            // Clear until the pointer is over the bar.
            _lockFade = _lock.Rect.gameObject.AddComponent<CanvasGroup>();
            _lockFade.alpha = 0;
            // FadeLock then runs on every host tick.
            KitHost.Tick += FadeLock;

            if (stacked) {
                _dot = Ui.Dot(locks, 8);
                KText title = Ui.Text(row, KTheme.FontSmall + 1, KTheme.Bone, TextAlignmentOptions.Center);
                title.Style = FontStyles.Bold;
                // The UI part is coloured with a TMP color tag built from the Ember theme colour.
                title.Set("K<color=" + KTheme.HexOf(KTheme.Ember) + ">UI</color>");
                Ui.Size(title.Rect, 48, 18);
                OpensOverview(title);
            } else {
                KText title = Ui.Text(row, KTheme.FontSmall + 1, KTheme.Bone, TextAlignmentOptions.MidlineLeft);
                title.Style = FontStyles.Bold;
                title.Tmp.characterSpacing = 6;
                title.Set("QUALENIA<color=" + KTheme.HexOf(KTheme.Ember) + ">UI</color>");
                OpensOverview(title);
                _dot = Ui.Dot(row, 8);
            }

            // An arrow that turns to show the collapse state.
            RectTransform arrow = Ui.Size(Ui.Node(row, "Collapse"), 22, 22);
            var arrowFill = arrow.gameObject.AddComponent<Image>();
            arrowFill.sprite = KitSprites.Rounded;
            arrowFill.type = Image.Type.Sliced;
            arrowFill.color = KTheme.Charcoal;
            Button arrowPress = arrow.gameObject.AddComponent<Button>();
            arrowPress.targetGraphic = arrowFill;
            arrowPress.navigation = new Navigation { mode = Navigation.Mode.None };
            arrowPress.onClick.AddListener((UnityEngine.Events.UnityAction)(() => {
                // Writing the config entry keeps the collapse across sessions; open popups are
                // closed so none stays over the hidden body.
                _collapsed.Value = !_collapsed.Value;
                KPopup.CloseAny();
                Draw();
            }));
            // The chevron is centred in the 22 by 22 box; Draw sets its angle.
            _arrow = KitChevron.Add(arrow, 11, false);
            _arrow.rectTransform.anchorMin = _arrow.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            _arrow.rectTransform.anchoredPosition = Vector2.zero;

            // Everything under _body is what Draw hides when the bar is collapsed.
            _body = stacked ? Ui.Column(row, 3, false) : Ui.Row(row, 4, 30);
            if (stacked) _body.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperCenter;
            else _body.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;

            // Menus that open the character window's sections and toggle HUDs.
            // Prestige shows as the settings allow.
            Menu("Character", 1, 0, m => m
                .Item("Overview", () => CharacterWindow.Open(WindowSection.Overview))
                .Item("Class", () => CharacterWindow.Open(WindowSection.Character, CharacterTab.Class))
                .Item("Weapon", () => CharacterWindow.Open(WindowSection.Character, CharacterTab.Weapon))
                .Item("Blood", () => CharacterWindow.Open(WindowSection.Character, CharacterTab.Blood))
                .Item("Professions", () => CharacterWindow.Open(WindowSection.Character, CharacterTab.Professions))
                .Separator()
                .Check("Character HUD", () => Huds.IsOpen(HudKind.Character), on => ShowHud(HudKind.Character, on))
                .Check("Corner Compact", () => Huds.IsOpen(HudKind.CornerCompact), on => ShowHud(HudKind.CornerCompact, on))
                .Check("Line Compact", () => Huds.IsOpen(HudKind.LineCompact), on => ShowHud(HudKind.LineCompact, on))
            );
            // The two numbers are a column and row in nav_icons_atlas.png, used only for the
            // stacked layout's icon.
            Menu("Familiars", 2, 0, m => m
                .Item("Familiars", () => CharacterWindow.Open(WindowSection.Familiars))
                .Separator()
                .Check("Familiar HUD", () => Huds.IsOpen(HudKind.Familiar), on => ShowHud(HudKind.Familiar, on))
            );
            Menu("Quests", 0, 1, m => m
                .Item("Quests", () => CharacterWindow.Open(WindowSection.Quests))
                .Separator()
                .Check("Quest HUD", () => Huds.IsOpen(HudKind.Quest), on => ShowHud(HudKind.Quest, on))
            );
            // Kept so Draw can show or hide it from the prestige setting.
            _prestige = Menu("Prestige", 1, 1, m => m
                .Item("Prestige", () => CharacterWindow.Open(WindowSection.Prestige))
            );

            if (stacked) {
                // A 40 by 1 divider between the menus and the stacked action buttons.
                RectTransform rule = Ui.Size(Ui.Node(_body, "Rule"), 40, 1);
                Ui.Fill(rule, "Line", KTheme.Hex(0x33393A));

                // Its label is left empty here; Draw fills it with the combat state.
                _combatStackedRect = StackedButton(_body, null, KGlyph.Swords, ToggleCombat, out _combatStacked);

                StackedButton(_body, KitSprites.Cell("nav_icons_atlas.png", 2, 1), null, () => CharacterWindow.Open(WindowSection.Settings), out KText settings);
                settings.Set("Settings");

                // Its label is set by Draw to the current UI scale.
                StackedButton(_body, null, KGlyph.Plus, NextSize, out _size);
            } else {
                // The switch's new value is ignored; ToggleCombat works from _combatOn instead.
                _combatSwitch = new KSwitch(_body, "Combat", _ => ToggleCombat());
                Ui.IconButton(_body, KGlyph.Gear, 24, () => CharacterWindow.Open(WindowSection.Settings)).Tip = "Settings";
                // Only the label is kept, so Draw can write the scale into it.
                _size = new KButton(_body, 24, KButtonStyle.Subtle, false, NextSize).Label;
            }
        }

        // A click on the title opens the overview, or hides the window when it
        // is already open.
        static void OpensOverview(KText mark) {
            // The text must take raycasts, or the added Button never receives the click.
            mark.Tmp.raycastTarget = true;
            var hit = mark.Rect.gameObject.AddComponent<Button>();
            hit.targetGraphic = mark.Tmp;
            hit.transition = Selectable.Transition.None;
            hit.navigation = new Navigation { mode = Navigation.Mode.None };
            hit.onClick.AddListener((UnityEngine.Events.UnityAction)(() => {
                if (CharacterWindow.IsOpen) CharacterWindow.Hide();
                else CharacterWindow.Open(WindowSection.Overview);
            }));
        }

        // Adds a top bar menu button at a grid cell and wires its popup.
        RectTransform Menu(string label, int col, int row, System.Action<KMenu> fill) {
            // The click lambdas capture menu before it is assigned below; Open's null check covers
            // a click before then.
            KMenu menu = null;
            // The stacked button is its own column with the label under the
            // icon. The across one is a row with the label at the left.
            RectTransform btn;
            if (_stackedLayout) {
                btn = StackedButton(_body, KitSprites.Cell("nav_icons_atlas.png", col, row), null,
                    () => Open(menu), out KText name);
                name.Set(label);
            } else {
                btn = Ui.Size(Ui.Row(_body, 5, 26), -1, 26);
                var bg = btn.gameObject.AddComponent<Image>();
                bg.sprite = KitSprites.Rounded;
                bg.type = Image.Type.Sliced;
                bg.color = KTheme.Charcoal;
                Button press = btn.gameObject.AddComponent<Button>();
                press.targetGraphic = bg;
                press.navigation = new Navigation { mode = Navigation.Mode.None };
                press.onClick.AddListener((UnityEngine.Events.UnityAction)(() => Open(menu)));
                HorizontalLayoutGroup layout = btn.GetComponent<HorizontalLayoutGroup>();
                var padding = new RectOffset();
                padding.left = 9;
                padding.right = 7;
                layout.padding = padding;
                Ui.Text(btn, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.MidlineLeft).Set(label);
                KitChevron.Add(btn, 9, true);
            }
            // The menu is built after its button exists, and fill adds its items once.
            menu = new KMenu(btn, 190, 24, _stackedLayout);
            fill(menu);
            _menus.Add(menu);
            return btn;
        }

        static void Open(KMenu menu) => menu?.Toggle();

        static RectTransform StackedButton(Transform parent, Sprite icon, KGlyph? glyph, System.Action onClick, out KText label) {
            // Each stacked button is a 48 by 44 column: a 22 px atlas icon or an 18 px glyph above
            // a 46 by 12 label.
            RectTransform col = Ui.Size(Ui.Column(parent, 1, false), 48, 44);
            var bg = col.gameObject.AddComponent<Image>();
            bg.sprite = KitSprites.Rounded;
            bg.type = Image.Type.Sliced;
            bg.color = KTheme.Charcoal;
            Button press = col.gameObject.AddComponent<Button>();
            press.targetGraphic = bg;
            press.navigation = new Navigation { mode = Navigation.Mode.None };
            press.onClick.AddListener((UnityEngine.Events.UnityAction)(() => onClick?.Invoke()));
            VerticalLayoutGroup layout = col.GetComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            var padding = new RectOffset();
            padding.top = 4;
            padding.bottom = 3;
            layout.padding = padding;
            if (icon != null) Ui.Icon(col, icon, 22);
            else {
                Image glyphImage = Ui.Size(Ui.Node(col, "Glyph"), 18, 18).gameObject.AddComponent<Image>();
                // A null glyph with no icon falls back to the gear glyph.
                glyphImage.sprite = KitGlyphs.Get(glyph ?? KGlyph.Gear);
                glyphImage.color = KTheme.Silver;
                glyphImage.raycastTarget = false;
            }
            label = Ui.Text(col, KTheme.FontSmall - 3, KTheme.Silver, TextAlignmentOptions.Center);
            Ui.Size(label.Rect, 46, 12);
            return col;
        }

        static void ShowHud(HudKind kind, bool on) {
            if (on) Huds.Show(kind); else Huds.Hide(kind);
        }

        // Steps to the next UI scale.
        static void NextSize() => UiScale.Next();

        void ToggleCombat() {
            // With a known state, it asks the link to set the opposite value; when the state is
            // unknown or Act returns false, it sends the ".fam c" chat command instead.
            if (_combatOn is { } on && QualeniaLink.Act("fam.combat", new Dictionary<string, object> { ["on"] = !on })) return;
            MessageService.EnqueueMessage(".fam c");
        }

        internal void Draw() {
            bool collapsed = _collapsed.Value;
            // SetActive is called only when the body's state differs from what collapse needs.
            if (_body.gameObject.activeSelf == collapsed) _body.gameObject.SetActive(!collapsed);
            // Stacked points -90 when collapsed and 90 when open; across points 0 when collapsed
            // and 180 when open.
            KitChevron.Point(_arrow, _stackedLayout ? collapsed ? -90 : 90 : collapsed ? 0 : 180);
            _lock.Set(KGlyph.Lock, Frame.Pinned ? KTheme.Gold : KTheme.Muted, Frame.Pinned ? KTheme.Gold : KTheme.Iron);
            _lock.Tip = Frame.Pinned ? "Locked: click to unlock" : "Lock the top bar in place";

            QualeniaLinkState link = QualeniaStore.State;
            // Live is good, Reconnecting is a warning, any other state is silver.
            _dot.Color = link == QualeniaLinkState.Live ? KTheme.Good
                       : link == QualeniaLinkState.Reconnecting ? KTheme.Warn
                       : KTheme.Silver;
            // The lock, arrow and dot above are drawn even when collapsed; the hidden body is not
            // updated until the bar is expanded again.
            if (collapsed) return;

            _prestige.gameObject.SetActive(Settings.IsPrestigeButtonEnabled);
            _fam.Enabled = Settings.IsCombatButtonEnabled;
            QualeniaSections.Fam fam = HudData.Fam;
            // linked is false when HudData reports the fam section as served by Eclipse.
            bool linked = !HudData.OnEclipseFor("fam");
            // _combatOn is null unless the link serves fam and a fam is present. A null value makes
            // ToggleCombat go straight to the chat command, and the labels fall back to plain
            // "Combat".
            _combatOn = linked ? fam?.Combat : null;
            // The combat control needs the setting, a bound fam, and either the link or a fallback
            // that is not read-only.
            bool show = Settings.IsCombatButtonEnabled && fam != null && fam.Bound
                && (linked || CharacterActions.Fallback != FallbackActions.ReadOnly);
            if (_stackedLayout) {
                _combatStackedRect.gameObject.SetActive(show);
                // For example, a fam with combat on shows "Combat on" in the good colour; when the
                // state is unknown the label is just "Combat" in silver.
                _combatStacked.Set(_combatOn == true ? "Combat on" : _combatOn == false ? "Combat off" : "Combat");
                _combatStacked.Color = _combatOn == true ? KTheme.Good : KTheme.Silver;
            } else {
                _combatSwitch.Visible = show;
                // An unknown state shows the switch as off.
                _combatSwitch.On = _combatOn == true;
            }
            _size.Set(UiScale.Current);
        }
    }
}

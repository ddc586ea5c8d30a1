/*
 * Builds a two-column class browser: a list of every configured class on the left, and a scrolling
 * detail column on the right with hero, class-change, stat synergy, on-hit and Shift spell panels
 * for the class being shown. The constructor creates all widgets once and hides the root. SetShown
 * toggles visibility, the frame binding and the QualeniaLink subscription together. Draw re-reads
 * Config and Char, settles which class key is shown, refreshes the rows and then runs each section
 * drawer. Select, SelectSpell, Change and Equip update state and redraw, and the keys Change and
 * Equip send to CharacterActions are matched against PendingKey to label the buttons.
 */
namespace PrivaFen.Window;

using System.Collections.Generic;
using Kit;
using Services;
using UnityEngine;
using UnityEngine.UI;
using static PrivaFen.Window.W;
using static WindowData;

/// The Class page: every loaded class on the left, the selected one on the
/// right.
internal sealed class ClassPage : IWindowPage {
    private readonly KScale _s;
    private readonly Binding _binding;
    /// <summary>
    /// Key of the class shown on the right, which may differ from the player's own class; Draw
    /// replaces it when it is null or no longer in the config.
    /// </summary>
    private string _shown;
    /// <summary>
    /// Index into the shown class's Spells, or -1 for none; Select resets it and DrawSpells picks a
    /// default for the player's own class.
    /// </summary>
    private int _selectedSpell = -1;
    /// <summary>
    /// Tiles and their rows only grow, by one row of four tiles at a time, and surplus ones are
    /// hidden rather than destroyed.
    /// </summary>
    private readonly List<SynergyTile> _tiles = new();
    private readonly List<RectTransform> _tileRows = new();
    /// <summary>
    /// Dims the whole page to 0.6 alpha while the data is Stale.
    /// </summary>
    private readonly CanvasGroup _fade;

    private readonly KText _count;
    private readonly KRows<ClassRow> _rows;
    private readonly KIcon _heroIcon;
    private readonly KText _heroName;
    private readonly KText _heroTag;
    private readonly KText _heroMeta;
    private readonly KText _play;
    private readonly KText _flavour;
    private readonly RectTransform _changePanel;
    private readonly KText _changeText;
    private readonly KButton _change;
    private readonly KText _synTitle;
    private readonly RectTransform _synGrid;
    private readonly KText _hitNote;
    private readonly KText _hitText;
    private readonly RectTransform _chain;
    private readonly KIcon _procA, _procB;
    private readonly KText _procAName, _procBName;
    private readonly KText _spellNote;
    private readonly KText _spellFoot;
    private readonly KSwitch _shift;
    private readonly RectTransform _spellRow;
    private readonly RectTransform _spellFootRow;
    private readonly KButton _equip;
    /// <summary>
    /// Grows to the largest spell count drawn so far; cards past the current class's count are
    /// hidden.
    /// </summary>
    private readonly List<SpellCard> _spells = new();

    public RectTransform Root { get; }

    internal ClassPage(Transform host, Frame frame, KScale s) {
        _s = s;
        // Stretched to fill the host with zero offsets.
        Root = Ui.Row(host, s.Gap, -1);
        Root.anchorMin = Vector2.zero;
        Root.anchorMax = Vector2.one;
        Root.offsetMin = Root.offsetMax = Vector2.zero;
        // Lets both columns take the full height of the page.
        Root.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        _fade = Root.gameObject.AddComponent<CanvasGroup>();

        RectTransform leftPanel = Panel(Root, s.Pad, s.Gap);
        Ui.Size(leftPanel, 240, -1, 0);
        Flex(leftPanel, 0, 1);

        RectTransform head = Row(leftPanel, 6, 20, 0);
        Flex(Eyebrow(head, s.FontSmall, "Classes").Rect, 1, 0);
        _count = Text(head, s.FontSmall - 1, KTheme.Muted, align: TMPro.TextAlignmentOptions.MidlineRight);

        KScroll list = new(leftPanel, 2);
        // Each ClassRow receives this page, so a row can reach back into it.
        _rows = new(
            list.Content,
            p => new ClassRow(p, s, this),
            r => r.Rect
        );

        // The right side scrolls too, so its content never runs past the
        // bottom edge.
        KScroll detailScroll = new(Root, s.Gap);
        detailScroll.FillViewport();
        RectTransform detail = detailScroll.Content;

        // Hero ----------------------------------------------------------------
        RectTransform hero = Row(detail, 16, -1);
        Image heroChrome = hero.gameObject.AddComponent<Image>();
        heroChrome.sprite = KitSprites.Rounded;
        heroChrome.type = Image.Type.Sliced;
        heroChrome.color = KTheme.Hex(0x192226);
        heroChrome.raycastTarget = false;
        Ui.Outline(hero, KTheme.PanelEdge);
        W.Pad(hero.GetComponent<HorizontalLayoutGroup>(), 18, 18, 12, 12);
        hero.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
        _heroIcon = Ui.Icon(hero, null, 60);

        RectTransform heroText = Flex(Column(hero, 5), 1, 0);
        _heroName = Text(heroText, s.FontTitle + 5, KTheme.Bone,
            style: TMPro.FontStyles.Bold | TMPro.FontStyles.SmallCaps, align: TMPro.TextAlignmentOptions.MidlineLeft);
        _heroName.Tmp.characterSpacing = 6;
        RectTransform tags = Row(heroText, 10, -1);
        _heroTag = Tag(tags, s.FontSmall - 1, out _);
        _heroMeta = Text(tags, s.FontSmall + 1, KTheme.Silver, align: TMPro.TextAlignmentOptions.MidlineLeft);
        _play = Text(heroText, s.FontBody, KTheme.Bone, align: TMPro.TextAlignmentOptions.MidlineLeft);
        _play.Wrap = true;
        _flavour = Text(heroText, s.FontBody, KTheme.Gold,
            style: TMPro.FontStyles.Italic, align: TMPro.TextAlignmentOptions.MidlineLeft);
        _flavour.Wrap = true;

        // Changing -------------------------------------------------------------
        _changePanel = Panel(detail, s.Pad, 0);
        RectTransform changeRow = Row(_changePanel, 10, -1);
        _changeText = Text(changeRow, s.FontSmall + 1, KTheme.Silver,
            align: TMPro.TextAlignmentOptions.MidlineLeft);
        _changeText.Wrap = true;
        Flex(_changeText.Rect, 1, 0);
        // Its ArmedText, set in DrawChange, is the label shown while the button waits for a second
        // click; Change runs on the confirmed click.
        _change = new KButton(changeRow, s.Control, KButtonStyle.Danger, true, Change);

        // Synergy --------------------------------------------------------------
        RectTransform synPanel = Panel(detail, s.Pad, s.Gap);
        RectTransform synHead = Row(synPanel, 8, 24, 0);
        _synTitle = Text(synHead, s.FontTitle, KTheme.Bone, align: TMPro.TextAlignmentOptions.MidlineLeft);
        Spacer(synHead);
        Text(synHead, s.FontSmall - 1, KTheme.Muted,
            $"<color={W.Hex(KTheme.Weapon)}>weapon</color> · " +
            $"<color={W.Hex(KTheme.BloodBar)}>blood</color>", align: TMPro.TextAlignmentOptions.MidlineRight);
        _synGrid = Column(synPanel, 6);

        // On-hit ---------------------------------------------------------------
        RectTransform hitPanel = Panel(detail, s.Pad, s.Gap);
        RectTransform hitHead = Row(hitPanel, 8, 24, 0);
        Flex(Text(hitHead, s.FontTitle, KTheme.Bone, "On-hit sequence",
            align: TMPro.TextAlignmentOptions.MidlineLeft).Rect, 1, 0);
        _hitNote = Text(hitHead, s.FontSmall, KTheme.Muted, align: TMPro.TextAlignmentOptions.MidlineRight);

        _chain = Row(hitPanel, 12, -1);
        (_procA, _procAName) = Proc(_chain, s);
        Ui.Icon(_chain, KitGlyphs.Get(KGlyph.Arrow), 18).Color = KTheme.Hex(0x8A6E48);
        (_procB, _procBName) = Proc(_chain, s);
        _hitText = Text(_chain, s.FontSmall, KTheme.Silver, align: TMPro.TextAlignmentOptions.MidlineLeft);
        _hitText.Wrap = true;
        Flex(_hitText.Rect, 1, 0);

        // Spells ---------------------------------------------------------------
        RectTransform spellPanel = Flex(Panel(detail, s.Pad, s.Gap), 1, 1);
        RectTransform spellHead = Row(spellPanel, 10, 24, 0);
        Text(spellHead, s.FontTitle, KTheme.Bone, "Shift spells",
            align: TMPro.TextAlignmentOptions.MidlineLeft);
        Spacer(spellHead);
        _spellNote = Text(spellHead, s.FontSmall, KTheme.Muted, align: TMPro.TextAlignmentOptions.MidlineRight);

        // Toggling calls SetShift, which writes the shiftLock preference.
        _shift = new KSwitch(spellHead, "Shift spell", SetShift);

        _spellRow = Row(spellPanel, 7, -1);
        _spellRow.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        Flex(_spellRow, 1, 0);

        _spellFootRow = Row(spellPanel, 10, s.Control);
        _spellFoot = Text(_spellFootRow, s.FontSmall, KTheme.Silver, align: TMPro.TextAlignmentOptions.MidlineLeft);
        Flex(_spellFoot.Rect, 1, 0);
        _equip = new KButton(_spellFootRow, s.Control, KButtonStyle.Secondary, false, Equip);

        // Redraws when the "char" or "config" data changes; starts disabled until SetShown(true).
        _binding = new Binding(frame, new[] { "char", "config" }, _ => { Draw(); });
        _binding.Enabled = false;
        // Stays subscribed for the page's lifetime, unlike QualeniaLink.Changed; Draw's
        // activeInHierarchy guard makes calls while hidden do nothing.
        CharacterActions.Changed += Draw;
        Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds one rounded chip with a 30-pixel icon and a name, and is called twice for the two
    /// on-hit procs.
    /// </summary>
    private static (KIcon, KText) Proc(Transform chain, KScale s) {
        RectTransform p = Row(chain, 8, 42, 10);
        Image chrome = p.gameObject.AddComponent<Image>();
        chrome.sprite = KitSprites.Rounded;
        chrome.type = Image.Type.Sliced;
        chrome.color = KTheme.Hex(0x1B2023);
        chrome.raycastTarget = false;
        Ui.Outline(p, KTheme.PanelEdge);
        KIcon icon = Ui.Icon(p, null, 30);
        KText name = Text(p, s.FontSmall, KTheme.Bone, align: TMPro.TextAlignmentOptions.MidlineLeft);
        return (icon, name);
    }

    /// <summary>
    /// Visibility, the binding and the DrawShift subscription are switched together, so a hidden
    /// page does no redraw work.
    /// </summary>
    public void SetShown(bool shown) {
        Root.gameObject.SetActive(shown);
        _binding.Enabled = shown;
        if (shown) QualeniaLink.Changed += DrawShift;
        else QualeniaLink.Changed -= DrawShift;
    }

    /// <summary>
    /// Removes every subscription the page made; removing a handler that is not attached has no
    /// effect in C#.
    /// </summary>
    public void Dispose() {
        _binding.Dispose();
        CharacterActions.Changed -= Draw;
        QualeniaLink.Changed -= DrawShift;
    }

    /// <summary>
    /// Reselecting the same class returns early, so the spell selection survives; switching disarms
    /// any armed button and clears the spell choice.
    /// </summary>
    internal void Select(string key) {
        if (key == _shown) return;
        KButton.DisarmAny();
        _shown = key;
        _selectedSpell = -1;
        Draw();
    }

    internal void SelectSpell(int index) {
        if (index == _selectedSpell) return;
        _selectedSpell = index;
        Draw();
    }

    /// <summary>
    /// An empty list stands in when no config is loaded; Mine is null when there is no character or
    /// it has no class.
    /// </summary>
    private static List<QualeniaSections.ClassDef> Classes => Config?.Classes ?? new();
    private static string Mine => Char?.Class;

    private void Draw() {
        // Bindings and events can still fire while the page is hidden, so this returns early in
        // that case.
        if (!Root.gameObject.activeInHierarchy) return;
        _fade.alpha = Stale ? 0.6f : 1;
        List<QualeniaSections.ClassDef> all = Classes;
        string mine = Mine;

        // When the shown key is missing or stale, falls back to the player's class, else the first
        // class, else null; with classes [A, B] and no class of one's own, a stale key becomes A.
        if (_shown == null || all.Find(c => c.Key == _shown) == null)
            _shown = mine ?? (all.Count > 0 ? all[0].Key : null);

        // Each row gets the class plus the player's and the shown key, so it can mark both.
        for (int i = 0; i < all.Count; i++) _rows.Show(i).Set(all[i], mine, _shown);
        _rows.Trim(all.Count);
        _count.Set(all.Count.ToString());

        // cls is null when nothing is shown or Config.Class finds no match; every drawer below
        // handles null.
        QualeniaSections.ClassDef cls = _shown == null ? null : Config?.Class(_shown);
        DrawHero(cls, mine);
        DrawChange(cls, mine);
        DrawSynergy(cls);
        DrawOnHit(cls);
        DrawSpells(cls, mine);
    }

    // -- Sections ------------------------------------------------------------

    private void DrawHero(QualeniaSections.ClassDef cls, string mine) {
        // Level and prestige are shown only for the player's own class.
        bool yours = cls != null && cls.Key == mine;
        _heroIcon.Sprite = cls == null ? null : WindowIcons.Sigil(cls.Key);
        _heroName.Set(cls?.Name ?? "No class data yet");
        _heroName.Color = cls == null ? KTheme.Dim : Hud.HudData.ClassColor(cls.Key);
        _heroTag.Set(yours ? "Your class" : "Preview");

        ClassText extra = cls == null ? null : ClassText.For(cls.Key);
        string school = extra?.School == null ? "" : extra.School + " school";
        string level = yours && Char?.Level is { } l
            ? $"Level {l}" + (Char.Prestige is { } p ? $" · Prestige {p}" : "")
            : "";
        // Joins with " · " only when both parts are present, e.g. "Frost school · Level 40 ·
        // Prestige 2"; when one is empty the other appears alone.
        _heroMeta.Set(school.Length > 0 && level.Length > 0 ? school + " · " + level : school + level);

        _play.Set(extra?.Play ?? "");
        // Play and flavour lines hide when the class has no ClassText entry.
        _play.Visible = extra != null;
        _flavour.Set(extra?.Flavour ?? "");
        _flavour.Visible = extra != null;
    }

    /// <summary>
    /// Ties a pending action to the shown class, so "Changing…" appears only while viewing the
    /// class being changed to.
    /// </summary>
    private string ChangeKey => "class:" + _shown;

    private void DrawChange(QualeniaSections.ClassDef cls, string mine) {
        // Hidden for the player's own class; with no class yet the action is class.select and
        // free, otherwise class.change with a cost.
        bool show = cls != null && cls.Key != mine;
        _changePanel.gameObject.SetActive(show);
        if (!show) return;
        bool changing = mine != null;
        string act = changing ? "class.change" : "class.select";
        string cost = ChangeCost();

        _changeText.Set(changing
            ? $"You are a <b><color={W.Hex(Hud.HudData.ClassColor(mine))}>{Hud.HudData.ClassName(mine)}</color></b>. " +
              (OnEclipse ? "Class change cost unavailable in basic mode." : $"Changing class costs <b>{cost}</b>.")
            : "You have no class yet. Choosing one is free, and changing it later has a cost."
        );

        // The button hides when the action is not offered.
        bool showBtn = CharacterActions.Offered(act, true);
        _change.Visible = showBtn;
        if (!showBtn) return;
        ActionMode mode = CharacterActions.Mode;
        string idle = changing
            ? (OnEclipse ? $"Change to {cls.Name}" : $"Change to {cls.Name} · {cost}")
            : $"Choose {cls.Name}";
        // Label precedence: paused first, then pending for this class, then the idle text.
        _change.Text = mode == ActionMode.Paused ? (changing ? "Change" : "Choose") + " · paused while reconnecting"
            : CharacterActions.PendingKey == ChangeKey ? changing ? "Changing…" : "Choosing…"
            : idle;
        _change.ArmedText = changing && !OnEclipse
            ? $"Click again to become {cls.Name} · {cost}"
            : $"Click again to become {cls.Name}";
        // Clickable only in the Act or Chat modes and while no other action is busy.
        _change.Interactable = (mode == ActionMode.Act || mode == ActionMode.Chat) && !CharacterActions.Busy;
    }

    /// <summary>
    /// Eclipse gives "cost unavailable", no ClassChange entry gives "free", and a quantity is
    /// printed with group separators, e.g. 5000 becomes "5,000" before the item name.
    /// </summary>
    private static string ChangeCost() {
        if (OnEclipse) return "cost unavailable";
        QualeniaSections.Cost item = Config?.ClassChange;
        if (item == null) return "free";
        return item.Quantity is { } quantity ? $"{quantity:N0} {item.Name}" : item.Name;
    }

    private void DrawSynergy(QualeniaSections.ClassDef cls) {
        double mult = Config?.SynergyMultiplier ?? 1;
        // Invariant "0.##" formatting gives ×1.5 for 1.5 and ×2 for 2, whatever the user's locale.
        _synTitle.Set($"Stat synergy <color={W.Hex(KTheme.Xp)}>×{mult.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}</color>");

        // Weapon stats first, then the blood ones.
        List<(bool weapon, string name)> items = new();
        if (cls != null) {
            foreach (string s in cls.WeaponStats) items.Add((true, s));
            foreach (string s in cls.BloodStats) items.Add((false, s));
        }
        const int columns = 4;

        // Ceiling division: 6 stats give (6 + 3) / 4 = 2 rows, so 8 tiles exist and the last 2 are
        // hidden.
        int rows = (items.Count + columns - 1) / columns;
        while (_tileRows.Count < rows) {
            RectTransform row = Row(_synGrid, 6, _s.Row + 4);
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            _tileRows.Add(row);
            for (int i = 0; i < columns; i++) _tiles.Add(new SynergyTile(row, _s));
        }
        // Rows beyond those needed are hidden.
        for (int r = 0; r < _tileRows.Count; r++) _tileRows[r].gameObject.SetActive(r < rows);

        // Tiles were added four per row in order, so tile i sits in row i / 4, column i % 4.
        for (int i = 0; i < _tiles.Count; i++) {
            if (i >= items.Count) { _tiles[i].Visible = false; continue; }
            (bool weapon, string name) = items[i];
            _tiles[i].Visible = true;
            _tiles[i].Set(weapon, WindowIcons.Stat(weapon, name),
                Config?.Stat(weapon, name)?.Name ?? Spaced(name));
        }
    }

    private void DrawOnHit(QualeniaSections.ClassDef cls) {
        QualeniaSections.Named a = cls?.OnHitPrimary;
        QualeniaSections.Named b = cls?.OnHitSecondary;
        // The chain needs both procs; if either is missing the note reads "off on this server", or
        // Gap on Eclipse.
        bool any = a != null && b != null;
        _chain.gameObject.SetActive(any);
        if (!any) {
            _hitNote.Set(OnEclipse ? Gap : "off on this server");
            return;
        }
        // OnHitChance is a fraction, so 0.125 shows "12.5% chance on damage"; zero or less leaves
        // the note empty.
        _hitNote.Set(cls.OnHitChance > 0 ? $"{cls.OnHitChance * 100:0.#}% chance on damage" : "");
        _procA.Sprite = WindowIcons.Proc(cls.Key, false);
        _procB.Sprite = WindowIcons.Proc(cls.Key, true);
        string an = ClassText.OnHitName(a.Name), bn = ClassText.OnHitName(b.Name);
        _procAName.Set(an);
        _procBName.Set(bn);
        // OnHitDebuff decides whether the second proc lands on the target or the caster.
        _hitText.Set(
            $"If {an} is already active, the trigger applies {bn} to the {(cls.OnHitDebuff ? "target" : "caster")}.");
    }

    private void DrawSpells(QualeniaSections.ClassDef cls, string mine) {
        List<QualeniaSections.Spell> spells = cls?.Spells;
        bool yours = cls != null && cls.Key == mine;
        bool shiftFeature = Config?.Feature("shift") ?? false;

        // With no spells, only the note stays; the switch, cards and footer are hidden.
        if (spells == null || spells.Count == 0) {
            _spellNote.Set(OnEclipse ? Gap : "none on this server");
            _spellNote.Visible = true;
            _shift.Visible = false;
            _spellRow.gameObject.SetActive(false);
            _spellFootRow.gameObject.SetActive(false);
            return;
        }

        _spellRow.gameObject.SetActive(true);

        bool? shiftOn = ShiftLock;
        int prestige = Char?.Prestige ?? 0;
        // The equipped spell is read only for the player's class, and only when Shift is not known
        // to be off; an unknown (null) state still counts.
        QualeniaSections.Named shift = yours && shiftOn != false ? Char?.Shift : null;
        // Matched by Guid; -1 when nothing matches.
        int equipped = shift == null ? -1 : spells.FindIndex(x => x.Guid == shift.Guid);
        // Own class: defaults to the equipped spell, else the first. Other classes: no card is
        // selected.
        if (yours && _selectedSpell < 0)
            _selectedSpell = equipped >= 0 ? equipped : 0;
        if (!yours) _selectedSpell = -1;

        // Cards are created on demand and each keeps its index for SelectSpell.
        while (_spells.Count < spells.Count)
            _spells.Add(new SpellCard(_spellRow, _s, this, _spells.Count));
        for (int i = 0; i < _spells.Count; i++) {
            if (i >= spells.Count) {
                _spells[i].Visible = false;
                continue;
            }
            QualeniaSections.Spell spell = spells[i];
            bool unlocked = prestige >= spell.Prestige;
            _spells[i].Visible = true;
            // Status precedence: locked shows "prestige N", then "equipped", then "default" for
            // index 0, else "ready"; with prestige 1 a spell needing 2 reads "prestige 2".
            _spells[i].Set(WindowIcons.Spell(cls.Key, i), spell.Name ?? "?",
                !unlocked ? $"prestige {spell.Prestige}" : i == equipped ? "equipped" : i == 0 ? "default" : "ready",
                unlocked, i == equipped, yours && i == _selectedSpell && i != equipped, yours && unlocked);
        }

        _shift.Visible = yours && shiftFeature;
        // The note shows unless this is the player's own class, the shift feature is on and the
        // live link is up.
        _spellNote.Visible = !yours || !shiftFeature || !OnLiveLink;
        _spellNote.Set(!yours ? "unlocks with experience prestige"
            : !shiftFeature ? "Shift slot off on this server"
            : OnLiveLink ? ""
            : $"<i><color={W.Hex(KTheme.Dim)}>switch needs the PrivaFen connection</color></i>");
        // DrawShift also runs on its own from QualeniaLink.Changed while the page is shown.
        DrawShift();

        // The footer and Equip button exist only for the player's own class.
        _spellFootRow.gameObject.SetActive(yours);
        if (!yours) return;
        _spellFoot.Set($"Unlocks with experience prestige (you: {prestige}). Needs one free inventory slot.");

        // The bounds check keeps a stale index from reading past the list.
        QualeniaSections.Spell pick = _selectedSpell >= 0 && _selectedSpell < spells.Count ? spells[_selectedSpell] : null;
        bool showBtn = CharacterActions.Offered("class.spell", true);
        _equip.Visible = showBtn;
        if (!showBtn) return;
        ActionMode mode = CharacterActions.Mode;
        // Equip is allowed only in Act or Chat mode, with Shift not known off, a spell picked that
        // is not already equipped, and enough prestige.
        bool can = (mode == ActionMode.Act || mode == ActionMode.Chat) && shiftOn != false && pick != null && _selectedSpell != equipped
            && prestige >= pick.Prestige;
        // Label precedence mirrors the checks: paused, pending, Shift off, nothing picked, already
        // equipped, then "Equip" with the name.
        _equip.Text = mode == ActionMode.Paused ? "Equip · paused while reconnecting"
            : CharacterActions.PendingKey == SpellKey ? "Equipping…"
            : shiftOn == false ? "Turn the Shift spell on first"
            : pick == null ? "Pick a spell"
            : _selectedSpell == equipped ? "Equipped"
            : "Equip " + pick.Name;
        _equip.Interactable = can && !CharacterActions.Busy;
    }

    /// <summary>
    /// Requires both a CharacterActions link and a Live store state.
    /// </summary>
    private static bool OnLiveLink =>
        CharacterActions.OnLink && QualeniaStore.State == QualeniaLinkState.Live;

    /// Whether the Shift spell is turned on, or null while it is unknown.
    private static bool? ShiftLock =>
        QualeniaLink.TryGetPref("shiftLock", out bool on) ? on : null;

    /// <summary>
    /// While the preference is unknown the toggle reads off and stays disabled; it is also disabled
    /// while a write is pending or the link is down.
    /// </summary>
    private void DrawShift() {
        if (!Root.gameObject.activeInHierarchy) return;
        bool? on = ShiftLock;
        bool pending = QualeniaLink.IsPrefPending("shiftLock");
        _shift.On = on ?? false;
        _shift.Pending = pending;
        _shift.Text = on is null ? "Shift spell" : on.Value ? "Shift spell on" : "Shift spell off";
        _shift.Interactable = OnLiveLink && on is not null && !pending;
    }

    /// Switches the Shift spell on or off.
    private void SetShift(bool on) {
        // Ignored without a live link or while a previous write is pending; redraws at once so the
        // pending state shows.
        if (!OnLiveLink || QualeniaLink.IsPrefPending("shiftLock")) return;
        QualeniaLink.SetPref("shiftLock", on);
        DrawShift();
    }

    /// <summary>
    /// Per-class key, compared with PendingKey to show "Equipping…".
    /// </summary>
    private string SpellKey => "spell:" + _shown;

    /// <summary>
    /// Re-reads the config at click time and does nothing if the class is gone or already the
    /// player's. Sends the action key, action name, class payload, a ".class c" or ".class s"
    /// command and a description, then redraws to show the pending label.
    /// </summary>
    private void Change() {
        QualeniaSections.ClassDef cls = _shown == null ? null : Config?.Class(_shown);
        if (cls == null || cls.Key == Mine) return;
        bool chosen = Mine != null;
        CharacterActions.Send(ChangeKey,
            chosen ? "class.change" : "class.select",
            new() { ["class"] = cls.Key },
            ".class " + (chosen ? "c" : "s") + " " + cls.Key,
            (chosen ? "Changing to" : "Choosing") + " " + cls.Name);
        Draw();
    }

    /// <summary>
    /// Checks again that the class is the player's and the index is in range, then sends the spell
    /// Guid and a ".class csp" command with the index.
    /// </summary>
    private void Equip() {
        QualeniaSections.ClassDef cls = _shown == null ? null : Config?.Class(_shown);
        if (cls == null || cls.Key != Mine || _selectedSpell < 0 || _selectedSpell >= cls.Spells.Count) return;
        QualeniaSections.Spell spell = cls.Spells[_selectedSpell];
        CharacterActions.Send(SpellKey, "class.spell",
            new() { ["spell"] = spell.Guid }, $".class csp {_selectedSpell}",
            "Equipping " + spell.Name);
        Draw();
    }
}

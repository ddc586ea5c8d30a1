/*
 * Builds and redraws the familiar screen of the character window. It shows the bound familiar with
 * its call, unbind, combat and preference controls, a shiny school purchase panel, a quick summon
 * chip placed in the shared tab row, and a three-column body: boxes, the viewed box's familiars,
 * and a detail card. The constructor builds every widget once, and every later change goes through
 * Draw, which reads the current snapshots from QualeniaStore, HudData, CharacterActions and
 * QuickSummon and writes them into those widgets. Each user action sends a request through
 * CharacterActions.Send under a string key and then redraws, so the pending key can drive the busy
 * labels. Answers arrive in OnAnswered, which sets the shiny result or the box to keep viewing.
 * The selection lives in _box and _sel, and each draw repairs it when the store no longer holds
 * it.
 */
using System;
using System.Collections.Generic;
using PrivaFen.Hud;
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

// The Familiars page of the character window. It shows the bound familiar and
// its shiny school, the quick summon chip, the boxes, the familiars in the
// selected box, and the selected familiar. Every control this page offers
// comes from CharacterActions.Offered.
internal sealed class FamiliarsPage : IWindowPage
{
    readonly KScale _s;
    /// <summary>
    /// Redraws the page when one of its sections changes; enabled only while the page is shown.
    /// </summary>
    readonly Binding _binding;
    /// <summary>
    /// Dims the whole page while the window data is stale.
    /// </summary>
    readonly CanvasGroup _fade;

    public RectTransform Root { get; }

    /// <summary>
    /// Guid of the selected familiar. 0 means none, and DrawFamiliars then picks the first familiar
    /// of the viewed box.
    /// </summary>
    int _sel;
    /// <summary>
    /// _box is the viewed box name, null when there is none. _moveTo is the chosen destination.
    /// _newBox and _rename hold the trimmed field text. _pendingBox is the name to switch to once a
    /// box add or rename is answered ok.
    /// </summary>
    string _query = string.Empty, _box, _moveTo, _newBox = string.Empty,
        _rename = string.Empty, _pendingBox;
    /// <summary>
    /// Re-entrancy guard, set for the whole of Draw so that any redraw requested from inside it
    /// returns at once.
    /// </summary>
    bool _drawing;

    // Top summary. Whoever is bound shows with their glance mark.
    readonly KIcon _curIcon;
    readonly KText _curName, _curHint, _curNote, _quickName, _curStateText;
    readonly RectTransform _quickChip;
    /// <summary>
    /// Read by the chip's tooltip whenever it opens; DrawQuick rewrites it on each draw.
    /// </summary>
    string _quickTip;
    readonly RectTransform _curButtons, _curPill;
    readonly KButton _call, _unbind, _summon;
    readonly KSwitch _combat;
    readonly PrefSwitch _emotes, _shinyFx;

    // Shiny, beside the bound familiar: two rows of the six schools, a price
    // line and one confirmation button.
    readonly RectTransform _shinyPanel, _shinyOk, _shinyBad;
    readonly KText _shinyChip, _shinyPrice, _shinyNote, _shinyOkText, _shinyBadText;
    readonly KButton _shinyGo;
    /// <summary>
    /// Indexed like Schools: the first button row holds entries 0 to 2 and the second holds 3 to 5.
    /// </summary>
    readonly KButton[] _schoolButtons = new KButton[6];
    /// <summary>
    /// _shinyTarget is the picked school and _shinyResult the last answer text, where null hides
    /// the result panels. _shinySent is the school named in the request in flight.
    /// </summary>
    string _shinyTarget, _shinyResult, _shinySent;
    /// <summary>
    /// Guid the shiny panel was last drawn for; when it differs, the pick and the result are reset.
    /// </summary>
    int _shinyFor;
    bool _shinyResultOk;

    static readonly string[] Schools = { "Chaos", "Storm", "Blood", "Illusion", "Frost", "Unholy" };

    // Boxes panel.
    readonly RectTransform _body, _gapPanel, _manage;
    readonly KText _gapText, _boxCount, _manageHint;
    readonly KSearch _findField;
    readonly KRows<BoxRow> _boxRows;

    // The selected box's own list, with search.
    readonly KText _famTitle, _famCount, _famEmpty;
    readonly KRows<FamRow> _famRows;

    // Add / rename / delete.
    readonly KSearch _newBoxField, _renameField;
    readonly KButton _add, _renameButton, _deleteBox;

    // Selected familiar.
    readonly RectTransform _card;
    readonly KIcon _cardIcon;
    readonly KText _cardName, _cardSub, _cardSchool, _cardHint, _cardPrestige, _cardDeleteNote;
    readonly KText _xpValue;
    readonly RectTransform _statePill, _stats;
    readonly KText _stateText;
    readonly FamStat _hp, _pp, _sp;
    readonly KBar _xp;
    readonly KButton _bind, _pinButton, _lockButton, _move, _delete, _toPrestige;
    readonly KDropdown _moveList;
    /// <summary>
    /// Signature of the box list the move dropdown was last built from; the options are rebuilt
    /// only when it changes.
    /// </summary>
    int _moveSig;
    /// <summary>
    /// Destination box names in dropdown order, offset by one because option 0 is the placeholder.
    /// </summary>
    readonly List<string> _moveNames = new();

    /// <summary>
    /// Builds every widget once; later draws change only text, colour, visibility and
    /// interactability. The page starts hidden, with its section binding off, until SetShown(true).
    /// </summary>
    internal FamiliarsPage(Transform host, Transform tabRow, Frame frame, KScale s)
    {
        _s = s;
        Root = Ui.Column(host, s.Gap, true);
        _fade = Root.gameObject.AddComponent<CanvasGroup>();

        // Top row: the bound familiar, the controls that act on it, and its
        // shiny panel beside them.
        var cur = W.Row(Root, s.Gap, -1, 0);
        var curH = cur.GetComponent<HorizontalLayoutGroup>();
        // Children keep their own widths but stretch to the row's height, so the summary and shiny
        // panels line up at the top.
        curH.childForceExpandWidth = false; curH.childForceExpandHeight = true;
        curH.childAlignment = TextAnchor.UpperLeft;
        W.Flex(cur, 1, 0);
        // The summary panel takes the row's width; the shiny panel sits inside it.
        var sum = W.Row(Ui.Size(W.Panel(cur, s.Pad, 8, default, default), 0, -1, 1), 16, -1, 0);
        var sumH = sum.GetComponent<HorizontalLayoutGroup>();
        sumH.childAlignment = TextAnchor.UpperLeft; sumH.childForceExpandHeight = false;
        var info = W.Flex(W.Column(sum, 8), 1, 0);

        // The bound familiar: its icon beside who it is, and below them the
        // stats it runs at.
        var bound = W.Row(info, 12, -1, 0);
        _curIcon = Ui.Icon(bound, WindowIcons.Glance(WindowIcons.Summary.Familiar), 44);
        var who = W.Flex(W.Column(bound, 2), 1, 0);
        W.Eyebrow(who, s.FontSmall, "Bound familiar");
        _curName = W.Text(who, s.FontTitle + 2, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
        _curHint = W.Text(who, s.FontSmall, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        _curStateText = W.Tag(bound, s.FontSmall - 1, out _curPill);

        // The controls that act on the bound familiar.
        _curButtons = W.Row(info, 8, s.Control, 0);
        // Built without text because DrawCurrent sets its label on every draw and CallOrDismiss
        // decides which way it acts.
        _call = new(_curButtons, s.Control, KButtonStyle.Secondary, false, CallOrDismiss);
        _unbind = new(_curButtons, s.Control, KButtonStyle.Secondary, false, () => UnbindNow("unbind"));
        _unbind.Text = "Unbind";
        // The toggle sends its new state as "on", then redraws so the pending label shows at once.
        _combat = new(_curButtons, "Combat", on =>
        {
            CharacterActions.Send("combat", "fam.combat", new Dictionary<string, object> { ["on"] = on },
                ".fam c", on ? "Turning combat on" : "Turning combat off");
            Draw();
        });
        _emotes = new(_curButtons, s, "famEmotes", "Emotes");
        _shinyFx = new(_curButtons, s, "shinyFx", "Shiny effects");
        W.Spacer(_curButtons);
        _curNote = W.Text(info, s.FontSmall - 1, KTheme.Muted,
            "Shiny effects applies to every familiar, including the next one you bind.",
            0, TextAlignmentOptions.MidlineLeft);
        _curNote.Wrap = true;

        _stats = W.Column(info, s.Gap);
        var statRow = W.Row(_stats, s.Gap, -1, 0);
        statRow.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
        _hp = new(statRow, s, "Health");
        _pp = new(statRow, s, "Physical power");
        _sp = new(statRow, s, "Spell power");
        var xpRow = W.Row(_stats, 6, 18, 0);
        W.Flex(W.Text(xpRow, s.FontSmall, KTheme.Silver, "Familiar experience", 0, TextAlignmentOptions.MidlineLeft).Rect, 1, 0);
        _xpValue = W.Text(xpRow, s.FontSmall, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineRight);
        _xp = Ui.Bar(_stats, KTheme.Familiar, 8);

        // Shiny. It follows whoever is bound, so selecting another familiar
        // changes nothing here; and it is hidden entirely unless the server
        // names its price.
        _shinyPanel = Ui.Size(W.Panel(sum, 12, 8, KTheme.Hex(0x15191A), KTheme.CardEdge), 430, -1, 0);
        var shinyHead = W.Row(_shinyPanel, 6, 22, 0);
        W.Flex(W.Eyebrow(shinyHead, s.FontSmall, "Shiny").Rect, 1, 0);
        _shinyChip = W.Text(shinyHead, s.FontSmall, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineRight);
        // Six school buttons, three per row. The index is row * 3 + col, so row 1, column 2 gives
        // 5, which is Unholy in Schools.
        for (int row = 0; row < 2; row++)
        {
            var line = W.Row(_shinyPanel, 6, s.Control - 4, 0);
            line.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            for (int col = 0; col < 3; col++)
            {
                // Copied into a fresh local on each pass so every lambda captures its own index
                // rather than the loop variables.
                int index = row * 3 + col;
                _schoolButtons[index] = new(line, s.Control - 4, KButtonStyle.Subtle, false,
                    () => PickSchool(index));
                Ui.Size(_schoolButtons[index].Rect, 0, -1, 1);
                // The tooltip text is fixed per school, so it is built once here and the tooltip
                // lambda only returns it.
                string tip = SchoolTip(Schools[index]);
                KTooltip.Register(_schoolButtons[index].Rect, () => tip);
            }
        }
        _shinyPrice = W.Text(_shinyPanel, s.FontSmall, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        _shinyPrice.Wrap = true;
        var shinyAct = W.Row(_shinyPanel, 8, s.Control, 0);
        _shinyGo = new(shinyAct, s.Control, KButtonStyle.Danger, true, SpendShiny);
        W.Spacer(shinyAct);
        _shinyNote = W.Text(_shinyPanel, s.FontSmall - 1, KTheme.Muted, null, 0, TextAlignmentOptions.MidlineLeft);
        _shinyNote.Wrap = true;
        _shinyOk = W.Panel(_shinyPanel, 9, 2, KTheme.Hex(0x14291F), KTheme.Hex(0x3D7F5B));
        _shinyOkText = W.Text(_shinyOk, s.FontSmall, KTheme.Hex(0xB8EBC5), null, 0, TextAlignmentOptions.MidlineLeft);
        _shinyOkText.Wrap = true;
        _shinyBad = W.Panel(_shinyPanel, 9, 2, KTheme.Hex(0x2B1C1C), KTheme.Hex(0x6C4940));
        _shinyBadText = W.Text(_shinyBad, s.FontSmall, KTheme.Hex(0xF0C2B8), null, 0, TextAlignmentOptions.MidlineLeft);
        _shinyBadText.Wrap = true;

        // Quick summon chip, beside the window's own tabs.
        _quickChip = W.Row(tabRow, 8, s.Control, 0);
        Ui.Icon(_quickChip, KitGlyphs.Get(KGlyph.Star), 18).Color = KTheme.Gold;
        W.Text(_quickChip, s.FontSmall, KTheme.Muted, "Quick summon", 0, TextAlignmentOptions.MidlineLeft);
        _quickName = W.Text(_quickChip, s.FontBody, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
        _summon = new(_quickChip, s.Control, KButtonStyle.Secondary, false, Summon);
        _summon.Text = "Summon";
        KTooltip.Register(_quickChip, () => _quickTip);
        _quickChip.gameObject.SetActive(false);   // the tab row is shared; show it on entry only

        // Gap notice.
        _gapPanel = W.Panel(Root, s.Pad + 4, 6, default, default);
        W.Text(_gapPanel, s.FontTitle, KTheme.Bone, "Boxes", 0, TextAlignmentOptions.MidlineLeft);
        _gapText = W.Text(_gapPanel, s.FontSmall + 1, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        _gapText.Wrap = true;

        // Body: boxes on the left, the selected box's familiars in the middle,
        // the selected familiar on the right, which gets the rest of the width.
        _body = W.Flex(Ui.Row(Root, s.Gap, -1), 1, 1);
        _body.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;

        var boxPanel = W.Panel(_body, s.Pad, s.Gap, default, default);
        Ui.Size(boxPanel, 210, -1, 0);
        W.Flex(boxPanel, 0, 1);

        var boxHead = W.Row(boxPanel, 6, 20, 0);
        W.Flex(W.Eyebrow(boxHead, s.FontSmall, "Boxes").Rect, 1, 0);
        _boxCount = W.Text(boxHead, s.FontSmall - 1, KTheme.Muted, null, 0, TextAlignmentOptions.MidlineRight);

        var boxScroll = new KScroll(boxPanel, 2);
        // Rows are created on demand by the factory, each given this page, and reused by index on
        // later draws.
        _boxRows = new(boxScroll.Content, p => new BoxRow(p, s, this), r => r.Rect);

        // Add / rename / delete. The delete arms before it acts, like every other
        // two-step in the window, and is disabled until the box is empty.
        // Add and rename each take a name into a field.
        _manage = W.Column(boxPanel, 6);
        var newRow = W.Row(_manage, 6, s.Control - 2, 0);
        // Each edit stores the trimmed text and refreshes only the manage controls, not the whole
        // page.
        _newBoxField = new(newRow, "New box name", s.Control - 2, v => { _newBox = v.Trim(); DrawManage(); }, false);
        _add = new(newRow, s.Control - 2, KButtonStyle.Secondary, false, AddBox);
        _add.Text = "Add";

        var renRow = W.Row(_manage, 6, s.Control - 2, 0);
        _renameField = new(renRow, "Rename the box", s.Control - 2, v => { _rename = v.Trim(); DrawManage(); }, false);
        _renameButton = new(renRow, s.Control - 2, KButtonStyle.Secondary, false, RenameBox);
        _renameButton.Text = "Rename";

        _manageHint = W.Text(_manage, s.FontSmall - 1, KTheme.Muted, "Box names have no spaces.",
            0, TextAlignmentOptions.MidlineLeft);
        _manageHint.Wrap = true;

        _deleteBox = new(_manage, s.Control - 2, KButtonStyle.Danger, true, DeleteBox);

        // Middle: the selected box's own familiar list, with search.
        var famPanel = W.Panel(_body, s.Pad, s.Gap, default, default);
        Ui.Size(famPanel, 310, -1, 0);
        W.Flex(famPanel, 0, 1);

        // Find by name, across every box.
        _findField = new(famPanel, "Find in every box…", s.Control, v =>
        {
            _query = v.Trim();
            Draw();
        }, true);

        var famHead = W.Row(famPanel, 6, 20, 0);
        _famTitle = W.Eyebrow(famHead, s.FontSmall, null);
        W.Flex(_famTitle.Rect, 1, 0);
        _famCount = W.Text(famHead, s.FontSmall - 1, KTheme.Muted, null, 0, TextAlignmentOptions.MidlineRight);

        var famScroll = new KScroll(famPanel, 2);
        _famRows = new(famScroll.Content, p => new FamRow(p, s, this), r => r.Rect);
        // Shares the scroll content with the familiar rows; DrawFamiliars moves it after them on
        // each draw.
        _famEmpty = W.Text(famScroll.Content, s.FontSmall, KTheme.Dim, "",
            FontStyles.Italic, TextAlignmentOptions.MidlineLeft);

        // Right: the selected familiar, its school, and the things done to it.
        // The scroll catches what a short window cuts off.
        var detail = W.Flex(W.Panel(_body, s.Pad + 2, 0, default, default), 1, 1);
        _card = new KScroll(detail, s.Gap).Content;
        W.Pad(_card.GetComponent<VerticalLayoutGroup>(), 2, 10, 0, 0);
        W.Eyebrow(_card, s.FontSmall, "Selected familiar");
        var cardHead = W.Row(_card, 12, 56, 0);
        _cardIcon = Ui.Icon(cardHead, WindowIcons.Glance(WindowIcons.Summary.Familiar), 52);
        var id = W.Flex(W.Column(cardHead, 3), 1, 0);
        _cardName = W.Text(id, s.FontTitle + 3, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
        _cardSub = W.Text(id, s.FontSmall, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        _cardSub.Wrap = true;
        _stateText = W.Tag(cardHead, s.FontSmall - 1, out _statePill);
        _cardSchool = W.Text(_card, s.FontSmall + 1, KTheme.Bone, null, 0, TextAlignmentOptions.MidlineLeft);
        _cardHint = W.Text(_card, s.FontSmall, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        _cardHint.Wrap = true;

        Rule(_card);
        var actions = W.Row(_card, 8, s.Control, 0);
        _bind = new(actions, s.Control, KButtonStyle.Secondary, false, BindOrUnbind); W.Spacer(actions);

        var pins = W.Row(_card, 8, s.Control, 0);
        _pinButton = new(pins, s.Control, KButtonStyle.Subtle, false, TogglePin);
        _lockButton = new(pins, s.Control, KButtonStyle.Subtle, false, ToggleLock); W.Spacer(pins);

        Rule(_card);
        var moveRow = W.Row(_card, 8, s.Control, 0);
        // Option 0 is the placeholder, so option i maps to _moveNames[i - 1]. Picking the
        // placeholder leaves _moveTo unchanged, and DrawMove then selects the previous destination
        // again.
        _moveList = new(moveRow, new[] { "Move to box…" }, 190f, s.Control, i =>
        {
            if (i > 0 && i <= _moveNames.Count) _moveTo = _moveNames[i - 1];
            Draw();
        });
        _move = new(moveRow, s.Control, KButtonStyle.Secondary, false, MoveNow);
        W.Spacer(moveRow);

        // Prestige lives on its own page; this one only links across.
        var prestigeRow = W.Row(_card, 8, s.Control, 0);
        _cardPrestige = W.Text(prestigeRow, s.FontSmall, KTheme.Silver, null, 0, TextAlignmentOptions.MidlineLeft);
        W.Flex(_cardPrestige.Rect, 1, 0);
        _toPrestige = new(prestigeRow, s.Control, KButtonStyle.Subtle, false,
            () => CharacterWindow.Open(WindowSection.Prestige));
        _toPrestige.Text = "Open Prestige";

        Rule(_card);
        var del = W.Row(_card, 8, s.Control, 0);
        _cardDeleteNote = W.Text(del, s.FontSmall - 1, KTheme.Muted, null, 0, TextAlignmentOptions.MidlineLeft);
        W.Flex(_cardDeleteNote.Rect, 1, 0);
        _delete = new(del, s.Control, KButtonStyle.Danger, true, DeleteFam);

        // Listens to the boxes, fam and config sections and ignores which one fired. It starts
        // disabled, so a hidden page does no work.
        _binding = new(frame, new[] { "boxes", "fam", "config" }, _ => Draw());
        _binding.Enabled = false;
        // These are static events. Dispose must remove the handlers, or they keep calling into
        // this page after it is gone.
        CharacterActions.Changed += Draw;
        CharacterActions.Answered += OnAnswered;
        QuickSummon.Changed += OnPinChanged;
        Root.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows or hides the page together with its tab-row chip, and switches the section binding and
    /// both preference switches with it. It redraws on show, because Draw does nothing while the
    /// page is inactive.
    /// </summary>
    public void SetShown(bool shown)
    {
        Root.gameObject.SetActive(shown);
        if (_quickChip != null) _quickChip.gameObject.SetActive(shown);
        _binding.Enabled = shown;
        _emotes.Shown = shown;
        _shinyFx.Shown = shown;
        if (shown) Draw();
    }

    /// <summary>
    /// A pin change redraws the page unless it was raised while Draw was already running, in which
    /// case that draw already reads the pin.
    /// </summary>
    void OnPinChanged() { if (!_drawing) Draw(); }

    /// <summary>
    /// Undoes the constructor's subscriptions. The chip is destroyed here because it lives under
    /// the tab row, outside Root.
    /// </summary>
    public void Dispose()
    {
        _binding.Dispose();
        _emotes.Shown = false;
        _shinyFx.Shown = false;
        CharacterActions.Changed -= Draw;
        CharacterActions.Answered -= OnAnswered;
        QuickSummon.Changed -= OnPinChanged;
        if (_quickChip != null) UnityEngine.Object.Destroy(_quickChip.gameObject);
    }

    // Viewing a box by name. Search is cleared so the box's own list shows.
    internal void SelectBox(string name)
    {
        // Returns early when this box is already shown and no search is active. Otherwise any
        // armed two-step button is disarmed, the move target and selection are reset, and any
        // search is cleared. With _sel at 0, DrawFamiliars then selects the box's first familiar.
        if (name == _box && _query.Length == 0) return;
        KButton.DisarmAny();
        _box = name;
        _moveTo = null;
        _sel = 0;
        _renameField.Clear();
        if (_query.Length > 0) { _query = string.Empty; _findField.Clear(); }
        Draw();
    }

    // Jumping to a familiar: its box, and it selected.
    internal void Reveal(int guid)
    {
        // Find returns the box and the familiar. When Boxes is null the result is default, a pair
        // of nulls, so an unknown guid or missing data leaves the page unchanged.
        var (box, fam) = QualeniaStore.Boxes?.Find(guid) ?? default;
        if (fam == null) return;
        KButton.DisarmAny();
        _box = box.Name;
        _sel = guid;
        _moveTo = null;
        if (_query.Length > 0) { _query = string.Empty; _findField.Clear(); }
        Draw();
    }

    internal void SelectFam(int guid)
    {
        // Clicking the selected familiar again does nothing, so an armed button on its card stays
        // armed.
        if (guid == _sel) return;
        KButton.DisarmAny();
        _sel = guid;
        _moveTo = null;
        Draw();
    }

    /// <summary>
    /// The single redraw path; every handler ends by calling it. The top summary and the chip draw
    /// even without boxes. After that comes either the gap notice or the body. In the body, the
    /// viewed box is repaired before the box list, the familiar list and the card read it.
    /// </summary>
    void Draw()
    {
        if (!Root.gameObject.activeInHierarchy || _drawing) return;
        _drawing = true;
        try
        {
        _fade.alpha = WindowData.Stale ? 0.6f : 1f;
        // Boxes count only while that section is live; otherwise they are treated as absent and
        // the gap notice shows.
        var boxes = QualeniaStore.Live("boxes") ? QualeniaStore.Boxes : null;
        // QuickSummon is given the current boxes, or null, before DrawQuick reads its target.
        QuickSummon.Prune(boxes);
        var fam = HudData.Fam;
        var mode = CharacterActions.Mode;
        // Actions are enabled in Act, Chat and Paused modes, but not while another action is busy.
        // DrawManage uses a stricter rule.
        bool go = (mode == ActionMode.Act || mode == ActionMode.Chat || mode == ActionMode.Paused) && !CharacterActions.Busy;

        DrawCurrent(fam, boxes, mode, go);
        DrawQuick(fam, mode, go);

        _gapPanel.gameObject.SetActive(boxes == null);
        _body.gameObject.SetActive(boxes != null);

        if (boxes == null) { DrawGap(); return; }

        // Fallback when the viewed box is unset or gone, for example after a delete: the active
        // box if it still exists, else the first box, else null when there are no boxes.
        if (_box == null || FindBox(boxes, _box) == null)
            _box = FindBox(boxes, boxes.Active) != null ? boxes.Active
                : boxes.List.Count > 0 ? boxes.List[0].Name : null;

        // sel is the viewed box's record, or null when the store holds no boxes at all.
        var sel = _box == null ? null : FindBox(boxes, _box);
        DrawBoxes(boxes, sel);
        DrawFamiliars(boxes, sel);
        DrawCard(boxes, fam, mode, go);
        }
        finally { _drawing = false; }
    }

    // ---- read -------------------------------------------------------------

    static QualeniaSections.Box FindBox(QualeniaSections.Boxes boxes, string name)
    {
        // Linear search by exact, case-sensitive name; a null name or no match gives null.
        if (name == null) return null;
        foreach (var b in boxes.List) if (b.Name == name) return b;
        return null;
    }

    static string NameOf(int guid) => QuickSummon.NameOf(guid);

    /// <summary>
    /// Suffix for the hint line. "Frost" becomes " · shiny frost", and null or empty gives nothing.
    /// </summary>
    static string Shiny(string school) =>
        string.IsNullOrEmpty(school) ? "" : " · shiny " + school.ToLowerInvariant();

    // ---- current ---------------------------------------------------------

    // The bound familiar by name. The server's name wins where the section
    // carries one.
    void DrawCurrent(QualeniaSections.Fam fam, QualeniaSections.Boxes boxes, ActionMode mode, bool go)
    {
        // A null fam means the section is missing and shows "unavailable"; an unbound fam shows
        // "Nothing bound". The stats and the state pill need both a bound familiar and the
        // unlocked flag.
        bool bound = fam is { Bound: true };
        bool unlocked = !HudData.OnEclipseFor("fam");
        _curName.Set(bound ? (string.IsNullOrEmpty(fam.Name) ? NameOf(fam.Guid) : fam.Name)
            : fam == null ? "unavailable" : "Nothing bound");
        _curName.Color = bound ? KTheme.Bone : KTheme.Dim;
        // The section's own school wins. Otherwise the school is read from the familiar's box
        // entry, and either the boxes or that entry may be missing.
        string shiny = bound ? fam.Shiny ?? boxes?.Find(fam.Guid).Item2?.Shiny : null;
        _curHint.Set(!bound
            ? (fam == null ? "" : "Bind one from a box below.")
            : $"Level {fam.Level}" + (fam.Prestige is int p ? $" · prestige {p}" : "") + Shiny(shiny));
        _curPill.gameObject.SetActive(bound && unlocked);
        if (bound && unlocked) _curStateText.Set(fam.Live ? "Summoned" : "Dismissed");
        _stats.gameObject.SetActive(bound && unlocked);
        if (bound && unlocked) DrawStats(fam);

        bool show = bound && CharacterActions.Offered("fam.call", true);
        bool showOut = bound && CharacterActions.Offered("fam.unbind", true);
        bool showCombat = bound && unlocked && fam.Combat != null && CharacterActions.Offered("fam.combat", true);
        bool showFx = bound && unlocked;
        bool fxOn = true;
        // fxOn stays true when the preference can't be read, so the effectsOn value passed below
        // treats an unknown preference as on.
        bool showShiny = unlocked && QualeniaLink.TryGetPref("shinyFx", out fxOn);
        // The row hides only when none of its five controls would show.
        _curButtons.gameObject.SetActive(show || showOut || showCombat || showFx || showShiny);
        bool paused = mode == ActionMode.Paused;
        // When the live state can't be read (not unlocked, or no fam), the button offers Dismiss.
        // CallOrDismiss uses the same rule to choose what to send.
        bool callback = !unlocked || fam == null || fam.Live;
        _call.Visible = show;
        // Label priority: paused first, then a pending call, then the direction.
        _call.Text = paused ? "Paused"
            : CharacterActions.PendingKey == "call" ? "…"
            : callback ? "Dismiss" : "Call back";
        _call.Interactable = go;
        _unbind.Visible = showOut;
        _unbind.Text = CharacterActions.PendingKey == "unbind" ? "Unbinding…" : "Unbind";
        _unbind.Interactable = go;
        _combat.Visible = showCombat;
        if (showCombat)
        {
            // A null combat flag reads as off, though showCombat already requires a value.
            _combat.On = fam.Combat.GetValueOrDefault();
            _combat.Pending = CharacterActions.PendingKey == "combat";
            _combat.Interactable = go;
        }
        _emotes.Rect.gameObject.SetActive(showFx);
        _shinyFx.Rect.gameObject.SetActive(showShiny);
        // The note shows only when a familiar section exists but nothing is bound.
        _curNote.Visible = showShiny && !bound && fam != null;
        // The last argument is true when the preference is unknown or on, so the shiny note warns
        // only when the preference is known and off.
        DrawShiny(fam, unlocked, mode, go, !showShiny || fxOn);
    }

    /// <summary>
    /// Pending and answer key for one familiar's shiny request. OnAnswered strips the six-character
    /// "shiny:" prefix to recover the guid.
    /// </summary>
    static string ShinyKey(int g) => "shiny:" + g;

    // Schools are not KTheme tokens: a familiar is always its colour, however
    // the window is tuned.
    static string SchoolHex(string school) => school switch
    {
        "Chaos" => "#B978EE",
        "Storm" => "#FFD700",
        "Blood" => "#FF827B",
        "Illusion" => "#65D1C2",
        "Frost" => "#00FFFF",
        "Unholy" => "#86E875",
        _ => W.Hex(KTheme.Silver),
    };

    // The debuff each school applies, named in the school button's tooltip.
    static string SchoolTip(string school)
    {
        string debuff = school switch
        {
            "Chaos" => "Ignite",
            "Storm" => "Static",
            "Blood" => "Leech",
            "Illusion" => "Weaken",
            "Frost" => "Chill",
            "Unholy" => "Condemn",
            _ => "its debuff",
        };
        // An unknown school name gets the words "its debuff" in place of a debuff name.
        return school + ": each hit has a 10% chance to apply " + debuff
            + " to the target. No stat bonus. Needs Shiny effects on.";
    }

    /// <summary>
    /// Only the dot is coloured here; SchoolTag colours the name as well.
    /// </summary>
    static string SchoolLabel(string school) => $"<color={SchoolHex(school)}>●</color> {school}";

    internal static string SchoolTag(string school) => $"<color={SchoolHex(school)}>● {school}</color>";

    // Shown only on the live link, for a bound familiar, when the server names
    // both prices.
    void DrawShiny(QualeniaSections.Fam fam, bool link, ActionMode mode, bool go, bool effectsOn)
    {
        var cfg = HudData.Config;
        // Every condition must hold: the unlocked flag passed in as link, a bound familiar with a
        // dust count, both prices given as integers, and the action offered.
        bool show = link && fam is { Bound: true } && fam.Dust != null
            && cfg?.Shiny is { Quantity: int } && cfg.ShinyChange is { Quantity: int }
            && CharacterActions.Offered("fam.shiny", false);
        _shinyPanel.gameObject.SetActive(show);
        if (!show) return;

        // A new familiar starts from its own school, not the last one picked.
        if (_shinyFor != fam.Guid)
        {
            _shinyFor = fam.Guid;
            _shinyTarget = null;
            _shinyResult = null;
            _shinyGo.Disarm();
        }
        string current = fam.Shiny;
        // Keeps the pick across redraws. A fresh pick starts from the familiar's own school, or
        // from the first school when it has none.
        _shinyTarget ??= current ?? Schools[0];
        _shinyChip.Set(current == null ? $"<color={W.Hex(KTheme.Muted)}>Not shiny</color>" : SchoolLabel(current));

        for (int i = 0; i < Schools.Length; i++)
        {
            bool on = Schools[i] == _shinyTarget;
            _schoolButtons[i].Text = on ? "<b>" + SchoolLabel(Schools[i]) + "</b>" : SchoolLabel(Schools[i]);
            _schoolButtons[i].Style = on ? KButtonStyle.Primary : KButtonStyle.Secondary;
            // All six buttons lock while this familiar's shiny request is pending, so the pick
            // can't change under it.
            _schoolButtons[i].Interactable = CharacterActions.PendingKey != ShinyKey(fam.Guid);
        }

        // Making a familiar shiny and changing its school are priced separately; the show check
        // has already made sure both quantities are present.
        int cost = (current == null ? cfg.Shiny : cfg.ShinyChange).Quantity.Value;
        int carried = fam.Dust.Value;
        // The currency name comes from the first price entry, with a fixed fallback when it is
        // blank.
        string noun = string.IsNullOrEmpty(cfg.Shiny.Name) ? "Vampiric Dust" : cfg.Shiny.Name;
        bool same = current == _shinyTarget;
        // Clamped at zero. With a cost of 500 and 320 carried, shortBy is 180; with 600 carried it
        // is 0.
        int shortBy = Math.Max(0, cost - carried);

        // Example: not shiny, cost 1200, carried 950 and a different school picked gives "Make
        // shiny: 1,200 … Carried: 950   Short by 250". The shortfall is left out when the pick is
        // the current school.
        _shinyPrice.Set((current == null ? "Make shiny" : "Change school")
            + ": <b>" + cost.ToString("N0") + " " + noun + "</b>"
            + "   Carried: <b>" + carried.ToString("N0") + "</b>"
            + (!same && shortBy > 0 ? $"   <color={W.Hex(KTheme.Warn)}>Short by {shortBy:N0}</color>" : ""));

        // Label priority: pending, paused, same school, shortfall, then the offer naming the
        // picked school and its cost.
        _shinyGo.Text = CharacterActions.PendingKey == ShinyKey(fam.Guid) ? "Saving…"
            : mode == ActionMode.Paused ? "Paused" : same ? "School already selected"
            : shortBy > 0 ? $"Short by {shortBy:N0}"
            : current == null ? $"Make shiny · {_shinyTarget} · {cost:N0}"
            : $"Change to {_shinyTarget} · {cost:N0}";
        // Shown after the first click arms the button; the second click spends.
        _shinyGo.ArmedText = $"Click again to spend {cost:N0} {noun} · no refund";
        // Clickable only when actions are allowed, a different school is picked and the carried
        // dust covers the cost.
        _shinyGo.Interactable = go && !same && shortBy == 0;

        // Effects being off takes priority. The same-school reminder shows only when no result is
        // on screen.
        _shinyNote.Set(!effectsOn ? "Shiny effects are off: no color and no on-hit debuff for any familiar."
            : same && current != null && _shinyResult == null ? "This is its school now. Pick another to change it."
            : "");
        // The note takes no space when its text is empty.
        _shinyNote.Visible = _shinyNote.Tmp.text.Length > 0;

        // One of the two result panels shows, chosen by the answer's outcome; both hide when there
        // is no result.
        bool shown = _shinyResult != null;
        _shinyOk.gameObject.SetActive(shown && _shinyResultOk);
        _shinyBad.gameObject.SetActive(shown && !_shinyResultOk);
        if (shown) (_shinyResultOk ? _shinyOkText : _shinyBadText).Set(_shinyResult);
    }

    void PickSchool(int i)
    {
        // Clicking the picked school does nothing. A new pick disarms the confirm button, so a
        // click armed for one school can't spend on another, and it clears the last result.
        if (_shinyTarget == Schools[i]) return;
        _shinyGo.Disarm();
        _shinyTarget = Schools[i];
        _shinyResult = null;
        Draw();
    }

    void SpendShiny()
    {
        var fam = HudData.Fam;
        var cfg = HudData.Config;
        // Repeats the checks behind the button's state, because the data may have changed since
        // the last draw.
        if (fam == null || !fam.Bound || _shinyTarget == null || fam.Shiny == _shinyTarget) return;
        // Sends the price that matches the familiar's current state: the first price if it is not
        // shiny, the change price if it is.
        var cost = fam.Shiny == null ? cfg?.Shiny : cfg?.ShinyChange;
        if (cost is not { Quantity: int amount }) return;
        _shinyResult = null;
        // Records the school in this request, so the answer message names what was sent even if
        // another school is picked while it is pending.
        _shinySent = _shinyTarget;
        CharacterActions.Send(ShinyKey(fam.Guid), "fam.shiny",
            new Dictionary<string, object> { ["g"] = fam.Guid, ["school"] = _shinyTarget, ["cost"] = amount },
            null,
            fam.Shiny == null ? $"Making {NameOf(fam.Guid)} shiny {_shinyTarget}" : $"Changing {NameOf(fam.Guid)} to {_shinyTarget}");
        Draw();
    }

    // The quick summon chip: which familiar the button summons, and what
    // summoning it does to the one that is bound.
    void DrawQuick(QualeniaSections.Fam fam, ActionMode mode, bool go)
    {
        // Off the live link the chip names nothing and offers no button.
        bool unlocked = !HudData.OnEclipseFor("fam");
        // Target 0 means no quick summon familiar.
        int target = unlocked ? QuickSummon.Target : 0;
        if (!unlocked)
        {
            _quickName.Set("unavailable");
            _quickName.Color = KTheme.Dim;
            _quickTip = "Needs the PrivaFen connection.";
            _summon.Visible = false;
            return;
        }
        _quickName.Set(target == 0 ? "Not set" : NameOf(target));
        _quickName.Color = target == 0 ? KTheme.Dim : KTheme.Bone;
        // Example: nothing pinned but a target set gives "Not pinned: summons the last bound
        // familiar."
        string why = QuickSummon.Pinned ? "Pinned by you. Also on the Familiar HUD."
            : target == 0 ? "Select a familiar and set it as quick summon."
            : "Not pinned: summons the last bound familiar.";
        _summon.Visible = target != 0;
        // Already out means the target is the bound familiar and it is summoned.
        bool already = fam is { Bound: true } && fam.Live && fam.Guid == target;
        // Summoning a familiar other than the bound one unbinds that one, so the tooltip names it.
        bool unbinds = target != 0 && fam is { Bound: true } && fam.Guid != target;
        _quickTip = unbinds
            ? why + " Summoning it unbinds " + (string.IsNullOrEmpty(fam.Name) ? NameOf(fam.Guid) : fam.Name) + "."
            : why;
        _summon.Text = already ? "Already out" : mode == ActionMode.Paused ? "Paused" : "Summon";
        // Interactable when actions are allowed and the target isn't already out; with no target
        // the button is hidden anyway.
        _summon.Interactable = go && !already;
    }

    // ---- boxes -----------------------------------------------------------

    void DrawGap()
    {
        // Picks between two messages: waiting for the boxes while the link is live, otherwise the
        // chat command that lists them.
        bool live = QualeniaStore.State == QualeniaLinkState.Live;
        // Off the link, the chat command still lists the boxes.
        _gapText.Set(live ? "Waiting for the server to send your boxes…"
            : W.GapAs("Boxes unavailable") + ". Use <b>.fam l</b> in chat.");
    }

    void DrawBoxes(QualeniaSections.Boxes boxes, QualeniaSections.Box sel)
    {
        // Reads "3 of 5" when there is a cap, or "3" when MaxBoxes is 0 or less.
        _boxCount.Set(boxes.MaxBoxes > 0
            ? $"{boxes.List.Count} of {boxes.MaxBoxes}" : boxes.List.Count.ToString());
        for (int i = 0; i < boxes.List.Count; i++)
        {
            var b = boxes.List[i];
            // Rows are reused by index; each gets the name, the count against the per-box limit,
            // whether it is viewed and whether it is active.
            _boxRows.Show(i).Set(b.Name, b.Familiars.Count, boxes.PerBox,
                b.Name == _box, b.Name == boxes.Active);
        }
        // Hides rows beyond the current count, for example after a box is deleted.
        _boxRows.Trim(boxes.List.Count);
        _renameField.Placeholder = sel == null ? "Rename the box" : "Rename " + sel.Name;
        DrawManage();
    }

    void DrawManage()
    {
        // Called from DrawBoxes and directly from the two name fields, so it reads the store
        // itself rather than taking Draw's values.
        var boxes = QualeniaStore.Live("boxes") ? QualeniaStore.Boxes : null;
        bool add = boxes != null && CharacterActions.Offered("box.add", false);
        _manage.gameObject.SetActive(add);
        if (!add) return;
        // Stricter than Draw's rule: only Act mode allows box management.
        bool go = CharacterActions.Mode == ActionMode.Act && !CharacterActions.Busy;
        var sel = _box == null ? null : FindBox(boxes, _box);

        // A space is refused server-side with no reason; say it before sending.
        bool addBad = HasSpace(_newBox), renBad = HasSpace(_rename);
        // The hint is always shown; it turns to the warning colour when either field has
        // whitespace.
        _manageHint.Set(addBad || renBad
            ? "<color=" + W.Hex(KTheme.Warn) + ">Box names have no spaces.</color>"
            : "Box names have no spaces.");

        // MaxBoxes of 0 or less means no cap. With MaxBoxes 5 and five boxes, room is false and
        // the Add button reads "Full".
        bool room = boxes.MaxBoxes <= 0 || boxes.List.Count < boxes.MaxBoxes;
        _add.Interactable = go && _newBox.Length > 0 && !addBad && room;
        _add.Text = CharacterActions.PendingKey == "boxadd" ? "…" : room ? "Add" : "Full";

        _renameButton.Interactable = go && sel != null && _rename.Length > 0 && !renBad;
        _renameButton.Text = CharacterActions.PendingKey == "boxren" ? "…" : "Rename";

        bool hasBox = sel != null;
        // Only an empty box can be deleted; a box with familiars keeps the button visible but
        // disabled, with the reason in its label.
        bool empty = hasBox && sel.Familiars.Count == 0;
        _deleteBox.Visible = hasBox;
        if (!hasBox) return;
        _deleteBox.Text = empty ? "Delete box " + sel.Name : "Delete box · not empty";
        _deleteBox.ArmedText = "Click again to delete box " + sel.Name;
        _deleteBox.Interactable = go && empty;
    }

    static void Rule(Transform parent)
    {
        // A thin full-width divider that ignores raycasts, so it never catches clicks meant for
        // the controls around it.
        var image = Ui.Size(Ui.Node(parent, "Rule"), -1, 1, 0).gameObject.AddComponent<Image>();
        image.color = KTheme.Edge;
        image.raycastTarget = false;
    }

    // A name with a space is rejected server-side without a reason, so the
    // window names the limit before sending rather than after.
    static bool HasSpace(string s)
    {
        // Any whitespace counts, tabs included; an empty string has none.
        foreach (char c in s) if (char.IsWhiteSpace(c)) return true;
        return false;
    }

    // ---- familiars -------------------------------------------------------

    void DrawFamiliars(QualeniaSections.Boxes boxes, QualeniaSections.Box sel)
    {
        int shown = 0, found = 0;
        // A non-empty query lists matches from every box and takes the place of the viewed box's
        // list.
        bool search = _query.Length > 0;
        _famTitle.Set(search ? "Search" : sel?.Name ?? "");

        if (search)
        {
            foreach (var b in boxes.List)
                foreach (var f in b.Familiars)
                {
                    // Case-insensitive substring match on the display name: the query "wol"
                    // matches "Wolf". Each match row names its own box.
                    if (NameOf(f.Guid).IndexOf(_query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    _famRows.Show(shown++).Set(f, NameOf(f.Guid), b.Name, true, _sel, boxes.Bound);
                }
            found = shown;
        }
        else if (sel != null)
        {
            foreach (var f in sel.Familiars)
                _famRows.Show(shown++).Set(f, NameOf(f.Guid), sel.Name, false, _sel, boxes.Bound);
            found = shown;
        }
        // Hides rows left over from a longer list on an earlier draw.
        _famRows.Trim(shown);
        // A search shows "4 found". A box shows "4 / 10" when PerBox is set, else "4".
        _famCount.Set(search ? $"{found} found"
            : boxes.PerBox > 0 ? $"{found} / {boxes.PerBox}" : found.ToString());

        _famEmpty.Set(search ? "No familiar matches." : "This box is empty.");
        _famEmpty.Visible = shown == 0;
        // Keeps the empty message below any rows created since it was added.
        _famEmpty.Rect.SetAsLastSibling();

        // Repairs a missing or stale selection by picking the viewed box's first familiar. It then
        // draws the list once more so that row shows as selected; the second pass finds _sel and
        // stops. An empty box leaves _sel at 0 with no second pass.
        if (_sel == 0 || boxes.Find(_sel).Item1 == null)
        {
            _sel = 0;
            if (sel is { Familiars.Count: > 0 }) _sel = sel.Familiars[0].Guid;
            if (_sel != 0) DrawFamiliars(boxes, sel);
        }
    }

    void DrawCard(QualeniaSections.Boxes boxes, QualeniaSections.Fam fam,
        ActionMode mode, bool go)
    {
        // The selected familiar can be in any box, not only the viewed one, for example after a
        // search.
        var (sel, f) = _sel != 0 ? boxes.Find(_sel) : default;
        // With no familiar found, the card is blanked and every action hidden.
        if (f == null)
        {
            _cardIcon.Color = KTheme.Clear;
            _cardName.Set("Select a familiar");
            _cardSub.Set("");
            _cardSchool.Visible = false;
            _cardDeleteNote.Set("");
            _statePill.gameObject.SetActive(false);
            _cardHint.Set("");
            _cardHint.Visible = false;
            _bind.Visible = _pinButton.Visible = _lockButton.Visible =
                _move.Visible = _delete.Visible = _toPrestige.Visible = false;
            _moveList.Visible = false;
            _cardPrestige.Set("");
            return;
        }

        string name = NameOf(f.Guid);
        // Bound 0 means nothing is bound, so guid 0 is never treated as bound.
        bool bound = boxes.Bound != 0 && boxes.Bound == f.Guid;
        bool locked = QuickSummon.IsLocked(f.Guid);
        bool pinned = QuickSummon.Pin == f.Guid;

        _cardIcon.Color = Color.white;
        _cardName.Set(name);
        _cardSub.Set($"In box <b>{sel.Name}</b> · level {f.Level} · prestige {f.Prestige}");

        // Whether it is out is `fam`, which covers only the bound familiar;
        // the state pill shows for that one alone.
        bool live = fam is { Bound: true, Live: true };
        _statePill.gameObject.SetActive(bound);
        _stateText.Set(live ? "Summoned" : "Dismissed");

        _cardSchool.Visible = f.Shiny != null;
        if (f.Shiny != null) _cardSchool.Set(SchoolLabel(f.Shiny));

        var cfg = HudData.Config;
        // The price hint needs the action offered and both prices present.
        bool canShiny = CharacterActions.Offered("fam.shiny", false)
            && cfg?.Shiny is { Quantity: int } && cfg.ShinyChange is { Quantity: int };
        string noun = canShiny && !string.IsNullOrEmpty(cfg.Shiny.Name)
            ? cfg.Shiny.Name : "Vampiric Dust";
        // The school itself is picked in the Bound familiar panel above. The
        // hint is the price, and only when the server publishes one.
        string note = !canShiny ? null
            : bound ? "Change its school in Bound familiar above."
            : f.Shiny != null
                ? $"Shiny {f.Shiny}. Changing its school costs {cfg.ShinyChange.Quantity.Value:N0} {noun}; bind it first."
            : $"Not shiny. Making it shiny costs {cfg.Shiny.Quantity.Value:N0} {noun}; bind it first.";
        string bindHint = bound ? null : "Bind to view stats.";
        // Example: an unbound shiny familiar gets its price line, then on a second line "Bind to
        // view stats."; the bound one gets only the pointer to the panel above.
        _cardHint.Set(note != null
            ? bindHint == null ? note : note + "\n" + bindHint
            : bindHint ?? "");
        _cardHint.Visible = note != null || bindHint != null;

        // Offers unbind or bind depending on whether this is the bound familiar, and hides the
        // button when that action isn't offered.
        bool showBind = CharacterActions.Offered(bound ? "fam.unbind" : "fam.bind", false);
        _bind.Visible = showBind;
        // The pending keys are "unbind", shared with the top Unbind button, and "bind:" plus a
        // guid, so either request shows "…" here.
        _bind.Text = mode == ActionMode.Paused ? "Paused"
            : CharacterActions.PendingKey is { } k && (k == "unbind" || k.StartsWith("bind:", StringComparison.Ordinal)) ? "…"
            : bound ? "Unbind" : boxes.Bound != 0 ? "Bind (unbinds " + NameOf(boxes.Bound) + ")" : "Bind";
        _bind.Interactable = go;

        // Pin and lock are local to QuickSummon, so they show whatever the server offers.
        _pinButton.Visible = _lockButton.Visible = true;
        _pinButton.Text = pinned ? "Clear quick summon pin" : "Set as quick summon";
        _lockButton.Text = locked ? "Unlock delete and move" : "Lock delete and move";

        // Moving needs the action offered and at least one box besides the familiar's own.
        bool move = CharacterActions.Offered("fam.move", false) && boxes.List.Count > 1;
        _move.Visible = _moveList.Visible = move;
        if (move) DrawMove(boxes, sel, go, locked);

        _toPrestige.Visible = bound;
        _cardPrestige.Set(bound
            ? $"Prestige {f.Prestige}. Prestige it on the Prestige page."
            : $"Prestige {f.Prestige}. Bind it to prestige it.");

        bool delete = CharacterActions.Offered("fam.delete", false);
        _delete.Visible = delete;
        // The label gives the first reason a delete is refused: bound before locked.
        _delete.Text = bound ? "Delete · unbind it first"
            : locked ? "Delete · unlock it first" : "Delete forever";
        _cardDeleteNote.Set(!delete ? "" : bound ? "Unbind before deleting."
            : locked ? "Unlock before deleting." : "Deletion is permanent.");
        _delete.ArmedText = "Click again to delete " + name + " · permanent";
        // Replaces the label while this familiar's delete is in flight.
        if (CharacterActions.PendingKey == DelKey(f.Guid)) _delete.Text = "Deleting…";
        // A bound or locked familiar can't be deleted; DeleteFam checks the same again before
        // sending.
        _delete.Interactable = go && !bound && !locked;
    }

    // Health has no base/gear split; the two powers carry one.
    void DrawStats(QualeniaSections.Fam f)
    {
        Stat(_hp, f.Current?.Hp, f.Base?.Hp, null, 0);
        Stat(_pp, f.Current?.Pp, f.Base?.Pp, f.PpSplit, 1);
        Stat(_sp, f.Current?.Sp, f.Base?.Sp, f.SpSplit, 1);

        var cfg = HudData.Config;
        // Maxed needs a positive cap and a level at or above it, and fills the bar. Example:
        // Fraction 0.456 at level 12 shows "45% to level 13", or, with exact numbers, "Xp / Next ·
        // 45% to 13".
        bool maxed = cfg is { MaxFamiliar: > 0 } && f.Level >= cfg.MaxFamiliar;
        _xp.Set(maxed ? 1 : f.Fraction);
        _xpValue.Set(maxed ? "Max level"
            : !f.Exact ? $"{Mathf.FloorToInt(f.Fraction * 100)}% to level {f.Level + 1}"
            : $"{f.Xp:N0} / {f.Next:N0} · {Mathf.FloorToInt(f.Fraction * 100)}% to {f.Level + 1}");
    }

    static void Stat(FamStat cell, double? cur, double? bas, (double Base, double Gear)? split, int decimals)
    {
        // decimals 0 formats as N0 and 1 as N1, so 12.34 shows as 12.3 for the two powers.
        string fmt = decimals == 0 ? "N0" : "N" + decimals;
        // Four cases: neither value gives the gap mark; only base shows it labelled "base"; only
        // current shows it with no detail; both give a breakdown from FamPart, using the split
        // when present.
        if (cur == null && bas == null) { cell.Set(W.Gap, ""); return; }
        if (cur == null) { cell.Set(bas.Value.ToString(fmt), "base"); return; }
        if (bas == null) { cell.Set(cur.Value.ToString(fmt), ""); return; }
        cell.Set(cur.Value.ToString(fmt),
            new QualeniaSections.FamPart(cur.Value, bas.Value, split).Breakdown(decimals));
    }

    // ---- move ------------------------------------------------------------

    void DrawMove(QualeniaSections.Boxes boxes, QualeniaSections.Box from, bool go, bool locked)
    {
        // Folds the source box name and, for each box in order, its name and familiar count into
        // one number. A move, add, rename or count change therefore rebuilds the options.
        int sig = from.Name.GetHashCode();
        foreach (var b in boxes.List) sig = sig * 31 + b.Name.GetHashCode() * 7 + b.Familiars.Count;
        if (sig != _moveSig)
        {
            _moveSig = sig;
            // Full boxes stay listed, marked full.
            _moveNames.Clear();
            var opts = new List<string> { "Move to box…" };
            foreach (var b in boxes.List)
            {
                // Compares by reference, so only the source box itself is skipped.
                if (ReferenceEquals(b, from)) continue;
                _moveNames.Add(b.Name);
                // With PerBox 10, a box holding 10 shows "Name (full)" and one holding 4 shows
                // "Name (4/10)". With no limit, only the name shows.
                bool full = boxes.PerBox > 0 && b.Familiars.Count >= boxes.PerBox;
                opts.Add(full ? b.Name + " (full)"
                    : boxes.PerBox > 0 ? $"{b.Name} ({b.Familiars.Count}/{boxes.PerBox})"
                    : b.Name);
            }
            _moveList.Options = opts.ToArray();
        }

        // A destination that no longer exists, or has become the source, is cleared, and the
        // dropdown returns to the placeholder.
        int idx = _moveTo == null ? -1 : _moveNames.IndexOf(_moveTo);
        if (idx < 0) _moveTo = null;
        _moveList.Selected = idx + 1;

        var target = _moveTo == null ? null : FindBox(boxes, _moveTo);
        // A full destination stays selectable in the list but disables the button, which explains
        // why.
        bool targetFull = target != null && boxes.PerBox > 0 && target.Familiars.Count >= boxes.PerBox;
        _move.Text = CharacterActions.PendingKey == MoveKey(_sel) ? "Moving…"
            : locked ? "Move · unlock it first"
            : targetFull ? "Move · box full" : "Move";
        // Left visible on a locked familiar and refused here, so the button
        // never goes dead with no reason on screen.
        _move.Interactable = go && target != null && !targetFull && !locked;
    }

    // ---- actions ---------------------------------------------------------

    static string DelKey(int g) => "del:" + g;
    static string MoveKey(int g) => "move:" + g;

    void CallOrDismiss()
    {
        var fam = HudData.Fam;
        // When the state can't be read, or the familiar is out, this dismisses with out = false.
        // Only a familiar known to be dismissed is called back with out = true.
        bool isOut = HudData.OnEclipseFor("fam") || fam == null || fam.Live;
        CharacterActions.Send("call", "fam.call",
            new Dictionary<string, object> { ["out"] = !isOut },
            ".fam t", isOut ? "Dismissing" : "Calling back");
        Draw();
    }

    void UnbindNow(string key)
    {
        // Both callers pass "unbind", the key that the top button and the card's bind button
        // watch.
        CharacterActions.Send(key, "fam.unbind", new Dictionary<string, object>(),
            ".fam ub", "Unbinding");
        Draw();
    }

    void Summon()
    {
        // The chat line is written only when QuickSummon reports that the summon started.
        if (QuickSummon.TrySummon())
            CharacterActions.Say("Summoning " + QuickSummon.TargetName + "…");
        Draw();
    }

    void BindOrUnbind()
    {
        // Reads the store directly rather than through Draw's live check. The bound familiar is
        // unbound under the same key as the top button; any other is bound under "bind:" plus its
        // guid.
        var boxes = QualeniaStore.Boxes;
        if (boxes == null || _sel == 0) return;
        if (boxes.Bound == _sel) { UnbindNow("unbind"); return; }
        CharacterActions.Send("bind:" + _sel, "fam.bind",
            new Dictionary<string, object> { ["g"] = _sel },
            null, "Binding " + NameOf(_sel));
        Draw();
    }

    void TogglePin()
    {
        if (_sel == 0) return;
        // Pinning the already pinned familiar clears the pin by setting 0.
        QuickSummon.SetPin(QuickSummon.Pin == _sel ? 0 : _sel);
        Draw();
    }

    void ToggleLock()
    {
        if (_sel == 0) return;
        // Disarms any armed two-step first, such as a delete armed before the lock changed.
        KButton.DisarmAny();
        QuickSummon.ToggleLock(_sel);
        Draw();
    }

    void MoveNow()
    {
        // The button is already off for a locked one; this guards the send itself.
        if (_sel == 0 || _moveTo == null || QuickSummon.IsLocked(_sel)) return;
        CharacterActions.Send(MoveKey(_sel), "fam.move",
            new Dictionary<string, object> { ["g"] = _sel, ["box"] = _moveTo },
            null, "Moving " + NameOf(_sel) + " to " + _moveTo);
        Draw();
    }

    void DeleteFam()
    {
        var boxes = QualeniaStore.Boxes;
        // Repeats the card's refusals before sending: nothing selected, locked, no boxes, or the
        // bound familiar.
        if (_sel == 0 || QuickSummon.IsLocked(_sel) || boxes == null || boxes.Bound == _sel) return;
        CharacterActions.Send(DelKey(_sel), "fam.delete",
            new Dictionary<string, object> { ["g"] = _sel },
            null, "Deleting " + NameOf(_sel));
        Draw();
    }

    // A successful box add/rename/delete already refreshes the store, so the
    // list follows on its own; only which box to stay viewing rides
    // CharacterActions.Answered.
    void AddBox()
    {
        // _pendingBox is set only when Send reports the request went out, so a send that never
        // left can't switch boxes later.
        if (_newBox.Length == 0 || HasSpace(_newBox)) return;
        if (CharacterActions.Send("boxadd", "box.add",
            new Dictionary<string, object> { ["name"] = _newBox },
            null, "Adding box " + _newBox)) _pendingBox = _newBox;
        Draw();
    }

    void RenameBox()
    {
        // The window reads the server's answer to know the rename landed.
        if (_box == null || _rename.Length == 0 || HasSpace(_rename)) return;
        // Sends the viewed box's name with the new one; on an ok answer the page keeps viewing the
        // box under its new name.
        if (CharacterActions.Send("boxren", "box.rename",
            new Dictionary<string, object> { ["from"] = _box, ["to"] = _rename },
            null, "Renaming " + _box)) _pendingBox = _rename;
        Draw();
    }

    void DeleteBox()
    {
        // The button's state limits this to empty boxes. An ok answer clears _box, so Draw falls
        // back to the active or first box.
        if (_box == null) return;
        CharacterActions.Send("boxdel", "box.delete",
            new Dictionary<string, object> { ["name"] = _box },
            null, "Deleting box " + _box);
        Draw();
    }

    void OnAnswered(string key, string status, string code, Dictionary<string, object> data)
    {
        // Shiny answers show in the shiny panel, for the familiar it is showing.
        if (key != null && key.StartsWith("shiny:", StringComparison.Ordinal))
        {
            // Parses the guid after the prefix and ignores answers for any familiar other than the
            // one the panel is showing.
            if (!int.TryParse(key.Substring(6), out var g) || g != _shinyFor) return;
            // Three outcomes: "ok", "unknown" when no reply came, and otherwise a refusal worded
            // by ActRefusals from its code.
            _shinyResultOk = status == "ok";
            string who = NameOf(g);
            _shinyResult = status == "ok"
                ? who + " is now shiny " + _shinySent + ". Unbind and bind it again to show the new color."
                : status == "unknown"
                    ? "No answer from the server. Check the school above before trying again."
                    : "Not done: " + ActRefusals.Text(code) + ".";
            if (status == "ok") CharacterActions.Say(who + " is now shiny " + _shinySent + ".");
            Draw();
            return;
        }
        // Any other non-ok answer drops the pending box name and returns without a redraw.
        if (status != "ok") { _pendingBox = null; return; }
        switch (key)
        {
            case "boxadd":
                // An ok add views the new box with no selection, so DrawFamiliars picks its first
                // familiar if it has one.
                if (_pendingBox != null) { _box = _pendingBox; _sel = 0; }
                _newBoxField.Clear();
                break;
            case "boxren":
                if (_pendingBox != null) _box = _pendingBox;
                _renameField.Clear();
                break;
            // Clearing _box lets Draw pick the active box or the first box.
            case "boxdel": _box = null; _sel = 0; break;
        }
        // Cleared after every ok answer, so a stale name can't apply to a later one.
        _pendingBox = null;
        Draw();
    }
}

/*
 * Builds the reusable list rows and header tiles for the Familiars page. Each constructor creates
 * its widgets once, left to right in display order, and Set refreshes them from new data, so one
 * row can be reused for different entries. A row click goes back to the owning page with the key
 * or id that the last Set stored, so the click reports whatever the row currently shows.
 */
using System;
using PrivaFen.Kit;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PrivaFen.Window;

/// <summary>
/// A Familiar Box row: click to pick it.
/// </summary>
internal sealed class BoxRow
{
    private readonly FamiliarsPage _page;
    private readonly Image _bg;
    private readonly KText _name, _count;
    private readonly RectTransform _tagPill;
    /// <summary>
    /// Box name from the last Set, read by the click handler when the click happens, so it follows
    /// later Set calls; it is null until Set first runs.
    /// </summary>
    private string _key;

    internal RectTransform Rect { get; }

    internal BoxRow(Transform parent, KScale s, FamiliarsPage page)
    {
        _page = page;
        Rect = W.Row(parent, 8f, s.Row + 6f, 8f);
        _bg = Rect.gameObject.AddComponent<Image>();
        _bg.sprite = KitSprites.Rounded;
        _bg.type = Image.Type.Sliced;
        var btn = Rect.gameObject.AddComponent<Button>();
        btn.targetGraphic = _bg;
        btn.onClick.AddListener((UnityAction)new Action(() => _page.SelectBox(_key)));
        _name = W.Text(Rect, s.FontBody, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.Left);
        // The chat pill is built for every row, and only shown or hidden by Set.
        W.Tag(Rect, s.FontSmall - 2f, out _tagPill).Set("Chat");
        W.Spacer(Rect);
        _count = W.Text(Rect, s.FontSmall, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Right);
    }

    internal void Set(string name, int count, int perBox, bool selected, bool chatBox)
    {
        _key = name;
        _bg.color = selected ? KTheme.Selected : KTheme.Clear;
        _name.Set(name);
        _name.Color = selected ? Color.white : KTheme.Bone;
        // Compares first, so an unchanged row does not call SetActive again on each refresh.
        if (_tagPill.gameObject.activeSelf != chatBox)
            _tagPill.gameObject.SetActive(chatBox);
        // With a positive per-box limit the count reads as a fraction: count 3 with perBox 10
        // gives "3/10", while a limit of 0 shows just "3".
        _count.Set(perBox > 0 ? count + "/" + perBox : count.ToString());
        _count.Color = selected ? Color.white : KTheme.Silver;
    }
}

/// <summary>
/// One Familiar row: box, name, shiny, level/prestige. Being bound out marks
/// the row; clicking it selects the Familiar.
/// </summary>
internal sealed class FamRow
{
    private readonly FamiliarsPage _page;
    private readonly Image _bg;
    private readonly KIcon _star, _lock;
    private readonly KText _name, _shiny, _level;
    private readonly RectTransform _outPill;
    private readonly KText _out;
    /// <summary>
    /// Familiar id from the last Set, read by the click handler; it is 0 before any Set.
    /// </summary>
    private int _guid;

    internal RectTransform Rect { get; }

    internal FamRow(Transform parent, KScale s, FamiliarsPage page)
    {
        _page = page;
        Rect = W.Row(parent, 6f, s.Row + 6f, 8f);
        _bg = Rect.gameObject.AddComponent<Image>();
        _bg.sprite = KitSprites.Rounded;
        _bg.type = Image.Type.Sliced;
        var btn = Rect.gameObject.AddComponent<Button>();
        btn.targetGraphic = _bg;
        btn.onClick.AddListener((UnityAction)new Action(() => _page.SelectFam(_guid)));
        Ui.Icon(Rect, WindowIcons.Glance(WindowIcons.Summary.Familiar), 22f);
        _name = W.Text(Rect, s.FontBody, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.Left);
        W.Flex(_name.Rect, 1f, 0f);
        _star = Ui.Icon(Rect, KitGlyphs.Get(KGlyph.Star), 13f);
        _star.Color = KTheme.Gold;
        _lock = Ui.Icon(Rect, KitGlyphs.Get(KGlyph.Lock), 13f);
        _lock.Color = KTheme.Silver;
        _shiny = W.Text(Rect, s.FontSmall - 2f, KTheme.Bone, null, FontStyles.Bold, TextAlignmentOptions.Left);
        _out = W.Tag(Rect, s.FontSmall - 2f, out _outPill);
        _out.Set("Bound");
        _level = W.Text(Rect, s.FontSmall, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Right);
    }

    /// <summary>
    /// selected and bound are familiar ids compared with f.Guid: a match on selected highlights the
    /// row, and a match on bound shows the Bound pill.
    /// </summary>
    internal void Set(PrivaFen.Services.QualeniaSections.BoxFamiliar f, string name, string box, bool showBox, int selected, int bound)
    {
        _guid = f.Guid;
        var sel = f.Guid == selected;
        _bg.color = sel ? KTheme.Selected : KTheme.Clear;
        // When showBox is set, the box name follows in muted colour through a TextMeshPro
        // rich-text color tag, e.g. "Name · Box".
        _name.Set(showBox ? name + " <color=" + W.Hex(KTheme.Muted) + ">· " + box + "</color>" : name);
        _name.Color = sel ? Color.white : KTheme.Bone;
        _star.Rect.gameObject.SetActive(QuickSummon.Pin == f.Guid);
        _lock.Rect.gameObject.SetActive(QuickSummon.IsLocked(f.Guid));
        // A null Shiny gives empty text, and the label is hidden for both null and empty values.
        _shiny.Set(f.Shiny == null ? "" : FamiliarsPage.SchoolTag(f.Shiny));
        _shiny.Visible = !string.IsNullOrEmpty(f.Shiny);
        if (_outPill.gameObject.activeSelf != (bound == f.Guid))
            _outPill.gameObject.SetActive(bound == f.Guid);
        // Prestige shows only above 0: level 12 with prestige 2 gives "Lv 12 · P2", and prestige 0
        // gives "Lv 12".
        _level.Set(f.Prestige > 0 ? "Lv " + f.Level + " · P" + f.Prestige : "Lv " + f.Level);
        _level.Color = sel ? Color.white : KTheme.Silver;
    }
}

/// <summary>One label/value tile for the Familiars header.</summary>
internal sealed class FamStat
{
    private readonly KText _value, _sub;

    internal FamStat(Transform parent, KScale s, string label)
    {
        var tile = W.Flex(W.Panel(parent, 10f, 2f, KTheme.Hex(0x1B2326), KTheme.CardEdge), 1f, 0f);
        // The label is uppercased, letter-spaced and never kept, since only the value and sub
        // lines change after construction.
        W.Text(tile, s.FontSmall - 2f, KTheme.Muted, label.ToUpperInvariant(), FontStyles.Normal, TextAlignmentOptions.Left).Tmp.characterSpacing = 6f;
        _value = W.Text(tile, s.FontTitle, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.Left);
        _sub = W.Text(tile, s.FontSmall - 1f, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.Left);
        _sub.Wrap = true;
    }

    internal void Set(string value, string sub) { _value.Set(value); _sub.Set(sub); }
    /// <summary>
    /// Write-only; it recolours just the value text and leaves the label and sub lines as built.
    /// </summary>
    internal Color ValueColor { set => _value.Color = value; }
}

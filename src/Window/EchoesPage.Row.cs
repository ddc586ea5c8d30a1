/*
 * Builds one clickable echo row and, on each Set, restyles it from an echo item, the current
 * selection and the buy flags; clicking the row passes its current guid to the page's Select.
 */
using PrivaFen.Kit;
using PrivaFen.Services;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window;

/// <summary>One echo row: a familiar icon, the name (dim when owned or not
///  available), its level, and on the right the price to buy it, <c>OWNED</c>,
///  or why it can't be bought. Clicking it selects it.</summary>
internal sealed class EchoRow
{
    readonly EchoesPage _page;
    readonly Image _bg;
    readonly KText _name, _level, _right;
    /// <summary>
    /// Reassigned on every Set, so a reused row always reports the echo it last showed.
    /// </summary>
    int _guid;

    internal RectTransform Rect { get; }

    internal EchoRow(Transform parent, KScale s, EchoesPage page)
    {
        _page = page;
        Rect = W.Row(parent, 6f, s.Row + 6f, 8f);
        _bg = Rect.gameObject.AddComponent<Image>();
        _bg.sprite = KitSprites.Rounded; _bg.type = Image.Type.Sliced;
        var btn = Rect.gameObject.AddComponent<Button>();
        btn.targetGraphic = _bg;
        // The lambda reads _guid when clicked rather than capturing it at construction, so it
        // needs no rewiring after Set.
        btn.onClick.AddListener((System.Action)(() => _page.Select(_guid)));

        Ui.Icon(Rect, WindowIcons.Glance(WindowIcons.Summary.Familiar), 22f);
        _name = W.Text(Rect, s.FontBody, KTheme.Bone, null, FontStyles.Normal, TextAlignmentOptions.MidlineLeft); W.Flex(_name.Rect, 1f, 0f);
        _level = W.Text(Rect, s.FontSmall, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.MidlineRight);
        _right = W.Text(Rect, s.FontSmall, KTheme.Silver, null, FontStyles.Normal, TextAlignmentOptions.MidlineRight);
        // The right-hand label has a fixed width of 92, so the prices and reasons line up in a
        // column.
        Ui.Size(_right.Rect, 92f, -1f, 0f);
    }

    internal void Set(QualeniaSections.EchoItem i, string name, bool owned, bool affordable, bool buy, int selected)
    {
        _guid = i.Guid;
        var on = i.Guid == selected;
        // Any state other than "ok" dims the name, including states the right-label branches below
        // don't name.
        var off = owned || i.State != "ok";        // owned or not available -> dim
        _bg.color = on ? KTheme.Selected : KTheme.Clear;

        _name.Set(name);
        _name.Color = on ? Color.white : off ? KTheme.Dim : KTheme.Bone;
        _level.Set($"Lv {i.Level}");
        _level.Color = on ? Color.white : KTheme.Silver;
        // Owned takes priority over state. An unrecognised state falls through to the price, for
        // example 12500 shown as "12,500". The price is coloured by affordability only when buy is
        // set, and is silver otherwise.
        if (owned) { _right.Set("<b>OWNED</b>"); _right.Color = KTheme.Good; }
        else if (i.State == "ban") { _right.Set("<i>banned here</i>"); _right.Color = KTheme.Dim; }
        else if (i.State == "na") { _right.Set("<i>unavailable</i>"); _right.Color = KTheme.Dim; }
        else { _right.Set(i.Cost.ToString("N0")); _right.Color = buy ? (affordable ? KTheme.Hex(0xF0C46A) : KTheme.Hex(0xB8615C)) : KTheme.Silver; }
    }
}

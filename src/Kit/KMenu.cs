/*
 * Builds a popup menu through chained Item, Separator and Check calls, each appending a row to one
 * shared popup list. Toggle refreshes every checkbox from its getter before opening the list
 * beside the owner. Plain items close the list before running their action, while checkbox rows
 * leave it open.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>A context menu: a list of rows that open on the
/// screen and close on the same press that chose one.</summary>
internal sealed class KMenu
{
    private readonly RectTransform _list;
    private readonly RectTransform _owner;
    private readonly bool _side;
    private readonly float _rowHeight;
    private readonly List<(KCheckbox box, System.Func<bool> get)> _checks = new();

    internal KMenu(RectTransform owner, float width, float rowHeight, bool side)
    {
        _owner     = owner;
        _side      = side;
        _rowHeight = rowHeight;
        _list      = KPopup.MakeList("Menu", width);
    }

    internal bool IsOpen => KPopup.IsOpen(_list);

    internal KMenu Item(string label, System.Action onClick)
    {
        var (_, text) = KPopup.Row(_list, _rowHeight, () => { KPopup.Close(_list); onClick?.Invoke(); });
        text.Set(label);
        text.Color = KTheme.Bone;
        return this;
    }

    internal KMenu Separator()
    {
        var rt = Ui.Fill(Ui.Size(Ui.Node(_list, "Separator"), -1f, 7f), "Line", KTheme.Hex(0x33393A)).rectTransform;
        rt.anchorMin = new Vector2(0f, 0.5f);
        rt.anchorMax = new Vector2(1f, 0.5f);
        // The anchors span the list's width, so -12 leaves a 1-pixel line inset 6 on each side,
        // centred in the 7-high slot.
        rt.sizeDelta = new Vector2(-12f, 1f);
        return this;
    }

    /// <summary>A row with a checkbox. The box reports a request;
    /// the menu re-reads the state after every request, since the
    /// owner decides what the state is.</summary>
    internal KMenu Check(string label, System.Func<bool> get, System.Action<bool> set)
    {
        var row = Ui.Size(Ui.Row(_list, 0f, _rowHeight), -1f, _rowHeight);
        var hl  = row.GetComponent<HorizontalLayoutGroup>();
        hl.padding = new RectOffset { left = 8, right = 8 };

        // Declared first so the callback can refer to the box it is being passed to.
        KCheckbox box = null;
        box = new KCheckbox(row, label, KTheme.FontSmall, on => { set?.Invoke(on); box.On = get(); });

        _checks.Add((box, get));
        return this;
    }

    internal void Toggle()
    {
        if (IsOpen) { KPopup.CloseAny(); return; }
        // State may have changed while the menu was closed, so each box is re-read before the menu
        // is shown.
        foreach (var (box, get) in _checks) box.On = get();
        KPopup.Open(_list, _owner, _side);
    }

    internal void Close() => KPopup.Close(_list);
}

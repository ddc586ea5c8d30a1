/*
 * Shows the chosen option in a button that opens a shared popup list with one row per option.
 * Picking a row closes the list and reports the index. The shown choice changes only when the
 * owner writes Selected. Rows are pooled: a new options array relabels the existing rows, adds
 * rows only past the pool's end and hides the leftovers.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>A closed dropdown.
///
/// The list is a child of the host root and sits over the
/// windows. Only one is ever open.</summary>
internal sealed class KDropdown
{
    internal RectTransform Rect { get; }

    private readonly RectTransform _list;
    private readonly KText _label;
    private readonly System.Action<int> _onRequest;
    private readonly float _rowHeight;

    private string[] _options;
    private readonly List<(RectTransform row, KText label)> _rows = new();
    private int _selected = -1;

    internal KDropdown(Transform parent, string[] options, float width, float height, System.Action<int> onRequest)
    {
        _onRequest = onRequest;
        _rowHeight = height;

        Rect = Ui.Size(Ui.Row(parent, 6f, height), width, height);
        var bg = Rect.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded; bg.type = Image.Type.Sliced; bg.color = KTheme.Void;

        var button = Rect.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        button.navigation    = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(Toggle);
        Ui.Outline(Rect, KTheme.SlateEdge);

        var hl = Rect.GetComponent<HorizontalLayoutGroup>();
        hl.padding = new RectOffset { left = 10, right = 8 };

        _label = new KText(Ui.Node(Rect, "Label"), KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.Left);
        Ui.Size(_label.Rect, -1f, height, 1f);

        KitChevron.Add(Rect, 10f, down: true);

        _list = KPopup.MakeList("DropdownList", width);
        Options = options;
    }

    internal string[] Options
    {
        set
        {
            KPopup.Close(_list);
            _options = value ?? System.Array.Empty<string>();
            for (int i = 0; i < _options.Length; i++)
            {
                if (i == _rows.Count)
                {
                    // A per-iteration copy, so each row's click reports its own index rather than
                    // the loop's last value.
                    int index = i;
                    _rows.Add(KPopup.Row(_list, _rowHeight, () => Choose(index)));
                }
                _rows[i].label.Set(_options[i]);
                _rows[i].row.gameObject.SetActive(true);
            }
            for (int i = _options.Length; i < _rows.Count; i++) _rows[i].row.gameObject.SetActive(false);
            // Setting _selected to int.MinValue defeats the equality guard, so the same index is
            // re-applied to the new labels. Shrinking three options to two with index 2 selected
            // therefore shows unavailable.
            var keep = _selected; _selected = int.MinValue; Selected = keep;
        }
    }

    internal int Selected
    {
        set
        {
            if (value == _selected) return;
            _selected = value;
            // Any index outside the options, including the initial -1, shows the fallback text.
            _label.Set(value >= 0 && value < _options.Length ? _options[value] : "unavailable");
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].label.Color = i == value ? Color.white : KTheme.Silver;
        }
    }

    internal bool Visible
    {
        set
        {
            // The list lives under the host root, not under this control, so hiding the control
            // would not hide the list.
            if (!value) KPopup.Close(_list);
            if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value);
        }
    }

    private void Choose(int index)
    {
        KPopup.Close(_list);                 // closed before the request runs
        // Picking the row that is already selected closes the list without sending a request.
        if (index != _selected)  _onRequest?.Invoke(index);
    }

    private void Toggle()
    {
        // Open would close this list and then reopen it, so closing here is what lets a second
        // click on the control dismiss it.
        if (KPopup.IsOpen(_list)) { KPopup.CloseAny(); return; }
        KPopup.Open(_list, Rect, side: false);
    }
}

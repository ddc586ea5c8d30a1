/*
 * Keeps at most one floating list open, in static fields shared by every dropdown and menu. Open
 * closes whatever was open and records the list, its owner and an optional close callback. It then
 * sizes and places the list and subscribes Watch to the host tick. Watch closes the list when its
 * owner goes inactive or a press lands outside both the list and the owner. CloseAny clears the
 * record and unsubscribes before it hides the list and runs the callback.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>One floating list at a time, and
/// everything that opens one, closes one and holds
/// its options.
///
/// A list is a child of <see cref="KitHost.Root"/>
/// and sits above every window. Only one may be open,
/// and it is dismissed by a press outside both the
/// list and the control that opened it.</summary>
internal static class KPopup
{
    private static RectTransform _list;
    private static RectTransform _owner;
    private static System.Action _onClose;
    /// <summary>
    /// Guards the Tick subscription so Watch is added at most once, however many times Open runs.
    /// </summary>
    private static bool _ticking;

    internal static bool IsOpen(RectTransform list)
        => list != null && _list == list && list.gameObject.activeSelf;

    internal static void Open(RectTransform list, RectTransform owner, bool side, System.Action onClose = null)
    {
        CloseAny();
        _list    = list;
        _owner   = owner;
        _onClose = onClose;

        list.gameObject.SetActive(true);
        // The list's height comes from its ContentSizeFitter, so rebuilding now makes
        // list.rect.size current before Place reads it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(list);
        Place(list, owner, side);

        // Over the windows. A list dropping behind one would be unusable.
        list.SetAsLastSibling();

        if (!_ticking) { KitHost.Tick += Watch; _ticking = true; }
    }

    internal static void CloseAny()
    {
        // State is cleared before the callback runs, so a callback that opens another list is not
        // undone by this close.
        var list = _list;
        var cb   = _onClose;
        _owner   = null;
        _list    = null;
        _onClose = null;
        if (_ticking) { KitHost.Tick -= Watch; _ticking = false; }
        if (list != null && list.gameObject.activeSelf) list.gameObject.SetActive(false);
        cb?.Invoke();
    }

    internal static void Close(RectTransform list)
    {
        if (IsOpen(list)) CloseAny();
    }

    /// <summary>True while an open list is over the screen point. The panel uses
    /// this to read its own hover as clear - the list is a child of the same host
    /// root, so geometric hit testing keeps seeing the window behind it.</summary>
    internal static bool Covers(Vector2 screen)
        => _list != null && _list.gameObject.activeSelf && Over(_list, screen);

    /// <summary>Keeps the open list above windows that raised themselves.
    ///
    /// A window raises itself on a click over it, which puts it last among the
    /// root's children - above a list that was already open - and puts the window
    /// removal bin above it too, a full-screen well. An open dropdown under the
    /// pointer deliberately does not raise anything (its press, click and release
    /// all resolve over it), so without this call it stays where it was put and
    /// reads as buried. The host calls this right after any focus that may have
    /// reordered the root.</summary>
    internal static void KeepOnTop()
    {
        if (_list != null && _list.gameObject.activeSelf) _list.SetAsLastSibling();
    }

    private static void Watch()
    {
        if (_list == null || _owner == null || !_owner.gameObject.activeInHierarchy) { CloseAny(); return; }
        if (!Kit.PressedThisFrame) return;
        // A press on the owner is left to the owner's own click, which toggles the list. Closing
        // here first would let that click reopen it.
        if (Over(_list, Kit.Pointer) || Over(_owner, Kit.Pointer)) return;
        CloseAny();
    }

    private static bool Over(RectTransform rt, Vector2 screen)
        => KitGeom.ScreenRect(rt, out var r) && r.Contains(screen);

    /// <summary>Open above the trigger when the space
    /// below it would clip, grow to the right, and
    /// clamp both ways onto the canvas.</summary>
    private static void Place(RectTransform list, RectTransform owner, bool side)
    {
        var root = KitHost.Root;
        var rect = owner.rect;
        // The bounds below treat the root's local origin as its centre, so the canvas spans -half
        // to +half on each axis.
        var bl = root.InverseTransformPoint(owner.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f)));
        var tr = root.InverseTransformPoint(owner.TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f)));

        var size = list.rect.size;
        var half = root.rect.size * 0.5f;

        list.anchorMin = list.anchorMax = new Vector2(0.5f, 0.5f);
        // A top-left pivot makes anchoredPosition the list's top-left corner, measured from the
        // root's centre.
        list.pivot     = new Vector2(0f, 1f);

        float x, y;
        if (side)
        {
            x = tr.x + 4f;
            // With half.x 960, a 200-wide list at x 854 would end at 1054, so it flips to the
            // owner's left at bl.x - 204.
            if (x + size.x > half.x) x = bl.x - 4f - size.x;
            y = tr.y;
        }
        else
        {
            x = bl.x;
            y = bl.y - 2f;
            // Flipping puts the list's bottom 2 above the owner's top. With half.y 540, owner
            // bottom -400 and height 300, -402 - 300 = -702 passes -540, so y becomes tr.y + 302.
            if (y - size.y < -half.y) y = tr.y + 2f + size.y;
        }

        // Max and Min keep each range non-empty when the list is larger than the canvas, which
        // pins its left or top edge to the canvas.
        x = Mathf.Clamp(x, -half.x, Mathf.Max(-half.x, half.x - size.x));
        y = Mathf.Clamp(y, Mathf.Min(half.y, -half.y + size.y), half.y);
        list.anchoredPosition = new Vector2(x, y);
    }

    internal static RectTransform MakeList(string name, float width)
    {
        var list = Ui.Node(KitHost.Root, name);
        // The height of 10 is a placeholder that the size fitter replaces with the rows' preferred
        // height.
        list.sizeDelta = new Vector2(width, 10f);

        var bg = list.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded; bg.type = Image.Type.Sliced;
        bg.color  = new Color(0.03f, 0.035f, 0.04f, 0.98f);
        Ui.Outline(list, KTheme.SlateEdge);

        var layout = list.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset { top = 3, bottom = 3, left = 3, right = 3 };
        layout.spacing = 1f;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth  = true;
        layout.childForceExpandHeight = false;
        var fit = list.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Lists start hidden, and only Open shows them.
        list.gameObject.SetActive(false);
        return list;
    }

    internal static (RectTransform row, KText label) Row(RectTransform list, float height, System.Action onClick)
    {
        var row = Ui.Size(Ui.Row(list, 8f, height), -1f, height);
        var bg  = row.gameObject.AddComponent<Image>();
        // The button tint multiplies the graphic's colour, so a white base lets the tint colours
        // show exactly as given.
        bg.sprite = KitSprites.Rounded; bg.type = Image.Type.Sliced; bg.color = Color.white;

        // SlateHit. Pressed stays where it was - the list closes on the same
        // press, so nothing can ever be seen pressed.
        var button = row.gameObject.AddComponent<Button>();
        button.targetGraphic = bg;
        button.navigation    = new Navigation { mode = Navigation.Mode.None };
        var c = button.colors;
        c.normalColor      = KTheme.Clear;
        c.highlightedColor = KTheme.Selected;
        c.pressedColor     = KTheme.Selected;
        // Clear keeps a clicked row from staying highlighted as selected.
        c.selectedColor    = KTheme.Clear;
        c.fadeDuration     = 0.05f;
        button.colors = c;
        button.onClick.AddListener(() => onClick?.Invoke());

        var hl = row.GetComponent<HorizontalLayoutGroup>();
        hl.padding = new RectOffset { left = 8, right = 8 };

        var label = new KText(Ui.Node(row, "Text"), KTheme.FontSmall, KTheme.Silver, TextAlignmentOptions.Left);
        Ui.Size(label.Rect, -1f, height, 1f);
        return (row, label);
    }
}

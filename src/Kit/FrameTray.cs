namespace PrivaFen.Kit;

using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The per-frame settings tray behind each frame's gear: an opacity
/// bar with 5% steppers and a position lock, for one frame at a time. A
/// window of its own, built once and reused.</summary>
internal static class FrameTray
{
    private const float Width = 236f;

    /// <summary>
    /// The tray is itself a Frame, so hit testing, raising and clamping treat it like any window.
    /// </summary>
    private static Frame _tray;
    private static Frame _target;
    private static KText _title;
    private static KText _value;
    private static KBar _slider;
    private static KTextButton _lock;
    private static bool _sliding;
    private static bool _hooked;

    internal static void Toggle(Frame f)
    {
        // The open target's gear closes the tray. Any other gear retargets it without closing.
        if (ReferenceEquals(_target, f)) { Close(); return; }
        Build();
        _target = f;
        _title.Set(string.IsNullOrEmpty(f.Spec.Title) ? f.Spec.LayoutKey : f.Spec.Title);
        Render();
        _tray.Show();
        Place();
    }

    private static void Close()
    {
        // Must come before _target is cleared, since EndSlide saves to the target.
        if (_sliding) EndSlide();
        _target = null;
        _tray?.Hide();
    }

    internal static void Watch()
    {
        // Every editable frame calls this. The flag keeps Step hooked only once.
        if (!_hooked)
        {
            KitHost.Tick += Step;
            _hooked = true;
        }
    }

    private static void Build()
    {
        Watch();
        if (_tray != null) return;

        _tray = Frame.Create(new FrameSpec
        {
            DefaultSize = new Vector2(Width, 120f),
            MinSize = new Vector2(Width, 60f),
            Anchor = new Vector2(0.5f, 0.5f),
            // Place moves the pivot to whichever side of the target it opens on.
            Pivot = new Vector2(0f, 1f),
            DefaultPos = Vector2.zero,
            Resizable = false,
            FitHeight = true,
            Background = new Color(0.05f, 0.055f, 0.06f, 0.97f),
        });
        // Locked so a drag on the tray cannot fight Place, which repositions it every tick.
        _tray.Pinned = true;

        var col = Ui.Column(_tray.Content, 6f, true);

        var head = Ui.Row(col, 6f, 18f);
        _title = Ui.Text(head, KTheme.FontBody, KTheme.Bone, TextAlignmentOptions.MidlineLeft, "Text");
        Ui.Size(_title.Rect, -1f, 18f, 1f);
        Ui.IconButton(head, KGlyph.Close, 16f, Close, false).Tip = "Close";

        var row = Ui.Row(col, 6f, 14f);
        var label = Ui.Text(row, KTheme.FontSmall, KTheme.Silver, TextAlignmentOptions.MidlineLeft, "Text");
        label.Set("Frame opacity");
        Ui.Size(label.Rect, -1f, 14f, 1f);
        _value = Ui.Text(row, KTheme.FontSmall, KTheme.Bone,
            TextAlignmentOptions.MidlineRight, "Text");
        Ui.Size(_value.Rect, 44f, 14f, 0f);

        var buttons = Ui.Row(col, 6f, 22f);
        Ui.IconButton(buttons, KGlyph.Minus, 22f, () => Step5(-1), false).Tip = "Frame opacity −5%";
        _slider = Ui.Bar(buttons, KTheme.Xp, 8f);
        Ui.IconButton(buttons, KGlyph.Plus, 22f, () => Step5(1), false).Tip = "Frame opacity +5%";

        _lock = Ui.TextButton(col, 24f, ToggleLock);
        var note = Ui.Text(col, KTheme.FontSmall - 1f, KTheme.Dim,
            TextAlignmentOptions.MidlineLeft, "Text");
        note.Set("Text, icons and bars stay opaque.");
        Ui.Size(note.Rect, -1f, 13f, 0f);
    }

    private static void Step5(int direction)
    {
        if (_target == null) return;
        // The setter snaps to the five-percent grid, so after a bar drag to 0.37, +5% gives 0.4.
        // Each click saves.
        _target.Opacity += direction * 0.05f;
        Frames.SaveOpacity(_target);
        Render();
    }

    private static void ToggleLock()
    {
        if (_target == null) return;
        _target.Pinned = !_target.Pinned;
        Render();
    }

    private static void Render()
    {
        if (_target == null) return;
        // The bar spans the spec's opacity floor to full opacity.
        float min = _target.Spec.MinOpacity;
        float o = _target.Opacity;
        // Fraction of the floor-to-full span. For example, floor 0.2 and opacity 0.6 give 0.5. The
        // guard avoids dividing by zero when the floor is 1.
        _slider.Set(min >= 1f ? 1f : (o - min) / (1f - min));
        _value.Set(Mathf.RoundToInt(o * 100f) + "%");
        bool locked = _target.Pinned;
        _lock.Label.Set(locked ? "Locked · Unlock position & size" : "Unlocked · Lock position & size");
        _lock.Edge = locked ? KTheme.Warn : KTheme.Iron;
    }

    /// <summary>Placed beside the target so it floats rather than shoving its
    /// layout, clamped like any frame. Step calls this on every tick while
    /// open, which follows the target when it moves or the screen changes.</summary>
    private static void Place()
    {
        if (_target == null || !KitGeom.ScreenRect(_target.Rect, out var r)) return;
        // Offsets are UI pixels scaled to the screen.
        float ppu = KitHost.PixelsPerUnit;
        float gap = 6f * ppu;
        // Both r and Screen.width are in screen pixels, so the tray width is scaled by the zoom
        // first.
        bool leftSide = r.xMax + gap + Width * ppu > Screen.width;
        // Beside the target's right edge, or its left edge when the screen
        // has no room on the right.
        var pivot = new Vector2(leftSide ? 1f : 0f, 1f);
        // Writes happen only on change, so the every-tick Place does not dirty the layout while
        // idle.
        if (_tray.Rect.pivot != pivot) _tray.Rect.pivot = pivot;
        var corner = new Vector2(leftSide ? r.xMin - gap : r.xMax + gap, r.yMax);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            KitHost.Root, corner, null, out var local);
        if ((_tray.Rect.anchoredPosition - local).sqrMagnitude > 0.01f)
            _tray.Rect.anchoredPosition = local;
        Frames.Clamp(_tray);
    }

    private static void Step()
    {
        // Catches a target hidden by any path, including direct SetActive, which VisibilityChanged
        // cannot.
        if (_target != null && !_target.Visible) Close();

        var under = Kit.PointerOver ? Frames.HitTest(Kit.Pointer) : null;
        // A pointer over the tray counts as over its target, so that gear stays shown.
        if (ReferenceEquals(under, _tray)) under = _target;
        foreach (var f in Frames.All)
        {
            if (f.Gear == null) continue;
            f.Gear.Visible = f.Visible && (ReferenceEquals(f, under) || ReferenceEquals(f, _target));
        }

        if (_target == null) return;
        Place();

        // The bar drags directly: a press on it starts, holding tracks the
        // pointer, releasing saves once.
        if (Kit.PressedThisFrame && KitGeom.ScreenRect(_slider.Rect, out var sr)
            && Kit.Pointer.x >= sr.xMin - 4f && Kit.Pointer.x <= sr.xMax + 4f
            && Mathf.Abs(Kit.Pointer.y - sr.center.y) <= 10f * KitHost.PixelsPerUnit)
        {
            _sliding = true;
        }
        if (!_sliding) return;
        if (!Kit.Held) { EndSlide(); return; }

        if (!KitGeom.ScreenRect(_slider.Rect, out var rect)) return;
        float t = Mathf.Clamp01((Kit.Pointer.x - rect.xMin) / rect.width);
        float floor = _target.Spec.MinOpacity;
        float before = _target.Opacity;
        // For example, floor 0.2 and t 0.5 give 0.6 before the setter rounds it.
        _target.Opacity = floor + t * (1f - floor);
        // Render only when the value actually moved.
        if (!Mathf.Approximately(before, _target.Opacity)) Render();
    }

    /// <summary>Ends a bar drag and saves the opacity once.</summary>
    private static void EndSlide()
    {
        _sliding = false;
        if (_target != null) Frames.SaveOpacity(_target);
    }
}

namespace PrivaFen.Kit;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Gesture routing, clamping and layout for every frame. Hit tests
/// resolve with Kit.Pointer and rect screen conversion, so they count HUD
/// zoom. Nothing here knows what a window is for.</summary>
internal static class Frames
{
    private static IKitLayoutStore _store;
    private static readonly List<Frame> _all = new();
    /// <summary>
    /// The frame the current press landed on. It stays set until release, even when pinned, so the
    /// press cannot start a gesture on another frame.
    /// </summary>
    private static Frame _active;

    private enum Gesture { None, Pending, Drag, ResizeRight, ResizeBottom, ResizeCorner }
    private static Gesture _gesture;
    // A press that would drag stays Pending until the pointer has moved
    // Frame.DragThreshold pixels (the squared test below), so a tap is not
    // taken as a one-pixel drag.
    private static Gesture _pendingKind;
    private static Vector2 _pressAt;
    private static Vector2 _last;

    internal const string OpacitySuffix = "Opacity";

    /// <summary>
    /// Pending does not count: a press still under the threshold is not yet a drag.
    /// </summary>
    internal static bool Dragging => _gesture is Gesture.Drag or
        Gesture.ResizeRight or Gesture.ResizeBottom or Gesture.ResizeCorner;

    internal static void UseStore(IKitLayoutStore store) => _store = store;
    /// <summary>
    /// Nothing here removes a frame. Destroyed ones stay listed, which is why Visible and Alive
    /// check the GameObject.
    /// </summary>
    internal static void Register(Frame f) => _all.Add(f);
    internal static IReadOnlyList<Frame> All => _all;

    /// <summary>Topmost visible frame under the pointer, by sibling order.
    /// Resizable frames also catch a few UI units beyond their edges.</summary>
    internal static Frame HitTest(Vector2 screen)
    {
        Frame best = null;
        int bestIndex = -1;
        foreach (var f in _all)
        {
            if (!f.Visible || !ScreenRect(f.Rect, EdgeGrace(f), out var r)) continue;
            if (!r.Contains(screen)) continue;
            int i = f.Rect.GetSiblingIndex();
            // All frames share one parent, so sibling indices are comparable and the highest index
            // wins.
            if (i <= bestIndex) continue;
            bestIndex = i;
            best = f;
        }
        return best;
    }

    /// <summary>Extra screen pixels of expansion for hit testing only.</summary>
    private static float EdgeGrace(Frame f)
    {
        if (!f.Spec.Resizable) return 0f;
        // 3 UI units at the active Kit scale.
        return 3f * KitHost.PixelsPerUnit;
    }

    private static bool ScreenRect(RectTransform rt, float grow, out Rect r)
    {
        if (!KitGeom.ScreenRect(rt, out r)) return false;
        r = Rect.MinMaxRect(r.xMin - grow, r.yMin - grow, r.xMax + grow, r.yMax + grow);
        return true;
    }

    /// <summary>Call once per frame from the tick.</summary>
    internal static void UpdateGestures()
    {
        var p = Kit.Pointer;

        if (Kit.PressedThisFrame)
        {
            // A press on an open popup belongs to the popup.
            if (KPopup.Covers(p)) return;
            var hit = HitTest(p);
            if (hit == null) return;
            hit.BringToFront();
            _active = hit;
            _pressAt = _last = p;
            // A pinned frame neither moves nor resizes.
            _pendingKind = Classify(hit, p);
            // A pinned frame is still raised and still owns the press, but it gets no gesture.
            _gesture = hit.Pinned ? Gesture.None
                : _pendingKind == Gesture.Drag ? Gesture.Pending
                : _pendingKind;
            return;
        }

        if (_active == null) return;

        if (Kit.Held && !Kit.ReleasedThisFrame)
        {
            // A press that became a drag must not retarget when the pointer
            // passes over another frame mid-gesture.
            if (_gesture == Gesture.Pending)
            {
                // The threshold is in screen pixels, not UI units.
                if ((p - _pressAt).sqrMagnitude < Frame.DragThreshold * Frame.DragThreshold) return;
                _gesture = Gesture.Drag;
            }
            // _last is still the press point when Pending turns into Drag, so the first step
            // covers all the movement made while pending.
            var dScreen = p - _last;
            _last = p;

            // Every gesture works in UI pixels: screen pixels divide by the
            // current HUD zoom so a drag tracks the pointer at every scale.
            var dUi = dScreen / KitHost.PixelsPerUnit;
            if (dUi == Vector2.zero) return;
            var rt = _active.Rect;
            var min = _active.Spec.MinSize;
            switch (_gesture)
            {
                case Gesture.Drag:
                    rt.anchoredPosition += dUi;
                    break;
                case Gesture.ResizeRight:
                    Resize(rt, min, dUi.x, 0f);
                    break;
                case Gesture.ResizeBottom:
                    // Screen y points up while height grows downward, hence the sign flip.
                    Resize(rt, min, 0f, -dUi.y);
                    break;
                case Gesture.ResizeCorner:
                    Resize(rt, min, dUi.x, -dUi.y);
                    break;
            }
            return;
        }

        var finished = _active;
        // Releasing a tap, or a press on a pinned frame, neither clamps nor saves.
        bool wasGesture = _gesture is not (Gesture.None or Gesture.Pending);
        _active = null;
        _gesture = Gesture.None;
        if (wasGesture)
        {
            Clamp(finished);
            Save(finished);
            if (PrivaFen.Config.Settings.PerfLog) KitLog.Info("saved " + finished.Spec.LayoutKey
                + ": " + finished.Serialize());
        }
    }

    /// <summary>Changes the size by the given amounts, never below the
    /// minimum, and moves the anchored position by the change weighted by the
    /// pivot, so the top-left edges stay put while the grabbed edge follows
    /// the pointer.</summary>
    private static void Resize(RectTransform rt, Vector2 min, float dw, float dh)
    {
        var size = rt.sizeDelta;
        var target = new Vector2(Mathf.Max(min.x, size.x + dw), Mathf.Max(min.y, size.y + dh));
        // Taken after the minimum is applied, so position does not drift once the size stops at
        // its floor.
        var change = target - size;
        rt.sizeDelta = target;
        // With pivot (0, 1) nothing moves. With pivot (0.5, 0.5), a width gain of 20 shifts x by
        // 10, which keeps the left edge in place.
        rt.anchoredPosition += new Vector2(
            change.x * rt.pivot.x,
            -change.y * (1f - rt.pivot.y));
    }

    /// <summary>Right edge, bottom edge and bottom-right corner resize a
    /// resizable frame. Anywhere else drags, unless the frame has a drag
    /// handle and the press is outside it.</summary>
    private static Gesture Classify(Frame f, Vector2 p)
    {
        var kind = f.DragHandle == null || (KitGeom.ScreenRect(f.DragHandle, out var handle)
            && handle.Contains(p)) ? Gesture.Drag : Gesture.None;
        if (!f.Spec.Resizable || !ScreenRect(f.Rect, 0f, out var r)) return kind;
        // Edge band and corner grip are in UI pixels, scaled to the screen by
        // the active HUD zoom.
        float band = Frame.EdgeBand * KitHost.PixelsPerUnit;
        float grip = Frame.GripSize * KitHost.PixelsPerUnit;
        bool right = p.x >= r.xMax - band;
        // Screen y points up, so the bottom edge is yMin.
        bool bottom = p.y <= r.yMin + band;
        bool corner = p.x >= r.xMax - grip && p.y <= r.yMin + grip;
        if (f.Spec.FitHeight)
        {
            // The height is the content's, never the player's: a right or
            // corner grab resizes the width only.
            return !(right || corner) ? kind : Gesture.ResizeRight;
        }
        // The corner is tested first and wins over both edges.
        if (corner) return Gesture.ResizeCorner;
        if (right) return Gesture.ResizeRight;
        if (bottom) return Gesture.ResizeBottom;
        return kind;
    }

    /// <summary>Stop tracking a gesture without touching the layout record.
    /// A normal release goes through the save in UpdateGestures instead.</summary>
    internal static void CancelGesture()
    {
        // The frame stays wherever the gesture left it, unclamped and unsaved.
        _active = null;
        _gesture = Gesture.None;
    }

    /// <summary>Moves the frame back inside the screen if its size or position
    /// has left it there, and shrinks an oversized resizable frame to the
    /// screen.</summary>
    internal static void Clamp(Frame f)
    {
        var holder = KitHost.HolderSize;
        var rt = f.Rect;

        if (f.Spec.Resizable)
        {
            var cap = rt.sizeDelta;
            // Only resizable frames shrink. A fixed frame larger than the screen keeps its size
            // and is held by its left and top edges below.
            var fit = new Vector2(Mathf.Min(cap.x, holder.x), Mathf.Min(cap.y, holder.y));
            if (fit != cap) rt.sizeDelta = fit;
        }

        // Before the first layout pass the rect can still be empty; fall back
        // to the requested size then.
        var size = rt.rect.size;
        if (size.x <= 0f || size.y <= 0f) size = rt.sizeDelta;

        var half = holder * 0.5f;
        // Bottom-left corner relative to the holder's centre. For example, with holder 1920x1080,
        // anchor (0, 1), pivot (0, 1), position (10, -10) and size 300x200, pos is (-950, 330) and
        // far is (-650, 530). That is inside the half-size (960, 540), so there is no push.
        var pos = new Vector2(
                (rt.anchorMin.x - 0.5f) * holder.x,
                (rt.anchorMin.y - 0.5f) * holder.y)
            + rt.anchoredPosition - Vector2.Scale(rt.pivot, size);
        var far = pos + size;

        var push = Vector2.zero;
        // Wider than the screen: hold the left edge rather than chase both.
        if (size.x >= holder.x || pos.x < -half.x) push.x = -half.x - pos.x;
        else if (far.x > half.x) push.x = half.x - far.x;

        // Vertically the top edge is held when the frame is taller than the screen.
        if (size.y >= holder.y || far.y > half.y) push.y = half.y - far.y;
        else if (pos.y < -half.y) push.y = -half.y - pos.y;

        if (push == Vector2.zero) return;
        rt.anchoredPosition += push;
        if (PrivaFen.Config.Settings.PerfLog) KitLog.Info(
            $"clamped {f.Spec.LayoutKey} by {push.x:0.#},{push.y:0.#} "
            + $"(screen {holder.x:0}x{holder.y:0} units)");
    }

    internal static void ClampAll()
    {
        foreach (var f in _all) if (f.Alive) Clamp(f);
    }

    /// <summary>Clamps again any visible frame whose size changed since it
    /// was last checked here, so a window cannot be stranded off screen until
    /// the next manual drag.</summary>
    internal static void ClampResized()
    {
        for (int i = 0; i < _all.Count; i++)
        {
            var f = _all[i];
            if (!f.Visible) continue;
            var size = f.Rect.rect.size;
            // Hidden frames are not updated here, so a size change made while hidden is caught
            // when they show.
            if (size == f.ClampedSize) continue;
            f.ClampedSize = size;
            Clamp(f);
        }
    }

    internal static void Save(Frame f)
    {
        if (_store == null || string.IsNullOrEmpty(f.Spec.LayoutKey)) return;
        // Store failures are logged and never thrown to the caller.
        try { _store.Save(f.Spec.LayoutKey, f.Serialize()); }
        catch (System.Exception ex) { KitLog.Warn("saving " + f.Spec.LayoutKey + " failed: " + ex.Message); }
    }

    internal static void Restore(Frame f)
    {
        string saved = null;
        string opacity = null;
        if (!string.IsNullOrEmpty(f.Spec.LayoutKey))
        {
            try
            {
                saved = _store?.Load(f.Spec.LayoutKey);
                // Opacity has its own key, LayoutKey + "Opacity", and only editable frames read
                // it.
                if (f.Spec.Editable) opacity = _store?.Load(f.Spec.LayoutKey + OpacitySuffix);
            }
            catch (System.Exception ex) { KitLog.Warn("reading " + f.Spec.LayoutKey + " failed: " + ex.Message); }
        }
        bool restored = f.Deserialize(saved);
        // Defaults are not written back to the store. The pinned flag is left untouched, so a
        // Pinned value set before this deferred restore survives.
        if (!restored) ResetLayoutQuiet(f);
        if (PrivaFen.Config.Settings.PerfLog) KitLog.Info(restored
            ? "restored " + f.Spec.LayoutKey + ": " + saved
            : "no saved layout for " + f.Spec.LayoutKey + ": default");
        // Runs even when no opacity was read, so the spec default is applied.
        if (f.Spec.Editable) f.DeserializeOpacity(opacity);
        // Saved positions may come from another screen size.
        Clamp(f);
    }

    internal static void SaveOpacity(Frame f)
    {
        if (_store == null || string.IsNullOrEmpty(f.Spec.LayoutKey)) return;
        try
        {
            _store.Save(f.Spec.LayoutKey + OpacitySuffix, f.SerializeOpacity());
        }
        catch (System.Exception ex)
        {
            KitLog.Warn("saving " + f.Spec.LayoutKey + " opacity failed: " + ex.Message);
        }
    }

    private static void ResetLayoutQuiet(this Frame f)
    {
        f.Rect.sizeDelta = f.Spec.DefaultSize;
        f.Rect.anchoredPosition = f.Spec.DefaultPos;
    }

    /// <summary>Restores default positions and sizes on every frame and
    /// unlocks them; opacity stays the player's.</summary>
    internal static void ResetAll()
    {
        // Each frame saves its own record as it resets.
        foreach (var f in _all) f.ResetLayout();
    }

    internal static void HideAllForLogout()
    {
        // Cleared first, so a release after logout cannot save a hidden frame.
        CancelGesture();
        foreach (var f in _all)
        {
            // One failing frame does not stop the rest from hiding.
            try
            {
                if (f.Alive) f.Hide();
            }
            catch (System.Exception ex)
            {
                KitLog.Warn("hiding " + f.Spec.LayoutKey + " at logout: " + ex.Message);
            }
        }
    }
}

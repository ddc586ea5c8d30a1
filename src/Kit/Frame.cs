namespace PrivaFen.Kit;

using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

/// <summary>One floating HUD window: a Kit-framed panel with a position, a
/// size and a lock state. <c>Frames</c> owns gestures, clamping and the
/// layout store; this owns the window itself and its layout record.</summary>
internal sealed class Frame
{
    /// <summary>
    /// The edge band and corner grip Frames.Classify resizes from, and the distance a press moves
    /// before the pending-drag test makes it a drag.
    /// </summary>
    internal const float EdgeBand = 6f;
    internal const float GripSize = 14f;
    internal const float DragThreshold = 4f;

    private readonly FrameSpec _spec;
    private readonly GameObject _go;
    internal readonly RectTransform Rect;
    internal readonly KIconButton Gear;
    /// <summary>
    /// Last rect size Frames.ClampResized checked. It starts at zero, so the first visible check
    /// always clamps.
    /// </summary>
    internal Vector2 ClampedSize;
    /// <summary>
    /// When set, a drag starts only from a press inside this rect. Edge and corner resizing still
    /// work anywhere on the frame.
    /// </summary>
    internal RectTransform DragHandle;

    internal RectTransform Content { get; }

    /// <summary>Raised only when visibility actually changes, from Show/Hide/
    /// Toggle. Direct GameObject.SetActive elsewhere cannot be caught, so
    /// FrameTray still watches every frame every tick.</summary>
    internal event System.Action<bool> VisibilityChanged;
    internal bool Visible => _go != null && _go.activeSelf;
    internal bool Alive => _go != null;
    internal FrameSpec Spec => _spec;

    /// <summary>A locked frame ignores drag and resize gestures. Persisted
    /// with the layout.</summary>
    internal bool Pinned
    {
        get => _pinned;
        set
        {
            if (_pinned == value) return;
            _pinned = value;
            // Saves the whole layout record, size and position included, not just the flag.
            Frames.Save(this);
        }
    }
    private bool _pinned;

    internal float Opacity
    {
        get => _opacity;
        set
        {
            // Five-percent steps, never below the spec's floor.
            float clamped = Mathf.Clamp(Mathf.Round(value * 20f) / 20f,
                _spec.MinOpacity, 1f);
            // A step that lands on the same value, such as +5% at full opacity, neither repaints
            // nor changes anything.
            if (Mathf.Approximately(clamped, _opacity)) return;
            _opacity = clamped;
            // Setting opacity never saves. Callers save through Frames.SaveOpacity.
            ApplyOpacity();
        }
    }
    private float _opacity;
    private readonly Image _backing;
    private readonly Color _backingBase;
    private readonly List<(Image Img, Color Base)> _trim = new();

    private Frame(FrameSpec spec)
    {
        _spec = spec;
        _go = new GameObject("Frame " + spec.LayoutKey) { layer = 5 };
        Rect = _go.AddComponent<RectTransform>();
        Rect.SetParent(KitHost.Root, false);
        Rect.anchorMin = Rect.anchorMax = spec.Anchor;
        Rect.pivot = spec.Pivot;
        Rect.sizeDelta = spec.DefaultSize;
        Rect.anchoredPosition = spec.DefaultPos;

        // Editable frames always get a backing, so the opacity control has something to fade.
        if (spec.Framed || spec.Background.HasValue || spec.Editable)
        {
            _backing = _go.AddComponent<Image>();
            _backing.sprite = KitSprites.Rounded;
            _backing.type = Image.Type.Sliced;
            // This alpha holds only until ApplyOpacity runs, which replaces it with the frame's
            // opacity.
            _backingBase = spec.Background ?? KTheme.FrameBg;
            _backing.color = _backingBase;
            _backing.raycastTarget = false;  // the backing never blocks clicks
        }

        if (spec.Framed)
        {
            var stripe = Ui.Fill(Rect, "Accent", KTheme.Blood, 2f);
            // Each trim image keeps its original colour, so fading scales from its own alpha
            // rather than compounding.
            _trim.Add((stripe, stripe.color));
            foreach (var edge in Ui.Outline(Rect, KTheme.Edge))
            {
                _trim.Add((edge, edge.color));
            }
        }

        var content = new GameObject("Content") { layer = 5 };
        Content = content.AddComponent<RectTransform>();
        Content.SetParent(Rect, false);
        Content.anchorMin = Vector2.zero;
        Content.anchorMax = Vector2.one;
        float inset = spec.Framed ? KTheme.Pad : 0f;
        Content.offsetMin = new Vector2(inset, inset);
        // The extra 2 at the top leaves room for the 2-unit accent stripe.
        Content.offsetMax = new Vector2(-inset, -inset - (spec.Framed ? 2f : 0f));

        if (spec.Resizable)
        {
            Ui.Grip(Rect);
        }

        if (spec.Editable)
        {
            // The gear sits in the frame's own top-left corner and shows only
            // while the pointer is over the frame.
            Gear = Ui.IconButton(Rect, KGlyph.Gear, 16f,
                () => FrameTray.Toggle(this), false);
            Gear.Rect.anchorMin = Gear.Rect.anchorMax = new Vector2(0f, 1f);
            Gear.Rect.pivot = new Vector2(0f, 1f);
            Gear.Rect.sizeDelta = new Vector2(16f, 16f);
            Gear.Rect.anchoredPosition = new Vector2(2f, -2f);
            Gear.Tip = "HUD opacity and position lock";
            Gear.Visible = false;
            // Hooks the tray tick, so gear hover works before any tray has been opened.
            FrameTray.Watch();
        }

        if (spec.FitHeight || spec.FitWidth)
        {
            // Content stacks vertically and the frame grows to fit it on the
            // fitted axes.
            var cl = content.AddComponent<VerticalLayoutGroup>();
            cl.childControlWidth = cl.childControlHeight = true;
            cl.childForceExpandWidth = true;
            cl.childForceExpandHeight = false;
            var stack = _go.AddComponent<VerticalLayoutGroup>();
            // Top pad includes the frame's accent stripe.
            stack.padding = new RectOffset((int)inset, (int)inset,
                (int)inset + (spec.Framed ? 2 : 0), (int)inset);
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            var fitter = _go.AddComponent<ContentSizeFitter>();
            if (spec.FitHeight) fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            if (spec.FitWidth) fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Trim, grip and gear stay out of the stack.
            for (int i = 0; i < Rect.childCount; i++)
            {
                var child = Rect.GetChild(i);
                if (child == Content.transform) continue;
                var element = child.gameObject.GetComponent<LayoutElement>()
                    ?? child.gameObject.AddComponent<LayoutElement>();
                element.ignoreLayout = true;
            }
        }

        // Assigned directly, so the default skips rounding and the floor clamp.
        _opacity = spec.DefaultOpacity;
        if (spec.Editable)
        {
            // Editable frames carry their default opacity before first shown.
            ApplyOpacity();
        }
        // Frames start hidden. Show raises and clamps them.
        _go.SetActive(false);
    }

    /// <summary>Builds and registers a frame; the single door every HUD frame
    /// comes through. Requires KitHost.Init.</summary>
    internal static Frame Create(FrameSpec spec)
    {
        if (!KitHost.Ready)
        {
            throw new System.InvalidOperationException("KitHost.Init first");
        }
        var frame = new Frame(spec);
        Frames.Register(frame);
        // Restore on a later frame, once the frame is fully set up.
        KitHost.NextFrame(() => Frames.Restore(frame));
        return frame;
    }

    internal void Show() => SetVisible(true);
    internal void Hide() => SetVisible(false);
    internal void Toggle() => SetVisible(!Visible);

    /// <summary>New frames land on top of what is already shown. Sibling
    /// index decides hit priority, so a frame opened by a click has to be
    /// raised to where that click can reach it.</summary>
    internal void BringToFront()
    {
        Rect.SetAsLastSibling();
        // Popups live above every frame, so a frame gaining index cannot pull
        // it back under an open dropdown.
        KPopup.KeepOnTop();
    }

    private void SetVisible(bool visible)
    {
        // This early return is what keeps VisibilityChanged to real changes only.
        if (_go.activeSelf == visible) return;
        _go.SetActive(visible);
        if (visible)
        {
            BringToFront();
            // On the next frame, once the new size has been laid out.
            KitHost.NextFrame(() => Frames.Clamp(this));
            KitHost.DiagnoseSoon("show " + _spec.LayoutKey);
        }
        VisibilityChanged?.Invoke(visible);
    }

    internal void ResetLayout()
    {
        Rect.sizeDelta = _spec.DefaultSize;
        Rect.anchoredPosition = _spec.DefaultPos;
        // Writes the field rather than Pinned, so there is one save after the clamp instead of
        // two. Opacity is left alone.
        _pinned = false;
        Frames.Clamp(this);
        Frames.Save(this);
    }

    /// <summary>Our own record under our own key: size then position at one
    /// decimal in invariant culture, plus the pinned flag. The anchor is not
    /// stored; it comes from the spec.</summary>
    internal string Serialize()
    {
        var inv = CultureInfo.InvariantCulture;
        var s = Rect.sizeDelta;
        var p = Rect.anchoredPosition;
        // For example, size (300, 180.46) at (-12, 40), pinned, gives "300,180.5|-12,40|true".
        return $"{s.x.ToString("0.#", inv)},{s.y.ToString("0.#", inv)}"
            + $"|{p.x.ToString("0.#", inv)},{p.y.ToString("0.#", inv)}"
            + $"|{(_pinned ? "true" : "false")}";
    }

    internal bool Deserialize(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        var parts = value.Split('|');
        // A record without a third part reads as unpinned.
        if (parts.Length < 2 || !Pair(parts[0], out var size) || !Pair(parts[1], out var pos))
        {
            return false;
        }
        // Size is raised to the spec minimum. Position is not checked here; Restore clamps it
        // afterward.
        Rect.sizeDelta = new Vector2(Mathf.Max(size.x, _spec.MinSize.x),
            Mathf.Max(size.y, _spec.MinSize.y));
        Rect.anchoredPosition = pos;
        _pinned = parts.Length > 2
            && parts[2].Trim().Equals("true", System.StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>Reads one "x,y" pair in invariant culture; rejects NaN and
    /// infinity.</summary>
    private static bool Pair(string s, out Vector2 v)
    {
        v = default;
        var xy = s.Split(',');
        // Invariant culture reads a dot as the decimal point, so a comma can only separate the two
        // values.
        if (xy.Length != 2) return false;
        var inv = CultureInfo.InvariantCulture;
        if (!float.TryParse(xy[0], NumberStyles.Float, inv, out float x)
            || !float.TryParse(xy[1], NumberStyles.Float, inv, out float y))
        {
            return false;
        }
        // In .NET 6, TryParse accepts "NaN" and "Infinity" and returns infinity on overflow. All
        // of these are refused here.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y))
        {
            return false;
        }
        v = new Vector2(x, y);
        return true;
    }

    /// <summary>
    /// Stored as a whole percent, so 0.35 becomes "35".
    /// </summary>
    internal string SerializeOpacity()
        => Mathf.RoundToInt(_opacity * 100f)
            .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing or unparsable value falls back to the default. Either way it passes through the
    /// setter, so "37" reads back as 0.35.
    /// </summary>
    internal void DeserializeOpacity(string value)
        => Opacity = int.TryParse(value, NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int opc)
                ? opc / 100f
                : _spec.DefaultOpacity;

    /// <summary>Applies the current opacity to the Kit material: blood stripe,
    /// raised edges and dark backing. Text, icons and bars keep their own
    /// paint.</summary>
    private void ApplyOpacity()
    {
        if (_backing != null)
        {
            var c = _backingBase;
            c.a = _opacity;
            _backing.color = c;
            // A fully transparent backing is switched off altogether.
            _backing.enabled = _opacity > 0.001f;
        }
        // The trim stays at full strength down to 90% and fades with the
        // backing below that.
        float trimmed = Mathf.Min(1f, _opacity / 0.9f);
        foreach (var (img, baseColour) in _trim)
        {
            var c = baseColour;
            c.a = baseColour.a * trimmed;
            img.color = c;
        }
    }
}

/*
 * Builds small Unity UI controls: a glyph button, a text button, a shared hover tooltip, a
 * two-click armable button, a segmented or tab selector, and a switch that waits for outside
 * confirmation. Each control creates its own child nodes under a given parent through the Ui
 * helpers. Most setters compare before writing, so callers can push state every frame. KTooltip
 * and KButton subscribe to KitHost.Tick: the tooltip polls the pointer against registered
 * rectangles on every tick, and a KButton ticks only while armed to run its countdown. A static
 * field means that arming one KButton disarms whichever button was armed before it.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>
/// Square, glyph-only button. Set compares before writing, so it can be
/// called every frame.
/// </summary>
internal sealed class KIconButton
{
    internal RectTransform Rect { get; }
    private readonly Image _bg;
    private readonly Image _glyph;
    /// <summary>
    /// Four one-unit border strips, built in the loop below: index 0 is the bottom edge, 1 the top,
    /// 2 the left and 3 the right.
    /// </summary>
    private readonly Image[] _edges = new Image[4];
    private readonly Button _button;
    /// <summary>
    /// Read lazily by KTooltip on each tick; null or empty means this button shows no tooltip.
    /// </summary>
    internal string Tip;

    internal KIconButton(Transform parent, KGlyph glyph, float size,
                         Action onClick, bool pointerOnly = false)
    {
        Rect = Ui.Size(Ui.Node(parent, "IconButton"), size, size);
        _bg = Rect.gameObject.AddComponent<Image>();
        _bg.sprite = KitSprites.Rounded;
        _bg.type = Image.Type.Sliced;
        _bg.color = KTheme.Charcoal;

        _button = Rect.gameObject.AddComponent<Button>();
        _button.targetGraphic = _bg;
        if (pointerOnly)
        {
            // A Button captures the EventSystem's keyboard/gamepad navigation
            // focus as soon as it's clicked — it never gives it back — so the
            // panel behind it stops receiving the arrow keys that page it.
            // Navigation Mode.None keeps mouse and touch input fully intact
            // while opting this control out of keyboard/gamepad focus capture.
            _button.navigation = new Navigation { mode = Navigation.Mode.None };
            // The EventTrigger runs apart from the Button's own click handling, so the listener
            // checks interactable itself before invoking.
            var trigger = Rect.gameObject.AddComponent<EventTrigger>();
            var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
            entry.callback.AddListener(e =>
            {
                // Right and middle clicks are ignored. If the event data isn't PointerEventData,
                // the click still goes through.
                if (e?.TryCast<PointerEventData>() is PointerEventData pe && pe.button != PointerEventData.InputButton.Left)
                    return;
                if (_button.interactable)
                    onClick?.Invoke();
            });
            trigger.triggers.Add(entry);
        }
        else _button.onClick.AddListener(() => onClick?.Invoke());

        for (var i = 0; i < 4; i++)
        {
            var edge = Ui.Node(Rect, "Edge");
            var vertical = i >= 2;
            // For i = 0 the anchors are (0,0)-(1,0), the bottom edge; 1 gives (0,1)-(1,1), the
            // top; 2 gives (0,0)-(0,1), the left; 3 gives (1,0)-(1,1), the right.
            edge.anchorMin = new Vector2(i == 3 ? 1 : 0, i == 1 ? 1 : 0);
            edge.anchorMax = new Vector2(i == 2 ? 0 : 1, i != 0 ? 1 : 0);
            // Zero size along the anchored axis stretches the strip over the full side, and 1 unit
            // across sets its thickness.
            edge.sizeDelta = vertical ? new Vector2(1, 0) : new Vector2(0, 1);
            edge.anchoredPosition = Vector2.zero;
            _edges[i] = edge.gameObject.AddComponent<Image>();
            _edges[i].raycastTarget = false;
        }

        var mark = Ui.Node(Rect, "Glyph");
        mark.anchorMin = mark.anchorMax = new Vector2(0.5f, 0.5f);
        // The glyph takes 62% of the button; for example, size 24 gives a 14.88-unit square.
        mark.sizeDelta = new Vector2(size * 0.62f, size * 0.62f);
        _glyph = mark.gameObject.AddComponent<Image>();
        _glyph.sprite = KitGlyphs.Get(glyph);
        _glyph.raycastTarget = false;
        // Applies the starting palette through the same path that callers use later.
        Set(glyph, KTheme.Silver, KTheme.Iron);

        // The tooltip keeps this button through a closure and drops it once Rect is destroyed.
        KTooltip.Register(this);
    }

    /// <summary>
    /// Each image property is written only when it differs, so this method can run every frame.
    /// </summary>
    internal void Set(KGlyph glyph, Color glyphColor, Color edge)
    {
        var sprite = KitGlyphs.Get(glyph);
        if (_glyph.sprite != sprite) _glyph.sprite = sprite;
        if (_glyph.color != glyphColor) _glyph.color = glyphColor;
        foreach (var e in _edges) if (e.color != edge) e.color = edge;
    }

    internal bool Interactable { set { if (_button.interactable != value) _button.interactable = value; } }
    /// <summary>
    /// Hiding also stops the tooltip, because KTooltip.Step only considers targets active in the
    /// hierarchy.
    /// </summary>
    internal bool Visible      { set { if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value); } }
}

/// <summary>
/// Content-width tertiary button at compact height.
/// </summary>
internal sealed class KTextButton
{
    internal RectTransform Rect { get; }
    internal readonly KText Label;
    private readonly Image[] _edges;
    private readonly Button _button;

    internal KTextButton(Transform parent, float height, Action onClick)
    {
        Rect = Ui.Size(Ui.Node(parent, "TextButton"), -1, height, 1);
        var bg = Rect.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded;
        bg.type = Image.Type.Sliced;
        bg.color = KTheme.Charcoal;
        _button = Rect.gameObject.AddComponent<Button>();
        _button.targetGraphic = bg;
        _button.onClick.AddListener(() => onClick?.Invoke());
        // Keeps the outline images so the Edge setter can recolour them later.
        _edges = Ui.Outline(Rect, KTheme.Iron);

        var text = Ui.Node(Rect, "Label");
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        // Insets the label 8 units from each side of the button.
        text.offsetMin = new Vector2(8, 0);
        text.offsetMax = new Vector2(-8, 0);
        Label = new KText(text, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.MidlineLeft);
    }

    internal Color Edge { set { foreach (var e in _edges) if (e.color != value) e.color = value; } }
}

/// <summary>
/// Shared tooltip. One box, positioned beside whichever registered control the
/// pointer is over after a short hover.
/// </summary>
internal static class KTooltip
{
    /// <summary>
    /// Entries stay here until Step sees their RectTransform destroyed, which Unity's overloaded ==
    /// null check detects.
    /// </summary>
    private static readonly List<Target> _targets = new();
    /// <summary>
    /// Tip is a function, so each tick reads the current text; a target with empty text is skipped.
    /// </summary>
    private sealed class Target { internal RectTransform Rect; internal Func<string> Tip; }
    private const float Delay = 0.4f;
    private const float MaxWidth = 320f;
    private const float PadX = 7f, PadY = 4f;
    private const float Gap = 6f;

    private static RectTransform _box;
    private static KText _text;
    private static Target _over;
    private static float _since;
    /// <summary>
    /// _hooked makes the Step subscription happen only once. _shown records whether the box is up
    /// for the current _over.
    /// </summary>
    private static bool _hooked, _shown;

    internal static void Register(KIconButton b) => Register(b.Rect, () => b.Tip);

    /// <summary>
    /// There is no duplicate check. If a rect is registered twice, the first matching entry in list
    /// order wins in Step.
    /// </summary>
    internal static void Register(RectTransform rect, Func<string> tip)
    {
        _targets.Add(new Target { Rect = rect, Tip = tip });
        if (_hooked) return;
        KitHost.Tick += Step;
        _hooked = true;
    }

    /// <summary>
    /// Picks the first registered target under the pointer, in registration order. A change of
    /// target restarts the timer, and the box appears only after Delay seconds of unscaled time on
    /// the same target.
    /// </summary>
    private static void Step()
    {
        Target over = null;
        _targets.RemoveAll(b => b.Rect == null);
        // If the hovered control was destroyed, forget it so the comparison below starts fresh.
        if (_over != null && _over.Rect == null) { _over = null; _shown = false; }
        if (Kit.PointerOver)
            foreach (var b in _targets)
                if (b.Rect.gameObject.activeInHierarchy && !string.IsNullOrEmpty(b.Tip())
                    && KitGeom.ScreenRect(b.Rect, out var r) && r.Contains(Kit.Pointer)) { over = b; break; }

        // Returns right after the reset so the new target waits the full delay. For example,
        // pointer entry at t=10.0 shows the box on the first tick at t ≥ 10.4.
        if (!ReferenceEquals(over, _over))
        {
            _over = over; _since = Time.unscaledTime; _shown = false;
            Show(null);
            return;
        }
        // Show runs once per hover, so a Tip that changes while the box is visible isn't reflected
        // until the pointer leaves and returns.
        if (over != null && !_shown && Time.unscaledTime - _since >= Delay)
        {
            Show(over);
            _shown = true;
        }
    }

    /// <summary>
    /// A null target hides the box without building it.
    /// </summary>
    private static void Show(Target b)
    {
        if (b == null)
        {
            if (_box != null && _box.gameObject.activeSelf) _box.gameObject.SetActive(false);
            return;
        }
        if (_box == null) Build();

        _text.Set(b.Tip());
        // Measures the unwrapped width, capped at MaxWidth, then the wrapped height at that width.
        // For example, text that wants 500 units gets w = 320 and a box 334 wide with 4 units of
        // padding above and below.
        var w = Mathf.Min(_text.Tmp.GetPreferredValues(_text.Tmp.text, 9999, 0).x, MaxWidth);
        var h = _text.Tmp.GetPreferredValues(_text.Tmp.text, w, 0).y;
        _box.sizeDelta = new Vector2(w + PadX * 2, h + PadY * 2);

        // Beneath the control; above when the control sits in the lower half.
        KitGeom.ScreenRect(b.Rect, out var rect);
        // The control's rect is in screen pixels, so box sizes and gaps in canvas units are scaled
        // by PixelsPerUnit before they are compared with it.
        var px = KitHost.PixelsPerUnit;
        var boxWidth = _box.sizeDelta.x * px;
        // Screen y grows upward, so a centre under half the height means the control sits low. The
        // box then goes above it, with pivot y 0 so it grows upward from rect.yMax plus the gap.
        var below = rect.center.y < Screen.height * 0.5f;
        // Keeps a 4-pixel margin. The Max stops the clamp range from inverting when the box is
        // wider than the screen, which pins it to the left margin.
        var x = Mathf.Clamp(rect.xMin, 4f, Mathf.Max(4f, Screen.width - boxWidth - 4f));
        var anchor = new Vector2(x, below ? rect.yMax + Gap * px : rect.yMin - Gap * px);

        _box.pivot = new Vector2(0f, below ? 0f : 1f);
        // A null camera is the form RectTransformUtility takes for a screen-space overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(KitHost.Root, anchor, null, out var local);
        _box.anchoredPosition = local;
        // Moving to the last sibling draws the box over the root's other children.
        _box.SetAsLastSibling();
        if (!_box.gameObject.activeSelf) _box.gameObject.SetActive(true);
    }

    /// <summary>
    /// Built on the first Show and reused afterwards.
    /// </summary>
    private static void Build()
    {
        _box = Ui.Node(KitHost.Root, "Tooltip");
        _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 0.5f);
        var bg = _box.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded;
        bg.type = Image.Type.Sliced;
        bg.color = new Color(0.03f, 0.035f, 0.04f, 0.96f);
        // The background and outline don't take raycasts, so the box never intercepts clicks aimed
        // at controls beneath it.
        bg.raycastTarget = false;
        foreach (var e in Ui.Outline(_box, KTheme.Iron)) e.raycastTarget = false;
        var text = Ui.Node(_box, "Text");
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = new Vector2(PadX, PadY);
        text.offsetMax = new Vector2(-PadX, -PadY);
        _text = new KText(text, KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.TopLeft);
        _text.Wrap = true;
        // Starts hidden; Show activates it.
        _box.gameObject.SetActive(false);
    }
}

/// <summary>
/// Button — rounded treatment. An armable button asks for a second click:
/// the first click relabels it with a countdown for ArmSeconds seconds, a
/// second click inside that window acts, and the label returns on its own.
/// Buttons that are not armable act on exactly one click.
/// </summary>
internal sealed class KButton
{
    internal const int ArmSeconds = 8;
    /// <summary>
    /// The one button currently armed, or null; Clicked replaces it and disarms the previous one.
    /// </summary>
    private static KButton _armed;

    internal RectTransform Rect { get; }
    internal readonly KText Label;
    private readonly Image _bg;
    private readonly Image[] _edges;
    private readonly Button _button;
    private readonly Action _onClick;
    private readonly bool _armable;
    private KButtonStyle _style;
    private string _text, _armedText;
    /// <summary>
    /// -1 means not armed; otherwise this holds the unscaled time at which the arming lapses.
    /// </summary>
    private float _armedUntil = -1;
    /// <summary>
    /// The countdown value on the label; -1 forces the next Step to rewrite it.
    /// </summary>
    private int _shownSeconds = -1;
    /// <summary>
    /// Whether Step is subscribed to KitHost.Tick; it is subscribed only while armed.
    /// </summary>
    private bool _ticking;

    internal KButton(Transform parent, float height, KButtonStyle style, bool armable, Action onClick)
    {
        _onClick = onClick;
        _armable = armable;
        Rect = Ui.Size(Ui.Node(parent, "Button"), -1, height);
        _bg = Rect.gameObject.AddComponent<Image>();
        _bg.sprite = KitSprites.Rounded;
        _bg.type = Image.Type.Sliced;
        _button = Rect.gameObject.AddComponent<Button>();
        _button.targetGraphic = _bg;
        // The Button tint multiplies the fill colour. A normal tint of 0.86 leaves room for the
        // highlight to brighten to white.
        var colors = _button.colors;
        colors.normalColor = new Color(0.86f, 0.86f, 0.86f);
        colors.highlightedColor = Color.white;
        colors.pressedColor = new Color(0.68f, 0.66f, 0.64f);
        // Selected equals normal, so a clicked button that keeps selection doesn't look
        // highlighted.
        colors.selectedColor = colors.normalColor;
        colors.disabledColor = new Color(0.55f, 0.55f, 0.55f, 0.6f);
        colors.fadeDuration = 0.05f;
        _button.colors = colors;
        _button.onClick.AddListener(Clicked);
        _edges = Ui.Outline(Rect, KTheme.Iron);

        var layout = Rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset { left = 12, right = 12 };
        layout.childControlHeight = layout.childControlWidth = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.MiddleCenter;

        Label = new KText(Ui.Node(Rect, "Label"), KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.Center);
        Label.Style = FontStyles.Bold;
        Style = style;
    }

    /// <summary>
    /// While armed, a new style is only stored; Disarm repaints with it.
    /// </summary>
    internal KButtonStyle Style { set { _style = value; if (_armedUntil < 0) Paint(); } }

    internal string Text
    {
        set
        {
            // While armed, the label shows the countdown; the new text is kept for Disarm to
            // restore.
            if (_text == value) return;
            _text = value;
            if (_armedUntil < 0) Label.Set(value);
        }
    }

    /// <summary>
    /// Resetting _shownSeconds lets Step rewrite the countdown label at once with the new wording.
    /// </summary>
    internal string ArmedText { set { _armedText = value; if (_armedUntil >= 0) { _shownSeconds = -1; Step(); } } }

    internal bool Armed => _armedUntil >= 0;

    /// <summary>
    /// Disabling disarms first, so a disabled button can't keep a live countdown.
    /// </summary>
    internal bool Interactable
    {
        set
        {
            if (!value) Disarm();
            if (_button.interactable != value) _button.interactable = value;
        }
    }

    internal bool Visible
    {
        set
        {
            if (!value) Disarm();
            if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value);
        }
    }

    /// <summary>
    /// Non-armable buttons act at once. An armed button clicked before its deadline disarms,
    /// restoring its label, and then acts. Any other click arms it: clicking at t=100 sets the
    /// deadline to 108 and the label reads "… · 8 s".
    /// </summary>
    private void Clicked()
    {
        if (!_armable)
        {
            _onClick?.Invoke();
            return;
        }
        // If the deadline has passed but no tick has disarmed the button yet, this click arms it
        // again rather than acting.
        if (Armed && Time.unscaledTime <= _armedUntil)
        {
            Disarm();
            _onClick?.Invoke();
            return;
        }
        Disarm();
        // Disarms the previously armed button so only this one shows a countdown.
        if (_armed != null && !ReferenceEquals(_armed, this)) _armed.Disarm();
        _armed = this;
        _armedUntil = Time.unscaledTime + ArmSeconds;
        _shownSeconds = -1;
        Paint();
        if (!_ticking) { KitHost.Tick += Step; _ticking = true; }
        Step();
    }

    /// <summary>
    /// Runs on each tick while armed. It stops at expiry, when the button is hidden, or when its
    /// object is destroyed.
    /// </summary>
    private void Step()
    {
        // Unity's null check catches a destroyed button; unsubscribing stops the tick from calling
        // into it.
        if (Rect == null)
        {
            KitHost.Tick -= Step;
            _ticking = false;
            if (ReferenceEquals(_armed, this)) _armed = null;
            return;
        }
        if (!Armed) return;
        var left = _armedUntil - Time.unscaledTime;
        // Also catches deactivation of an ancestor, which the Visible setter never sees.
        if (left <= 0 || !Rect.gameObject.activeInHierarchy)
        {
            Disarm();
            return;
        }
        // Rounds up, so 7.5 s left shows 8 and 0.2 s shows 1. The label changes only when this
        // number does.
        var seconds = Mathf.CeilToInt(left);
        if (seconds == _shownSeconds) return;
        _shownSeconds = seconds;
        Label.Set((_armedText ?? "Click again to confirm") + " · " + seconds + " s");
    }

    /// Reverts whichever button is currently armed.
    internal static void DisarmAny() => _armed?.Disarm();

    /// <summary>
    /// Always unsubscribes and releases the static slot. The label and colours are touched only if
    /// the button was actually armed, so a spare call leaves the label as it is.
    /// </summary>
    internal void Disarm()
    {
        if (_ticking) { KitHost.Tick -= Step; _ticking = false; }
        if (ReferenceEquals(_armed, this)) _armed = null;
        if (_armedUntil < 0) return;
        _armedUntil = -1;
        Label.Set(_text);
        Paint();
    }

    /// <summary>
    /// The armed colours override the style.
    /// </summary>
    private void Paint()
    {
        Color fill, edge;
        if (Armed) { fill = KTheme.ArmedBg; edge = KTheme.ArmedEdge; }
        else switch (_style)
        {
            case KButtonStyle.Danger:  fill = KTheme.Blood;    edge = KTheme.DangerEdge; break;
            case KButtonStyle.Subtle:  fill = KTheme.Charcoal; edge = KTheme.Iron; break;
            default:                   fill = KTheme.Slate;    edge = KTheme.SlateEdge; break;
        }
        _bg.color = fill;
        foreach (var image in _edges) image.color = edge;
    }
}

/// <summary>
/// Segmented control / tabs. Pill segmented: rounded ends, Blood selected.
/// Tab variant: no pill; each label sits directly on the surface, the
/// selected one over the TabOn fill with a 2px underline bar spanning its
/// width.
/// </summary>
internal sealed class KSegmented
{
    private readonly System.Action<int> _onSelect;
    private readonly bool _tabs;
    internal RectTransform Rect { get; }
    /// <summary>
    /// underline is null in the pill variant.
    /// </summary>
    private readonly List<(Button button, Image fill, Image underline, KText label)> _items = new();
    /// <summary>
    /// Starts at -1 so the constructor's Select(0) passes the same-index check.
    /// </summary>
    private int _selected = -1;

    internal KSegmented(Transform parent, string[] labels, bool tabs, float height, float fontSize, System.Action<int> onSelect)
    {
        _onSelect = onSelect;
        _tabs = tabs;
        // Tabs are spaced 4 units apart; pill segments touch.
        Rect = Ui.Row(parent, tabs ? 4 : 0, height);
        for (var i = 0; i < labels.Length; i++)
        {
            // Copies the loop variable so each click listener gets its own index; the for loop's i
            // is shared by all closures.
            var index = i;
            var node = Ui.Size(Ui.Node(Rect, "Choice"), -1, height);
            var fill = node.gameObject.AddComponent<Image>();
            // Tabs use a plain rectangle fill; pills use the rounded sprite.
            fill.sprite = tabs ? null : KitSprites.Rounded;
            fill.type = Image.Type.Sliced;
            var button = node.gameObject.AddComponent<Button>();
            button.targetGraphic = fill;
            // There is no transition tint, since Select sets every colour directly.
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => Click(index));
            var layout = node.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset { left = tabs ? 16 : 10, right = tabs ? 16 : 10 };
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childAlignment = TextAnchor.MiddleCenter;
            var text = new KText(Ui.Node(node, "Label"), fontSize, KTheme.Silver, TextAlignmentOptions.Center);
            text.Set(labels[i]);
            Image underline = null;
            if (tabs)
            {
                underline = Ui.Fill(node, "Underline", KTheme.Ember);
                var bar = underline.rectTransform;
                bar.anchorMin = Vector2.zero;
                // Stretches along the bottom edge at 2 units high. ignoreLayout keeps the
                // HorizontalLayoutGroup from placing it like the label.
                bar.anchorMax = new Vector2(1, 0);
                bar.pivot = new Vector2(0.5f, 0);
                bar.sizeDelta = new Vector2(0, 2);
                underline.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            _items.Add((button, fill, underline, text));
        }
        // Selects the first item without calling onSelect. With no labels this returns early and
        // _selected stays -1.
        Select(0);
    }

    internal int Selected => _selected;

    /// <summary>
    /// Out-of-range indices are ignored. Hiding the selected item leaves the selection unchanged.
    /// </summary>
    internal void SetItemVisible(int index, bool visible)
    {
        if (index < 0 || index >= _items.Count) return;
        var go = _items[index].button.gameObject;
        if (go.activeSelf != visible) go.SetActive(visible);
    }

    /// <summary>
    /// A programmatic selection: it never calls onSelect, and repeating the current index or
    /// passing an out-of-range one does nothing.
    /// </summary>
    internal void Select(int index)
    {
        if (index == _selected || index < 0 || index >= _items.Count) return;
        _selected = index;
        for (var i = 0; i < _items.Count; i++)
        {
            var (_, fill, underline, label) = _items[i];
            var on = i == index;
            label.Color = on ? Color.white : KTheme.Silver;
            if (_tabs)
            {
                fill.color = on ? KTheme.TabOn : KTheme.Clear;
                underline.enabled = on;
            }
            else fill.color = on ? KTheme.Blood : KTheme.Charcoal;
        }
    }

    internal void SetLabel(int index, string text)
    {
        if (index >= 0 && index < _items.Count) _items[index].label.Set(text);
    }

    /// <summary>
    /// Only a change of selection reaches the callback.
    /// </summary>
    private void Click(int index) { if (index != _selected) { Select(index); _onSelect?.Invoke(index); } }
}

/// <summary>
/// KSwitch — request, then follow the world. The switch never flips on its
/// own click: a click passes the wanted state to the request callback, and
/// only the On setter moves it. Clicks while pending are ignored, so a rapid
/// second click can't queue two requests.
/// </summary>
internal sealed class KSwitch
{
    private readonly Image _track;
    private readonly RectTransform _knob;
    private readonly Button _button;
    private readonly KText _label;
    private readonly System.Action<bool> _onRequest;
    private string _text;
    /// <summary>
    /// _on is the last state confirmed through On; _pending means a request is awaiting
    /// confirmation.
    /// </summary>
    private bool _on, _pending;

    internal RectTransform Rect { get; }

    internal KSwitch(Transform parent, string label, System.Action<bool> onRequest)
    {
        _onRequest = onRequest;
        Rect = Ui.Row(parent, 7, 20);

        var target = Rect.gameObject.AddComponent<Image>();
        target.color = KTheme.Clear;   // whole row is the hit target
        _button = Rect.gameObject.AddComponent<Button>();
        _button.targetGraphic = target;
        _button.transition = Selectable.Transition.None;   // labels carry the state
        // Passes the opposite of the confirmed state and leaves _on untouched; the caller confirms
        // through On.
        _button.onClick.AddListener(() => { if (!_pending) _onRequest?.Invoke(!_on); });

        var track = Ui.Size(Ui.Node(Rect, "Track"), 32, 18);
        _track = track.gameObject.AddComponent<Image>();
        _track.sprite = KitSprites.Pill;
        _track.type = Image.Type.Sliced;
        _track.raycastTarget = false;
        _knob = Ui.Node(track, "Knob");
        // The knob is pinned to the track's left middle. Paint moves it to x = 2 when off and 16
        // when on, which leaves 2 units each side of the 14-wide knob in the 32-wide track.
        _knob.anchorMin = _knob.anchorMax = new Vector2(0, 0.5f);
        _knob.pivot = new Vector2(0, 0.5f);
        _knob.sizeDelta = new Vector2(14, 14);
        var knob = _knob.gameObject.AddComponent<Image>();
        knob.sprite = KitSprites.Pill;
        knob.color = KTheme.Bone;
        knob.raycastTarget = false;
        _label = new KText(Ui.Node(Rect, "Label"), KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.MidlineLeft);
        _text = label;
        Paint();
    }

    internal bool On      { set { if (_on == value) return; _on = value; Paint(); } }
    internal bool Pending { set { if (_pending == value) return; _pending = value; Paint(); } }
    internal string Text  { set { if (_text == value) return; _text = value; Paint(); } }

    /// <summary>
    /// Disabling dims only the label; the track keeps its state colour.
    /// </summary>
    internal bool Interactable
    {
        set
        {
            if (_button.interactable != value) _button.interactable = value;
            _label.Color = value ? KTheme.Bone : KTheme.Dim;
        }
    }

    internal bool Visible { set { if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value); } }

    private void Paint()
    {
        // Pending greys the track and appends an ellipsis to the label;
        // the knob stays where the last known state put it.
        _track.color = _pending ? KTheme.Iron : _on ? KTheme.GoodDark : KTheme.Hex(0x4A4D50);
        // While pending, the knob stays at the last confirmed position.
        _knob.anchoredPosition = new Vector2(_on ? 16 : 2, 0);
        _label.Set(_pending ? _text + " …" : _text);
    }
}

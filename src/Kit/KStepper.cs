/*
 * Shows a number between a minus and a plus button and turns each press into a request for the
 * next value on the step grid. The shown value changes only when the owner writes Value. That
 * write reformats the text and enables each arrow only while there is room to move.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>A `- value +` pair, both arrows
/// sharing the value field's height.
///
/// Reports a request and never changes the value itself;
/// requests are snapped to the step and clamped to the
/// floor and the bound.</summary>
internal sealed class KStepper
{
    internal RectTransform Rect { get; }
    /// <summary>
    /// Applied only when Value changes, so replacing it does not redraw the current value until a
    /// different value is written.
    /// </summary>
    internal System.Func<float, string> Format = v => v.ToString("0.##");

    private readonly KIconButton _minus;
    private readonly KIconButton _plus;
    private readonly KText       _value;
    private readonly System.Action<float> _onRequest;
    private readonly float _min;
    private readonly float _max;
    private readonly float _step;

    /// <summary>
    /// NaN means no value yet: Request does nothing, and because NaN equals nothing, the first
    /// Value write always passes the guard.
    /// </summary>
    private float _current = float.NaN;

    internal KStepper(Transform parent, float min, float max, float step, float height, float valueWidth,
        System.Action<float> onRequest)
    {
        _min = min; _max = max; _step = step;
        _onRequest = onRequest;

        Rect = Ui.Row(parent, 4f, height);

        _minus = Ui.IconButton(Rect, KGlyph.Minus, height, () => Request(-1));
        _minus.Tip = "Less";

        // Recessed, value centred. The arrows flank the well rather than
        // crowding it, so the pair reads as input + control.
        var well = Ui.Size(Ui.Node(Rect, "Value"), valueWidth, height);
        var wellImage = well.gameObject.AddComponent<Image>();
        wellImage.sprite        = KitSprites.Rounded;
        wellImage.type          = Image.Type.Sliced;
        wellImage.color         = KTheme.Void;
        wellImage.raycastTarget = false;
        Ui.Outline(well, KTheme.SlateEdge);

        _value = new KText(Ui.Node(well, "Text"), KTheme.FontSmall, KTheme.Bone, TextAlignmentOptions.Center);
        _value.Rect.anchorMin = Vector2.zero;
        _value.Rect.anchorMax = Vector2.one;
        _value.Rect.offsetMin = _value.Rect.offsetMax = Vector2.zero;

        _plus  = Ui.IconButton(Rect, KGlyph.Plus, height, () => Request(+1));
        _plus.Tip = "More";
    }

    internal float Value
    {
        set
        {
            if (value == _current) return;
            _current = value;
            _value.Set(Format(value));
            _minus.Interactable = value > _min + _step * 0.001f;
            // A tolerance of a thousandth of a step keeps an arrow disabled when float error
            // leaves the value just short of a bound.
            _plus.Interactable  = value < _max - _step * 0.001f;
        }
    }

    internal bool Visible { set { if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value); } }

    private void Request(int dir)
    {
        if (float.IsNaN(_current)) return;
        // Snaps to the step grid before clamping. With step 0.25, current 0.3 and plus, 0.55 /
        // 0.25 = 2.2 rounds to 2, giving 0.5.
        var next = Mathf.Clamp(Mathf.Round((_current + dir * _step) / _step) * _step, _min, _max);
        if (next != _current) _onRequest?.Invoke(next);
    }
}

/*
 * Draws a checkbox row whose state is owned elsewhere. A click anywhere on the row only reports
 * the opposite of the shown state through the callback. The owner answers by writing On, which
 * repaints the box, edges and tick from one flag. Interactable and Visible only change the button,
 * the label colour and the row's active state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>A checkbox.</summary>
internal sealed class KCheckbox
{
    internal RectTransform Rect { get; }

    private readonly Image   _box;
    private readonly Image[] _edges;
    private readonly Image   _tick;
    private readonly Button  _button;
    private readonly KText   _label;
    /// <summary>
    /// Receives the requested state. Nothing here writes _on, so an owner that ignores a request
    /// leaves the box unchanged.
    /// </summary>
    private readonly System.Action<bool> _onRequest;

    private bool _on;

    internal KCheckbox(Transform parent, string label, float fontSize, System.Action<bool> onRequest)
    {
        _onRequest = onRequest;

        Rect = Ui.Row(parent, 8f, 20f);

        // SlateHit - the label row is the click target, not the box
        var target = Rect.gameObject.AddComponent<Image>();
        target.color = KTheme.Clear;

        _button = Rect.gameObject.AddComponent<Button>();
        _button.targetGraphic = target;
        _button.transition    = Selectable.Transition.None;
        _button.navigation    = new Navigation { mode = Navigation.Mode.None };
        // Reads _on at click time, so a box shown ticked always requests false.
        _button.onClick.AddListener(() => _onRequest?.Invoke(!_on));

        var box = Ui.Size(Ui.Node(Rect, "Box"), 16f, 16f);
        _box = box.gameObject.AddComponent<Image>();
        _box.sprite         = KitSprites.Rounded;
        _box.type           = Image.Type.Sliced;
        // The box and tick take no raycasts, so the row's clear image is the only hit area.
        _box.raycastTarget  = false;
        _edges = Ui.Outline(box, KTheme.SlateEdge);

        var tick = Ui.Node(box, "Tick"); tick.anchorMin = tick.anchorMax = tick.pivot = new Vector2(0.5f, 0.5f);
        tick.sizeDelta = new Vector2(8f, 8f);
        _tick = tick.gameObject.AddComponent<Image>();
        _tick.sprite        = KitSprites.Rounded;
        _tick.color         = KTheme.Bone;
        _tick.raycastTarget = false;

        _label = new KText(Ui.Node(Rect, "Label"), fontSize, KTheme.Bone, TextAlignmentOptions.Left);
        if (label != null) _label.Set(label);

        // _on starts false and the On setter skips equal values, so this first paint is what draws
        // the unticked state.
        Paint();
    }

    internal bool On
    {
        set
        {
            if (_on == value) return;
            _on = value;
            Paint();
        }
    }

    internal string Text { set => _label.Set(value); }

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
        _box.color = _on ? KTheme.GoodDark : KTheme.Void;
        foreach (var e in _edges) e.color = _on ? KTheme.Good : KTheme.SlateEdge;
        _tick.enabled = _on;
    }
}

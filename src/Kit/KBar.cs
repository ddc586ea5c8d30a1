using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit
{
    /// <summary>
    /// A horizontal fraction meter: a sprite track with one fill child whose width is the
    /// fraction, plus an optional striped overlay band the same height as the fill.
    /// </summary>
    internal sealed class KBar
    {
        internal RectTransform Rect { get; }

        private readonly RectTransform _fill;
        private readonly RectTransform _overlay;
        private readonly Image _fillImage;

        /// <summary>
        /// -1 is outside 0..1, so the first Set(0) or ClearOverlay still writes, the same reason
        /// KText starts at long.MinValue.
        /// </summary>
        private float _value = -1f;
        private float _from = -1f;
        private float _to = -1f;

        internal KBar(RectTransform rt, Color color, float height)
        {
            // Flexible width 1 lets the bar take a row's spare width, while the height stays
            // pinned.
            Rect = Ui.Size(rt, -1f, height, 1f);

            var track = rt.gameObject.AddComponent<Image>();
            track.sprite = KitSprites.Pill;
            track.type = Image.Type.Sliced;
            track.color = KTheme.Track;
            track.raycastTarget = false;

            _fill = Ui.Node(rt, "Fill");
            _fill.anchorMin = Vector2.zero;
            // A right anchor at x 0 with zero offsets gives zero width until Set moves anchorMax.x
            // to the fraction.
            _fill.anchorMax = new Vector2(0f, 1f);
            _fill.offsetMin = _fill.offsetMax = Vector2.zero;

            _fillImage = _fill.gameObject.AddComponent<Image>();
            _fillImage.sprite = KitSprites.Pill;
            _fillImage.type = Image.Type.Sliced;
            _fillImage.color = color;
            _fillImage.raycastTarget = false;

            // Created after the fill, so it draws on top of it.
            _overlay = Ui.Node(rt, "Overlay");
            // Zero offsets make the band exactly the span between its anchors once SetOverlay sets
            // them.
            _overlay.offsetMin = _overlay.offsetMax = Vector2.zero;
            var img = _overlay.gameObject.AddComponent<Image>();
            img.sprite = KitSprites.Stripe;
            img.type = Image.Type.Tiled;
            img.color = KTheme.Rested;
            img.raycastTarget = false;
            _overlay.gameObject.SetActive(false);
        }

        /// <summary>Change-gated.</summary>
        internal Color FillColor
        {
            set
            {
                if (_fillImage.color != value) _fillImage.color = value;
            }
        }

        /// <summary>The fill width, change-gated like KText.Set.</summary>
        internal void Set(float fraction)
        {
            // NaN fails every comparison, so NaN falls through to 0 even without the guard.
            fraction = float.IsNaN(fraction) ? 0f : Mathf.Clamp01(fraction);
            // A value clamped from outside 0..1 compares as its clamped edge, so repeated
            // out-of-range input is skipped.
            if (Mathf.Approximately(fraction, _value)) return;
            _value = fraction;
            _fill.anchorMax = new Vector2(fraction, 1f);
            // Hidden at exactly 0, so no part of the fill shows on an empty bar.
            _fill.gameObject.SetActive(fraction > 0f);
        }

        /// <summary>
        /// Show the band between <paramref name="from"/> and <paramref name="to"/> (0..1 of
        /// the track width), or hide it when <paramref name="to"/> &lt;= <paramref name="from"/>.
        /// Change-gated: re-hiding or re-sizing an unchanged band is skipped.
        /// </summary>
        internal void SetOverlay(float from, float to)
        {
            from = Mathf.Clamp01(from);
            to = Mathf.Clamp01(to);
            // Both ends are stored even when the band is hidden, so repeating the same hidden span
            // is skipped too.
            if (Mathf.Approximately(from, _from) && Mathf.Approximately(to, _to)) return;
            _from = from;
            _to = to;
            var show = to > from;
            _overlay.gameObject.SetActive(show);
            if (!show) return;
            // The band spans track fractions from..to regardless of the fill value. For example,
            // 0.6 to 0.8 covers the fifth of the track after the 60% mark.
            _overlay.anchorMin = new Vector2(from, 0f);
            _overlay.anchorMax = new Vector2(to, 1f);
        }

        internal void ClearOverlay() => SetOverlay(0f, 0f);
    }
}

using UnityEngine;

namespace PrivaFen.Kit
{
    /// <summary>
    /// A one-line, self-expiring confirmation.
    ///
    /// Deliberately not a stack: a new Show while one is still fading simply
    /// restarts it.
    /// </summary>
    internal sealed class KFlash
    {
        // Carried over from QualeniaWatch v2.1.4 Banner: 1.2s hold then 0.8s fade.
        private const float Hold = 1.2f;
        private const float Fade = 0.8f;

        private readonly KText _text;
        private readonly Color _color;
        /// <summary>
        /// Guards the Tick subscription, so a Show during a flash does not add Step twice.
        /// </summary>
        private bool _ticking;
        private float _started = -1f;

        internal KFlash(KText text, Color color)
        {
            _text = text;
            _color = color;
            _text.Visible = false;
        }

        internal void Show(string s)
        {
            // The text write is change-gated; the same message again only restarts the timer and
            // alpha.
            _text.Set(s);
            // Restores full alpha when a new Show cuts a fade short.
            _text.Color = _color;
            _text.Visible = true;
            // unscaledTime, so the hold and fade still run when the game's time scale is 0.
            _started = Time.unscaledTime;
            if (!_ticking)
            {
                KitHost.Tick += Step;
                _ticking = true;
            }
        }

        // No SetActive / RectTransformUtility calls live here on purpose: this runs every
        // frame while a flash is showing, and visibility uses the change-gated `Visible`
        // path only.
        private void Step()
        {
            // Unity reports a destroyed RectTransform as null; the flash stops ticking instead of
            // touching it.
            if (_text.Rect == null)
            {
                KitHost.Tick -= Step;
                _ticking = false;
                return;
            }

            var age = Time.unscaledTime - _started;
            if (age < Hold) return;

            // Example: at age 1.6s, remaining = 1 − 0.4/0.8 = 0.5; at 2.0s it reaches 0 and the
            // text hides.
            var remaining = 1f - (age - Hold) / Fade;
            if (remaining <= 0f)
            {
                _text.Visible = false;
                KitHost.Tick -= Step;
                _ticking = false;
                return;
            }

            // Alpha is replaced by remaining, so the fade runs from 1 down, with one color write
            // each frame.
            _text.Color = new Color(_color.r, _color.g, _color.b, remaining);
        }
    }
}

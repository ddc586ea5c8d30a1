/*
 * Shows one preference switch that writes through QualeniaLink and redraws from it. Until
 * TryGetPref knows a value, the switch is hidden and the `unavailable` text shows. Once the value
 * is known, the switch shows its state and pending flag, and it is interactive only while the
 * store is Live. Setting Shown subscribes Draw to the link's Changed event once and unsubscribes
 * it on hide.
 */
using Kit = PrivaFen.Kit;
using Ui = PrivaFen.Kit.Ui;
using TMPro;
using UnityEngine;

namespace PrivaFen.Window
{
    // One account preference: a switch bound to QualeniaLink's preferences.
    // The row holds its dim `unavailable` until a value is known.
    internal sealed class PrefSwitch
    {
        private readonly string _key;
        private readonly Kit.KSwitch _switch;
        private readonly Kit.KText _gap;
        private bool _hooked;

        internal RectTransform Rect { get; }

        internal PrefSwitch(Transform parent, Kit.KScale s, string key, string label)
        {
            _key = key;
            Rect = Ui.Row(parent, 0, 20);
            _switch = new Kit.KSwitch(Rect, label, on =>
            {
                // A click made while a write is still pending is not sent. Draw then sets the
                // switch back to the stored value.
                if (!Services.QualeniaLink.IsPrefPending(_key)) Services.QualeniaLink.SetPref(_key, on);
                Draw();
            });
            _gap = W.Text(Rect, s.FontSmall, Kit.KTheme.Dim, "unavailable", FontStyles.Italic);
        }

        // Hooks the link's change event while shown.
        internal bool Shown
        {
            set
            {
                // The guard stops a repeated Shown = true from adding Draw twice. The redraw makes
                // the switch current as soon as it is shown.
                if (value && !_hooked) { Services.QualeniaLink.Changed += Draw; _hooked = true; Draw(); }
                if (!value && _hooked) { Services.QualeniaLink.Changed -= Draw; _hooked = false; }
            }
        }

        private void Draw()
        {
            // A destroyed RectTransform compares equal to null in Unity. In that case the handler
            // unhooks itself instead of drawing.
            if (Rect == null) { Shown = false; return; }
            bool known = Services.QualeniaLink.TryGetPref(_key, out bool on);
            _switch.Visible = known;
            _gap.Rect.gameObject.SetActive(!known);
            if (!known) return;
            _switch.On = on;
            _switch.Pending = Services.QualeniaLink.IsPrefPending(_key);
            _switch.Interactable = Services.QualeniaStore.State == Services.QualeniaLinkState.Live;
        }
    }
}

/*
 * Keeps a checkbox in step with one HUD panel. A click shows or hides the panel, and Draw then
 * reads IsOpen back, so the box shows the panel's real state.
 */
using Kit = PrivaFen.Kit;
using Hud = PrivaFen.Hud;
using UnityEngine;

namespace PrivaFen.Window
{
    // A checkbox that shows or hides one HUD panel.
    internal sealed class HudCheck
    {
        private readonly Hud.HudKind _kind;
        private readonly Kit.KCheckbox _box;

        internal RectTransform Rect => _box.Rect;

        internal HudCheck(Transform parent, Kit.KScale s, Hud.HudKind kind, string label)
        {
            _kind = kind;
            _box = new Kit.KCheckbox(parent, label, s.FontSmall, on =>
            {
                if (on) Hud.Huds.Show(_kind);
                else Hud.Huds.Hide(_kind);
                Draw();
            });
            // Syncs the box with a panel that is already open when the box is built.
            Draw();
        }

        internal void Draw() => _box.On = Hud.Huds.IsOpen(_kind);
    }
}

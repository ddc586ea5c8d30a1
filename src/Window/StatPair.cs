/*
 * Builds a row of two stat cells that share one choose callback. Each StatCell lays out an icon, a
 * stretching name, a value column 76 wide, a synergy column 30 wide and a two-step Choose button.
 * When the click goes through, the callback gets the cell's key as it stands at that moment. Set
 * repaints a cell for a key and disarms the button when the key changes. Visible hides a cell by
 * fading it out rather than deactivating it, so the cell keeps its place in the layout.
 */
using Kit = PrivaFen.Kit;
using Ui = PrivaFen.Kit.Ui;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window
{
    // Two stats, side by side.
    internal sealed class StatPair
    {
        internal readonly StatCell Left;
        internal readonly StatCell Right;

        internal RectTransform Rect { get; }

        internal StatPair(Transform parent, Kit.KScale s, Action<string> choose)
        {
            Rect = W.Row(parent, 8, s.Row + 4, 0);
            // Forcing width expansion makes the two cells split the row evenly.
            Rect.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            Left = new StatCell(Rect, s, choose);
            Right = new StatCell(Rect, s, choose);
        }
    }

    // One stat: its value, cap, synergy mark and a two-step Choose button.
    internal sealed class StatCell
    {
        private readonly RectTransform _rect;
        private readonly Image _bg;
        private readonly Kit.KIcon _icon;
        private readonly Kit.KText _name;
        private readonly Kit.KText _value;
        private readonly Kit.KText _syn;
        private readonly CanvasGroup _fade;
        private string _key;

        internal readonly Kit.KButton Choose;

        internal StatCell(Transform parent, Kit.KScale s, Action<string> choose)
        {
            _rect = Ui.Size(W.Row(parent, 5, s.Row + 4, 6), 0, s.Row + 4, 1f);
            // Visible uses this CanvasGroup to hide the whole cell at once.
            _fade = _rect.gameObject.AddComponent<CanvasGroup>();
            _bg = _rect.gameObject.AddComponent<Image>();
            _bg.sprite = Kit.KitSprites.Rounded;
            _bg.type = Image.Type.Sliced;
            // The background does not catch raycasts, so clicks reach the button.
            _bg.raycastTarget = false;
            _icon = Ui.Icon(_rect, null, 18);
            _name = W.Text(_rect, s.FontSmall, Kit.KTheme.Bone);
            W.Flex(_name.Rect);
            _value = W.Text(_rect, s.FontSmall, Kit.KTheme.Bone, align: TextAlignmentOptions.MidlineRight);
            Ui.Size(_value.Rect, 76, -1);
            _syn = W.Text(_rect, s.FontSmall - 1, Kit.KTheme.Synergy, align: TextAlignmentOptions.MidlineRight);
            Ui.Size(_syn.Rect, 30, -1);
            // Disarms when the cell is about to show another key — see Set.
            Choose = new Kit.KButton(_rect, s.Row - 4, Kit.KButtonStyle.Secondary, true, () => choose(_key));
            Choose.Text = "Choose";
            Choose.ArmedText = "Confirm";
            Ui.Size(Choose.Rect, -1, s.Row - 4);
            // The button is never narrower than 64, whatever its label.
            Choose.Rect.GetComponent<LayoutElement>().minWidth = 64;
            var pad = new RectOffset { left = 8, right = 8 };
            // Adds 8 units of padding on each side of the button's label.
            Choose.Rect.GetComponent<HorizontalLayoutGroup>().padding = pad;
        }

        internal bool Visible
        {
            set
            {
                _fade.alpha = value ? 1f : 0f;
                // A hidden cell can neither be clicked nor take focus.
                _fade.blocksRaycasts = _fade.interactable = value;
                // Hiding also hides Choose. Showing the cell again does not bring Choose back, so
                // the caller must set it.
                if (!value) Choose.Visible = false;
            }
        }

        internal void Set(string key, Sprite icon, string name, bool chosen, string value, string cap, string synergy, bool isSynergy)
        {
            // A different row means a different stat and therefore a different
            // action: reaching this state armed means clicking Confirm applies
            // to the wrong stat, so it has to disarm rather than keep the state.
            if (_key != key) Choose.Disarm();
            _key = key;
            // A chosen stat gets its own background colour.
            _bg.color = chosen ? Kit.KTheme.Hex(0x10302D) : Kit.KTheme.Hex(0x1B2326);
            _icon.Sprite = icon;
            _name.Set(name);
            // Rich text draws the value followed by the cap in the muted theme colour.
            _value.Set($"{value} <color={W.Hex(Kit.KTheme.Muted)}>{cap}</color>");
            _syn.Set(synergy);
            // Synergy text uses the synergy colour only when isSynergy is true, and the dim colour
            // otherwise.
            _syn.Color = isSynergy ? Kit.KTheme.Synergy : Kit.KTheme.Dim;
        }
    }
}

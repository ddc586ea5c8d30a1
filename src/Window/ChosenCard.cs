/*
 * Builds one slot card in the constructor and then repaints it in place: a header row holds the
 * icon, a stretching name and a right-aligned value, a meta row holds a caption and synergy text,
 * and a thin bar sits below. SetStat and SetEmpty each rewrite every text, the icon, the
 * background colour and the bar's visibility, so either may follow the other and leave nothing
 * behind.
 */
using Kit = PrivaFen.Kit;
using Ui = PrivaFen.Kit.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Window
{
    // One chosen-stat slot: filled with a stat and its progress, or empty.
    internal sealed class ChosenCard
    {
        private readonly RectTransform _rect;
        private readonly Image _bg;
        private readonly Kit.KIcon _icon;
        private readonly Kit.KText _name;
        private readonly Kit.KText _value;
        private readonly Kit.KText _minor;
        private readonly Kit.KText _syn;
        private readonly Kit.KBar _bar;

        internal ChosenCard(Transform parent, Kit.KScale s)
        {
            // Flex(…, 1, 0) lets the card take a share of its parent's spare width but no extra
            // height.
            _rect = W.Flex(W.Panel(parent, pad: 10, gap: 6, bg: Kit.KTheme.Hex(0x202B30), edge: Kit.KTheme.Hex(0x42515A)), 1f, 0f);
            // Panel adds this Image, and SetStat and SetEmpty recolour it to mark filled against
            // empty.
            _bg = _rect.GetComponent<Image>();
            var row = W.Row(_rect, 6, 20);
            _icon = Ui.Icon(row, null, 18);
            _name = W.Text(row, s.FontSmall, Kit.KTheme.Bone, style: FontStyles.Bold);
            W.Flex(_name.Rect);
            _value = W.Text(row, s.FontSmall, Kit.KTheme.Bone, align: TextAlignmentOptions.MidlineRight);
            var meta = W.Row(_rect, 6, 16);
            _minor = W.Text(meta, s.FontSmall - 2, Kit.KTheme.StatLabel);
            W.Flex(_minor.Rect);
            _syn = W.Text(meta, s.FontSmall - 2, Kit.KTheme.Synergy, align: TextAlignmentOptions.MidlineRight);
            _bar = Ui.Bar(_rect, Kit.KTheme.Teal, 5);
        }

        internal bool Visible
        {
            // SetActive is called only when the state actually changes.
            set { if (_rect.gameObject.activeSelf != value) _rect.gameObject.SetActive(value); }
        }

        internal void SetStat(Sprite icon, string name, string value, string cap, float fraction, string synergy)
        {
            _bg.color = Kit.KTheme.Hex(0x202B30);
            _icon.Sprite = icon;
            _icon.Color = Color.white;
            _name.Set(name);
            // For example, value "12" with cap "30" reads "12 / 30".
            _value.Set(value + " / " + cap);
            _minor.Set("Chosen · permanent until reset");
            _syn.Set(synergy);
            // SetEmpty hides the bar, so it must be shown again before it is filled.
            _bar.Rect.gameObject.SetActive(true);
            _bar.Set(fraction);
        }

        internal void SetEmpty(Sprite icon)
        {
            _bg.color = Kit.KTheme.Hex(0x181E21);
            _icon.Sprite = icon;
            // The icon keeps its sprite but drops to 0.6 alpha to look dimmed.
            _icon.Color = new Color(1f, 1f, 1f, 0.6f);
            _name.Set("Empty slot");
            _value.Set("");
            _minor.Set("Choose a stat below");
            _syn.Set("");
            _bar.Rect.gameObject.SetActive(false);
        }
    }
}

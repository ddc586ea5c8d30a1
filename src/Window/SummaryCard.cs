/*
 * Builds a card panel with an icon, a fixed upper-cased label, a name and a sub line, and Set
 * refreshes everything but the label, dimming the icon and sub line when the data is stale.
 */
namespace PrivaFen.Window;

using PrivaFen.Kit;
using UnityEngine;
using UnityEngine.UI;

/// An icon-led summary card with a label, a name and a sub line.
internal sealed class SummaryCard {
    private readonly KIcon _icon;
    private readonly KText _name;
    private readonly KText _sub;

    internal SummaryCard(Transform parent, KScale s, string label) {
        RectTransform column = Ui.Row(W.Flex(W.Panel(parent, 10, 0, KTheme.Card, KTheme.CardEdge), 1, 0), 12, -1);
        _icon = Ui.Icon(column, null, 36);

        RectTransform text = W.Flex(W.Column(column, 1), 1, 0);
        // The label is set once here, upper-cased with the invariant culture and letter-spaced;
        // Set never changes it.
        W.Text(text, s.FontSmall - 2, KTheme.Muted, label.ToUpperInvariant(),
            align: TMPro.TextAlignmentOptions.MidlineLeft).Tmp.characterSpacing = 6;
        _name = W.Text(text, s.FontBody + 3, KTheme.Bone, align: TMPro.TextAlignmentOptions.MidlineLeft);
        _sub = W.Text(text, s.FontSmall, KTheme.Silver, align: TMPro.TextAlignmentOptions.MidlineLeft);
    }

    internal void Set(Sprite icon, string name, Color nameColor, string sub, bool stale, Color? tint = null) {
        _icon.Sprite = icon;
        // With no sprite the icon is cleared. Otherwise the tint, white by default, is multiplied
        // by 0.6 when stale, which scales alpha as well as colour.
        _icon.Color = icon == null ? KTheme.Clear : (tint ?? Color.white) * (stale ? 0.6f : 1);
        _name.Set(name);
        _name.Color = nameColor;
        _sub.Set(sub);
        _sub.Color = stale ? KTheme.Dim : KTheme.Silver;
    }
}

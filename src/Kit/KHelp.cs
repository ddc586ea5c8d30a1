/*
 * Builds a page's help: a "?" toggle in the head row and a hidden card parented to the frame. Set
 * fills the card's title and body and hides the button when the body is empty. Open shows or hides
 * the card. The card can be closed by the "?" toggle or by its own close button.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>
/// A page's help: a "?" button in the head row opens a card over the top of the frame with the
/// page's title and explanation. A page without help text hides the button.
/// </summary>
internal sealed class KHelp
{
    private readonly KButton _button;
    private readonly RectTransform _card;
    private readonly KText _title, _body;
    /// <summary>
    /// Kept because Open has no getter and the "?" button needs the current state to toggle.
    /// </summary>
    private bool _open;

    internal KHelp(Transform headRow, RectTransform frameRect, float size)
    {
        // Each click flips the state through Open, so the button both opens and closes the card.
        _button = new KButton(headRow, size, KButtonStyle.Subtle, false, () => Open = !_open) { Text = "?" };
        Ui.Size(_button.Rect, size, size);

        _card = Ui.Node(frameRect, "Help");
        _card.anchorMin = new Vector2(0.5f, 1f);
        _card.anchorMax = new Vector2(0.5f, 1f);
        _card.pivot = new Vector2(0.5f, 1f);
        _card.sizeDelta = new Vector2(520f, 220f);
        // Hung from the frame's top centre, 90 units down, at 520 × 220.
        _card.anchoredPosition = new Vector2(0f, -90f);
        var bg = _card.gameObject.AddComponent<Image>();
        bg.sprite = KitSprites.Rounded;
        bg.type = Image.Type.Sliced;
        bg.color = KTheme.HelpBg;
        Ui.Outline(_card, KTheme.CardEdge);
        var column = Ui.Column(_card, KTheme.Gap);
        var layout = column.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset { left = 16, right = 16, top = 12, bottom = 12 };
        var head = Ui.Row(column, 8f, size);
        _title = Ui.Text(head, KTheme.FontBody, KTheme.Bone, TextAlignmentOptions.MidlineLeft);
        _title.Style = FontStyles.Bold;
        Ui.Size(_title.Rect, -1f, size, 1f);
        Ui.IconButton(head, KGlyph.Close, size - 6f, () => Open = false).Tip = "Close";
        _body = Ui.Text(column, KTheme.FontSmall + 1f, KTheme.Silver, TextAlignmentOptions.TopLeft);
        _body.Wrap = true;
        // The card starts hidden until the first Open = true.
        _card.gameObject.SetActive(false);
    }

    internal bool Open
    {
        set
        {
            _open = value;
            // Moving the card to last sibling draws it above the frame's other children.
            if (value) _card.SetAsLastSibling();
            _card.gameObject.SetActive(value);
        }
    }

    internal void Set(string title, string body)
    {
        _title.Set(title ?? "");
        _body.Set(body ?? "");
        // A null or empty body hides the "?" button, so a page without help offers nothing to
        // open.
        _button.Rect.gameObject.SetActive(!string.IsNullOrEmpty(body));
    }
}

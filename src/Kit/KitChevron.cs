/*
 * Creates a silver arrow image at a given square size that takes no clicks, and turns it about the
 * z axis.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit;

/// <summary>A dropdown's chevron, one glyph turned one way or the other. It is
/// the sprite with its own cut, not the font's: a TMP glyph is snapped to the
/// text grid.</summary>
internal static class KitChevron
{
    internal static Image Add(Transform parent, float size, bool down)
    {
        var node = Ui.Size(Ui.Node(parent, "Chevron"), size, size);
        node.sizeDelta = new Vector2(size, size);
        var img = node.gameObject.AddComponent<Image>();
        img.sprite        = KitGlyphs.Get(KGlyph.Arrow);
        img.color         = KTheme.Silver;
        img.raycastTarget = false;
        // Down applies -90 degrees. Otherwise the glyph keeps its drawn direction, and Point can
        // turn it again later.
        Point(img, down ? -90f : 0f);
        return img;
    }

    /// <summary>Turns the chevron about its centre: 0 leaves the glyph as drawn, -90 points it down.</summary>
    internal static void Point(Image chevron, float degrees)
        => chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, degrees);
}

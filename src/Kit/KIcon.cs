using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit
{
    /// <summary>
    /// A sprite chip: a square Image with a sprite assigned, sized and aspect-preserved.
    /// </summary>
    internal sealed class KIcon
    {
        internal RectTransform Rect { get; }
        private readonly Image _img;

        internal KIcon(RectTransform rt, Sprite sprite, float size)
        {
            // A square box; preserveAspect fits a non-square sprite inside it without stretching.
            Rect = Ui.Size(rt, size, size, 0f);
            _img = rt.gameObject.AddComponent<Image>();
            _img.sprite = sprite;
            // An Image with no sprite draws a solid rectangle, so a null sprite disables the Image
            // instead.
            _img.enabled = sprite != null;
            _img.preserveAspect = true;
            _img.raycastTarget = false;
        }

        /// <summary>Swap the sprite, change-gated like KText.Set.</summary>
        internal Sprite Sprite
        {
            set
            {
                if (_img.sprite != value) _img.sprite = value;
                // Enabled tracks whether there is a sprite at all, so a chip can be prebuilt blank
                // and filled in later without an earlier-return guard in its owner.
                var show = value != null;
                if (_img.enabled != show) _img.enabled = show;
            }
        }

        /// <summary>
        /// Tint the chip. Change-gated.
        /// </summary>
        internal Color Color
        {
            set { if (_img.color != value) _img.color = value; }
        }
    }
}

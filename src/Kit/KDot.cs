using UnityEngine;
using UnityEngine.UI;

namespace PrivaFen.Kit
{
    /// <summary>
    /// A filled two-state circle. Connected/offline already exists as colored text on
    /// every tab; this is the same signal at a glance.
    /// </summary>
    internal sealed class KDot
    {
        private readonly Image _img;
        private readonly RectTransform _rt;

        internal KDot(RectTransform rt, float size)
        {
            _rt = rt;
            // Flex 0 keeps the dot size by size inside a row.
            Ui.Size(rt, size, size, 0f);
            _img = rt.gameObject.AddComponent<Image>();
            // Not sliced, so the sprite is scaled to the square. The color stays the Image default
            // until Color is set.
            _img.sprite = KitSprites.Pill;
            _img.raycastTarget = false;
        }

        internal Color Color
        {
            set { if (_img.color != value) _img.color = value; }
        }

        internal bool Visible
        {
            set { if (_rt.gameObject.activeSelf != value) _rt.gameObject.SetActive(value); }
        }
    }
}

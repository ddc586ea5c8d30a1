/*
 * Converts a RectTransform's local rect to an axis-aligned rectangle from its two transformed
 * corners. It returns true only when that rectangle has positive width and height.
 */
using UnityEngine;
using UnityEngine.UI;
using PrivaFen.Config;

namespace PrivaFen.Kit
{
    static class KitGeom
    {
        // a canvas rect's SCREEN rectangle, from its transformed corners
        internal static bool ScreenRect(RectTransform rt, out Rect r)
        {
            var rc = rt.rect;
            var bl = rt.TransformPoint(new Vector3(rc.xMin, rc.yMin, 0f));
            var tr = rt.TransformPoint(new Vector3(rc.xMax, rc.yMax, 0f));
            // Taking min and max per axis keeps the rectangle ordered even when the transform
            // flips an axis.
            r = Rect.MinMaxRect(Mathf.Min(bl.x, tr.x), Mathf.Min(bl.y, tr.y), Mathf.Max(bl.x, tr.x), Mathf.Max(bl.y, tr.y));
            return r.width > 0f && r.height > 0f;
        }
    }
}

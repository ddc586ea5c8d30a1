/*
 * Draws a fixed set of icon shapes as 32-pixel white sprites whose alpha is the share of the pixel
 * the shape covers. Each sprite is built on first request and cached per glyph. Get samples every
 * pixel sixteen times and asks Inside about each sample point. Inside tests the point against a
 * hand-written shape in centred coordinates, using Blade for the swords and InStar for the star.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrivaFen.Kit
{
    /// <summary>
    /// Action icons as rasters: anti-aliased 32px alpha masks, coverage computed
    /// from 4x4 sub-samples.
    /// </summary>
    internal enum KGlyph { Swords, Star, Moon, Sun, Search, Arrow, Close, Gear, Lock, Plus, Minus }

    internal static class KitGlyphs
    {
        const int Size = 32;
        /// <summary>
        /// A cached sprite that Unity reports as destroyed compares equal to null and is rebuilt.
        /// </summary>
        private static readonly Dictionary<KGlyph, Sprite> _made = new Dictionary<KGlyph, Sprite>();

        internal static Sprite Get(KGlyph g)
        {
            if (_made.TryGetValue(g, out var s) && s != null) return s;
            var t = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            // Each pixel is sampled on a 4x4 grid at 0.125, 0.375, 0.625 and 0.875 of a pixel, and
            // alpha is the covered count over 16, so 8 samples inside give alpha 0.5.
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int cov = 0;
                    for (int s2 = 0; s2 < 4; s2++)
                        for (int s1 = 0; s1 < 4; s1++)
                        {
                            float u = (x + (s1 + 0.5f) / 4f) / Size;
                            float v = (y + (s2 + 0.5f) / 4f) / Size;
                            if (Inside(g, u, v)) cov++;
                        }
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, cov / 16f));
                }
            // Apply uploads the pixels and drops the CPU copy, so the texture is not readable
            // afterwards.
            t.Apply(false, true);
            s = Sprite.Create(t, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _made[g] = s;
            return s;
        }

        // shape masks; u right, v up, 0..1 over the sprite rect
        private static bool Inside(KGlyph g, float u, float v)
        {
            float x = u - 0.5f, y = v - 0.5f;
            switch (g)
            {
                case KGlyph.Star:
                    return InStar(x, y, 0.44f, 0.18f);
                case KGlyph.Moon:
                    // The crescent is the disc of radius 0.4 minus a disc of radius 0.32 (0.1024
                    // squared) shifted up and to the right.
                    if (x * x + y * y >= 0.4f * 0.4f) return false;
                    return (x - 0.16f) * (x - 0.16f) + (y - 0.10f) * (y - 0.10f) > 0.1024f;
                case KGlyph.Sun:
                {
                    float r = Mathf.Sqrt(x * x + y * y);
                    if (r < 0.19f) return true;
                    if (r < 0.28f || r > 0.46f) return false;
                    float ang = Mathf.Atan2(y, x);
                    // This is the distance from the nearest of eight ray centre lines: the angular
                    // offset to the closest 45-degree step times the radius. Rays fill the band
                    // from 0.28 to 0.46 with half-width 0.035.
                    float rays = Mathf.Abs((ang / (Mathf.PI / 4f)) - Mathf.Round(ang / (Mathf.PI / 4f))) * (Mathf.PI / 4f) * r;
                    return rays < 0.035f;
                }
                case KGlyph.Swords:
                    return Blade(x, y) || Blade(-x, y);
                case KGlyph.Gear:
                {
                    float r = Mathf.Sqrt(x * x + y * y);
                    if (r < 0.13f) return false;
                    if (r < 0.30f) return true;
                    if (r > 0.44f) return false;
                    // There are eight teeth at 45-degree steps. Between radius 0.30 and 0.44, a
                    // point belongs to a tooth when its angle is within 0.28 of a step from the
                    // tooth centre, so each tooth fills 56 percent of its step.
                    float a = Mathf.Atan2(y, x) / (Mathf.PI / 4f);
                    return Mathf.Abs(a - Mathf.Round(a)) < 0.28f;
                }
                case KGlyph.Lock:
                    // The body is a rectangle with a keyhole slot cut out. Above it, the shackle
                    // is the upper half of a ring of radii 0.13 to 0.23 centred at y 0.06.
                    if (Mathf.Abs(x) < 0.30f && y > -0.40f && y < 0.04f)
                        return !(Mathf.Abs(x) < 0.05f && y > -0.24f && y < -0.08f);
                    {
                        float d = Mathf.Sqrt(x * x + (y - 0.06f) * (y - 0.06f));
                        return y > 0.04f && d > 0.13f && d < 0.23f;
                    }
                case KGlyph.Minus:
                    return Mathf.Abs(x) < 0.32f && Mathf.Abs(y) < 0.06f;
                case KGlyph.Plus:
                    return (Mathf.Abs(x) < 0.32f && Mathf.Abs(y) < 0.06f) ||
                           (Mathf.Abs(y) < 0.32f && Mathf.Abs(x) < 0.06f);
                case KGlyph.Search:
                {
                    // The lens ring is centred up-left of the middle. The handle runs down-right
                    // along x minus y, from 0.30 to 0.52.
                    float cx = x + 0.08f, cy = y - 0.08f;
                    float r = Mathf.Sqrt(cx * cx + cy * cy);
                    if (r > 0.18f && r < 0.28f) return true;
                    float px = (x - y) * 0.7071f, lg = (x + y) * 0.7071f;
                    return px > 0.30f && px < 0.52f && Mathf.Abs(lg) < 0.055f;
                }
                case KGlyph.Arrow:
                    return (x > -0.36f && x < 0.10f && Mathf.Abs(y) < 0.055f) ||
                           (x >= 0.02f && x < 0.38f && Mathf.Abs(y) < (0.38f - x) * 0.90f);
                case KGlyph.Close:
                    {
                        float a = Mathf.Abs(x - y) * 0.7071f, b = Mathf.Abs(x + y) * 0.7071f;
                        return Mathf.Abs(x) < 0.30f && Mathf.Abs(y) < 0.30f && (a < 0.055f || b < 0.055f);
                    }
                default:
                    return false;
            }
        }

        // a blade: the diagonal shaft up-right with a crossguard and a grip
        private static bool Blade(float x, float y)
        {
            var a = (x + y) * 0.7071f;      // up-right axis, tip at the top right
            var b = (y - x) * 0.7071f;      // across the blade
            // The half-width grows by 0.03 per unit as a drops below 0.30, so at a -0.30 it is
            // 0.053.
            if (a > -0.30f && a < 0.42f && Mathf.Abs(b) < 0.035f + Mathf.Max(0f, 0.30f - a) * 0.03f)
                return true;                 // shaft, tapering toward the tip
            if (Mathf.Abs(a + 0.24f) < 0.03f && Mathf.Abs(b) < 0.12f)
                return true;                 // crossguard
            return a > -0.44f && a < -0.24f && Mathf.Abs(b) < 0.03f; // grip
        }

        /// <summary>
        /// Runs an even-odd ray test against ten vertices that alternate between the outer and
        /// inner radius, starting at the top. The result is a five-pointed star pointing up. Each
        /// edge that crosses the horizontal ray running right from the point flips the result.
        /// </summary>
        private static bool InStar(float x, float y, float outer, float inner)
        {
            const int   n = 10;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var ai = Mathf.PI / 2 + i * 2 * Mathf.PI / n;
                var aj = Mathf.PI / 2 + j * 2 * Mathf.PI / n;
                float ri = i % 2 == 0 ? outer : inner, rj = j % 2 == 0 ? outer : inner;
                var xi = Mathf.Cos(ai) * ri; var yi = Mathf.Sin(ai) * ri;
                var xj = Mathf.Cos(aj) * rj; var yj = Mathf.Sin(aj) * rj;
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    inside = !inside;
            }
            return inside;
        }
    }
}

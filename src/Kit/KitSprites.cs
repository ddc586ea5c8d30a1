/*
 * Supplies sprites from two sources: square cells cut from image atlases found in the configured
 * directories, and small plates drawn in code. Atlas textures are cached per file name and cell
 * sprites per file, column and row. The drawn plates are built lazily once each. A missing file
 * warns once but is searched again on every request. A file that fails to decode is neither cached
 * nor kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PrivaFen.Config;

namespace PrivaFen.Kit
{
    /// <summary>
    /// The kit's own sprites: 128px cells of image atlases found in the configured
    /// directories, plus code-made plates.
    /// </summary>
    internal static class KitSprites
    {
        /// <summary>
        /// Must be set before a file is first requested. Null or empty entries are skipped, and the
        /// earliest directory holding the file wins.
        /// </summary>
        internal static string[] Directories = Array.Empty<string>(); // searched in order for atlas files
        private static readonly Dictionary<string, Texture2D> _atlases = new Dictionary<string, Texture2D>();
        /// <summary>
        /// The key leaves out the cell size, so a later call for the same file, column and row
        /// returns the first sprite whatever cell it passes.
        /// </summary>
        private static readonly Dictionary<(string, int, int), Sprite> _cells = new Dictionary<(string, int, int), Sprite>();
        /// <summary>
        /// Records files already warned about. A file found later still loads, because lookups are
        /// not blocked by this set.
        /// </summary>
        private static readonly HashSet<string> _missing = new HashSet<string>();

        private static Sprite _rounded, _pill, _stripe, _ring;

        /// <summary>Rounded plate, sliced by its corner radius.</summary>
        internal static Sprite Rounded => _rounded != null ? _rounded : (_rounded = Make(16, 3));

        /// <summary>Circle (search bubble, chips): radius == half the side.</summary>
        internal static Sprite Pill => _pill != null ? _pill : (_pill = Make(16, 8));

        /// <summary>Soft ring: a white 1.6 px anti-aliased circle.</summary>
        internal static Sprite Ring => _ring != null ? _ring : (_ring = MakeRing(32, 1.6f));

        /// <summary>
        /// Diagonal-stripe swatch for the tint colour button: white bars at two
        /// alpha levels, the colour behind shows through.
        /// </summary>
        internal static Sprite Stripe => _stripe != null ? _stripe : (_stripe = MakeStripe());

        /// <summary>
        /// A cell from an atlas, numbered from the top-left (row 0 is the top).
        /// </summary>
        internal static Sprite Cell(string file, int column, int row, int cell = 128)
        {
            // A destroyed cached sprite compares equal to null and is recreated.
            if (_cells.TryGetValue((file, column, row), out var s) && s != null) return s;
            var tex = Atlas(file);
            if (tex == null) return null;
            // Texture rows count from the bottom, so the row is flipped. In a 512-pixel-tall atlas
            // with 128-pixel cells, row 0 maps to y 3, pixel 384.
            var y = tex.height / cell - 1 - row;
            s = Sprite.Create(tex, new Rect(column * cell, y * cell, cell, cell), new Vector2(0.5f, 0.5f), 100);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _cells[(file, column, row)] = s;
            return s;
        }

        // estimated RGBA32 size of the loaded atlases
        internal static long AtlasBytes()
        {
            // Each atlas counts width times height times 4 bytes, so 1024x1024 adds 4 MiB. The
            // long type keeps large totals from overflowing.
            long bytes = 0;
            foreach (var t in _atlases.Values)
                if (t != null) bytes += (long)t.width * t.height * 4;
            return bytes;
        }

        private static Texture2D Atlas(string file)
        {
            if (_atlases.TryGetValue(file, out var t) && t != null) return t;
            // first directory holding the file wins
            string path = null;
            foreach (var d in Directories)
            {
                if (string.IsNullOrEmpty(d)) continue;
                var p = Path.Combine(d, file);
                if (File.Exists(p)) { path = p; break; }
            }
            if (path == null) { if (_missing.Add(file)) KitLog.Warn("atlas " + file + " not found in " + string.Join(" | ", Directories)); return null; }
            // A 1x1 texture is enough because LoadImage resizes it to the image. Its final
            // argument makes the texture unreadable after upload.
            t = new Texture2D(1, 1) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path), true))
            {
                KitLog.Warn("atlas " + file + " did not load");
                // A failed load is not cached: the next call reads the file and warns again. Its
                // texture is destroyed, so retries leave none behind.
                UnityEngine.Object.Destroy(t);
                return null;
            }
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            _atlases[file] = t;
            return t;
        }

        // ------------------------------------------------------------------

        private static Sprite Make(int size, int radius)
        {
            var tex = NewTexture(size);
            float r = radius;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Clamping the pixel centre into the inner square [r, size-r] makes dist its
                    // distance outside that square. Alpha then falls from 1 to 0 across one pixel
                    // at distance r. For size 16 and radius 3, pixel (0,0) has dist 3.54 and alpha
                    // 0, while pixel (1,1) has dist 2.12 and is opaque.
                    float cx = Mathf.Clamp(x + 0.5f, r, size - r);
                    float cy = Mathf.Clamp(y + 0.5f, r, size - r);
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    float a = Mathf.Clamp01(r - dist + 0.5f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, radius == 0 ? 1f : a));
                }
            }
            tex.Apply(false, true);
            // The border equal to the radius lets a sliced Image stretch the middle while the
            // corners keep their shape. With radius 8 on 16 pixels, the inner square collapses to
            // a point and Pill becomes a circle.
            var s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        private static Sprite MakeRing(int size, float width)
        {
            var tex = NewTexture(size);
            // The ring centreline lies at radius r minus half the width: 14.2 for size 32 and
            // width 1.6.
            float c = size / 2f, r = c - 1f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    var d = Mathf.Abs(Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c)) - (r - width / 2));
                    // Alpha is 1.3 minus the distance from the centreline, so it is opaque within
                    // 0.3 pixels and fully transparent from 1.3 pixels.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(width / 2 - d + 0.5f)));
                }
            tex.Apply(false, true);
            var s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        private static Sprite MakeStripe()
        {
            var tex = NewTexture(8);
            tex.wrapMode = TextureWrapMode.Repeat;
            // The value (x+y) mod 8 gives diagonal bands 4 pixels wide at alpha 0.8 and 0.35.
            // Because the period equals the 8-pixel tile, repeat wrapping continues the bands
            // without seams.
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++)
                    tex.SetPixel(x, y, (x + y) % 8 < 4
                        ? new Color(1f, 1f, 1f, 0.8f)
                        : new Color(1f, 1f, 1f, 0.35f));
            tex.Apply(false, true);
            var s = Sprite.Create(tex, new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        private static Texture2D NewTexture(int size)
        {
            // Every drawn plate uses an RGBA32 texture without mipmaps, with bilinear filtering
            // and clamped edges.
            return new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
        }
    }
}

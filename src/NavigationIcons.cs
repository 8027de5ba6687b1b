/*
 * Rasterizes a fixed set of icons, each a list of shape commands in a 32-unit square, into white
 * alpha-mask textures and draws them tinted in IMGUI. Ensure builds every texture once and caches
 * the array. Draw calls Ensure itself. Shutdown destroys the textures and clears the cache, so a
 * later Ensure rebuilds them. Each pixel's coverage comes from sub-samples tested against the
 * page's shapes, and overlapping shapes form a union.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace RepoGeral
{
    // Multisampled white icon masks, generated when first needed and
    // unloaded with the plugin.
    internal static class NavigationIcons
    {
        /// <summary>
        /// Side of each square texture in pixels; the 32-unit path space maps onto it at 3 pixels
        /// per unit.
        /// </summary>
        private const int TextureSize = 96;
        /// <summary>
        /// Gives 2×2 = 4 tests per pixel; the alpha formula below divides by that 4.
        /// </summary>
        private const int SamplesPerAxis = 2;
        /// <summary>
        /// One entry per icon page. Each command is a kind letter followed by numbers: F is a
        /// filled polygon, C a circle, R a ring, B a rounded box, O and U closed and open stroked
        /// polylines, and G a gear.
        /// </summary>
        private static readonly string[][] Geometry = new[]
        {
            new[]{"F 16 3 29 14 26 17 25 16 25 28 19 28 19 20 13 20 13 28 7 28 7 16 6 17 3 14"},
            new[]{"C 16 9 4.2","B 6 17 20 11 5"},
            new[]{"U 2.8 16 5 16 27","U 2.8 5 16 27 16"},
            new[]{"C 11 10 3.8","C 23 12 3","B 3 17 16 11 4.5","B 20 19 9 9 3.5"},
            new[]{"F 9 5 13 5 13 7 16 9 19 7 19 5 23 5 30 12 26 17 23 14 23 28 9 28 9 14 6 17 2 12"},
            new[]{"O 2.3 16 3.5 27 9.5 27 22.5 16 28.5 5 22.5 5 9.5","U 2.3 5 9.5 16 15.5 27 9.5","U 2.3 16 15.5 16 28.5"},
            new[]{"O 2.3 4 7 12 4 21 8 28 5 28 25 21 28 12 24 4 27","U 2.3 12 4 12 24","U 2.3 21 8 21 28"},
            new[]{"O 2.3 5 5 27 5 28 6 28 26 27 27 5 27 4 26 4 6","F 5 25 12 15 17 21 21 17 27 25","C 22 11 2.3"},
            new[]{"F 16 3.5 28 10 16 16.5 4 10","U 2.4 4 16 16 22.5 28 16","U 2.4 4 22 16 28.5 28 22"},
            new[]{"G 16 16 13 10 5 8"},
            new[]{"U 2.3 3 4 7 4 11 21 25 21 28 8 8 8","C 12 27 2.2","C 24 27 2.2"},
            new[]{"R 16 16 12 2.3","R 16 16 7.2 2.3","C 16 16 2.4"}
        };
        private static Texture2D[] textures;

        internal static void Ensure()
        {
            if (textures != null) return;
            // Textures are published only after every page builds, so a failure leaves the cache
            // null and the next call tries again.
            var created = new Texture2D[Geometry.Length];
            try
            {
                for (var page = 0; page < Geometry.Length; ++page)
                {
                    var shapes = new Shape[Geometry[page].Length];
                    for (var i = 0; i < shapes.Length; ++i) shapes[i] = new Shape(Geometry[page][i]);
                    var pixels = new Color32[TextureSize * TextureSize];
                    for (var y = 0; y < TextureSize; ++y)
                        for (var x = 0; x < TextureSize; ++x)
                        {
                            // The break stops a sample counting twice where shapes overlap.
                            var hits = 0;
                            for (var sy = 0; sy < SamplesPerAxis; ++sy)
                                for (var sx = 0; sx < SamplesPerAxis; ++sx)
                                {
                                    // The mask is rendered top-down, so top image rows use
                                    // the same orientation as the UI-space path data.
                                    var px = (x + (sx + .5f) / SamplesPerAxis) * 32f / TextureSize;
                                    // Sample centres sit at a quarter and three quarters of each
                                    // pixel, scaled by 32/96; pixel (0,0) samples at about (0.083,
                                    // 0.083) up to (0.25, 0.25).
                                    var py = (y + (sy + .5f) / SamplesPerAxis) * 32f / TextureSize;
                                    for (var i = 0; i < shapes.Length; ++i)
                                        if (shapes[i].Contains(px, py)) { ++hits; break; }
                                }
                            // Maps 0 to 4 hits to alpha with rounding: 4 gives 255, 2 gives 128, 1
                            // gives 64. The colour stays white so GUI.color can tint it.
                            pixels[(TextureSize - 1 - y) * TextureSize + x] = new Color32(255, 255, 255, (byte)((hits * 255 + 2) / 4));
                        }
                    // HideAndDontSave keeps the texture out of saved scenes, so it must be
                    // destroyed explicitly, as Shutdown and the catch below do.
                    var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
                    {
                        name = "ROPE_Navigation_" + page,
                        hideFlags = HideFlags.HideAndDontSave,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    // Stored before filling so the catch destroys it if SetPixels32 or Apply
                    // throws.
                    created[page] = texture;
                    texture.SetPixels32(pixels);
                    // No mipmaps, and the CPU-side pixel copy is released, leaving the texture
                    // unreadable from script.
                    texture.Apply(false, true);
                }
                textures = created;
            }
            catch
            {
                foreach (var texture in created) if (texture) UnityEngine.Object.Destroy(texture);
                throw;
            }
        }

        internal static void Draw(Rect rect, int page, Color color)
        {
            // Skips layout and input passes, and an empty rect draws nothing.
            if (Event.current == null || Event.current.type != EventType.Repaint || rect.width <= 0 || rect.height <= 0) return;
            Ensure();
            // Out-of-range pages draw the first or last icon instead of throwing.
            page = Mathf.Clamp(page, 0, textures.Length - 1);
            var size = Mathf.Min(rect.width, rect.height);
            // Largest centred square: a 100×40 rect at the origin gives a 40×40 icon at x 30, y 0.
            var icon = new Rect(rect.center.x - size * .5f, rect.center.y - size * .5f, size, size);
            var old = GUI.color;
            // GUI.color multiplies the white mask and is restored even if drawing throws.
            try { GUI.color = color; GUI.DrawTexture(icon, textures[page], ScaleMode.StretchToFill, true); }
            finally { GUI.color = old; }
        }

        internal static void Shutdown()
        {
            if (textures == null) return;
            foreach (var texture in textures) if (texture) UnityEngine.Object.Destroy(texture);
            textures = null;
        }

        private sealed class Shape
        {
            private readonly char kind;
            private readonly float[] p;
            /// <summary>
            /// Outline points for G as x,y pairs; null for other kinds.
            /// </summary>
            private readonly float[] gear;

            internal Shape(string command)
            {
                var parts = command.Split(new[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                // Invariant culture reads a decimal point the same under any locale; a bad token
                // throws, and Ensure's catch cleans up.
                kind = parts[0][0];
                p = new float[parts.Length - 1];
                for (var i = 0; i < p.Length; ++i)
                    p[i] = float.Parse(parts[i + 1], CultureInfo.InvariantCulture);
                if (kind == 'G')
                {
                    // G parameters: centre x and y, tip radius, root radius, hole radius and tooth
                    // count.
                    var teeth = (int)p[5];
                    gear = new float[teeth * 4 * 2];
                    var step = Math.PI * 2 / teeth;
                    for (var tooth = 0; tooth < teeth; ++tooth)
                        for (var phase = 0; phase < 4; ++phase)
                        {
                            // Each tooth gets root points at ±0.42 of the pitch and tip points at
                            // ±0.23. With 8 teeth (pitch π/4), a tip spans about 0.36 radians, and
                            // neighbouring roots are joined by a straight edge.
                            var angle = tooth * step + (phase == 0 ? -.42 : phase == 1 ? -.23 : phase == 2 ? .23 : .42) * step;
                            var radius = phase == 0 || phase == 3 ? p[3] : p[2];
                            var index = (tooth * 4 + phase) * 2;
                            gear[index] = p[0] + radius * (float)Math.Cos(angle);
                            gear[index + 1] = p[1] + radius * (float)Math.Sin(angle);
                        }
                }
            }

            internal bool Contains(float x, float y)
            {
                switch (kind)
                {
                    case 'F': return Polygon(x, y, p);
                    case 'G':
                        var dx = x - p[0]; var dy = y - p[1];
                        // Points inside the hole radius are excluded, cutting the centre out of
                        // the gear.
                        return dx * dx + dy * dy >= p[4] * p[4] && Polygon(x, y, gear);
                    case 'C': { var cx = x - p[0]; var cy = y - p[1]; return cx * cx + cy * cy <= p[2] * p[2]; }
                    case 'R':
                    {
                        var ix = x - p[0]; var iy = y - p[1]; var distance = ix * ix + iy * iy;
                        // The width p[3] is centred on radius p[2], so radius 12 with width 2.3
                        // fills distances 10.85 to 13.15.
                        var inner = p[2] - p[3] * .5f; var outer = p[2] + p[3] * .5f;
                        return distance >= inner * inner && distance <= outer * outer;
                    }
                    case 'B':
                    {
                        var r = p[4];
                        // B takes left, top, width, height and corner radius. q is the offset
                        // beyond the box shrunk inward by the radius, so corners round off and
                        // sides stay flat.
                        var qx = Math.Max(0f, Math.Abs(x - p[0] - p[2] * .5f) - (p[2] * .5f - r));
                        var qy = Math.Max(0f, Math.Abs(y - p[1] - p[3] * .5f) - (p[3] * .5f - r));
                        return qx * qx + qy * qy <= r * r;
                    }
                    case 'O': case 'U':
                    {
                        // p[0] is the stroke width; each consecutive point pair is drawn as a
                        // capsule of half that width.
                        var radius = p[0] * .5f;
                        for (var i = 1; i + 3 < p.Length; i += 2)
                            if (Segment(x, y, p[i], p[i + 1], p[i + 2], p[i + 3], radius)) return true;
                        // O also closes the path from the last point back to the first.
                        return kind == 'O' && Segment(x, y, p[p.Length - 2], p[p.Length - 1], p[1], p[2], radius);
                    }
                }
                // An unhandled kind letter contains no point.
                return false;
            }

            private static bool Segment(float x, float y, float ax, float ay, float bx, float by, float radius)
            {
                var sx = bx - ax; var sy = by - ay; var length = sx * sx + sy * sy;
                // Projects the point onto the segment, clamped to its ends; a zero-length segment
                // becomes a disc at a.
                var t = length == 0 ? 0 : Math.Max(0f, Math.Min(1, ((x - ax) * sx + (y - ay) * sy) / length));
                sx = x - ax - t * sx; sy = y - ay - t * sy; return sx * sx + sy * sy <= radius * radius;
            }

            private static bool Polygon(float x, float y, float[] points)
            {
                var inside = false;
                // Even-odd ray cast. j starts at the last vertex, so the closing edge is tested.
                // The strict > tests admit only edges whose end y values differ, so the division
                // never divides by zero.
                for (int i = 0, j = points.Length - 2; i < points.Length; j = i, i += 2)
                    if ((points[i + 1] > y) != (points[j + 1] > y) && x < (points[j] - points[i]) * (y - points[i + 1]) / (points[j + 1] - points[i + 1]) + points[i])
                        inside = !inside;
                return inside;
            }
        }
    }
}

/*
 * Plans each livery's paint as flat polygons in panel metres and rasterises them into a
 * straight-alpha RGBA image for a wing or tail texture. Shapes builds an ordered list of
 * LiveryShape polygons per livery and panel. Render walks that list in order, supersampling each
 * polygon with Inside and compositing it over a float buffer, or cutting it out of that buffer.
 * Erase shapes only lower alpha already laid down, so each must follow the paint it cuts and come
 * before any paint meant to sit in the gap. A final pass adds seeded grain from Hash and Noise,
 * chips a few pixels next to thin coverage, and writes bytes; pixels with no paint get the cream
 * colour at zero alpha.
 */
using System;
using System.Collections.Generic;
using static ValheimAviation.AviationLiveries;

namespace ValheimAviation
{
    /// <summary>
    /// One shape of a skin's paint, planned in world space.
    /// </summary>
    internal sealed class LiveryShape
    {
        /// <summary>(span, chord) vertices in metres.</summary>
        public float[] Pts;
        /// <summary>
        /// Paint channels in 0..1, copied from a palette array; erase shapes leave them at zero and
        /// Render never reads them for those.
        /// </summary>
        public float R, G, B;
        /// <summary>Underlay cut-out: lowers coverage of the paint beneath instead of painting.</summary>
        public bool Erase;
    }

    /// <summary>A skin's image for one texture: the colour where paint is, transparent where the
    /// hull pattern shows, straight alpha.</summary>
    internal sealed class LiveryBitmap
    {
        public int Width, Height;
        /// <summary>
        /// Width * Height * 4 bytes, row-major: each row is one chord-wise step up from the panel's
        /// minimum chord and each column one span-wise step from its minimum span, with R, G, B, A
        /// per pixel.
        /// </summary>
        public byte[] Rgba;
    }

    /// <summary>
    /// Here y and the first value of each vertex pair are span-wise, and x is chord-wise; in
    /// Render's pixel loops, x is instead the span column and z the chord row.
    /// </summary>
    internal static class AviationLiveryArt
    {
        // Local-frame bounds of each panel.
        internal const float WingY0 = -5.5f, WingY1 = 5.5f, WingX0 = -0.56f, WingX1 = 0.55f;
        // Tail art spans the full 1.83 m semi-span.
        internal const float TailY0 = -1.83f, TailY1 = 1.83f, TailX0 = -4.603f, TailX1 = -4.125f;
        /// <summary>
        /// Texels are not square: a wing pixel covers 11 / 2048 ≈ 0.00537 m of span by 1.11 / 256 ≈
        /// 0.00434 m of chord, and a tail pixel 3.66 / 1024 ≈ 0.00357 m by 0.478 / 128 ≈ 0.00373 m.
        /// </summary>
        internal const int WingWidth = 2048, WingHeight = 256;
        internal const int TailWidth = 1024, TailHeight = 128;

        private static readonly float[] PaintRed = { 0.74f, 0.11f, 0.09f };
        private static readonly float[] PaintBlue = { 0.12f, 0.17f, 0.74f };
        private static readonly float[] PaintCharcoal = { 0.10f, 0.10f, 0.11f };
        private static readonly float[] PaintYellow = { 0.84f, 0.66f, 0.07f };
        /// <summary>
        /// Written into the RGB of every pixel that Render leaves at zero alpha.
        /// </summary>
        private static readonly float[] CreamFallback = { 0.86f, 0.80f, 0.66f };

        // Wing-art geometry.
        internal const float RedStripeSlope = 1.12f;
        /// <summary>
        /// Lies 0.034 m past WingX1, so the apex triangle is cut flat where it meets the texture's
        /// edge.
        /// </summary>
        internal const float RedApexX = 0.584f;
        internal const float RedTipEdge = 4.39f;
        /// <summary>
        /// Used in pairs as the inner and outer span edge of each stripe, so (0.70, 1.27), (1.93,
        /// 2.50) and (3.16, 3.73) give three stripes per side.
        /// </summary>
        internal static readonly float[] RedStripeEdges = { 0.70f, 1.27f, 1.93f, 2.50f, 3.16f, 3.73f };
        /// <summary>
        /// Each diamond's span half-width of 0.3905 is half this pitch, so neighbouring diamonds
        /// touch tip to tip.
        /// </summary>
        internal const float DiamondPitch = 0.781f;
        /// <summary>
        /// Centres run from (0 − 6.5) × 0.781 = −5.0765 to +5.0765, symmetric about the centreline.
        /// </summary>
        internal const int DiamondCount = 14;

        /// <summary>
        /// Returns a new array {span min, span max, chord min, chord max}: Tail and TapeTail get
        /// the tail bounds, every other kind the wing bounds.
        /// </summary>
        internal static float[] Extent(SlotKind kind)
        {
            switch (kind)
            {
                case SlotKind.Tail:
                case SlotKind.TapeTail:
                    return new[] { TailY0, TailY1, TailX0, TailX1 };
                default:
                    return new[] { WingY0, WingY1, WingX0, WingX1 };
            }
        }

        // Texture coordinates of a point, normalised to that texture's own extent: V runs chord-wise
        // (x), U runs span-wise.
        internal static float U(SlotKind kind, float y)
        {
            float[] e = Extent(kind);
            // Example: on a wing, y = 0 gives (0 + 5.5) / 11 = 0.5; points outside the bounds fall
            // outside 0..1.
            return (y - e[0]) / (e[1] - e[0]);
        }

        internal static float V(SlotKind kind, float x)
        {
            float[] e = Extent(kind);
            return (x - e[2]) / (e[3] - e[2]);
        }

        /// <summary>
        /// Shapes come back in paint order, and Render composites them first to last. Other panels,
        /// and livery numbers with no case below, give an empty list.
        /// </summary>
        internal static List<LiveryShape> Shapes(int livery, SlotKind panel)
        {
            var s = new List<LiveryShape>();
            if (panel == SlotKind.Wing)
            {
                WingShapes(livery, s);
            }
            else if (panel == SlotKind.Tail)
            {
                TailShapes(livery, s);
            }
            return s;
        }

        private static void Add(List<LiveryShape> list, float[] rgb, params float[] pts)
        {
            // Vertex pairs are (span, chord); the polygon closes from the last vertex back to the
            // first.
            list.Add(new LiveryShape { Pts = pts, R = rgb[0], G = rgb[1], B = rgb[2] });
        }

        private static void Cut(List<LiveryShape> list, params float[] pts)
        {
            list.Add(new LiveryShape { Pts = pts, Erase = true });
        }

        private static void Rect(List<LiveryShape> list, float[] rgb, float y0, float y1, float x0, float x1)
        {
            // Corners in order (y0, x0), (y1, x0), (y1, x1), (y0, x1).
            Add(list, rgb, y0, x0, y1, x0, y1, x1, y0, x1);
        }

        private static void CutRect(List<LiveryShape> list, float y0, float y1, float x0, float x1)
        {
            Cut(list, y0, x0, y1, x0, y1, x1, y0, x1);
        }

        private static void WingShapes(int livery, List<LiveryShape> s)
        {
            switch (livery)
            {
                case 0:
                {
                    int side;
                    // The local function reads side at call time, so each stripe is mirrored as
                    // the loop sets side to −1 and then 1.
                    float stripeY(float edge, float x)
                    {
                        // Span moves 1.12 m outward per metre of chord below WingX1: edge 0.70
                        // with side 1 runs from 0.588 at chord 0.65 to 2.0552 at chord −0.66.
                        return side * (edge + RedStripeSlope * (WingX1 - x));
                    }

                    for (side = -1; side <= 1; side += 2)
                    {
                        for (int e = 0; e + 1 < RedStripeEdges.Length; e += 2)
                        {
                            // Chord limits 0.65 and −0.66 overhang the panel by 0.1 m on each
                            // side, so clamping to the texture leaves the stripe covering the full
                            // chord.
                            Add(s, PaintRed,
                                stripeY(RedStripeEdges[e], 0.65000004f), 0.65000004f,
                                stripeY(RedStripeEdges[e + 1], 0.65000004f), 0.65000004f,
                                stripeY(RedStripeEdges[e + 1], -0.66f), -0.66f,
                                stripeY(RedStripeEdges[e], -0.66f), -0.66f);
                        }
                        float tipInner = stripeY(RedTipEdge, 0.65000004f);
                        // Fills from the slanted inner edge of the tip stripe out to span ±6, past
                        // the panel's end.
                        Add(s, PaintRed, tipInner, 0.65000004f, side * 6f, 0.65000004f, side * 6f, -0.66f, stripeY(RedTipEdge, -0.66f), -0.66f);
                    }
                    // Half-width 1.39328 = 1.12 × (0.584 + 0.66), so the triangle's sides keep the
                    // stripes' slope down from an apex on the centreline.
                    Add(s, PaintRed, 0f, RedApexX, 1.3932799f, -0.66f, -1.3932799f, -0.66f);
                    return;
                }
                case 1:
                    for (int i = 0; i < DiamondCount; i++)
                    {
                        float cy = (i - 6.5f) * DiamondPitch;
                        float cx = -0.004999995f, r1 = 0.3905f, r2 = 0.5590f;
                        // Vertices run chord-high, outboard, chord-low, inboard; the chord
                        // half-height is 0.559.
                        Add(s, PaintBlue, cy, cx + r2, cy + r1, cx, cy, cx - r2, cy - r1, cx);
                    }
                    return;
                case 3:
                    // The cut clears the charcoal between ±0.71 and the yellow is laid down after
                    // it from ±0.64, leaving a 0.07 m bare strip at each side of the band.
                    Rect(s, PaintCharcoal, -6f, 6f, -0.66f, 0.65000004f);
                    CutRect(s, -0.71f, 0.71f, -0.66f, 0.65000004f);
                    Rect(s, PaintYellow, -0.64f, 0.64f, -0.66f, 0.65000004f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // The cut is the same wedge pushed 0.045 m further along its normal, so a
                        // 0.045 m bare line separates the yellow wedge from the charcoal.
                        Cut(s, WedgePoly(side, 0.045f, 7f)); Add(s, PaintYellow, WedgePoly(side, 0f, 7f));
                        JerusalemCross(s, side * 2.70f, 0.06f);
                    }
                    return;
                case 4:
                    // Red over charcoal leaves a 0.26 m charcoal border on each side of the centre
                    // band; the tip pair leaves a 0.27 m border inboard of red tips that start at
                    // ±4.79.
                    Rect(s, PaintCharcoal, -0.9f, 0.9f, -0.66f, 0.65000004f);
                    Rect(s, PaintRed, -0.64f, 0.64f, -0.66f, 0.65000004f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Rect(s, PaintCharcoal, side > 0 ? 4.52f : -6f, side > 0 ? 6f : -4.52f, -0.66f, 0.65000004f);
                        Rect(s, PaintRed, side > 0 ? 4.79f : -6f, side > 0 ? 6f : -4.79f, -0.66f, 0.65000004f);
                        MalteseCross(s, side * 2.25f, -0.01f);
                    }
                    return;
            }
        }

        private static void TailShapes(int livery, List<LiveryShape> s)
        {
            switch (livery)
            {
                case 0:
                    // The trapezoid's half-width is 0.765 at TailX1 and widens to 1.26 at TailX0.
                    Add(s, PaintRed, 0.765f, TailX1, -0.765f, TailX1, -1.260f, TailX0, 1.260f, TailX0);
                    return;
                case 1:
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // The outer quad reaches span ±2.33, beyond the 1.83 tail bound, so it
                        // runs off the panel's end.
                        Add(s, PaintBlue, side * 0.85f, TailX1, side * 2.33f, TailX1, side * 2.33f, TailX0, side * 1.155f, TailX0);
                        Add(s, PaintBlue, side * 0.74f, TailX1, side * 0.365f, TailX1, side * -0.005f, TailX0, side * 0.36f, TailX0);
                    }
                    return;
                case 3:
                    // Same charcoal, cut, yellow order as the wing version, so bare strips show
                    // between ±0.678 and ±0.78.
                    Rect(s, PaintCharcoal, -2.33f, 2.33f, -4.703f, -4.025f);
                    CutRect(s, -0.78f, 0.78f, -4.703f, -4.025f);
                    Rect(s, PaintYellow, -0.678f, 0.678f, -4.703f, -4.025f);
                    return;
                case 4:
                    Rect(s, PaintCharcoal, -0.89f, 0.89f, -4.703f, -4.025f);
                    Rect(s, PaintRed, -0.527f, 0.527f, -4.703f, -4.025f);
                    return;
            }
        }

        // Jerusalem cross: a central cross with flared arm ends and four small crosslets between
        // its arms.
        private static void JerusalemCross(List<LiveryShape> s, float cy, float cx)
        {
            float hw = 0.045f, ho = 0.465f, hy = 0.515f;     // half-widths: bar, chord-wise arm, span-wise arm
            Rect(s, PaintYellow, cy - hy, cy + hy, cx - hw, cx + hw);
            Rect(s, PaintYellow, cy - hw, cy + hw, cx - ho, cx + ho);
            // flared arm ends
            Rect(s, PaintYellow, cy - hy, cy - hy + 0.078f, cx - 0.15f, cx + 0.15f);
            Rect(s, PaintYellow, cy + hy - 0.078f, cy + hy, cx - 0.15f, cx + 0.15f);
            // Chord-wise flares are 0.070 m deep, against 0.078 m for the span-wise ones.
            Rect(s, PaintYellow, cy - 0.15f, cy + 0.15f, cx - ho, cx - ho + 0.070f);
            Rect(s, PaintYellow, cy - 0.15f, cy + 0.15f, cx + ho - 0.070f, cx + ho);
            // crosslets between the arms
            for (int v = -1; v <= 1; v += 2)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // One crosslet per quadrant, 0.27 m span-wise and 0.235 m chord-wise from the
                    // centre.
                    float ccy = cy + v * 0.27f, ccx = cx + side * 0.235f;
                    Rect(s, PaintYellow, ccy - 0.110f, ccy + 0.110f, ccx - 0.018f, ccx + 0.018f);
                    Rect(s, PaintYellow, ccy - 0.018f, ccy + 0.018f, ccx - 0.100f, ccx + 0.100f);
                }
            }
        }

        // Wedge along the line from (3.87, WingX1) to (WingY1, -0.07), shifted along its normal by
        // offset and extended span-wise to far.
        private static float[] WedgePoly(int sign, float offset, float far)
        {
            float startSpan = 3.87f, startChord = WingX1, endSpan = WingY1, endChord = -0.07f;
            float dx = endSpan - startSpan, dz = endChord - startChord, len = (float)Math.Sqrt(dx * dx + dz * dz);
            dx /= len; dz /= len;
            // The line's length is about 1.744, its unit direction about (0.935, −0.356), and its
            // left-hand normal about (0.356, 0.935).
            float nx = -dz, nz = dx;
            // The corner (WingY1, WingX1) gives 1.63 × 0.356 ≈ 0.58 > 0, so the normal flips to
            // point away from that corner; a positive offset then moves the line away from it.
            if ((WingY1 - startSpan) * nx + (WingX1 - startChord) * nz > 0f) { nx = -nx; nz = -nz; }
            // Both ends reach 0.30 m past the line, to (3.59, 0.657) and (5.78, −0.177) at zero
            // offset, which keeps the edge running clear of the panel.
            float ax = startSpan + nx * offset - dx * 0.30f, az = startChord + nz * offset - dz * 0.30f;
            float bx = endSpan + nx * offset + dx * 0.30f, bz = endChord + nz * offset + dz * 0.30f;
            // The polygon covers the corner's side of the line out to span far and chord 1.65;
            // sign mirrors it onto the other wing half.
            return new[] { sign * ax, az, sign * bx, bz, sign * far, bz, sign * far, 1.65f, sign * ax, 1.65f };
        }

        /// <summary>
        /// Builds one 16-vertex polygon: each arm has two outer tips with a notch between them and
        /// a point near the centre, repeated at 0°, 90°, 180° and 270°.
        /// </summary>
        private static void MalteseCross(List<LiveryShape> s, float cy, float cx)
        {
            // arm vertices, four orientations
            float[] arm = { 1.00f, -0.32f, 0.67f, 0f, 1.00f, 0.32f, 0.03f, 0.03f };
            var pts = new List<float>();
            for (int k = 0; k < 4; k++)
            {
                double th = k * Math.PI / 2.0;
                float co = (float)Math.Cos(th), si = (float)Math.Sin(th);
                for (int i = 0; i < arm.Length; i += 2)
                {
                    float yy = arm[i], xx = arm[i + 1];
                    // For k = 1 the tip (1, −0.32) maps to (0.32, 1), so each arm's inner point
                    // links to the next arm's first tip.
                    float ry = yy * co - xx * si, rx = yy * si + xx * co;
                    // Arms reach 0.60 m span-wise and 0.55 m chord-wise; at cx = −0.01 the chord
                    // tips are 0.54 and −0.56, inside the wing's bounds.
                    pts.Add(cy + ry * 0.60f);
                    pts.Add(cx + rx * 0.55f);
                }
            }
            s.Add(new LiveryShape { Pts = pts.ToArray(), R = PaintRed[0], G = PaintRed[1], B = PaintRed[2] });
        }

        // --- Rasterisation -----------------------------------------------------------------------

        internal static LiveryBitmap Render(int livery, SlotKind panel)
        {
            // Resolving first means the unpainted check, the shape lookup and the grain seeds all
            // use the resolved livery.
            livery = AviationLiveries.Resolve(livery);
            if (livery == AviationLiveries.Unpainted || (panel != SlotKind.Wing && panel != SlotKind.Tail))
            {
                // TapeTail, like every panel other than Wing and Tail, gets no bitmap.
                return null;
            }
            float[] e = Extent(panel);
            int width = panel == SlotKind.Wing ? WingWidth : TailWidth;
            int height = panel == SlotKind.Wing ? WingHeight : TailHeight;
            var cov = new float[width * height * 4];       // straight-alpha accumulation, composited
                                                           // shape by shape
            List<LiveryShape> shapes = Shapes(livery, panel);
            // Metres per pixel along span and chord.
            float du = (e[1] - e[0]) / width, dv = (e[3] - e[2]) / height;
            foreach (LiveryShape shape in shapes)
            {
                int n = shape.Pts.Length / 2;
                float minY = float.MaxValue, maxY = float.MinValue, minX = float.MaxValue, maxX = float.MinValue;
                for (int i = 0; i < n; i++)
                {
                    float py = shape.Pts[2 * i], px = shape.Pts[2 * i + 1];
                    if (py < minY) minY = py;
                    if (py > maxY) maxY = py;
                    if (px < minX) minX = px;
                    if (px > maxX) maxX = px;
                }
                // Padded by one pixel and clamped to the texture, so shapes that overhang the
                // panel are cut at its border.
                int x0 = Math.Max(0, (int)Math.Floor((minY - e[0]) / du) - 1);
                int x1 = Math.Min(width - 1, (int)Math.Ceiling((maxY - e[0]) / du) + 1);
                int z0 = Math.Max(0, (int)Math.Floor((minX - e[2]) / dv) - 1);
                int z1 = Math.Min(height - 1, (int)Math.Ceiling((maxX - e[2]) / dv) + 1);
                for (int z = z0; z <= z1; z++)
                {
                    for (int x = x0; x <= x1; x++)
                    {
                        // 3 x 3 supersample so 1-8 px features keep a clean antialiased edge
                        int hits = 0;
                        for (int sy = 0; sy < 3; sy++)
                        {
                            for (int sx = 0; sx < 3; sx++)
                            {
                                // Samples sit at 1/6, 1/2 and 5/6 of the pixel on each axis.
                                float py = e[0] + (x + (sx + 0.5f) / 3f) * du;
                                float px = e[2] + (z + (sy + 0.5f) / 3f) * dv;
                                if (Inside(shape.Pts, py, px))
                                {
                                    hits++;
                                }
                            }
                        }
                        if (hits == 0)
                        {
                            continue;
                        }
                        // Coverage in ninths: 4 of 9 samples inside gives a ≈ 0.444.
                        float a = hits / 9f;
                        int o = (z * width + x) * 4;
                        if (shape.Erase)
                        {
                            // A cut scales alpha and keeps colour: a full cut (a = 1) over
                            // charcoal at alpha 1 leaves alpha 0, and a 5/9 cut leaves 4/9.
                            cov[o + 3] *= 1f - a;
                        }
                        else
                        {
                            // Straight-alpha over: yellow at a = 0.5 over charcoal at alpha 1
                            // gives da = 0.5 and oa = 1, a colour halfway between; oa ≥ a > 0, so
                            // the divisions are defined.
                            float da = cov[o + 3] * (1f - a), oa = a + da;
                            cov[o + 0] = (shape.R * a + cov[o + 0] * da) / oa;
                            cov[o + 1] = (shape.G * a + cov[o + 1] * da) / oa;
                            cov[o + 2] = (shape.B * a + cov[o + 2] * da) / oa;
                            cov[o + 3] = oa;
                        }
                    }
                }
            }

            // Straight alpha out: colour where paint is, the hull pattern where not, by alpha.
            var bytes = new byte[width * height * 4];
            for (int z = 0; z < height; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    int p = (z * width + x) * 4;
                    float a = cov[p + 3];
                    // An uncovered pixel is transparent; give it the cream fallback colour.
                    if (a <= 0.004f)
                    {
                        // 0.004 is about one 8-bit step, so near-zero alpha left by cuts also
                        // becomes cream at full transparency.
                        cov[p] = CreamFallback[0]; cov[p + 1] = CreamFallback[1]; cov[p + 2] = CreamFallback[2];
                        a = 0f;
                    }
                    else
                    {
                        float py = e[0] + (x + 0.5f) * du, px = e[2] + (z + 0.5f) * dv;
                        // Per-skin grain, seeded by the livery.
                        float grain = 1f + 0.050f * (Noise(py * 2.6f, px * 9f, livery * 31 + 1) - 0.5f) * 2f
                                         + 0.025f * (Noise(py * 11f, px * 40f, livery * 31 + 2) - 0.5f) * 2f
                                         + 0.015f * (Hash(x, z, livery) - 0.5f) * 2f;
                        // The three grain terms keep the factor within 1 ± 0.09; channels are
                        // capped at 1 here and clamped at 0 when written to bytes.
                        cov[p] = Math.Min(1f, cov[p] * grain);
                        cov[p + 1] = Math.Min(1f, cov[p + 1] * grain);
                        cov[p + 2] = Math.Min(1f, cov[p + 2] * grain);
                        // Next to an uncovered pixel, a few pixels are randomly left unpainted.
                        bool nearEdge = (x > 0 && cov[p - 4 + 3] < 0.5f)
                                        || (x < width - 1 && cov[p + 4 + 3] < 0.5f)
                                        || (z > 0 && cov[p - width * 4 + 3] < 0.5f)
                                        || (z < height - 1 && cov[p + width * 4 + 3] < 0.5f);
                        // The neighbour tests read alpha from cov, and this loop never writes it,
                        // so a chipped pixel does not make its later neighbours count as near an
                        // edge.
                        float tint = Hash(x * 7 + 3, z * 5 + 1, livery + 90);
                        // Chance runs from 0.014 to 0.049; its noise has a fixed seed, while the
                        // tint hash changes with the livery.
                        float chance = 0.035f * (0.4f + Noise(py * 3f, px * 7f, 77));
                        if (nearEdge && tint < chance)
                        {
                            a = 0f;
                            cov[p] = CreamFallback[0]; cov[p + 1] = CreamFallback[1]; cov[p + 2] = CreamFallback[2];
                        }
                    }
                    bytes[p + 0] = (byte)Math.Round(Math.Max(0f, Math.Min(1f, cov[p])) * 255f);
                    bytes[p + 1] = (byte)Math.Round(Math.Max(0f, Math.Min(1f, cov[p + 1])) * 255f);
                    bytes[p + 2] = (byte)Math.Round(Math.Max(0f, Math.Min(1f, cov[p + 2])) * 255f);
                    bytes[p + 3] = (byte)Math.Round(Math.Max(0f, Math.Min(1f, a)) * 255f);
                }
            }
            return new LiveryBitmap { Width = width, Height = height, Rgba = bytes };
        }

        // Ray casting; pts in metres, point (py, px).
        private static bool Inside(float[] pts, float py, float px)
        {
            int n = pts.Length / 2;
            bool inside = false;
            // j starts at the last vertex, so the closing edge is tested too.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                float yi = pts[2 * i], pzi = pts[2 * i + 1], yj = pts[2 * j], pzj = pts[2 * j + 1];
                // Even-odd test along increasing span: the half-open straddle check counts a
                // vertex on the ray once and skips chord-constant edges, so pzj − pzi is never
                // zero here.
                if ((pzi > px) != (pzj > px) && py < (yj - yi) * (px - pzi) / (pzj - pzi) + yi)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        // Integer-hash grain and smooth value noise, deterministic per coordinate.
        private static float Hash(int a, int b, int seed)
        {
            // Wrapping multiplies and xor-shifts mix the inputs; the low 24 bits divided by 2^24
            // give a value in [0, 1).
            int h = unchecked(a * 374761393 + b * 668265263 + seed * 2147483647);
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (float)(((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216.0);
        }

        private static float Noise(float y, float x, int seed)
        {
            // Value noise: hashes the four surrounding integer lattice points and blends them
            // bilinearly, so the result stays in [0, 1).
            float fy = (float)Math.Floor(y), fx = (float)Math.Floor(x);
            float ty = y - fy, tx = x - fx;
            // Smoothstep 3t² − 2t³ flattens the blend near lattice points; t = 0.25 becomes
            // 0.15625.
            ty = ty * ty * (3f - 2f * ty);
            tx = tx * tx * (3f - 2f * tx);
            int iy = (int)fy, ix = (int)fx;
            float h00 = Hash(iy, ix, seed), h10 = Hash(iy + 1, ix, seed);
            float h01 = Hash(iy, ix + 1, seed), h11 = Hash(iy + 1, ix + 1, seed);
            return (h00 * (1 - ty) + h10 * ty) * (1 - tx) + (h01 * (1 - ty) + h11 * ty) * tx;
        }
    }
}

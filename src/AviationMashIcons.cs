using System;

namespace ValheimAviation
{
    /// <summary>
    /// The bucket's inventory icon, drawn in code: a wooden bucket with two hoops,
    /// a handle and the mash inside, as RGBA pixels. Each pixel averages a 3x3 grid
    /// of samples, which gives the icon soft edges.
    /// </summary>
    internal static class AviationMashIcons
    {
        internal const int Size = 64;

        const int Samples = 3;

        /// <summary>
        /// Draws the same 64x64 silhouette for both buckets. Only the contents differ.
        /// </summary>
        internal static byte[] Render(bool fermented) { return Raster((u, v) => Sample(u, v, fermented)); }

        static byte[] Raster(Func<float, float, float[]> sample)
        {
            byte[] pixels = new byte[Size * Size * 4];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Fraction of this pixel covered, by averaging a 3x3 grid of
                    // samples.
                    float r = 0, g = 0, b = 0, a = 0;
                    for (int dy = 0; dy < Samples; dy++)
                    for (int dx = 0; dx < Samples; dx++)
                    {
                        // Samples sit at thirds of a pixel: offsets 1/6, 1/2 and 5/6. v runs from
                        // near 1 on row 0 down toward 0 on the last row.
                        float u = (x + (dx + 0.5f) / Samples) / Size;
                        float v = 1f - (y + (dy + 0.5f) / Samples) / Size;
                        float[] rgba = sample(u, v);
                        // Colour is weighted by alpha, so dividing by a below gives the colour of
                        // the covered samples only. Transparent samples do not darken the edges.
                        r += rgba[0] * rgba[3]; g += rgba[1] * rgba[3]; b += rgba[2] * rgba[3]; a += rgba[3];
                    }
                    int n = Samples * Samples;
                    int p = (y * Size + x) * 4;
                    // When no sample is covered, RGB stays at the array's zeros and no division by
                    // zero happens.
                    if (a > 0f)
                    {
                        pixels[p]     = (byte)Math.Round(Math.Min(1f, r / a) * 255f);
                        pixels[p + 1] = (byte)Math.Round(Math.Min(1f, g / a) * 255f);
                        pixels[p + 2] = (byte)Math.Round(Math.Min(1f, b / a) * 255f);
                    }
                    // Alpha is coverage. For example, 4 of 9 samples covered gives 4/9 × 255 ≈
                    // 113.
                    pixels[p + 3] = (byte)Math.Round(Math.Min(1f, a / n) * 255f);
                }
            }
            return pixels;
        }

        // One sample of the icon at (u, y), both 0..1; transparent outside the bucket.
        static float[] Sample(float u, float y, bool fermented)
        {
            // Half the body's width at height at, tapering from the mouth to the far end.
            float HalfAt(float at) { return 0.31f - 0.08f * ((at - 0.33f) / (0.9f - 0.33f)); }

            // The handle: a thin ring around the mouth, only on one side of it.
            float hx = (u - 0.5f) / 0.31f;
            float hy = (y - 0.33f) / 0.27f;
            // The handle is checked first, so it draws over everything. Only the part above y 0.31
            // shows, clear of the body, which starts at 0.33.
            if (Math.Abs(Math.Sqrt(hx * hx + hy * hy) - 1d) < 0.055 && y < 0.31f)
                return new[] { 0.22f, 0.22f, 0.24f, 1f };

            float lx = (u - 0.5f) / 0.275f;
            float ly = (y - 0.33f) / 0.062f;
            float liquid = lx * lx + ly * ly;
            float rx = (u - 0.5f) / 0.31f;
            float ry = (y - 0.33f) / 0.085f;
            float rim = rx * rx + ry * ry;

            // The contents, speckled; the fermented mash carries foam.
            if (liquid <= 1f)
            {
                float[] colour = fermented ? AviationMoonshineMash.FermentedColour : AviationMoonshineMash.MashColour;
                // A cell of a 61x61 grid whose hash is over 0.9 is lightened by 0.12, or by 0.03
                // when fermented.
                float speckle = Hash((int)(u * 61f), (int)(y * 61f)) > 0.9f ? (fermented ? 0.03f : 0.12f) : 0f;
                // Foam covers the outer band of the contents and scattered cells of a 37x37 grid.
                if (fermented && (liquid > 0.55f || (Hash((int)(u * 37f) + 3, (int)(y * 37f)) > 0.86f && liquid > 0.2f)))
                {
                    float[] foam = AviationMoonshineMash.FoamColour;
                    return new[] { foam[0], foam[1], foam[2], 1f };
                }
                return new[] { Math.Min(1f, colour[0] + speckle), Math.Min(1f, colour[1] + speckle), Math.Min(1f, colour[2] + speckle), 1f };
            }

            // The rim around the mouth.
            if (rim <= 1f && y < 0.33f + 0.02f)
                return new[] { 0.62f, 0.45f, 0.26f, 1f };

            // The body: seven staves with dark seams, and two metal hoops.
            if (y >= 0.33f && y <= 0.9f && Math.Abs(u - 0.5f) <= HalfAt(y))
            {
                if (Math.Abs(y - 0.49f) < 0.032f || Math.Abs(y - 0.78f) < 0.032f)
                    return new[] { 0.24f, 0.24f, 0.27f, 1f };

                float half = HalfAt(y);
                float across = (u - (0.5f - half)) / (2f * half) * 7f;
                int stave = (int)Math.Floor(across);
                // Stave boundaries fall at whole values of across, 0 through 7, including both
                // outer edges.
                bool seam = Math.Abs(across - Math.Round(across)) < 0.045f;
                // One brightness per stave, from 0.84 to 1.0, so each stave looks even along its
                // height.
                float grain = 0.84f + 0.16f * Hash(stave, 7);
                float shade = 1f - 0.22f * Math.Abs(u - 0.5f) / half;
                float light = (seam ? 0.62f : 1f) * grain * shade;
                return new[] { 0.58f * light, 0.4f * light, 0.22f * light, 1f };
            }

            return new float[4];
        }

        // A repeatable pseudo-random value in [0, 1) for a pair of integers.
        static float Hash(int a, int b)
        {
            // The int products may overflow and wrap. Only the low 24 bits are used, divided by
            // 2^24, which keeps the result below 1.
            int h = a * 374761393 + b * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return ((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777216f;
        }
    }
}

using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DeadCenter.Core
{
    /// <summary>
    /// Renders a <see cref="Crosshair"/> to a square bgra32 bitmap with a
    /// two-pixel transparent margin. Shared by the overlay and the live
    /// preview, so what the two show can never drift apart.
    ///
    /// Geometry rules that earn their keep:
    /// - Primitives combine by taking the maximum coverage per pixel, so
    ///   overlapping shapes never add up their alpha.
    /// - The canvas is odd-sized when the leading primitive has an odd width,
    ///   so shapes land on whole pixels; a dot drawn with lines has its size
    ///   adjusted by one to match the lines' parity. Axis-aligned lines use
    ///   exact pixel coverage; dot, ring and rotated lines use 8x8 sampling.
    /// - The outline is a morphological dilation of the final mask instead of
    ///   N shifted draws.
    /// </summary>
    public static class CrosshairArt
    {
        /// <summary>
        /// Size is the square edge in pixels, and Pixels holds the same Bgra32 data as Image.
        /// </summary>
        public sealed class Result
        {
            public BitmapSource Image;
            public byte[] Pixels;
            public int Size;
            public int Center;    // 0-based canvas index carrying the design centre
            public bool OnCorner; // true when the centre falls on a pixel corner (even size)
        }

        private const int SS = 8;

        /// <summary>
        /// Works on a clamped copy, so the caller's design is never changed. A picture that fails
        /// to load falls back to the drawn design.
        /// </summary>
        public static Result Render(Crosshair src, double dpi = 96.0)
        {
            var c = src.Clone(); c.Clamp();
            if (c.Image != null)
            {
                var r = RenderImage(c, dpi);       // falls through on a missing/corrupt file
                if (r != null) return r;
                c.Image = null;
            }
            int o = c.Outline ? c.OutlineThickness : 0;
            bool rotated = c.Lines && c.Rotation != 0;
            bool dotAdj = c.DotSize <= 3;                // small dots are drawn as a solid square
            int dDia = c.DotSize;
            // The leading primitive is the lines, then the dot, then the ring. Its width parity
            // decides whether the centre sits on a pixel centre (odd) or a corner (even).
            bool odd = (c.Lines ? c.Thickness : c.Dot ? dDia : c.CircleThickness) % 2 == 1;
            // For example, thickness 2 lines with a 3px dot: the dot is drawn 2px so both stay
            // centred on the same grid.
            if (c.Lines && c.Dot && ((dDia % 2 == 1) != odd))   // match the dot's parity to the lines'
                dDia = dotAdj ? (dDia < c.Thickness ? dDia + 1 : dDia - 1) : dDia + 1;

            // A ring whose thickness parity differs from the canvas is shifted half a pixel
            // outward, so its edges land on pixel boundaries.
            double ringRadius = c.CircleRadius + ((c.CircleThickness % 2 == 1) != odd ? 0.5 : 0);
            double th = c.CircleThickness / 2.0;
            double half = c.Thickness / 2.0;               // half the line width
            double armStart = c.Gap + (odd ? 0.5 : 0);

            double reach = 1.0;
            if (c.Lines) reach = Math.Max(reach, rotated
                ? Math.Sqrt((armStart + c.Length) * (armStart + c.Length) + half * half)
                : Math.Max(half, armStart + c.Length));
            if (c.Dot) reach = Math.Max(reach, dDia / 2.0);
            if (c.Circle) reach = Math.Max(reach, ringRadius + th);   // outer edge of the ring
            // For example, Length 6, Thickness 2, Gap 3 and Outline 1 give reach 9 and pad 12.
            // That makes N=24, centred on a corner at 12.
            int pad = (int)Math.Ceiling(reach) + o + 2;       // two pixels of transparent margin
            int N = 2 * pad + (odd ? 1 : 0);
            double m = N / 2.0;
            var fill = new float[N * N];

            if (rotated)
            {
                double cos, sin;
                switch (c.Rotation)     // Math.Cos(45°) isn't sqrt(2)/2; keep the classic geometry exact
                {
                    case 45:  cos = sin = Math.Sqrt(0.5); break;
                    case 90:  cos = 0; sin = 1; break;
                    case 135: cos = -Math.Sqrt(0.5); sin = Math.Sqrt(0.5); break;
                    case 180: cos = -1; sin = 0; break;
                    default: cos = Math.Cos(c.Rotation * Math.PI / 180); sin = Math.Sin(c.Rotation * Math.PI / 180); break;
                }
                double a = armStart, b = armStart + c.Length;
                // With Gap 0 or less, the arms start at or inside the centre, so the middle square
                // is filled to close the cross.
                bool fillMid = c.Gap <= 0;     // classic non-gapped crosses had a solid centre; gapped designs keep theirs hollow
                FillRotatedLines(fill, N,
                    (dx, dy) =>
                    {
                        double u = dx * cos + dy * sin, w = -dx * sin + dy * cos;
                        // u and w are coordinates along the rotated arm axes. The horizontal pair
                        // is tested first, then the vertical pair, and TStyle drops the w<0 arm.
                        if (Covers(w, half) && ((u >= a && u <= b) || (u >= -b && u <= -a))) return true;
                        if (Covers(u, half) && ((w >= a && w <= b) || (!c.TStyle && w >= -b && w <= -a))) return true;
                        return fillMid && Covers(u, half) && Covers(w, half);
                    },
                    Math.Sqrt(b * b + half * half), m);
            }
            else if (c.Lines)
            {
                double a = armStart, b = armStart + c.Length;
                FillRect(fill, N, m, a, -half, b, half);                       // right
                FillRect(fill, N, m, -b, -half, -a, half);                     // left
                FillRect(fill, N, m, -half, a, half, b);                       // bottom
                if (!c.TStyle) FillRect(fill, N, m, -half, -b, half, -a);      // top
                // Needed when Gap is 0 or less, because the four arm rectangles alone would leave
                // the middle square partly uncovered.
                if (c.Gap <= 0) FillRect(fill, N, m, -half, -half, half, half); // centre only when fully overlapped
            }

            if (c.Dot)
            {
                double r = dDia / 2.0;
                if (dotAdj) FillRect(fill, N, m, -r, -r, r, r);                // solid square
                else FillSamples(fill, N, m, r, (dx, dy) => dx * dx + dy * dy <= r * r);
            }
            if (c.Circle)
            {
                double r0 = Math.Max(0, ringRadius - th), r1 = ringRadius + th;
                FillSamples(fill, N, m, r1, (dx, dy) => { double d2 = dx * dx + dy * dy; return d2 >= r0 * r0 && d2 <= r1 * r1; });
            }
            var alpha = new float[N * N];
            // The outline is the fill spread by up to o pixels in a square window, taking the
            // maximum. The fill is composited over it later, so only the rim shows.
            if (o > 0)
            {
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        float f = 0f;
                        // The scan stops early once full coverage is found, because nothing can
                        // raise it further.
                        for (int yy = -o; yy <= o && f < 1f; yy++)
                            for (int xx = -o; xx <= o; xx++)
                            {
                                int px = x + xx, py = y + yy;
                                if (px < 0 || py < 0 || px >= N || py >= N) continue;
                                float v = fill[py * N + px];
                                if (v > f) f = v;
                            }
                        alpha[y * N + x] = f;
                    }
            }

            var fc = Crosshair.ParseHex(c.Color, 0x00FF6A);
            var oc = Crosshair.ParseHex(c.OutlineColor, 0x000000);
            float op = c.Opacity / 100f;
            var pixels = new byte[N * N * 4];
            for (int k = 0; k < N * N; k++)
            {
                float fl = fill[k], ol = alpha[k];
                // This is the fill laid over the outline. Where the fill is fully covered, the
                // outline colour drops out entirely.
                float a = fl + ol * (1f - fl);
                if (a <= 0f) continue;     // straight (unpremultiplied) alpha
                float r = (fc.R * fl + oc.R * ol * (1f - fl)) / a;
                float g = (fc.G * fl + oc.G * ol * (1f - fl)) / a;
                float b = (fc.B * fl + oc.B * ol * (1f - fl)) / a;
                pixels[k * 4 + 0] = (byte)Math.Round(b);   // B
                pixels[k * 4 + 1] = (byte)Math.Round(g);   // G
                pixels[k * 4 + 2] = (byte)Math.Round(r);   // R
                // Opacity scales only the alpha. The colour stays unpremultiplied to match Bgra32.
                pixels[k * 4 + 3] = (byte)Math.Round(255f * a * op);
            }
            var bmp = BitmapSource.Create(N, N, dpi, dpi, PixelFormats.Bgra32, null, pixels, N * 4);
            // Freezing lets the bitmap be used from other threads and bound by WPF without
            // copying.
            bmp.Freeze();
            return new Result { Image = bmp, Pixels = pixels, Size = N, Center = pad, OnCorner = !odd };
        }

        // -------------------------------------------------------------------
        // Geometry primitives. Coordinates are offsets from the canvas centre m;
        // arrays use the canvas index. Weights are 0..1 coverage.
        // -------------------------------------------------------------------

        private static void FillRect(float[] fill, int N, double m, double x0, double y0, double x1, double y1)
        {
            if (x1 <= x0 || y1 <= y0) return;
            // Edges are converted to canvas coordinates and then clipped to 0..N-1. Partly covered
            // edge pixels get a fractional area weight.
            int lo = Math.Max(0, (int)Math.Floor(m + x0)), hi = Math.Min(N - 1, (int)Math.Ceiling(m + x1) - 1);
            int top = Math.Max(0, (int)Math.Floor(m + y0)), bot = Math.Min(N - 1, (int)Math.Ceiling(m + y1) - 1);
            for (int py = top; py <= bot; py++)
            {
                double overlapY = Math.Min(py + 1.0, m + y1) - Math.Max(py, m + y0);
                if (overlapY <= 0) continue;
                for (int px = lo; px <= hi; px++)
                {
                    double overlapX = Math.Min(px + 1.0, m + x1) - Math.Max(px, m + x0);
                    if (overlapX <= 0) continue;
                    Raise(fill, N, py * N + px, (float)Math.Min(1.0, overlapX * overlapY));
                }
            }
        }

        private static bool Covers(double q, double half) { return q >= -half && q <= half; }

        /// <summary>Rotated lines: 8x8 samples per pixel tested against the
        /// rotated arms within the given reach.</summary>
        private static void FillRotatedLines(float[] fill, int N, Func<double, double, bool> inside,
            double reach, double m)
        {
            // One extra pixel on the low side makes sure samples just inside the reach are still
            // visited.
            int lo = Math.Max(0, (int)Math.Floor(m - reach) - 1);
            int hi = Math.Min(N - 1, (int)Math.Ceiling(m + reach));
            for (int py = lo; py <= hi; py++)
            {
                for (int px = lo; px <= hi; px++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < SS; sy++)
                    {
                        double dy = py + (sy + 0.5) / SS - m;
                        for (int sx = 0; sx < SS; sx++)
                            if (inside(px + (sx + 0.5) / SS - m, dy)) hits++;
                    }
                    if (hits > 0) Raise(fill, N, py * N + px, hits / (float)(SS * SS));
                }
            }
        }

        /// <summary>8x8 samples per pixel tested against a shape given in
        /// offsets from the centre. Used for the dot and the ring.</summary>
        private static void FillSamples(float[] fill, int N, double m, double reach,
            Func<double, double, bool> inside)
        {
            int lo = Math.Max(0, (int)Math.Floor(m - reach) - 1), hi = Math.Min(N - 1, (int)Math.Ceiling(m + reach));
            for (int py = lo; py <= hi; py++)
                for (int px = lo; px <= hi; px++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < SS; sy++)
                    {
                        double dy = py + (sy + 0.5) / SS - m;
                        for (int sx = 0; sx < SS; sx++)
                        {
                            double dx = px + (sx + 0.5) / SS - m;
                            if (inside(dx, dy)) hits++;
                        }
                    }
                    if (hits > 0) Raise(fill, N, py * N + px, hits / (float)(SS * SS));
                }
        }

        /// <summary>
        /// Keeps the per-pixel maximum, so overlapping shapes never sum past their own coverage.
        /// </summary>
        private static void Raise(float[] fill, int N, int i, float v)
        { if (v > fill[i]) fill[i] = v; }

        /// <summary>
        /// Returns null on a missing or unreadable file, so Render can fall back to the drawn
        /// design.
        /// </summary>
        private static Result RenderImage(Crosshair x, double dpi)
        {
            try
            {
                string path = Path.Combine(Paths.Images, x.Image);
                if (!File.Exists(path)) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file now and releases it. IgnoreImageCache picks up a
                // file that was replaced under the same name.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bi.UriSource = new Uri(path);
                bi.EndInit();
                // Converted to Bgra32 so the byte copy below can assume four bytes per pixel in B,
                // G, R, A order.
                BitmapSource src = new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
                double sc = x.ImageScale / 100.0;
                if (Math.Abs(sc - 1.0) > 0.001)
                {
                    src = new FormatConvertedBitmap(new TransformedBitmap(src, new ScaleTransform(sc, sc)),
                        PixelFormats.Bgra32, null, 0);
                }
                int W = src.PixelWidth, H = src.PixelHeight;
                if (W < 1 || H < 1) return null;
                var raw = new byte[W * H * 4];
                src.CopyPixels(raw, W * 4, 0);
                int N = Math.Max(Math.Max(W, H), 3);
                // For example, a 5x8 picture gives N=8, but 8-5 is odd, so N becomes 9 and the
                // picture is placed at offX 2.
                if ((N - W) % 2 != 0) N++;              // even growth keeps the design centred on the canvas centre
                int offX = (N - W) / 2, offY = (N - H) / 2;
                float op = x.Opacity / 100f;
                var canvas = new byte[N * N * 4];       // untouched where the file is transparent
                for (int y = 0; y < H; y++)
                    for (int xx = 0; xx < W; xx++)
                    {
                        int s = (y * W + xx) * 4;
                        int d = ((y + offY) * N + xx + offX) * 4;
                        canvas[d] = raw[s]; canvas[d + 1] = raw[s + 1]; canvas[d + 2] = raw[s + 2];
                        // Only the alpha is scaled by Opacity. The colour bytes are copied
                        // unchanged.
                        canvas[d + 3] = (byte)Math.Round(raw[s + 3] * op);
                    }
                var bmp = BitmapSource.Create(N, N, dpi, dpi, PixelFormats.Bgra32, null, canvas, N * 4);
                bmp.Freeze();
                // Center is the nearest pixel; OnCorner flags an even-sized canvas.
                return new Result { Image = bmp, Pixels = canvas, Size = N, Center = N / 2, OnCorner = N % 2 == 0 };
            }
            catch { return null; }
        }
    }
}

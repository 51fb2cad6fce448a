using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MZ700GraphicConverterCs;

/// <summary>
/// 画像を MZ-700 のキャラクター画面へ変換します。キャラクター ROM は fontDirectory の
/// font-jp.rom と font-eu.rom です (1 文字 8 バイト、上の行から、bit 7 が左端、256 または 512 文字)。
/// </summary>
public sealed class Mz700Converter(string fontDirectory)
{
    /// <summary>
    /// Pixels of the four 4x4 quadrants of a glyph: top left, top right, bottom left, bottom right.
    /// </summary>
    private static readonly ulong[] Quadrants = [0x0F0F0F0FUL, 0xF0F0F0F0UL, 0x0F0F0F0F00000000UL, 0xF0F0F0F000000000UL];

    /// <summary>
    /// Bit of each RGB channel in a colour code, which is G x 4 + R x 2 + B.
    /// </summary>
    private static readonly int[] ChannelBits = [2, 4, 1];

    private static string FontFile(FontMode mode) => mode == FontMode.European ? "font-eu.rom" : "font-jp.rom";

    private string FontPath(FontMode mode) => Path.Combine(fontDirectory, FontFile(mode));

    /// <summary>要求したフォントの ROM がなければ、もう一方の ROM があればそれを使います。</summary>
    public FontMode ResolveFontMode(FontMode mode)
    {
        var other = mode == FontMode.European ? FontMode.Japanese : FontMode.European;
        if (File.Exists(FontPath(mode))) return mode;
        if (File.Exists(FontPath(other))) return other;
        throw new FileNotFoundException("キャラクター ROM がありません: " + FontFile(mode), FontPath(mode));
    }

    /// <summary>
    /// Each glyph becomes 64 bits, bit y x 8 + x set where the pixel is lit.
    /// </summary>
    private ulong[] LoadFont(FontMode mode)
    {
        byte[] rom = File.ReadAllBytes(FontPath(ResolveFontMode(mode)));
        if (rom.Length is not (2048 or 4096)) throw new InvalidDataException("キャラクター ROM は 256 文字または 512 文字にしてください。");
        var glyphs = new ulong[rom.Length / 8];
        for (int i = 0; i < rom.Length; i++)
        {
            for (int x = 0; x < 8; x++)
            {
                if ((rom[i] >> (7 - x) & 1) != 0) glyphs[i / 8] |= 1UL << (i % 8 * 8 + x);
            }
        }

        return glyphs;
    }

    /// <summary>
    /// 範囲の切り出し、リサイズ、色の補正、オフセットを反映したキャンバス画像を作成します。
    /// </summary>
    public Bitmap PrepareBitmap(Bitmap source, ConversionOptions options)
    {
        Rectangle region = options.CropRegion ?? new Rectangle(Point.Empty, source.Size);
        float[] pixels;
        using (Bitmap crop = ImageProcessing.CropSelection(source, region, options.CropAngleDegrees, options.ResizeFilter))
        {
            pixels = ReadPixels(crop);
        }

        // The fitted side keeps the aspect ratio of the cut region.
        (int width, int height) = options.ResizeMode switch
        {
            ResizeMode.Stretch => (options.ScreenWidth * 8, options.ScreenHeight * 8),
            ResizeMode.FitWidth => (options.ScreenWidth * 8, Math.Max(1, (int)Math.Round((double)region.Height * options.ScreenWidth * 8 / region.Width))),
            ResizeMode.FitHeight => (Math.Max(1, (int)Math.Round((double)region.Width * options.ScreenHeight * 8 / region.Height)), options.ScreenHeight * 8),
            _ => (region.Width, region.Height)
        };
        pixels = Resize(pixels, region.Width, region.Height, width, height, options.ResizeFilter);
        Adjust(pixels, options);
        // The offset moves the picture on a black canvas of the same size.
        var canvas = new float[pixels.Length];
        for (int y = Math.Max(0, options.OffsetY); y < Math.Min(height, height + options.OffsetY); y++)
        {
            for (int x = Math.Max(0, options.OffsetX); x < Math.Min(width, width + options.OffsetX); x++)
            {
                Array.Copy(pixels, ((y - options.OffsetY) * width + x - options.OffsetX) * 3, canvas, (y * width + x) * 3, 3);
            }
        }

        return ToBitmap(canvas, width, height);
    }

    /// <summary>
    /// Resamples rows, then columns, each output pixel summing the taps that Weights gives.
    /// </summary>
    private static float[] Resize(float[] pixels, int width, int height, int newWidth, int newHeight, ResizeFilter filter)
    {
        var columns = Weights(width, newWidth, filter);
        var wide = new float[newWidth * height * 3];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < newWidth; x++)
            {
                foreach (var (index, weight) in columns[x])
                {
                    for (int c = 0; c < 3; c++) wide[(y * newWidth + x) * 3 + c] += weight * pixels[(y * width + index) * 3 + c];
                }
            }
        }

        var rows = Weights(height, newHeight, filter);
        var result = new float[newWidth * newHeight * 3];
        for (int y = 0; y < newHeight; y++)
        {
            foreach (var (index, weight) in rows[y])
            {
                for (int i = 0; i < newWidth * 3; i++) result[y * newWidth * 3 + i] += weight * wide[index * newWidth * 3 + i];
            }
        }

        // Cubic and Lanczos kernels overshoot at edges.
        for (int i = 0; i < result.Length; i++) result[i] = Math.Clamp(result[i], 0, 255);
        return result;
    }

    /// <summary>
    /// The source pixels and normalised weights of each output pixel along one axis. Nearest takes
    /// the pixel under the output pixel's centre, Area the overlap of the two pixel spans; the other
    /// kernels are widened by the scale when shrinking, and edge pixels repeat.
    /// </summary>
    private static (int Index, float Weight)[][] Weights(int size, int newSize, ResizeFilter filter)
    {
        double scale = (double)size / newSize, widen = Math.Max(1, scale);
        var result = new (int Index, float Weight)[newSize][];
        for (int o = 0; o < newSize; o++)
        {
            var taps = new List<(int Index, float Weight)>();
            if (filter == ResizeFilter.Nearest)
            {
                taps.Add((Math.Min(size - 1, (int)((o + .5) * scale)), 1));
            }
            else if (filter == ResizeFilter.Area)
            {
                double low = o * scale, high = low + scale;
                for (int i = (int)low; i < high && i < size; i++) taps.Add((i, (float)(Math.Min(high, i + 1) - Math.Max(low, i))));
            }
            else
            {
                double center = (o + .5) * scale - .5, radius = (filter switch { ResizeFilter.Bilinear => 1, ResizeFilter.Lanczos => 3, _ => 2 }) * widen;
                for (int i = (int)Math.Ceiling(center - radius); i <= center + radius; i++)
                {
                    taps.Add((Math.Clamp(i, 0, size - 1), (float)Kernel(filter, Math.Abs(i - center) / widen)));
                }
            }

            float sum = taps.Sum(tap => tap.Weight);
            result[o] = taps.Select(tap => (tap.Index, tap.Weight / sum)).ToArray();
        }

        return result;
    }

    /// <summary>
    /// Bilinear is the triangle, Lanczos the three-lobed windowed sinc, and the two cubics are Keys'
    /// kernel with a = -0.75 (Bicubic) and a = -0.5 (CatmullRom).
    /// </summary>
    private static double Kernel(ResizeFilter filter, double x)
    {
        if (filter == ResizeFilter.Bilinear) return Math.Max(0, 1 - x);
        if (filter == ResizeFilter.Lanczos) return x < 1e-9 ? 1 : x < 3 ? 3 * Math.Sin(Math.PI * x) * Math.Sin(Math.PI * x / 3) / (Math.PI * Math.PI * x * x) : 0;
        double a = filter == ResizeFilter.CatmullRom ? -.5 : -.75;
        return x < 1 ? ((a + 2) * x - (a + 3)) * x * x + 1 : x < 2 ? ((a * x - 5 * a) * x + 8 * a) * x - 4 * a : 0;
    }

    private static void Adjust(float[] pixels, ConversionOptions options)
    {
        // Saturation moves each channel away from or towards the pixel's luminance.
        if (options.SaturationPercent != 100)
        {
            for (int i = 0; i < pixels.Length; i += 3)
            {
                float luminance = Luminance(pixels, i);
                for (int c = 0; c < 3; c++) pixels[i + c] = Math.Clamp(luminance + (pixels[i + c] - luminance) * options.SaturationPercent / 100f, 0, 255);
            }
        }

        // A measured correction is blended in by the strength, after the midtone curve, which takes
        // mid grey to the midtone percentage: 50 keeps it, 25 darkens it to a quarter.
        double strength = options.LevelsStrengthPercent / 100.0;
        double gamma = Math.Log(options.LevelsMidtonePercent / 100.0) / Math.Log(.5);
        float Levels(float value, float corrected) => (float)(value + strength * (255 * Math.Pow(Math.Clamp(corrected, 0, 255) / 255.0, gamma) - value));

        if (options.AutoAdjust)
        {
            int[] thresholds = [options.RedThreshold, options.GreenThreshold, options.BlueThreshold];
            for (int c = 0; c < 3; c++)
            {
                // The channel's quantiles are moved onto the tone boundaries that matching uses, so
                // its pixels spread evenly over dark and lit, or over dark, mesh and lit.
                int t = thresholds[c];
                int[] histogram = Histogram(pixels, c);
                double[] from = options.Method.Kind == ConversionKind.Mesh
                    ? [Quantile(histogram, .01), Quantile(histogram, 1 / 3.0), Quantile(histogram, 2 / 3.0), Quantile(histogram, .99)]
                    : [Quantile(histogram, .01), Quantile(histogram, .5), Quantile(histogram, .99)];
                double[] to = options.Method.Kind == ConversionKind.Mesh ? [0, t / 2.0, (t + 255) / 2.0, 255] : [0, t, 255];
                for (int i = c; i < pixels.Length; i += 3) pixels[i] = Levels(pixels[i], Piecewise(pixels[i], from, to));
            }

            return;
        }

        if (options.PaleCorrection)
        {
            // A pale picture is taken as the true one mixed with white, I = J t + 255 (1 - t); its
            // darkest level gives t, per channel or from the luminance, and J is recovered. The
            // luminance form subtracts the same amount from all three channels, so the hue stays;
            // its level is measured once, before any channel changes.
            double paleStrength = options.PaleStrengthPercent / 100.0;
            int[]? luminance = options.PaleMode == PaleCorrectionMode.Luminance ? Histogram(pixels, 3) : null;
            for (int c = 0; c < 3; c++)
            {
                double t = Math.Max(1 / 255.0, 1 - paleStrength * Quantile(luminance ?? Histogram(pixels, c), .005) / 255);
                for (int i = c; i < pixels.Length; i += 3) pixels[i] = Math.Clamp((float)(255 - (255 - pixels[i]) / t), 0, 255);
            }
        }

        if (options.AutoLevels)
        {
            // Each channel is stretched from the wider of its own range and the luminance range, so
            // the picture fills 0 to 255 without a channel being pushed past the others.
            int[] luminance = Histogram(pixels, 3);
            float low = Quantile(luminance, .005), high = Quantile(luminance, .995);
            for (int c = 0; c < 3; c++)
            {
                int[] histogram = Histogram(pixels, c);
                double[] from = [Math.Min(low, Quantile(histogram, .005)), Math.Max(high, Quantile(histogram, .995))];
                for (int i = c; i < pixels.Length; i += 3) pixels[i] = Levels(pixels[i], Piecewise(pixels[i], from, [0, 255]));
            }
        }
    }

    private static float Luminance(float[] pixels, int i) => .299f * pixels[i] + .587f * pixels[i + 1] + .114f * pixels[i + 2];

    /// <summary>
    /// The pixel count of each level 0 to 255 of a channel; channel 3 is the luminance.
    /// </summary>
    private static int[] Histogram(float[] pixels, int channel)
    {
        var histogram = new int[256];
        for (int i = 0; i < pixels.Length; i += 3) histogram[(int)Math.Clamp(channel == 3 ? Luminance(pixels, i) : pixels[i + channel], 0, 255)]++;
        return histogram;
    }

    /// <summary>
    /// The level below which the fraction of the pixels lies.
    /// </summary>
    private static float Quantile(int[] histogram, double fraction)
    {
        long target = (long)(fraction * histogram.Sum()), sum = 0;
        for (int level = 0; level < 256; level++)
        {
            if ((sum += histogram[level]) > target) return level;
        }

        return 255;
    }

    /// <summary>
    /// Maps a value through the line segments between the points (from[i], to[i]).
    /// </summary>
    private static float Piecewise(float value, double[] from, double[] to)
    {
        int i = 1;
        while (i < from.Length - 1 && value > from[i]) i++;
        return (float)(from[i] > from[i - 1] ? to[i - 1] + (value - from[i - 1]) * (to[i] - to[i - 1]) / (from[i] - from[i - 1]) : to[i]);
    }

    /// <summary>
    /// キャンバス画像の 8x8 ドットごとに、文字と前景色・背景色 (MZ-700 の色コード 0～7) を選びます。
    /// </summary>
    public Mz700Screen ConvertPreparedBitmap(Bitmap prepared, ConversionOptions options)
    {
        ulong[] font = LoadFont(options.FontMode);
        float[] pixels = ReadPixels(prepared);
        var screen = new Mz700Screen(prepared.Width / 8, prepared.Height / 8);
        int[] thresholds = [options.RedThreshold, options.GreenThreshold, options.BlueThreshold];
        int common = options.CommonBackgroundColor;
        int[] glyphs = Enumerable.Range(0, font.Length).ToArray();
        int[] quadrantGlyphs = glyphs.Where(g => Quadrants.All(mask => (font[g] & mask) is 0 || (font[g] & mask) == mask)).ToArray();
        int blank = Array.IndexOf(font, 0UL);
        int checker = Array.FindIndex(font, g => g is 0xAA55AA55AA55AA55UL or 0x55AA55AA55AA55AAUL);

        // A channel is lit above its threshold.
        int Code(float[] rgb, int i)
        {
            int code = 0;
            for (int c = 0; c < 3; c++)
            {
                if (rgb[i + c] > thresholds[c]) code |= ChannelBits[c];
            }

            return code;
        }

        // The glyph and colour pair with the most pixels right. Per glyph the foreground is the
        // colour most often under its lit pixels and the background under its dark ones, except
        // that the common background colour may be the foreground only as the background too.
        (int Char, int Fore, int Back) Match(ulong[] masks, int[] candidates)
        {
            (int Char, int Fore, int Back) best = default;
            int bestHits = -1;
            foreach (int g in candidates)
            {
                int fore = 0, back = 0, foreHits = -1, backHits = -1;
                for (int k = 0; k < 8; k++)
                {
                    int lit = Count(font[g] & masks[k]), dark = Count(~font[g] & masks[k]);
                    if (k != common && lit > foreHits) (fore, foreHits) = (k, lit);
                    if (dark > backHits) (back, backHits) = (k, dark);
                }

                if (common is >= 0 and < 8 && Count(masks[common]) > foreHits + backHits) (fore, back, foreHits, backHits) = (common, common, Count(masks[common]), 0);
                if (foreHits + backHits > bestHits) (best, bestHits) = ((g, fore, back), foreHits + backHits);
            }

            return best;
        }

        (int Char, int Fore, int Back) PatternMatch(float[] cell)
        {
            var masks = new ulong[8];
            for (int p = 0; p < 64; p++) masks[Code(cell, p * 3)] |= 1UL << p;
            return Match(masks, glyphs);
        }

        (int Char, int Fore, int Back) SemiGraphic(float[] cell)
        {
            var masks = new ulong[8];
            foreach (ulong quadrant in Quadrants)
            {
                masks[Code(Mean(cell, quadrant), 0)] |= quadrant;
            }

            return Match(masks, quadrantGlyphs);
        }

        (int Char, int Fore, int Back) Mesh(float[] cell)
        {
            if (checker < 0) throw new InvalidDataException("キャラクター ROM に市松模様の文字がありません。");
            // Each channel of the cell's mean is dark up to half its threshold, lit above halfway
            // from the threshold to 255, and a 50 % checkerboard mix in between.
            float[] mean = Mean(cell, ulong.MaxValue);
            int full = 0, half = 0;
            for (int c = 0; c < 3; c++)
            {
                if (mean[c] > (thresholds[c] + 255) / 2f) full |= ChannelBits[c];
                else if (mean[c] > thresholds[c] / 2f) half |= ChannelBits[c];
            }

            // Swapping the colours of a checkerboard only shifts its phase, so the common colour
            // can always be the background.
            return half == 0 ? (blank, full, full) : (full | half) == common ? (checker, full, full | half) : (checker, full | half, full);
        }

        for (int row = 0; row < screen.Height; row++)
        {
            for (int column = 0; column < screen.Width; column++)
            {
                var cell = new float[64 * 3];
                for (int y = 0; y < 8; y++)
                {
                    Array.Copy(pixels, ((row * 8 + y) * prepared.Width + column * 8) * 3, cell, y * 24, 24);
                }

                var (glyph, fore, back) = options.Method.Kind switch
                {
                    ConversionKind.PatternMatch => PatternMatch(cell),
                    ConversionKind.SemiGraphic => SemiGraphic(cell),
                    ConversionKind.Mesh => Mesh(cell),
                    _ => Closer(cell, font, PatternMatch(cell), Mesh(cell))
                };
                screen.Chars[column, row] = glyph;
                screen.Foregrounds[column, row] = fore;
                screen.Backgrounds[column, row] = back;
            }
        }

        return screen;
    }

    /// <summary>
    /// PatternMatchMesh keeps whichever result comes closer to the cell by one measure: the sum of
    /// squared RGB differences between the cell and the rendered glyph, both averaged over 2x2
    /// pixel blocks, so that a checkerboard counts as the mix that it shows and shapes still count.
    /// On a tie the pattern match is kept.
    /// </summary>
    private static (int Char, int Fore, int Back) Closer(float[] cell, ulong[] font, (int Char, int Fore, int Back) pattern, (int Char, int Fore, int Back) mesh)
    {
        double Distance((int Char, int Fore, int Back) match)
        {
            double sum = 0;
            for (int block = 0; block < 16; block++)
            {
                int p = block / 4 * 16 + block % 4 * 2;
                for (int c = 0; c < 3; c++)
                {
                    double difference = 0;
                    foreach (int q in new[] { p, p + 1, p + 8, p + 9 })
                    {
                        difference += cell[q * 3 + c] - Channel((font[match.Char] >> q & 1) != 0 ? match.Fore : match.Back, c);
                    }

                    sum += difference * difference;
                }
            }

            return sum;
        }

        return Distance(mesh) < Distance(pattern) ? mesh : pattern;
    }

    /// <summary>
    /// The mean RGB of the pixels of the cell that the mask holds.
    /// </summary>
    private static float[] Mean(float[] cell, ulong mask)
    {
        var mean = new float[3];
        float share = 1f / Count(mask);
        for (int p = 0; p < 64; p++)
        {
            if ((mask >> p & 1) == 0) continue;
            for (int c = 0; c < 3; c++) mean[c] += cell[p * 3 + c] * share;
        }

        return mean;
    }

    private static float Channel(int code, int channel) => (code & ChannelBits[channel]) != 0 ? 255 : 0;

    private static int Count(ulong bits)
    {
        bits -= bits >> 1 & 0x5555555555555555UL;
        bits = (bits & 0x3333333333333333UL) + (bits >> 2 & 0x3333333333333333UL);
        return (int)(((bits + (bits >> 4)) & 0x0F0F0F0F0F0F0F0FUL) * 0x0101010101010101UL >> 56);
    }

    /// <summary>
    /// 変換結果を 1 セル 8x8 ドットの画像として描画します。
    /// </summary>
    public Bitmap Render(Mz700Screen screen, FontMode fontMode)
    {
        ulong[] font = LoadFont(fontMode);
        int width = screen.Width * 8;
        var pixels = new float[width * screen.Height * 8 * 3];
        for (int row = 0; row < screen.Height; row++)
        {
            for (int column = 0; column < screen.Width; column++)
            {
                for (int p = 0; p < 64; p++)
                {
                    int code = (font[screen.Chars[column, row]] >> p & 1) != 0 ? screen.Foregrounds[column, row] : screen.Backgrounds[column, row];
                    for (int c = 0; c < 3; c++) pixels[((row * 8 + p / 8) * width + column * 8 + p % 8) * 3 + c] = Channel(code, c);
                }
            }
        }

        return ToBitmap(pixels, width, screen.Height * 8);
    }

    /// <summary>
    /// RGB floats, three per pixel, row by row.
    /// </summary>
    private static float[] ReadPixels(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var row = new byte[bitmap.Width * 3];
            var pixels = new float[row.Length * bitmap.Height];
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                // Memory holds blue, green, red.
                for (int i = 0; i < row.Length; i++) pixels[y * row.Length + i] = row[i / 3 * 3 + 2 - i % 3];
            }

            return pixels;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static Bitmap ToBitmap(float[] pixels, int width, int height)
    {
        var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        var row = new byte[width * 3];
        for (int y = 0; y < height; y++)
        {
            for (int i = 0; i < row.Length; i++) row[i / 3 * 3 + 2 - i % 3] = (byte)Math.Round(Math.Clamp(pixels[y * row.Length + i], 0, 255));
            Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
        }

        bitmap.UnlockBits(data);
        return bitmap;
    }
}

/*
 * Unit tests for Mz700Converter and ConversionSession, run on small drawn bitmaps. They cover each
 * method's cells on a known picture and the common background colour. They also check when the
 * session reuses its prepared bitmap and which options change preparation. The rest cover cropping
 * with fit and offset, the resize filters, the crop angle range and the European font fallback.
 */
using MZ700GraphicConverterCs;
using Xunit;

public class ConverterTests
{
    private static readonly Mz700Converter Converter = new(AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>Two cells: red on the left half and blue on the right, then flat mid grey.</summary>
    private static Bitmap Picture()
    {
        // 16x8 is two 8x8 character cells, matching the 2x1 screen that Options sets by default.
        Bitmap picture = new(16, 8);
        using Graphics graphics = Graphics.FromImage(picture);
        graphics.FillRectangle(Brushes.Red, 0, 0, 4, 8);
        graphics.FillRectangle(Brushes.Blue, 4, 0, 4, 8);
        using SolidBrush grey = new(Color.FromArgb(128, 128, 128));
        graphics.FillRectangle(grey, 8, 0, 8, 8);
        return picture;
    }

    /// <summary>A washed-out gradient, 32x16, in which every correction has something to do.</summary>
    private static Bitmap Gradient()
    {
        Bitmap picture = new(32, 16);
        for (int y = 0; y < 16; y++)
        {
            // Red runs 90 to 214 across, green 80 to 200 down and blue 200 to 107 across, all
            // inside a byte.
            for (int x = 0; x < 32; x++) picture.SetPixel(x, y, Color.FromArgb(90 + x * 4, 80 + y * 8, 200 - x * 3));
        }

        return picture;
    }

    private static ConversionOptions Options(string method, int width = 2, int height = 1) =>
        new() { Method = ConversionMethod.Parse(method), ScreenWidth = width, ScreenHeight = height, ResizeFilter = ResizeFilter.Nearest };

    private static string Pixels(Bitmap bitmap) =>
        string.Join(",", Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width).ToArgb()));

    [Theory]
    [InlineData("pm")]
    [InlineData("semi")]
    [InlineData("mesh")]
    [InlineData("pmm")]
    public void EachMethodConvertsTheKnownCells(string method)
    {
        using Bitmap picture = Picture();
        using ConversionSession session = new(Converter);
        Mz700Screen screen = session.Convert(picture, Options(method));
        using Bitmap rendered = Converter.Render(screen, FontMode.Japanese);
        if (method == "mesh")
        {
            // The mean of red and blue is a half tone of both: a magenta and black checkerboard.
            Assert.Equal((18, 3, 0), (screen.Chars[0, 0], screen.Foregrounds[0, 0], screen.Backgrounds[0, 0]));
        }
        else
        {
            // Pixel 1,3 lies in the red left half of the first cell, and 6,5 in its blue right
            // half.
            Assert.Equal(Color.Red.ToArgb(), rendered.GetPixel(1, 3).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), rendered.GetPixel(6, 5).ToArgb());
        }

        // Mid grey is lit for the two-tone methods, and a white and black mix for the mesh ones.
        if (method is "mesh" or "pmm") Assert.Equal((18, 7, 0), (screen.Chars[1, 0], screen.Foregrounds[1, 0], screen.Backgrounds[1, 0]));
        else Assert.Equal(new[] { Color.White.ToArgb() }, Enumerable.Range(8, 8).Select(x => rendered.GetPixel(x, x - 8).ToArgb()).Distinct());
    }

    [Fact]
    public void CommonBackgroundColorGoesBehind()
    {
        using Bitmap picture = Picture();
        using ConversionSession session = new(Converter);
        ConversionOptions options = Options("pm");
        options.CommonBackgroundColor = 2;
        Mz700Screen screen = session.Convert(picture, options);
        // Choosing colour 2 as the common background puts 2 in the first cell's background, with 1
        // in front.
        Assert.Equal((2, 1), (screen.Backgrounds[0, 0], screen.Foregrounds[0, 0]));
        options.Method = ConversionMethod.Parse("mesh");
        options.CommonBackgroundColor = 7;
        screen = session.Convert(picture, options);
        // The grey cell's mix, seen above with foreground 7 and background 0, is stored swapped so
        // that 7 lies behind.
        Assert.Equal((0, 7), (screen.Foregrounds[1, 0], screen.Backgrounds[1, 0]));
    }

    [Fact]
    public void SessionRebuildsThePreparedImageOnlyForItsKey()
    {
        using Bitmap picture = Gradient();
        using ConversionSession session = new(Converter);
        ConversionOptions options = Options("pm", 4, 2);
        session.Convert(picture, options);
        Bitmap? prepared = session.PreparedBitmap;
        options.RedThreshold = 60;
        options.CommonBackgroundColor = 3;
        options.PaleStrengthPercent = 20;
        session.Convert(picture, options);
        // While AutoAdjust is off, thresholds, common background and pale strength leave the
        // cached prepared bitmap in place.
        Assert.Same(prepared, session.PreparedBitmap);
        options.AutoAdjust = true;
        session.Convert(picture, options);
        // The left argument is read before the assignment, so the old and new bitmaps are compared
        // and the new one is kept for the next check.
        Assert.NotSame(prepared, prepared = session.PreparedBitmap);
        options.RedThreshold = 200;
        session.Convert(picture, options);
        // With AutoAdjust on, a threshold change does rebuild the preparation.
        Assert.NotSame(prepared, session.PreparedBitmap);
    }

    /// <summary>
    /// What ConversionSession's PreparationKey zeroes leaves the prepared image alone, and what it
    /// holds changes it.
    /// </summary>
    [Fact]
    public void PreparationDependsOnWhatTheKeyHolds()
    {
        using Bitmap picture = Gradient();
        // Each row sets up a base, applies a change and says whether the prepared pixels must
        // differ. Strengths and thresholds count only while the feature that uses them is on.
        var cases = new (Action<ConversionOptions> Base, Action<ConversionOptions> Change, bool Changes)[]
        {
            (_ => { }, o => o.GreenThreshold = 60, false),
            (o => o.AutoAdjust = true, o => o.GreenThreshold = 60, true),
            (o => o.AutoAdjust = true, o => o.Method = ConversionMethod.Parse("mesh"), true),
            (_ => { }, o => o.Method = ConversionMethod.Parse("mesh"), false),
            (o => o.AutoAdjust = true, o => { o.AutoLevels = true; o.PaleCorrection = true; }, false),
            (o => o.AutoAdjust = true, o => o.LevelsMidtonePercent = 30, true),
            (_ => { }, o => { o.LevelsStrengthPercent = 40; o.PaleStrengthPercent = 40; }, false),
            (o => o.AutoLevels = true, o => o.LevelsStrengthPercent = 40, true),
            (o => o.AutoLevels = true, o => o.LevelsMidtonePercent = 70, true),
            (o => o.PaleCorrection = true, o => o.PaleStrengthPercent = 40, true),
            (o => o.PaleCorrection = true, o => o.PaleMode = PaleCorrectionMode.Luminance, true),
            (_ => { }, o => o.SaturationPercent = 0, true),
        };
        foreach (var (setBase, change, changes) in cases)
        {
            ConversionOptions options = Options("pm", 4, 2);
            setBase(options);
            using Bitmap before = Converter.PrepareBitmap(picture, options);
            change(options);
            using Bitmap after = Converter.PrepareBitmap(picture, options);
            // PrepareBitmap is called directly, so the session's caching plays no part in the
            // comparison.
            Assert.Equal(changes, Pixels(before) != Pixels(after));
        }
    }

    [Fact]
    public void PreparationCutsFitsAndOffsets()
    {
        using Bitmap picture = Gradient();
        // A 2x9 screen fitted by width; the crop is the top right 16x8 of the 32x16 gradient.
        ConversionOptions options = Options("pm", 2, 9);
        options.ResizeMode = ResizeMode.FitWidth;
        options.CropRegion = new Rectangle(16, 0, 16, 8);
        options.OffsetX = 3;
        using Bitmap prepared = Converter.PrepareBitmap(picture, options);
        // 16 wide keeps the 2:1 cut; the three columns the offset uncovers are black.
        Assert.Equal(new Size(16, 8), prepared.Size);
        Assert.Equal(Color.Black.ToArgb(), prepared.GetPixel(2, 4).ToArgb());
        // Column 3 is the first shifted column and holds source pixel 16,4, the crop's left edge.
        Assert.Equal(picture.GetPixel(16, 4), prepared.GetPixel(3, 4));
    }

    [Fact]
    public void SixFiltersGiveSixResults()
    {
        using Bitmap picture = new(50, 30);
        // Black and white 3x3 blocks: the colour flips every third column and every third row,
        // since i / 150 is the row divided by 3.
        for (int i = 0; i < 1500; i++) picture.SetPixel(i % 50, i / 50, (i % 50 / 3 + i / 150) % 2 == 0 ? Color.White : Color.Black);
        var results = Enum.GetValues(typeof(ResizeFilter)).Cast<ResizeFilter>().Select(filter =>
        {
            ConversionOptions options = Options("pm", 3, 2);
            options.ResizeFilter = filter;
            using Bitmap prepared = Converter.PrepareBitmap(picture, options);
            return Pixels(prepared);
        });
        // Squeezing 50x30 into a 3x2 screen of 24x16 pixels is not a whole ratio, so each
        // ResizeFilter gives its own pixels.
        Assert.Equal(6, results.Distinct().Count());
    }

    [Fact]
    public void CropAngleMustLieFrom0To360()
    {
        using Bitmap picture = Picture();
        using ConversionSession session = new(Converter);
        Assert.Throws<ArgumentException>(() => session.Convert(picture, new ConversionOptions { CropAngleDegrees = 361 }));
        Assert.Throws<ArgumentException>(() => session.Convert(picture, new ConversionOptions { CropAngleDegrees = -1 }));
        // The accepted range is 0 to 360 inclusive.
        session.Convert(picture, new ConversionOptions { CropAngleDegrees = 360 });
    }

    [Fact]
    public void EuropeanFallsBackToJapaneseAndNoFontThrows()
    {
        using Bitmap picture = Picture();
        using ConversionSession session = new(Converter);
        ConversionOptions options = Options("pm");
        options.FontMode = FontMode.European;
        session.Convert(picture, options);
        // Convert writes the fallback back into the options it was given.
        Assert.Equal(FontMode.Japanese, options.FontMode);
        options.FontMode = FontMode.European;
        using ConversionSession noFont = new(new Mz700Converter(TestSupport.TempDirectory()));
        // A converter pointed at an empty folder has no ROM to fall back to and reports the
        // European one as missing.
        Assert.EndsWith("font-eu.rom", Assert.Throws<FileNotFoundException>(() => noFont.Convert(picture, options)).FileName);
    }
}

/*
 * Drives MainForm on the UI thread against a settings file in a fresh temporary folder, reaching
 * its private fields and handlers through TestSupport reflection. Each test opens a 64x32 picture,
 * red on the left and blue on the right. The tests then check results, crop, transforms, presets
 * or the restored window.
 */
using MZ700GraphicConverterCs;
using Xunit;

public class MainFormTests
{
    private readonly string directory = TestSupport.TempDirectory();
    private readonly WindowPlacementStore store;
    private readonly string picturePath;

    /// <summary>A 64x32 picture, red on the left half and blue on the right.</summary>
    public MainFormTests()
    {
        // xUnit builds a new instance for each test, so every test gets its own store; only the
        // reopening test shares one store across two forms.
        store = new WindowPlacementStore(Path.Combine(directory, "settings.json"));
        picturePath = Path.Combine(directory, "picture.png");
        using Bitmap picture = new(64, 32);
        using Graphics graphics = Graphics.FromImage(picture);
        graphics.Clear(Color.Blue);
        graphics.FillRectangle(Brushes.Red, 0, 0, 32, 32);
        picture.Save(picturePath);
    }

    private void WithForm(Action<MainForm> body) => TestSupport.OnUiThread(() =>
    {
        using MainForm form = new(store);
        form.Show();
        body(form);
        // Closing runs OnFormClosing, which writes placement, shown methods and layout to the
        // store.
        form.Close();
    });

    /// <summary>Opens the picture as a file dropped on a pane does.</summary>
    private void Open(MainForm form) =>
        TestSupport.Field<Action<string>>(TestSupport.Field<PreviewWorkspace>(form, "workspace"), "loadFile")(picturePath);

    private static ConversionOptions Options(MainForm form) => TestSupport.Field<ConversionOptions>(form, "options");

    private static Bitmap Result(MainForm form, ConversionKind kind) =>
        (Bitmap)TestSupport.Field<Dictionary<ConversionKind, PictureBox>>(form, "resultPictures")[kind].Image;

    [Fact]
    public void OpenedPictureGivesAResultForEachShownMethod()
    {
        WithForm(form =>
        {
            Open(form);
            foreach (ConversionKind kind in Enum.GetValues(typeof(ConversionKind)))
            {
                // 40x25 cells of 8x8 pixels give 320x200; x 10 lies in the red half and x 300 in
                // the blue.
                Assert.Equal(new Size(320, 200), Result(form, kind).Size);
                Assert.Equal(Color.Red.ToArgb(), Result(form, kind).GetPixel(10, 100).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), Result(form, kind).GetPixel(300, 100).ToArgb());
            }

            Assert.Equal(new Size(320, 200), TestSupport.Field<PictureBox>(form, "prepared").Image.Size);
            Assert.EndsWith("40x25 文字", TestSupport.Field<Label>(form, "status").Text);
            // A bad angle is said in the status line, not thrown.
            Options(form).CropAngleDegrees = 400;
            TestSupport.Field<ComboBox>(form, "method").SelectedIndex = 0;
            Assert.StartsWith("変換できません: 範囲角度", TestSupport.Field<Label>(form, "status").Text);
        });
    }

    [Fact]
    public void SelectionIsTheCropUsed()
    {
        WithForm(form =>
        {
            Open(form);
            SelectionPictureBox source = TestSupport.Field<SelectionPictureBox>(form, "source");
            RectangleF bounds = (RectangleF)TestSupport.Call(source, "ImageBounds")!;
            // A left drag from 5% to 40% of the shown image, which on 64 pixels runs from about 3
            // to 25, all inside the red half.
            foreach (var (handler, x) in new[] { ("OnMouseDown", .05f), ("OnMouseMove", .4f), ("OnMouseUp", .4f) })
            {
                TestSupport.Call(source, handler, new MouseEventArgs(MouseButtons.Left, 1, (int)(bounds.X + bounds.Width * x), (int)(bounds.Y + bounds.Height * x), 0));
            }

            Assert.NotNull(source.Selection);
            Assert.Equal(source.Selection, Options(form).CropRegion);
            // Only red lies in the crop.
            Assert.Equal(Color.Red.ToArgb(), Result(form, ConversionKind.PatternMatch).GetPixel(300, 190).ToArgb());
        });
    }

    [Fact]
    public void RotateRightRemapsTheCropAndTheCopiedParametersCarryIt()
    {
        WithForm(form =>
        {
            Open(form);
            Options(form).CropRegion = new Rectangle(0, 0, 16, 8);
            TestSupport.Find<Button>(form, "右回転").PerformClick();
            // A right turn makes the 64x32 picture 32x64; the crop's new x is 32 minus its bottom
            // edge 8.
            Assert.Equal(new Rectangle(24, 0, 8, 16), Options(form).CropRegion);
            Assert.Equal(new Size(32, 64), TestSupport.Field<SelectionPictureBox>(form, "source").Image.Size);
            TestSupport.Find<Button>(form, "パラメータをコピー").PerformClick();
            // The copied text gives the crop in the loaded picture's coordinates, followed by the
            // turn.
            Assert.EndsWith("-crop 0 0 16 8 -rotate right", TestSupport.Field<Label>(form, "status").Text);
        });
    }

    [Fact]
    public void PresetIsSavedAppliedAndDeleted()
    {
        WithForm(form =>
        {
            Open(form);
            TestSupport.Find<Button>(form, "左右反転").PerformClick();
            Options(form).SaturationPercent = 150;
            TestSupport.Field<TextBox>(form, "presetName").Text = "flipped";
            // Saved after one horizontal flip with saturation 150; applying it must undo the flip
            // and settings made afterwards.
            TestSupport.Find<Button>(form, "プリセット保存").PerformClick();
            TestSupport.Find<Button>(form, "上下反転").PerformClick();
            TestSupport.Field<ComboBox>(form, "method").SelectedIndex = 3;
            Options(form).SaturationPercent = 100;

            ComboBox presets = TestSupport.Field<ComboBox>(form, "presets");
            presets.SelectedIndex = 0;
            // Applying the preset restores its saturation and method, replacing the mesh chosen
            // after saving.
            Assert.Equal((150, ConversionKind.PatternMatchMesh), (Options(form).SaturationPercent, Options(form).Method.Kind));
            Assert.Equal(RotateFlipType.RotateNoneFlipX, Assert.Single(TestSupport.Field<List<RotateFlipType>>(form, "transforms")));
            // The loaded picture flipped once: blue on the left.
            Assert.Equal(Color.Blue.ToArgb(), TestSupport.Field<Bitmap>(form, "picture").GetPixel(0, 0).ToArgb());
            TestSupport.Find<Button>(form, "プリセット削除").PerformClick();
            Assert.Empty(presets.Items);
            Assert.Empty(store.LoadPresets());
        });
    }

    [Fact]
    public void FlipMirrorsTheAngleAndAPresetForAnotherSizeLeavesNoCrop()
    {
        WithForm(form =>
        {
            Open(form);
            SelectionPictureBox source = TestSupport.Field<SelectionPictureBox>(form, "source");
            Options(form).CropRegion = new Rectangle(0, 0, 16, 8);
            Options(form).CropAngleDegrees = 30;
            TestSupport.Find<Button>(form, "上下反転").PerformClick();
            // Both the options and the shown selection hold the mirrored angle.
            Assert.Equal((330, 330), (Options(form).CropAngleDegrees, source.SelectionAngle));
            TestSupport.Field<TextBox>(form, "presetName").Text = "cropped";
            TestSupport.Find<Button>(form, "プリセット保存").PerformClick();
            // A 21x13 picture at the same path no longer matches the preset's saved size.
            using (Bitmap smaller = new(21, 13)) smaller.Save(picturePath);
            Open(form);
            TestSupport.Field<ComboBox>(form, "presets").SelectedIndex = 0;
            Assert.Equal(RotateFlipType.RotateNoneFlipY, Assert.Single(TestSupport.Field<List<RotateFlipType>>(form, "transforms")));
            // The transforms still come back, but the crop, angle and selection are dropped.
            Assert.Equal((null, 0, null), (Options(form).CropRegion, Options(form).CropAngleDegrees, source.Selection));
        });
    }

    [Fact]
    public void ReopenedFormBringsBackBoundsMethodsAndLayout()
    {
        WithForm(form =>
        {
            form.Bounds = new Rectangle(40, 30, 600, 420);
            TestSupport.Find<CheckBox>(form, "Mesh").Checked = false;
            // Moves the results pane to the left of the source pane, which the second form must
            // find first in its restored layout.
            TestSupport.Field<PreviewWorkspace>(form, "workspace").MovePane(PreviewPane.Results, PreviewPane.Source, DockStyle.Left);
        });
        WithForm(form =>
        {
            Assert.Equal(new Rectangle(40, 30, 600, 420), form.Bounds);
            Assert.False(TestSupport.Find<CheckBox>(form, "Mesh").Checked);
            Assert.True(TestSupport.Find<CheckBox>(form, "SemiGraphic").Checked);
            Assert.Equal(PreviewPane.Results, TestSupport.Field<PreviewWorkspace>(form, "workspace").CaptureLayout().First!.First!.Pane);
        });
    }
}

/*
 * Tests check the converter's rule-bearing pieces through their public results: pane docking and
 * layout restore in the preview workspace, command-line text built from options, the limits that
 * make presets and layouts valid, the settings file's preset cap and recovery, window fitting, and
 * mouse editing of a selection. Tests that create controls run their body through
 * TestSupport.OnUiThread. The selection test calls the picture box's protected mouse handlers by
 * name through TestSupport.Call, so no real input is needed.
 */
using MZ700GraphicConverterCs;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Renders a layout tree as text: a leaf prints its pane, and a split prints both children in
    /// parentheses, joined by "|" for vertical and "-" for horizontal. For example, Source beside a
    /// horizontal split of Prepared over Results gives "(Source|(Prepared-Results))".
    /// </summary>
    private static string Describe(PreviewLayout node) =>
        node.Pane?.ToString() ?? $"({Describe(node.First!)}{(node.Split == Orientation.Vertical ? "|" : "-")}{Describe(node.Second!)})";

    [Fact]
    public void WorkspaceMovesResetsAndRestoresPanes()
    {
        TestSupport.OnUiThread(() =>
        {
            using PreviewWorkspace workspace = new(new Panel(), new Label(), new Panel(), new Label(), new Panel(), new Label(), _ => { });
            string Panes() => Describe(workspace.CaptureLayout());
            Assert.Equal("(Source|(Prepared-Results))", Panes());
            // Fill onto another pane swaps the two panes and keeps the tree's shape, as the next
            // assertion shows.
            workspace.MovePane(PreviewPane.Results, PreviewPane.Source, DockStyle.Fill);
            Assert.Equal("(Results|(Prepared-Source))", Panes());
            // Docking at Bottom takes Prepared out of its split, whose remaining pane, Source,
            // takes the split's place, and puts Results and Prepared in a new horizontal split.
            workspace.MovePane(PreviewPane.Prepared, PreviewPane.Results, DockStyle.Bottom);
            Assert.Equal("((Results-Prepared)|Source)", Panes());
            Assert.Throws<ArgumentException>(() => workspace.MovePane(PreviewPane.Source, PreviewPane.Results, DockStyle.None));
            // Captured after the rejected move, so the later restore to
            // "((Results-Prepared)|Source)" also shows that the throwing call left the layout
            // unchanged.
            PreviewLayout moved = workspace.CaptureLayout();
            workspace.ResetLayout();
            Assert.Equal("(Source|(Prepared-Results))", Panes());
            // A tree naming Source twice is refused with false, and the next assertion shows the
            // current layout survives the refusal.
            Assert.False(workspace.RestoreLayout(new PreviewLayout(Split: Orientation.Vertical, First: new(PreviewPane.Source), Second: new(PreviewPane.Source))));
            Assert.Equal("(Source|(Prepared-Results))", Panes());
            Assert.True(workspace.RestoreLayout(moved));
            Assert.Equal("((Results-Prepared)|Source)", Panes());
        });
    }

    [Fact]
    public void CliParametersMapTheCropBackAndListOnlySwitchedOnCorrections()
    {
        ConversionOptions options = new() { CropRegion = new Rectangle(10, 20, 30, 40), CropAngleDegrees = 30 };
        // A 640x480 picture turned right, then flipped: the crop and its angle on the 480x640
        // preview are undone to the input, where the command line crops before it transforms.
        Assert.Equal("-JP -c pmm -tr 127 -tg 127 -tb 127 -resize_mode 0 -resize_filter bicubic -screen_size 40 25 -saturation 100 -z 1 -crop 20 10 40 30 -crop_angle 330 -rotate right -flip horizontal",
            CliParameters.Format(options, [RotateFlipType.Rotate90FlipNone, RotateFlipType.RotateNoneFlipX], new Size(480, 640)));
        options.AutoLevels = true;
        // With no transforms or size, the crop is written as given; switching AutoLevels on
        // appends its strength and midtone after the crop.
        Assert.EndsWith("-crop 10 20 30 40 -crop_angle 30 -auto_levels -levels_strength 100 -levels_midtone 50", CliParameters.Format(options));
        options.AutoLevels = false;
        options.PaleCorrection = true;
        options.PaleMode = PaleCorrectionMode.Luminance;
        Assert.EndsWith("-crop 10 20 30 40 -crop_angle 30 -pale_correction -pale_strength 100 -pale_mode luminance", CliParameters.Format(options));
        // Format rejects a half turn, the same transform a preset may not hold.
        Assert.Throws<ArgumentException>(() => CliParameters.Format(options, [RotateFlipType.Rotate180FlipNone]));
    }

    [Fact]
    public void PresetAndLayoutValidityEdges()
    {
        static ParameterPreset Preset(Action<ConversionOptions> set, string name = "a", RotateFlipType transform = RotateFlipType.RotateNoneFlipY)
        {
            ConversionOptions options = new();
            set(options);
            return new(name, options, [transform]);
        }

        // Upper edges that are still accepted: an 80-character name, midtone 99, angle 360 and a
        // 1x1 crop.
        Assert.True(Preset(o => { o.LevelsMidtonePercent = 99; o.CropAngleDegrees = 360; o.CropRegion = new Rectangle(0, 0, 1, 1); }, new string('n', 80)).IsValid);
        // One character more, a blank name, a half turn, midtone 100, a zero-width crop or an
        // undefined filter value each make the preset invalid.
        Assert.False(Preset(_ => { }, new string('n', 81)).IsValid);
        Assert.False(Preset(_ => { }, " ").IsValid);
        Assert.False(Preset(_ => { }, "a", RotateFlipType.Rotate180FlipNone).IsValid);
        Assert.False(Preset(o => o.LevelsMidtonePercent = 100).IsValid);
        Assert.False(Preset(o => o.CropRegion = new Rectangle(0, 0, 0, 5)).IsValid);
        Assert.False(Preset(o => o.ResizeFilter = (ResizeFilter)9).IsValid);

        static PreviewLayout Split(PreviewLayout? first, PreviewLayout? second, double fraction = .5) =>
            new(Split: Orientation.Horizontal, First: first, Second: second, Fraction: fraction);
        PreviewLayout source = new(PreviewPane.Source), prepared = new(PreviewPane.Prepared), results = new(PreviewPane.Results);
        // A fraction of 1 is allowed but NaN is not; a valid tree holds each of the three panes
        // exactly once and has no null children.
        Assert.True(Split(source, Split(prepared, results), 1).IsValid);
        Assert.False(Split(source, Split(prepared, results), double.NaN).IsValid);
        Assert.False(Split(source, prepared).IsValid);
        Assert.False(Split(source, Split(prepared, null)).IsValid);
        Assert.False(Split(source, Split(prepared, source)).IsValid);
        // A leaf that also carries a split orientation makes the whole tree invalid.
        Assert.False(Split(source with { Split = Orientation.Vertical }, Split(prepared, results)).IsValid);
    }

    [Fact]
    public void StoreKeepsTenPresetsAndFallsBackOnAnUnreadableFile()
    {
        string path = Path.Combine(TestSupport.TempDirectory(), "settings.json");
        WindowPlacementStore store = new(path);
        static ParameterPreset Preset(string name, int saturation = 100) => new(name, new ConversionOptions { SaturationPercent = saturation }, []);
        for (int i = 0; i < WindowPlacementStore.MaximumPresets; i++) Assert.True(store.SavePreset(Preset("p" + i)));
        // An eleventh new name is refused once MaximumPresets names are stored.
        Assert.False(store.SavePreset(Preset("p10")));
        // "P3" replaces "p3" although the case differs: the count stays at 10 and the stored entry
        // has saturation 50.
        Assert.True(store.SavePreset(Preset("P3", 50)));
        Assert.Equal(10, store.LoadPresets().Length);
        Assert.Equal(50, store.LoadPresets().Single(p => p.Name == "P3").Options.SaturationPercent);
        // Once the file is corrupt, every loader returns null or an empty array instead of
        // throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Null(store.Load());
        Assert.Empty(store.LoadPresets());
        Assert.Null(store.LoadVisibleMethods());
        Assert.Null(store.LoadPreviewLayout());
    }

    [Fact]
    public void FitToScreensBringsAWindowBack()
    {
        Rectangle[] screens = [new(0, 0, 1000, 800), new(1000, 0, 800, 600)];
        // Off every screen: the first one, and the window moved inside it.
        Assert.Equal(new Rectangle(0, 500, 400, 300), WindowPlacementStore.FitToScreens(new WindowPlacement(-5000, 900, 400, 300, false), screens));
        // Mostly on the second and larger than it: shrunk to it.
        Assert.Equal(new Rectangle(1000, 0, 800, 600), WindowPlacementStore.FitToScreens(new WindowPlacement(1500, 100, 900, 700, false), screens));
    }

    [Fact]
    public void SelectionBoxDragsMovesAndRotates()
    {
        TestSupport.OnUiThread(() =>
        {
            using Form form = new() { ClientSize = new Size(200, 200) };
            using Bitmap image = new(100, 100);
            SelectionPictureBox box = new() { Dock = DockStyle.Fill, Image = image };
            form.Controls.Add(box);
            form.Show();
            int changes = 0, turns = 0;
            box.SelectionChanged += (_, _) => changes++;
            box.SelectionAngleChanged += (_, _) => turns++;
            // The image fills the client at twice its size.
            void Drag(Point from, Point to)
            {
                foreach (var (handler, point) in new[] { ("OnMouseDown", from), ("OnMouseMove", to), ("OnMouseUp", to) })
                {
                    TestSupport.Call(box, handler, new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0));
                }
            }

            // Client (20, 40) to (59, 99) maps to image (10, 20) to about (29.5, 49.5), giving a
            // 20x30 selection.
            Drag(new Point(20, 40), new Point(59, 99));
            Assert.Equal(new Rectangle(10, 20, 20, 30), box.Selection);
            // Starting inside the selection moves it: 20 client pixels on each axis are 10 image
            // pixels, and the size is kept.
            Drag(new Point(40, 60), new Point(60, 80));
            Assert.Equal(new Rectangle(20, 30, 20, 30), box.Selection);
            // The handle sits above the centre (60, 90); dragging it to the right turns a quarter.
            Drag(Point.Round((PointF)TestSupport.Call(box, "RotationHandle")!), new Point(160, 90));
            Assert.Equal((90, new Rectangle(20, 30, 20, 30)), (box.SelectionAngle, box.Selection));
            // All three drags raise SelectionChanged, and only the drag on the rotation handle
            // raises SelectionAngleChanged.
            Assert.Equal((3, 1), (changes, turns));
        });
    }
}

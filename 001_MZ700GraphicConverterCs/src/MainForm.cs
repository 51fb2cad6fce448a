/*
 * Builds the converter's window: a toolbar of picture transforms and method check boxes, a preset
 * row, a preview workspace of source, prepared canvas and result panes, and a property grid bound
 * to the current ConversionOptions. Opening, turning or flipping the picture, applying a preset,
 * dragging the selection or editing the grid all end in ConvertAll. ConvertAll renders every
 * checked method through one ConversionSession and then shows the prepared canvas. The loaded
 * bitmap is kept untouched while a transformed clone is shown, so presets can replay their
 * transforms from it. Window bounds, visible methods and pane layout are restored on load and
 * saved on closing.
 */
namespace MZ700GraphicConverterCs;

/// <summary>
/// Window front end. Every change of the picture or the options converts again for each shown
/// method; the character ROMs are read from the program's own folder.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly WindowPlacementStore store;
    private readonly Mz700Converter converter = new(AppDomain.CurrentDomain.BaseDirectory);
    private readonly ConversionSession session;
    private readonly SelectionPictureBox source = new();
    private readonly PictureBox prepared = new() { SizeMode = PictureBoxSizeMode.Zoom };
    private readonly FlowLayoutPanel results = new() { AutoScroll = true };
    /// <summary>
    /// Both dictionaries are filled together in the constructor loop with every ConversionKind, so
    /// ConvertAll can index shown by any key it finds in resultPictures.
    /// </summary>
    private readonly Dictionary<ConversionKind, PictureBox> resultPictures = [];
    private readonly Dictionary<ConversionKind, CheckBox> shown = [];
    private readonly PreviewWorkspace workspace;
    private readonly PropertyGrid grid = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The codes stand in ConversionKind order, so the selected index is the kind.
    /// </summary>
    private readonly ComboBox method = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly ComboBox presets = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly TextBox presetName = new() { Width = 160 };
    private readonly Label status = new() { Text = "", Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Every turn or flip since the picture was opened, in order; copied into saved presets and the
    /// command-line text, and replayed on the loaded picture by ApplyPreset.
    /// </summary>
    private readonly List<RotateFlipType> transforms = [];
    /// <summary>
    /// ApplyPreset replaces this object as a whole and must then hand the new one to the grid, or
    /// grid edits would change a discarded instance.
    /// </summary>
    private ConversionOptions options = new();
    /// <summary>
    /// The picture as it was loaded, and the shown copy that the transforms have been applied to.
    /// </summary>
    private Bitmap? original, picture;

    public MainForm(WindowPlacementStore store)
    {
        this.store = store;
        session = new ConversionSession(converter);
        Text = "MZ-700用画像変換 (C#)";
        ClientSize = new Size(1280, 760);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Open is handed to the workspace as its file-loading callback, so a file dropped on a
        // pane takes the same path as the open button.
        workspace = new PreviewWorkspace(source, new Label { Text = "元画像" }, prepared, new Label { Text = "キャンバス画像" },
            results, new Label { Text = "変換結果" }, Open) { Dock = DockStyle.Fill };
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));

        Button open = new() { Text = "画像を開く", AutoSize = true };
        Button rotateLeft = new() { Text = "左回転", AutoSize = true };
        Button rotateRight = new() { Text = "右回転", AutoSize = true };
        Button flipX = new() { Text = "左右反転", AutoSize = true };
        Button flipY = new() { Text = "上下反転", AutoSize = true };
        Button copy = new() { Text = "パラメータをコピー", AutoSize = true };
        FlowLayoutPanel tools = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        tools.Controls.AddRange([open, rotateLeft, rotateRight, flipX, flipY, copy, new Label { Text = "変換方式", AutoSize = true, Anchor = AnchorStyles.Left }, method]);
        method.Items.AddRange(["pm", "pmm", "semi", "mesh"]);
        // Set before the SelectedIndexChanged handler is attached further down, so this first
        // selection converts nothing.
        method.SelectedIndex = (int)options.Method.Kind;
        ConversionKind[] visible = store.LoadVisibleMethods() ?? Enum.GetValues<ConversionKind>();
        foreach (ConversionKind kind in Enum.GetValues<ConversionKind>())
        {
            shown[kind] = new CheckBox { Text = kind.ToString(), AutoSize = true, Checked = visible.Contains(kind) };
            tools.Controls.Add(shown[kind]);
            resultPictures[kind] = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
            GroupBox caption = new() { Text = kind.ToString(), Size = new Size(340, 234), Visible = shown[kind].Checked };
            caption.Controls.Add(resultPictures[kind]);
            results.Controls.Add(caption);
            // The foreach variable and caption are fresh in each pass, so each handler toggles its
            // own group box; unchecking only hides the box, and ConvertAll then skips that kind,
            // leaving its last image in place.
            shown[kind].CheckedChanged += (_, _) => { caption.Visible = shown[kind].Checked; ConvertAll(); };
        }

        Button savePreset = new() { Text = "プリセット保存", AutoSize = true };
        Button deletePreset = new() { Text = "プリセット削除", AutoSize = true };
        FlowLayoutPanel presetRow = new() { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        presetRow.Controls.AddRange([new Label { Text = "プリセット", AutoSize = true, Anchor = AnchorStyles.Left }, presets, presetName, savePreset, deletePreset]);
        RefreshPresets();
        layout.Controls.Add(tools, 0, 0);
        layout.SetColumnSpan(tools, 2);
        layout.Controls.Add(presetRow, 0, 1);
        layout.SetColumnSpan(presetRow, 2);
        layout.Controls.Add(workspace, 0, 2);
        layout.Controls.Add(grid, 1, 2);
        layout.Controls.Add(status, 0, 3);
        layout.SetColumnSpan(status, 2);
        Controls.Add(layout);
        grid.SelectedObject = options;

        open.Click += (_, _) =>
        {
            using OpenFileDialog dialog = new() { Filter = "画像 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|すべてのファイル (*.*)|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                Open(dialog.FileName);
            }
        };
        rotateLeft.Click += (_, _) => Transform(RotateFlipType.Rotate270FlipNone);
        rotateRight.Click += (_, _) => Transform(RotateFlipType.Rotate90FlipNone);
        flipX.Click += (_, _) => Transform(RotateFlipType.RotateNoneFlipX);
        flipY.Click += (_, _) => Transform(RotateFlipType.RotateNoneFlipY);
        copy.Click += (_, _) =>
        {
            string parameters = CliParameters.Format(options, transforms, picture?.Size);
            Clipboard.SetText(parameters);
            status.Text = "コピーしました: " + parameters;
        };
        method.SelectedIndexChanged += (_, _) => { options.Method = ConversionMethod.Parse((string)method.SelectedItem); ConvertAll(); };
        // An edit of the crop in the grid moves the selection.
        grid.PropertyValueChanged += (_, _) => { ShowSelection(); ConvertAll(); };
        source.SelectionChanged += (_, _) => { options.CropRegion = source.Selection; ConvertAll(); };
        source.SelectionAngleChanged += (_, _) => { options.CropAngleDegrees = source.SelectionAngle; ConvertAll(); };
        presets.SelectedIndexChanged += (_, _) => { if (presets.SelectedItem is ParameterPreset preset) ApplyPreset(preset); };
        savePreset.Click += (_, _) =>
        {
            // The options and the transform list are copied so later edits do not reach the stored
            // preset. The size saved is the untransformed picture's, which ApplyPreset compares
            // with original.
            bool saved = store.SavePreset(new ParameterPreset(presetName.Text.Trim(), options.Copy(), [.. transforms], original?.Size));
            status.Text = saved ? "プリセットを保存しました。" : $"プリセットを保存できません (名前 (1-80 文字) か設定が範囲外か、{WindowPlacementStore.MaximumPresets} 件を超えます)。";
            RefreshPresets();
        };
        deletePreset.Click += (_, _) =>
        {
            if (presets.SelectedItem is ParameterPreset preset && store.DeletePreset(preset.Name))
            {
                RefreshPresets();
            }
        };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (store.Load() is { } placement)
        {
            // Manual placement must be set first, or the form would place itself and ignore the
            // given Bounds.
            StartPosition = FormStartPosition.Manual;
            Bounds = WindowPlacementStore.FitToScreens(placement, [.. Screen.AllScreens.Select(screen => screen.WorkingArea)]);
            if (placement.Maximized)
            {
                // Maximizing after Bounds is set keeps the saved normal bounds as the size to
                // restore to.
                WindowState = FormWindowState.Maximized;
            }
        }

        if (store.LoadPreviewLayout() is { } layout)
        {
            workspace.RestoreLayout(layout);
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // RestoreBounds holds the normal bounds while the window is maximized or minimized.
        Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        store.Save(new WindowPlacement(bounds.X, bounds.Y, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized),
            [.. shown.Where(item => item.Value.Checked).Select(item => item.Key)], workspace.CaptureLayout());
        base.OnFormClosing(e);
    }

    /// <summary>
    /// A new picture starts without transforms and without a crop.
    /// </summary>
    private void Open(string path)
    {
        Bitmap loaded;
        try
        {
            loaded = ImageProcessing.LoadDetached(path);
        }
        catch (Exception ex)
        {
            // A failed load leaves the current picture, transforms and crop as they were.
            status.Text = "画像を開けません: " + ex.Message;
            return;
        }

        original?.Dispose();
        original = loaded;
        transforms.Clear();
        // Cleared before ShowPicture, so ShowSelection removes the old selection from the source
        // pane.
        options.CropRegion = null;
        options.CropAngleDegrees = 0;
        // A clone is shown so that original stays untransformed for presets to replay on.
        ShowPicture((Bitmap)loaded.Clone());
        ConvertAll();
    }

    private void Transform(RotateFlipType transform)
    {
        if (picture is null) return;
        // Transforms work on a fresh copy: libgdiplus (Mono) leaves a flip undone on a bitmap
        // that has been drawn.
        Bitmap next = (Bitmap)picture.Clone();
        // Apply turns the copy and returns the crop remapped onto it. For a 64x32 picture, a right
        // turn moves a 16x8 crop at 0,0 to 24,0 with size 8x16, since the new x is 32 minus the
        // crop's bottom edge 8.
        options.CropRegion = ImageProcessing.Apply(next, options.CropRegion, transform);
        // A mirror reverses the selection's turn; quarter turns keep it.
        if (transform is RotateFlipType.RotateNoneFlipX or RotateFlipType.RotateNoneFlipY) options.CropAngleDegrees = (360 - options.CropAngleDegrees) % 360;
        transforms.Add(transform);
        ShowPicture(next);
        ConvertAll();
    }

    /// <summary>
    /// The preset's transforms are applied to the picture as it was loaded; its crop only to a
    /// picture of the size it was saved for.
    /// </summary>
    private void ApplyPreset(ParameterPreset preset)
    {
        options = preset.Options.Copy();
        // Both sides are nullable sizes; with no picture open and a preset saved without one, they
        // are equal and the crop is kept.
        if (original?.Size != preset.SourceSize)
        {
            options.CropRegion = null;
            options.CropAngleDegrees = 0;
        }

        grid.SelectedObject = options;
        transforms.Clear();
        transforms.AddRange(preset.Transforms);
        // With no picture loaded, only options and transforms are taken; the source pane's
        // selection is not updated and ConvertAll does nothing.
        if (original is not null)
        {
            Bitmap next = (Bitmap)original.Clone();
            // The preset's crop was stored in the coordinates of the already turned picture, so
            // only the bitmap is turned here, in the saved order, and the crop is not remapped.
            transforms.ForEach(next.RotateFlip);
            ShowPicture(next);
        }

        // The index handler converts when the method changes; otherwise it is done here.
        if (method.SelectedIndex == (int)options.Method.Kind) ConvertAll();
        else method.SelectedIndex = (int)options.Method.Kind;
    }

    /// <summary>
    /// The session keys the picture by reference, so it starts again for a changed picture.
    /// </summary>
    private void ShowPicture(Bitmap next)
    {
        session.Reset();
        // The control lets go of the old bitmap before it is disposed, so it never paints a
        // disposed image.
        source.Image = null;
        picture?.Dispose();
        picture = next;
        source.Image = picture;
        ShowSelection();
    }

    private void ShowSelection()
    {
        source.Selection = options.CropRegion;
        source.SelectionAngle = options.CropAngleDegrees;
    }

    private void RefreshPresets()
    {
        presets.Items.Clear();
        presets.Items.AddRange(store.LoadPresets());
    }

    private void ConvertAll()
    {
        if (picture is null) return;
        try
        {
            foreach (var (kind, result) in resultPictures)
            {
                if (!shown[kind].Checked) continue;
                // Method is set on the copy rather than on options, so the form's chosen method
                // stays in place for the grid and for Prepare below.
                ConversionOptions methodOptions = options.Copy();
                methodOptions.Method = new ConversionMethod { Kind = kind };
                // Convert can write back into methodOptions, as the tests show with European
                // turning to Japanese, so Render reads FontMode from the copy after the
                // conversion.
                Mz700Screen screen = session.Convert(picture, methodOptions);
                result.Image?.Dispose();
                result.Image = converter.Render(screen, methodOptions.FontMode);
            }

            // Prepared last with the form's own options, so the pane shows the current method's
            // canvas and the grid the cell counts.
            session.Prepare(picture, options);
            prepared.Image?.Dispose();
            // The pane gets its own copy, since the session replaces PreparedBitmap when its
            // preparation key changes; this copy is the one disposed on the next run.
            prepared.Image = new Bitmap(session.PreparedBitmap!);
            workspace.SetPreparedAvailable(true);
            workspace.SetPreparedImageSize(prepared.Image.Size);
            status.Text = $"{picture.Width}x{picture.Height} → {options.ScreenWidth}x{options.ScreenHeight} 文字";
        }
        catch (Exception ex)
        {
            // Any failure, such as a crop angle outside 0 to 360, lands in the status line;
            // results already drawn in this pass stay.
            status.Text = "変換できません: " + ex.Message;
        }

        // Runs after a failure too, so values the conversion wrote into options show in the grid.
        grid.Refresh();
    }
}

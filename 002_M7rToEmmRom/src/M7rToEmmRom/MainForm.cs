/*
 * Builds a window that collects a WAVE file, an m7r folder, a source FPS mode and an output path,
 * then runs RomConverter.Convert and the result's Save on a worker thread. The browse buttons only
 * fill the path text boxes. ConvertAsync validates those fields, resolves the output path, asks
 * before overwriting, copies the control values and disables the whole layout while the work runs.
 * Progress callbacks from the worker go through a Progress instance created on the UI thread,
 * which updates the bar and the status label. The layout is re-enabled whether the conversion
 * succeeds or fails.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace M7rToEmmRom;

internal sealed class MainForm : Form
{
    /// <summary>
    /// wavePath and m7rPath are read-only, so they change only through the browse dialogs;
    /// outputPath is editable and defaults to EMM.ROM, the same default the command line uses.
    /// </summary>
    private readonly TextBox wavePath = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly TextBox m7rPath = new() { Dock = DockStyle.Fill, ReadOnly = true };
    private readonly TextBox outputPath = new() { Dock = DockStyle.Fill, Text = "EMM.ROM" };
    private readonly CheckBox trim = new() { Text = "実サイズで保存", AutoSize = true };
    /// <summary>
    /// Starts disabled and becomes usable only while trim is checked, as set by the CheckedChanged
    /// handler below.
    /// </summary>
    private readonly CheckBox align256 = new() { Text = "256 バイト単位でゼロ埋め", AutoSize = true, Enabled = false };
    private readonly ComboBox fps = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly Button convert = new() { Text = "変換", AutoSize = true };
    private readonly Label status = new() { Text = "", Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The first column is fixed at 160 pixels for buttons and labels, and the eight rows share the
    /// height at 12.5 percent each.
    /// </summary>
    private readonly TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 8 };

    public MainForm()
    {
        Text = "MZ-700用動画変換 V0.11 (C#)";
        ClientSize = new Size(680, 340);
        MinimumSize = new Size(550, 380);
        AutoScaleMode = AutoScaleMode.Dpi;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        for (int i = 0; i < layout.RowCount; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 12.5F));
        }

        Button browseWav = new() { Text = "WaveFile指定", Dock = DockStyle.Fill };
        Button browseM7r = new() { Text = "m7rフォルダ指定", Dock = DockStyle.Fill };
        layout.Controls.Add(browseWav, 0, 0);
        layout.Controls.Add(wavePath, 1, 0);
        layout.Controls.Add(browseM7r, 0, 1);
        layout.Controls.Add(m7rPath, 1, 1);
        layout.Controls.Add(new Label { Text = "変換元のFPS", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
        FlowLayoutPanel fpsPanel = new() { Dock = DockStyle.Fill, WrapContents = false };
        // The items are the FpsMode objects themselves and none is preselected, so ConvertAsync
        // rejects a run until the user picks one.
        fps.Items.AddRange(FpsMode.All.Cast<object>().ToArray());
        fpsPanel.Controls.Add(fps);
        layout.Controls.Add(fpsPanel, 1, 2);
        layout.Controls.Add(new Label { Text = "出力ファイル", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
        TableLayoutPanel outputRow = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        outputRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
        Button browseOutput = new() { Text = "参照...", Dock = DockStyle.Fill };
        outputRow.Controls.Add(outputPath, 0, 0);
        outputRow.Controls.Add(browseOutput, 1, 0);
        layout.Controls.Add(outputRow, 1, 3);
        FlowLayoutPanel options = new() { Dock = DockStyle.Fill, WrapContents = false };
        options.Controls.Add(trim);
        options.Controls.Add(convert);
        layout.Controls.Add(options, 1, 4);
        layout.Controls.Add(align256, 1, 5);
        // Keeps the rule that alignment requires trimming: unchecking trim also clears align256,
        // so a disabled but checked box can't reach Save.
        trim.CheckedChanged += (_, _) => { align256.Enabled = trim.Checked; if (!trim.Checked) align256.Checked = false; };
        layout.Controls.Add(status, 0, 6);
        layout.SetColumnSpan(status, 2);
        layout.Controls.Add(progress, 0, 7);
        layout.SetColumnSpan(progress, 2);
        Controls.Add(layout);

        browseWav.Click += (_, _) =>
        {
            using OpenFileDialog dialog = new() { Filter = "WAVE (*.wav)|*.wav|すべてのファイル (*.*)|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                wavePath.Text = dialog.FileName;
            }
        };
        browseM7r.Click += (_, _) =>
        {
            using FolderBrowserDialog dialog = new() { Description = "m7rファイルがあるフォルダを指定してください" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                m7rPath.Text = dialog.SelectedPath;
            }
        };
        browseOutput.Click += (_, _) =>
        {
            using SaveFileDialog dialog = new() { Filter = "ROM (*.ROM)|*.ROM|すべてのファイル (*.*)|*.*", FileName = outputPath.Text, OverwritePrompt = false };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                outputPath.Text = dialog.FileName;
            }
        };
        convert.Click += async (_, _) => await ConvertAsync();
    }

    private async Task ConvertAsync()
    {
        // SelectedItem is null when nothing is chosen, so the type pattern fails; on success it
        // also binds mode for the conversion.
        if (string.IsNullOrWhiteSpace(wavePath.Text) || string.IsNullOrWhiteSpace(m7rPath.Text) || fps.SelectedItem is not FpsMode mode)
        {
            MessageBox.Show(this, "WAVE、m7rフォルダ、FPS を指定してください。", Text);
            return;
        }

        if (string.IsNullOrWhiteSpace(outputPath.Text))
        {
            MessageBox.Show(this, "出力ファイルを指定してください。", Text);
            return;
        }

        string output;
        try
        {
            // Resolves a relative name such as EMM.ROM against the current directory; a malformed
            // path throws here and is reported before any work starts.
            output = Path.GetFullPath(outputPath.Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The question is asked only when the file already exists, and any answer other than Yes
        // cancels the run.
        if (File.Exists(output) && MessageBox.Show(this, "上書きしますか？\n" + output, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // The control values are copied into locals on the UI thread because the worker lambda
        // must not read WinForms controls.
        string wave = wavePath.Text, folder = m7rPath.Text;
        bool trimOutput = trim.Checked, alignOutput = align256.Checked;
        // Disabling the layout disables every child, including the convert button, so a second
        // conversion can't start while one runs.
        layout.Enabled = false;
        // Created on the UI thread, so its handler runs there. Maximum is set before Value because
        // ProgressBar rejects a Value above Maximum; a report of (3, 10, name) sets the maximum to
        // 10, then the value to 3, and shows "3/10  name".
        Progress<(int Done, int Total, string Name)> reporter = new(p => { progress.Maximum = p.Total; progress.Value = p.Done; status.Text = $"{p.Done}/{p.Total}  {p.Name}"; });
        try
        {
            var (result, bytes) = await Task.Run(() =>
            {
                // Progress<T>.Report is an explicit interface implementation, hence the cast to
                // IProgress.
                var result = RomConverter.Convert(wave, folder, mode, (done, total, name) => ((IProgress<(int, int, string)>)reporter).Report((done, total, name)));
                // Save returns the byte count written, which the status line shows after the
                // await.
                int bytes = result.Save(output, trimOutput, alignOutput);
                return (result, bytes);
            });
            status.Text = $"保存しました。{result.FrameCount} 枚 / 出力 {bytes:N0} バイト";
        }
        catch (Exception ex)
        {
            status.Text = "変換に失敗しました。";
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after both success and failure, so the form never stays locked.
            layout.Enabled = true;
        }
    }
}

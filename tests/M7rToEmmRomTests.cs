/*
 * Tests the M7rToEmmRom tool three ways: its console program run under mono, its window driven on
 * the UI thread, and WaveReader and RomConverter called directly. Each test builds 8-bit mono WAVE
 * files and 2000-byte .m7r frames in its own temporary folder. Dispose removes that folder with
 * everything in it.
 */
using System.Diagnostics;
using System.Text;
using M7rToEmmRom;
using Xunit;

public class M7rToEmmRomTests : IDisposable
{
    private readonly string directory = TestSupport.TempDirectory();

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>A RIFF WAVE of mono PCM samples.</summary>
    private static byte[] Wave(byte[] samples, ushort bits = 8)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write("RIFF".ToCharArray());
        writer.Write(36 + samples.Length);
        writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(16);
        writer.Write((ushort)1);
        writer.Write((ushort)1);
        writer.Write(15700);
        writer.Write(15700 * bits / 8);
        writer.Write((ushort)(bits / 8));
        writer.Write(bits);
        writer.Write("data".ToCharArray());
        writer.Write(samples.Length);
        writer.Write(samples);
        return stream.ToArray();
    }

    /// <summary>
    /// A WAVE whose first sample is 128, and two frames: B.m7r all 0xBB, a.m7r counting up.
    /// </summary>
    private (string Wave, string Folder) Inputs()
    {
        // The frame names differ in case so that the ROM order, a before B, shows in the output.
        string wave = Path.Combine(directory, "a.wav"), folder = Directory.CreateDirectory(Path.Combine(directory, "m7r")).FullName;
        File.WriteAllBytes(wave, Wave(Enumerable.Repeat((byte)128, 1000).ToArray()));
        File.WriteAllBytes(Path.Combine(folder, "B.m7r"), Enumerable.Repeat((byte)0xBB, 2000).ToArray());
        File.WriteAllBytes(Path.Combine(folder, "a.m7r"), Enumerable.Range(0, 2000).Select(i => (byte)i).ToArray());
        return (wave, folder);
    }

    private static (int Code, string Output, string Error) Run(params string[] arguments)
    {
        ProcessStartInfo start = new("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "M7rToEmmRom.exe")}\" " + string.Join(" ", arguments))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        start.EnvironmentVariables["LANG"] = "C.UTF-8";
        using Process process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd(), output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error);
    }

    [Fact]
    public void ConsoleWritesTheRom()
    {
        var (wave, folder) = Inputs();
        string rom = Path.Combine(directory, "out.rom"), aligned = Path.Combine(directory, "aligned.rom");
        Assert.Equal(0, Run("-w", wave, "-m7r", folder, "-fps", "n30", "-o", rom, "--trim").Code);
        // Option order is free, and the FPS code is read in either case.
        Assert.Equal(0, Run("--trim", "-w", wave, "-m7r", folder, "-fps", "N30", "-o", aligned, "--align256").Code);

        byte[] bytes = File.ReadAllBytes(rom);
        // Mode 1 (NTSC 30), 2, two frames; 4 + 2 x (2000 + 262 + 262) bytes, padded to 5120.
        Assert.Equal(new byte[] { 1, 2, 2, 0 }, bytes.Take(4));
        // 4 + 2 x 2524 = 5052; the aligned file rounds up to the next multiple of 256, 20 x 256 =
        // 5120.
        Assert.Equal(5052, bytes.Length);
        Assert.Equal(5120, new FileInfo(aligned).Length);
        // a.m7r sorts before B.m7r; its first raster is written pair by pair swapped, then the
        // PWM byte of sample 128.
        Assert.Equal(new byte[] { 1, 0, 3, 2, 5, 4, 7, 6, 28 }, bytes.Skip(4).Take(9));
        // The next raster comes from the second half of the screen.
        Assert.Equal(new byte[] { 233, 232 }, bytes.Skip(13).Take(2));
    }

    [Fact]
    public void ConsoleHelpListsTheFpsCodes()
    {
        var (code, output, _) = Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("FPS: N60, N30, N20", output);
        Assert.Contains("P2, P1", output);
    }

    [Theory]
    [InlineData("-x 1", "不正なオプション: -x")]
    [InlineData("-fps N30 -fps N20", "オプションが重複しています: -fps")]
    [InlineData("--trim --trim", "オプションが重複しています: --trim")]
    [InlineData("-w a.wav -m7r m", "-fps を指定してください。")]
    [InlineData("-w a.wav -m7r m -fps N7", "FPS が不正です: N7")]
    [InlineData("--align256 -w a.wav -m7r m -fps N30", "--align256 は --trim と一緒に")]
    public void ConsoleRefusesWrongInput(string arguments, string message)
    {
        var (code, output, error) = Run(arguments.Split(' '));
        Assert.Equal(1, code);
        // Every refusal exits with 1, writes only to the error stream and leaves standard output
        // empty.
        Assert.Contains(message, error);
        Assert.Equal("", output);
    }

    [Fact]
    public void WindowConvertsAndShowsTheResult()
    {
        var (wave, folder) = Inputs();
        string rom = Path.Combine(directory, "window.rom");
        TestSupport.OnUiThread(() =>
        {
            using MainForm form = new();
            form.Show();
            // The form's private fields are filled through reflection, as a user would type them.
            TestSupport.Field<TextBox>(form, "wavePath").Text = wave;
            TestSupport.Field<TextBox>(form, "m7rPath").Text = folder;
            TestSupport.Field<TextBox>(form, "outputPath").Text = rom;
            TestSupport.Field<ComboBox>(form, "fps").SelectedItem = FpsMode.All[1];
            TestSupport.Find<CheckBox>(form, "実サイズで保存").Checked = true;
            TestSupport.Find<Button>(form, "変換").PerformClick();
            Label status = TestSupport.Field<Label>(form, "status");
            // The test waits on the status line rather than on the click, until it reports saving.
            TestSupport.Until(() => status.Text.StartsWith("保存しました"));
            Assert.Contains("2 枚", status.Text);
        });
        // Same size as the unaligned console output: two frames of 2524 bytes after the 4-byte
        // header.
        Assert.Equal(5052, new FileInfo(rom).Length);
    }

    [Fact]
    public void WaveReaderRefusesOtherFiles()
    {
        string path = Path.Combine(directory, "x.wav");
        byte[] cut = Wave(new byte[100]);
        // Byte 40 is the low byte of the data chunk's length, so the header now claims 200 bytes
        // where only 100 follow.
        cut[40] = 200;
        foreach (var (bytes, message) in new[] { (Encoding.ASCII.GetBytes("NOT A RIFF FILE."), "RIFF"), (Wave(new byte[100], 16), "8 bit"), (cut, "途中で切れています") })
        {
            File.WriteAllBytes(path, bytes);
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => WaveReader.Read(path)).Message);
        }
    }

    [Fact]
    public void ZeroFpsTakesTwoFramesAtMostAndCountsTheSound()
    {
        var (_, folder) = Inputs();
        string wave = Path.Combine(directory, "sound.wav");
        File.WriteAllBytes(wave, Wave(new byte[5240]));
        var result = RomConverter.Convert(wave, folder, FpsMode.All[12]);
        // (4 + 2262 + 2 x 5240 + 2262 - 2262) / 262, written over the frame count.
        Assert.Equal(48, result.SoundCounter);
        // The counter is stored little-endian at bytes 2 and 3, where the frame count 2, 0 stood
        // in the console output.
        Assert.Equal(new byte[] { 48, 0 }, result.Rom.Skip(2).Take(2));
        File.WriteAllBytes(Path.Combine(folder, "c.m7r"), new byte[2000]);
        // A third frame is refused in this mode.
        Assert.Throws<InvalidDataException>(() => RomConverter.Convert(wave, folder, FpsMode.All[12]));
    }

    [Fact]
    public void RefusesMoreThan16MiBAndShortFrames()
    {
        string folder = Directory.CreateDirectory(Path.Combine(directory, "one")).FullName, wave = Path.Combine(directory, "long.wav");
        File.WriteAllBytes(Path.Combine(folder, "a.m7r"), new byte[2000]);
        // A data chunk of exactly 16 MiB already pushes the ROM past the limit.
        File.WriteAllBytes(wave, Wave(new byte[16 * 1024 * 1024]));
        Assert.Contains("16 MiB を超えます", Assert.Throws<InvalidDataException>(() => RomConverter.Convert(wave, folder, FpsMode.All[12])).Message);
        File.WriteAllBytes(wave, Wave(new byte[10]));
        File.WriteAllBytes(Path.Combine(folder, "b.m7r"), new byte[1999]);
        // A frame one byte short of 2000 is refused, and the message names the file.
        Assert.Contains("b.m7r", Assert.Throws<InvalidDataException>(() => RomConverter.Convert(wave, folder, FpsMode.All[1])).Message);
    }
}

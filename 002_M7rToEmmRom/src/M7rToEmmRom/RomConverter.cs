/*
 * Converts a folder of m7r screen files plus an 8-bit mono PCM WAVE into a 16 MiB ROM image.
 * Convert validates the FPS mode, lists the m7r files by name, reads the WAVE through WaveReader
 * and checks the computed size. It then writes a 4-byte header followed by one block per file.
 * Each block interleaves the 2000 screen bytes with one PWM sample per raster line, then fills the
 * rest of the frame, and any skipped frames, with further samples. The result comes back as a
 * ConversionResult, whose Save writes either the whole ROM or just the used part.
 */
using System.Buffers.Binary;
namespace M7rToEmmRom;

/// <summary>VN-AVG-EMM に含まれている、全 19 種類の FPS モードを表します。</summary>
/// <param name="Code">プログラム中での識別子です。</param>
/// <param name="Name">FPS 設定リストへ表示する名称です。</param>
/// <param name="Mode">ROM 先頭バイトへ書き込むモード値です。</param>
/// <param name="Fps">m7r 1 枚あたりの FPS です。</param>
/// <param name="IsPal">PAL かどうかを表します。NTSC の場合は false です。</param>
public sealed record FpsMode(string Code, string Name, int Mode, int Fps, bool IsPal)
{
    /// <summary>1 フレームあたりの行数です。</summary>
    public int LinesPerFrame => IsPal ? 312 : 262;

    /// <summary>1 秒あたりの垂直同期回数です。</summary>
    public int MaxFps => IsPal ? 50 : 60;

    /// <summary>
    /// Returns only Name, so a list holding these records shows the display name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Each Mode value equals the entry's position, 0–12 for NTSC and 13–18 for PAL, and every
    /// nonzero Fps divides its MaxFps evenly, which the integer division in Convert relies on.
    /// </summary>
    public static IReadOnlyList<FpsMode> All { get; } =
    [
        new("N60", "NTSC 60", 0, 60, false), new("N30", "NTSC 30", 1, 30, false),
        new("N20", "NTSC 20", 2, 20, false), new("N15", "NTSC 15", 3, 15, false),
        new("N12", "NTSC 12", 4, 12, false), new("N10", "NTSC 10", 5, 10, false),
        new("N6",  "NTSC 6",  6, 6, false),  new("N5",  "NTSC 5",  7, 5, false),
        new("N4",  "NTSC 4",  8, 4, false),  new("N3",  "NTSC 3",  9, 3, false),
        new("N2",  "NTSC 2", 10, 2, false),  new("N1",  "NTSC 1", 11, 1, false),
        new("0",   "0 fps", 12, 0, false),
        new("P50", "PAL 50", 13, 50, true), new("P25", "PAL 25", 14, 25, true),
        new("P10", "PAL 10", 15, 10, true), new("P5",  "PAL 5",  16, 5, true),
        new("P2",  "PAL 2",  17, 2, true),  new("P1",  "PAL 1",  18, 1, true)
    ];
}

/// <summary>符号なし 8 bit PCM（モノラル）WAVE の内容です。</summary>
public sealed record WaveData(byte[] Samples, uint SampleRate);

/// <summary>RIFF WAVE ファイルの fmt チャンクと data チャンクだけを読み取ります。</summary>
public static class WaveReader
{
    public static WaveData Read(string path)
    {
        using var file = File.OpenRead(path);
        using var reader = new BinaryReader(file, System.Text.Encoding.ASCII);
        if (file.Length < 12 || ReadId(reader) != "RIFF") throw new InvalidDataException("RIFF WAVE ファイルを指定してください。");
        // The RIFF size excludes the 8 bytes of ID and size field, so end is the absolute end of
        // the RIFF data; it must lie inside the file and cover at least the WAVE ID.
        long end = 8L + reader.ReadUInt32();
        if (ReadId(reader) != "WAVE" || end > file.Length || end < 12) throw new InvalidDataException("WAVE ヘッダが不正です。");

        ushort channels = 0, bits = 0, format = 0, align = 0;
        uint rate = 0;
        byte[]? samples = null;
        var hasFormat = false;
        // Walks the chunks up to the RIFF end, keeping only the first fmt and the first data
        // chunk; every other chunk is skipped by the seek at the bottom of the loop.
        while (file.Position < end)
        {
            if (end - file.Position < 8) throw new InvalidDataException("WAVE チャンクヘッダが途中で切れています。");
            var id = ReadId(reader);
            uint size = reader.ReadUInt32();
            // Chunks are padded to even length, so a 7-byte chunk occupies 8 bytes before the next
            // header.
            long chunkEnd = file.Position + size + (size & 1);
            if (chunkEnd > end) throw new InvalidDataException("WAVE チャンクが途中で切れています。");
            switch (id)
            {
                case "fmt " when !hasFormat:
                    if (size < 16) throw new InvalidDataException("fmt チャンクが短すぎます。");
                    format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadUInt32();
                    // The skipped field is the byte rate, which is not checked.
                    reader.ReadUInt32(); align = reader.ReadUInt16(); bits = reader.ReadUInt16(); hasFormat = true; break;
                case "data" when samples is null:
                    if (size > 16 * 1024 * 1024) throw new InvalidDataException("WAVE データは 16 MiB 以下にしてください。");
                    // chunkEnd was already checked against end, which lies within the file, so
                    // this read gets all size bytes.
                    samples = reader.ReadBytes((int)size); break;
            }
            // Seeking to chunkEnd skips fmt extension bytes, the pad byte, and the bodies of
            // ignored or duplicate chunks.
            file.Position = chunkEnd;
        }
        if (!hasFormat || samples is null || samples.Length == 0) throw new InvalidDataException("fmt / data チャンクがないか、音声が空です。");
        // Only format tag 1 (PCM) with one channel, 8 bits and 1-byte blocks is accepted.
        if (format != 1 || channels != 1 || bits != 8 || align != 1 || rate == 0) throw new InvalidDataException("符号なし 8 bit・モノラルの PCM WAVE を指定してください。");
        return new WaveData(samples, rate);
    }

    private static string ReadId(BinaryReader reader) => System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4));
}

/// <summary>変換済み ROM データと、利用したフレーム数・音声サンプル数です。</summary>
/// <param name="UsedBytes">256 バイト境界へ切り上げる前の、実際に使った長さです。</param>
/// <param name="ConsumedSamples">読み進めた音声サンプル数です。</param>
/// <param name="SoundCounter">0 fps の場合だけヘッダへ書き込むカウンタです。</param>
public sealed record ConversionResult(byte[] Rom, int UsedBytes, int FrameCount, long ConsumedSamples, uint SampleRate, int? SoundCounter)
{
    /// <summary>ROM をファイルへ保存します。</summary>
    /// <param name="path">出力ファイルのパスです。</param>
    /// <param name="trim">true の場合は使用済みの範囲だけを、false の場合は 16 MiB 全体を保存します。</param>
    /// <param name="align256">使用済みの範囲だけを保存する場合に、ファイルサイズを 256 バイトの倍数へ拡張するかどうかです。</param>
    /// <returns>保存したファイルサイズです。</returns>
    public int Save(string path, bool trim = false, bool align256 = false)
    {
        // Padding applies only to the used range, because a full-ROM save is already 16 MiB.
        if (align256 && !trim) throw new ArgumentException("256 バイト単位の保存には実サイズ保存を指定してください。");
        var count = trim ? UsedBytes : Rom.Length;
        using var file = File.Create(path);
        file.Write(Rom.AsSpan(0, count));
        // Example: 1000 used bytes gives 1000 % 256 = 232 and a pad of 24, saving 1024; a count
        // already on a boundary gives 256 % 256 = 0.
        var pad = align256 ? (256 - count % 256) % 256 : 0;
        // At most 255 zero bytes are ever needed, so a 255-byte stack buffer is enough.
        if (pad > 0) { Span<byte> zero = stackalloc byte[255]; zero.Clear(); file.Write(zero[..pad]); }
        return count + pad;
    }
}

/// <summary>
/// m7r フレームと PWM 変換済み WAVE を、VN-AVG-EMM 用の 16 MiB ROM に変換します。
/// ROM のモード値は NTSC が 0～12、PAL が 13～18 です。
/// </summary>
public static class RomConverter
{
    public const int RomSize = 16 * 1024 * 1024;
    private const int ScreenSize = 25 * 40 * 2; // 1 画面 = 25 行 × 40 文字 × 2 バイト = 2000 バイト
    private const int LinesPerScreen = 250; // 1 画面を書き込む間に出力する行数

    /// <summary>
    /// Sorting is ordinal by file name, so 10.m7r comes before 2.m7r; an empty result is an error.
    /// </summary>
    public static string[] GetFiles(string directory)
    {
        var files = Directory.EnumerateFiles(directory).Where(p => string.Equals(Path.GetExtension(p), ".m7r", StringComparison.OrdinalIgnoreCase)).OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase).ToArray();
        if (files.Length == 0) throw new InvalidDataException("m7r ファイルがありません。");
        return files;
    }

    public static ConversionResult Convert(string wavePath, string directory, FpsMode mode, Action<int, int, string>? progress = null)
    {
        // Record equality means any FpsMode with the same values as a listed entry is accepted.
        if (!FpsMode.All.Contains(mode)) throw new ArgumentException("FPS が不正です。", nameof(mode));
        var files = GetFiles(directory);
        var wave = WaveReader.Read(wavePath);
        // The frame count goes into a 16-bit header field, so more than 65535 files cannot be
        // stored.
        if (files.Length > ushort.MaxValue) throw new InvalidDataException("画像枚数が 16 bit ヘッダの上限を超えています。");
        if (mode.Fps == 0 && files.Length > 2) throw new InvalidDataException("0 fps の m7r は 2 枚以下にしてください。");
        // Per file: 2000 screen bytes plus one sample per line of the frame, then either the whole
        // WAVE (0 fps) or the skipped frames. Example NTSC 30: 2000 + 262 + (60 / 30 - 1) × 262 =
        // 2524 bytes.
        long bytesPerFile = ScreenSize + mode.LinesPerFrame + (mode.Fps == 0 ? wave.Samples.Length : (mode.MaxFps / mode.Fps - 1L) * mode.LinesPerFrame);
        // The leading 4 is the header: the mode byte, byte 1, and the 16-bit little-endian counter
        // at bytes 2–3.
        long total = 4L + bytesPerFile * files.Length;
        if (total > RomSize) throw new InvalidDataException($"データが 16 MiB を超えます ({total:N0} バイト)。");

        // The full ROM is allocated zeroed, so space after the last written byte stays zero.
        var rom = new byte[RomSize];
        int address = 4;
        long waveCount = 0;
        rom[0] = (byte)mode.Mode;
        rom[1] = 2;
        WriteCounter(rom, files.Length);
        int? soundCounter = null;
        var vram = new byte[ScreenSize];

        byte NextPwm()
        {
            // PCM (0～255) を PWM 値に変換します。56 になる場合は 60 を使います。
            int s = waveCount < wave.Samples.Length ? wave.Samples[(int)waveCount] : 0;
            // The counter advances even past the last sample, so ConsumedSamples can exceed the
            // WAVE length while silence is written.
            waveCount++;
            // Example: s = 255 gives 56 - 14535 / 256 = 0, s = 128 gives 28, and s = 0 gives 56,
            // which is written as 60.
            int duty = 56 - 57 * s / 256; duty = duty == 56 ? 60 : duty; return (byte)duty;
        }
        // 1 行分として、VRAM の 8 バイトを 2 バイトずつ入れ替えて書き込み、音声サンプルを 1 つ加えます。
        void WriteRaster(int offset)
        {
            // Each raster takes 9 bytes: four swapped byte pairs, then one sample.
            for (var i = 0; i < 8; i += 2) { rom[address++] = vram[offset + i + 1]; rom[address++] = vram[offset + i]; }
            rom[address++] = NextPwm();
        }
        void WriteSound(int count) { for (var i = 0; i < count; i++) rom[address++] = NextPwm(); }

        for (var frame = 0; frame < files.Length; frame++)
        {
            progress?.Invoke(frame, files.Length, Path.GetFileName(files[frame]));
            // Only the first 2000 bytes of each file are read; longer files are accepted.
            using (var f = File.OpenRead(files[frame])) { if (f.Length < ScreenSize) throw new InvalidDataException($"{Path.GetFileName(files[frame])}: {ScreenSize} バイト未満です。"); f.ReadExactly(vram); }
            // The 125 iterations alternate rows from the first and second 1000-byte halves of
            // VRAM, giving the 250 rasters of LinesPerScreen and using all 2000 bytes.
            for (var i = 0; i < 1000; i += 8) { WriteRaster(i); WriteRaster(i + 1000); }
            // 1 フレームの残りの行を音声で埋めます。
            WriteSound(mode.LinesPerFrame - LinesPerScreen);

            if (mode.Fps == 0)
            {
                WriteSound(wave.Samples.Length);
                // For 0 fps, the header counter is overwritten with this value after each file.
                // Example: one NTSC file and 10000 samples leave address at 4 + 2262 + 10000 =
                // 12266, so (12266 - 2262) / 262 = 38.
                soundCounter = (address - (ScreenSize + mode.LinesPerFrame)) / mode.LinesPerFrame;
                WriteCounter(rom, soundCounter.Value);
            }
            // 次の画面までのフレームも音声で埋めます。
            else WriteSound(mode.LinesPerFrame * (mode.MaxFps / mode.Fps - 1));
        }

        progress?.Invoke(files.Length, files.Length, "完了");
        // address marks the end of the written data and becomes UsedBytes.
        return new(rom, address, files.Length, waveCount, wave.SampleRate, soundCounter);
    }

    /// <summary>
    /// Writes bytes 2–3 as a little-endian 16-bit value; Convert first stores the file count here.
    /// </summary>
    private static void WriteCounter(byte[] rom, int count) => BinaryPrimitives.WriteUInt16LittleEndian(rom.AsSpan(2, 2), (ushort)count);
}

/*
 * Opens MainForm when started with no arguments and otherwise runs the same conversion from the
 * command line. The command-line path collects value flags in a case-insensitive dictionary plus
 * two switches, rejecting unknown or repeated options, and requires --trim whenever --align256 is
 * given. It then looks up the FPS mode by code, calls RomConverter.Convert without a progress
 * callback, and saves. Any exception prints its message to standard error and gives exit code 1,
 * while success, including help, returns 0.
 */
namespace M7rToEmmRom;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
            return 0;
        }

        try
        {
            // Help is recognized only as the sole argument; next to other arguments it fails as an
            // unknown option.
            if (args.Length == 1 && args[0] is "-h" or "--help")
            {
                Console.WriteLine("m7rToEMMROM -w <wav> -m7r <folder> -fps <code> [-o <ROM>] [--trim [--align256]]");
                Console.WriteLine("-o: 出力ファイル名 (省略時 EMM.ROM) / --trim: 実サイズで保存 (省略時 16 MiB)");
                Console.WriteLine("--align256: 実サイズを 256 バイト単位に切り上げ、追加部分をゼロ埋め (--trim 必須)");
                Console.WriteLine("FPS: " + string.Join(", ", FpsMode.All.Select(m => m.Code)));
                return 0;
            }

            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool trim = false;
            bool align256 = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--trim")
                {
                    if (trim)
                    {
                        throw new ArgumentException("オプションが重複しています: --trim");
                    }

                    trim = true;
                    continue;
                }

                if (args[i] == "--align256")
                {
                    if (align256)
                    {
                        throw new ArgumentException("オプションが重複しています: --align256");
                    }

                    align256 = true;
                    continue;
                }

                // Value flags need a following argument; for example "-w" given last makes i + 1
                // equal args.Length and is rejected.
                if (args[i] is not ("-w" or "-m7r" or "-fps" or "-o") || i + 1 >= args.Length)
                {
                    throw new ArgumentException("不正なオプション: " + args[i] + " (--help で使い方を表示)");
                }

                // ++i consumes the value so the loop skips it; on a duplicate, args[i - 1] is the
                // flag, so "-w a.wav -w b.wav" reports "-w".
                if (!options.TryAdd(args[i], args[++i]))
                {
                    throw new ArgumentException("オプションが重複しています: " + args[i - 1]);
                }
            }

            if (align256 && !trim)
            {
                throw new ArgumentException("--align256 は --trim と一緒に指定してください。");
            }

            // The local helper makes -fps, -w and -m7r required, throwing with the missing key.
            string Option(string key) => options.TryGetValue(key, out string? value) ? value : throw new ArgumentException(key + " を指定してください。");
            string fps = Option("-fps");
            FpsMode mode = FpsMode.All.FirstOrDefault(m => m.Code.Equals(fps, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("FPS が不正です: " + fps);
            // -o is optional; the default EMM.ROM is resolved against the current directory.
            string output = Path.GetFullPath(options.GetValueOrDefault("-o", "EMM.ROM"));
            var result = RomConverter.Convert(Option("-w"), Option("-m7r"), mode, null);
            int saveSize = result.Save(output, trim, align256);
            Console.WriteLine($"保存: {output}\n画像: {result.FrameCount} 枚 / 使用: {result.UsedBytes:N0} バイト / 出力: {saveSize:N0} バイト");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

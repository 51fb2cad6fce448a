/*
 * Holds a converted screen as three parallel width-by-height grids of character codes, foreground
 * colours and background colours, indexed [x, y].
 */
namespace MZ700GraphicConverterCs;

/// <summary>
/// 変換済みの図面。呼び出し側は、リストではなく2次元配列を評価し、必要ならそのまま書き換えます。
/// </summary>
public sealed class Mz700Screen {
    public Mz700Screen(int width, int height) {
        Width = width;
        Height = height;
        Chars = new int[width, height];
        Foregrounds = new int[width, height];
        Backgrounds = new int[width, height];
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Number of cells; for example, 40 by 25 gives 1000.
    /// </summary>
    public int Size => Width * Height;

    /// <summary>キャラクターコード配列
    /// プリント文字(使う文字の)0x20～0x6F。
    /// 文字色付き空白文字0x10～0x19。
    /// 文字色・背景色付き空白文字0x70～0xFF。
    /// </summary>
    public int[,] Chars { get; }

    /// <summary>各セルの前景色1～16</summary>
    public int[,] Foregrounds { get; }

    /// <summary>各セルの背景色1～16</summary>
    public int[,] Backgrounds { get; }
}

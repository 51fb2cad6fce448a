/*
 * Holds the mutable settings for one conversion, which ConversionSession reads to build its cache
 * keys and into which it writes the resolved font mode and screen size. Copy is a memberwise
 * clone, so the clone shares the same ConversionMethod object.
 */
namespace MZ700GraphicConverterCs;

/// <summary>
/// GUIまたは外部コードから渡す一度の変換条件です。
/// C版の大域的な options 構造体と GUI 設定値に対応します。
/// </summary>
public sealed class ConversionOptions {
    public FontMode FontMode { get; set; }
    public ConversionMethod Method { get; set; } = new();

    /// <summary>三色化時に共通背景色へ置き換える前景色コード。</summary>
    public int CommonBackgroundColor { get; set; }

    /// <summary>
    /// These thresholds are always part of the match cache key, but they are part of the
    /// preparation key only when AutoAdjust is set.
    /// </summary>
    public int BlueThreshold { get; set; } = 127;
    public int RedThreshold { get; set; } = 127;
    public int GreenThreshold { get; set; } = 127;
    public ResizeMode ResizeMode { get; set; }
    public ResizeFilter ResizeFilter { get; set; }
    /// <summary>
    /// ConversionSession.Prepare rewrites these to the prepared canvas size divided by 8, so a
    /// 320x200 canvas gives 40 by 25.
    /// </summary>
    public int ScreenWidth { get; set; } = 40;
    public int ScreenHeight { get; set; } = 25;
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public int PngZoom { get; set; } = 1;

    public int SaturationPercent { get; set; } = 100;

    /// <summary>原画像に対する矩形範囲。nullは原画像全体です。</summary>
    public Rectangle? CropRegion { get; set; }

    /// <summary>
    /// Must be 0 to 360, and 360 is cached the same as 0.
    /// </summary>
    public int CropAngleDegrees { get; set; }

    /// <summary>RGB方式の自動調整を行うかどうか。</summary>
    public bool AutoAdjust { get; set; }

    /// <summary>
    /// YRGB閾値と補正値を画像ごとに求めて適用するかどうか。
    /// 変換方式に依存しない前処理で、自動調整や手動閾値と併用できます。
    /// </summary>
    public bool AutoLevels { get; set; }

    /// <summary>100は無補正、0は完全グレー、200は倍の補正です。</summary>
    public int LevelsStrengthPercent { get; set; } = 100;

    /// <summary>50は線形、50未満と50超は非線形、100は黒/白の極値です。</summary>
    public int LevelsMidtonePercent { get; set; } = 50;

    /// <summary>
    /// 色相を保ったまま彩度を弱める、かすみ除去用の必要度。0は無補正、100は最大補正です。
    /// </summary>
    public bool PaleCorrection { get; set; }
    public int PaleStrengthPercent { get; set; } = 100;

    /// <summary>かすみ補正の計算空間。</summary>
    public PaleCorrectionMode PaleMode { get; set; }

    /// <summary>同じオプションを新しいインスタンスとして複製します。</summary>
    public ConversionOptions Copy() => (ConversionOptions)MemberwiseClone();
}

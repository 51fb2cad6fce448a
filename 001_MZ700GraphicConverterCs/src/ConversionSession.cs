/*
 * Caches one prepared canvas bitmap and one converted screen per ConversionKind, and rebuilds only
 * what changed. Prepare compares a PreparationKey made from the options that shape the canvas, and
 * on any difference it recreates the bitmap and drops all screens. Convert then compares a
 * MatchKey of font, thresholds and background, and drops the screens again if that key differs.
 * The session owns and disposes the prepared bitmap, and both methods write resolved values back
 * into the options passed in.
 */
namespace MZ700GraphicConverterCs;

/// <summary>
/// 変換セッションにキャンバス作成済み画像と変換結果を保持します。
/// </summary>
public sealed class ConversionSession : IDisposable {
    private readonly Mz700Converter converter;
    private Bitmap? prepared;
    private PreparationKey? preparationKey;
    private MatchKey? matchKey;
    /// <summary>
    /// Each Convert call for a method returns the same instance from here, so a caller's in-place
    /// edits show up in later returns.
    /// </summary>
    private readonly Dictionary<ConversionKind, Mz700Screen> screens = [];

    public ConversionSession(Mz700Converter converter) {
        this.converter = converter;
    }

    internal Bitmap? PreparedBitmap => prepared;

    /// <summary>
    /// 原画像をリサイズ、回転、オフセット反映済みのキャンバス画像を作成します。
    /// 同じ条件なら既存セッションの画像を再利用します。
    /// </summary>
    public void Prepare(Bitmap source, ConversionOptions options) {
        if (options.CropAngleDegrees is < 0 or > 360) {
            throw new ArgumentException("範囲角度は0～360度の整数で指定してください。");
        }

        // Values that cannot affect the canvas are zeroed or defaulted so they do not force a
        // rebuild: the size is 0 for OriginalSize, the thresholds count only with AutoAdjust, the
        // levels and pale settings are ignored under AutoAdjust, and an angle of 360 folds to 0.
        var nextKey = new PreparationKey(source, options.CropRegion,
            options.ResizeMode == ResizeMode.OriginalSize ? 0 : options.ScreenWidth,
            options.ResizeMode == ResizeMode.OriginalSize ? 0 : options.ScreenHeight, options.ResizeMode,
            options.SaturationPercent, options.AutoAdjust,
            !options.AutoAdjust && options.AutoLevels,
            !options.AutoAdjust && options.PaleCorrection,
            !options.AutoAdjust && options.PaleCorrection ? options.PaleStrengthPercent : 0,
            !options.AutoAdjust && options.PaleCorrection ? options.PaleMode : default,
            options.OffsetX, options.OffsetY,
            options.AutoAdjust && options.Method.Kind == ConversionKind.Mesh,
            options.AutoAdjust ? options.RedThreshold : 0, options.AutoAdjust ? options.GreenThreshold : 0,
            options.AutoAdjust ? options.BlueThreshold : 0,
            options.AutoAdjust || options.AutoLevels ? options.LevelsStrengthPercent : 0,
            options.AutoAdjust || options.AutoLevels ? options.LevelsMidtonePercent : 0,
            options.ResizeFilter, options.CropAngleDegrees % 360);
        if (prepared is null || preparationKey != nextKey) {
            // The new bitmap is built before the old one is disposed, so if PrepareBitmap throws,
            // the previous canvas and key stay intact.
            Bitmap next = converter.PrepareBitmap(source, options);
            prepared?.Dispose();
            prepared = next;
            preparationKey = nextKey;
            screens.Clear();
        }

        options.ScreenWidth = prepared.Width / 8;
        options.ScreenHeight = prepared.Height / 8;
    }

    /// <summary>
    /// セッション済みのキャンバス画像、または必要に応じて新規作成した画像から変換します。
    /// </summary>
    public Mz700Screen Convert(Bitmap source, ConversionOptions options) {
        options.FontMode = converter.ResolveFontMode(options.FontMode);
        Prepare(source, options);
        var nextMatchKey = new MatchKey(options.FontMode, options.RedThreshold, options.GreenThreshold, options.BlueThreshold, options.CommonBackgroundColor);
        if (matchKey != nextMatchKey) {
            // キャラクターマッチング結果に直接影響する条件だけクリアします。
            screens.Clear();
            matchKey = nextMatchKey;
        }
        if (!screens.TryGetValue(options.Method.Kind, out Mz700Screen? screen)) {
            // prepared cannot be null here, because the Prepare call just above has set it.
            screen = converter.ConvertPreparedBitmap(prepared!, options);
            screens.Add(options.Method.Kind, screen);
        }

        return screen;
    }

    /// <summary>
    /// キャンバス画像と結果を破棄し、次回変換で原画像から作り直させます。
    /// </summary>
    public void Reset() {
        prepared?.Dispose();
        prepared = null;
        preparationKey = null;
        matchKey = null;
        screens.Clear();
    }

    /// <summary>
    /// Dispose only resets, so the session stays usable afterwards and rebuilds from the source on
    /// the next call.
    /// </summary>
    public void Dispose() => Reset();

    private sealed record PreparationKey(Bitmap Source, Rectangle? Crop, int Width, int Height,
        ResizeMode Resize, int Saturation, bool AutoAdjust, bool AutoLevels, bool PaleCorrection,
        int PaleStrength, PaleCorrectionMode PaleMode, int OffsetX, int OffsetY, bool AutoMesh, int AutoRed, int AutoGreen, int AutoBlue, int LevelsStrength,
        int LevelsMidtone, ResizeFilter Filter, int CropAngle);

    private sealed record MatchKey(FontMode Font, int Red, int Green, int Blue, int Background);
}

/*
 * Stores a named set of conversion options together with the preview transforms and an optional
 * size. IsValid accepts a preset only under these conditions: the name is non-blank and at most 80
 * characters, and the transforms are limited to the four that CliParameters.Format can emit. Every
 * enum option must also hold a defined value, and each numeric option must lie within its fixed
 * range. A crop region must have a non-negative origin and a positive size; a missing crop passes.
 */
using System.Drawing;

namespace MZ700GraphicConverterCs;

public sealed record ParameterPreset(
    string Name,
    ConversionOptions Options,
    RotateFlipType[] Transforms,
    Size? SourceSize = null)
{
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Name) &&
        Name.Length <= 80 &&
        Options is not null &&
        Transforms is not null &&
        Transforms.All(x => x is RotateFlipType.Rotate90FlipNone or RotateFlipType.Rotate270FlipNone
            or RotateFlipType.RotateNoneFlipX or RotateFlipType.RotateNoneFlipY) &&
        Options.Method is not null &&
        Enum.IsDefined(Options.Method.Kind) &&
        Enum.IsDefined(Options.FontMode) &&
        Enum.IsDefined(Options.ResizeMode) &&
        Enum.IsDefined(Options.ResizeFilter) &&
        Enum.IsDefined(Options.PaleMode) &&
        Options.ScreenWidth is >= 1 and <= 512 &&
        Options.ScreenHeight is >= 1 and <= 512 &&
        Options.RedThreshold is >= 0 and <= 255 &&
        Options.GreenThreshold is >= 0 and <= 255 &&
        Options.BlueThreshold is >= 0 and <= 255 &&
        Options.SaturationPercent is >= 0 and <= 300 &&
        Options.PngZoom is >= 1 and <= 16 &&
        Options.PaleStrengthPercent is >= 0 and <= 100 &&
        Options.CropAngleDegrees is >= 0 and <= 360 &&
        Options.LevelsStrengthPercent is >= 0 and <= 100 &&
        Options.LevelsMidtonePercent is >= 1 and <= 99 &&
        (Options.CropRegion is not { } region || (region.X >= 0 && region.Y >= 0 && region.Width > 0 && region.Height > 0));

    /// <summary>
    /// Any view that shows the record as text shows just the preset name.
    /// </summary>
    public override string ToString() => Name;
}

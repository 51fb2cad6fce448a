/*
 * Builds one space-separated command line for the MZ700 converter from ConversionOptions, giving
 * each option a flag and writing every number in invariant culture. The crop rectangle is drawn on
 * the transformed preview. When the transforms and a size are both supplied, the rectangle is
 * first mapped back to the untransformed input. The crop angle is mirrored back whenever
 * transforms are given. The transforms are then appended in their original order. Inverse supplies
 * the undo step for each transform.
 */
using System.Drawing;
using System.Globalization;

namespace MZ700GraphicConverterCs;

public static class CliParameters
{
    public static string Format(
        ConversionOptions options,
        IReadOnlyList<RotateFlipType>? transforms = null,
        Size? sourceSize = null)
    {
        // Any method kind not listed here, including an undefined value, is emitted as "pmm".
        string method = options.Method.Kind switch
        {
            ConversionKind.PatternMatch => "pm",
            ConversionKind.SemiGraphic => "semi",
            ConversionKind.Mesh => "mesh",
            _ => "pmm"
        };
        var arguments = new List<string>
        {
            options.FontMode == FontMode.European ? "-EU" : "-JP",
            "-c", method,
            "-tr", Invariant(options.RedThreshold),
            "-tg", Invariant(options.GreenThreshold),
            "-tb", Invariant(options.BlueThreshold),
            "-resize_mode", Invariant((int)options.ResizeMode),
            "-resize_filter", options.ResizeFilter.ToString().ToLowerInvariant(),
            "-screen_size", Invariant(options.ScreenWidth), Invariant(options.ScreenHeight),
            "-saturation", Invariant(options.SaturationPercent),
            "-z", Invariant(options.PngZoom)
        };
        Rectangle? region = options.CropRegion;
        // The rectangle is remapped only when the region, the transforms and the size are all
        // present; otherwise it is emitted exactly as stored.
        if (region is { } crop && transforms is not null && sourceSize is { } currentSize)
        {
            // The last transform applied must be undone first, so the list is walked backwards,
            // and currentSize always holds the frame the crop currently lies in.
            foreach (var transform in transforms.Reverse())
            {
                // CropRegion is defined on the transformed preview.  The MZ700
                // CLI always crops first and transforms afterwards, so undo each
                // visual transform back to the original input geometry.
                crop = ImageProcessing.TransformRegion(currentSize, crop, Inverse(transform));
                // Flips keep the dimensions, but a quarter turn swaps them: for example, 640x400
                // becomes 400x640 after a rotation is undone.
                if (transform is RotateFlipType.Rotate90FlipNone or RotateFlipType.Rotate270FlipNone)
                {
                    currentSize = new Size(currentSize.Height, currentSize.Width);
                }
            }
            region = crop;
        }
        if (region is { } cropped)
        {
            arguments.AddRange(new[] { "-crop", Invariant(cropped.X), Invariant(cropped.Y), Invariant(cropped.Width), Invariant(cropped.Height) });
        }
        int angle = options.CropAngleDegrees;
        // The angle is undone as well: each flip mirrors it, quarter turns keep it.
        if (transforms is not null && transforms.Count(transform => transform is RotateFlipType.RotateNoneFlipX or RotateFlipType.RotateNoneFlipY) % 2 == 1)
        {
            angle = (360 - angle) % 360;
        }
        // A zero angle adds no flag. A stored 360 with an odd flip count also drops out, since
        // (360 - 360) % 360 is 0.
        if (angle != 0)
        {
            arguments.AddRange(new[] { "-crop_angle", Invariant(angle) });
        }
        if (transforms is not null)
        {
            foreach (var transform in transforms)
            {
                // Only the two quarter turns and the two flips map to CLI flags; any other
                // RotateFlipType, such as a 180 degree turn, throws.
                arguments.AddRange(transform switch
                {
                    RotateFlipType.Rotate90FlipNone => new[] { "-rotate", "right" },
                    RotateFlipType.Rotate270FlipNone => new[] { "-rotate", "left" },
                    RotateFlipType.RotateNoneFlipX => new[] { "-flip", "horizontal" },
                    RotateFlipType.RotateNoneFlipY => new[] { "-flip", "vertical" },
                    _ => throw new ArgumentException("Unsupported transform.")
                });
            }
        }
        if (options.AutoLevels)
        {
            arguments.AddRange(new[] { "-auto_levels", "-levels_strength", Invariant(options.LevelsStrengthPercent), "-levels_midtone", Invariant(options.LevelsMidtonePercent) });
        }
        if (options.PaleCorrection)
        {
            arguments.AddRange(new[] { "-pale_correction", "-pale_strength", Invariant(options.PaleStrengthPercent), "-pale_mode", options.PaleMode == PaleCorrectionMode.Luminance ? "luminance" : "rgb" });
        }
        return string.Join(" ", arguments);
    }

    /// <summary>
    /// A quarter turn is undone by the opposite quarter turn. Flips are their own inverse, and any
    /// other value comes back unchanged.
    /// </summary>
    public static RotateFlipType Inverse(RotateFlipType transform) => transform switch
    {
        RotateFlipType.Rotate90FlipNone => RotateFlipType.Rotate270FlipNone,
        RotateFlipType.Rotate270FlipNone => RotateFlipType.Rotate90FlipNone,
        _ => transform
    };

    /// <summary>
    /// Formatting with the invariant culture keeps the digits and the minus sign independent of the
    /// user's locale.
    /// </summary>
    internal static string Invariant(int value) => value.ToString(CultureInfo.InvariantCulture);
}

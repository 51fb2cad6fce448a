/*
 * Crops, hit-tests and reorients rectangular selections that may be rotated by a whole number of
 * degrees about their own centre. SelectionCorners gives the rotated polygon, which
 * SelectionContains tests points against. CropSelection draws that area upright into a new 24-bit
 * bitmap. SelectionContains and CropSelection both take an angle that is a multiple of 360 as
 * plain axis-aligned work. LoadDetached copies a file image into a bitmap kept after the
 * file-backed one is disposed. Apply flips or quarter-turns a bitmap in place and remaps its
 * selection to match.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MZ700GraphicConverterCs;

public static class ImageProcessing
{
    public static PointF[] SelectionCorners(Rectangle region, int angle)
    {
        PointF[] corners =
        [
            new(region.Left, region.Top),
            new(region.Right, region.Top),
            new(region.Right, region.Bottom),
            new(region.Left, region.Bottom)
        ];
        using Matrix matrix = new();
        // Positive angles turn clockwise in y-down pixel space about the region centre; e.g.
        // region (0,0,10,10) at 90 moves corner (0,0) to (10,0).
        matrix.RotateAt(angle % 360, new PointF(region.X + region.Width / 2f, region.Y + region.Height / 2f));
        matrix.TransformPoints(corners);
        return corners;
    }

    public static bool SelectionContains(Rectangle region, int angle, Point point)
    {
        if (angle % 360 == 0)
        {
            // Right and Bottom edges count as outside here.
            return region.Contains(point);
        }

        using GraphicsPath path = new();
        path.AddPolygon(SelectionCorners(region, angle));
        // Offsetting by half a pixel tests the pixel's centre, so edge pixels count only when
        // mostly covered.
        return path.IsVisible(point.X + 0.5f, point.Y + 0.5f);
    }

    public static Bitmap CropSelection(Bitmap source, Rectangle region, int angle, ResizeFilter filter)
    {
        // The crop keeps the unrotated selection size; pixels the rotated source does not cover
        // stay black from Clear.
        Bitmap crop = new(region.Width, region.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            using Graphics graphics = Graphics.FromImage(crop);
            graphics.Clear(Color.Black);
            if (angle % 360 == 0)
            {
                graphics.DrawImage(source, new Rectangle(0, 0, region.Width, region.Height), region, GraphicsUnit.Pixel);
            }
            else
            {
                graphics.InterpolationMode = filter switch
                {
                    ResizeFilter.Bilinear => InterpolationMode.HighQualityBilinear,
                    ResizeFilter.Nearest => InterpolationMode.NearestNeighbor,
                    _ => InterpolationMode.HighQualityBicubic
                };
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                // GDI+ prepends each transform, so source points are first moved so the region
                // centre is at the origin, then rotated back by the selection angle, then placed
                // at the crop centre.
                graphics.TranslateTransform(region.Width / 2f, region.Height / 2f);
                graphics.RotateTransform(-(angle % 360));
                graphics.TranslateTransform(-(region.X + region.Width / 2f), -(region.Y + region.Height / 2f));
                // The whole source is drawn and the crop's bounds clip it to the selection.
                graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
            }

            return crop;
        }
        catch
        {
            crop.Dispose();
            throw;
        }
    }

    public static Bitmap LoadDetached(string path)
    {
        using Bitmap sourceImage = new(path);
        // The copy stays usable after the using block disposes the file-backed source.
        Bitmap image = new(sourceImage);
        try
        {
            if (float.IsFinite(sourceImage.HorizontalResolution) &&
                float.IsFinite(sourceImage.VerticalResolution) &&
                sourceImage.HorizontalResolution > 0 &&
                sourceImage.VerticalResolution > 0)
            {
                image.SetResolution(sourceImage.HorizontalResolution, sourceImage.VerticalResolution);
            }

            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    public static Rectangle? Apply(Bitmap image, Rectangle? region, RotateFlipType transform)
    {
        Rectangle crop = region ?? new Rectangle(0, 0, image.Width, image.Height);
        // Must run before RotateFlip, since TransformRegion needs the pre-transform size.
        var cropped = TransformRegion(image.Size, crop, transform);
        image.RotateFlip(transform);
        return region is null ? null : cropped;
    }

    /// <summary>
    /// E.g. a 100x50 image with crop (10,5,20,10) under Rotate90 gives (50-15, 10, 10, 20) =
    /// (35,10,10,20); any other transform throws.
    /// </summary>
    public static Rectangle TransformRegion(Size image, Rectangle crop, RotateFlipType transform) =>
        transform switch
        {
            RotateFlipType.Rotate90FlipNone => new Rectangle(image.Height - crop.Bottom, crop.X, crop.Height, crop.Width),
            RotateFlipType.Rotate270FlipNone => new Rectangle(crop.Y, image.Width - crop.Right, crop.Height, crop.Width),
            RotateFlipType.RotateNoneFlipX => new Rectangle(image.Width - crop.Right, crop.Y, crop.Width, crop.Height),
            RotateFlipType.RotateNoneFlipY => new Rectangle(crop.X, image.Height - crop.Bottom, crop.Width, crop.Height),
            _ => throw new ArgumentException("対応していない画像加工です。", nameof(transform))
        };
}

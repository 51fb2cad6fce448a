/*
 * Implements a zoomed picture box that lets the user draw, move and rotate a rectangular selection
 * over its image, with the selection kept in image pixels rather than screen pixels. Mouse-down
 * picks the gesture. A press on the round handle starts a rotation. A press inside a selection
 * that is rotated or smaller than the whole image starts a move. Any other press on the image
 * starts a new rectangle. Mouse-move updates Selection or SelectionAngle while the mouse is
 * captured, and mouse-up applies the final position, clears the gesture state and raises
 * SelectionChanged. Painting shades the image outside the selection polygon and draws its outline
 * and rotation handle.
 */
using System.ComponentModel;

namespace MZ700GraphicConverterCs;

public sealed partial class SelectionPictureBox : PictureBox
{
    /// <summary>
    /// Image pixel where the current move or new-rectangle drag began; null when no such drag is
    /// active.
    /// </summary>
    private Point? anchor;
    /// <summary>
    /// Selection as it was at mouse-down when the drag moves it; null when the drag draws a new
    /// rectangle instead.
    /// </summary>
    private Rectangle? movingSelection;

    public event EventHandler? SelectionChanged;
    public event EventHandler? SelectionAngleChanged;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Rectangle? Selection
    {
        get => selection;
        set
        {
            selection = value;
            Invalidate();
        }
    }

    private Rectangle? selection;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int SelectionAngle
    {
        get => selectionAngle;
        set
        {
            // C# remainder keeps the sign, so a negative value stays negative here, while rotation
            // drags only ever supply 0..359.
            selectionAngle = value % 360;
            Invalidate();
        }
    }

    private int selectionAngle;
    /// <summary>
    /// Pointer direction in radians from the selection centre when a rotation drag began; non-null
    /// only while rotating.
    /// </summary>
    private double? rotationStartDirection;
    private int rotationStartAngle;

    public SelectionPictureBox()
    {
        SizeMode = PictureBoxSizeMode.Zoom;
        Cursor = Cursors.Cross;
        DoubleBuffered = true;
    }

    private RectangleF ImageBounds()
    {
        if (Image is null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return RectangleF.Empty;

        // The image is fitted whole and centred: a 640x200 image in a 320x200 client gives scale
        // 0.5 and a 320x100 area with 50 px above and below.
        var scale = Math.Min(ClientSize.Width / (float)Image.Width, ClientSize.Height / (float)Image.Height);
        var width = Image.Width * scale;
        var height = Image.Height * scale;
        return new((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
    }

    private Point ImagePoint(Point point)
    {
        var bounds = ImageBounds();
        // Client points outside the drawn image are clamped to the nearest edge pixel; callers
        // must ensure Image is set.
        return new(Math.Clamp((int)Math.Floor((point.X - bounds.X) * Image!.Width / bounds.Width), 0, Image.Width - 1),
            Math.Clamp((int)Math.Floor((point.Y - bounds.Y) * Image.Height / bounds.Height), 0, Image.Height - 1));
    }

    private PointF SelectionCenter()
    {
        var rect = selection!.Value;
        var bounds = ImageBounds();
        // Zoom scales both axes equally, so the width ratio serves for Y as well.
        var scale = bounds.Width / Image!.Width;
        return new(bounds.X + (rect.X + rect.Width / 2f) * scale, bounds.Y + (rect.Y + rect.Height / 2f) * scale);
    }

    private float HandleRadius => 6 * DeviceDpi / 96f;

    private PointF RotationHandle()
    {
        var center = SelectionCenter();
        var angle = selectionAngle * Math.PI / 180;
        // The handle sits half the selection height plus 24 DPI-scaled pixels from the centre, at
        // 0 degrees straight up, then is clamped to stay inside the client area.
        var distance = selection!.Value.Height / 2f * ImageBounds().Width / Image!.Width
            + 24 * DeviceDpi / 96f;
        var margin = HandleRadius + 3;
        return new(Math.Clamp(center.X + (float)Math.Sin(angle) * distance,
            margin, Math.Max(margin, ClientSize.Width - margin)),
            Math.Clamp(center.Y - (float)Math.Cos(angle) * distance,
            margin, Math.Max(margin, ClientSize.Height - margin)));
    }

    private bool OverRotationHandle(Point point)
    {
        if (selection is null || Image is null) return false;
        var handle = RotationHandle();
        // The hit area is 5 DPI-scaled pixels wider than the drawn handle.
        var radius = HandleRadius + 5 * DeviceDpi / 96f;
        return Math.Pow(point.X - handle.X, 2) + Math.Pow(point.Y - handle.Y, 2) <= radius * radius;
    }

    private double RotationDirection(Point point)
    {
        var center = SelectionCenter();
        return Math.Atan2(point.Y - center.Y, point.X - center.X);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The handle is tested first, so it wins over a press that is also inside the selection.
        if (e.Button == MouseButtons.Left && OverRotationHandle(e.Location))
        {
            rotationStartDirection = RotationDirection(e.Location);
            rotationStartAngle = selectionAngle;
            anchor = null;
            movingSelection = null;
            Cursor = Cursors.Hand;
            Capture = true;
            return;
        }
        if (e.Button != MouseButtons.Left || Image is null || !ImageBounds().Contains(e.Location)) return;
        anchor = ImagePoint(e.Location);
        // A full-image selection at 0 degrees cannot be moved, so pressing on it starts a new
        // rectangle.
        movingSelection = selection is { } rect
            && (selectionAngle != 0 || rect != new Rectangle(0, 0, Image.Width, Image.Height))
            && ImageProcessing.SelectionContains(rect, selectionAngle, anchor.Value)
            ? rect : null;
        Cursor = movingSelection is null ? Cursors.Cross : Cursors.SizeAll;
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Image is null) return;
        if (rotationStartDirection is { } start)
        {
            var center = SelectionCenter();
            // Skips positions on the centre itself, where the pointer direction is undefined.
            if (Math.Abs(e.X - center.X) + Math.Abs(e.Y - center.Y) < 1) return;
            // Adds the swept angle to the starting angle and wraps to 0..359: starting at 10 and
            // sweeping -30 gives -20, then -20 % 360 + 360 = 340.
            var angle = ((int)Math.Round(rotationStartAngle + (RotationDirection(e.Location) - start)
                * 180 / Math.PI) % 360 + 360) % 360;
            if (angle == selectionAngle) return;
            SelectionAngle = angle;
            SelectionAngleChanged?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (anchor is null)
        {
            if (OverRotationHandle(e.Location)) Cursor = Cursors.Hand;
            else Cursor = ImageBounds().Contains(e.Location) && selection is { } rect
                && (selectionAngle != 0 || rect != new Rectangle(0, 0, Image.Width, Image.Height))
                && ImageProcessing.SelectionContains(rect, selectionAngle, ImagePoint(e.Location))
                ? Cursors.SizeAll : Cursors.Cross;
            return;
        }
        var point = ImagePoint(e.Location);
        if (movingSelection is { } moving)
        {
            // A move keeps the size and clamps the origin so the unrotated rectangle stays inside
            // the image.
            Selection = new Rectangle(Math.Clamp(moving.X + point.X - anchor.Value.X, 0, Image.Width - moving.Width),
                Math.Clamp(moving.Y + point.Y - anchor.Value.Y, 0, Image.Height - moving.Height),
                moving.Width,
                moving.Height);
            return;
        }
        // Both end pixels are included, hence the +1: dragging from (5,5) to (2,8) gives left 2,
        // top 5, width 4, height 4.
        Selection = Rectangle.FromLTRB(Math.Min(anchor.Value.X, point.X), Math.Min(anchor.Value.Y, point.Y),
            Math.Max(anchor.Value.X, point.X) + 1, Math.Max(anchor.Value.Y, point.Y) + 1);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || (anchor is null && rotationStartDirection is null)) return;
        // Applies the release position before the gesture state is cleared.
        OnMouseMove(e);
        anchor = null;
        movingSelection = null;
        rotationStartDirection = null;
        // Releasing capture raises OnMouseCaptureChanged, but the state is already cleared, so
        // nothing is reverted or reported twice.
        Capture = false;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Capture lost other than by a normal release cancels the gesture. A rotation returns to
        // its starting angle, while a move or a new selection keeps its last position and is
        // reported as a release would.
        if (Capture) return;
        if (rotationStartDirection is not null)
        {
            SelectionAngle = rotationStartAngle;
            SelectionAngleChanged?.Invoke(this, EventArgs.Empty);
            rotationStartDirection = null;
        }
        var dragged = anchor is not null;
        anchor = null;
        movingSelection = null;
        if (dragged) SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Image is null || selection is not { } rect) return;
        var bounds = ImageBounds();
        var scale = bounds.Width / Image.Width;
        var corners = ImageProcessing.SelectionCorners(rect, selectionAngle)
            .Select(point => new PointF(bounds.X + point.X * scale, bounds.Y + point.Y * scale)).ToArray();
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddPolygon(corners);
        using var shade = new SolidBrush(Color.FromArgb(110, Color.Black));
        // The area of the image outside the selection polygon is dimmed with translucent black.
        using var outside = new Region(bounds);
        outside.Exclude(path);
        e.Graphics.FillRegion(shade, outside);
        using var outer = new Pen(Color.White, 2);
        using var inner = new Pen(Color.Black, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        e.Graphics.DrawPath(outer, path);
        e.Graphics.DrawPath(inner, path);
        using var angle = new Pen(Color.DeepSkyBlue, 3);
        // The edge between the first two corners is drawn thicker in blue, and the handle line
        // starts from its midpoint.
        e.Graphics.DrawLine(angle, corners[0], corners[1]);
        var handle = RotationHandle();
        var topCenter = new PointF((corners[0].X + corners[1].X) / 2,
            (corners[0].Y + corners[1].Y) / 2);
        // Anti-aliasing applies only to the handle; restoring the state leaves other drawing
        // settings unchanged.
        var graphicsState = e.Graphics.Save();
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.DrawLine(angle, topCenter, handle);
        using var handleBrush = new SolidBrush(Color.DeepSkyBlue);
        var handleBounds = new RectangleF(handle.X - HandleRadius, handle.Y - HandleRadius,
            HandleRadius * 2, HandleRadius * 2);
        e.Graphics.FillEllipse(handleBrush, handleBounds);
        e.Graphics.DrawEllipse(outer, handleBounds);
        e.Graphics.Restore(graphicsState);
    }
}

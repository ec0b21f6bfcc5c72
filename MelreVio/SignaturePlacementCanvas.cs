/*
 * Interactive preview for placing a signature on a PDF page. It renders the PDF's first page
 * faintly, draws the chosen signature image inside a frame, and lets the user drag the frame or
 * resize it from its corner grip. All geometry is recomputed from the control size on each paint
 * and mouse event through PageBounds, FrameBounds and GripBounds, so painting and hit-testing
 * agree. SetPlacement is the one place that clamps the stored fractions, and both callers and
 * dragging go through it.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace MelreVio;

/// <summary>
/// Shows the page with the signature frame on it. Placement values are fractions of the visible
/// page (0..1), the unit PdfSignatureStamp and the settings use.
/// </summary>
internal sealed class SignaturePlacementCanvas : Control
{
    /// <summary>
    /// Smallest width or height fraction, matching the lower bound the upload dialog accepts.
    /// </summary>
    private const double MinimumFraction = 0.02;
    private const int GripSize = 14;
    /// <summary>
    /// Used only for its aspect ratio when there is no rendered page.
    /// </summary>
    private static readonly Size A4 = new(210, 297);

    private double _x;
    private double _y;
    private double _width;
    private double _height;
    private Bitmap? _signature;
    private Bitmap? _page;
    /// <summary>
    /// Drag state: the mode chosen on press, the mouse point at press and the placement at press.
    /// Moves are computed from these start values, not step by step.
    /// </summary>
    private DragMode _drag;
    private Point _dragStart;
    private (double X, double Y, double Width, double Height) _dragFrom;

    /// <summary>
    /// These return fractions 0..1, as stored by SetPlacement.
    /// </summary>
    public double XPercent => _x;
    public double YPercent => _y;
    public double WidthPercent => _width;
    public double HeightPercent => _height;

    public SignaturePlacementCanvas()
    {
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = Color.FromArgb(3, 12, 28);
    }

    public void SetPlacement(double x, double y, double width, double height)
    {
        // Size is clamped first so the position range is known: x 0.9 with width 0.25 becomes x
        // 0.75, keeping the frame inside the page.
        _width = Math.Clamp(width, MinimumFraction, 1);
        _height = Math.Clamp(height, MinimumFraction, 1);
        _x = Math.Clamp(x, 0, 1 - _width);
        _y = Math.Clamp(y, 0, 1 - _height);
        Invalidate();
    }

    public void SetSignature(string path)
    {
        // The old bitmap is disposed before loading; a missing file simply leaves no signature.
        _signature?.Dispose();
        _signature = null;
        if (File.Exists(path))
        {
            // An unreadable image leaves the frame empty, as in the upload dialog's preview.
            try
            {
                _signature = PdfSignatureStamp.CreateCleanSignatureBitmap(path);
            }
            catch
            {
                _signature = null;
            }
        }

        Invalidate();
    }

    public void SetPdfPreview(string path)
    {
        _page?.Dispose();
        _page = null;
        try
        {
            // DocLib.Instance is a process-wide singleton: disposing it would shut PDFium down.
            using var document = DocLib.Instance.GetDocReader(path, new PageDimensions(1.5));
            // Only the first page is rendered, whatever page the signature goes on.
            using var reader = document.GetPageReader(0);
            // Bytes come four per pixel with alpha fourth, which the loop below scales to 35%, so
            // 255 becomes 89.
            var pixels = reader.GetImage();
            // PDFium leaves unpainted pixels transparent; lowering every alpha shows the PDF
            // faintly over the white page.
            for (var index = 3; index < pixels.Length; index += 4)
                pixels[index] = (byte)(pixels[index] * 35 / 100);
            var page = new Bitmap(reader.GetPageWidth(), reader.GetPageHeight(), PixelFormat.Format32bppArgb);
            var data = page.LockBits(new Rectangle(Point.Empty, page.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // Copied row by row because the bitmap stride can be wider than width times four.
            for (var row = 0; row < page.Height; row++)
                Marshal.Copy(pixels, row * page.Width * 4, data.Scan0 + row * data.Stride, page.Width * 4);
            page.UnlockBits(data);
            _page = page;
        }
        catch
        {
            // Any failure leaves no page, so PageBounds falls back to the A4 aspect.
            _page = null;
        }

        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        var page = PageBounds();
        graphics.FillRectangle(Brushes.White, page);
        if (_page is not null)
            graphics.DrawImage(_page, page);

        var frame = FrameBounds(page);
        // The signature is placed within the frame by FitInside and drawn under the translucent
        // fill and dashed border.
        if (_signature is not null)
            graphics.DrawImage(_signature, PdfSignatureStamp.FitInside(_signature.Size, frame));

        using var fill = new SolidBrush(Color.FromArgb(40, 38, 215, 255));
        using var pen = new Pen(Color.FromArgb(38, 215, 255), 2F) { DashStyle = DashStyle.Dash };
        using var grip = new SolidBrush(Color.FromArgb(255, 221, 61));
        graphics.FillRectangle(fill, frame);
        graphics.DrawRectangle(pen, frame.X, frame.Y, frame.Width, frame.Height);
        graphics.FillRectangle(grip, GripBounds(frame));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            var frame = FrameBounds(PageBounds());
            // The grip is tested first because it overlaps the frame's corner; a press outside
            // both starts no drag.
            _drag = GripBounds(frame).Contains(e.Location) ? DragMode.Resize
                : frame.Contains(e.Location) ? DragMode.Move
                : DragMode.None;
            _dragStart = e.Location;
            _dragFrom = (_x, _y, _width, _height);
            // Capture keeps mouse moves coming when the pointer leaves the control mid-drag.
            Capture = _drag != DragMode.None;
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag == DragMode.None)
        {
            var frame = FrameBounds(PageBounds());
            Cursor = GripBounds(frame).Contains(e.Location) ? Cursors.SizeNWSE
                : frame.Contains(e.Location) ? Cursors.SizeAll
                : Cursors.Default;
        }
        else
        {
            var page = PageBounds();
            // Mouse travel becomes a page fraction: 40 px on a 400 px wide page is 0.1.
            var dx = (e.X - _dragStart.X) / (double)page.Width;
            var dy = (e.Y - _dragStart.Y) / (double)page.Height;
            var (x, y, width, height) = _dragFrom;
            // Move keeps the size and shifts by the mouse fraction. Resize caps width at 1 - x and
            // height at 1 - y so the frame never shifts, while SetPlacement still enforces the
            // 0.02 minimum.
            if (_drag == DragMode.Move)
                SetPlacement(x + dx, y + dy, width, height);
            else
                SetPlacement(x, y, Math.Min(width + dx, 1 - x), Math.Min(height + dy, 1 - y));
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _drag = DragMode.None;
        Capture = false;
        base.OnMouseUp(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _signature?.Dispose();
            _page?.Dispose();
        }

        base.Dispose(disposing);
    }

    private RectangleF PageBounds()
    {
        // The page keeps the PDF's aspect (A4 when no PDF could be read) and is centred with a
        // 16 px margin.
        var size = _page?.Size ?? A4;
        // Example: a 432 x 329 control with A4 gives scale min(400/210, 297/297) = 1, a 210 x 297
        // page at (111, 16); Max(1, …) keeps the scale positive on a tiny control.
        var scale = Math.Min(Math.Max(1, Width - 32) / (float)size.Width, Math.Max(1, Height - 32) / (float)size.Height);
        var width = size.Width * scale;
        var height = size.Height * scale;
        return new RectangleF((Width - width) / 2, (Height - height) / 2, width, height);
    }

    private RectangleF FrameBounds(RectangleF page) => new(
        page.X + (float)(_x * page.Width),
        page.Y + (float)(_y * page.Height),
        (float)(_width * page.Width),
        (float)(_height * page.Height));

    /// <summary>
    /// A 14 px square centred on the frame's bottom-right corner, so half of it lies outside the
    /// frame.
    /// </summary>
    private static RectangleF GripBounds(RectangleF frame) =>
        new(frame.Right - GripSize / 2f, frame.Bottom - GripSize / 2f, GripSize, GripSize);

    private enum DragMode
    {
        None,
        Move,
        Resize
    }
}

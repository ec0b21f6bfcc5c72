/*
 * Shows a modal dialog where the user draws a signature with the mouse and exports it as a PNG
 * with a transparent background. The dialog closes with OK only when the canvas holds at least one
 * stroke with two or more points; the caller then calls SaveSignature, which passes the path to
 * the canvas. The canvas records each mouse drag as a list of points, repaints them live, and on
 * export crops the image to the ink plus a margin.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelreVio;

internal sealed class SignatureDrawDialog : Form
{
    /// <summary>
    /// The dialog owns this canvas, which holds all drawn strokes, so SaveSignature must be called
    /// before the dialog is disposed.
    /// </summary>
    private readonly SignatureDrawCanvas _canvas = new();

    public SignatureDrawDialog()
    {
        Text = "Dessiner la signature";
        Width = 820;
        Height = 480;
        MinimumSize = new Size(680, 380);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(5, 18, 42);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), BackColor = Color.Transparent };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        Controls.Add(panel);

        panel.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Dessine la signature a la souris, puis valide. Le fond sera transparent dans le PDF.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(188, 210, 232), Font = new Font("Segoe UI", 10F, FontStyle.Bold) }, 0, 0);
        panel.Controls.Add(_canvas, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.Transparent, Padding = new Padding(0, 14, 0, 0) };
        var validate = new SendPdfButton { Text = "VALIDER", Width = 190, Height = 52 };
        // Validation uses HasInk rather than a stroke count, so a single click (a one-point
        // stroke) is not enough to close with OK.
        validate.Click += (_, _) =>
        {
            if (!_canvas.HasInk)
            {
                MessageBox.Show("Dessine d'abord une signature.", "PELDEVIK", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        };
        var clear = new Button { Text = "EFFACER", Width = 130, Height = 52, BackColor = Color.FromArgb(31, 47, 77), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        // Clearing only empties the canvas and leaves the dialog open.
        clear.Click += (_, _) => _canvas.ClearSignature();
        var cancel = new Button { Text = "ANNULER", Width = 130, Height = 52, BackColor = Color.FromArgb(31, 47, 77), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        actions.Controls.Add(validate);
        actions.Controls.Add(clear);
        actions.Controls.Add(cancel);
        panel.Controls.Add(actions, 0, 2);
    }

    /// <summary>
    /// Throws InvalidOperationException when the canvas has no stroke of two or more points, so
    /// call it only after the dialog returned OK.
    /// </summary>
    public void SaveSignature(string path) => _canvas.SaveTransparentPng(path);
}

internal sealed class SignatureDrawCanvas : Control
{
    /// <summary>
    /// Each inner list is one press-drag-release gesture, in canvas pixel coordinates; points may
    /// fall outside the control because the mouse is captured while drawing.
    /// </summary>
    private readonly List<List<PointF>> _strokes = new();
    /// <summary>
    /// Non-null only between mouse-down and mouse-up; it is the same list object as the last entry
    /// of _strokes, so appending to it extends the stored stroke.
    /// </summary>
    private List<PointF>? _currentStroke;

    /// <summary>
    /// Single-point strokes from a plain click are drawn as dots but do not count as ink.
    /// </summary>
    public bool HasInk => _strokes.Any(stroke => stroke.Count > 1);

    public SignatureDrawCanvas()
    {
        Dock = DockStyle.Fill;
        DoubleBuffered = true;
        BackColor = Color.White;
        Cursor = Cursors.Cross;
    }

    public void ClearSignature()
    {
        _strokes.Clear();
        _currentStroke = null;
        Invalidate();
    }

    public void SaveTransparentPng(string path)
    {
        if (!HasInk)
            throw new InvalidOperationException("Signature vide.");

        // Crops to the ink: inflated by 20 px on every side, clipped to the control, then raised
        // to at least 240×90. Example: ink from (100,50) to (300,120) becomes (80,30)-(320,140),
        // giving a 240×110 bitmap; ink beyond the control edges is cut off by the clip.
        var bounds = InkBounds();
        bounds.Inflate(20, 20);
        bounds.Intersect(new RectangleF(0, 0, Width, Height));
        var width = Math.Max(240, (int)Math.Ceiling(bounds.Width));
        var height = Math.Max(90, (int)Math.Ceiling(bounds.Height));

        // When the minimum size exceeds the cropped bounds, the extra room is added on the right
        // and bottom, because drawing is only offset by the bounds' top-left corner.
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The bitmap is cleared to transparent, and the white control background and dashed guide
        // line are not drawn, so only the strokes appear in the PNG.
        graphics.Clear(Color.Transparent);
        using var pen = new Pen(Color.FromArgb(255, 5, 18, 42), 4F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        foreach (var stroke in _strokes)
            DrawStroke(graphics, pen, stroke, -bounds.X, -bounds.Y);
        bitmap.Save(path, ImageFormat.Png);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var linePen = new Pen(Color.FromArgb(60, 5, 18, 42), 1F) { DashStyle = DashStyle.Dash };
        // Guide line at 70% of the control height, inset 28 px from each side; it exists only on
        // screen.
        var y = Height * 0.70F;
        e.Graphics.DrawLine(linePen, 28, y, Width - 28, y);

        using var pen = new Pen(Color.FromArgb(255, 5, 18, 42), 4F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        // Offsets are zero because on screen the points are already in control coordinates.
        foreach (var stroke in _strokes)
            DrawStroke(e.Graphics, pen, stroke, 0, 0);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _currentStroke = [e.Location];
            _strokes.Add(_currentStroke);
            // Capturing the mouse keeps move and up events arriving even if the pointer leaves the
            // control mid-stroke.
            Capture = true;
            Invalidate();
        }

        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_currentStroke is not null && Capture)
        {
            _currentStroke.Add(e.Location);
            Invalidate();
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Ends the stroke on any button release; the points stay in _strokes.
        _currentStroke = null;
        Capture = false;
        base.OnMouseUp(e);
    }

    private RectangleF InkBounds()
    {
        var points = _strokes.SelectMany(stroke => stroke).ToList();
        // Returns the whole control area when there are no points; SaveTransparentPng checks
        // HasInk first, so during export this path is not taken.
        if (points.Count == 0)
            return new RectangleF(0, 0, Width, Height);
        var left = points.Min(point => point.X);
        var top = points.Min(point => point.Y);
        var right = points.Max(point => point.X);
        var bottom = points.Max(point => point.Y);
        return RectangleF.FromLTRB(left, top, right, bottom);
    }

    private static void DrawStroke(Graphics graphics, Pen pen, List<PointF> stroke, float offsetX, float offsetY)
    {
        // DrawLines needs at least two points, so a one-point stroke is drawn as a 1×1 ellipse (a
        // dot of pen width) and an empty stroke is skipped.
        if (stroke.Count == 1)
        {
            graphics.DrawEllipse(pen, stroke[0].X + offsetX, stroke[0].Y + offsetY, 1, 1);
            return;
        }

        if (stroke.Count < 2)
            return;
        var points = stroke.Select(point => new PointF(point.X + offsetX, point.Y + offsetY)).ToArray();
        graphics.DrawLines(pen, points);
    }
}

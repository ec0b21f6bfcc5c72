/*
 * Checks a signature placement canvas in two ways. First, how it draws a PDF preview, and that an
 * unreadable PDF gives a plain page. Second, how mouse drags move or resize its placement frame.
 * Drag raises the control's protected mouse handlers by reflection, so no real window or mouse is
 * needed. Render draws the control into a bitmap so pixels can be sampled. Frame rounds the four
 * placement fractions to two places before they are compared.
 */
using System.Reflection;

namespace MelreVio.Tests;

public sealed class SignaturePlacementCanvasTests
{
    [Fact]
    public void PreviewShowsThePdfFaintlyAndAnUnreadablePdfAsABlankPage()
    {
        var pdf = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(pdf, PdfSignatureStampTests.MinimalPdf());
            using var canvas = new SignaturePlacementCanvas { Size = new Size(300, 400) };
            canvas.SetPlacement(0.6, 0.05, 0.3, 0.1);
            canvas.SetPdfPreview(pdf);
            // The 200 x 300 pt page fits 268 x 368 px at 1.2267 px/pt: x 27..273, y 16..384. The
            // PDF's black square covers its bottom-left 74 px.
            var drawn = Render(canvas);
            // (40, 370) falls inside the square (x 27..101, y 310..384). A range of 60 to 230
            // rules out both solid black and white, so the PDF must be drawn faintly.
            Assert.InRange(drawn.GetPixel(40, 370).R, 60, 230);
            // The page centre lies outside the square and must stay near white.
            Assert.True(drawn.GetPixel(150, 200).R > 245);

            // Overwriting the same file with text makes it unreadable. The pixel that was grey
            // must turn white, so the earlier preview is not kept.
            File.WriteAllText(pdf, "not a pdf");
            canvas.SetPdfPreview(pdf);
            Assert.True(Render(canvas).GetPixel(40, 370).R > 245);
        }
        finally
        {
            File.Delete(pdf);
        }
    }

    [Fact]
    public void DragMovesTheFrameTheGripResizesItAndBothStayInsideThePageAndAtLeastTwoPercent()
    {
        // Without a PDF the page is A4 (210 x 297); a 242 x 329 canvas shows it at 1 px/mm from (16, 16).
        using var canvas = new SignaturePlacementCanvas { Size = new Size(242, 329) };
        canvas.SetPlacement(0.1, 0.1, 0.2, 0.1);
        // Maps page fractions to canvas pixels at 1 px per mm from (16, 16). For example, At(0.2,
        // 0.15) = (16 + 42, 16 + 45) = (58, 61).
        Point At(double x, double y) => new(16 + (int)Math.Round(x * 210), 16 + (int)Math.Round(y * 297));

        // (0.9, 0.9) lies outside the frame (x 0.1..0.3, y 0.1..0.2), so the press starts no drag.
        Drag(canvas, At(0.9, 0.9), At(0.5, 0.5));
        Assert.Equal(new[] { 0.1, 0.1, 0.2, 0.1 }, Frame(canvas));

        // A press inside the frame moves it by the pointer delta (0.2, 0.1), giving an origin of
        // (0.3, 0.2) with the size unchanged.
        Drag(canvas, At(0.2, 0.15), At(0.4, 0.25));
        Assert.Equal(new[] { 0.3, 0.2, 0.2, 0.1 }, Frame(canvas));

        // (0.5, 0.3) is the frame's bottom-right corner, where the grip is. Dragging far up-left
        // shrinks the frame to the 0.02 minimum.
        Drag(canvas, At(0.5, 0.3), new Point(-500, -500));
        Assert.Equal(new[] { 0.3, 0.2, 0.02, 0.02 }, Frame(canvas));

        // The shrunken frame's corner is now at (0.32, 0.22). Dragging far out grows it only to
        // the page edge: 1 - 0.3 = 0.7 and 1 - 0.2 = 0.8.
        Drag(canvas, At(0.32, 0.22), new Point(1000, 1000));
        Assert.Equal(new[] { 0.3, 0.2, 0.7, 0.8 }, Frame(canvas));

        // Y stays at 0.2 because 0.2 + 0.8 already reaches the bottom edge, while X is clamped to
        // 0.
        Drag(canvas, At(0.6, 0.6), new Point(-1000, 1000));
        Assert.Equal(new[] { 0, 0.2, 0.7, 0.8 }, Frame(canvas));
    }

    /// <summary>
    /// Rounding to two places absorbs the error from whole-pixel mouse positions.
    /// </summary>
    private static double[] Frame(SignaturePlacementCanvas canvas) =>
        new[] { canvas.XPercent, canvas.YPercent, canvas.WidthPercent, canvas.HeightPercent }.Select(value => Math.Round(value, 2)).ToArray();

    private static void Drag(SignaturePlacementCanvas canvas, Point from, Point to)
    {
        // OnMouseDown and the related handlers are protected members of Control, so they are
        // invoked by reflection with a single left-button click.
        void Raise(string name, Point at) =>
            typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(canvas, [new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0)]);
        Raise("OnMouseDown", from);
        Raise("OnMouseMove", to);
        Raise("OnMouseUp", to);
    }

    private static Bitmap Render(Control control)
    {
        var bitmap = new Bitmap(control.Width, control.Height);
        control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size));
        return bitmap;
    }
}

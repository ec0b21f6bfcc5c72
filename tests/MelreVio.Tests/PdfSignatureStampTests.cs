/*
 * Checks PDF signature stamping by building small PDFs, stamping them, and reading the output back
 * both as text and as rendered pixels. MinimalPdf writes a one-page file with an exact
 * cross-reference table, and the upload dialog test also uses it as its PDF. WriteSignature draws
 * a bar image to use as the signature. Each test works in its own temporary folder, which Dispose
 * removes. Pages are rendered by Docnet at scale 2, so a 200 pt side becomes 400 px.
 */
using System.Drawing.Imaging;
using System.Text;
using System.Text.RegularExpressions;
using Docnet.Core;
using Docnet.Core.Models;

namespace MelreVio.Tests;

public sealed class PdfSignatureStampTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder named by a GUID.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stamp-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// A 200 x 300 pt one-page PDF whose content fills a black 60 pt square at the raw bottom-left
    /// corner; pageExtra goes into the page dictionary.
    /// </summary>
    internal static byte[] MinimalPdf(string pageExtra = "")
    {
        const string content = "0 0 0 rg 0 0 60 60 re f";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300]{pageExtra} /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Offsets are taken before each object header. The text is ASCII, so character counts
            // equal byte offsets.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // startxref must give the byte where the word xref begins.
        var xref = pdf.Length;
        // The count is the number of objects plus one, for the free entry 0 that heads the table.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each offset is padded to ten digits, so 9 becomes 0000000009 and every entry line has
        // the same length.
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData(" /Rotate 90")]
    public void StampedPdfAppendsRevisionAndDrawsTheStampWhereItWasPlacedOnTheVisiblePage(string rotate)
    {
        var input = Path.Combine(_dir, "in.pdf");
        var output = Path.Combine(_dir, "out.pdf");
        var signature = WriteSignature();
        var original = MinimalPdf(rotate);
        File.WriteAllBytes(input, original);

        // The four fractions 0.5, 0.1, 0.4 and 0.2 are checked below as a box from 0.5 to 0.9
        // across and from 0.1 to 0.3 down the visible page.
        PdfSignatureStamp.CreateStampedPdf(input, output, signature, 1, 0.5, 0.1, 0.4, 0.2, DateTimeOffset.Now);

        var stamped = File.ReadAllBytes(output);
        // The stamp is an incremental update: the original bytes must remain unchanged as a
        // prefix, with the new revision only appended.
        Assert.Equal(original, stamped.Take(original.Length).ToArray());
        var text = Encoding.ASCII.GetString(stamped);
        var tail = text.Substring(original.Length);
        // The new trailer must point back through /Prev to the old xref offset read here.
        var oldStartxref = Regex.Match(Encoding.ASCII.GetString(original), @"startxref\n(\d+)").Groups[1].Value;
        Assert.Contains("/Contents [4 0 R 5 0 R]", tail);
        Assert.Contains($"/Root 1 0 R /Prev {oldStartxref}", tail);
        var xref = Regex.Match(tail, @"startxref\n(\d+)\n%%EOF\n$");
        Assert.True(xref.Success);
        // The new xref holds two one-entry subsections, one for the rewritten page 3 and one for
        // the new stream 5, and each offset must land on that object's header.
        var entries = Regex.Match(text.Substring(int.Parse(xref.Groups[1].Value)), @"^xref\n3 1\n(\d{10}) 00000 n \n5 1\n(\d{10}) 00000 n \ntrailer");
        Assert.True(entries.Success);
        Assert.StartsWith("3 0 obj", text.Substring(int.Parse(entries.Groups[1].Value)));
        Assert.StartsWith("5 0 obj", text.Substring(int.Parse(entries.Groups[2].Value)));

        // At scale 2, the 200 x 300 pt page renders as 400 x 600 px.
        using var document = DocLib.Instance.GetDocReader(output, new PageDimensions(2.0));
        Assert.Equal(1, document.GetPageCount());
        using var page = document.GetPageReader(0);
        var pixels = page.GetImage();
        int width = page.GetPageWidth(), height = page.GetPageHeight();
        // Rotation 90 shows the 200 x 300 pt page in landscape.
        Assert.Equal(rotate == "" ? 400 : 600, width);
        // Counts pixels whose alpha byte, the fourth byte of each pixel, is above 128, inside a
        // rectangle given as fractions of the rendered page.
        int InkIn(double left, double top, double right, double bottom)
        {
            var ink = 0;
            for (var y = (int)(top * height); y < (int)(bottom * height); y++)
                for (var x = (int)(left * width); x < (int)(right * width); x++)
                    if (pixels[(y * width + x) * 4 + 3] > 128) ink++;
            return ink;
        }
        // More than 100 inked pixels must fall inside the box where the stamp was placed.
        Assert.True(InkIn(0.5, 0.1, 0.9, 0.3) > 100);
        // The area right of 0.45 and below 0.35 must stay blank, so the stamp is nowhere but in
        // its box.
        Assert.Equal(0, InkIn(0.45, 0.35, 1, 1));
    }

    /// <summary>
    /// A 300 x 100 px white sheet with a black 260 x 40 px bar, so the cleaned signature is the bar
    /// with an 8 px margin.
    /// </summary>
    private string WriteSignature()
    {
        var signature = Path.Combine(_dir, "signature.png");
        using var bitmap = new Bitmap(300, 100);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.FillRectangle(Brushes.Black, 20, 30, 260, 40);
        }
        bitmap.Save(signature, ImageFormat.Png);
        return signature;
    }

    [Fact]
    public void StampKeepsTheSignatureBarItsOwnShapeOnAPortraitPage()
    {
        var input = Path.Combine(_dir, "in.pdf");
        var output = Path.Combine(_dir, "out.pdf");
        File.WriteAllBytes(input, MinimalPdf());

        // The box is 120 x 30 pt on the 200 x 300 pt page.
        PdfSignatureStamp.CreateStampedPdf(input, output, WriteSignature(), 1, 0.1, 0.1, 0.6, 0.1, DateTimeOffset.Now);

        using var document = DocLib.Instance.GetDocReader(output, new PageDimensions(2.0));
        using var page = document.GetPageReader(0);
        var pixels = page.GetImage();
        var width = page.GetPageWidth();
        // At scale 2, the 120 x 30 pt box spans columns 40 to 279 and rows 60 to 119, which are
        // exactly the ranges scanned here.
        var rows = Enumerable.Range(60, 60)
            .Select(y => Enumerable.Range(40, 240).Count(x => pixels[(y * width + x) * 4 + 3] > 128)).ToList();
        var barWidth = rows.Max();
        // Rows that are at least 90% as full as the widest row count toward the bar's height. If
        // the 276 x 56 px cleaned image were stretched to fill the 240 x 60 px box, the bar would
        // be about 226 x 43 px, a ratio near 5.3, which falls outside the range.
        var barHeight = rows.Count(ink => ink >= barWidth * 0.9);
        // The bar is 260 x 40 px, so drawn undistorted it is 6.5 times as wide as it is high.
        Assert.InRange((double)barWidth / barHeight, 5.5, 7.5);
    }

    [Fact]
    public void StampTakesAnIdAboveTheFirstPageTrailerOfALinearizedFile()
    {
        // Made by qpdf with object streams and linearization: the page tree, the font and the
        // document information (9 to 11) sit in an object stream above the plain objects, the
        // first-page trailer has /Size 12 and the one at the end /Size 2.
        var input = Path.Combine(AppContext.BaseDirectory, "data", "linearized.pdf");
        var output = Path.Combine(_dir, "out.pdf");

        PdfSignatureStamp.CreateStampedPdf(input, output, WriteSignature(), 1, 0.1, 0.1, 0.5, 0.2, DateTimeOffset.Now);

        // Everything past the input's length is the appended revision.
        var tail = Encoding.ASCII.GetString(File.ReadAllBytes(output)).Substring((int)new FileInfo(input).Length);
        // The new stream takes id 12, from the first-page trailer's /Size, rather than 2 from the
        // trailer at the end. /Size then becomes 13.
        Assert.Contains("/Contents [7 0 R 12 0 R]", tail);
        Assert.Contains("/Size 13 ", tail);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CleanSignatureDropsTheBackgroundKeepsTheInkAndTrimsToItWithMargin(bool transparentBackground)
    {
        var path = Path.Combine(_dir, "scan.png");
        using (var scan = new Bitmap(200, 100, PixelFormat.Format32bppArgb))
        using (var graphics = Graphics.FromImage(scan))
        {
            // The off-white fill stands for paper, and both it and full transparency must come out
            // as transparent background.
            graphics.Clear(transparentBackground ? Color.Transparent : Color.FromArgb(242, 240, 232));
            using var ink = new SolidBrush(Color.FromArgb(30, 32, 70));
            graphics.FillRectangle(ink, 60, 40, 80, 20);
            scan.Save(path, ImageFormat.Png);
        }

        using var clean = PdfSignatureStamp.CreateCleanSignatureBitmap(path);

        // Ink spans 80 x 20 px; the trim keeps 8 px on each side.
        Assert.Equal(new Size(96, 36), clean.Size);
        // Pixel (2, 2) lies in the 8 px margin, so it must be fully transparent.
        Assert.Equal(0, clean.GetPixel(2, 2).A);
        // Pixel (48, 18) is the centre of the ink, at 8 + 40 across and 8 + 10 down. It comes out
        // opaque in a fixed colour rather than the scanned (30, 32, 70).
        Assert.Equal(Color.FromArgb(255, 5, 18, 42), clean.GetPixel(48, 18));
    }
}

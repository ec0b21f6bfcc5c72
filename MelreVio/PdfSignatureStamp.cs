/*
 * Stamps a signature image onto one page of an existing PDF by appending an incremental update
 * after the unchanged original bytes. The PDF is read as text and scanned with regular expressions
 * for the object bodies, catalog, page tree, page box and rotation. The signature is cleaned into
 * tinted ink on transparency, trimmed, drawn with a date line onto a 1200-pixel-wide canvas,
 * reduced to a 1-bit image mask and written as an inline image in a new content stream. The page
 * object is then rewritten with that stream added to its /Contents, and a new xref section and
 * trailer, linked to the previous one through /Prev, close the file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelreVio;

internal static class PdfSignatureStamp
{
    /// <summary>
    /// Stamps the signature as an inline PDF image mask, then appends an incremental PDF
    /// revision. The original bytes are left untouched, so signatures already embedded in the
    /// source PDF remain structurally intact.
    /// </summary>
    public static void CreateStampedPdf(
        string inputPdfPath,
        string outputPdfPath,
        string signaturePath,
        int pageNumber,
        double xPercent,
        double yPercent,
        double widthPercent,
        double heightPercent,
        DateTimeOffset signedAt)
    {
        // Latin-1 maps each byte to exactly one char, so the regular expressions can scan binary
        // stream data without decoding failures.
        var original = File.ReadAllBytes(inputPdfPath);
        var text = Encoding.Latin1.GetString(original);
        // A later body for the same id overwrites an earlier one, so after earlier incremental
        // updates the last revision of each object in the file is the one used.
        var objects = ParseObjects(text);
        if (objects.Count == 0) throw new InvalidOperationException("PDF non reconnu: objets introuvables.");

        var pages = ResolvePages(text, objects);
        if (pages.Count == 0) throw new InvalidOperationException("PDF non reconnu: pages introuvables.");
        // An out-of-range page number is pulled into range rather than rejected: 0 or less selects
        // the first page, and 7 on a 3-page file gives index 2, the last page.
        var selectedPage = Math.Clamp(pageNumber - 1, 0, pages.Count - 1);
        var pageObject = objects[pages[selectedPage]];
        // Both the box and the rotation may be inherited from a /Parent node, so they are resolved
        // by walking up the page tree.
        var pageBox = ResolvePageBox(objects, pageObject.Id);
        var pageRotation = ResolvePageRotation(objects, pageObject.Id);

        // The mask is built first because the content stream needs its pixel width and height for
        // the inline image header.
        var mask = BuildStampMask(signaturePath, pageBox, pageRotation, widthPercent, heightPercent, signedAt);
        var content = BuildStampContent(mask, pageBox, pageRotation, xPercent, yPercent, widthPercent, heightPercent);
        // The new content stream takes the next free id after every parsed object and every
        // trailer's /Size, which also counts objects kept in compressed object streams. The largest
        // /Size is taken, since a linearized file ends with a small one.
        var size = Regex.Matches(text, @"/Size\s+(\d+)").Cast<Match>().Select(match => int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)).DefaultIfEmpty(0).Max();
        // For example, parsed ids up to 41 and a largest /Size of 50 give id 50, which is one past
        // the highest id that size counts.
        var contentId = Math.Max(objects.Keys.Max() + 1, size);
        // The rewritten page keeps its id and generation, so the new xref entry replaces the old
        // page object for readers.
        var pageBody = AddContentToPage(pageObject.Body, contentId);
        // The last occurrence in the text is used; without a catalog reference no valid trailer
        // can be written, so the call fails.
        var rootRef = FindLastMatch(text, @"/Root\s+(\d+\s+\d+\s+R)");
        if (rootRef is "") throw new InvalidOperationException("PDF non reconnu: catalogue introuvable.");
        var infoRef = FindLastMatch(text, @"/Info\s+(\d+\s+\d+\s+R)");
        // The /ID array is copied unchanged so the appended trailer keeps the file identifier.
        var idRef = FindLastMatch(text, @"/ID\s*(\[[\s\S]*?\])");
        var prev = FindLastMatch(text, @"startxref\s+(\d+)");
        // Without any startxref, the original length is used as the /Prev value.
        if (prev is "") prev = original.Length.ToString(CultureInfo.InvariantCulture);

        using var output = new MemoryStream();
        output.Write(original, 0, original.Length);
        // Ensures the first appended object header starts on its own line.
        if (original.Length == 0 || original[^1] != (byte)'\n') WriteAscii(output, "\n");

        // Positions in the stream equal byte offsets in the output file because the original bytes
        // were written first.
        var pageOffset = output.Position;
        WriteAscii(output, $"{pageObject.Id} {pageObject.Generation} obj\n{pageBody}\nendobj\n");
        var contentOffset = output.Position;
        // /Length is the exact byte count of the content, which is ASCII only, so no extra
        // encoding changes its size.
        WriteAscii(output, $"{contentId} 0 obj\n<< /Length {content.Length} >>\nstream\n");
        output.Write(content, 0, content.Length);
        WriteAscii(output, "\nendstream\nendobj\n");
        var xrefOffset = output.Position;
        // The xref has two one-entry subsections, one for the page and one for the content stream;
        // each entry is 20 bytes: a 10-digit offset, space, 5-digit generation, space, 'n', space
        // and newline.
        WriteAscii(output, "xref\n");
        WriteAscii(output, $"{pageObject.Id} 1\n");
        WriteAscii(output, $"{pageOffset:0000000000} {pageObject.Generation:00000} n \n");
        WriteAscii(output, $"{contentId} 1\n");
        WriteAscii(output, $"{contentOffset:0000000000} 00000 n \n");

        // /Size is one past the new content id, the highest id now in use; /Prev makes readers
        // fall back to the older xref sections for every object not listed here.
        var trailer = $"<< /Size {contentId + 1} /Root {rootRef} /Prev {prev}";
        if (infoRef != "") trailer += $" /Info {infoRef}";
        if (idRef != "") trailer += $" /ID {idRef}";
        trailer += " >>";
        WriteAscii(output, $"trailer\n{trailer}\nstartxref\n{xrefOffset}\n%%EOF\n");

        // The whole file is built in memory and the input was fully read at the start, so the
        // output path may equal the input path.
        File.WriteAllBytes(outputPdfPath, output.ToArray());
    }

    /// <summary>
    /// Collects every "id generation obj ... endobj" body in file order, keyed by id; the lazy
    /// match ends each body at the first following "endobj" word, and the body is trimmed.
    /// </summary>
    private static Dictionary<int, PdfObject> ParseObjects(string text)
    {
        var objects = new Dictionary<int, PdfObject>();
        const string pattern = @"(?s)(\d+)\s+(\d+)\s+obj\b(.*?)\bendobj\b";
        foreach (Match match in Regex.Matches(text, pattern))
        {
            var id = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var generation = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            objects[id] = new PdfObject(id, generation, match.Groups[3].Value.Trim());
        }

        return objects;
    }

    /// <summary>
    /// Returns page object ids in document order by walking the page tree from the catalog's /Pages
    /// node; when that yields nothing, it falls back to every object typed /Page, ordered by object
    /// id rather than by tree order.
    /// </summary>
    private static List<int> ResolvePages(string text, Dictionary<int, PdfObject> objects)
    {
        var pages = new List<int>();
        var rootRef = FindLastMatch(text, @"/Root\s+(\d+)\s+\d+\s+R");
        if (int.TryParse(rootRef, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rootId) &&
            objects.TryGetValue(rootId, out var root) &&
            TryRef(root.Body, @"/Pages\s+(\d+)\s+\d+\s+R", out var pagesId))
            CollectPages(objects, pagesId, pages, new HashSet<int>());

        if (pages.Count == 0)
            pages = objects.Values
                .Where(item => Regex.IsMatch(item.Body, @"/Type\s*/Page\b") &&
                               !Regex.IsMatch(item.Body, @"/Type\s*/Pages\b"))
                .Select(item => item.Id)
                .OrderBy(item => item)
                .ToList();
        return pages;
    }

    /// <summary>
    /// Depth-first walk that adds leaf page ids in /Kids order; the visited set stops on cycles or
    /// repeated kids, and ids without a parsed object are skipped.
    /// </summary>
    private static void CollectPages(Dictionary<int, PdfObject> objects, int objectId, List<int> pages, HashSet<int> visited)
    {
        if (!visited.Add(objectId) || !objects.TryGetValue(objectId, out var item)) return;
        if (Regex.IsMatch(item.Body, @"/Type\s*/Page\b") &&
            !Regex.IsMatch(item.Body, @"/Type\s*/Pages\b"))
        {
            pages.Add(objectId);
            return;
        }

        // The lazy match reads the kids array up to its first closing bracket; each "n g R"
        // reference inside is recursed into.
        var kids = Regex.Match(item.Body, @"/Kids\s*\[(.*?)\]", RegexOptions.Singleline);
        if (!kids.Success) return;
        foreach (Match child in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
            CollectPages(objects, int.Parse(child.Groups[1].Value, CultureInfo.InvariantCulture), pages, visited);
    }

    /// <summary>
    /// Walks from the page up through /Parent links until a node with a MediaBox or CropBox is
    /// found; a loop in the links or a missing parent ends the walk with a fixed default box at the
    /// origin.
    /// </summary>
    private static PdfBox ResolvePageBox(Dictionary<int, PdfObject> objects, int pageId)
    {
        var current = pageId;
        var visited = new HashSet<int>();
        while (visited.Add(current) && objects.TryGetValue(current, out var item))
        {
            var box = ParseBox(item.Body);
            if (box is not null) return box;
            if (!TryRef(item.Body, @"/Parent\s+(\d+)\s+\d+\s+R", out current)) break;
        }

        return new PdfBox(0, 0, 595.28, 841.89);
    }

    /// <summary>
    /// Uses the same parent walk as the box lookup, since /Rotate is inheritable; 0 is returned
    /// when no node in the chain sets it.
    /// </summary>
    private static int ResolvePageRotation(Dictionary<int, PdfObject> objects, int pageId)
    {
        var current = pageId;
        var visited = new HashSet<int>();
        while (visited.Add(current) && objects.TryGetValue(current, out var item))
        {
            var match = Regex.Match(item.Body, @"/Rotate\s+(-?\d+)");
            if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rotation))
                return NormalizeRotation(rotation);
            if (!TryRef(item.Body, @"/Parent\s+(\d+)\s+\d+\s+R", out current)) break;
        }

        return 0;
    }

    /// <summary>
    /// Snaps any integer angle to the nearest quarter turn. C# remainder keeps the sign, hence the
    /// +360 step: -90 gives 270, 400 gives 40 and then 0, 100 gives 90.
    /// </summary>
    private static int NormalizeRotation(int rotation)
    {
        rotation %= 360;
        if (rotation < 0) rotation += 360;
        return rotation switch
        {
            < 45 => 0,
            < 135 => 90,
            < 225 => 180,
            < 315 => 270,
            _ => 0
        };
    }

    /// <summary>
    /// A quarter turn swaps the page's width and height as the reader sees them.
    /// </summary>
    private static (double Width, double Height) VisibleSize(PdfBox page, int rotation) =>
        rotation is 90 or 270 ? (page.Height, page.Width) : (page.Width, page.Height);

    /// <summary>
    /// Takes whichever of MediaBox or CropBox appears first in the body. Width and height are
    /// absolute differences, so [0 0 612 792] gives a 612 by 792 box at the origin, and swapped
    /// corners still give positive sizes.
    /// </summary>
    private static PdfBox? ParseBox(string body)
    {
        var match = Regex.Match(body, @"/(?:MediaBox|CropBox)\s*\[\s*([-+]?\d+(?:\.\d+)?)\s+([-+]?\d+(?:\.\d+)?)\s+([-+]?\d+(?:\.\d+)?)\s+([-+]?\d+(?:\.\d+)?)", RegexOptions.Singleline);
        if (!match.Success) return null;
        var left = ParseDouble(match.Groups[1].Value);
        var bottom = ParseDouble(match.Groups[2].Value);
        var right = ParseDouble(match.Groups[3].Value);
        var top = ParseDouble(match.Groups[4].Value);
        return new PdfBox(left, bottom, Math.Abs(right - left), Math.Abs(top - bottom));
    }

    private static PdfImageMask BuildStampMask(string signaturePath, PdfBox page, int rotation, double widthPercent, double heightPercent, DateTimeOffset signedAt)
    {
        // The bitmap aspect follows the placement box on the visible page but is limited to 1.8-8.
        // For example, width 0.30 and height 0.10 of a square page give ratio 3, so height =
        // 1200/3 = 400 px. The 0.01 floor avoids division by zero.
        var (visibleWidth, visibleHeight) = VisibleSize(page, rotation);
        var stampAspect = Math.Clamp(widthPercent * (visibleWidth / visibleHeight) / Math.Max(0.01, heightPercent), 1.8, 8.0);
        const int width = 1200;
        // Extreme aspects are bounded in pixels too: aspect 8 gives 150 px, raised to the 180 px
        // minimum.
        var height = Math.Clamp((int)Math.Round(width / stampAspect), 180, 520);
        using var image = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(image);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.Clear(Color.Transparent);

        // The signature occupies the middle 72% of the canvas width (864 of 1200 px, starting at
        // 168 px) and the top 60% of its height; the date sits at 70% to 86% of the height.
        var imageWidth = width * 0.72f;
        var imageLeft = (width - imageWidth) / 2f;
        var textWidth = imageWidth * 0.78f;
        var textLeft = imageLeft + (imageWidth - textWidth) / 2f;
        using (var signature = CreateCleanSignatureBitmap(signaturePath))
        {
            var imageBounds = new RectangleF(imageLeft + imageWidth * 0.04f, height * 0.04f, imageWidth * 0.92f, height * 0.60f);
            var fitted = FitInside(signature.Size, imageBounds);
            graphics.DrawImage(signature, fitted);
            // The date line is narrowed to at most 90% of the drawn signature and centred under
            // it, so a thin signature gets a narrower date.
            textWidth = Math.Min(textWidth, fitted.Width * 0.9f);
            textLeft = fitted.X + (fitted.Width - textWidth) / 2f;
        }

        // The time is converted to the machine's local zone; the invariant culture keeps the
        // separators as literal '/' and ':'.
        var date = "Signé le " + signedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        using var brush = new SolidBrush(Color.FromArgb(5, 18, 42));
        // The preferred font size is 4.5% of the canvas height, never below 8 px.
        using var font = FitFont(graphics, date, "Segoe UI", Math.Max(8, height * 0.045f), textWidth, FontStyle.Bold);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString(date, font, brush, new RectangleF(textLeft, height * 0.70f, textWidth, height * 0.16f), format);
        // Only alpha survives into the mask; the drawing colours are discarded there.
        return new PdfImageMask(BuildOneBitMask(image), width, height);
    }

    /// <summary>
    /// Writes the cleaned signature to a uniquely named PNG in the temp folder and returns its
    /// path; nothing here deletes that file.
    /// </summary>
    public static string CreateCleanSignaturePng(string signaturePath)
    {
        using var source = CreateCleanSignatureBitmap(signaturePath);
        var output = Path.Combine(Path.GetTempPath(), $"peldevik-clean-signature-{Guid.NewGuid():N}.png");
        source.Save(output, ImageFormat.Png);
        return output;
    }

    /// <summary>
    /// The loaded source is disposed after cleaning because the cleaned result is a separate
    /// bitmap.
    /// </summary>
    public static Bitmap CreateCleanSignatureBitmap(string signaturePath)
    {
        using var source = new Bitmap(signaturePath);
        return CreateCleanSignatureBitmap(source);
    }

    /// <summary>
    /// Produces a bitmap where ink pixels carry a fixed dark tint and everything else is
    /// transparent. An image with real transparency (more than 3% transparent samples and under 35%
    /// opaque coverage) keeps each pixel's own alpha. Otherwise the background is estimated from
    /// the borders: a dark background (luminance below 95) looks for brighter ink, a light one
    /// (above 185) for darker ink, and any other for a contrast above 38.
    /// </summary>
    private static Bitmap CreateCleanSignatureBitmap(Bitmap source)
    {
        var result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
        var coverage = OpaqueCoverage(source);
        var hasRealTransparency = HasRealTransparency(source) && coverage < 0.35;
        var detectedBackground = hasRealTransparency ? Color.White : EstimateBackground(source);
        var background = Luminance(detectedBackground);
        var lightInk = !hasRealTransparency && background < 95;
        var darkInk = !hasRealTransparency && background > 185;

        for (var y = 0; y < source.Height; y++)
        {
            for (var x = 0; x < source.Width; x++)
            {
                var pixel = source.GetPixel(x, y);
                if (pixel.A < 20) { result.SetPixel(x, y, Color.Transparent); continue; }
                var luminance = Luminance(pixel);
                var contrast = Math.Abs(luminance - background);
                var isInk = hasRealTransparency ? pixel.A >= 20 : lightInk
                    ? luminance > Math.Max(110, background + 38)
                    : darkInk
                        ? luminance < Math.Min(210, background - 38)
                        : contrast > 38;
                if (!isInk) { result.SetPixel(x, y, Color.Transparent); continue; }
                // Preserve genuine anti-aliasing for scanned and visual signatures. Strong ink
                // stays opaque, while pixels close to the estimated background become fainter.
                var alpha = hasRealTransparency
                    ? pixel.A
                    : (int)Math.Clamp(contrast * 2.1, 90, 255);
                result.SetPixel(x, y, Color.FromArgb(alpha, 5, 18, 42));
            }
        }

        return TrimTransparent(result);
    }

    /// <summary>
    /// Crops to the pixels with alpha at least 20 plus an 8-pixel margin clamped to the edges; ink
    /// from x 100 to 199 in a 500-px image gives x 92 to 207, 116 px wide. The input is always
    /// disposed, so callers must use only the returned bitmap.
    /// </summary>
    private static Bitmap TrimTransparent(Bitmap source)
    {
        var left = source.Width;
        var top = source.Height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < source.Height; y++)
            for (var x = 0; x < source.Width; x++)
                if (source.GetPixel(x, y).A >= 20)
                {
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }

        // No visible pixel was found, so a full-size copy is returned instead of an empty crop.
        if (right < left || bottom < top)
        {
            var backup = new Bitmap(source);
            source.Dispose();
            return backup;
        }

        left = Math.Max(0, left - 8);
        top = Math.Max(0, top - 8);
        right = Math.Min(source.Width - 1, right + 8);
        bottom = Math.Min(source.Height - 1, bottom + 8);
        var bounds = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        var trimmed = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(trimmed);
        graphics.Clear(Color.Transparent);
        graphics.DrawImage(source, new Rectangle(0, 0, bounds.Width, bounds.Height), bounds, GraphicsUnit.Pixel);
        source.Dispose();
        return trimmed;
    }

    /// <summary>
    /// Samples a grid whose step grows with image size and compares the transparent count with 3%
    /// of the approximate sample count. For 1200 by 600 the step is 5, giving about 28,800 samples
    /// and a threshold of 864.
    /// </summary>
    private static bool HasRealTransparency(Bitmap source)
    {
        var transparent = 0;
        var total = Math.Max(1, source.Width * source.Height);
        var step = Math.Max(1, Math.Min(source.Width, source.Height) / 120);
        for (var y = 0; y < source.Height; y += step)
            for (var x = 0; x < source.Width; x += step)
                if (source.GetPixel(x, y).A < 20) transparent++;

        return transparent > (total / (step * step)) * 0.03;
    }

    /// <summary>
    /// Probes the four corners and four edge midpoints and keeps the opaque ones, since the border
    /// of a scan is most likely blank paper.
    /// </summary>
    private static Color EstimateBackground(Bitmap source)
    {
        var samples = new List<Color>();
        var probes = new[]
        {
            new Point(0, 0), new Point(source.Width - 1, 0),
            new Point(0, source.Height - 1), new Point(source.Width - 1, source.Height - 1),
            new Point(source.Width / 2, 0), new Point(source.Width / 2, source.Height - 1),
            new Point(0, source.Height / 2), new Point(source.Width - 1, source.Height / 2)
        };

        foreach (var probe in probes)
        {
            var pixel = source.GetPixel(
                Math.Clamp(probe.X, 0, source.Width - 1),
                Math.Clamp(probe.Y, 0, source.Height - 1));
            if (pixel.A >= 20) samples.Add(pixel);
        }

        // If every border probe is transparent, sample the sheet's opaque pixels instead.
        if (samples.Count == 0) samples = SampleOpaquePixels(source);
        if (samples.Count == 0) return Color.White;

        return MedianColor(samples);
    }

    /// <summary>
    /// Returns the share of grid samples with alpha at least 20, from 0 to 1, or 0 for an image
    /// with no samples.
    /// </summary>
    private static double OpaqueCoverage(Bitmap source)
    {
        var opaque = 0;
        var total = 0;
        var step = Math.Max(1, Math.Min(source.Width, source.Height) / 180);
        for (var y = 0; y < source.Height; y += step)
            for (var x = 0; x < source.Width; x += step)
            {
                total++;
                if (source.GetPixel(x, y).A >= 20) opaque++;
            }
        return total == 0 ? 0 : (double)opaque / total;
    }

    private static List<Color> SampleOpaquePixels(Bitmap source)
    {
        var samples = new List<Color>();
        var step = Math.Max(1, Math.Min(source.Width, source.Height) / 140);
        for (var y = 0; y < source.Height; y += step)
            for (var x = 0; x < source.Width; x += step)
            {
                var pixel = source.GetPixel(x, y);
                if (pixel.A >= 20) samples.Add(pixel);
            }
        return samples;
    }

    /// <summary>
    /// Sorts by luminance and averages a window of about a tenth of the samples, starting about 5%
    /// below the middle. For 100 samples this averages indices 45 to 54; for 8 samples it takes
    /// only the 4th darkest. The result is always fully opaque.
    /// </summary>
    private static Color MedianColor(List<Color> samples)
    {
        var ordered = samples.OrderBy(pixel => Luminance(pixel)).ToList();
        var skip = Math.Max(0, ordered.Count / 2 - Math.Max(1, ordered.Count / 20));
        var take = Math.Max(1, Math.Min(ordered.Count - skip, Math.Max(1, ordered.Count / 10)));
        var median = ordered.Skip(skip).Take(take).ToList();
        return Color.FromArgb(
            255,
            (int)median.Average(pixel => pixel.R),
            (int)median.Average(pixel => pixel.G),
            (int)median.Average(pixel => pixel.B));
    }

    /// <summary>
    /// Rec. 709 luma weights on 0–255 channels, so the result also lies between 0 and 255.
    /// </summary>
    private static double Luminance(Color pixel) =>
        pixel.R * 0.2126 + pixel.G * 0.7152 + pixel.B * 0.0722;

    /// <summary>
    /// Scales uniformly to fit and centres the result, enlarging small images too. A 400 by 100
    /// image in an 800 by 300 box scales by 2 to 800 by 200, offset 50 down; a non-positive size
    /// returns the bounds unchanged.
    /// </summary>
    internal static RectangleF FitInside(Size imageSize, RectangleF bounds)
    {
        if (imageSize.Width <= 0 || imageSize.Height <= 0) return bounds;
        var scale = Math.Min(bounds.Width / imageSize.Width, bounds.Height / imageSize.Height);
        var width = imageSize.Width * scale;
        var height = imageSize.Height * scale;
        return new RectangleF(bounds.X + (bounds.Width - width) / 2f, bounds.Y + (bounds.Height - height) / 2f, width, height);
    }

    /// <summary>
    /// Tries pixel sizes from the preferred one down in 1-px steps and returns the first that fits
    /// the width; if none above 8 fits, an 8-px font is returned whether or not it fits. The caller
    /// owns and disposes the returned font.
    /// </summary>
    private static Font FitFont(Graphics graphics, string text, string family, float preferredSize, float maxWidth, FontStyle style)
    {
        for (var size = preferredSize; size > 8; size -= 1)
        {
            var font = new Font(family, size, style, GraphicsUnit.Pixel);
            if (graphics.MeasureString(text, font).Width <= maxWidth) return font;
            font.Dispose();
        }

        return new Font(family, 8, style, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Packs one bit per pixel, most significant bit first, with each row padded to whole bytes; a
    /// 1200-px row takes 150 bytes. Because the inline image uses /D [1 0], set bits are the
    /// samples that get painted.
    /// </summary>
    private static byte[] BuildOneBitMask(Bitmap stamp)
    {
        var rowBytes = (stamp.Width + 7) / 8;
        var data = new byte[rowBytes * stamp.Height];
        for (var y = 0; y < stamp.Height; y++)
            for (var x = 0; x < stamp.Width; x++)
            {
                if (!IsVisibleStampPixel(stamp.GetPixel(x, y))) continue;
                var index = y * rowBytes + x / 8;
                data[index] |= (byte)(0x80 >> (x % 8));
            }
        return data;
    }

    /// <summary>
    /// Uses the same alpha threshold of 20 as the cleaning steps; any partly transparent pixel
    /// above it is painted fully.
    /// </summary>
    private static bool IsVisibleStampPixel(Color pixel)
    {
        if (pixel.A < 20) return false;
        return true;
    }

    /// <summary>
    /// Positions are fractions of the page as the reader sees it, measured from the top-left
    /// corner; each is clamped to 0–1, and the box is then pushed back inside the page. On a
    /// 595-point-wide page, x 0.9 with width 0.3 gives width 178.5 and x 535.5, which is pulled
    /// back to 416.5.
    /// </summary>
    private static byte[] BuildStampContent(
        PdfImageMask mask,
        PdfBox page,
        int rotation,
        double xPercent,
        double yPercent,
        double widthPercent,
        double heightPercent)
    {
        rotation = NormalizeRotation(rotation);
        var (visibleWidth, visibleHeight) = VisibleSize(page, rotation);
        var width = visibleWidth * Clamp(widthPercent);
        var height = visibleHeight * Clamp(heightPercent);
        var x = visibleWidth * Clamp(xPercent);
        var y = visibleHeight * Clamp(yPercent);
        x = Math.Max(0, Math.Min(visibleWidth - width, x));
        y = Math.Max(0, Math.Min(visibleHeight - height, y));

        // Compose the matrix for the visible top-left-oriented coordinates into the raw PDF
        // page. No rotation is written to the page, preserving the document's metadata.
        double da, db, dc, dd, dx, dy;
        // The matrix maps the image's unit square onto the box in raw page coordinates. With no
        // rotation, a 612 by 792 page and a box at x 50, y 100, 200 wide and 60 high gives "200 0
        // 0 60 50 632", since PDF measures y upward from the bottom.
        switch (rotation)
        {
            case 90:
                da = 0; db = width; dc = -height; dd = 0;
                dx = page.Left + y + height; dy = page.Bottom + x;
                break;
            case 180:
                da = -width; db = 0; dc = 0; dd = -height;
                dx = page.Left + page.Width - x; dy = page.Bottom + y + height;
                break;
            case 270:
                da = 0; db = -width; dc = height; dd = 0;
                dx = page.Left + page.Width - y - height; dy = page.Bottom + page.Height - x;
                break;
            default:
                da = width; db = 0; dc = 0; dd = height;
                dx = page.Left + x; dy = page.Bottom + page.Height - y - height;
                break;
        }

        using var stream = new MemoryStream();
        // q and Q keep the fill colour and matrix changes local to the stamp; the image mask is
        // painted in the black fill colour.
        WriteAscii(stream, "q\n");
        WriteAscii(stream, "0 0 0 rg\n");
        WriteAscii(stream, $"{Fmt(da)} {Fmt(db)} {Fmt(dc)} {Fmt(dd)} {Fmt(dx)} {Fmt(dy)} cm\n");
        WriteAscii(stream, "BI\n");
        // /IM true makes the inline image a stencil mask, and /F /AHx declares ASCII hex data,
        // which the '>' written after it terminates.
        WriteAscii(stream, $"/W {mask.Width}\n/H {mask.Height}\n/IM true\n/BPC 1\n/D [1 0]\n/F /AHx\nID\n");
        WriteAscii(stream, ToAsciiHex(mask.Bytes));
        WriteAscii(stream, ">\nEI\nQ\n");
        return stream.ToArray();
    }
    /// <summary>
    /// Adds the new stream as the last entry of the page's /Contents so the stamp is drawn on top
    /// of the existing page content. An existing array is extended, a single reference becomes a
    /// two-entry array, and a page without /Contents gets the entry inserted before its last
    /// "&gt;&gt;".
    /// </summary>
    private static string AddContentToPage(string body, int contentObjectId)
    {
        var contentRef = $"{contentObjectId} 0 R";
        if (Regex.IsMatch(body, @"/Contents\s*\[", RegexOptions.Singleline))
        {
            return Regex.Replace(body, @"/Contents\s*\[(.*?)\]", match =>
                $"/Contents [{match.Groups[1].Value.Trim()} {contentRef}]", RegexOptions.Singleline);
        }

        if (Regex.IsMatch(body, @"/Contents\s+\d+\s+\d+\s+R"))
        {
            return Regex.Replace(body, @"/Contents\s+(\d+\s+\d+\s+R)", match =>
                $"/Contents [{match.Groups[1].Value} {contentRef}]", RegexOptions.Singleline);
        }

        var dictionaryEnd = body.LastIndexOf(">>", StringComparison.Ordinal);
        return dictionaryEnd < 0 ? body + $"\n/Contents {contentRef}\n" : body.Insert(dictionaryEnd, $"\n/Contents {contentRef}\n");
    }

    /// <summary>
    /// Emits two uppercase hex digits per byte, high nibble first, with no whitespace.
    /// </summary>
    private static string ToAsciiHex(byte[] bytes)
    {
        const string digits = "0123456789ABCDEF";
        var text = new char[bytes.Length * 2];
        for (var index = 0; index < bytes.Length; index++)
        {
            text[index * 2] = digits[bytes[index] >> 4];
            text[index * 2 + 1] = digits[bytes[index] & 0xF];
        }

        return new string(text);
    }

    /// <summary>
    /// Reads group 1 of the first match as an object id; on no match or a non-integer it returns
    /// false with id 0.
    /// </summary>
    private static bool TryRef(string body, string pattern, out int objectId)
    {
        var match = Regex.Match(body, pattern, RegexOptions.Singleline);
        if (match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out objectId))
            return true;
        objectId = 0;
        return false;
    }

    /// <summary>
    /// Returns the trimmed group 1 of the last match, or an empty string, which callers test as
    /// "not found".
    /// </summary>
    private static string FindLastMatch(string text, string pattern)
    {
        var matches = Regex.Matches(text, pattern, RegexOptions.Singleline);
        return matches.Count == 0 ? "" : matches[^1].Groups[1].Value.Trim();
    }

    /// <summary>
    /// Parses with the invariant culture so a dot is always the decimal point; unparsable text
    /// gives 0.
    /// </summary>
    private static double ParseDouble(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

    /// <summary>
    /// Non-finite fractions become 0 and all others are limited to the 0–1 range.
    /// </summary>
    private static double Clamp(double fraction)
    {
        if (double.IsNaN(fraction) || double.IsInfinity(fraction)) return 0;
        return Math.Min(1, Math.Max(0, fraction));
    }

    /// <summary>
    /// PDF syntax needs a dot decimal point; values are rounded to thousandths with trailing zeros
    /// dropped.
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static void WriteAscii(Stream stream, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Body is the trimmed text between the object header and "endobj".
    /// </summary>
    private sealed record PdfObject(int Id, int Generation, string Body);
    /// <summary>
    /// Lower-left corner and size in PDF units, with y growing upward.
    /// </summary>
    private sealed record PdfBox(double Left, double Bottom, double Width, double Height);
    /// <summary>
    /// Bytes holds the packed 1-bit rows built from the stamp canvas.
    /// </summary>
    private sealed record PdfImageMask(byte[] Bytes, int Width, int Height);
}

/*
 * Shows a modal dialog for placing a signature image on a page of a PDF, with a page selector
 * above a placement canvas. The constructor passes the initial position, signature image and PDF
 * to the canvas, and clamps the start page. Once the dialog closes, its public properties read the
 * chosen page straight from the spinner and the position and size percentages straight from the
 * canvas. Saving closes with OK; cancelling closes without setting a result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MelreVio;

internal sealed class SignaturePreviewDialog : Form
{
    /// <summary>
    /// These getters read the controls' current state rather than stored copies, so they are only
    /// meaningful as the chosen placement after the dialog returned OK.
    /// </summary>
    public int Page => (int)_page.Value;
    public double XPercent => _canvas.XPercent;
    public double YPercent => _canvas.YPercent;
    public double WidthPercent => _canvas.WidthPercent;
    public double HeightPercent => _canvas.HeightPercent;

    private readonly SignaturePlacementCanvas _canvas = new();
    private readonly NumericUpDown _page = new();

    public SignaturePreviewDialog(string pdfPath, string signaturePath, int page, double x, double y, double width, double height)
    {
        Text = "Apercu signature";
        Width = 1280;
        Height = 860;
        MinimumSize = new Size(1080, 720);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(5, 18, 42);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        var icon = Path.Combine(AppContext.BaseDirectory, "assets", "live-uploader.ico");
        if (File.Exists(icon))
            Icon = new Icon(icon);

        _canvas.SetPlacement(x, y, width, height);
        _canvas.SetSignature(signaturePath);
        _canvas.SetPdfPreview(pdfPath);
        // Minimum and Maximum are set before Value because NumericUpDown rejects values outside
        // its range; the clamp turns page 0 into 1 and page 1200 into 999.
        _page.Minimum = 1;
        _page.Maximum = 999;
        _page.Value = Math.Min(_page.Maximum, Math.Max(_page.Minimum, page));

        // The page spinner is configured above, then only styled and placed in the toolbar here.
        BuildUi();
    }

    private void BuildUi()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(18), BackColor = Color.Transparent };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        Controls.Add(panel);

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
        toolbar.Controls.Add(new Label { Text = "Page", Width = 46, Height = 34, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(188, 210, 232), Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
        _page.Width = 72;
        _page.BackColor = Color.FromArgb(234, 248, 255);
        _page.ForeColor = Color.FromArgb(5, 18, 42);
        toolbar.Controls.Add(_page);
        toolbar.Controls.Add(new Label { Text = "Apercu A4: le PDF est affiche en transparence. Glisse le cadre pour deplacer la signature, tire le coin bas droit pour redimensionner.", AutoSize = true, Height = 34, Padding = new Padding(18, 6, 0, 0), ForeColor = Color.FromArgb(188, 210, 232) });
        panel.Controls.Add(toolbar, 0, 0);
        panel.Controls.Add(_canvas, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, FlowDirection = FlowDirection.RightToLeft };
        var save = new Button { Text = "ENREGISTRER POSITION", Width = 220, Height = 44, BackColor = Color.FromArgb(255, 221, 61), ForeColor = Color.FromArgb(5, 18, 42), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
        save.Click += (_, _) =>
        {
            DialogResult = DialogResult.OK;
            Close();
        };
        var cancel = new Button { Text = "ANNULER", Width = 130, Height = 44, BackColor = Color.FromArgb(31, 47, 77), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        // Closing a modally shown form without setting DialogResult yields Cancel, so callers can
        // treat anything other than OK as no change.
        cancel.Click += (_, _) => Close();
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        panel.Controls.Add(actions, 0, 2);
    }
}

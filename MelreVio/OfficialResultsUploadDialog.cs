/*
 * Shows a modal form that lets an operator pick an official-results PDF, optionally stamp a
 * signature image onto a chosen page and position, and upload it to a destination folder on a
 * remote service. Once the form is shown, LoadFoldersAsync fetches the existing folders off the UI
 * thread and hands them back through PostToUi. Signature path and placement are copied into the
 * shared AppSettings on every edit and written to disk only on explicit actions. SendAsync asks
 * for a destination and writes a stamped temporary PDF when a signature file exists. It then
 * uploads as multipart form data to the settings API or as JSON to the tracking API, chosen by the
 * OfficialUploadTarget, and deletes its temporary files afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelreVio;

/// <summary>
/// DialogResult is set to OK only after a successful upload, so a caller can tell a completed send
/// from a plain close and then read FolderId, FolderName and VenueName for the folder actually
/// used.
/// </summary>
internal sealed class OfficialResultsUploadDialog : Form
{
    /// <summary>
    /// Shared settings object, mutated in place by this form; changes reach disk only where Save is
    /// called.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly Action<string> _log;
    private readonly OfficialUploadTarget _target;
    private readonly string _fallbackFolderName;
    private readonly string _fallbackVenueName;
    private readonly ComboBox _folderSelect = new();
    private readonly Button _refreshFolders = new GlossyButton(GlossyButtonTone.Cyan);
    private readonly TextBox _title = new();
    private readonly TextBox _pdfPath = new();
    private readonly TextBox _signaturePath = new();
    private readonly NumericUpDown _signaturePage = new();
    private readonly NumericUpDown _signatureX = new();
    private readonly NumericUpDown _signatureY = new();
    private readonly NumericUpDown _signatureWidth = new();
    private readonly NumericUpDown _signatureHeight = new();
    private readonly Button _previewSignature = new GlossyButton(GlossyButtonTone.Bronze);
    private readonly PictureBox _signaturePreviewBox = new();
    private readonly Button _send = new SendPdfButton();
    private readonly Label _state = new();
    /// <summary>
    /// Replaced as a whole on each successful folder load; stays empty if loading never succeeds,
    /// in which case only free-text folder names are available.
    /// </summary>
    private List<OfficialFolderOption> _folders = [];
    /// <summary>
    /// Set only in SendAsync after the destination prompt returns a folder; from then on it takes
    /// precedence over the combo box in the three public properties below.
    /// </summary>
    private OfficialFolderOption? _lastDestination;
    /// <summary>
    /// Each property falls back in order: last chosen destination, then the folder matching the
    /// combo text, then a fallback. Before any send, with no list entry matching the typed text,
    /// FolderId is "" and FolderName is the trimmed combo text.
    /// </summary>
    public string FolderId => _lastDestination?.Id ?? SelectedFolder?.Id ?? "";
    public string FolderName => _lastDestination?.FolderName ?? SelectedFolder?.FolderName ?? _folderSelect.Text.Trim();
    public string VenueName => _lastDestination?.VenueName ?? SelectedFolder?.VenueName ?? _fallbackVenueName;

    private OfficialFolderOption? SelectedFolder
    {
        get
        {
            var text = _folderSelect.Text.Trim();
            // The combo box is editable, so a previously picked item is kept only while it still
            // matches the current text; otherwise the first loaded folder that matches the text
            // wins, or null.
            if (_folderSelect.SelectedItem is OfficialFolderOption selected && selected.MatchesText(text))
            {
                return selected;
            }

            return _folders.FirstOrDefault(item => item.MatchesText(text));
        }
    }

    public OfficialResultsUploadDialog(AppSettings settings, string folderName, string venueName, Action<string> log, OfficialUploadTarget? target = null)
    {
        _settings = settings;
        _log = log;
        // A null target means the live API path: the settings URL with slug and activation code,
        // not the tracking endpoints.
        _target = target ?? OfficialUploadTarget.Live();
        _fallbackFolderName = folderName;
        _fallbackVenueName = venueName;
        Text = "Official Results - PDF";
        Width = 1120;
        Height = 840;
        MinimumSize = new Size(1040, 780);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(5, 18, 42);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        // The window icon is optional; when the file is absent beside the executable, the default
        // icon stays.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "assets", "live-uploader.ico");
        if (File.Exists(iconPath))
        {
            Icon = new Icon(iconPath);
        }

        BuildUi(folderName);
        // Folder loading waits for Shown so the window handle exists; PostToUi silently drops
        // updates while no handle has been created.
        Shown += async (_, _) => await LoadFoldersAsync();
    }

    private void BuildUi(string folderName)
    {
        // Four rows: a 68px heading, a 450px input grid, a 96px button strip, and a status label
        // that takes the remaining height.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(24), BackColor = Color.Transparent };
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 450));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(root);

        var title = new Label
        {
            Dock = DockStyle.Fill,
            Text = L10n.T("officialTitle"),
            Font = new Font("Segoe UI Black", 18F, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft
        };
        root.Controls.Add(title, 0, 0);

        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 6,
            BackColor = Color.Transparent
        };
        // Grid columns are label (146px), input (stretches) and action button (318px); the
        // file-row buttons sit in the last column.
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 146));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 318));
        // Rows 0–3 are 44px: title, PDF path, signature path and the placement caption. Row 4
        // (184px) holds the placement panel and row 5 holds the hint.
        for (var i = 0; i < 4; i++)
        {
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        }

        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 184));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        root.Controls.Add(form, 0, 1);

        AddTextRow(form, 0, L10n.T("pdfTitle"), _title, L10n.T("leaveEmpty"));
        AddTextRow(form, 1, L10n.T("pdf"), _pdfPath, L10n.T("pdfRequired"));
        AddFileRow(form, 2, L10n.T("signature"), _signaturePath, L10n.T("signature"), "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", optional: true);
        // Assigned before the TextChanged handler is attached, so restoring the saved path does
        // not trigger a preview reload or a settings write.
        _signaturePath.Text = _settings.LastOfficialSignaturePath;
        // Runs on every keystroke. It tries to load a preview from the typed path and copies path
        // and placement into settings in memory without saving.
        _signaturePath.TextChanged += (_, _) =>
        {
            UpdateSignaturePreviewBox();
            PersistSignatureSettings(save: false);
        };
        var placementLabel = new Label
        {
            Text = L10n.T("placement"),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(188, 210, 232),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };
        form.Controls.Add(placementLabel, 0, 3);
        form.SetColumnSpan(placementLabel, 3);

        var placementPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            ColumnCount = 4,
            RowCount = 3
        };
        placementPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 248));
        placementPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178));
        placementPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        placementPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168));
        placementPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
        placementPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F));
        placementPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34F));
        // Settings hold placement as fractions of the page (0–1), while the boxes show percent
        // with one decimal: a stored X of 0.125 appears as 12.5. Page is forced to at least 1 and
        // uses no decimals.
        ConfigureNumber(_signaturePage, 1, 999, Math.Max(1, _settings.LastOfficialSignaturePage), 0);
        ConfigureNumber(_signatureX, 0, 100, (decimal)(_settings.LastOfficialSignatureX * 100d), 1);
        ConfigureNumber(_signatureY, 0, 100, (decimal)(_settings.LastOfficialSignatureY * 100d), 1);
        ConfigureNumber(_signatureWidth, 2, 100, (decimal)(_settings.LastOfficialSignatureWidth * 100d), 1);
        ConfigureNumber(_signatureHeight, 2, 100, (decimal)(_settings.LastOfficialSignatureHeight * 100d), 1);
        // Handlers are attached only after the initial values are set, so building the form does
        // not rewrite settings.
        _signaturePage.ValueChanged += (_, _) => PersistSignatureSettings(save: false);
        _signatureX.ValueChanged += (_, _) => PersistSignatureSettings(save: false);
        _signatureY.ValueChanged += (_, _) => PersistSignatureSettings(save: false);
        _signatureWidth.ValueChanged += (_, _) => PersistSignatureSettings(save: false);
        _signatureHeight.ValueChanged += (_, _) => PersistSignatureSettings(save: false);
        var positionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
        AddNumberControl(positionRow, "Page", _signaturePage);
        var coordinatesRow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
        AddNumberControl(coordinatesRow, "X %", _signatureX);
        AddNumberControl(coordinatesRow, "Y %", _signatureY);
        var sizeRow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, FlowDirection = FlowDirection.LeftToRight };
        // "L %" and "H %" edit the signature width and height, with a 2% minimum from the
        // ConfigureNumber calls above.
        AddNumberControl(sizeRow, "L %", _signatureWidth);
        AddNumberControl(sizeRow, "H %", _signatureHeight);
        placementPanel.Controls.Add(positionRow, 0, 0);
        placementPanel.Controls.Add(coordinatesRow, 0, 1);
        placementPanel.Controls.Add(sizeRow, 0, 2);
        _previewSignature.Text = L10n.T("previewPlace");
        _previewSignature.Dock = DockStyle.Fill;
        _previewSignature.Margin = new Padding(8);
        _previewSignature.Font = new Font("Segoe UI Black", 9.2F, FontStyle.Bold);
        _previewSignature.Click += (_, _) => OpenSignaturePreview();
        placementPanel.Controls.Add(_previewSignature, 1, 0);
        // The preview button, thumbnail panel and PDF picker each span all three number rows,
        // which gives four columns side by side.
        placementPanel.SetRowSpan(_previewSignature, 3);
        var previewPanel = BuildSignaturePreviewPanel();
        placementPanel.Controls.Add(previewPanel, 2, 0);
        placementPanel.SetRowSpan(previewPanel, 3);
        var pdfButton = new GlossyButton(GlossyButtonTone.Gold)
        {
            Text = L10n.T("choosePdf"),
            Dock = DockStyle.Fill,
            Margin = new Padding(8),
            Font = new Font("Segoe UI Black", 9.2F, FontStyle.Bold)
        };
        pdfButton.Click += (_, _) => ChoosePdfFile();
        placementPanel.Controls.Add(pdfButton, 3, 0);
        placementPanel.SetRowSpan(pdfButton, 3);
        form.Controls.Add(placementPanel, 0, 4);
        form.SetColumnSpan(placementPanel, 3);
        // Shows a thumbnail of the restored signature path right away, since the TextChanged
        // handler was not yet attached when that path was set.
        UpdateSignaturePreviewBox();

        var hint = new Label
        {
            Dock = DockStyle.Fill,
            Text = L10n.T("destinationHint"),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(188, 210, 232),
            AutoEllipsis = true
        };
        form.Controls.Add(hint, 0, 5);
        form.SetColumnSpan(hint, 3);

        // Right-to-left flow puts the first added control, the send button, at the right edge,
        // with close to its left.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            FlowDirection = FlowDirection.RightToLeft
        };

        _send.Text = L10n.T("send");
        _send.Width = 250;
        _send.Height = 76;
        _send.BackColor = Color.FromArgb(54, 62, 90);
        _send.ForeColor = Color.White;
        _send.FlatStyle = FlatStyle.Flat;
        _send.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        _send.Click += async (_, _) => await SendAsync();

        var close = new SendPdfButton { Text = L10n.T("close"), Width = 172, Height = 76, BackColor = Color.Transparent, ForeColor = Color.White, Font = new Font("Segoe UI Black", 11F, FontStyle.Bold) };
        close.Click += (_, _) => Close();
        buttons.Controls.Add(_send);
        buttons.Controls.Add(close);
        root.Controls.Add(buttons, 0, 2);

        // The status label is the only running feedback; folder loading and sending overwrite its
        // text at each stage.
        _state.Dock = DockStyle.Fill;
        _state.Text = L10n.T("ready") + ".";
        _state.ForeColor = Color.FromArgb(38, 215, 255);
        _state.TextAlign = ContentAlignment.TopLeft;
        root.Controls.Add(_state, 0, 3);
    }

    private void AddFolderRow(TableLayoutPanel form, int row, string folderName)
    {
        AddLabel(form, row, "Dossier");
        _folderSelect.Dock = DockStyle.Fill;
        _folderSelect.DropDownStyle = ComboBoxStyle.DropDown;
        _folderSelect.BackColor = Color.FromArgb(234, 248, 255);
        _folderSelect.ForeColor = Color.FromArgb(5, 18, 42);
        _folderSelect.FlatStyle = FlatStyle.Flat;
        _folderSelect.Text = folderName;
        form.Controls.Add(_folderSelect, 1, row);

        _refreshFolders.Text = "Actualiser";
        _refreshFolders.Dock = DockStyle.Fill;
        _refreshFolders.Click += async (_, _) => await LoadFoldersAsync();
        form.Controls.Add(_refreshFolders, 2, row);
    }

    /// <summary>
    /// With no button in the third column, the text box spans columns 1 and 2 to fill the row.
    /// </summary>
    private static void AddTextRow(TableLayoutPanel form, int row, string label, TextBox box, string placeholder)
    {
        AddLabel(form, row, label);
        box.Dock = DockStyle.Fill;
        box.PlaceholderText = placeholder;
        box.BackColor = Color.FromArgb(234, 248, 255);
        box.ForeColor = Color.FromArgb(5, 18, 42);
        box.BorderStyle = BorderStyle.FixedSingle;
        form.Controls.Add(box, 1, row);
        form.SetColumnSpan(box, 2);
    }

    /// <summary>
    /// Builds a label, a path box and a browse button whose file dialog writes back into the given
    /// box; the optional flag only changes the placeholder and whether the title is auto-filled.
    /// </summary>
    private void AddFileRow(TableLayoutPanel form, int row, string label, TextBox box, string buttonText, string filter, bool optional)
    {
        AddLabel(form, row, label);
        box.Dock = DockStyle.Fill;
        box.PlaceholderText = optional ? "optionnel" : "fichier requis";
        box.BackColor = Color.FromArgb(234, 248, 255);
        box.ForeColor = Color.FromArgb(5, 18, 42);
        box.BorderStyle = BorderStyle.FixedSingle;
        form.Controls.Add(box, 1, row);

        // The signature row is recognised by its button text alone; a match gets a signature
        // browse button plus a draw button, and any other text gets a single cyan button.
        var isSignatureField = string.Equals(buttonText, "Signature", StringComparison.OrdinalIgnoreCase);
        var button = isSignatureField ? (Button)new SignatureBrowseButton() : new GlossyButton(GlossyButtonTone.Cyan);
        button.Text = buttonText;
        button.Dock = DockStyle.Fill;
        button.Font = new Font("Segoe UI Black", 9F, FontStyle.Bold);
        button.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                box.Text = dialog.FileName;
                // The title is filled from the file name only for required files and only while
                // empty, so a typed title is never overwritten.
                if (!optional && string.IsNullOrWhiteSpace(_title.Text))
                {
                    _title.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
                }

                // Picking a signature file saves settings at once. Typing a path only updates them
                // in memory through TextChanged.
                if (ReferenceEquals(box, _signaturePath))
                {
                    PersistSignatureSettings(save: true);
                }
            }
        };

        if (isSignatureField)
        {
            // The browse button's caption is replaced, and the row splits 47/53 between browse and
            // draw, with 5px margins keeping them apart.
            button.Text = "PNG";
            var signatureButtons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            signatureButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47F));
            signatureButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53F));

            var drawButton = new GlossyButton(GlossyButtonTone.Gold)
            {
                Text = "DESSINER",
                Dock = DockStyle.Fill,
                Margin = new Padding(5, 0, 0, 0),
                Font = new Font("Segoe UI Black", 8.6F, FontStyle.Bold)
            };
            drawButton.Click += (_, _) => DrawSignature();
            button.Margin = new Padding(0, 0, 5, 0);
            signatureButtons.Controls.Add(button, 0, 0);
            signatureButtons.Controls.Add(drawButton, 1, 0);
            form.Controls.Add(signatureButtons, 2, row);
        }
        else
        {
            form.Controls.Add(button, 2, row);
        }
    }

    /// <summary>
    /// Picking a PDF also proposes the file name without extension as the title, unless a title is
    /// already present.
    /// </summary>
    private void ChoosePdfFile()
    {
        using var dialog = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _pdfPath.Text = dialog.FileName;
        if (string.IsNullOrWhiteSpace(_title.Text))
        {
            _title.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
        }
    }

    /// <summary>
    /// On OK, the drawn signature is written as a PNG into the settings folder, then used as the
    /// current signature.
    /// </summary>
    private void DrawSignature()
    {
        using var dialog = new SignatureDrawDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var folder = AppSettings.FolderName;
        Directory.CreateDirectory(folder);
        // A fixed file name, so each new drawing overwrites the previous one.
        var path = Path.Combine(folder, "signature-dessinee.png");
        dialog.SaveSignature(path);
        // Setting the text fires TextChanged, which copies values to settings in memory; the next
        // call then writes them to disk.
        _signaturePath.Text = path;
        PersistSignatureSettings(save: true);
        // Needed because redrawing keeps the same path: the text does not change, TextChanged does
        // not fire, and the thumbnail would otherwise still show the old image.
        UpdateSignaturePreviewBox();
    }

    private Control BuildSignaturePreviewPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.FromArgb(3, 12, 28),
            Padding = new Padding(8)
        };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.Controls.Add(new Label
        {
            Text = "Signature chargée",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(188, 210, 232),
            Font = new Font("Segoe UI", 8.5F, FontStyle.Bold)
        }, 0, 0);
        _signaturePreviewBox.Dock = DockStyle.Fill;
        _signaturePreviewBox.SizeMode = PictureBoxSizeMode.Zoom;
        _signaturePreviewBox.BackColor = Color.FromArgb(234, 248, 255);
        _signaturePreviewBox.BorderStyle = BorderStyle.FixedSingle;
        panel.Controls.Add(_signaturePreviewBox, 0, 1);
        return panel;
    }

    /// <summary>
    /// Rebuilds the thumbnail from the current signature path; an empty or missing path leaves it
    /// blank.
    /// </summary>
    private void UpdateSignaturePreviewBox()
    {
        var current = _signaturePreviewBox.Image;
        // The image is detached before disposal so the PictureBox never holds a disposed bitmap,
        // and each reload frees the previous one.
        _signaturePreviewBox.Image = null;
        current?.Dispose();

        var path = _signaturePath.Text.Trim();
        if (!File.Exists(path))
        {
            return;
        }

        // Any failure while building the cleaned bitmap, such as a file that is not an image, just
        // leaves the thumbnail empty.
        try
        {
            _signaturePreviewBox.Image = PdfSignatureStamp.CreateCleanSignatureBitmap(path);
        }
        catch
        {
            _signaturePreviewBox.Image = null;
        }
    }

    /// <summary>
    /// Copies path and placement into settings, converting the percent boxes back to fractions
    /// (12.5 becomes 0.125). Disk is written only when save is true; the many in-memory calls from
    /// change events rely on a later saving call.
    /// </summary>
    private void PersistSignatureSettings(bool save)
    {
        _settings.LastOfficialSignaturePath = _signaturePath.Text.Trim();
        _settings.LastOfficialSignaturePage = (int)_signaturePage.Value;
        _settings.LastOfficialSignatureX = decimal.ToDouble(_signatureX.Value) / 100d;
        _settings.LastOfficialSignatureY = decimal.ToDouble(_signatureY.Value) / 100d;
        _settings.LastOfficialSignatureWidth = decimal.ToDouble(_signatureWidth.Value) / 100d;
        _settings.LastOfficialSignatureHeight = decimal.ToDouble(_signatureHeight.Value) / 100d;
        if (save)
        {
            _settings.Save();
        }
    }

    internal static void AddLabel(TableLayoutPanel form, int row, string text)
    {
        form.Controls.Add(new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(188, 210, 232),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        }, 0, row);
    }

    /// <summary>
    /// Minimum and Maximum are set before Value because NumericUpDown rejects a value outside its
    /// current range with an exception.
    /// </summary>
    private static void ConfigureNumber(NumericUpDown number, decimal min, decimal max, decimal value, int decimals)
    {
        number.Minimum = min;
        number.Maximum = max;
        number.Value = value;
        number.DecimalPlaces = decimals;
        number.Width = 74;
        number.BackColor = Color.FromArgb(234, 248, 255);
        number.ForeColor = Color.FromArgb(5, 18, 42);
    }

    /// <summary>
    /// Each label and number pair sits in a fixed 104×34 cell, with the box placed 38px from the
    /// left after the 36px label.
    /// </summary>
    private static void AddNumberControl(FlowLayoutPanel panel, string label, NumericUpDown number)
    {
        var item = new Panel { Width = 104, Height = 34, BackColor = Color.Transparent };
        var lbl = new Label { Text = label, Left = 0, Top = 5, Width = 36, Height = 24, ForeColor = Color.FromArgb(188, 210, 232), TextAlign = ContentAlignment.MiddleLeft };
        number.Left = 38;
        number.Top = 2;
        item.Controls.Add(lbl);
        item.Controls.Add(number);
        panel.Controls.Add(item);
    }

    /// <summary>
    /// Fetches the existing folders and fills the combo box; it is called when the form is shown
    /// and again from the refresh button.
    /// </summary>
    private async Task LoadFoldersAsync()
    {
        // In live mode both slug and activation code are needed to query; tracking mode skips this
        // check because it authenticates through the target's token.
        if ((string.IsNullOrWhiteSpace(_settings.Slug) || string.IsNullOrWhiteSpace(_settings.ActivationCode))
            && !_target.IsTracking)
        {
            return;
        }

        _refreshFolders.Enabled = false;
        _state.Text = "Lecture des dossiers existants...";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Tracking mode calls its own endpoint with an optional bearer token. Live mode puts
            // the action, slug and activation code in the settings API query string.
            using var request = _target.IsTracking
                ? BuildTrackingRequest(HttpMethod.Get, "official-results")
                : new HttpRequestMessage(HttpMethod.Get,
                    BuildApiUrl(_settings.ApiUrl, "officialResultsFolders") +
                    "&slug=" + Uri.EscapeDataString(_settings.Slug) +
                    "&activationCode=" + Uri.EscapeDataString(_settings.ActivationCode));
            // ConfigureAwait(false) means the code after this line may run off the UI thread,
            // which is why every control update below goes through PostToUi.
            using var response = await http.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
            }

            var parsed = JsonSerializer.Deserialize<OfficialFolderListResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Entries without an id or a folder name are dropped; a missing or null folder list
            // gives an empty list instead of an error.
            var folders = parsed?.Folders?.Where(item => !string.IsNullOrWhiteSpace(item.Id) && !string.IsNullOrWhiteSpace(item.FolderName)).ToList() ?? [];
            PostToUi(() =>
            {
                _folders = folders;
                _folderSelect.Items.Clear();
                foreach (var folder in _folders)
                {
                    _folderSelect.Items.Add(folder);
                }

                // The combo box is refilled first so that the preferred entry can be selected as
                // an item.
                SelectPreferredFolder();
                _state.Text = _folders.Count > 0 ? $"{_folders.Count} dossier(s) disponibles." : "Aucun dossier existant. Saisie libre possible.";
            });
        }
        catch (Exception ex)
        {
            PostToUi(() =>
            {
                _state.Text = "Dossiers indisponibles: " + ex.Message;
                // The fallback name is written only when nothing is loaded, so an error on refresh
                // keeps the current list and selection.
                if (_folderSelect.Items.Count == 0 && !string.IsNullOrWhiteSpace(_fallbackFolderName))
                {
                    _folderSelect.Text = _fallbackFolderName;
                }
            });
        }
        finally
        {
            // Runs after success or failure, so the refresh button is always re-enabled, again
            // through the UI thread.
            PostToUi(() => _refreshFolders.Enabled = true);
        }
    }

    /// <summary>
    /// Queues work onto the UI thread and drops it if the form is closing or has no handle, so late
    /// network results never touch disposed controls.
    /// </summary>
    private void PostToUi(Action action)
    {
        // Checked again inside the queued delegate, because the form can be closed between
        // queueing and running.
        if (IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }

        try
        {
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed && !Disposing && IsHandleCreated)
                {
                    action();
                }
            }));
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Picks a folder in this order: the saved folder id; then a name equal to the fallback folder,
    /// where the venue must also match unless the fallback venue is blank; then the saved folder
    /// name; then the first folder. Name and venue comparisons ignore case.
    /// </summary>
    private void SelectPreferredFolder()
    {
        var match = _folders.FirstOrDefault(item => item.Id == _settings.LastOfficialFolderId)
            ?? _folders.FirstOrDefault(item =>
                string.Equals(item.FolderName, _fallbackFolderName, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrWhiteSpace(_fallbackVenueName) || string.Equals(item.VenueName, _fallbackVenueName, StringComparison.OrdinalIgnoreCase)))
            ?? _folders.FirstOrDefault(item => string.Equals(item.FolderName, _settings.LastOfficialFolder, StringComparison.OrdinalIgnoreCase))
            ?? _folders.FirstOrDefault();

        // Since the last fallback takes the first folder, match is null only when no folders were
        // loaded; the combo text then gets the fallback name, or the saved one if that is blank.
        if (match is not null)
        {
            _folderSelect.SelectedItem = match;
            return;
        }

        _folderSelect.Text = !string.IsNullOrWhiteSpace(_fallbackFolderName) ? _fallbackFolderName : _settings.LastOfficialFolder;
    }

    /// <summary>
    /// Opens a placement preview on the chosen PDF with the current placement as fractions; when
    /// confirmed, the values picked in that dialog are copied back.
    /// </summary>
    private void OpenSignaturePreview()
    {
        var path = _pdfPath.Text.Trim();
        if (!File.Exists(path))
        {
            MessageBox.Show("Choisis d'abord un fichier PDF pour afficher l'apercu.", "PELDEVIK", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dialog = new SignaturePreviewDialog(
            path,
            _signaturePath.Text.Trim(),
            (int)_signaturePage.Value,
            decimal.ToDouble(_signatureX.Value) / 100d,
            decimal.ToDouble(_signatureY.Value) / 100d,
            decimal.ToDouble(_signatureWidth.Value) / 100d,
            decimal.ToDouble(_signatureHeight.Value) / 100d);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Values are clamped to each box's range, since an out-of-range Value would throw. Each
        // assignment fires ValueChanged and updates settings in memory, and the final call writes
        // them once.
        _signaturePage.Value = Math.Min(_signaturePage.Maximum, Math.Max(_signaturePage.Minimum, dialog.Page));
        _signatureX.Value = ClampDecimal((decimal)(dialog.XPercent * 100d), _signatureX.Minimum, _signatureX.Maximum);
        _signatureY.Value = ClampDecimal((decimal)(dialog.YPercent * 100d), _signatureY.Minimum, _signatureY.Maximum);
        _signatureWidth.Value = ClampDecimal((decimal)(dialog.WidthPercent * 100d), _signatureWidth.Minimum, _signatureWidth.Maximum);
        _signatureHeight.Value = ClampDecimal((decimal)(dialog.HeightPercent * 100d), _signatureHeight.Minimum, _signatureHeight.Maximum);
        PersistSignatureSettings(save: true);
    }

    /// <summary>
    /// Rounds to one decimal before clamping. Example: a dialog width of 1.2 gives 120.0, which is
    /// clamped to 100; an X of 0.12345 gives 12.345, which rounds to 12.3.
    /// </summary>
    private static decimal ClampDecimal(decimal value, decimal min, decimal max)
    {
        return Math.Min(max, Math.Max(min, decimal.Round(value, 1)));
    }

    /// <summary>
    /// Full send sequence: check the PDF, confirm a destination, save it, optionally stamp the
    /// signature, upload through the chosen API, report, then clean up temporary files.
    /// </summary>
    private async Task SendAsync()
    {
        var path = _pdfPath.Text.Trim();
        if (!File.Exists(path))
        {
            MessageBox.Show("Choisis un fichier PDF valide.", "PELDEVIK", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Cancelling the destination dialog aborts before any setting or file is touched.
        var destination = PromptDestinationFolder();
        if (destination is null)
        {
            return;
        }

        _lastDestination = destination;
        // Keeps the combo box in line with the chosen destination: the loaded item with the same
        // id, or free text when the destination has no id.
        if (!string.IsNullOrWhiteSpace(destination.Id))
        {
            _folderSelect.SelectedItem = _folders.FirstOrDefault(item => item.Id == destination.Id);
        }
        else
        {
            _folderSelect.SelectedItem = null;
            _folderSelect.Text = destination.FolderName;
        }

        // The destination is saved before uploading, so it is remembered even if the upload then
        // fails.
        _settings.LastOfficialFolderId = destination.Id;
        _settings.LastOfficialFolder = destination.FolderName;
        _settings.LastOfficialVenueName = destination.VenueName;
        _settings.Save();

        var folder = destination.FolderName;
        string? signedPdfPath = null;
        string? cleanedSignaturePath = null;
        try
        {
            _send.Enabled = false;
            _state.Text = "Envoi en cours...";
            var signature = _signaturePath.Text.Trim();
            var hasSignature = File.Exists(signature);
            var signatureUploadPath = signature;
            var title = _title.Text.Trim();
            // An empty title falls back to the PDF file name without extension.
            if (title == "") title = Path.GetFileNameWithoutExtension(path);
            PersistSignatureSettings(save: true);
            var signedAt = DateTimeOffset.Now;
            var pdfUploadPath = path;
            // With an existing signature file, a cleaned PNG and a stamped copy of the PDF are
            // created; the stamped copy is uploaded instead of the original, while the original
            // file on disk is left unchanged.
            if (hasSignature)
            {
                _state.Text = "Preparation du PDF signe...";
                cleanedSignaturePath = PdfSignatureStamp.CreateCleanSignaturePng(signature);
                signatureUploadPath = cleanedSignaturePath;
                // A GUID name in the temp folder keeps repeated sends from colliding; the finally
                // block deletes the file.
                signedPdfPath = Path.Combine(Path.GetTempPath(), $"peldevik-official-result-{Guid.NewGuid():N}.pdf");
                PdfSignatureStamp.CreateStampedPdf(
                    path,
                    signedPdfPath,
                    signatureUploadPath,
                    (int)_signaturePage.Value,
                    decimal.ToDouble(_signatureX.Value) / 100d,
                    decimal.ToDouble(_signatureY.Value) / 100d,
                    decimal.ToDouble(_signatureWidth.Value) / 100d,
                    decimal.ToDouble(_signatureHeight.Value) / 100d,
                    signedAt);
                pdfUploadPath = signedPdfPath;
            }

            // The tracking branch returns from inside the try, so the finally block below still
            // re-enables sending and removes temporary files.
            if (_target.IsTracking)
            {
                await UploadTrackingOfficialResultAsync(destination, folder, title, path, pdfUploadPath, signature, signatureUploadPath, hasSignature, signedAt);
                _log("PDF officiel Tracking envoye: " + title);
                _state.Text = "PDF envoye.";
                DialogResult = DialogResult.OK;
                MessageBox.Show("PDF officiel envoye avec succes.", "PELDEVIK Tracking", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
            var url = BuildApiUrl(_settings.ApiUrl, "officialResultsUpload") +
                "&slug=" + Uri.EscapeDataString(_settings.Slug) +
                "&activationCode=" + Uri.EscapeDataString(_settings.ActivationCode);
            // Slug and activation code are sent three ways: in the query string, as custom headers
            // and as form fields.
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Peldevik-Slug", _settings.Slug);
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Peldevik-Activation", _settings.ActivationCode);
            using var form = new MultipartFormDataContent();
            AddString(form, "slug", _settings.Slug);
            AddString(form, "activationCode", _settings.ActivationCode);
            AddString(form, "folderId", destination.Id);
            AddString(form, "folderName", folder);
            AddString(form, "venueName", destination.VenueName);
            AddString(form, "title", title);
            AddString(form, "raceName", title);
            // The server receives the original PDF file name even when the uploaded bytes come
            // from the stamped temporary copy.
            AddString(form, "pdfFileName", Path.GetFileName(path));
            AddString(form, "publishedAt", DateTimeOffset.UtcNow.ToString("O"));
            AddString(form, "signaturePlacement", JsonSerializer.Serialize(new
            {
                page = (int)_signaturePage.Value,
                x = decimal.ToDouble(_signatureX.Value) / 100d,
                y = decimal.ToDouble(_signatureY.Value) / 100d,
                width = decimal.ToDouble(_signatureWidth.Value) / 100d,
                height = decimal.ToDouble(_signatureHeight.Value) / 100d,
                signedAt = signedAt.ToString("O")
            }));
            // The file streams belong to their StreamContent, which the multipart form disposes at
            // the end of the try block, so the files are closed before the finally block deletes
            // them.
            var pdfContent = new StreamContent(File.OpenRead(pdfUploadPath));
            pdfContent.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            form.Add(pdfContent, "pdfFile", Path.GetFileName(path));
            if (hasSignature)
            {
                var signatureName = Path.GetFileNameWithoutExtension(signature) + "-nettoyee.png";
                AddString(form, "signatureFileName", signatureName);
                var signatureContent = new StreamContent(File.OpenRead(signatureUploadPath));
                signatureContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                form.Add(signatureContent, "signatureFile", signatureName);
            }

            // No ConfigureAwait here, so the rest of the method resumes on the UI thread and can
            // update controls and show message boxes directly.
            using var response = await http.PostAsync(url, form);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
            }

            _log("PDF officiel envoye: " + title);
            _state.Text = "PDF envoye.";
            DialogResult = DialogResult.OK;
            MessageBox.Show("PDF officiel envoye avec succes.", "PELDEVIK", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _log("Erreur PDF officiel: " + ex.Message);
            _state.Text = "Erreur: " + ex.Message;
            MessageBox.Show("Impossible d'envoyer le PDF officiel.\r\n\r\n" + ex.Message, "PELDEVIK", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Cleanup errors are ignored so they cannot hide the send result already shown.
            _send.Enabled = true;
            try
            {
                if (!string.IsNullOrWhiteSpace(signedPdfPath) && File.Exists(signedPdfPath))
                {
                    File.Delete(signedPdfPath);
                }

                if (!string.IsNullOrWhiteSpace(cleanedSignaturePath) && File.Exists(cleanedSignaturePath))
                {
                    File.Delete(cleanedSignaturePath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The selection dialog gets the loaded folders, the preferred name and venue (last destination
    /// first, then the current values) and the saved id; cancelling yields null.
    /// </summary>
    private OfficialFolderOption? PromptDestinationFolder()
    {
        using var dialog = new OfficialFolderSelectionDialog(_folders, _lastDestination?.FolderName ?? FolderName, _lastDestination?.VenueName ?? VenueName, _settings.LastOfficialFolderId);
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedFolder : null;
    }

    /// <summary>
    /// Sends the upload as one JSON body to the tracking endpoint, with the PDF and the optional
    /// signature embedded as base64; any non-success status becomes an exception for SendAsync to
    /// report.
    /// </summary>
    private async Task UploadTrackingOfficialResultAsync(
        OfficialFolderOption destination,
        string folder,
        string title,
        string originalPdfPath,
        string pdfUploadPath,
        string signaturePath,
        string signatureUploadPath,
        bool hasSignature,
        DateTimeOffset signedAt)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        using var request = BuildTrackingRequest(HttpMethod.Post, "official-results/upload");
        var signatureName = "";
        var signatureBase64 = "";
        // Without a signature, both signature fields are sent as empty strings; the placement
        // object is still included.
        if (hasSignature && File.Exists(signatureUploadPath))
        {
            signatureBase64 = Convert.ToBase64String(File.ReadAllBytes(signatureUploadPath));
            signatureName = Path.GetFileNameWithoutExtension(signaturePath) + "-nettoyee.png";
        }

        var payload = new
        {
            folderId = destination.Id,
            folderName = folder,
            venueName = destination.VenueName,
            title,
            raceName = title,
            pdfFileName = Path.GetFileName(originalPdfPath),
            pdfBase64 = Convert.ToBase64String(File.ReadAllBytes(pdfUploadPath)),
            publishedAt = DateTimeOffset.UtcNow.ToString("O"),
            signatureFileName = signatureName,
            signatureBase64,
            signaturePlacement = new
            {
                page = (int)_signaturePage.Value,
                x = decimal.ToDouble(_signatureX.Value) / 100d,
                y = decimal.ToDouble(_signatureY.Value) / 100d,
                width = decimal.ToDouble(_signatureWidth.Value) / 100d,
                height = decimal.ToDouble(_signatureHeight.Value) / 100d,
                signedAt = signedAt.ToString("O")
            }
        };
        request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}: {body}");
        }
    }

    /// <summary>
    /// The bearer header is added only when the target has a non-blank token; otherwise the request
    /// goes out without authorization.
    /// </summary>
    private HttpRequestMessage BuildTrackingRequest(HttpMethod method, string endpoint)
    {
        var request = new HttpRequestMessage(method, BuildTrackingApiUrl(endpoint));
        if (!string.IsNullOrWhiteSpace(_target.Token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _target.Token);
        }
        return request;
    }

    private string BuildTrackingApiUrl(string endpoint)
    {
        var baseUrl = _target.BaseUrl.TrimEnd('/');
        // An empty base URL falls back to a fixed default host.
        if (baseUrl == "") baseUrl = "https://tracking.timing-service.example";
        endpoint = endpoint.TrimStart('/');
        if (baseUrl.EndsWith("/tracking/api", StringComparison.OrdinalIgnoreCase)
            || baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            return baseUrl + "/" + endpoint;
        }
        if (baseUrl.EndsWith("/tracking", StringComparison.OrdinalIgnoreCase))
        {
            return baseUrl + "/api/" + endpoint;
        }
        return baseUrl + "/tracking/api/" + endpoint;
    }

    internal static string BuildApiUrl(string apiUrl, string action)
    {
        var separator = apiUrl.Contains('?') ? '&' : '?';
        return $"{apiUrl}{separator}action={Uri.EscapeDataString(action)}";
    }

    /// <summary>
    /// Null values are sent as empty strings so each named field is still present in the multipart
    /// body.
    /// </summary>
    private static void AddString(MultipartFormDataContent form, string name, string value)
    {
        form.Add(new StringContent(value ?? "", Encoding.UTF8), name);
    }

}

/*
 * Main window that loads the saved settings once and lets the operator edit and save the page name
 * and activation code and choose a language. It also opens the two dialogs for official results
 * and public messages. Both dialogs are gated on the values already saved in the shared settings
 * object, not on what is typed, and both receive that same object. The upload dialog also gets
 * Log, which writes its progress into the status line at the bottom.
 */
namespace MelreVio;

internal sealed class MainForm : Form
{
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly TextBox _slug = new();
    private readonly TextBox _activationCode = new();
    private readonly ComboBox _language = new();
    private readonly Label _status = new();

    public MainForm()
    {
        // L10n.T reads Current on every call, so it is set before the first text is built.
        L10n.Current = _settings.Language;
        // The window caption shows one line, so line breaks in the title text become spaces; the
        // large title label below keeps them.
        Text = L10n.T("mainTitle").Replace("\r\n", " ");
        Width = 620;
        Height = 560;
        MinimumSize = new Size(560, 520);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(5, 18, 42);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        // Seven rows: title, two input rows, save button, language, action buttons, and a status
        // line that takes the remaining height.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7, Padding = new Padding(22), BackColor = Color.Transparent };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 140));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(panel);

        var title = new Label { Dock = DockStyle.Fill, Text = L10n.T("mainTitle"), Font = new Font("Segoe UI Black", 18F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        panel.Controls.Add(title, 0, 0);
        panel.SetColumnSpan(title, 2);
        AddRow(panel, 1, L10n.T("pageName"), _slug);
        _slug.Text = _settings.Slug;
        AddRow(panel, 2, L10n.T("activationCode"), _activationCode);
        _activationCode.Text = _settings.ActivationCode;
        var saveToken = new GlossyButton(GlossyButtonTone.Cyan) { Text = L10n.T("saveToken"), Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 8) };
        saveToken.Click += (_, _) =>
        {
            // Values are trimmed before saving, and only this button writes them; typing alone
            // changes nothing that HasLogin checks.
            _settings.Slug = _slug.Text.Trim();
            _settings.ActivationCode = _activationCode.Text.Trim();
            _settings.Save();
            _status.Text = L10n.T("tokenSaved");
        };
        panel.Controls.Add(saveToken, 1, 3);

        AddRow(panel, 4, L10n.T("language"), _language);
        _language.DropDownStyle = ComboBoxStyle.DropDownList;
        _language.DisplayMember = nameof(L10n.LanguageOption.Name);
        _language.Items.AddRange(L10n.Languages);
        // The list is filled before the handler is attached, so showing the current language does
        // not save it.
        _language.SelectedItem = L10n.Languages.First(lang => lang.Code == L10n.Normalize(L10n.Current));
        _language.SelectedIndexChanged += (_, _) =>
        {
            // The choice is saved at once, but L10n.Current is not changed, so texts already built
            // stay in the old language until restart.
            _settings.Language = ((L10n.LanguageOption)_language.SelectedItem!).Code;
            _settings.Save();
            _status.Text = L10n.T("restartNeeded");
        };

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, BackColor = Color.Transparent, Padding = new Padding(0, 12, 0, 0) };
        var official = new SendPdfButton { Text = L10n.T("officialTitle"), Width = 380, Height = 52 };
        official.Click += (_, _) => OpenOfficialResults();
        var messages = new GlossyButton(GlossyButtonTone.Red) { Text = L10n.T("publicMessages"), Width = 380, Height = 52 };
        messages.Click += (_, _) => OpenPublicMessages();
        actions.Controls.Add(official);
        actions.Controls.Add(messages);
        panel.Controls.Add(actions, 0, 5);
        panel.SetColumnSpan(actions, 2);

        _status.Dock = DockStyle.Fill;
        _status.Text = L10n.T("ready");
        _status.ForeColor = Color.FromArgb(38, 215, 255);
        panel.Controls.Add(_status, 0, 6);
        panel.SetColumnSpan(_status, 2);
    }

    /// <summary>
    /// Reads the saved settings, so a slug and code that are typed but not yet saved with the
    /// button still count as missing.
    /// </summary>
    private bool HasLogin => !string.IsNullOrWhiteSpace(_settings.Slug) && !string.IsNullOrWhiteSpace(_settings.ActivationCode);

    private void OpenOfficialResults()
    {
        if (!HasLogin)
        {
            MessageBox.Show(L10n.T("missingPdfLogin"), "PELDEVIK", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The dialog gets the live settings object plus the last folder and venue as starting
        // values; using disposes it after the modal closes.
        using var dialog = new OfficialResultsUploadDialog(_settings, _settings.LastOfficialFolder, _settings.LastOfficialVenueName, Log);
        dialog.ShowDialog(this);
    }

    private void OpenPublicMessages()
    {
        if (!HasLogin)
        {
            MessageBox.Show(L10n.T("missingMessageLogin"), "PELDEVIK", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dialog = new PublicMessageDialog(_settings);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The upload dialog logs from worker threads after its awaits, so the text is marshalled to
    /// the UI thread.
    /// </summary>
    private void Log(string text)
    {
        // Messages arriving after the form is disposed are dropped, because BeginInvoke on a
        // disposed control would throw.
        if (IsDisposed)
            return;
        BeginInvoke(new Action(() => _status.Text = text));
    }

    /// <summary>
    /// Puts the label in column 0 through the upload dialog's shared helper and the box in column
    /// 1, filling the cell with light input colours.
    /// </summary>
    private static void AddRow(TableLayoutPanel panel, int row, string label, Control box)
    {
        OfficialResultsUploadDialog.AddLabel(panel, row, label);
        box.Dock = DockStyle.Fill;
        box.BackColor = Color.FromArgb(234, 248, 255);
        box.ForeColor = Color.FromArgb(5, 18, 42);
        panel.Controls.Add(box, 1, row);
    }
}

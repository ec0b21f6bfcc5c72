/*
 * Modal picker for the destination folder of an official results upload. The operator either
 * selects one of the loaded folders or types a new name, and a venue box follows the selection.
 * The constructor preselects a folder, Accept turns the final text into SelectedFolder, and the
 * caller reads that property after an OK result.
 */
namespace MelreVio;

internal sealed class OfficialFolderSelectionDialog : Form
{
    private readonly List<OfficialFolderOption> _folders;
    private readonly ComboBox _folderSelect = new();
    private readonly TextBox _venue = new();
    private readonly Label _warning = new();

    /// <summary>
    /// Set when the dialog closes with OK: an existing folder, or a new one with an empty Id.
    /// </summary>
    public OfficialFolderOption? SelectedFolder { get; private set; }

    public OfficialFolderSelectionDialog(List<OfficialFolderOption> folders, string folderName, string venueName, string lastFolderId)
    {
        _folders = folders;
        Text = "Dossier de destination";
        Width = 640;
        Height = 330;
        MinimumSize = new Size(560, 330);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(5, 18, 42);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(18), BackColor = Color.Transparent };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        Controls.Add(panel);

        var hint = new Label { Dock = DockStyle.Fill, Text = "Choisis un dossier existant ou saisis le nom d'un nouveau dossier.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(188, 210, 232), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        panel.Controls.Add(hint, 0, 0);
        panel.SetColumnSpan(hint, 2);
        OfficialResultsUploadDialog.AddLabel(panel, 1, "Dossier");
        _folderSelect.Dock = DockStyle.Fill;
        // DropDown, not DropDownList, so a name absent from the list can be typed.
        _folderSelect.DropDownStyle = ComboBoxStyle.DropDown;
        _folderSelect.BackColor = Color.FromArgb(234, 248, 255);
        _folderSelect.ForeColor = Color.FromArgb(5, 18, 42);
        foreach (var folder in folders)
        {
            _folderSelect.Items.Add(folder);
        }

        // The saved folder id wins; failing that, a folder whose name or shown text equals the
        // trimmed remembered name is chosen. For example, with no id match and the name "Finale",
        // a folder named "finale" with venue Arena is picked, since MatchesText ignores case.
        var preferred = folders.FirstOrDefault(item => item.Id == lastFolderId) ?? folders.FirstOrDefault(item => item.MatchesText(folderName.Trim()));
        if (preferred is not null)
        {
            _folderSelect.SelectedItem = preferred;
        }
        else
        {
            // With no match, the remembered name is kept as free text, so accepting it unchanged
            // creates a new folder.
            _folderSelect.Text = folderName;
        }

        panel.Controls.Add(_folderSelect, 1, 1);
        OfficialResultsUploadDialog.AddLabel(panel, 2, "Lieu");
        _venue.Dock = DockStyle.Fill;
        _venue.BackColor = Color.FromArgb(234, 248, 255);
        _venue.ForeColor = Color.FromArgb(5, 18, 42);
        _venue.BorderStyle = BorderStyle.FixedSingle;
        // A preselected folder supplies its own venue; otherwise the passed venue name is shown.
        _venue.Text = preferred?.VenueName ?? venueName;
        panel.Controls.Add(_venue, 1, 2);
        // Attached after the preselection, so the initial venue set above is not rewritten by it;
        // each later pick replaces whatever venue was typed.
        _folderSelect.SelectedIndexChanged += (_, _) =>
        {
            if (_folderSelect.SelectedItem is OfficialFolderOption selected)
            {
                _venue.Text = selected.VenueName;
            }
        };

        _warning.Dock = DockStyle.Fill;
        _warning.ForeColor = Color.FromArgb(255, 221, 61);
        // Row 3 holds validation messages in yellow and takes any spare height.
        panel.Controls.Add(_warning, 0, 3);
        panel.SetColumnSpan(_warning, 2);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.Transparent };
        var ok = new SendPdfButton { Text = "VALIDER", Width = 170, Height = 48 };
        ok.Click += (_, _) => Accept();
        var cancel = new GlossyButton(GlossyButtonTone.Dark) { Text = "ANNULER", Width = 130, Height = 48 };
        // Closing without setting DialogResult makes ShowDialog return Cancel and leaves
        // SelectedFolder null.
        cancel.Click += (_, _) => Close();
        actions.Controls.Add(ok);
        actions.Controls.Add(cancel);
        panel.Controls.Add(actions, 0, 4);
        panel.SetColumnSpan(actions, 2);
    }

    private void Accept()
    {
        var text = _folderSelect.Text.Trim();
        // Whitespace-only text counts as empty, so the dialog stays open with a warning.
        if (text == "")
        {
            _warning.Text = "Saisis un nom de dossier.";
            return;
        }

        // The selected item wins while the text still names it; typed text naming a loaded folder
        // picks that folder; any other text is a new folder, sent with an empty id.
        SelectedFolder = _folderSelect.SelectedItem is OfficialFolderOption selected && selected.MatchesText(text)
            ? selected
            : _folders.FirstOrDefault(item => item.MatchesText(text)) ?? new OfficialFolderOption { Id = "", FolderName = text, VenueName = _venue.Text.Trim() };
        // Only this path sets OK, so an OK result always comes with SelectedFolder set.
        DialogResult = DialogResult.OK;
        Close();
    }
}

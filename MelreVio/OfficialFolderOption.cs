namespace MelreVio;

/// <summary>
/// Read from the folder list with case-insensitive names (id, folderName, venueName).
/// </summary>
internal sealed class OfficialFolderOption
{
    public string Id { get; init; } = "";
    public string FolderName { get; init; } = "";
    public string VenueName { get; init; } = "";

    /// <summary>
    /// A combo box shows the selected item through ToString, so its text matches as well as the
    /// bare folder name.
    /// </summary>
    public bool MatchesText(string text)
    {
        return string.Equals(text, FolderName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString() => string.IsNullOrWhiteSpace(VenueName) ? FolderName : $"{FolderName} - {VenueName}";
}

namespace MelreVio.Tests;

public sealed class OfficialFolderSelectionDialogTests
{
    [Theory]
    // The last folder id wins over the folder name passed in.
    [InlineData(null, "7", "Finale", "Lyon")]
    // Typed text naming a loaded folder picks that folder, case ignored.
    [InlineData("qualifs", "8", "Qualifs", "Paris")]
    // Any other name is a new folder with an empty id and the venue shown.
    [InlineData(" Demi ", "", "Demi", "Lyon")]
    public void OkGivesTheChosenFolderOrANewOne(string? typed, string id, string folderName, string venueName)
    {
        var folder = Confirm(typed, out _);

        Assert.Equal((id, folderName, venueName), (folder!.Id, folder.FolderName, folder.VenueName));
    }

    [Fact]
    public void OkWithAnEmptyNameKeepsTheDialogOpen()
    {
        Assert.Null(Confirm("  ", out var result));
        Assert.Equal(DialogResult.None, result);
    }

    private static OfficialFolderOption? Confirm(string? typed, out DialogResult result)
    {
        var folders = new List<OfficialFolderOption>
        {
            new() { Id = "7", FolderName = "Finale", VenueName = "Lyon" },
            new() { Id = "8", FolderName = "Qualifs", VenueName = "Paris" }
        };
        using var dialog = new OfficialFolderSelectionDialog(folders, "Qualifs", "Arena", "7");
        dialog.Show();
        if (typed is not null)
            Find<ComboBox>(dialog).Text = typed;
        Find<SendPdfButton>(dialog).PerformClick();
        result = dialog.DialogResult;
        return dialog.SelectedFolder;
    }

    internal static T Find<T>(Control parent) where T : Control => All(parent).OfType<T>().First();

    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}

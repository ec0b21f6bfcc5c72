/*
 * Checks how an official folder matches typed text, and that the server's folder list JSON
 * deserializes into folder options.
 */
using System.Text.Json;

namespace MelreVio.Tests;

public sealed class OfficialFolderOptionTests
{
    [Theory]
    // The combo box shows a selected folder as its ToString text.
    [InlineData("Finale - Lyon", true)]
    [InlineData("FINALE", true)]
    [InlineData("Finale - Paris", false)]
    [InlineData("Final", false)]
    public void MatchesItsNameOrShownTextIgnoringCase(string text, bool expected)
    {
        var folder = new OfficialFolderOption { Id = "7", FolderName = "Finale", VenueName = "Lyon" };

        Assert.Equal(expected, folder.MatchesText(text));
    }

    [Fact]
    public void FolderListReadsTheServerNames()
    {
        var body = "{\"ok\":true,\"folders\":[{\"id\":\"7\",\"folderName\":\"Finale\",\"venueName\":\"Lyon\"}]}";

        // The server sends camelCase names, so case-insensitive matching is needed to fill Id,
        // FolderName and VenueName.
        var parsed = JsonSerializer.Deserialize<OfficialFolderListResponse>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        var folder = Assert.Single(parsed!.Folders!);
        Assert.Equal(("7", "Finale", "Lyon"), (folder.Id, folder.FolderName, folder.VenueName));
    }
}

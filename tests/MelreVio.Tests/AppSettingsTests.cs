/*
 * Checks AppSettings saving and loading inside the temporary settings folder shared by the
 * UserSettings collection. One test round-trips every field, and the other loads a corrupt file
 * and makes sure the defaults it gets are accepted by the upload dialog.
 */
namespace MelreVio.Tests;

[Collection("UserSettings")]
public sealed class AppSettingsTests(SettingsFolder folder)
{
    [Fact]
    public void SaveThenLoadKeepsEverySetting()
    {
        var settings = new AppSettings
        {
            Slug = "club-lyon",
            ActivationCode = "A1B2",
            ApiUrl = "http://127.0.0.1:9/api.php",
            Language = "de",
            LastOfficialFolderId = "42",
            LastOfficialFolder = "Finale",
            LastOfficialVenueName = "Lyon",
            LastOfficialSignaturePath = "/tmp/sig.png",
            LastOfficialSignaturePage = 3,
            LastOfficialSignatureX = 0.1,
            LastOfficialSignatureY = 0.2,
            LastOfficialSignatureWidth = 0.3,
            LastOfficialSignatureHeight = 0.4
        };

        settings.Save();
        var loaded = AppSettings.Load();

        // The file is written indented, so each property starts a new line after two spaces.
        Assert.Contains("\n  \"Slug\": \"club-lyon\"", File.ReadAllText(folder.SettingsPath));
        // Comparing the serialized forms checks every public property at once, without needing
        // equality on AppSettings.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(settings), System.Text.Json.JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void BrokenFileGivesDefaultsThatTheUploadDialogAccepts()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(folder.SettingsPath)!);
        // Truncated JSON, which Load must turn into defaults rather than throw.
        File.WriteAllText(folder.SettingsPath, "{ \"Slug\": ");

        var settings = AppSettings.Load();

        Assert.Equal("", settings.Slug);
        // The number boxes throw when a default lies outside their range.
        using var dialog = new OfficialResultsUploadDialog(settings, "", "", _ => { });
    }
}

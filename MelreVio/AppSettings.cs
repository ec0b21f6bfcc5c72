using System.Text.Json;

namespace MelreVio;

internal sealed class AppSettings
{
    public string Slug { get; set; } = "";
    public string ActivationCode { get; set; } = "";
    public string ApiUrl { get; set; } = "https://live.example/api.php";
    /// <summary>
    /// Empty until the operator picks one, so L10n.Normalize detects the system language.
    /// </summary>
    public string Language { get; set; } = "";
    public string LastOfficialFolderId { get; set; } = "";
    public string LastOfficialFolder { get; set; } = "";
    public string LastOfficialVenueName { get; set; } = "";
    public string LastOfficialSignaturePath { get; set; } = "";
    /// <summary>
    /// Placement is stored as fractions of the page. The upload dialog's boxes accept a page of at
    /// least 1 and a width and height of at least 0.02, and throw on anything smaller.
    /// </summary>
    public int LastOfficialSignaturePage { get; set; } = 1;
    public double LastOfficialSignatureX { get; set; } = 0.62;
    public double LastOfficialSignatureY { get; set; } = 0.82;
    public double LastOfficialSignatureWidth { get; set; } = 0.25;
    public double LastOfficialSignatureHeight { get; set; } = 0.08;

    /// <summary>
    /// The drawn signature is kept here too.
    /// </summary>
    internal static string FolderName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDEVIK", "EliteV3Uploader");
    static string PathName => Path.Combine(FolderName, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(PathName))
            {
                // A missing, unreadable or malformed file falls through to the defaults below.
                var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathName, System.Text.Encoding.UTF8));
                if (settings is not null)
                    return settings;
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(FolderName);
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(PathName, JsonSerializer.Serialize(this, options), new System.Text.UTF8Encoding(false));
    }
}

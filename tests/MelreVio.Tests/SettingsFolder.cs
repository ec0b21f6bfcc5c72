namespace MelreVio.Tests;

/// <summary>
/// Mono takes LocalApplicationData from XDG_DATA_HOME at each call, so the settings file goes to a
/// temporary folder instead of the user's own.
/// </summary>
public sealed class SettingsFolder : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "melrevio-tests-" + Guid.NewGuid().ToString("N"));

    public string SettingsPath => Path.Combine(Root, "PELDEVIK", "EliteV3Uploader", "settings.json");

    public SettingsFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
    }
}

[CollectionDefinition("UserSettings")]
public sealed class UserSettingsCollection : ICollectionFixture<SettingsFolder>
{
}

namespace MelreVio;

/// <summary>
/// Codes as L10n.Current holds them.
/// </summary>
internal static class AppLanguage
{
    public const string English = "en";
}

using System.Globalization;

namespace MelreVio.Tests;

public sealed class ProgramTests
{
    [Fact]
    public void TrackingLauncherDeclinesWithoutItsWholeFlag()
    {
        Assert.False(TrackingOfficialResultsLauncher.TryRun([]));
        Assert.False(TrackingOfficialResultsLauncher.TryRun(["--tracking-pdf=1", "--tracking-token", "abc"]));
    }

    [Theory]
    [InlineData("de", "send", "SENDEN")]
    // An unknown key shows as itself.
    [InlineData("de", "noSuchKey", "noSuchKey")]
    // An unsupported code falls back to the system language, here Italian.
    [InlineData("xx", "send", "INVIA")]
    [InlineData(null, "send", "INVIA")]
    public void TextFallsBackToSystemLanguageThenToKey(string? current, string key, string expected)
    {
        var previous = (L10n.Current, CultureInfo.CurrentUICulture);
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("it-IT");
            L10n.Current = current!;
            Assert.Equal(expected, L10n.T(key));
        }
        finally
        {
            (L10n.Current, CultureInfo.CurrentUICulture) = previous;
        }
    }

    [Theory]
    [InlineData(" EN ", "pt-BR", "en")]
    [InlineData("zh-Hant", "pt-BR", "zh")]
    // Only Chinese matches by prefix: a region-tagged code goes to the system language.
    [InlineData("fr-FR", "pt-BR", "pt")]
    [InlineData("", "pt-BR", "pt")]
    // A system language outside the seven gives English.
    [InlineData("", "ja-JP", "en")]
    public void NormalizeKeepsSupportedCodesAndDetectsTheRest(string code, string uiCulture, string expected)
    {
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo(uiCulture);
            Assert.Equal(expected, L10n.Normalize(code));
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }
}

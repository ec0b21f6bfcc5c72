/*
 * Checks that SerialPanelsSettings.Load normalizes serial_panels_config.json beside the test
 * binaries: legacy race modes are rewritten, durations clamped, blank fields defaulted, the list
 * padded or cut to six panels, and unusable content replaced by defaults. Each test writes the
 * file first and Dispose deletes it afterwards.
 */
namespace SyveVio.Tests;

[Collection("AppFiles")]
public sealed class SerialPanelsSettingsTests : IDisposable
{
    private static readonly string JsonPath = Path.Combine(AppContext.BaseDirectory, "serial_panels_config.json");

    public void Dispose() => File.Delete(JsonPath);

    [Fact]
    public void LoadRewritesLegacyModeClampsAndPadsToSixPanels()
    {
        // RaceMode is written as a number: 1 is LegacyRemainingLaps, 3 is FinishPassing.
        File.WriteAllText(JsonPath, """
            {"Panels":[
              {"Line":4,"RaceMode":1,"TimeDurationSeconds":0,"DateDurationSeconds":99,"StartPassingField":" ","FinishPassingField":""},
              {"Line":5,"RaceMode":3,"TimeDurationSeconds":7,"DateDurationSeconds":60,"StartPassingField":"bestLap","FinishPassingField":"gap"}
            ]}
            """);

        var panels = SerialPanelsSettings.Load().Panels;

        Assert.Equal(6, panels.Count);
        // Legacy mode 1 becomes TimeAndLaps, a time of 0 rises to 1, a date of 99 falls to 60, and
        // blank or empty passing fields become lapTime.
        Assert.Equal((4, SerialRaceMode.TimeAndLaps, 1, 60, "lapTime", "lapTime"), (panels[0].Line, panels[0].RaceMode, panels[0].TimeDurationSeconds, panels[0].DateDurationSeconds, panels[0].StartPassingField, panels[0].FinishPassingField));
        Assert.Equal((5, SerialRaceMode.FinishPassing, 7, 60, "bestLap", "gap"), (panels[1].Line, panels[1].RaceMode, panels[1].TimeDurationSeconds, panels[1].DateDurationSeconds, panels[1].StartPassingField, panels[1].FinishPassingField));
        Assert.All(panels.Skip(2), static panel => Assert.Equal((1, 5), (panel.Line, panel.TimeDurationSeconds)));
    }

    [Fact]
    public void LoadKeepsOnlyTheFirstSixPanels()
    {
        File.WriteAllText(JsonPath, "{\"Panels\":[" + string.Join(",", Enumerable.Range(1, 8).Select(static n => $"{{\"Line\":{n}}}")) + "]}");

        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, SerialPanelsSettings.Load().Panels.Select(static panel => panel.Line));
    }

    [Theory]
    [InlineData("{\"Panels\":[{\"Line\":")]
    [InlineData("null")]
    public void LoadFallsBackToDefaultsOnUnusableFile(string content)
    {
        // Truncated JSON and a literal null both have to give six default panels.
        File.WriteAllText(JsonPath, content);

        var panels = SerialPanelsSettings.Load().Panels;

        Assert.Equal(6, panels.Count);
        Assert.All(panels, static panel => Assert.Equal((1, SerialPanelKind.AlgeTiming), (panel.Line, panel.Type)));
    }
}

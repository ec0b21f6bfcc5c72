/*
 * Loads and saves the six panels' settings as a JSON file beside the executable. Load repairs what
 * it reads: the list is padded or cut to six entries and the legacy race mode is mapped to
 * TimeAndLaps. Display durations are clamped to 1..60 seconds, and blank passing fields are reset
 * to "lapTime". A missing, unreadable or invalid file yields defaults.
 */
using System.Text.Json;

namespace SyveVio;

sealed class SerialPanelsSettings
{
    public List<SerialPanelSettings> Panels { get; set; } = Enumerable.Range(0, 6).Select(_ => new SerialPanelSettings()).ToList();

    static string PathName => Path.Combine(AppContext.BaseDirectory, "serial_panels_config.json");

    public static SerialPanelsSettings Load()
    {
        try
        {
            if (File.Exists(PathName))
            {
                // A file whose Panels value is null makes Count throw below, and the catch turns
                // that into defaults.
                var settings = JsonSerializer.Deserialize<SerialPanelsSettings>(File.ReadAllText(PathName, System.Text.Encoding.UTF8));
                if (settings is not null)
                {
                    while (settings.Panels.Count < 6) settings.Panels.Add(new SerialPanelSettings());
                    if (settings.Panels.Count > 6) settings.Panels = settings.Panels.Take(6).ToList();
                    foreach (var panel in settings.Panels)
                    {
                        if (panel.RaceMode == SerialRaceMode.LegacyRemainingLaps) panel.RaceMode = SerialRaceMode.TimeAndLaps;
                        panel.TimeDurationSeconds = Math.Clamp(panel.TimeDurationSeconds, 1, 60);
                        panel.DateDurationSeconds = Math.Clamp(panel.DateDurationSeconds, 1, 60);
                        panel.StartPassingField = string.IsNullOrWhiteSpace(panel.StartPassingField) ? "lapTime" : panel.StartPassingField;
                        panel.FinishPassingField = string.IsNullOrWhiteSpace(panel.FinishPassingField) ? "lapTime" : panel.FinishPassingField;
                    }
                    return settings;
                }
            }
        }
        catch { }
        return new SerialPanelsSettings();
    }

    public void Save()
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        // The file is written as UTF-8 without a byte-order mark; write errors are not caught here
        // and reach the caller.
        File.WriteAllText(PathName, JsonSerializer.Serialize(this, options), new System.Text.UTF8Encoding(false));
    }
}

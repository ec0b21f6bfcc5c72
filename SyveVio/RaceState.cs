/*
 * Mutable snapshot of one race: its identity, flag, remaining time or laps, result rows, passings
 * and on-track timing settings. Clone gives a copy that can change without touching the source:
 * result rows are copied one by one, and each list gets a new instance.
 */
namespace SyveVio;

internal sealed class RaceState
{
    public string FolderName { get; set; } = "";
    public string RaceName { get; set; } = "";
    public string RaceType { get; set; } = "";
    public string RaceFlag { get; set; } = "";
    public long? RemainingMs { get; set; }
    public int? RemainingLaps { get; set; }
    /// <summary>
    /// Defaults to the moment the object is built. Clone copies it unchanged, so a clone keeps the
    /// source's sync time.
    /// </summary>
    public DateTime RemainingSyncedAt { get; set; } = DateTime.Now;
    public bool IsLapClassification { get; set; }
    public List<ResultRow> Results { get; set; } = new();
    public List<PassingRow> Passings { get; set; } = new();
    /// <summary>
    /// Both channel lists start with the single entry "STA". They are separate list instances, so
    /// changing one does not affect the other.
    /// </summary>
    public List<string> OnTrackStartChannels { get; set; } = new() { "STA" };
    public List<string> OnTrackFinishChannels { get; set; } = new() { "STA" };
    public string OnTrackStartMode { get; set; } = "";
    public string OnTrackStartChronoIndex { get; set; } = "";
    public string OnTrackFinishChronoIndex { get; set; } = "";
    /// <summary>
    /// Defaults to five seconds.
    /// </summary>
    public double OnTrackDisplayDelaySeconds { get; set; } = 5;

    public RaceState Clone()
    {
        return new RaceState
        {
            FolderName = FolderName,
            RaceName = RaceName,
            RaceType = RaceType,
            RaceFlag = RaceFlag,
            RemainingMs = RemainingMs,
            RemainingLaps = RemainingLaps,
            RemainingSyncedAt = RemainingSyncedAt,
            IsLapClassification = IsLapClassification,
            Results = Results.Select(row => row.Clone()).ToList(),
            Passings = Passings.ToList(),
            OnTrackStartChannels = OnTrackStartChannels.ToList(),
            OnTrackFinishChannels = OnTrackFinishChannels.ToList(),
            OnTrackStartMode = OnTrackStartMode,
            OnTrackStartChronoIndex = OnTrackStartChronoIndex,
            OnTrackFinishChronoIndex = OnTrackFinishChronoIndex,
            OnTrackDisplayDelaySeconds = OnTrackDisplayDelaySeconds,
        };
    }
}

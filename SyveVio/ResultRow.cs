/*
 * Mutable row of one classification entry. Clone returns a field-by-field copy, and since every
 * field is a value type, nullable value or string, the copy shares nothing mutable with the
 * original.
 */
namespace SyveVio;

internal sealed class ResultRow
{
    public int Position { get; set; }
    public int Laps { get; set; }
    public DateTime? OnTrackStartedAt { get; set; }
    public DateTime? OnTrackFinishedAt { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Gap { get; set; } = "";
    public string GapPrevious { get; set; } = "";
    public string LastLap { get; set; } = "";
    public string BestLap { get; set; } = "";
    public string TotalTime { get; set; } = "";
    public string Status { get; set; } = "";
    public string Image { get; set; } = "";
    public string OnTrackFinishTime { get; set; } = "";

    public ResultRow Clone()
    {
        return (ResultRow)MemberwiseClone();
    }
}

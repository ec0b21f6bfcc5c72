/*
 * Turns free-text flag names into a RaceStatus by case-insensitive keyword search, then maps each
 * status to a fixed display label and colour. Label and ColorFor take a status such as FromFlag
 * returns; for Unknown, Label falls back to the raw text.
 */
using System.Drawing;

namespace SyveVio;

internal static class StatusTools
{
    /// <summary>
    /// The flag must be non-null; keywords are tested in a fixed order and the first match wins.
    /// </summary>
    public static RaceStatus FromFlag(string flag, int? laps)
    {
        var normalized = flag.ToUpperInvariant();
        // STOP and WARM outrank the colour words, so "RED STOP" yields Stop.
        if (normalized.Contains("STOP", StringComparison.Ordinal))
        {
            return RaceStatus.Stop;
        }

        if (normalized.Contains("WARM", StringComparison.Ordinal))
        {
            return RaceStatus.WarmUp;
        }

        // This runs before the RED test because "CHECKERED" contains "RED"; swapping them would
        // report a chequered flag as Red.
        if (normalized.Contains("FINISH", StringComparison.Ordinal) ||
            normalized.Contains("CHECK", StringComparison.Ordinal) ||
            normalized.Contains("CHEQUER", StringComparison.Ordinal) ||
            normalized.Contains("DAMIER", StringComparison.Ordinal))
        {
            return RaceStatus.Checkered;
        }

        if (normalized.Contains("RED", StringComparison.Ordinal))
        {
            return RaceStatus.Red;
        }

        if (normalized.Contains("YELLOW", StringComparison.Ordinal) || normalized.Contains("SAFETY", StringComparison.Ordinal))
        {
            return RaceStatus.Yellow;
        }

        if (normalized.Contains("GREEN", StringComparison.Ordinal))
        {
            return RaceStatus.Green;
        }

        return RaceStatus.Unknown;
    }

    public static string Label(RaceStatus status, string raw)
    {
        // Unknown shows the caller's raw text, or "LIVE" when that is null, empty or whitespace.
        return status switch
        {
            RaceStatus.Green => "GREEN",
            RaceStatus.Yellow => "YELLOW",
            RaceStatus.Red => "RED",
            RaceStatus.Checkered => "FINISH",
            RaceStatus.WarmUp => "WARM UP",
            RaceStatus.Stop => "STOP",
            _ => string.IsNullOrWhiteSpace(raw) ? "LIVE" : raw
        };
    }

    /// <summary>
    /// Red and Stop share pure red; Unknown gets neutral grey.
    /// </summary>
    public static Color ColorFor(RaceStatus status)
    {
        return status switch
        {
            RaceStatus.Green => Color.FromArgb(0, 220, 94),
            RaceStatus.Yellow => Color.FromArgb(255, 212, 0),
            RaceStatus.Red => Color.Red,
            RaceStatus.Checkered => Color.White,
            RaceStatus.WarmUp => Color.FromArgb(210, 140, 255),
            RaceStatus.Stop => Color.Red,
            _ => Color.FromArgb(160, 160, 160)
        };
    }
}

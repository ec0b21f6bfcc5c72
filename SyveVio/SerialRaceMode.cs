/*
 * Display modes for serial panels, ranging from race timing to clock, date and flags.
 */
namespace SyveVio;

internal enum SerialRaceMode
{
    TimeAndLaps,
    LegacyRemainingLaps,
    StartPassing,
    FinishPassing,
    Clock,
    Date,
    ClockAndDate,
    PharosFlags
}

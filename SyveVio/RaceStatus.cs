/*
 * Race states that flag text can map to; Unknown is the zero-valued fallback.
 */
namespace SyveVio;

internal enum RaceStatus
{
    Unknown,
    Green,
    Yellow,
    Red,
    Checkered,
    WarmUp,
    Stop
}

/*
 * Race conditions a relay can be tied to; None is the zero default.
 */
namespace SyveVio;

internal enum RelayFunction
{
    None,
    LastLap,
    Checkered,
    Red,
    Yellow,
    Green,
    WarmUp,
    Stop
}

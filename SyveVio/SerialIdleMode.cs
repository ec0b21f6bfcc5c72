/*
 * Choices for what a serial panel shows while idle, from time to text.
 */
namespace SyveVio;

internal enum SerialIdleMode
{
    Time,
    ScrollingText,
    TimeTemperature,
    Date,
    TimeAndDate
}

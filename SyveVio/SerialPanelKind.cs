/*
 * Serial panel models the program can target; AlgeTiming is the zero default.
 */
namespace SyveVio;

internal enum SerialPanelKind
{
    AlgeTiming,
    TagHeuer,
    Pharos
}

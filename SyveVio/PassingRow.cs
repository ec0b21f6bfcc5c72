/*
 * Immutable value record for one passing, with defaults so callers set only the fields they know.
 */
namespace SyveVio;

internal readonly record struct PassingRow(
    string Number,
    string Name,
    string LapTime,
    DateTime At,
    int Position = 0,
    string Gap = "",
    string Point = "",
    bool IsInferred = false,
    int? LapNumber = null,
    string ChronoIndex = "",
    string Signature = "");

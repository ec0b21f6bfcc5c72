/*
 * Compile-time constants for the application version, its display label, and two download
 * addresses.
 */
namespace SyveVio;

internal static class AppInfo
{
    public const string Version = "1.2.60.0";
    public const string VersionLabel = "v. 1.2.60";
    public const string VersionUrl = "https://tracking.example/downloads/led-panel-version.json";
    public const string DmxDriverUrl = "https://tracking.example/downloads/cdm20828_setup.exe";
}

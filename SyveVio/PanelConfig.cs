/*
 * Loads, clamps and saves the LED panel settings kept in an INI-style text file beside the
 * executable. LoadOrCreate writes the built-in default text when the file is absent, then feeds
 * each key=value line through Apply, which matches keys loosely and routes numbered relay and DMX
 * keys to the eight-entry rule arrays. Normalize runs after parsing so most numeric settings land
 * in their allowed range. Save normalizes the live object and rewrites the whole file in the key
 * format the parser reads, so values round-trip. A value that fails to parse keeps what the
 * property held before, so one bad line never aborts loading.
 */
namespace SyveVio;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class PanelConfig
{
    /// <summary>
    /// Resolved from the application base directory on every access, so loading and saving use the
    /// file next to the executable whatever the working directory is.
    /// </summary>
    private static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "led_panel_config.ini");
    /// <summary>
    /// Recomputed from DataSource on each read, so a caller that sets DataSource to an alias such
    /// as "https" sees true before Normalize rewrites it to "Server".
    /// </summary>
    public bool IsServerSource => IsServerValue(DataSource);

    public PanelConfig() { }
    public string DataSource { get; set; } = "Elite";
    public string EliteHost { get; set; } = "10.81.3.29";
    public int ElitePort { get; set; } = 14000;
    public string ServerUrl { get; set; } = "https://tracking.example/tracking/live-results.json";
    public string ServerToken { get; set; } = string.Empty;
    public int ServerPollMs { get; set; } = 1000;
    public string ImagesFolder { get; set; } = @"C:\Chronelec\Peldevik";
    public int Width { get; set; } = 520;
    public int Height { get; set; } = 208;
    public int Left { get; set; }
    public int Top { get; set; }
    public int DisplayScreenIndex { get; set; }
    public bool TopMost { get; set; } = true;
    public int SlideshowSeconds { get; set; } = 3;
    public int ReconnectSeconds { get; set; } = 3;
    public int GreenFlagHoldSeconds { get; set; } = 3;
    public int LastPassingAlternateTenths { get; set; } = 25;
    public int OnTrackPilotCount { get; set; } = 3;
    public string StartProcedureLogoPath { get; set; } = string.Empty;
    public bool StartProcedureShowTenths { get; set; }
    public string Website { get; set; } = "www.ledpanel.example";
    public string IdleTitle { get; set; } = "PELDEVIK";
    public string PublicityText { get; set; } = string.Empty;
    public bool PharosEnabled { get; set; }
    public string PharosPort { get; set; } = string.Empty;
    public int PharosBaudRate { get; set; } = 9600;
    public bool RelayEnabled { get; set; }
    public string RelayPort { get; set; } = string.Empty;
    public int RelayBaudRate { get; set; } = 19200;
    public int RelayAddress { get; set; } = 1;
    /// <summary>
    /// Fixed at eight entries and get-only: the parser's index digit 1-8 maps to positions 0-7, and
    /// callers change the existing rule objects rather than replacing the array.
    /// </summary>
    public RelayRule[] RelayRules { get; } = Enumerable.Range(0, 8).Select(static _ => new RelayRule()).ToArray();
    public bool DmxEnabled { get; set; }
    public string DmxPort { get; set; } = string.Empty;
    public int DmxBaudRate { get; set; } = 250000;
    /// <summary>
    /// Each DMX rule starts on its own channel, 1 through 8, taken from its position; this class
    /// sets no other rule values itself.
    /// </summary>
    public DmxRule[] DmxRules { get; } = Enumerable.Range(0, 8).Select(static (_, i) => new DmxRule { Channel = i + 1 }).ToArray();

    public static PanelConfig LoadOrCreate()
    {
        var path = ConfigPath;
        // A missing file is created from DefaultIni before reading, so the first launch leaves an
        // editable file and parses it through the same path as a user's file.
        if (!File.Exists(path))
        {
            File.WriteAllText(path, DefaultIni(), Encoding.UTF8);
        }

        var config = new PanelConfig();
        // Lines are applied in file order, so a key repeated later overrides the earlier one, and
        // alternate key names for one setting overwrite each other the same way.
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            var value = line.Trim();
            // Only lines whose trimmed text starts with '#' are comments; a '#' after a value
            // stays part of the value.
            if (value.Length == 0 || value.StartsWith("#", StringComparison.Ordinal))
            {
                continue;
            }

            var separator = value.IndexOf('=');
            // A line with no '=' (index -1) or with '=' first (index 0, an empty key) is skipped.
            if (separator <= 0)
            {
                continue;
            }

            var key = value[..separator].Trim();
            // Splitting at the first '=' keeps any later '=' in the value: 'Key=a=b' gives key
            // 'Key' and value 'a=b'.
            var rawValue = value[(separator + 1)..].Trim();
            config.Apply(key, rawValue);
        }

        // Clamping once after all lines corrects out-of-range values whatever order the keys
        // appeared in.
        config.Normalize();
        return config;
    }

    public void Save()
    {
        // Normalizing first means the file never receives values the loader would clamp anyway,
        // e.g. Width=100 is written as 160.
        Normalize();
        // Invariant formatting writes a negative Left or Top with the ASCII minus that ReadInt
        // parses.
        File.WriteAllText(ConfigPath, FormattableString.Invariant($"""
# SyveVio configuration
DataSource={DataSource}
EliteHost={EliteHost}
ElitePort={ElitePort}
ServerUrl={ServerUrl}
ServerToken={ServerToken}
ServerPollMs={ServerPollMs}
ImagesFolder={ImagesFolder}
Width={Width}
Height={Height}
Left={Left}
Top={Top}
DisplayScreenIndex={DisplayScreenIndex}
TopMost={TopMost}
SlideshowSeconds={SlideshowSeconds}
ReconnectSeconds={ReconnectSeconds}
GreenFlagHoldSeconds={GreenFlagHoldSeconds}
LastPassingAlternateTenths={LastPassingAlternateTenths}
OnTrackPilotCount={OnTrackPilotCount}
StartProcedureLogoPath={StartProcedureLogoPath}
StartProcedureShowTenths={StartProcedureShowTenths}
Website={Website}
IdleTitle={IdleTitle}
PublicityText={PublicityText}
PharosEnabled={PharosEnabled}
PharosPort={PharosPort}
PharosBaudRate={PharosBaudRate}
RelayEnabled={RelayEnabled}
RelayPort={RelayPort}
RelayBaudRate={RelayBaudRate}
RelayAddress={RelayAddress}
{RelayRulesIni()}
DmxEnabled={DmxEnabled}
DmxPort={DmxPort}
DmxBaudRate={DmxBaudRate}
{DmxRulesIni()}
"""), Encoding.UTF8);
    }

    /// <summary>
    /// Clamps each bounded setting in place and reduces DataSource to one of two values; Left and
    /// Top are not clamped, so negative coordinates pass through. For example ServerPollMs=50
    /// becomes 300 and OnTrackPilotCount=7 becomes 4.
    /// </summary>
    private void Normalize()
    {
        Width = Math.Clamp(Width, 160, 3840);
        Height = Math.Clamp(Height, 90, 2160);
        DisplayScreenIndex = Math.Clamp(DisplayScreenIndex, 0, 16);
        // Any DataSource not recognised by IsServerValue, including empty text, becomes "Elite".
        DataSource = IsServerSource ? "Server" : "Elite";
        ElitePort = Math.Clamp(ElitePort, 1, 65535);
        ServerPollMs = Math.Clamp(ServerPollMs, 300, 10000);
        SlideshowSeconds = Math.Clamp(SlideshowSeconds, 1, 60);
        ReconnectSeconds = Math.Clamp(ReconnectSeconds, 1, 60);
        GreenFlagHoldSeconds = Math.Clamp(GreenFlagHoldSeconds, 1, 60);
        LastPassingAlternateTenths = Math.Clamp(LastPassingAlternateTenths, 5, 600);
        OnTrackPilotCount = Math.Clamp(OnTrackPilotCount, 2, 4);
        PharosBaudRate = Math.Clamp(PharosBaudRate, 1200, 115200);
        RelayBaudRate = Math.Clamp(RelayBaudRate, 1200, 115200);
        RelayAddress = Math.Clamp(RelayAddress, 1, 255);
        foreach (var rule in RelayRules)
        {
            rule.DurationSeconds = Math.Clamp(rule.DurationSeconds, 1, 120);
        }
        DmxBaudRate = Math.Clamp(DmxBaudRate, 1200, 1000000);
        foreach (var rule in DmxRules)
        {
            rule.DurationSeconds = Math.Clamp(rule.DurationSeconds, 1, 120);
            rule.Channel = Math.Clamp(rule.Channel, 1, 512);
            rule.ActiveValue = Math.Clamp(rule.ActiveValue, 0, 255);
        }
    }

    /// <summary>
    /// Keys are compared after NormalizeKey, so 'server_poll-ms' and 'ServerPollMs' both reach
    /// SERVERPOLLMS, and several cases accept alternate names for one property. Text values are
    /// stored as given; numeric and boolean ones keep the current value when they fail to parse.
    /// </summary>
    private void Apply(string key, string value)
    {
        switch (NormalizeKey(key))
        {
            case "DATASOURCE":
            case "SOURCE": DataSource = IsServerValue(value) ? "Server" : "Elite"; break;
            case "ELITEHOST": EliteHost = value; break;
            case "ELITEPORT": ElitePort = ReadInt(value, ElitePort); break;
            case "SERVERURL": ServerUrl = value; break;
            case "SERVERTOKEN": ServerToken = value; break;
            case "SERVERPOLLMS": ServerPollMs = ReadInt(value, ServerPollMs); break;
            case "IMAGESFOLDER": ImagesFolder = value; break;
            case "WIDTH": Width = ReadInt(value, Width); break;
            case "HEIGHT": Height = ReadInt(value, Height); break;
            case "LEFT": Left = ReadInt(value, Left); break;
            case "TOP": Top = ReadInt(value, Top); break;
            case "SCREENINDEX":
            case "DISPLAYSCREEN":
            case "DISPLAYSCREENINDEX": DisplayScreenIndex = ReadInt(value, DisplayScreenIndex); break;
            case "TOPMOST": TopMost = ReadBool(value, TopMost); break;
            case "SLIDESHOWSECONDS": SlideshowSeconds = ReadInt(value, SlideshowSeconds); break;
            case "RECONNECTSECONDS": ReconnectSeconds = ReadInt(value, ReconnectSeconds); break;
            case "GREENFLAGHOLDSECONDS": GreenFlagHoldSeconds = ReadInt(value, GreenFlagHoldSeconds); break;
            case "LASTPASSINGALTERNATETENTHS": LastPassingAlternateTenths = ReadInt(value, LastPassingAlternateTenths); break;
            // Seconds are converted to the stored tenths: '2,5' or '2.5' parses as 2.5 and stores
            // 25; the fallback is the current tenths over ten, so a bad value gives 25 → 2.5 → 25,
            // unchanged.
            case "LASTPASSINGALTERNATESECONDS": LastPassingAlternateTenths = (int)Math.Round(ReadDouble(value, LastPassingAlternateTenths / 10.0) * 10.0); break;
            case "NBONTRACK":
            case "ONTRACKPILOTS":
            case "ONTRACKPILOTCOUNT": OnTrackPilotCount = ReadInt(value, OnTrackPilotCount); break;
            case "FIMLOGOPATH":
            case "STARTLOGOPATH":
            case "PROCEDURELOGOPATH":
            case "STARTPROCEDURELOGOPATH": StartProcedureLogoPath = value; break;
            case "STARTPROCEDURESHOWTENTHS":
            case "STARTSHOWTENTHS":
            case "PROCEDURESHOWTENTHS": StartProcedureShowTenths = ReadBool(value, StartProcedureShowTenths); break;
            case "WEBSITE": Website = value; break;
            case "IDLETITLE": IdleTitle = value; break;
            case "PUBLICITYTEXT": PublicityText = value; break;
            case "PHAROSENABLED": PharosEnabled = ReadBool(value, PharosEnabled); break;
            case "PHAROSPORT": PharosPort = value; break;
            case "PHAROSBAUDRATE": PharosBaudRate = ReadInt(value, PharosBaudRate); break;
            case "RELAYENABLED": RelayEnabled = ReadBool(value, RelayEnabled); break;
            case "RELAYPORT": RelayPort = value; break;
            case "RELAYBAUDRATE": RelayBaudRate = ReadInt(value, RelayBaudRate); break;
            case "RELAYADDRESS": RelayAddress = ReadInt(value, RelayAddress); break;
            case "DMXENABLED": DmxEnabled = ReadBool(value, DmxEnabled); break;
            case "DMXPORT": DmxPort = value; break;
            case "DMXBAUDRATE": DmxBaudRate = ReadInt(value, DmxBaudRate); break;
            // Unmatched keys go to both numbered-rule parsers; their prefixes differ so at most
            // one acts, and unknown keys are ignored silently. RELAYENABLED and DMXENABLED are
            // caught above as the global switches and never reach here.
            default:
                ApplyRelayKey(key, value);
                ApplyDmxKey(key, value);
                break;
        }
    }

    private void ApplyRelayKey(string key, string value)
    {
        // The single digit is the 1-based rule number: 'Relay3Duration' selects RelayRules[2] and
        // field DURATION, while 'Relay9…' or 'Relay10…' fail to match and are skipped, so the
        // index stays inside the array.
        var match = Regex.Match(NormalizeKey(key), "^RELAY(?<index>[1-8])(?<field>ENABLED|FUNCTION|DURATION|CONTACT)$");
        if (!match.Success) return;
        var rule = RelayRules[int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture) - 1];
        switch (match.Groups["field"].Value)
        {
            case "ENABLED": rule.Enabled = ReadBool(value, rule.Enabled); break;
            case "FUNCTION": rule.Function = ParseRelayFunction(value, rule.Function); break;
            case "DURATION": rule.DurationSeconds = ReadInt(value, rule.DurationSeconds); break;
            // Only 'NF' or 'NC', in any case, mark the contact normally closed; any other value,
            // including 'NO', empty text or a typo, sets it open instead of keeping the previous
            // setting.
            case "CONTACT": rule.NormallyClosed = value.Trim().Equals("NF", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("NC", StringComparison.OrdinalIgnoreCase); break;
        }
    }

    private void ApplyDmxKey(string key, string value)
    {
        // Same scheme as the relay keys with CHANNEL and VALUE added; out-of-range numbers are
        // stored as read and later clamped by Normalize to 1-512 and 0-255.
        var match = Regex.Match(NormalizeKey(key), "^DMX(?<index>[1-8])(?<field>ENABLED|FUNCTION|DURATION|CHANNEL|VALUE)$");
        if (!match.Success) return;
        var rule = DmxRules[int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture) - 1];
        switch (match.Groups["field"].Value)
        {
            case "ENABLED": rule.Enabled = ReadBool(value, rule.Enabled); break;
            case "FUNCTION": rule.Function = ParseRelayFunction(value, rule.Function); break;
            case "DURATION": rule.DurationSeconds = ReadInt(value, rule.DurationSeconds); break;
            case "CHANNEL": rule.Channel = ReadInt(value, rule.Channel); break;
            case "VALUE": rule.ActiveValue = ReadInt(value, rule.ActiveValue); break;
        }
    }

    /// <summary>
    /// Invariant-culture parse that allows surrounding whitespace and a leading sign; empty text,
    /// decimals, thousands separators and values beyond int range all return the fallback.
    /// </summary>
    private static int ReadInt(string value, int fallback) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
    /// <summary>
    /// A comma becomes a dot so '2,5' reads as 2.5; a value holding both separators, such as
    /// '1,000.5', turns into '1.000.5' and falls back.
    /// </summary>
    private static double ReadDouble(string value, double fallback) => double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;
    /// <summary>
    /// Accepts only 'true' or 'false' in any case, with surrounding whitespace; '1' or 'yes' leave
    /// the fallback.
    /// </summary>
    private static bool ReadBool(string value, bool fallback) => bool.TryParse(value, out var n) ? n : fallback;

    /// <summary>
    /// Enum names match case-insensitively after NormalizeRelayFunction; since that step strips
    /// digits, a numeric value like '3' becomes empty and returns the fallback rather than an enum
    /// number.
    /// </summary>
    private static RelayFunction ParseRelayFunction(string value, RelayFunction fallback) =>
        Enum.TryParse<RelayFunction>(NormalizeRelayFunction(value), true, out var n) ? n : fallback;

    private static string NormalizeRelayFunction(string value)
    {
        // Keeping only letters lets 'Last Lap' or 'last-lap' match LastLap, and turns 'Dernier
        // tour' into 'Derniertour' for the alias check below.
        var normalized = Regex.Replace(value, "[^A-Za-z]", "");
        if (normalized.Equals("Derniertour", StringComparison.OrdinalIgnoreCase)) return nameof(RelayFunction.LastLap);
        if (normalized.Equals("Damier", StringComparison.OrdinalIgnoreCase)) return nameof(RelayFunction.Checkered);
        return normalized;
    }

    /// <summary>
    /// Drops every character that is not a letter or digit and upper-cases the rest, e.g. 'Relay
    /// 1_Enabled' becomes 'RELAY1ENABLED'; used for keys, source values and the rule regexes.
    /// </summary>
    private static string NormalizeKey(string value) =>
        Regex.Replace(value, "[^A-Za-z0-9]", "").ToUpperInvariant();

    private static bool IsServerValue(string value)
    {
        var normalized = NormalizeKey(value);
        // Any other text, empty included, counts as not a server source.
        return normalized is "SERVER" or "SERVEUR" or "HTTPS" or "REMOTE" or "DISTANT";
    }

    /// <summary>
    /// Emits four lines per relay with 1-based numbers matching the parser's regex; the contact is
    /// written as 'NF' or 'NO', which ApplyRelayKey reads back to the same flag.
    /// </summary>
    private string RelayRulesIni()
    {
        var builder = new StringBuilder();
        for (var i = 0; i < RelayRules.Length; i++)
        {
            var rule = RelayRules[i];
            var n = i + 1;
            builder.AppendLine(CultureInfo.InvariantCulture, $"Relay{n}Enabled={rule.Enabled}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"Relay{n}Function={rule.Function}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"Relay{n}Duration={rule.DurationSeconds}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"Relay{n}Contact={(rule.NormallyClosed ? "NF" : "NO")}");
        }

        // TrimEnd drops the final line break so the placeholder line in Save's template is
        // followed directly by the next key, with no blank line between.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Five lines per DMX rule, in the key names ApplyDmxKey parses back.
    /// </summary>
    private string DmxRulesIni()
    {
        var builder = new StringBuilder();
        for (var i = 0; i < DmxRules.Length; i++)
        {
            var rule = DmxRules[i];
            var n = i + 1;
            builder.AppendLine(CultureInfo.InvariantCulture, $"Dmx{n}Enabled={rule.Enabled}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"Dmx{n}Function={rule.Function}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"Dmx{n}Duration={rule.DurationSeconds}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"Dmx{n}Channel={rule.Channel}");
            builder.AppendLine(CultureInfo.InvariantCulture, $"Dmx{n}Value={rule.ActiveValue}");
        }

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Written only when the file is missing; its single settings match the property initialisers,
    /// and it supplies each rule's function, the two-second durations and the DMX value 255, which
    /// this class does not set on the rule objects itself.
    /// </summary>
    private static string DefaultIni() =>
        """
# SyveVio configuration
DataSource=Elite
EliteHost=10.81.3.29
ElitePort=14000
ServerUrl=https://tracking.example/tracking/live-results.json
ServerToken=
ServerPollMs=1000
ImagesFolder=C:\Chronelec\Peldevik
Width=520
Height=208
Left=0
Top=0
DisplayScreenIndex=0
TopMost=True
SlideshowSeconds=3
ReconnectSeconds=3
GreenFlagHoldSeconds=3
LastPassingAlternateTenths=25
OnTrackPilotCount=3
StartProcedureLogoPath=
StartProcedureShowTenths=False
Website=www.ledpanel.example
IdleTitle=PELDEVIK
PublicityText=
PharosEnabled=False
PharosPort=
PharosBaudRate=9600
RelayEnabled=False
RelayPort=
RelayBaudRate=19200
RelayAddress=1
Relay1Enabled=False
Relay1Function=LastLap
Relay1Duration=2
Relay1Contact=NO
Relay2Enabled=False
Relay2Function=Checkered
Relay2Duration=2
Relay2Contact=NO
Relay3Enabled=False
Relay3Function=Red
Relay3Duration=2
Relay3Contact=NO
Relay4Enabled=False
Relay4Function=Yellow
Relay4Duration=2
Relay4Contact=NO
Relay5Enabled=False
Relay5Function=Green
Relay5Duration=2
Relay5Contact=NO
Relay6Enabled=False
Relay6Function=WarmUp
Relay6Duration=2
Relay6Contact=NO
Relay7Enabled=False
Relay7Function=Stop
Relay7Duration=2
Relay7Contact=NO
Relay8Enabled=False
Relay8Function=None
Relay8Duration=2
Relay8Contact=NO
DmxEnabled=False
DmxPort=
DmxBaudRate=250000
Dmx1Enabled=False
Dmx1Function=LastLap
Dmx1Duration=2
Dmx1Channel=1
Dmx1Value=255
Dmx2Enabled=False
Dmx2Function=Checkered
Dmx2Duration=2
Dmx2Channel=2
Dmx2Value=255
Dmx3Enabled=False
Dmx3Function=Red
Dmx3Duration=2
Dmx3Channel=3
Dmx3Value=255
Dmx4Enabled=False
Dmx4Function=Yellow
Dmx4Duration=2
Dmx4Channel=4
Dmx4Value=255
Dmx5Enabled=False
Dmx5Function=Green
Dmx5Duration=2
Dmx5Channel=5
Dmx5Value=255
Dmx6Enabled=False
Dmx6Function=WarmUp
Dmx6Duration=2
Dmx6Channel=6
Dmx6Value=255
Dmx7Enabled=False
Dmx7Function=Stop
Dmx7Duration=2
Dmx7Channel=7
Dmx7Value=255
Dmx8Enabled=False
Dmx8Function=None
Dmx8Duration=2
Dmx8Channel=8
Dmx8Value=255
""";
}

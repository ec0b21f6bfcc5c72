/*
 * Hosts six tabbed panel pages and feeds them live race data from an Elite client, plus an
 * optional outdoor temperature. Host, port and weather URL come from command-line arguments. The
 * client's StateChanged event replaces the latest RaceState, and a 100 ms timer passes that state
 * and the cached temperature to every page. The temperature is fetched at most every five minutes,
 * and only while some page needs it. Each page edits its own entry of the shared settings and
 * saves the whole set through a callback. Closing stops the timer, closes the ports, saves and
 * disposes the client.
 */
using System.Text.Json;

namespace SyveVio;

sealed class SerialPanelsForm : Form
{
    private readonly EliteClient _elite;
    private readonly string _weatherUrl;
    private double? _temperatureC;
    private readonly SerialPanelsSettings _settings = SerialPanelsSettings.Load();
    private readonly List<SerialPanelPage> _pages = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    private readonly Label _connection = new();
    private RaceState _state = new();
    private DateTime _weatherFetchedAt = DateTime.MinValue;

    public SerialPanelsForm(string[] args)
    {
        Text = "PELDEVIK — Panneaux LED";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(940, 700);
        Size = new Size(1040, 790);
        BackColor = Color.FromArgb(7, 20, 44);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 9.5f);

        string host = Argument(args, "--elite-host") ?? "127.0.0.1";
        // A missing or non-numeric --elite-port falls back to 14000.
        int port = int.TryParse(Argument(args, "--elite-port"), out int parsedPort) ? parsedPort : 14000;
        _weatherUrl = Argument(args, "--weather-url") ?? string.Empty;
        _elite = new EliteClient(new PanelConfig { DataSource = "Elite", EliteHost = host, ElitePort = port });

        var title = new Label
        {
            Text = "PANNEAUX LED — PHAROS / ALGE TIMING / TAG HEUER",
            AutoSize = true,
            Font = new Font("Segoe UI Black", 15f, FontStyle.Bold),
            ForeColor = Color.FromArgb(38, 215, 255),
            Location = new Point(20, 16)
        };
        Controls.Add(title);

        _connection.SetBounds(20, 52, 980, 24);
        _connection.ForeColor = Color.FromArgb(188, 210, 232);
        _connection.Text = $"Elite V3 : connexion à {host}:{port}…";
        Controls.Add(_connection);

        var tabs = new TabControl { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        tabs.SetBounds(18, 84, 988, 620);
        for (int i = 0; i < 6; i++)
        {
            int panelNumber = i + 1;
            var tab = new TabPage($"Panneau {panelNumber}") { BackColor = Color.FromArgb(13, 31, 61), ForeColor = Color.White };
            // Page i is bound to settings.Panels[i], which relies on Load always returning exactly
            // six entries.
            var page = new SerialPanelPage(panelNumber, _settings.Panels[i], () => _settings.Save()) { Dock = DockStyle.Fill };
            tab.Controls.Add(page);
            tabs.TabPages.Add(tab);
            _pages.Add(page);
        }
        Controls.Add(tabs);

        var note = new Label
        {
            Text = "PHAROS : ASCII + CRLF  •  ALGE D-LINE / TAG Heuer : 9600 bauds, 8-N-1  •  8 caractères",
            AutoSize = true,
            ForeColor = Color.FromArgb(255, 221, 61),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
            Location = new Point(20, 720)
        };
        Controls.Add(note);

        _elite.StateChanged += state => _state = state;
        _elite.ConnectionChanged += text => _connection.Text = "Elite V3 : " + text;
        _timer.Tick += async (_, _) => await TickAsync();
        // The connection and polling start only once the window is shown.
        Shown += (_, _) => { _elite.Start(); _timer.Start(); };
        FormClosing += (_, _) =>
        {
            // The timer stops first so that no new tick pushes data to pages whose ports are being
            // closed.
            _timer.Stop();
            foreach (var page in _pages) page.ClosePort();
            _settings.Save();
            _elite.Dispose();
        };
    }

    async Task TickAsync()
    {
        if (_pages.Any(page => page.NeedsTemperature) && DateTime.UtcNow - _weatherFetchedAt > TimeSpan.FromMinutes(5))
        {
            // The timestamp is set before the await, so ticks that fire while a fetch is pending
            // do not start another one. A failed fetch also waits five minutes, with the
            // temperature left null.
            _weatherFetchedAt = DateTime.UtcNow;
            _temperatureC = await WeatherTemperatureAsync(_weatherUrl);
        }
        foreach (var page in _pages) page.UpdateAutomatic(_state, _temperatureC);
    }

    /// <summary>
    /// Returns the argument that follows key, matched case-insensitively. It is null when the key
    /// is absent or is the last argument.
    /// </summary>
    static string? Argument(string[] args, string key)
    {
        int idx = Array.FindIndex(args, arg => arg.Equals(key, StringComparison.OrdinalIgnoreCase));
        return idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;
    }

    static async Task<double?> WeatherTemperatureAsync(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var json = JsonDocument.Parse(await http.GetStringAsync(url));
            var root = json.RootElement;
            // Each key is tried at the root and then inside a "weather" object before the next key
            // is tried, so weather.temperature wins over a root "temp".
            foreach (string key in new[] { "temperature", "temperatureC", "temp", "currentTemperature" })
            {
                if (root.TryGetProperty(key, out var value) && value.TryGetDouble(out double number)) return number;
                if (root.TryGetProperty("weather", out var weather) && weather.ValueKind == JsonValueKind.Object &&
                    weather.TryGetProperty(key, out value) && value.TryGetDouble(out number)) return number;
            }
        }
        catch { }
        // Network, timeout and JSON errors all end here as null, as does a document that has none
        // of the keys.
        return null;
    }
}

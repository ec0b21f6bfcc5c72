/*
 * Builds the settings page for one serial display panel and, on each UpdateAutomatic call, works
 * out the text that panel should show and writes it to the serial port as an encoded frame. The
 * constructor stacks the editors top to bottom through Row, and binds each one through Edit, which
 * applies the change, closes the port, forgets the last sent text and calls the save callback.
 * UpdateAutomatic uses idle text when the race has no name and race text otherwise, and it writes
 * only when the text differs from the last attempt. Clock, phase, scroll and blink texts are all
 * derived from DateTime.Now, so they change from tick to tick without any stored timer.
 */
using System.Globalization;
using System.IO.Ports;

namespace SyveVio;

internal sealed class SerialPanelPage : Control
{
    private static readonly Color EditorBack = Color.FromArgb(20, 44, 82);

    private readonly SerialPanelSettings _settings;
    private readonly Action _save;
    private readonly Label _status = new();
    /// <summary>
    /// Null until the first send, and set back to null by ClosePort, so the next send opens the
    /// port again.
    /// </summary>
    private SerialPort? _port;
    /// <summary>
    /// Last text attempted; null forces the next UpdateAutomatic to send even if the text is
    /// unchanged.
    /// </summary>
    private string? _lastText;
    /// <summary>
    /// The passing last shown and the time it was first seen, used to age it for blinking and
    /// clearing.
    /// </summary>
    private PassingRow? _passing;
    private DateTime _passingSeenAt;
    /// <summary>
    /// Vertical position of the next editor row: it starts at 16 and Row adds 30 per row, and the
    /// status label goes below the last row.
    /// </summary>
    private int _y = 16;

    public SerialPanelPage(int panelNumber, SerialPanelSettings settings, Action save)
    {
        _settings = settings;
        _save = save;
        BackColor = Color.FromArgb(13, 31, 61);
        ForeColor = Color.White;

        Choice("Type de panneau", new[] { (SerialPanelKind.AlgeTiming, "ALGE Timing D-Line"), (SerialPanelKind.TagHeuer, "TAG Heuer"), (SerialPanelKind.Pharos, "PHAROS") },
            settings.Type, value => settings.Type = value);
        // DropDown style lets a port name be typed that GetPortNames does not list; every
        // keystroke goes through Edit, so each one saves and closes the port.
        var port = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Text = settings.PortName };
        port.Items.AddRange(SerialPort.GetPortNames());
        port.TextChanged += (_, _) => Edit(() => settings.PortName = port.Text.Trim());
        Row("Port série", port);
        Number("Ligne / tableau", 0, 39, settings.Line, value => settings.Line = value);
        Number("Luminosité", 1, 3, settings.Brightness, value => settings.Brightness = value);
        Check("Horloge 24 h", settings.Use24Hour, value => settings.Use24Hour = value);
        Choice("Affichage hors course", new[]
            {
                (SerialIdleMode.Time, "Heure"), (SerialIdleMode.ScrollingText, "Texte défilant"), (SerialIdleMode.TimeTemperature, "Heure et température"),
                (SerialIdleMode.Date, "Date"), (SerialIdleMode.TimeAndDate, "Heure et date")
            },
            settings.IdleMode, value => settings.IdleMode = value);
        var idleText = new TextBox { Text = settings.IdleText };
        idleText.TextChanged += (_, _) => Edit(() => settings.IdleText = idleText.Text);
        Row("Texte défilant", idleText);
        Check("Température en °F", settings.Fahrenheit, value => settings.Fahrenheit = value);
        Choice("Affichage en course", new[]
            {
                (SerialRaceMode.TimeAndLaps, "Temps / tours restants"), (SerialRaceMode.StartPassing, "Passage au départ"),
                (SerialRaceMode.FinishPassing, "Passage à l'arrivée"), (SerialRaceMode.Clock, "Heure"), (SerialRaceMode.Date, "Date"),
                (SerialRaceMode.ClockAndDate, "Heure et date"), (SerialRaceMode.PharosFlags, "Drapeaux PHAROS")
            },
            settings.RaceMode, value => settings.RaceMode = value);
        Number("Durée de l'heure (s)", 1, 60, settings.TimeDurationSeconds, value => settings.TimeDurationSeconds = value);
        Number("Durée de la date / température (s)", 1, 60, settings.DateDurationSeconds, value => settings.DateDurationSeconds = value);
        // These keys are matched in PassingText, and any other key shows the lap time; a saved key
        // missing from this list shows the first item.
        var fields = new[] { ("lapTime", "Temps"), ("number", "Numéro"), ("name", "Nom"), ("position", "Position"), ("gap", "Écart"), ("lapNumber", "Tour") };
        Choice("Champ du passage au départ", fields, settings.StartPassingField, value => settings.StartPassingField = value);
        Choice("Champ du passage à l'arrivée", fields, settings.FinishPassingField, value => settings.FinishPassingField = value);
        Check("Clignoter le dernier temps", settings.BlinkLastTime, value => settings.BlinkLastTime = value);
        Check("Dernier temps persistant", settings.PersistentLastTime, value => settings.PersistentLastTime = value);
        Number("Effacer après (s)", 1, 600, settings.ClearAfterSeconds, value => settings.ClearAfterSeconds = value);

        _status.SetBounds(20, _y + 10, 900, 24);
        _status.ForeColor = Color.FromArgb(188, 210, 232);
        _status.Text = $"Panneau {panelNumber} : rien envoyé";
        Controls.Add(_status);
    }

    /// <summary>
    /// True only in time-and-temperature idle mode, the only path that reads the temperature passed
    /// to UpdateAutomatic.
    /// </summary>
    public bool NeedsTemperature => _settings.IdleMode == SerialIdleMode.TimeTemperature;

    public void UpdateAutomatic(RaceState state, double? temperatureC)
    {
        var now = DateTime.Now;
        // A null or empty race name means no race is running, so the idle display is used.
        var text = string.IsNullOrEmpty(state.RaceName) ? IdleText(now, temperatureC) : RaceText(state, now);
        if (text == _lastText) return;
        // Recorded before the write, so a failing port is retried at the next change of text rather
        // than on every tick.
        _lastText = text;
        try
        {
            // Opened lazily at 9600 baud, no parity, 8 data bits and one stop bit, and a write may
            // block for at most 700 ms.
            if (_port is null)
            {
                _port = new SerialPort(_settings.PortName, 9600, Parity.None, 8, StopBits.One) { WriteTimeout = 700 };
                _port.Open();
            }
            var frame = SerialPanelProtocol.Encode(_settings, text);
            _port.Write(frame, 0, frame.Length);
            _status.Text = $"Envoyé sur {_settings.PortName} : « {text} »";
        }
        catch (Exception exception)
        {
            // Any failure, whether from Open, Encode or Write, drops the port, so the next changed
            // text opens it again.
            ClosePort();
            _status.Text = $"Erreur sur {_settings.PortName} : {exception.Message}";
        }
    }

    public void ClosePort()
    {
        _port?.Close();
        _port?.Dispose();
        _port = null;
    }

    /// <summary>
    /// Time mode and any unlisted mode show the clock, and time-and-temperature shows only the
    /// clock while no temperature is known.
    /// </summary>
    private string IdleText(DateTime now, double? temperatureC) => _settings.IdleMode switch
    {
        SerialIdleMode.ScrollingText => Scroll(now),
        SerialIdleMode.TimeTemperature => temperatureC is null || FirstPhase(now) ? Clock(now) : Temperature(temperatureC.Value),
        SerialIdleMode.Date => Date(now),
        SerialIdleMode.TimeAndDate => FirstPhase(now) ? Clock(now) : Date(now),
        _ => Clock(now)
    };

    /// <summary>
    /// FindIndex takes the first matching passing in the list; the time-and-laps mode falls to the
    /// default arm.
    /// </summary>
    private string RaceText(RaceState state, DateTime now) => _settings.RaceMode switch
    {
        SerialRaceMode.StartPassing => PassingText(state.Passings.FindIndex(p => IsStart(state, p.Point)), state, _settings.StartPassingField, now),
        SerialRaceMode.FinishPassing => PassingText(state.Passings.FindIndex(p => IsFinish(state, p.Point)), state, _settings.FinishPassingField, now),
        SerialRaceMode.Clock => Clock(now),
        SerialRaceMode.Date => Date(now),
        SerialRaceMode.ClockAndDate => FirstPhase(now) ? Clock(now) : Date(now),
        SerialRaceMode.PharosFlags => StatusTools.Label(StatusTools.FromFlag(state.RaceFlag, state.RemainingLaps), state.RaceFlag),
        _ => TimeLeft(state, now)
    };

    private static string TimeLeft(RaceState state, DateTime now)
    {
        if (state.RemainingMs is long ms)
        {
            // Counts down from the last sync: 90,000 ms synced 30 s ago gives 60,000 ms, shown as
            // "1:00", and 3,725,000 ms gives "1:02:05"; Math.Max stops it at "0:00".
            var left = TimeSpan.FromMilliseconds(Math.Max(0, ms - (now - state.RemainingSyncedAt).TotalMilliseconds));
            return left.TotalHours >= 1
                ? FormattableString.Invariant($"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}")
                : FormattableString.Invariant($"{left.Minutes}:{left.Seconds:00}");
        }
        // With no time remaining, the laps are shown as "TOUR n", or nothing if those are unknown
        // too.
        return state.RemainingLaps is int laps ? FormattableString.Invariant($"TOUR {laps}") : "";
    }

    private string PassingText(int index, RaceState state, string field, DateTime now)
    {
        if (index < 0) return "";
        var passing = state.Passings[index];
        // A different passing restarts the age at zero, which restarts both the blink and the
        // clear delay.
        if (_passing != passing)
        {
            _passing = passing;
            _passingSeenAt = now;
        }
        var age = (now - _passingSeenAt).TotalMilliseconds;
        // With 10 s set, the passing blanks once its age reaches 10,000 ms, unless it is kept.
        if (!_settings.PersistentLastTime && age >= _settings.ClearAfterSeconds * 1000.0) return "";
        // For the first 3 s, odd 500 ms slots are blank: 0–499 ms shown, 500–999 ms blank and so
        // on up to 2999 ms, then steady; each flip changes the text, so each one is sent.
        if (_settings.BlinkLastTime && age < 3000 && (int)(age / 500) % 2 == 1) return "";
        return field switch
        {
            "number" => passing.Number,
            "name" => passing.Name,
            "position" => passing.Position > 0 ? passing.Position.ToString(CultureInfo.InvariantCulture) : "",
            "gap" => passing.Gap,
            "lapNumber" => passing.LapNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
            _ => passing.LapTime
        };
    }

    /// <summary>
    /// A point counts as a start if EliteClient recognizes it or if it names one of the race's
    /// start channels.
    /// </summary>
    private static bool IsStart(RaceState state, string point) =>
        EliteClient.IsStartPassingValue(point) || Named(state.OnTrackStartChannels, point);

    private static bool IsFinish(RaceState state, string point) =>
        EliteClient.IsFinishPassingValue(point) || Named(state.OnTrackFinishChannels, point);

    /// <summary>
    /// Both sides are trimmed and compared without case, so " Finish " matches "finish".
    /// </summary>
    private static bool Named(List<string> channels, string point) =>
        channels.Any(channel => string.Equals(channel.Trim(), point.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The 12-hour format adds no AM/PM marker.
    /// </summary>
    private string Clock(DateTime now) => now.ToString(_settings.Use24Hour ? "HH:mm:ss" : "hh:mm:ss", CultureInfo.InvariantCulture);

    private static string Date(DateTime now) => now.ToString("dd.MM.yy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts before formatting with one decimal: 20 °C gives "68.0 F", or "20.0 C".
    /// </summary>
    private string Temperature(double celsius) => _settings.Fahrenheit
        ? FormattableString.Invariant($"{celsius * 9 / 5 + 32:0.0} F")
        : FormattableString.Invariant($"{celsius:0.0} C");

    /// <summary>
    /// With 10 s for the time and 5 s for the date the cycle is 15 s, and seconds of the day mod 15
    /// below 10 show the first item.
    /// </summary>
    private bool FirstPhase(DateTime now) =>
        now.TimeOfDay.TotalSeconds % (_settings.TimeDurationSeconds + _settings.DateDurationSeconds) < _settings.TimeDurationSeconds;

    private string Scroll(DateTime now)
    {
        // Eight leading spaces let the text enter from the right and leave fully before it loops.
        var loop = new string(' ', 8) + _settings.IdleText;
        // Moves one character every 300 ms: with "ABC" the loop is 11 characters and the offset
        // runs from 0 to 10. Doubling the loop lets the 8-character window wrap, and an empty text
        // gives eight spaces.
        var offset = (int)(now.TimeOfDay.TotalMilliseconds / 300 % loop.Length);
        return (loop + loop).Substring(offset, 8);
    }

    private void Edit(Action apply)
    {
        apply();
        // A changed setting may change the port or the frame, so the port is reopened and the text
        // sent again on the next tick.
        ClosePort();
        _lastText = null;
        _save();
    }

    private void Row(string label, Control editor)
    {
        // The label sits at x 20 and the editor at x 290, with the label 4 px lower to line up
        // with the editor's text.
        Controls.Add(new Label { Text = label, ForeColor = ForeColor, Location = new Point(20, _y + 4), Size = new Size(260, 22) });
        editor.Location = new Point(290, _y);
        // Check boxes keep their AutoSize width and take the page background, and the other
        // editors get the darker editor colour.
        if (editor is not CheckBox) editor.Width = 280;
        editor.BackColor = editor is CheckBox ? BackColor : EditorBack;
        editor.ForeColor = Color.White;
        Controls.Add(editor);
        _y += 30;
    }

    private void Choice<T>(string label, (T Value, string Text)[] items, T current, Action<T> set)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items.Select(item => (object)item.Text).ToArray());
        // A current value not among the items gives index -1, so the first item is shown; since
        // the handler is attached afterwards, nothing is saved until the user picks.
        box.SelectedIndex = Math.Max(0, Array.FindIndex(items, item => EqualityComparer<T>.Default.Equals(item.Value, current)));
        box.SelectedIndexChanged += (_, _) => Edit(() => set(items[box.SelectedIndex].Value));
        Row(label, box);
    }

    private void Number(string label, int min, int max, int value, Action<int> set)
    {
        // The stored value is clamped only for display, and it is written back only if the user
        // changes the box.
        var box = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max) };
        box.ValueChanged += (_, _) => Edit(() => set((int)box.Value));
        Row(label, box);
    }

    private void Check(string label, bool value, Action<bool> set)
    {
        var box = new CheckBox { Checked = value, AutoSize = true };
        box.CheckedChanged += (_, _) => Edit(() => set(box.Checked));
        Row(label, box);
    }
}

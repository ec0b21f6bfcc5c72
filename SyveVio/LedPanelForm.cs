/*
 * Borderless display window for an LED panel that draws live race information from an Elite client
 * and forwards race status to lighting and relay outputs. Each state update from the client is
 * stored and mapped to a race status. The Pharos controller receives every status, while relays
 * and DMX are triggered only on status changes and when the last lap starts. A 100 ms timer
 * repaints, and OnPaint chooses one of four screens: start countdown, green flag hold, idle, or
 * race. The window can be dragged with the left button, and its offset from the chosen screen is
 * saved on close.
 */
namespace SyveVio;

internal sealed class LedPanelForm : Form
{
    private readonly PanelConfig _config;
    private readonly EliteClient _elite;
    private readonly PharosController _pharos;
    private readonly RelayController _relays;
    private readonly DmxController _dmx;
    /// <summary>
    /// Repaint tick; clocks, countdowns, page rotation and the scrolling text all advance only
    /// through these repaints.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
    private readonly Rectangle _screen;
    private readonly ToolStripMenuItem _connectionItem = new("Elite : -") { Enabled = false };
    private readonly ToolStripMenuItem _outputItem = new("Sorties : -") { Enabled = false };
    /// <summary>
    /// Images loaded by path and kept for the form's life, so each file is read from disk once.
    /// </summary>
    private readonly Dictionary<string, Image> _images = new();
    private RaceState _state = new();
    private RaceStatus _status = RaceStatus.Unknown;
    /// <summary>
    /// Previous lap count and green start time, used to detect the last-lap step and to time the
    /// green hold.
    /// </summary>
    private int? _remainingLaps;
    private DateTime _greenSince;
    /// <summary>
    /// Mouse position inside the form at the left-button press.
    /// </summary>
    private Point _dragOffset;

    public LedPanelForm(PanelConfig config)
    {
        _config = config;
        // Created here rather than in a field initializer: the base Form must exist first so the
        // client captures the UI synchronization context and its events come back on this thread.
        _elite = new EliteClient(config);
        _pharos = new PharosController(config);
        _relays = new RelayController(config);
        _dmx = new DmxController(config);

        var screens = Screen.AllScreens;
        // An index past the last screen falls back to the last one; the configured position is an
        // offset from that screen's corner.
        _screen = screens[Math.Min(config.DisplayScreenIndex, screens.Length - 1)].Bounds;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(_screen.Left + config.Left, _screen.Top + config.Top, config.Width, config.Height);
        TopMost = config.TopMost;
        BackColor = Color.Black;
        DoubleBuffered = true;
        Text = "SyveVio " + AppInfo.VersionLabel;
        ContextMenuStrip = BuildMenu();

        _elite.StateChanged += OnStateChanged;
        _elite.ConnectionChanged += text => _connectionItem.Text = "Elite : " + text;
        _pharos.StatusChanged += ShowOutput;
        _relays.StatusChanged += snapshot => ShowOutput(snapshot.Message);
        _dmx.StatusChanged += snapshot => ShowOutput(snapshot.Message);
        _timer.Tick += (_, _) => Invalidate();
        MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _dragOffset = e.Location;
        };
        MouseMove += (_, e) =>
        {
            // Keeps the grabbed point under the cursor by moving the form to the cursor position
            // minus the offset recorded on press.
            if (e.Button == MouseButtons.Left) Location = new Point(Cursor.Position.X - _dragOffset.X, Cursor.Position.Y - _dragOffset.Y);
        };
        Shown += (_, _) =>
        {
            // Outputs are reconfigured before the client and timer start, once the window is
            // visible.
            _pharos.Reconfigure();
            _relays.Reconfigure();
            _dmx.Reconfigure();
            _elite.Start();
            _timer.Start();
        };
        FormClosing += (_, _) =>
        {
            _timer.Stop();
            // Position is saved relative to the screen, matching how the constructor applies it.
            _config.Left = Left - _screen.Left;
            _config.Top = Top - _screen.Top;
            _config.Save();
            _elite.Dispose();
            _pharos.Dispose();
            _relays.Dispose();
            _dmx.Dispose();
        };
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(_connectionItem);
        menu.Items.Add(_outputItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Reconnecter", null, (_, _) => _elite.Reconnect());
        if (_config.RelayEnabled) AddSwitches(menu, "Relais", _relays.SetManualRelay);
        if (_config.DmxEnabled) AddSwitches(menu, "DMX", _dmx.SetManualDmx);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quitter", null, (_, _) => Close());
        return menu;
    }

    private static void AddSwitches(ContextMenuStrip menu, string name, Action<int, bool> set)
    {
        // Eight switches per output kind, shown as 1..8 but passed to the setter as 0..7. The
        // index is copied because a closure over the for variable would see its final value.
        for (var i = 0; i < 8; i++)
        {
            var index = i;
            var item = new ToolStripMenuItem($"{name} {index + 1}") { CheckOnClick = true };
            item.CheckedChanged += (_, _) => set(index, item.Checked);
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// The controllers report from worker threads, so the text is posted to the UI thread.
    /// </summary>
    private void ShowOutput(string text)
    {
        // Posting needs a window handle, so reports before the handle exists or after disposal are
        // dropped.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => _outputItem.Text = text));
    }

    private void OnStateChanged(RaceState state)
    {
        _state = state;
        var status = StatusTools.FromFlag(state.RaceFlag, state.RemainingLaps);
        // The Pharos controller gets every update, even when the status is unchanged.
        _pharos.SendStatus(status);
        // Relays and DMX fire only on a change to a known status. Because _status also records
        // Unknown, the sequence Green, Unknown, Green triggers Green twice.
        if (status != _status && status != RaceStatus.Unknown)
        {
            if (status == RaceStatus.Green) _greenSince = DateTime.Now;
            // The relay function is the RelayFunction member with the same name as the status.
            Trigger((RelayFunction)Enum.Parse(typeof(RelayFunction), status.ToString()));
        }
        _status = status;
        // Fires once on the step to exactly one lap left, as in 2 then 1; repeated updates at 1 do
        // not fire again.
        if (state.RemainingLaps == 1 && _remainingLaps != 1) Trigger(RelayFunction.LastLap);
        _remainingLaps = state.RemainingLaps;
    }

    private void Trigger(RelayFunction function)
    {
        _relays.Trigger(function);
        _dmx.Trigger(function);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var state = _state;
        var now = DateTime.Now;
        var status = _status;
        float w = ClientSize.Width, h = ClientSize.Height;

        // A READY race flag wins over every other screen. An optional logo fills the top 55%, and
        // the countdown fills the rest with text sized to 60% of that height.
        if (state.RaceFlag.Contains("READY", StringComparison.OrdinalIgnoreCase))
        {
            var logo = File.Exists(_config.StartProcedureLogoPath) ? Picture(_config.StartProcedureLogoPath) : null;
            var top = 0f;
            if (logo != null)
            {
                DrawPicture(g, logo, new RectangleF(0, 0, w, h * 0.55f));
                top = h * 0.55f;
            }
            DrawText(g, Clock(Remaining(state, now), _config.StartProcedureShowTenths), (h - top) * 0.6f, Color.White, new RectangleF(0, top, w, h - top), StringAlignment.Center);
        }
        else if (status == RaceStatus.Green && (now - _greenSince).TotalSeconds < _config.GreenFlagHoldSeconds)
        {
            // Shown for GreenFlagHoldSeconds after the status turned green: the whole panel is
            // filled in the green colour with black text.
            using var brush = new SolidBrush(StatusTools.ColorFor(RaceStatus.Green));
            g.FillRectangle(brush, 0, 0, w, h);
            DrawText(g, StatusTools.Label(RaceStatus.Green, state.RaceFlag), h * 0.4f, Color.Black, new RectangleF(0, 0, w, h), StringAlignment.Center);
        }
        else if (state.RaceName.Length == 0 && state.Results.Count == 0)
        {
            // Idle when there is neither a race name nor any result.
            DrawIdle(g, now, w, h);
        }
        else
        {
            DrawRace(g, state, status, now, w, h);
        }
    }

    private void DrawIdle(Graphics g, DateTime now, float w, float h)
    {
        // Title, clock and website take fixed bands of 32%, 30% and 16% of the height; the
        // scrolling text sits at 80%.
        DrawText(g, _config.IdleTitle, h * 0.22f, Color.FromArgb(255, 212, 0), new RectangleF(0, 0, w, h * 0.32f), StringAlignment.Center);
        DrawText(g, now.ToString("HH:mm:ss"), h * 0.22f, Color.White, new RectangleF(0, h * 0.32f, w, h * 0.3f), StringAlignment.Center);
        DrawText(g, _config.Website, h * 0.1f, Color.FromArgb(38, 215, 255), new RectangleF(0, h * 0.62f, w, h * 0.16f), StringAlignment.Center);
        if (_config.PublicityText.Length == 0) return;

        using var font = PanelFont(h * 0.14f);
        var textWidth = g.MeasureString(_config.PublicityText, font).Width;
        // Scrolls right to left at about a fifth of the panel height per second, then wraps.
        var travel = (float)(now.TimeOfDay.TotalSeconds * h * 0.2 % (w + textWidth));
        using var brush = new SolidBrush(Color.White);
        // x = w - travel starts the text at the right edge and moves it left until it has fully
        // left the panel, when travel wraps past w + textWidth. With h = 200 it moves 40 px per
        // second.
        g.DrawString(_config.PublicityText, font, brush, w - travel, h * 0.8f);
    }

    private void DrawRace(Graphics g, RaceState state, RaceStatus status, DateTime now, float w, float h)
    {
        // A status-coloured band across the top 22% holds the status label, race name and
        // remaining time or laps.
        var band = h * 0.22f;
        using (var brush = new SolidBrush(StatusTools.ColorFor(status)))
            g.FillRectangle(brush, 0, 0, w, band);
        var left = state.RemainingMs.HasValue ? Clock(Remaining(state, now), false)
            : state.RemainingLaps.HasValue ? $"{state.RemainingLaps} tours" : "";
        DrawText(g, StatusTools.Label(status, state.RaceFlag), band * 0.6f, Color.Black, new RectangleF(0, 0, w * 0.3f, band), StringAlignment.Near);
        DrawText(g, state.RaceName, band * 0.5f, Color.Black, new RectangleF(w * 0.3f, 0, w * 0.45f, band), StringAlignment.Center);
        DrawText(g, left, band * 0.6f, Color.Black, new RectangleF(w * 0.75f, 0, w * 0.25f, band), StringAlignment.Far);

        var rowHeight = h * 0.195f;
        // If any result has an on-track start, the panel shows an on-track view instead of the
        // classification.
        if (state.Results.Any(row => row.OnTrackStartedAt.HasValue))
        {
            // Keeps rows that started and are still running, or that finished less than
            // OnTrackDisplayDelaySeconds ago, newest start first, at most OnTrackPilotCount of
            // them.
            var pilots = state.Results
                .Where(row => row.OnTrackStartedAt.HasValue && (!row.OnTrackFinishedAt.HasValue || (now - row.OnTrackFinishedAt.Value).TotalSeconds < state.OnTrackDisplayDelaySeconds))
                .OrderByDescending(row => row.OnTrackStartedAt)
                .Take(_config.OnTrackPilotCount)
                .ToList();
            // Row height divides the space below the band by the configured count, so fewer rows
            // leave empty space rather than growing.
            rowHeight = (h - band) / _config.OnTrackPilotCount;
            for (var i = 0; i < pilots.Count; i++)
            {
                var row = pilots[i];
                // A running row shows elapsed time with tenths; a finished one shows its recorded
                // time in green.
                var time = row.OnTrackFinishedAt.HasValue ? row.OnTrackFinishTime : Clock(now - row.OnTrackStartedAt!.Value, true);
                var y = band + i * rowHeight;
                DrawText(g, row.Number, rowHeight * 0.6f, Color.FromArgb(255, 212, 0), new RectangleF(0, y, w * 0.15f, rowHeight), StringAlignment.Near);
                DrawText(g, row.Name, rowHeight * 0.6f, Color.White, new RectangleF(w * 0.15f, y, w * 0.5f, rowHeight), StringAlignment.Near);
                DrawText(g, time, rowHeight * 0.6f, row.OnTrackFinishedAt.HasValue ? Color.FromArgb(0, 220, 94) : Color.White, new RectangleF(w * 0.65f, y, w * 0.35f, rowHeight), StringAlignment.Far);
            }
            return;
        }

        var tenths = _config.LastPassingAlternateTenths;
        // The panel alternates between classification and the latest passing in slots of
        // LastPassingAlternateTenths tenths of a second. With 30 each view lasts three seconds,
        // and the passing shows in odd slots.
        if (state.Passings.Count > 0 && (long)(now.TimeOfDay.TotalMilliseconds / (tenths * 100)) % 2 == 1)
        {
            var passing = state.Passings[0];
            var area = h - band;
            DrawText(g, passing.Number + "  " + passing.Name, area * 0.3f, Color.White, new RectangleF(0, band, w, area * 0.5f), StringAlignment.Center);
            DrawText(g, passing.LapTime + (passing.Position > 0 ? "   P" + passing.Position : ""), area * 0.3f, Color.FromArgb(255, 212, 0), new RectangleF(0, band + area * 0.5f, w, area * 0.5f), StringAlignment.Center);
            return;
        }

        // Pages are the ceiling of results over rows per page: with 4 per page, 10 results give 3
        // pages.
        var perPage = Math.Max(1, (int)((h - band) / rowHeight));
        var pages = (state.Results.Count + perPage - 1) / perPage;
        if (pages == 0) return;
        // Whole seconds of the day divided by SlideshowSeconds pick the page, so with 5 each page
        // shows for 5 s and the pages then wrap.
        var page = (int)((long)now.TimeOfDay.TotalSeconds / _config.SlideshowSeconds % pages);
        var rows = state.Results.Skip(page * perPage).Take(perPage).ToList();
        var size = rowHeight * 0.65f;
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var y = band + i * rowHeight;
            DrawText(g, row.Position > 0 ? row.Position.ToString() : "", size, Color.FromArgb(255, 212, 0), new RectangleF(0, y, w * 0.09f, rowHeight), StringAlignment.Far);
            DrawText(g, row.Number, size, Color.FromArgb(38, 215, 255), new RectangleF(w * 0.1f, y, w * 0.11f, rowHeight), StringAlignment.Center);
            var image = row.Image.Length > 0 ? Picture(Path.Combine(_config.ImagesFolder, row.Image)) : null;
            if (image != null) DrawPicture(g, image, new RectangleF(w * 0.22f, y + rowHeight * 0.1f, rowHeight * 1.2f, rowHeight * 0.8f));
            // Lap classification shows laps and gap; otherwise the best lap is shown.
            var detail = state.IsLapClassification ? $"{row.Laps}T  {row.Gap}" : row.BestLap;
            // The name starts after the image slot whether or not an image exists.
            DrawText(g, row.Name, size, Color.White, new RectangleF(w * 0.22f + rowHeight * 1.3f, y, w * 0.46f - rowHeight * 1.3f, rowHeight), StringAlignment.Near);
            DrawText(g, detail, size, Color.White, new RectangleF(w * 0.68f, y, w * 0.32f, rowHeight), StringAlignment.Far);
        }
    }

    private Image? Picture(string path)
    {
        // Only found files are cached; a missing file is checked again on each call.
        if (_images.TryGetValue(path, out var image)) return image;
        if (!File.Exists(path)) return null;
        image = Image.FromFile(path);
        _images[path] = image;
        return image;
    }

    private static void DrawPicture(Graphics g, Image image, RectangleF area)
    {
        // Scales the image to fit the area, keeping its aspect ratio, and centres the result.
        var scale = Math.Min(area.Width / image.Width, area.Height / image.Height);
        var width = image.Width * scale;
        var height = image.Height * scale;
        g.DrawImage(image, area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
    }

    private static void DrawText(Graphics g, string text, float size, Color color, RectangleF area, StringAlignment alignment)
    {
        using var font = PanelFont(size);
        using var brush = new SolidBrush(color);
        // One line, vertically centred, with an ellipsis when the text overflows the area.
        using var format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        g.DrawString(text, font, brush, area, format);
    }

    /// <summary>
    /// Sizes are in pixels, floored at 1 so a tiny area still yields a valid font.
    /// </summary>
    private static Font PanelFont(float pixels) => new(FontFamily.GenericSansSerif, Math.Max(1f, pixels), FontStyle.Bold, GraphicsUnit.Pixel);

    /// <summary>
    /// Counts down locally from the last synchronised value, floored at 0: 90000 ms synced 2.5 s
    /// ago gives 87.5 s.
    /// </summary>
    private static TimeSpan Remaining(RaceState state, DateTime now) =>
        TimeSpan.FromMilliseconds(Math.Max(0, (state.RemainingMs ?? 0) - (now - state.RemainingSyncedAt).TotalMilliseconds));

    private static string Clock(TimeSpan time, bool tenths)
    {
        // From one hour on the format is H:MM:SS, so 3725 s is 1:02:05; below that it is M:SS, or
        // M:SS.t with tenths, so 87.5 s is 1:27.5.
        if (time.TotalHours >= 1) return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
        return tenths ? $"{(int)time.TotalMinutes}:{time.Seconds:00}.{time.Milliseconds / 100}" : $"{(int)time.TotalMinutes}:{time.Seconds:00}";
    }
}

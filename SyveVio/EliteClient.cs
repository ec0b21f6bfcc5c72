/*
 * Keeps one live RaceState filled from either a TCP timing socket or a polled JSON server and
 * hands copies of it to subscribers. In socket mode ConnectLoop opens the connection and runs
 * three things at once: the request senders, and ReadLoop, which appends the text it receives to
 * _buffer. ConsumeBlocks then cuts that buffer into BEGIN/END blocks for race information, results
 * and passings. In server mode PollServerLoop fetches JSON on a timer, and ParseServerState builds
 * a whole new state from it. Both paths change _state only under _stateLock and then call
 * PublishState, while ConnectionChanged carries status text; Start begins the work, Reconnect
 * restarts the current cycle and Dispose ends it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SyveVio;

internal sealed class EliteClient : IDisposable
{
    /// <summary>
    /// Raised with a clone of the state, posted to the synchronization context captured at
    /// construction when there is one, otherwise called on the background thread that made the
    /// change.
    /// </summary>
    public event Action<RaceState>? StateChanged;
    /// <summary>
    /// Carries human-readable status such as connecting, connected, server OK with row counts, or
    /// an error message, through the same context rule as StateChanged.
    /// </summary>
    public event Action<string>? ConnectionChanged;

    private readonly PanelConfig _config;
    /// <summary>
    /// Cancelled only by Dispose; every cycle token is linked to it, so its cancellation ends the
    /// connect loop for good rather than starting another cycle.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// Guards _client and _stream, which the connect loop sets and clears while Reconnect, Dispose
    /// and SendCommand read them from other threads.
    /// </summary>
    private readonly object _streamLock = new();
    /// <summary>
    /// A one-slot semaphore rather than a lock because the write inside it is awaited, which a lock
    /// statement cannot hold across.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly object _stateLock = new();
    /// <summary>
    /// Guards the swap of _cycleCts between the connect loop, which installs and clears it, and
    /// Reconnect, which cancels it.
    /// </summary>
    private readonly object _cycleLock = new();
    private readonly SynchronizationContext? _syncContext;
    /// <summary>
    /// Received text not yet consumed as complete blocks; ReadLoop appends at the end and
    /// ConsumeBlocks removes from the front.
    /// </summary>
    private string _buffer = "";
    /// <summary>
    /// Folder, race name and race type joined with '|' from the last race information block; a
    /// different key clears the accumulated passings.
    /// </summary>
    private string _currentRaceKey = "";
    private RaceState _state = new();
    /// <summary>
    /// Token source of the running connect or poll cycle; cancelling it ends only that cycle, so
    /// the loop goes on to a new one.
    /// </summary>
    private CancellationTokenSource? _cycleCts;
    /// <summary>
    /// Passings parsed from socket blocks, kept across blocks and trimmed to the newest 40;
    /// _state.Passings gets a newest-first copy after each passing block.
    /// </summary>
    private readonly ConcurrentQueue<PassingRow> _passings = new();
    private const int MaxPassingsForOnTrack = 500;
    private NetworkStream? _stream;
    private TcpClient? _client;
    private Task? _connectTask;
    private bool _disposed;

    /// <summary>
    /// Type is the matched block name, Index the position where its BEGIN line starts, and
    /// DataStart the first character after that line's line break.
    /// </summary>
    private readonly record struct BlockInfo(string Type, int Index, int DataStart);
    /// <summary>
    /// Index is where the end marker starts, or -1 when none is in the buffer yet; Marker is the
    /// text matched, whose length is skipped when the block is removed.
    /// </summary>
    private readonly record struct EndInfo(int Index, string Marker);

    public EliteClient(PanelConfig config)
    {
        _config = config;
        // Captured here, so building the client on a UI thread makes both events arrive on that
        // thread; built elsewhere, handlers run on pool threads.
        _syncContext = SynchronizationContext.Current;
    }

    public void Start()
    {
        if (_disposed) return;
        // Returns at once; the loop runs on the thread pool until Dispose cancels _disposeCts.
        _connectTask = Task.Run(() => ConnectLoop(_disposeCts.Token));
    }

    /// <summary>
    /// Cancels only the current cycle while the dispose token stays live, so the loop treats it as
    /// a restart request, skips the ReconnectSeconds wait and starts a fresh connection or poll
    /// with the current settings.
    /// </summary>
    public void Reconnect()
    {
        if (_disposed) return;
        try
        {
            // The cycle source may already be disposed by the loop at the end of its pass; the
            // catch keeps Reconnect quiet in that case.
            lock (_cycleLock)
            {
                _cycleCts?.Cancel();
            }
        }
        catch (ObjectDisposedException)
        {
        }

        lock (_streamLock)
        {
            // Closing the client makes a pending read or write on its stream fail, so a socket
            // cycle ends even while waiting on the network.
            _client?.Close();
            _stream = null;
        }
    }

    public void Dispose()
    {
        // The flag is set first so that a second Dispose, and any later Start or Reconnect, return
        // at once.
        if (_disposed) return;
        _disposed = true;
        try { _disposeCts.Cancel(); } catch (ObjectDisposedException) { }
        lock (_streamLock)
        {
            _stream?.Dispose();
            _client?.Dispose();
        }
        // Waits at most 1.5 seconds for the loop to notice cancellation; its exceptions are
        // ignored because ending by cancellation is expected here.
        try { _connectTask?.Wait(1500); } catch { }
        try { _disposeCts.Dispose(); } catch { }
    }

    /// <summary>
    /// Each pass is one cycle with its own token source linked to the dispose token. A cycle ended
    /// by error, or by the peer closing the socket, is followed by a wait of ReconnectSeconds; a
    /// cycle cancelled by Reconnect is followed at once by the next; a cycle cancelled by Dispose
    /// ends the loop.
    /// </summary>
    private async Task ConnectLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var skipDelay = false;
            // Linked to the dispose token so that both Dispose and Reconnect cancel everything
            // this cycle started.
            var cycleCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            try
            {
                lock (_cycleLock)
                {
                    // Published so that Reconnect can reach the token source of whichever cycle is
                    // running.
                    _cycleCts = cycleCts;
                }
                try
                {
                    var cycleToken = cycleCts.Token;
                    if (_config.IsServerSource)
                    {
                        // PollServerLoop returns normally only when it sees its token cancelled
                        // between polls; the continue then skips the reconnect wait and goes
                        // straight to a new cycle.
                        await PollServerLoop(cycleToken);
                        continue;
                    }
                    else
                    {
                        PublishConnection($"Connecting {_config.EliteHost}:{_config.ElitePort}");
                        using var client = new TcpClient { NoDelay = true };
                        // The cycle token lets Reconnect or Dispose abort a connect attempt that
                        // is still waiting on the network.
                        await client.ConnectAsync(_config.EliteHost, _config.ElitePort, cycleToken);
                        lock (_streamLock)
                        {
                            _client = client;
                            _stream = client.GetStream();
                        }
                        PublishConnection($"Elite OK {_config.EliteHost}:{_config.ElitePort}");
                        // Sent once on the new connection before the senders and the reader start;
                        // the startup burst then sends the same command again.
                        await SendCommand("$3", cycleToken);
                        using var requestCts = CancellationTokenSource.CreateLinkedTokenSource(cycleToken);
                        // The senders get their own source, linked to the cycle but cancelled in
                        // the finally below, so they stop even when ReadLoop ends normally because
                        // the peer closed the connection.
                        var requestLoop = RequestLoop(requestCts.Token);
                        var startupBurst = StartupRequestBurst(requestCts.Token);
                        Exception? readException = null;
                        try
                        {
                            // Returns without an exception when the peer closes the socket;
                            // control then falls through to the ordinary reconnect wait.
                            await ReadLoop(client.GetStream(), cycleToken);
                        }
                        catch (Exception ex)
                        {
                            readException = ex;
                        }
                        finally
                        {
                            try { requestCts.Cancel(); } catch (ObjectDisposedException) { }
                            // Both senders are awaited so neither outlives this connection; their
                            // exceptions are ignored because they end by cancellation.
                            try { await requestLoop; } catch { }
                            try { await startupBurst; } catch { }
                            if (readException != null)
                            {
                                // Rethrows with its original stack only after the senders have
                                // stopped, so the outer catch blocks can tell cancellation from a
                                // real failure.
                                ExceptionDispatchInfo.Capture(readException).Throw();
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Dispose ends the loop; cancellation from Reconnect only
                    // skips the wait before the next cycle.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    skipDelay = true;
                }
                catch (Exception ex)
                {
                    // Refused connections, socket errors and any other failure are reported as
                    // status, and the wait below follows.
                    PublishConnection("Elite error: " + ex.Message);
                }
                finally
                {
                    // Cleared after every cycle so SendCommand finds no stream between connections
                    // and returns without writing.
                    lock (_streamLock)
                    {
                        _stream = null;
                        _client = null;
                    }
                }

                try
                {
                    if (!skipDelay)
                    {
                        // Uses the cycle token so a Reconnect during the wait cuts it short.
                        await Task.Delay(TimeSpan.FromSeconds(_config.ReconnectSeconds), cycleCts.Token);
                    }
                }
                catch (OperationCanceledException)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                }

                lock (_cycleLock)
                {
                    // Cleared only if it still holds this cycle's source, so a newer source is
                    // never removed.
                    if (ReferenceEquals(_cycleCts, cycleCts))
                    {
                        _cycleCts = null;
                    }
                }
            }
            finally
            {
                // Disposed on every path out of the pass, including the continue and break
                // statements above.
                cycleCts.Dispose();
            }
        }
    }

    /// <summary>
    /// Fetches the JSON, parses it and replaces the state as a whole, then waits ServerPollMs and
    /// repeats. Any failure, including the per-request timeout, becomes an offline status and the
    /// next poll is tried; only cancellation of the given token leaves the method.
    /// </summary>
    private async Task PollServerLoop(CancellationToken token)
    {
        // Built here only for the status text; the address is rebuilt again before every request
        // below.
        var endpoint = ServerEndpoint();
        PublishConnection("Server sync " + endpoint.Host);
        // The 6 s timeout bounds each request. A timeout surfaces as a TaskCanceledException,
        // which the catches below report as "Server offline" like any other failed poll.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        if (!string.IsNullOrWhiteSpace(_config.ServerToken))
        {
            // The trimmed token goes in a custom request header; ServerEndpoint also appends it as
            // a query parameter.
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-PELDEVIK-LED-TOKEN", _config.ServerToken.Trim());
        }

        // MinValue means no poll has succeeded yet, which makes the offline status leave out the
        // last OK time.
        DateTime lastSuccess = DateTime.MinValue;
        while (!token.IsCancellationRequested)
        {
            try
            {
                var url = ServerEndpoint();
                var json = await http.GetStringAsync(url, token);
                // Null when the JSON root is not an object; then nothing is replaced and no status
                // is sent for that poll.
                var state = ParseServerState(json);
                if (state != null)
                {
                    lock (_stateLock)
                    {
                        // The whole object is swapped, so nothing from an earlier poll or from
                        // socket parsing survives into the new state.
                        _state = state;
                    }
                    lastSuccess = DateTime.Now;
                    PublishState();
                    PublishConnection($"Server OK {lastSuccess:HH:mm:ss} | {state.Results.Count} rows | {state.Passings.Count} passings");
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only our own token's cancellation escapes; a request timeout also throws a
                // cancellation exception but fails the filter, so it is reported as offline like
                // any other error.
                throw;
            }
            catch (Exception ex)
            {
                // Example status after a failure: "Server offline - last OK 14:05:09: " followed
                // by the exception message.
                var since = lastSuccess == DateTime.MinValue ? "" : $" - last OK {lastSuccess:HH:mm:ss}";
                PublishConnection("Server offline" + since + ": " + ex.Message);
            }

            // Cancellation during this wait throws and ends the loop through the caller's catch.
            await Task.Delay(_config.ServerPollMs, token);
        }
    }

    private Uri ServerEndpoint()
    {
        var raw = string.IsNullOrWhiteSpace(_config.ServerUrl)
            ? "https://tracking.example/tracking/live-results.json"
            : _config.ServerUrl.Trim();
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
        {
            // A value without a scheme, such as a bare host name with a path, fails the absolute
            // parse; leading slashes are dropped before the scheme is added.
            uri = new Uri("https://" + raw.TrimStart('/'));
        }
        uri = NormalizeServerEndpoint(uri);
        if (!string.IsNullOrWhiteSpace(_config.ServerToken) &&
            !uri.Query.Contains("token=", StringComparison.OrdinalIgnoreCase))
        {
            // "?" starts a query when there is none yet; otherwise "&" adds to the existing one.
            var separator = string.IsNullOrEmpty(uri.Query) ? "?" : "&";
            uri = new Uri(uri + separator + "token=" + Uri.EscapeDataString(_config.ServerToken.Trim()));
        }
        return uri;
    }

    /// <summary>
    /// Leaves the address alone when its path ends in .json or contains /api/; otherwise adds the
    /// results file. For example, a path of /tracking becomes /tracking/live-results.json and an
    /// empty path becomes /tracking/live-results.json as well.
    /// </summary>
    private static Uri NormalizeServerEndpoint(Uri uri)
    {
        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
            path.Contains("/api/", StringComparison.OrdinalIgnoreCase))
        {
            return uri;
        }

        var suffix = path.EndsWith("/tracking", StringComparison.OrdinalIgnoreCase)
            ? "/live-results.json"
            : "/tracking/live-results.json";
        return new UriBuilder(uri)
        {
            Path = path + suffix,
            Query = uri.Query.TrimStart('?')
        }.Uri;
    }

    /// <summary>
    /// Sends $3, waits 180 ms, then runs four rounds of $8, 140 ms, $1 and 260 ms, about 1.78
    /// seconds in all, while RequestLoop sends at the same time; _sendLock keeps their writes from
    /// overlapping.
    /// </summary>
    private async Task StartupRequestBurst(CancellationToken token)
    {
        await SendCommand("$3", token);
        await Task.Delay(180, token);
        for (var i = 0; i < 4; i++)
        {
            // Checked only between rounds; cancellation inside a round is caught by the delays,
            // which throw.
            if (token.IsCancellationRequested)
            {
                break;
            }
            await SendCommand("$8", token);
            await Task.Delay(140, token);
            await SendCommand("$1", token);
            await Task.Delay(260, token);
        }
    }

    /// <summary>
    /// Sends $8, waits 250 ms, sends $1 and waits 1250 ms, so each pair repeats about every 1.5
    /// seconds. SendCommand swallows its errors, so the loop ends only when a delay throws on
    /// cancellation.
    /// </summary>
    private async Task RequestLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await SendCommand("$8", token);
            await Task.Delay(250, token);
            await SendCommand("$1", token);
            await Task.Delay(1250, token);
        }
    }

    private async Task ReadLoop(NetworkStream stream, CancellationToken token)
    {
        // The 8 KB buffer is reused for every read; only the decoded characters are kept.
        var bytes = new byte[8192];
        // One decoder per connection keeps the first bytes of a multi-byte UTF-8 character that a
        // read splits until the next read brings the rest.
        var decoder = Encoding.UTF8.GetDecoder();
        while (!token.IsCancellationRequested)
        {
            var count = await stream.ReadAsync(bytes, token);
            // Zero bytes means the peer closed the connection, which ends the read loop normally.
            if (count <= 0)
            {
                break;
            }

            var chars = new char[decoder.GetCharCount(bytes, 0, count)];
            decoder.GetChars(bytes, 0, count, chars, 0);
            _buffer += new string(chars);
            // Caps the unconsumed text: once it passes 200,000 characters only the last 50,000 are
            // kept, so at 210,000 the first 160,000 are dropped. A block cut off at its start is
            // lost, and parsing resumes at the next complete BEGIN line.
            if (_buffer.Length > 200000)
            {
                _buffer = _buffer[^50000..];
            }

            // Parsing runs on the reader's thread, so without a captured context the events are
            // raised from here too.
            ConsumeBlocks();
        }
    }

    /// <summary>
    /// Takes the current stream under the lock and writes outside it; does nothing when no
    /// connection is up. Every error is swallowed, cancellation included, so the sending loops keep
    /// going until their own delays see cancellation.
    /// </summary>
    private async Task SendCommand(string command, CancellationToken token)
    {
        NetworkStream? stream;
        lock (_streamLock)
        {
            stream = _stream;
        }
        if (stream == null || !stream.CanWrite)
        {
            return;
        }
        // Each command is ASCII text ended by CR LF.
        var data = Encoding.ASCII.GetBytes(command + "\r\n");
        try
        {
            // The request loop and the startup burst send at the same time, and a network stream
            // takes one write at a time.
            await _sendLock.WaitAsync(token);
            try
            {
                await stream.WriteAsync(data, token);
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Repeats: find the earliest BEGIN line, find its END marker, cut out the body, remove
    /// everything through the marker, and hand the body to its parser. It stops when there is no
    /// BEGIN line or the earliest block is not complete yet, leaving the text for the next read.
    /// </summary>
    private void ConsumeBlocks()
    {
        while (true)
        {
            var begin = FindNextBlock();
            if (begin == null)
            {
                break;
            }

            var end = FindBlockEnd(begin.Value.Type, begin.Value.DataStart);
            if (end.Index < 0)
            {
                // The earliest block is incomplete, so a complete block after it waits too until
                // more data arrives.
                break;
            }

            var body = _buffer[begin.Value.DataStart..end.Index].Trim();
            // Removes everything up to the end of the END marker, including any stray text that
            // came before the BEGIN line.
            _buffer = _buffer[(end.Index + end.Marker.Length)..];

            // FOLDER INFORMATION blocks are found and removed from the buffer, but with no case
            // here their content is dropped.
            switch (begin.Value.Type)
            {
                case "RACE INFORMATION":
                    ParseRaceInfo(body);
                    break;
                case "RESULTS":
                    ParseResults(body);
                    break;
                case "PASSING":
                case "PASSINGS":
                    ParsePassings(body);
                    break;
            }
        }
    }

    /// <summary>
    /// Searches for each block name and keeps the earliest match. A BEGIN line is two or three
    /// asterisks, a space, the name, " BEGIN", the rest of the line and a line break, so a line
    /// whose break has not arrived is not matched yet. PASSING and PASSINGS never match each
    /// other's line because " BEGIN" must follow the name directly.
    /// </summary>
    private BlockInfo? FindNextBlock()
    {
        var blockNames = new[] { "RACE INFORMATION", "RESULTS", "PASSINGS", "PASSING", "FOLDER INFORMATION" };
        BlockInfo? best = null;

        foreach (var name in blockNames)
        {
            var pattern = @"\*{2,3} " + Regex.Escape(name) + @" BEGIN[^\r\n]*\r?\n";
            var match = Regex.Match(_buffer, pattern, RegexOptions.CultureInvariant);
            if (!match.Success)
            {
                continue;
            }

            var block = new BlockInfo(name, match.Index, match.Index + match.Length);
            if (best == null || block.Index < best.Value.Index)
            {
                best = block;
            }
        }

        return best;
    }

    /// <summary>
    /// Looks for the block's END marker in both the three-asterisk and the two-asterisk form after
    /// fromIndex and keeps the earliest. A RESULTS block may also be closed by a RACE INFORMATION
    /// END marker. With no match the index is -1 and the marker is the first candidate.
    /// </summary>
    private EndInfo FindBlockEnd(string type, int fromIndex)
    {
        var candidates = new List<string> { "*** " + type + " END ***", "** " + type + " END **" };

        if (type == "RESULTS")
        {
            candidates.Add("*** RACE INFORMATION END ***");
            candidates.Add("** RACE INFORMATION END **");
        }

        var bestIndex = -1;
        var marker = candidates[0];
        foreach (var candidate in candidates)
        {
            var index = _buffer.IndexOf(candidate, fromIndex, StringComparison.Ordinal);
            if (index < 0)
            {
                continue;
            }
            if (bestIndex < 0 || index < bestIndex)
            {
                bestIndex = index;
                marker = candidate;
            }
        }

        return new EndInfo(bestIndex, marker);
    }

    /// <summary>
    /// Uses only the first non-blank line, split on semicolons: field 0 is the folder, 1 the race
    /// name, 3 the race type, 4 the remaining time, 5 the remaining laps and 6 the flag. For
    /// example "F;R;x;T;12:30;-;GREEN" gives RemainingMs 750000, null laps and flag GREEN.
    /// </summary>
    private void ParseRaceInfo(string body)
    {
        var line = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (line == null)
        {
            return;
        }

        var values = Split(line);
        var duration = ParseDurationMs(Get(values, 4));
        var laps = ParseLaps(Get(values, 5));
        // When folder, name or type change, the queue and the published passings are cleared, so
        // passings of the previous race are not shown with the new one.
        var raceKey = $"{Get(values, 0)}|{Get(values, 1)}|{Get(values, 3)}";
        var flag = Get(values, 6);
        lock (_stateLock)
        {
            if (!string.Equals(_currentRaceKey, raceKey, StringComparison.Ordinal))
            {
                while (_passings.TryDequeue(out _)) { }
                _state.Passings = new List<PassingRow>();
                _currentRaceKey = raceKey;
            }
            _state.FolderName = Get(values, 0);
            _state.RaceName = Get(values, 1);
            _state.RaceType = Get(values, 3);
            _state.RemainingMs = duration;
            // The sync time is renewed only when a duration parsed; otherwise the earlier time
            // stays while RemainingMs becomes null.
            _state.RemainingSyncedAt = duration.HasValue ? DateTime.Now : _state.RemainingSyncedAt;
            _state.RemainingLaps = laps;
            // An empty flag field keeps the previous flag.
            if (flag.Length > 0)
            {
                _state.RaceFlag = flag;
            }
            // Socket data has no display delay setting, so it is always zero here.
            _state.OnTrackDisplayDelaySeconds = 0;
        }
        PublishState();
    }

    /// <summary>
    /// The first non-empty line is the header and each further line a row; columns are found by
    /// name aliases, so their order may vary. Nothing changes unless there is a header and at least
    /// one data line.
    /// </summary>
    private void ParseResults(string body)
    {
        var lines = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
        if (lines.Count < 2)
        {
            return;
        }

        var header = Split(lines[0]);
        // Set from the header alone: any laps column makes the table a lap classification,
        // whatever its values.
        var isLapClassification = HasHeaderAlias(header, "TotalNbTour", "NbTour", "Nb Tours", "Laps", "Tours", "TotalLaps");

        var rows = new List<ResultRow>();
        foreach (var line in lines.Skip(1))
        {
            var values = Split(line);
            // Each field reads the first column whose name matches one of its aliases; missing
            // columns give empty text or 0, and lap and time values go through FormatLap.
            var row = new ResultRow
            {
                Position = ParseInt(GetByAlias(header, values, "Position", "Pos", "Pos.", "Classement", "Rank")),
                Number = GetByAlias(header, values, "Numero", "Num", "No.", "No", "Nr", "N", "Dossard", "Bib", "Number"),
                Name = GetByAlias(header, values, "Nom", "Name", "Pilote", "Driver", "Concurrent"),
                Category = GetByAlias(header, values, "Categorie", "Category", "Classe", "Class", "Groupe", "Group"),
                Gap = GetByAlias(header, values, "Ecart1er", "Ecart 1er", "Gap1st", "Gap 1st", "Gap", "Ecart", "Diff"),
                GapPrevious = GetByAlias(header, values, "EcartPrec", "Ecart Prec", "GapPrec", "Gap Previous", "Interval"),
                LastLap = FormatLap(GetByAlias(header, values, "TpsTour", "Tps. Tour", "TempsTour", "Temps Tour", "LastLap", "Last Lap")),
                BestLap = FormatLap(GetByAlias(header, values, "TotalMeilleurTour", "MeilleurTour", "BestLap", "Best Lap")),
                TotalTime = FormatLap(GetByAlias(header, values, "TotalTpsCumule", "TempsCumule", "TotalTime", "Total Time")),
                Laps = ParseInt(GetByAlias(header, values, "TotalNbTour", "NbTour", "Nb Tours", "Laps", "Tours", "TotalLaps")),
                Status = GetByAlias(header, values, "Status", "Statut", "Etat"),
                Image = GetByAlias(header, values, "Image", "Icon", "Icone", "Picture", "Picto", "Pictogramme", "Flag", "Drapeau")
            };

            // Rows with neither a number nor a name, such as separator lines, are left out.
            if (row.Number.Length > 0 || row.Name.Length > 0)
            {
                rows.Add(row);
            }
        }

        // Rows with a position come first in ascending order; rows with 0, meaning missing or
        // unparsable, sort as 9999 and then by number as ordinal text, so "10" comes before "9".
        rows = rows
            .OrderBy(row => row.Position > 0 ? row.Position : 9999)
            .ThenBy(row => row.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();

        lock (_stateLock)
        {
            // Results are replaced as a whole; passings are left as they are.
            _state.Results = rows;
            _state.IsLapClassification = isLapClassification;
        }
        PublishState();
    }

    /// <summary>
    /// Parses a passings block into PassingRow entries stamped with the local time of parsing, adds
    /// them to the queue and publishes the newest first. Columns are read by alias when the first
    /// line is a header and by position otherwise; missing name, position and gap are filled from
    /// the current results.
    /// </summary>
    private void ParsePassings(string body)
    {
        var lines = body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();
        if (lines.Count == 0)
        {
            return;
        }

        List<string> header;
        IEnumerable<string> dataLines;
        // A first line without a semicolon is treated as data, which switches every row to the
        // positional layout.
        if (lines[0].Contains(';'))
        {
            header = Split(lines[0]);
            dataLines = lines.Skip(1);
        }
        else
        {
            header = new List<string>();
            dataLines = lines;
        }

        foreach (var line in dataLines)
        {
            var values = Split(line);
            // Only when the header has a descriptor column are rows filtered: rows whose
            // descriptor does not read as a start or finish point are skipped. Without such a
            // column every row is kept.
            if (header.Count > 0 && HasPassingDescriptorHeader(header) && !IsStartFinishPassing(header, values))
            {
                continue;
            }
            var number = header.Count > 0
                ? GetByAlias(header, values, "Numero", "Num", "No.", "Nr", "Dossard", "Bib", "Number")
                : Get(values, 1);
            var name = header.Count > 0
                ? GetByAlias(header, values, "Nom", "Name", "Pilote", "Driver", "Concurrent")
                : Get(values, 2);
            var lap = header.Count > 0
                ? FormatLap(GetByAlias(header, values, "TpsTour", "Tps. Tour", "TempsTour", "Temps Tour", "LastLap", "Last Lap"))
                : FormatLap(Get(values, 3));
            var position = header.Count > 0
                ? ParseInt(GetByAlias(header, values, "Position", "Pos", "Pos.", "Classement", "Rank"))
                : 0;
            var gap = header.Count > 0
                ? GetByAlias(header, values, "Ecart1er", "Ecart 1er", "Gap1st", "Gap 1st", "Gap", "Ecart", "Diff")
                : "";
            var point = header.Count > 0 ? PassingDescriptor(header, values) : "STA";
            var chronoIndex = header.Count > 0
                ? GetByAlias(header, values,
                    "IndexChronometre", "Index Chronometre", "Index chronometre", "Index chronometre.", "Index chronometre 1", "Index c", "Index c.", "Index c...", "Index ch", "Index ch.", "Index ch...",
                    "Idx chrono", "ID Chrono", "Index chrono", "Index Chrono", "Index chrono.",
                    "ChronoIndex", "Chrono Index", "Chronometre", "Chronomètre", "Chrono")
                : "";
            var result = default(ResultRow);
            // Numbers are compared after NormalizeRaceNumber, so "007" and "7" find the same
            // result row.
            var normalizedNumber = NormalizeRaceNumber(number);
            lock (_stateLock)
            {
                // Results are read under _stateLock like every other access to _state.
                result = _state.Results.FirstOrDefault(row => NormalizeRaceNumber(row.Number) == normalizedNumber);
            }
            if (result != null)
            {
                // Filled only where the passing line lacks a value: position from the result, gap
                // from the leader gap or else the gap to the previous rider, and name.
                if (position <= 0)
                {
                    position = result.Position;
                }
                if (gap.Length == 0)
                {
                    gap = result.Gap.Length > 0 ? result.Gap : result.GapPrevious;
                }
                if (name.Length == 0)
                {
                    name = result.Name;
                }
            }
            // The lap number comes from a lap column first, then from a total laps column; it is
            // null when neither parses or there is no header.
            var lapNumber = header.Count > 0
                ? FirstNonNullInt(
                    ParseIntNullable(GetByAlias(header, values, "Lap", "Tour", "NbTour", "Nb. Tour", "Laps")),
                    ParseIntNullable(GetByAlias(header, values, "TotalNbTour", "Total Nb Tour", "Nb tr.", "Nb tr")))
                : null;
            // Header column count plus the raw line, so two identical lines produce identical
            // signatures.
            var signature = $"{header.Count}:{line}";

            // The eighth argument is false here, while the start and finish rows built from server
            // data pass true.
            var passing = new PassingRow(
                number,
                name,
                lap,
                DateTime.Now,
                position,
                gap,
                point,
                false,
                lapNumber,
                chronoIndex,
                signature);
            if (passing.Number.Length > 0 || passing.Name.Length > 0)
            {
                _passings.Enqueue(passing);
                // The queue keeps only the newest 40 passings, oldest removed first.
                while (_passings.Count > 40 && _passings.TryDequeue(out _)) { }
            }
        }
        lock (_stateLock)
        {
            // Reversing the queue gives newest first; with at most 40 queued the list holds at
            // most 40 entries.
            _state.Passings = _passings.Reverse().Take(MaxPassingsForOnTrack).ToList();
            _state.OnTrackDisplayDelaySeconds = 0;
            // Passing data turns a flag that contains READY, or that StatusTools.FromFlag maps
            // with the remaining laps to RaceStatus.Stop, into GREEN; the next race information
            // block with a non-empty flag overwrites it.
            if (_state.RaceFlag.Contains("READY", StringComparison.OrdinalIgnoreCase) || StatusTools.FromFlag(_state.RaceFlag, _state.RemainingLaps) == RaceStatus.Stop)
            {
                _state.RaceFlag = "GREEN";
            }
        }
        PublishState();
    }

    /// <summary>
    /// Builds a fresh state from the JSON: top-level race fields, liveResults settings, a rows
    /// array that becomes results plus synthesized START and FINISH passings, and an optional
    /// passings array that is filtered and deduplicated. Invalid JSON throws, and the poll loop
    /// reports that as offline.
    /// </summary>
    private RaceState? ParseServerState(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The flag falls back to "status" when "raceFlag" is blank, and the sync time to
        // "updatedAt" and then to now.
        var state = new RaceState
        {
            FolderName = JsonText(root, "folderName"),
            RaceName = JsonText(root, "raceName"),
            RaceType = JsonText(root, "raceType"),
            RaceFlag = FirstNonEmpty(JsonText(root, "raceFlag"), JsonText(root, "status")),
            RemainingMs = JsonLong(root, "remainingMs"),
            RemainingLaps = JsonIntNullable(root, "remainingLaps"),
            RemainingSyncedAt = JsonDate(root, "remainingSyncedAt") ?? JsonDate(root, "updatedAt") ?? DateTime.Now
        };
        // Read only when liveResults is an object; missing channel lists become a single "STA" and
        // a missing delay becomes 5 seconds.
        if (root.TryGetProperty("liveResults", out var settings) && settings.ValueKind == JsonValueKind.Object)
        {
            state.OnTrackStartChannels = JsonStringList(settings, "onTrackStartChannels", "STA");
            state.OnTrackFinishChannels = JsonStringList(settings, "onTrackFinishChannels", "STA");
            state.OnTrackStartMode = JsonText(settings, "onTrackStartMode");
            state.OnTrackStartChronoIndex = JsonText(settings, "onTrackStartChronoIndex");
            state.OnTrackFinishChronoIndex = JsonText(settings, "onTrackFinishChronoIndex");
            state.OnTrackDisplayDelaySeconds = JsonDouble(settings, "onTrackDisplayDelaySeconds", 5.0);
        }
        var raceType = JsonText(root, "raceType");
        if (raceType.Length > 0)
        {
            // A non-empty raceType decides alone: 1, 2, 3 or 5 mean lap classification and any
            // other value does not.
            state.IsLapClassification = raceType is "1" or "2" or "3" or "5";
        }
        else if (root.TryGetProperty("liveResults", out var liveResults) && liveResults.ValueKind == JsonValueKind.Object)
        {
            // Without a race type, a displayMode containing LAP or TOUR in any letter case means
            // lap classification.
            var mode = JsonText(liveResults, "displayMode").ToUpperInvariant();
            state.IsLapClassification = mode.Contains("LAP", StringComparison.Ordinal) || mode.Contains("TOUR", StringComparison.Ordinal);
        }
        else
        {
            state.IsLapClassification = false;
        }

        var serverTimingPassings = new List<PassingRow>();
        if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in rows.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // Name takes the first non-blank of fullName, name and team; category falls back
                // from category to className.
                var result = new ResultRow
                {
                    Position = JsonInt(row, "position"),
                    Number = JsonText(row, "number"),
                    Name = FirstNonEmpty(JsonText(row, "fullName"), JsonText(row, "name"), JsonText(row, "team")),
                    Category = FirstNonEmpty(JsonText(row, "category"), JsonText(row, "className")),
                    Gap = JsonText(row, "gap"),
                    GapPrevious = JsonText(row, "gapPrevious"),
                    LastLap = JsonText(row, "lastLap"),
                    BestLap = JsonText(row, "bestLap"),
                    TotalTime = JsonText(row, "totalTime"),
                    Laps = JsonInt(row, "laps"),
                    Status = JsonText(row, "status"),
                    Image = FirstNonEmpty(JsonText(row, "image"), JsonText(row, "Image"))
                };
                if (result.Number.Length > 0 || result.Name.Length > 0)
                {
                    // Dates outside the years 2020 to 2100 come back null from JsonDate and count
                    // as missing here.
                    var startedAt = JsonDate(row, "onTrackStartedAt");
                    var finishedAt = JsonDate(row, "onTrackFinishedAt");
                    var lastPassingAt = JsonDate(row, "lastPassingAt");
                    var finishTime = JsonText(row, "onTrackFinishTime");
                    // With a finish date but no finish time, the last lap time is used as the
                    // finish time.
                    if (finishTime.Length == 0 && finishedAt.HasValue) finishTime = result.LastLap;
                    // A missing finish is inferred when the last passing comes more than a second
                    // after the start and the last lap formats to text. For example, start
                    // 10:00:00, last passing 10:01:05 and lastLap "65.2" give finish 10:01:05 with
                    // time "1:05.200".
                    if (!finishedAt.HasValue && startedAt.HasValue && lastPassingAt.HasValue)
                    {
                        if (lastPassingAt.Value > startedAt.Value.AddSeconds(1) && FormatLap(result.LastLap).Length > 0)
                        {
                            finishedAt = lastPassingAt;
                            finishTime = result.LastLap;
                        }
                    }
                    finishTime = FormatLap(finishTime);
                    result.OnTrackStartedAt = startedAt;
                    result.OnTrackFinishedAt = finishedAt;
                    result.OnTrackFinishTime = finishTime;
                    state.Results.Add(result);
                    // A START row is made for every started rider, signed with the normalized
                    // number and the round-trip time, so the same start gives the same signature
                    // on every poll.
                    if (startedAt.HasValue)
                    {
                        serverTimingPassings.Add(new PassingRow(
                            result.Number,
                            result.Name,
                            "",
                            startedAt.Value,
                            result.Position,
                            result.Gap,
                            "START",
                            true,
                            null,
                            "",
                            $"server-start|{NormalizeRaceNumber(result.Number)}|{startedAt.Value:O}"));
                    }
                    // The FINISH row's signature also includes the finish time, so a changed time
                    // makes it a different row.
                    if (finishedAt.HasValue)
                    {
                        serverTimingPassings.Add(new PassingRow(
                            result.Number,
                            result.Name,
                            finishTime,
                            finishedAt.Value,
                            result.Position,
                            result.Gap,
                            "FINISH",
                            true,
                            null,
                            "",
                            $"server-finish|{NormalizeRaceNumber(result.Number)}|{finishedAt.Value:O}|{finishTime}"));
                    }
                }
            }
        }

        // Same order as the socket results: positioned rows first, then by number.
        state.Results = state.Results
            .OrderBy(row => row.Position > 0 ? row.Position : 9999)
            .ThenBy(row => row.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (root.TryGetProperty("passings", out var passings) && passings.ValueKind == JsonValueKind.Array)
        {
            var candidates = new List<PassingRow>();
            foreach (var item in passings.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // The point comes from the first non-blank of many field spellings, with "image"
                // as the last fallback.
                var pointText = FirstNonEmpty(
                    JsonText(item, "point"), JsonText(item, "Point"),
                    JsonText(item, "passage"), JsonText(item, "Passage"),
                    JsonText(item, "passing"), JsonText(item, "Passing"),
                    JsonText(item, "passingPoint"), JsonText(item, "PassingPoint"),
                    JsonText(item, "passingType"), JsonText(item, "PassingType"),
                    JsonText(item, "loop"), JsonText(item, "Loop"),
                    JsonText(item, "boucle"), JsonText(item, "Boucle"),
                    JsonText(item, "station"), JsonText(item, "Station"),
                    JsonText(item, "channel"), JsonText(item, "Channel"),
                    JsonText(item, "canal"), JsonText(item, "Canal"),
                    JsonText(item, "track"), JsonText(item, "Track"),
                    JsonText(item, "piste"), JsonText(item, "Piste"),
                    JsonText(item, "timingPoint"), JsonText(item, "TimingPoint"),
                    JsonText(item, "timingChannel"), JsonText(item, "TimingChannel"),
                    JsonText(item, "location"), JsonText(item, "Location"),
                    JsonText(item, "image"));
                // The chrono index likewise takes the first non-blank of its spellings; it is kept
                // as text and is not used for filtering here.
                var chronoIndex = FirstNonEmpty(
                    JsonText(item, "indexChronometre"), JsonText(item, "IndexChronometre"),
                    JsonText(item, "Index Chronometre"), JsonText(item, "Index chronometre"), JsonText(item, "Index chronometre."), JsonText(item, "Index chronometre 1"),
                    JsonText(item, "indexChrono"), JsonText(item, "IndexChrono"),
                    JsonText(item, "Index chrono"), JsonText(item, "Index Chrono"), JsonText(item, "Index chrono."),
                    JsonText(item, "Idx chrono"), JsonText(item, "ID Chrono"),
                    JsonText(item, "chronoIndex"), JsonText(item, "ChronoIndex"),
                    JsonText(item, "Chrono Index"), JsonText(item, "chronometerIndex"),
                    JsonText(item, "ChronometerIndex"), JsonText(item, "Chronometre"),
                    JsonText(item, "Chronomètre"), JsonText(item, "Chrono"));
                var number = FirstNonEmpty(JsonText(item, "number"), JsonText(item, "Number"),
                    JsonText(item, "numero"), JsonText(item, "Numero"), JsonText(item, "Num"), JsonText(item, "Bib"));
                var lap = FirstNonEmpty(JsonText(item, "lapTime"), JsonText(item, "LapTime"),
                    JsonText(item, "lastLap"), JsonText(item, "LastLap"), JsonText(item, "timeLap"),
                    JsonText(item, "TimeLap"), JsonText(item, "runTime"), JsonText(item, "RunTime"));
                var name = FirstNonEmpty(JsonText(item, "fullName"), JsonText(item, "FullName"),
                    JsonText(item, "name"), JsonText(item, "Name"));
                // The time comes from the first name that parses as a date in range.
                var at = JsonDate(item, "at") ?? JsonDate(item, "At") ?? JsonDate(item, "passingAt") ?? JsonDate(item, "PassingAt") ?? JsonDate(item, "createdAt") ?? JsonDate(item, "CreatedAt") ?? JsonDate(item, "timestamp") ?? JsonDate(item, "Timestamp");
                var position = JsonInt(item, "position");
                if (position <= 0)
                {
                    position = JsonInt(item, "Position");
                }
                var gap = FirstNonEmpty(JsonText(item, "gap"), JsonText(item, "Gap"), JsonText(item, "gapFirst"), JsonText(item, "GapFirst"), JsonText(item, "gapPrevious"), JsonText(item, "GapPrevious"));
                // Entries without both identity and time are dropped: they need a number or a
                // name, and a time.
                if ((number.Length == 0 && name.Length == 0) || at == null)
                {
                    continue;
                }
                // Kept when the point is empty, reads as a start or finish value, or matches a
                // configured start or finish channel.
                if (pointText.Length > 0 && !IsTimingPassingValue(pointText) && !MatchesServerConfiguredPassingChannel(pointText, state))
                {
                    continue;
                }
                // Missing name, position and gap are filled from the matching result row, as in
                // the socket path.
                var result = state.Results.FirstOrDefault(row => NormalizeRaceNumber(row.Number) == NormalizeRaceNumber(number));
                if (result != null)
                {
                    if (name.Length == 0)
                    {
                        name = result.Name;
                    }
                    if (position <= 0)
                    {
                        position = result.Position;
                    }
                    if (gap.Length == 0)
                    {
                        gap = result.Gap.Length > 0 ? result.Gap : result.GapPrevious;
                    }
                }
                var lapNumber = FirstNonNullInt(
                    JsonIntNullable(item, "lap"),
                    JsonIntNullable(item, "Lap"),
                    JsonIntNullable(item, "laps"),
                    JsonIntNullable(item, "Laps"),
                    JsonIntNullable(item, "tour"),
                    JsonIntNullable(item, "Tour"));
                // An explicit signature or id is preferred; otherwise the raw JSON text of the
                // item serves, so identical items collapse into one below.
                var signature = FirstNonEmpty(JsonText(item, "signature"), JsonText(item, "Signature"), JsonText(item, "id"), JsonText(item, "Id"), item.GetRawText());
                candidates.Add(new PassingRow(number, name, lap, at.Value, position, gap, pointText, false, lapNumber, chronoIndex, signature));
            }
            // Synthesized rows are used only when the array yields no usable entries; the two
            // kinds are never mixed.
            var timedRows = candidates.Count > 0
                ? candidates
                : serverTimingPassings;
            // Deduplicates on normalized number, signature, time ticks, lap time, point, chrono
            // index and lap number, keeping the first of each group, then orders newest first and
            // keeps at most 500.
            state.Passings = timedRows
                .GroupBy(passing => $"{NormalizeRaceNumber(passing.Number)}|{passing.Signature}|{passing.At.Ticks}|{passing.LapTime}|{passing.Point}|{passing.ChronoIndex}|{passing.LapNumber}", StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(passing => passing.At)
                .Take(MaxPassingsForOnTrack)
                .ToList();
        }
        else if (serverTimingPassings.Count > 0)
        {
            // Without a passings array the synthesized rows are used directly, newest first and
            // capped at 500, with no deduplication.
            state.Passings = serverTimingPassings
                .OrderByDescending(passing => passing.At)
                .Take(MaxPassingsForOnTrack)
                .ToList();
        }

        return state;
    }

    /// <summary>
    /// The handler is copied to a local once, so an unsubscribe between the null check and the call
    /// does not matter; Post queues the call and returns at once.
    /// </summary>
    private void PublishConnection(string text)
    {
        var handler = ConnectionChanged;
        if (handler == null)
        {
            return;
        }
        if (_syncContext != null)
        {
            _syncContext.Post(_ => handler(text), null);
        }
        else
        {
            handler(text);
        }
    }

    /// <summary>
    /// The clone is made under the lock even when nobody is subscribed, so it is never taken while
    /// another thread is changing the state.
    /// </summary>
    private void PublishState()
    {
        RaceState snapshot;
        lock (_stateLock)
        {
            snapshot = _state.Clone();
        }
        var handler = StateChanged;
        if (handler == null)
        {
            return;
        }
        if (_syncContext != null)
        {
            _syncContext.Post(_ => handler(snapshot), null);
        }
        else
        {
            handler(snapshot);
        }
    }

    /// <summary>
    /// Splits on semicolons and trims each field; empty fields stay, so positions hold: "a; ;c"
    /// gives "a", "" and "c".
    /// </summary>
    private static List<string> Split(string line)
    {
        return line.Split(';').Select(value => value.Trim()).ToList();
    }

    /// <summary>
    /// An index out of range gives empty text instead of throwing, so short rows read as missing
    /// values.
    /// </summary>
    private static string Get(List<string> values, int index)
    {
        if (index < 0 || index >= values.Count)
        {
            return "";
        }
        return values[index].Trim();
    }

    /// <summary>
    /// Returns 0 when parsing fails, so a missing position looks the same as position 0 and sorts
    /// last.
    /// </summary>
    private static int ParseInt(string value)
    {
        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static int? ParseIntNullable(string value)
    {
        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// The first value that has a value, or null when none do.
    /// </summary>
    private static int? FirstNonNullInt(params int?[] values)
    {
        return values.FirstOrDefault(value => value.HasValue);
    }

    /// <summary>
    /// Negative lap counts and unparsable text both become null.
    /// </summary>
    private static int? ParseLaps(string value)
    {
        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0 ? parsed : null;
    }

    /// <summary>
    /// Empty text and "-" give null. Colon times go through ParseColonTimeMs, and a plain number
    /// below 1000 counts as seconds while a larger one counts as milliseconds: "1:30" and "90" both
    /// give 90000, and "90000" stays 90000.
    /// </summary>
    private static long? ParseDurationMs(string value)
    {
        value = value.Trim();
        if (value.Length == 0 || value == "-")
        {
            return null;
        }

        if (value.Contains(':'))
        {
            var colonMs = ParseColonTimeMs(value);
            if (colonMs <= 0)
            {
                return null;
            }
            return colonMs;
        }

        if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return null;
        }

        if (seconds <= 0)
        {
            return null;
        }

        // The comma is turned into a point before parsing, so "95,5" gives 95500.
        return (long)Math.Round(seconds < 1000 ? seconds * 1000 : seconds);
    }

    /// <summary>
    /// Scans header columns in their own order and returns the value of the first one whose
    /// normalized name matches any alias, so column order, not alias order, decides ties. "Tps.
    /// Tour" normalizes to TPSTOUR and matches the alias "TpsTour".
    /// </summary>
    private static string GetByAlias(List<string> headers, List<string> values, params string[] aliases)
    {
        var normalized = aliases.Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            if (normalized.Contains(Normalize(headers[i])))
            {
                return Get(values, i);
            }
        }

        return "";
    }

    /// <summary>
    /// Strings come back trimmed, numbers as their raw JSON text, booleans as "true" or "false",
    /// and anything else, including null or a missing property, as empty.
    /// </summary>
    private static string JsonText(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return "";
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? "",
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => ""
        };
    }

    /// <summary>
    /// Accepts an array of strings or one string with several values; the fallback values are used
    /// when the property is missing or yields nothing.
    /// </summary>
    private static List<string> JsonStringList(JsonElement element, string propertyName, params string[] fallback)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return fallback.Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()).ToList();
        }

        var values = new List<string>();
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    continue;
                }
                var text = item.GetString()?.Trim() ?? "";
                if (text.Length > 0)
                {
                    values.Add(text);
                }
            }
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            // One string is split on line breaks, commas and semicolons: "B1, C2;STA" gives B1, C2
            // and STA.
            values.AddRange((value.GetString() ?? "")
                .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()));
        }

        // Duplicates are removed case-insensitively, keeping the first spelling.
        values = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (values.Count == 0)
        {
            return fallback.Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text.Trim()).ToList();
        }
        return values;
    }

    /// <summary>
    /// Goes through JsonText, so a numeric string such as "12" also parses, while a number with a
    /// fraction like 12.5 gives 0.
    /// </summary>
    private static int JsonInt(JsonElement element, string propertyName)
    {
        return int.TryParse(JsonText(element, propertyName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static int? JsonIntNullable(JsonElement element, string propertyName)
    {
        return int.TryParse(JsonText(element, propertyName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    private static long? JsonLong(JsonElement element, string propertyName)
    {
        return long.TryParse(JsonText(element, propertyName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// The fallback is returned when the property is missing or its text does not parse.
    /// </summary>
    private static double JsonDouble(JsonElement element, string propertyName, double fallback = 0.0)
    {
        return double.TryParse(JsonText(element, propertyName), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Text without an offset is taken as UTC and the result is returned in local time. Years
    /// before 2020 or after 2100 give null, so a minimum date such as 0001-01-01 counts as missing.
    /// </summary>
    private static DateTime? JsonDate(JsonElement element, string propertyName)
    {
        var value = JsonText(element, propertyName);
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            if (parsed.UtcDateTime.Year < 2020 || parsed.UtcDateTime.Year > 2100)
            {
                return null;
            }
            return parsed.LocalDateTime;
        }

        return null;
    }

    /// <summary>
    /// Skips null and whitespace-only values and returns the first real one trimmed, or empty when
    /// there is none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    }

    private static bool HasHeaderAlias(List<string> headers, params string[] aliases)
    {
        var normalizedAliases = aliases.Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return headers.Any(header => normalizedAliases.Contains(Normalize(header)));
    }

    private static bool HasPassingDescriptorHeader(List<string> headers)
    {
        // Wider than the first group in PassingDescriptor: channel and image columns also count as
        // descriptor columns here.
        string[] aliases =
        [
            "Passage", "Passing", "Point", "PointPassage", "PassingPoint", "TypePassage", "PassingType", "PassingKind",
            "CodePassage", "Boucle", "Loop", "LoopName", "Antenne", "Station", "Location", "Lieu", "TimingPoint",
            "PointChrono", "Detection", "Detecteur",
            "Canal", "Channel", "Track", "Piste", "TimingChannel",
            "Inter", "Secteur", "Sector",
            "Image", "Icon", "Icone", "Picture", "Picto", "Pictogramme", "Flag", "Drapeau"
        ];
        var normalizedAliases = aliases.Select(Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return headers.Any(header => normalizedAliases.Contains(Normalize(header)));
    }

    /// <summary>
    /// Picks the point of a passing row in four steps: a point-type column whose value reads as
    /// start or finish; else any field of the row that reads so; else a channel column's value;
    /// else an image column's value, which may be empty.
    /// </summary>
    private static string PassingDescriptor(List<string> headers, List<string> values)
    {
        var descriptor = GetByAlias(headers, values,
            "Passage", "Passing", "Point", "PointPassage", "PassingPoint", "TypePassage", "PassingType", "PassingKind",
            "CodePassage", "Boucle", "Loop", "LoopName", "Antenne", "Station", "Location", "Lieu", "TimingPoint",
            "PointChrono", "Detection", "Detecteur", "Inter", "Secteur", "Sector");
        if (IsExplicitPassingDescriptor(descriptor))
        {
            return descriptor;
        }

        // Scans every field, number and name included, so any field such as "C1" can serve as the
        // descriptor.
        var explicitValue = FirstExplicitPassingDescriptor(values);
        if (explicitValue.Length > 0)
        {
            return explicitValue;
        }

        descriptor = GetByAlias(headers, values,
            "Canal", "Channel", "Track", "Piste", "TimingChannel");
        if (descriptor.Length > 0)
        {
            return descriptor;
        }

        return GetByAlias(headers, values,
            "Image", "Icon", "Icone", "Picture", "Picto", "Pictogramme", "Flag", "Drapeau");
    }

    private static string FirstExplicitPassingDescriptor(IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            if (IsExplicitPassingDescriptor(value))
            {
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Empty text and "1" are excluded, although IsFinishPassingValue accepts "1", so a bare 1 in
    /// some column does not count as an explicit point.
    /// </summary>
    private static bool IsExplicitPassingDescriptor(string value)
    {
        var normalized = Normalize(value);
        if (normalized.Length == 0 || normalized == "1")
        {
            return false;
        }
        return IsStartPassingValue(value) || IsFinishPassingValue(value);
    }

    /// <summary>
    /// An empty descriptor gives false, so ParsePassings skips such rows when the header has a
    /// descriptor column.
    /// </summary>
    private static bool IsStartFinishPassing(List<string> headers, List<string> values)
    {
        var descriptor = PassingDescriptor(headers, values);
        if (descriptor.Length == 0)
        {
            return false;
        }
        return IsTimingPassingValue(descriptor);
    }

    private static bool IsTimingPassingValue(string value)
    {
        return IsStartPassingValue(value) || IsFinishPassingValue(value);
    }

    /// <summary>
    /// Matches against the start channels or the finish channels; an empty list stands for "STA".
    /// </summary>
    private static bool MatchesServerConfiguredPassingChannel(string value, RaceState state)
    {
        return MatchesServerConfiguredPassingChannel(value, state.OnTrackStartChannels, "STA")
            || MatchesServerConfiguredPassingChannel(value, state.OnTrackFinishChannels, "STA");
    }

    /// <summary>
    /// Compares normalized channel names for equality, and allows a contained match only for
    /// configured names longer than three characters: configured "FINISH" matches "FINISHLINE",
    /// while "STA" does not match "STATION".
    /// </summary>
    private static bool MatchesServerConfiguredPassingChannel(string value, IReadOnlyList<string> channels, string fallback)
    {
        var normalized = NormalizeTimingChannel(value);
        if (normalized.Length == 0)
        {
            return false;
        }

        var expected = channels.Count <= 0 ? new[] { fallback } : channels;
        foreach (var configured in expected)
        {
            var normalizedConfigured = NormalizeTimingChannel(configured);
            if (normalizedConfigured.Length == 0)
            {
                continue;
            }
            if (normalized == normalizedConfigured)
            {
                return true;
            }
            if (normalizedConfigured.Length > 3 && normalized.Contains(normalizedConfigured, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works on normalized text, so "Départ" becomes DEPART. Channel codes B1 to C8, the listed
    /// words and anything containing BOX or DEPART count as start.
    /// </summary>
    internal static bool IsStartPassingValue(string value)
    {
        var normalized = Normalize(value);
        return IsEliteTimingChannel(normalized)
            || normalized is "BOX" or "MAN" or "DEPARTURE" or "LANCEMENT" or "STARTLINE" or "START" or "DEPART" or "LIGNEDEDEPART"
            || normalized.Contains("BOX", StringComparison.Ordinal)
            || normalized.Contains("DEPART", StringComparison.Ordinal);
    }

    /// <summary>
    /// START, MAN and the channel codes are accepted by both this and the start check, so such
    /// values count as start and finish at once.
    /// </summary>
    internal static bool IsFinishPassingValue(string value)
    {
        var normalized = Normalize(value);
        return IsEliteTimingChannel(normalized)
            || normalized is "MAN" or "STA" or "LIGNE" or "START" or "DAMIER" or "FINISH" or "CHECKEREDFLAG" or "LIGNEDARRIVEE" or "1"
            || normalized.Contains("ARRIV", StringComparison.Ordinal)
            || normalized.Contains("FINISH", StringComparison.Ordinal)
            || normalized.Contains("DAMIER", StringComparison.Ordinal)
            || normalized.Contains("CHECKER", StringComparison.Ordinal)
            || normalized is "STARTFINISH" or "FINISHLINE" or "ARRIVEE" or "LINE" or "CHECKERED";
    }

    private static bool IsEliteTimingChannel(string normalized)
    {
        // B or C, an optional zero, then one digit from 1 to 8: "B1" and "C08" match, while "B9"
        // and "B10" do not.
        return Regex.IsMatch(normalized, @"^[BC]0?[1-8]$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Drops the optional zero of a channel code so that "c03" and "C3" compare equal; other values
    /// come back just normalized.
    /// </summary>
    private static string NormalizeTimingChannel(string value)
    {
        var normalized = Normalize(value);
        var match = Regex.Match(normalized, @"^([BC])0?([1-8])$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return normalized;
        }
        return match.Groups[1].Value.ToUpperInvariant() + match.Groups[2].Value;
    }

    /// <summary>
    /// Keeps only the digits and strips leading zeros: "#007" gives "7" and "000" gives "0". With
    /// no digits the value is upper-cased with whitespace removed, so "ab 1x" style text without
    /// digits still compares consistently.
    /// </summary>
    private static string NormalizeRaceNumber(string value)
    {
        var numeric = Regex.Replace(value.Trim(), @"\D+", "");
        if (numeric.Length > 0)
        {
            var trimmed = numeric.TrimStart('0');
            return trimmed.Length > 0 ? trimmed : "0";
        }
        return Regex.Replace(value.Trim().ToUpperInvariant(), @"\s+", "");
    }

    /// <summary>
    /// Decomposes accented letters, drops the combining marks and everything that is not a letter
    /// or digit, and upper-cases the rest: "Écart 1er" gives ECART1ER and "Pos." gives POS.
    /// </summary>
    private static string Normalize(string value)
    {
        var formD = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var ch in formD)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            if (!char.IsLetterOrDigit(ch))
            {
                continue;
            }
            builder.Append(char.ToUpperInvariant(ch));
        }
        return builder.ToString();
    }

    private static string FormatLap(string value)
    {
        value = value.Trim();
        // Empty text, "-" and the literal 2000000000 count as no time and give empty text.
        if (value.Length == 0 || value == "-" || value == "2000000000")
        {
            return "";
        }
        if (value.Contains(':'))
        {
            var colonMs = ParseColonTimeMs(value);
            if (colonMs <= 0 || colonMs >= 1000000000)
            {
                return "";
            }
            // A valid colon time is returned exactly as written, not reformatted; an invalid or
            // out-of-range one gives empty text.
            return value;
        }
        if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            // Text that is neither a colon time nor a number is passed through unchanged.
            return value;
        }
        if (seconds <= 0 || seconds >= 1000000000)
        {
            return "";
        }

        // Values below 1000 are seconds and larger ones milliseconds: "83.456" gives 83456 ms and
        // "3723000" gives one hour, two minutes and three seconds.
        var time = TimeSpan.FromMilliseconds(seconds < 1000 ? (long)Math.Round(seconds * 1000) : (long)seconds);
        if (time.TotalHours >= 1)
        {
            // Times of an hour or more are shown as h:mm:ss without milliseconds, so 3723000 gives
            // "1:02:03".
            return FormatHourTime(time);
        }
        // Shorter times show minutes, seconds and milliseconds: 83456 ms gives "1:23.456".
        return $"{(int)time.TotalMinutes}:{time.Seconds:00}.{time.Milliseconds:000}";
    }

    private static string FormatHourTime(TimeSpan time)
    {
        return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// Accepts m:s or h:m:s, with a comma or a point before the fraction, and returns 0 for any
    /// other shape or an unparsable part. "1:23,456" gives 83456 and "1:02:03.5" gives 3723500.
    /// </summary>
    private static long ParseColonTimeMs(string value)
    {
        var parts = value.Trim().Replace(',', '.').Split(':');
        if (parts.Length is not (2 or 3))
        {
            return 0;
        }
        if (!double.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            return 0;
        }
        if (!int.TryParse(parts[^2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes))
        {
            return 0;
        }
        var hours = 0;
        if (parts.Length == 3 && !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out hours))
        {
            return 0;
        }
        var total = (hours * 3600.0) + (minutes * 60.0) + seconds;
        return (long)Math.Round(total * 1000.0);
    }
}

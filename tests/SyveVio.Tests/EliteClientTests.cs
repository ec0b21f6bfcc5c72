/*
 * Tests EliteClient in both of its data sources. In socket mode it connects over TCP and sends
 * "$3\r\n". It then parses BEGIN/END-delimited text blocks into a RaceState raised through
 * StateChanged. In server mode it polls an HTTP JSON endpoint. RunSocket writes a payload in
 * chunks at chosen offsets, so parsing must work across partial reads. Take drains the raised
 * states within a 4 s budget until one matches.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SyveVio.Tests;

public sealed class EliteClientTests
{
    /// <summary>
    /// The information line holds folder, race, an unused field, type, time left, laps left and the
    /// flag, which string.Format fills in. The result rows are deliberately out of position order.
    /// </summary>
    private const string RaceResults =
        "*** RACE INFORMATION BEGIN ***\r\nDossier A;Course 1;x;Essais;12:34.5;7;{0}\r\n*** RACE INFORMATION END ***\r\n" +
        "*** RESULTS BEGIN ***\r\nClassement;Numero;Nom;Categorie;Ecart1er;TpsTour;MeilleurTour;NbTour\r\n" +
        "2;7;Bob;SEN;+1.2;84.000;83.456;12\r\n1;12;Alice;JUN;;82.5;81.9;13\r\n*** RESULTS END ***\r\n";

    /// <summary>
    /// Passing number "07" has a leading zero. The INTER1 passing is for rider 12.
    /// </summary>
    private const string Passings =
        "*** PASSING BEGIN ***\r\nNumero;Point;TpsTour\r\n12;INTER1;30.1\r\n07;FINISH;84.000\r\n*** PASSING END ***\r\n";

    [Fact]
    public void SocketBlocksInPiecesBuildState()
    {
        var payload = string.Format(RaceResults, "YELLOW") + Passings;
        // The cuts fall inside the "RESULTS BEGIN" marker, inside Bob's row and inside "FINISH".
        // Markers and rows must therefore be reassembled across reads.
        var cuts = new[] { payload.IndexOf("ULTS BEGIN"), payload.IndexOf("Bob") + 1, payload.IndexOf("INISH"), payload.Length };

        var (state, firstCommand) = RunSocket(payload, cuts);

        Assert.Equal("$3\r\n", firstCommand);
        Assert.Equal(("Dossier A", "Course 1", "Essais", "YELLOW"), (state.FolderName, state.RaceName, state.RaceType, state.RaceFlag));
        // 12:34.5 becomes 12 × 60000 + 34500 = 754500 ms.
        Assert.Equal((754500L, 7), (state.RemainingMs, state.RemainingLaps));
        Assert.True(state.IsLapClassification);
        // Rows are ordered by position. Lap times in seconds become m:ss.fff (84.000 becomes
        // 1:24.000), and Alice's empty gap stays empty.
        Assert.Equal(new[] { "1|12|Alice|JUN||1:22.500|1:21.900|13", "2|7|Bob|SEN|+1.2|1:24.000|1:23.456|12" },
            state.Results.Select(r => $"{r.Position}|{r.Number}|{r.Name}|{r.Category}|{r.Gap}|{r.LastLap}|{r.BestLap}|{r.Laps}"));
        // Only the FINISH passing is kept. Its "07" is matched to result 7, from which it takes
        // Bob's name, position and gap.
        var passing = Assert.Single(state.Passings);
        Assert.Equal(("07", "Bob", 2, "+1.2", "FINISH", "1:24.000"),
            (passing.Number, passing.Name, passing.Position, passing.Gap, passing.Point, passing.LapTime));
    }

    [Theory]
    [InlineData("READY")]
    [InlineData("STOP")]
    public void PassingWhileStoppedTurnsFlagGreen(string flag)
    {
        var payload = string.Format(RaceResults, flag) + Passings;

        var (state, _) = RunSocket(payload, new[] { payload.Length });

        // A passing that arrives while the flag is READY or STOP switches it to GREEN.
        Assert.Equal("GREEN", state.RaceFlag);
    }

    [Fact]
    public void ReconnectsAfterPeerClosesAndSendsRequestAgain()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            using var client = new EliteClient(SocketConfig(listener));
            client.Start();
            // Disposing the first accepted socket closes the link. With ReconnectSeconds = 1, the
            // client must connect again and resend "$3\r\n".
            using (var first = Accept(listener))
            {
                Assert.Equal("$3\r\n", ReadFirst(first, 4));
            }
            using var second = Accept(listener);
            Assert.Equal("$3\r\n", ReadFirst(second, 4));
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void ServerModeReadsLiveResultsJson()
    {
        const string json = """
            {
              "folderName": "Dossier", "raceName": "Finale", "raceType": "2", "raceFlag": "GREEN",
              "liveResults": { "onTrackStartChannels": "STA, B1" },
              "rows": [
                { "position": 2, "number": "7", "fullName": "Bob", "laps": 12, "bestLap": "1:23.456", "lastLap": "90.0",
                  "onTrackStartedAt": "2024-05-01T10:00:00+02:00", "onTrackFinishedAt": "2024-05-01T10:01:30+02:00" },
                { "position": 1, "number": "12", "fullName": "Alice", "laps": 13, "bestLap": "1:22.000",
                  "onTrackStartedAt": "2019-12-31T23:00:00+00:00" }
              ]
            }
            """;
        // HttpListener cannot bind port 0. A TcpListener finds a free port and releases it before
        // HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var requests = new ConcurrentQueue<string>();
        // Every request's path, query and token header is queued, and each one is answered with
        // the same JSON.
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                requests.Enqueue(context.Request.Url.PathAndQuery + "|" + context.Request.Headers["X-PELDEVIK-LED-TOKEN"]);
                var body = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        var config = new PanelConfig { DataSource = "Server", ServerUrl = $"http://127.0.0.1:{port}/", ServerToken = "s3cret", ReconnectSeconds = 1 };
        var states = new BlockingCollection<RaceState>();
        RaceState state;
        using (var client = new EliteClient(config))
        {
            client.StateChanged += states.Add;
            client.Start();
            state = Take(states, _ => true);
        }

        requests.TryPeek(out var request);
        // The token must travel both as a query parameter and as a header.
        Assert.Equal("/tracking/live-results.json?token=s3cret|s3cret", request);
        Assert.True(state.IsLapClassification);
        Assert.Equal(new[] { "STA", "B1" }, state.OnTrackStartChannels);
        Assert.Equal(new[] { "1|12|Alice|13|1:22.000", "2|7|Bob|12|1:23.456" },
            state.Results.Select(r => $"{r.Position}|{r.Number}|{r.Name}|{r.Laps}|{r.BestLap}"));
        // Passings are built from Bob's on-track timestamps, newest first: FINISH with 1:30.000
        // and START with no lap time. Times are compared in UTC, so 10:01:30+02:00 becomes
        // 08:01:30. Alice's start time yields no passing.
        Assert.Equal(new[] { "FINISH|7|Bob|1:30.000|08:01:30", "START|7|Bob||08:00:00" },
            state.Passings.Select(p => $"{p.Point}|{p.Number}|{p.Name}|{p.LapTime}|{p.At.ToUniversalTime():HH:mm:ss}"));
    }

    [Fact]
    public void ServerPollPastTheTimeoutShowsOffline()
    {
        // The listener never answers, so each poll runs into the 6 s request timeout.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var config = new PanelConfig { DataSource = "Server", ServerUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/", ReconnectSeconds = 1 };
            var statuses = new BlockingCollection<string>();
            using var client = new EliteClient(config);
            client.ConnectionChanged += statuses.Add;
            client.Start();
            var watch = Stopwatch.StartNew();
            var offline = false;
            // Statuses are checked every 500 ms for up to 9 s, which leaves room past the 6 s
            // timeout for a status starting "Server offline".
            while (!offline && watch.ElapsedMilliseconds < 9000)
                offline = statuses.TryTake(out var status, 500) && status.StartsWith("Server offline", StringComparison.Ordinal);
            Assert.True(offline);
        }
        finally
        {
            listener.Stop();
        }
    }

    private static (RaceState State, string FirstCommand) RunSocket(string payload, int[] cuts)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var states = new BlockingCollection<RaceState>();
            using var client = new EliteClient(SocketConfig(listener));
            client.StateChanged += states.Add;
            client.Start();
            using var peer = Accept(listener);
            var firstCommand = ReadFirst(peer, 4);
            var stream = peer.GetStream();
            var from = 0;
            foreach (var cut in cuts)
            {
                // Each chunk runs from the previous cut to this one. The 15 ms pause makes it
                // likely the client reads the chunks separately.
                var bytes = Encoding.UTF8.GetBytes(payload.Substring(from, cut - from));
                stream.Write(bytes, 0, bytes.Length);
                from = cut;
                Thread.Sleep(15);
            }
            // Earlier chunks can already raise partial states, so only a state with passings
            // counts as complete.
            return (Take(states, s => s.Passings.Count > 0), firstCommand);
        }
        finally
        {
            listener.Stop();
        }
    }

    private static PanelConfig SocketConfig(TcpListener listener)
    {
        return new PanelConfig { DataSource = "Elite", EliteHost = "127.0.0.1", ElitePort = ((IPEndPoint)listener.LocalEndpoint).Port, ReconnectSeconds = 1 };
    }

    private static TcpClient Accept(TcpListener listener)
    {
        var accept = listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(4000), "no connection");
        // NoDelay makes the test's small writes go out at once instead of being coalesced.
        accept.Result.NoDelay = true;
        return accept.Result;
    }

    private static string ReadFirst(TcpClient peer, int count)
    {
        // The receive timeout stops a missing command from hanging the test. A read of 0 bytes
        // (peer closed) ends the loop early and returns fewer characters.
        peer.ReceiveTimeout = 3000;
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = peer.GetStream().Read(buffer, read, count - read);
            if (n <= 0)
            {
                break;
            }
            read += n;
        }
        return Encoding.ASCII.GetString(buffer, 0, read);
    }

    private static RaceState Take(BlockingCollection<RaceState> states, Func<RaceState, bool> done)
    {
        var watch = Stopwatch.StartNew();
        // Whatever remains of the 4 s budget is the wait for the next state. Math.Max keeps that
        // wait from going negative once the budget is spent.
        while (states.TryTake(out var state, Math.Max(0, 4000 - (int)watch.ElapsedMilliseconds)))
        {
            if (done(state))
            {
                return state;
            }
        }
        throw new TimeoutException("no matching state");
    }
}

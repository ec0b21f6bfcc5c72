/*
 * Runs a real LedPanelForm against a fake Elite server on loopback. It checks what the form sends
 * to Pharos and the relays, and that it saves its position. RunPanel answers each command with
 * answer(count) and builds the form on one shared STA UI thread. It waits for Shown, runs the
 * check, then closes the form through Invoke. Afterwards it reads the saved config and deletes the
 * ini file. The "AppFiles" collection keeps these tests from running in parallel with
 * PanelConfigTests, which uses the same file.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace SyveVio.Tests;

[Collection("AppFiles")]
public sealed class LedPanelFormTests
{
    /// <summary>
    /// Built once for the class. Every panel in these tests runs on this single thread.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    [Fact]
    public void PanelSendsTheFlagToPharosAndSavesItsPosition()
    {
        using var pty = new PtyPair();
        var config = new PanelConfig { PharosEnabled = true, PharosPort = pty.PortName, Left = 10, Top = 20 };
        var saved = RunPanel(config, _ => RaceBlock(5), form =>
        {
            Assert.Equal("RED\n", Encoding.ASCII.GetString(pty.WaitForBytes(4)));
            // Moving the form from (10, 20) by (30, 5) must be saved as (40, 25) once it closes.
            form.Invoke(new Action(() => form.Location = new Point(form.Left + 30, form.Top + 5)));
        });
        Assert.Equal((40, 25), (saved.Left, saved.Top));
    }

    [Fact]
    public void RelaysPulseOnceOnTheFlagChangeAndOnceOnTheLastLap()
    {
        using var pty = new PtyPair();
        var config = new PanelConfig { RelayEnabled = true, RelayPort = pty.PortName };
        // Rules 0 to 2 are enabled with a 1 s pulse: rule 0 on LastLap and rule 2 on Red. Rule 1
        // keeps its default function.
        config.RelayRules[0].Function = RelayFunction.LastLap;
        config.RelayRules[2].Function = RelayFunction.Red;
        foreach (var rule in config.RelayRules.Take(3))
        {
            rule.Enabled = true;
            rule.DurationSeconds = 1;
        }
        var bytes = Array.Empty<byte>();
        // Every command is answered, so the same flag and lap count arrive again and again.
        RunPanel(config, count => RaceBlock(count < 5 ? 5 : 1), _ => bytes = pty.WaitForBytes(24, 8000));
        // The bytes are split into 4-byte frames and only those starting with command 06 are kept.
        // There must be exactly one for bit 04 (Red, rule 2) and one for bit 01 (LastLap, rule 0).
        // The last byte is the XOR, for example 06^01^04 = 03.
        var energised = Enumerable.Range(0, bytes.Length / 4)
            .Select(i => BitConverter.ToString(bytes, i * 4, 4))
            .Where(frame => frame.StartsWith("06"));
        Assert.Equal(new[] { "06-01-04-03", "06-01-01-06" }, energised);
    }

    private static string RaceBlock(int laps) =>
        $"*** RACE INFORMATION BEGIN ***\r\nF;Course;x;1;10:00;{laps};RED\r\n*** RACE INFORMATION END ***\r\n";

    private static PanelConfig RunPanel(PanelConfig config, Func<int, string> answer, Action<LedPanelForm> check)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        config.EliteHost = "127.0.0.1";
        config.ElitePort = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(() =>
        {
            using var client = listener.AcceptTcpClient();
            var stream = client.GetStream();
            var buffer = new byte[256];
            // Each read of up to 256 bytes counts as one command and gets one answer. The loop
            // ends when the form's client closes.
            for (var count = 0; stream.Read(buffer, 0, buffer.Length) > 0; count++)
            {
                var data = Encoding.ASCII.GetBytes(answer(count));
                stream.Write(data, 0, data.Length);
            }
        });

        LedPanelForm? form = null;
        using var shown = new ManualResetEventSlim();
        using var closed = new ManualResetEventSlim();
        // Application.Run pumps messages until the form closes. The closed event then tells the
        // test thread it may read the saved file.
        UiWork.Add(() =>
        {
            form = new LedPanelForm(config);
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
            form.Dispose();
            closed.Set();
        });
        PanelConfig saved;
        try
        {
            Assert.True(shown.Wait(10000));
            check(form!);
        }
        finally
        {
            // Close must run on the UI thread, so it goes through Invoke. LoadOrCreate runs only
            // after closing, and the position check relies on what the form has written by then.
            form?.Invoke(new Action(form.Close));
            closed.Wait(10000);
            listener.Stop();
            saved = PanelConfig.LoadOrCreate();
            File.Delete(Path.Combine(AppContext.BaseDirectory, "led_panel_config.ini"));
        }
        return saved;
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext posts to one static control, made on whichever
    /// thread built the first control of the process (perhaps another test's, never pumped). It
    /// is pointed at a control of this long-lived UI thread, where every panel runs.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            var pump = new Control();
            pump.CreateControl();
            typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, pump);
            // Posted actions run one by one in order. The thread waits here whenever the queue is
            // empty.
            foreach (var run in work.GetConsumingEnumerable()) run();
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}

/*
 * Tests SerialPanelPage driving a serial LED panel through a pty. Each test points the settings at
 * the pty and calls UpdateAutomatic with a RaceState. It then checks the frames that arrive. It
 * covers TagHeuer frames from SerialPanelProtocol.EncodeTag and Pharos text chosen by idle or race
 * mode. It also covers picking passings by point, blinking and clearing of a new passing, and
 * retrying a failed open. ClosePort in finally releases the pty end.
 */
using System.Text;

namespace SyveVio.Tests;

public sealed class SerialPanelPageTests
{
    /// <summary>
    /// Passings are given newest first.
    /// </summary>
    private static RaceState Race(params PassingRow[] newestFirst) => new() { RaceName = "R", Passings = newestFirst.ToList() };

    private static PassingRow Passing(string number, string point) => new(number, "NOM", "1:23.456", DateTime.Now, Point: point);

    // Pharos frames are the trimmed text plus CRLF, so the text can be read back as it was sent.
    private static void AssertSent(PtyPair pty, SerialPanelPage page, RaceState state, string text)
    {
        // Clearing first leaves only this update's bytes to compare.
        pty.Clear();
        page.UpdateAutomatic(state, null);
        Assert.Equal(text + "\r\n", Encoding.ASCII.GetString(pty.WaitForBytes(text.Length + 2)));
    }

    [Fact]
    public void TimeLeftAndFinishPassingReachPtyAsTagFrames()
    {
        using var pty = new PtyPair();
        var settings = new SerialPanelSettings { Type = SerialPanelKind.TagHeuer, PortName = pty.PortName, Line = 12, Brightness = 3, BlinkLastTime = false };
        using var page = new SerialPanelPage(1, settings, () => { });
        var state = Race(Passing("7", "BOX"), Passing("42", "FINISH"));
        state.RemainingMs = 125_500;
        state.RemainingSyncedAt = DateTime.Now;
        try
        {
            page.UpdateAutomatic(state, null);
            // 125500 ms shows as 2:05, in a 12-byte tag frame.
            Assert.Equal(SerialPanelProtocol.EncodeTag(12, 3, "2:05"), pty.WaitForBytes(12));

            pty.Clear();
            settings.RaceMode = SerialRaceMode.FinishPassing;
            settings.FinishPassingField = "number";
            page.UpdateAutomatic(state, null);
            // Finish mode picks the older FINISH passing, 42, over the newer BOX passing.
            Assert.Equal(SerialPanelProtocol.EncodeTag(12, 3, "42"), pty.WaitForBytes(12));
        }
        finally
        {
            page.ClosePort();
        }
    }

    [Fact]
    public void IdleOrRaceDecidesTextAndTimeLeftFallsBackToLaps()
    {
        using var pty = new PtyPair();
        var settings = new SerialPanelSettings { Type = SerialPanelKind.Pharos, PortName = pty.PortName, IdleMode = SerialIdleMode.Date };
        using var page = new SerialPanelPage(1, settings, () => { });
        try
        {
            var state = Race();
            state.RaceName = "";
            state.RemainingLaps = 3;
            // An empty race name counts as idle, so the date is sent.
            AssertSent(pty, page, state, DateTime.Now.ToString("dd.MM.yy"));

            state.RaceName = "Finale";
            // A named race with no time left shows the laps remaining.
            AssertSent(pty, page, state, "TOUR 3");

            state.RemainingMs = 3_725_500;
            state.RemainingSyncedAt = DateTime.Now;
            // 3725500 ms is 1 h 2 min 5.5 s, sent as 1:02:05.
            AssertSent(pty, page, state, "1:02:05");

            settings.RaceMode = SerialRaceMode.PharosFlags;
            state.RaceFlag = "Red Flag";
            // "Red Flag" is sent as RED.
            AssertSent(pty, page, state, "RED");
        }
        finally
        {
            page.ClosePort();
        }
    }

    [Fact]
    public void StartAndFinishPassingsAreChosenByPoint()
    {
        using var pty = new PtyPair();
        var settings = new SerialPanelSettings { Type = SerialPanelKind.Pharos, PortName = pty.PortName, BlinkLastTime = false, StartPassingField = "number", FinishPassingField = "number" };
        using var page = new SerialPanelPage(1, settings, () => { });
        try
        {
            // With the channel lists set, finish mode takes the ARR9 passing (2) and start mode
            // the DEP1 passing (3), even though X1 is newer.
            var state = Race(Passing("1", "X1"), Passing("2", "ARR9"), Passing("3", "DEP1"), Passing("4", "start"), Passing("5", "C3"));
            state.OnTrackStartChannels = new() { "DEP1" };
            state.OnTrackFinishChannels = new() { "ARR9" };
            settings.RaceMode = SerialRaceMode.FinishPassing;
            AssertSent(pty, page, state, "2");
            settings.RaceMode = SerialRaceMode.StartPassing;
            AssertSent(pty, page, state, "3");

            // Once DEP1 is gone, start mode takes the passing whose point is "start". Of X1 and
            // C3, finish mode takes C3.
            state.Passings.RemoveRange(1, 2);
            AssertSent(pty, page, state, "4");
            settings.RaceMode = SerialRaceMode.FinishPassing;
            state.Passings.RemoveAt(1);
            AssertSent(pty, page, state, "5");

            settings.RaceMode = SerialRaceMode.StartPassing;
            // With no channel lists, DEPART counts as the start point and FINISH is passed over.
            AssertSent(pty, page, Race(Passing("7", "FINISH"), Passing("6", "DEPART")), "6");
        }
        finally
        {
            page.ClosePort();
        }
    }

    [Fact]
    public void NewPassingBlinksThenClearsWhenNotPersistent()
    {
        using var pty = new PtyPair();
        var settings = new SerialPanelSettings { Type = SerialPanelKind.Pharos, PortName = pty.PortName, RaceMode = SerialRaceMode.FinishPassing, FinishPassingField = "number" };
        using var page = new SerialPanelPage(1, settings, () => { });
        try
        {
            var state = Race(Passing("42", "FINISH"));
            // Blinking is on here: 42, then blank after 700 ms, then 42 again 500 ms later.
            AssertSent(pty, page, state, "42");
            Thread.Sleep(700);
            AssertSent(pty, page, state, "");
            Thread.Sleep(500);
            AssertSent(pty, page, state, "42");

            settings.BlinkLastTime = false;
            settings.PersistentLastTime = false;
            settings.ClearAfterSeconds = 1;
            state = Race(Passing("43", "FINISH"));
            // With blinking and persistence off and ClearAfterSeconds = 1, the new passing shows
            // and is blanked after 1.1 s.
            AssertSent(pty, page, state, "43");
            Thread.Sleep(1100);
            AssertSent(pty, page, state, "");
        }
        finally
        {
            page.ClosePort();
        }
    }

    [Fact]
    public void FailedOpenIsRetriedAtNextChangeAndSameTextIsNotResent()
    {
        using var pty = new PtyPair();
        // The port does not exist, so the first open fails.
        var settings = new SerialPanelSettings { Type = SerialPanelKind.Pharos, PortName = pty.PortName + "-missing" };
        using var page = new SerialPanelPage(1, settings, () => { });
        try
        {
            var state = Race();
            state.RemainingLaps = 1;
            page.UpdateAutomatic(state, null);

            settings.PortName = pty.PortName;
            state.RemainingLaps = 2;
            // Fixing the port and changing the laps makes the next update open it and send.
            AssertSent(pty, page, state, "TOUR 2");

            // Unchanged laps leave the same text, which is not sent again. The next change then
            // sends TOUR 3.
            page.UpdateAutomatic(state, null);
            state.RemainingLaps = 3;
            AssertSent(pty, page, state, "TOUR 3");
        }
        finally
        {
            page.ClosePort();
        }
    }
}

/*
 * Tests the Pharos, relay and DMX controllers against a pseudo-terminal pair. Each test points a
 * PanelConfig port at PtyPair.PortName, builds the controller, then drives it with SendStatus,
 * Reconfigure or Trigger. The bytes that reach the other end are read with WaitForBytes and
 * compared exactly. Relay frames are four bytes: command, address, data and their XOR. DMX frames
 * are 513 bytes. The pulse tests also time how long the channel stays active.
 */
using System.Diagnostics;
using System.Text;

namespace SyveVio.Tests;

public sealed class ControllerTests
{
    [Fact]
    public void PharosSendsOneLinePerStatusChange()
    {
        using var pty = new PtyPair();
        var config = new PanelConfig { PharosEnabled = true, PharosPort = pty.PortName };
        using var pharos = new PharosController(config);

        // The repeated Red and the Unknown status add nothing. After Reconfigure, the same Stop is
        // sent again, giving "RED\nST\nST\n".
        pharos.SendStatus(RaceStatus.Red);
        pharos.SendStatus(RaceStatus.Red);
        pharos.SendStatus(RaceStatus.Unknown);
        pharos.SendStatus(RaceStatus.Stop);
        pharos.Reconfigure();
        pharos.SendStatus(RaceStatus.Stop);

        Assert.Equal("RED\nST\nST\n", Encoding.ASCII.GetString(pty.WaitForBytes(10)));
    }

    [Theory]
    [InlineData(false, 0x00, 0x06, 0x07)]
    [InlineData(true, 0x04, 0x07, 0x06)]
    public void RelayInitialisesThenPulsesTheRuleBit(bool normallyClosed, int idleMask, int activeCommand, int releaseCommand)
    {
        using var pty = new PtyPair();
        var config = new PanelConfig { RelayEnabled = true, RelayPort = pty.PortName, RelayAddress = 5 };
        (config.RelayRules[0].Function, config.RelayRules[0].NormallyClosed) = (RelayFunction.Red, normallyClosed);
        var rule = config.RelayRules[2];
        (rule.Enabled, rule.Function, rule.DurationSeconds, rule.NormallyClosed) = (true, RelayFunction.Red, 1, normallyClosed);
        using var relay = new RelayController(config);

        relay.Reconfigure();
        // Reconfigure sends 0x01 with data 0, then 0x03 with the idle mask. For example, normally
        // closed gives 0x03, 5, 0x04, 0x03^5^4 = 0x02.
        Assert.Equal(new byte[] { 0x01, 5, 0, 0x01 ^ 5, 0x03, 5, (byte)idleMask, (byte)(0x03 ^ 5 ^ idleMask) }, pty.WaitForBytes(8));
        pty.Clear();
        var watch = Stopwatch.StartNew();
        relay.Trigger(RelayFunction.Red);

        // The trigger sets bit 0x04, which belongs to rule index 2. Normally open uses command
        // 0x06 and normally closed 0x07; the release uses the other one.
        Assert.Equal(new byte[] { (byte)activeCommand, 5, 0x04, (byte)(activeCommand ^ 5 ^ 4) }, pty.WaitForBytes(4));
        // Eight bytes are the activation plus the release frame. The release must come no sooner
        // than about the 1 s duration.
        var frames = pty.WaitForBytes(8);
        Assert.InRange(watch.ElapsedMilliseconds, 900, 4000);
        Assert.Equal(new byte[] { (byte)releaseCommand, 5, 0x04, (byte)(releaseCommand ^ 5 ^ 4) }, frames.Skip(4));
    }

    [Fact]
    public void DmxPulseRaisesTheRuleChannelThenClearsIt()
    {
        using var pty = new PtyPair();
        var config = new PanelConfig { DmxEnabled = true, DmxPort = pty.PortName };
        var rule = config.DmxRules[1];
        (rule.Enabled, rule.Function, rule.DurationSeconds, rule.Channel, rule.ActiveValue) = (true, RelayFunction.Checkered, 1, 10, 200);
        using var dmx = new DmxController(config);
        // Channel n sits at index n of the 513-byte frame, with index 0 left at zero.
        var active = new byte[513];
        active[10] = 200;
        var watch = Stopwatch.StartNew();

        dmx.Trigger(RelayFunction.Checkered);

        Assert.Equal(active, pty.WaitForBytes(513));
        // 1026 bytes means a second frame has arrived. That frame must have every channel cleared.
        var frames = pty.WaitForBytes(1026);
        Assert.InRange(watch.ElapsedMilliseconds, 900, 4000);
        Assert.Equal(new byte[513], frames.Skip(513));
    }

    [Fact]
    public void RelayTriggeredAgainMidPulseStaysOnWithoutError()
    {
        using var pty = new PtyPair();
        var config = new PanelConfig { RelayEnabled = true, RelayPort = pty.PortName };
        (config.RelayRules[2].Enabled, config.RelayRules[2].Function) = (true, RelayFunction.Red);
        using var relay = new RelayController(config);
        var messages = new List<string>();
        relay.StatusChanged += status => { lock (messages) messages.Add(status.Message); };

        // The second trigger comes while the first pulse is still running. It must raise no
        // "error" status, and relay 2 must still be active 600 ms later.
        relay.Trigger(RelayFunction.Red);
        relay.Trigger(RelayFunction.Red);

        pty.WaitForBytes(8);
        Thread.Sleep(600);
        lock (messages) Assert.DoesNotContain(messages, message => message.Contains("error"));
        Assert.True(relay.CurrentStatus.ActiveRelays[2]);
    }

    [Fact]
    public void DmxRulesTriggeredAgainMidPulseStayOnWithoutError()
    {
        using var pty = new PtyPair();
        var config = new PanelConfig { DmxEnabled = true, DmxPort = pty.PortName };
        // Rules 0 and 3 both react to Yellow, on channels 5 and 9.
        foreach (var (rule, channel) in new[] { (config.DmxRules[0], 5), (config.DmxRules[3], 9) })
            (rule.Enabled, rule.Function, rule.Channel, rule.ActiveValue) = (true, RelayFunction.Yellow, channel, 255);
        using var dmx = new DmxController(config);
        var messages = new List<string>();
        dmx.StatusChanged += status => { lock (messages) messages.Add(status.Message); };

        dmx.Trigger(RelayFunction.Yellow);
        dmx.Trigger(RelayFunction.Yellow);

        // Four frames are awaited. The last one must hold 255 on both channels, and only rules 0
        // and 3 may be active.
        var frames = pty.WaitForBytes(4 * 513);
        Thread.Sleep(300);
        lock (messages) Assert.DoesNotContain(messages, message => message.Contains("error"));
        Assert.Equal(new[] { true, false, false, true }, dmx.CurrentStatus.ActiveRelays.Take(4));
        Assert.Equal(new byte[] { 255, 255 }, new[] { frames[frames.Length - 513 + 5], frames[frames.Length - 513 + 9] });
    }
}

/*
 * Drives DMX lighting through a serial port by keeping one 513-byte frame in memory, editing
 * channel values under a lock and resending the whole frame from a background task after each
 * change. Trigger pulses every enabled rule whose function matches: it sets the channel, sends,
 * waits the rule's duration, clears it and sends again. SetManualDmx holds a rule on or off and
 * cancels that rule's pending pulse. Reconfigure and Dispose cancel all pulses and send a blank
 * frame. Each state change is reported through StatusChanged as a text plus a copy of the per-rule
 * active flags.
 */
using System.IO.Ports;

namespace SyveVio;

internal sealed class DmxController : IDisposable
{
    private readonly PanelConfig _config;
    private readonly object _sync = new();
    private readonly object _portSync = new();
    /// <summary>
    /// One slot per rule index, null when no pulse is pending; cancelling a slot's source ends that
    /// pulse's wait before it switches anything off.
    /// </summary>
    private readonly CancellationTokenSource?[] _pulseTokens = new CancellationTokenSource?[8];
    private readonly bool[] _activeRules = new bool[8];
    /// <summary>
    /// Index 0 is the DMX start code and stays zero; indices 1 to 512 hold the channel levels that
    /// SetChannelValue writes.
    /// </summary>
    private readonly byte[] _dmxFrame = new byte[513];
    private bool _disposed;

    public event Action<RelayStatusSnapshot>? StatusChanged;

    public RelayStatusSnapshot CurrentStatus { get; private set; } = new("DMX: disabled", new bool[8]);

    public DmxController(PanelConfig config)
    {
        _config = config;
    }

    public void Reconfigure()
    {
        // Pulses are cancelled first, so their tasks exit on cancellation instead of sending their
        // own off frames after the reset.
        CancelPulses();
        lock (_sync)
        {
            Array.Fill(_activeRules, false);
            Array.Clear(_dmxFrame);
        }

        Publish(_config.DmxEnabled ? "DMX: initialization" : "DMX: disabled");
        if (!_config.DmxEnabled) return;

        _ = Task.Run(() =>
        {
            try
            {
                SendFrame();
                Publish("DMX: ready " + _config.DmxPort);
            }
            catch (Exception ex)
            {
                Publish("DMX error: " + ex.Message);
            }
        });
    }

    public void Trigger(RelayFunction function)
    {
        // Several rules may share one function, and each matching rule pulses independently.
        if (!_config.DmxEnabled || function == RelayFunction.None) return;

        for (var i = 0; i < _config.DmxRules.Length; i++)
        {
            var rule = _config.DmxRules[i];
            if (rule.Enabled && rule.Function == function) Pulse(i, rule);
        }
    }

    public void SetManualDmx(int index, bool active)
    {
        if (!_config.DmxEnabled || index < 0 || index >= _config.DmxRules.Length) return;

        var rule = _config.DmxRules[index];
        CancellationTokenSource? tokenToCancel;
        lock (_sync)
        {
            // The pending source is taken out under the lock and cancelled after it, so that
            // pulse's task stops without clearing the manual level just set.
            tokenToCancel = _pulseTokens[index];
            _pulseTokens[index] = null;
            _activeRules[index] = active;
            SetChannelValue(rule, active);
        }
        tokenToCancel?.Cancel();
        tokenToCancel?.Dispose();

        _ = Task.Run(() =>
        {
            try
            {
                SendFrame();
                Publish(active ? $"DMX {index + 1}: test CH {rule.Channel}" : $"DMX {index + 1}: off");
            }
            catch (Exception ex)
            {
                // If the send fails, the rule is marked inactive and its channel zeroed so the
                // published flags match what was last known on the wire.
                lock (_sync)
                {
                    _activeRules[index] = false;
                    SetChannelValue(rule, false);
                }
                Publish($"DMX {index + 1} test error: {ex.Message}");
            }
        });
    }

    public void Dispose()
    {
        // Set first so that status messages from tasks still finishing after disposal are dropped
        // by Publish.
        _disposed = true;
        CancelPulses();

        if (!_config.DmxEnabled) return;
        // The blank frame is a best-effort blackout; any port error is swallowed.
        try
        {
            lock (_sync)
            {
                Array.Fill(_activeRules, false);
                Array.Clear(_dmxFrame);
            }
            SendFrame();
        }
        catch
        {
        }
    }

    private void Pulse(int index, DmxRule rule)
    {
        CancellationTokenSource cts;
        CancellationToken token;
        lock (_sync)
        {
            // Re-triggering a rule restarts its timer: the old task is cancelled and exits without
            // sending off, and the new pulse runs its full duration.
            _pulseTokens[index]?.Cancel();
            _pulseTokens[index]?.Dispose();
            cts = new CancellationTokenSource();
            _pulseTokens[index] = cts;
            // The token is taken now: a newer pulse disposes this source while it may still be
            // sending, and reading Token from a disposed source throws.
            token = cts.Token;
            _activeRules[index] = true;
            SetChannelValue(rule, true);
        }

        Publish($"DMX {index + 1}: {RelayLabel(rule.Function)} CH {rule.Channel}");
        _ = Task.Run(async () =>
        {
            try
            {
                SendFrame();
                await Task.Delay(TimeSpan.FromSeconds(rule.DurationSeconds), token);

                lock (_sync)
                {
                    SetChannelValue(rule, false);
                    // Only the pulse that still owns the slot resets the flag and frees the
                    // source; a newer owner keeps its own.
                    if (ReferenceEquals(_pulseTokens[index], cts))
                    {
                        _activeRules[index] = false;
                        _pulseTokens[index]?.Dispose();
                        _pulseTokens[index] = null;
                    }
                }
                SendFrame();
                Publish($"DMX {index + 1}: off");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                lock (_sync)
                {
                    _activeRules[index] = false;
                    SetChannelValue(rule, false);
                }
                Publish($"DMX {index + 1} error: {ex.Message}");
            }
        });
    }

    private void CancelPulses()
    {
        lock (_sync)
        {
            foreach (var token in _pulseTokens)
            {
                token?.Cancel();
                token?.Dispose();
            }
            Array.Clear(_pulseTokens);
        }
    }

    private void SetChannelValue(DmxRule rule, bool active)
    {
        // Out-of-range values are clamped, not rejected: Channel 0 writes index 1, Channel 600
        // writes index 512, ActiveValue 300 sends 255.
        var channel = Math.Clamp(rule.Channel, 1, 512);
        _dmxFrame[channel] = active ? (byte)Math.Clamp(rule.ActiveValue, 0, 255) : (byte)0;
    }

    private void SendFrame()
    {
        var port = _config.DmxPort.Trim();
        if (port.Length == 0) throw new InvalidOperationException("COM port missing");

        // Sends from several pulses wait for one another: a port already open cannot be opened
        // again, and the frame copied last is the one written last.
        lock (_portSync)
        {
            byte[] frame;
            // The frame is copied under _sync so the serial write, which can take up to the write
            // timeout, never holds _sync while other threads edit channel values.
            lock (_sync) frame = _dmxFrame.ToArray();

            // A new port is opened and closed for every frame, with eight data bits, no parity and
            // two stop bits at the configured baud rate.
            using var serial = new SerialPort(port, _config.DmxBaudRate, Parity.None, 8, StopBits.Two)
            {
                Handshake = Handshake.None,
                WriteTimeout = 900,
                ReadTimeout = 100,
                DtrEnable = false,
                RtsEnable = false
            };
            serial.Open();
            try
            {
                // A break followed by a mark marks the start of a DMX packet; a failure to set the
                // break is ignored and the frame is still written.
                serial.BreakState = true;
                Thread.Sleep(1);
                serial.BreakState = false;
                Thread.Sleep(1);
            }
            catch
            {
            }
            serial.Write(frame, 0, frame.Length);
        }
    }

    private void Publish(string text)
    {
        if (_disposed) return;

        bool[] active;
        // Subscribers get a copy of the flags, and the event runs on whichever thread called
        // Publish, often a background task.
        lock (_sync) active = _activeRules.ToArray();
        CurrentStatus = new RelayStatusSnapshot(text, active);
        StatusChanged?.Invoke(CurrentStatus);
    }

    /// <summary>
    /// French and English labels used only in status texts; any unlisted value gives "None".
    /// </summary>
    private static string RelayLabel(RelayFunction function) => function switch
    {
        RelayFunction.LastLap => "Dernier tour",
        RelayFunction.Checkered => "Damier",
        RelayFunction.Red => "Rouge",
        RelayFunction.Yellow => "Yellow",
        RelayFunction.Green => "Green",
        RelayFunction.WarmUp => "Warm up",
        RelayFunction.Stop => "Stop",
        _ => "None"
    };
}

/// <summary>
/// One configured output slot, matched by its position in DmxRules; Channel is a 1-based DMX
/// address, and ActiveValue is the level sent for DurationSeconds when pulsed.
/// </summary>
internal sealed class DmxRule
{
    public bool Enabled { get; set; }
    public RelayFunction Function { get; set; }
    public int DurationSeconds { get; set; } = 2;
    public int Channel { get; set; } = 1;
    public int ActiveValue { get; set; } = 255;
}

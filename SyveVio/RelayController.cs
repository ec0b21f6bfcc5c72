/*
 * Drives up to eight relays on a board reached over a serial port, using four-byte command frames.
 * Configured rules tie each relay index to a function. Trigger pulses every matching relay: it
 * switches the relay to its active coil state, waits the rule's duration, then goes back to idle,
 * unless a newer pulse or a manual setting cancels the wait. Reconfigure must run to initialise
 * the board and apply the idle mask. Each frame opens the port, writes, reads a short reply and
 * closes it. State changes are reported as snapshots through StatusChanged and CurrentStatus.
 */
using System.IO.Ports;

namespace SyveVio;

internal sealed class RelayController : IDisposable
{
    /// <summary>
    /// Guards the pulse tokens and active flags. It is also held for each whole serial exchange, so
    /// frames from concurrent tasks never interleave on the port.
    /// </summary>
    private readonly object _sync = new();
    private readonly PanelConfig _config;
    /// <summary>
    /// One cancellation source per relay for its running pulse, or null if none is running.
    /// </summary>
    private readonly CancellationTokenSource?[] _pulseTokens = new CancellationTokenSource?[8];
    private readonly bool[] _activeRelays = new bool[8];
    private bool _disposed;

    public event Action<RelayStatusSnapshot>? StatusChanged;
    public RelayStatusSnapshot CurrentStatus { get; private set; } = new("Relais: disabled", new bool[8]);

    public RelayController(PanelConfig config)
    {
        _config = config;
    }

    public void Reconfigure()
    {
        // Cancelling first stops pulses started under the old config from sending their delayed
        // idle frame after the board is re-initialised.
        CancelPulses();
        Array.Fill(_activeRelays, false);
        Publish(_config.RelayEnabled ? "Relais: initialization" : "Relais: disabled");

        if (!_config.RelayEnabled)
            return;

        // The board work runs on the thread pool so serial timeouts don't block the caller.
        // Failures show up only as status text.
        _ = Task.Run(() =>
        {
            try
            {
                InitializeBoard();
                ApplyIdleState();
                Publish("Relais: ready " + _config.RelayPort);
            }
            catch (Exception exception)
            {
                Publish("Relais error: " + exception.Message);
            }
        });
    }

    public void Trigger(RelayFunction function)
    {
        if (!_config.RelayEnabled || function == RelayFunction.None)
            return;

        // Every enabled rule with this function gets its own pulse, so one function can fire
        // several relays.
        for (var index = 0; index < _config.RelayRules.Length; index++)
        {
            var rule = _config.RelayRules[index];
            if (!rule.Enabled || rule.Function != function)
                continue;

            Pulse(index, rule);
        }
    }

    public void SetManualRelay(int index, bool active)
    {
        if (!_config.RelayEnabled || index < 0 || index >= _config.RelayRules.Length)
            return;

        var rule = _config.RelayRules[index];
        CancellationTokenSource? cts;
        // Taking the slot out under the lock means the pending pulse can't clear this manual state
        // later. The manual state holds until the next call.
        lock (_sync)
        {
            cts = _pulseTokens[index];
            _pulseTokens[index] = null;
            _activeRelays[index] = active;
        }

        cts?.Cancel();
        cts?.Dispose();

        _ = Task.Run(() =>
        {
            try
            {
                // Active and idle are coil states that depend on the rule. For a normally closed
                // rule, test sends coil off and off sends coil on.
                SendRelay(index, active ? ActiveCoilState(rule) : IdleCoilState(rule));
                Publish(active ? $"Relais {index + 1}: test" : $"Relais {index + 1}: off");
            }
            catch (Exception exception)
            {
                lock (_sync)
                    _activeRelays[index] = false;
                Publish($"Relais {index + 1} test error: {exception.Message}");
            }
        });
    }

    public void Dispose()
    {
        // Set first so background tasks that are still running stop raising StatusChanged.
        _disposed = true;
        CancelPulses();
        // Runs synchronously as a best-effort return to idle. Errors are swallowed so Dispose
        // never throws.
        if (_config.RelayEnabled)
        {
            try
            {
                ApplyIdleState();
            }
            catch
            {
            }
        }
    }

    private void Pulse(int index, RelayRule rule)
    {
        CancellationTokenSource cts;
        CancellationToken token;
        lock (_sync)
        {
            // A new pulse on the same relay cancels the old one, whose delay then throws and skips
            // its idle frame. With a 2 s duration and a second trigger at 1.5 s, the relay stays
            // active until 3.5 s.
            _pulseTokens[index]?.Cancel();
            _pulseTokens[index]?.Dispose();
            cts = new CancellationTokenSource();
            _pulseTokens[index] = cts;
            // The token is taken now: a newer pulse disposes this source while it may still be
            // sending, and reading Token from a disposed source throws.
            token = cts.Token;
            _activeRelays[index] = true;
        }

        Publish($"Relais {index + 1}: {RelayLabel(rule.Function)}");
        _ = Task.Run(async () =>
        {
            try
            {
                SendRelay(index, ActiveCoilState(rule));
                await Task.Delay(TimeSpan.FromSeconds(rule.DurationSeconds), token);
                SendRelay(index, IdleCoilState(rule));
                lock (_sync)
                {
                    // A pulse that was replaced after its delay ended must not clear the newer
                    // pulse's slot or flag.
                    if (_pulseTokens[index] == cts)
                    {
                        _activeRelays[index] = false;
                        _pulseTokens[index]?.Dispose();
                        _pulseTokens[index] = null;
                    }
                }
                Publish($"Relais {index + 1}: off");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                lock (_sync)
                    _activeRelays[index] = false;
                Publish($"Relais {index + 1} error: {exception.Message}");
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
            // The sources were disposed above, so every slot is set to null.
            Array.Clear(_pulseTokens);
        }
    }

    private void InitializeBoard()
    {
        SendFrame(0x01, _config.RelayAddress, 0);
    }

    private void ApplyIdleState()
    {
        // The bit is set for each enabled normally closed rule. Rules 0 and 2 set that way give
        // mask 0b101, which is 5.
        var mask = 0;
        for (var index = 0; index < _config.RelayRules.Length; index++)
        {
            var rule = _config.RelayRules[index];
            if (!rule.Enabled || !IdleCoilState(rule))
                continue;
            mask |= 1 << index;
        }

        SendSetPort(mask);
    }

    private void SendSetPort(int mask)
    {
        // Only the low eight bits reach the payload byte.
        SendFrame(0x03, _config.RelayAddress, mask & 0xFF);
    }

    private void SendRelay(int index, bool coilOn)
    {
        // Relay index 2 gives data 0x04.
        var bit = 1 << index;
        var command = coilOn ? 0x06 : 0x07;
        SendFrame(command, _config.RelayAddress, bit);
    }

    private void SendFrame(int command, int address, int data)
    {
        var port = _config.RelayPort.Trim();
        // Throwing here lets each caller report the error through its own catch.
        if (port.Length == 0)
            throw new InvalidOperationException("COM port missing");

        var frame = BuildFrame(command, address, data);
        lock (_sync)
        {
            // The lock covers opening the port, so a slow open also delays Publish, which needs
            // the same lock.
            using var serial = new SerialPort(port, _config.RelayBaudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                WriteTimeout = 700,
                ReadTimeout = 120,
                DtrEnable = false,
                RtsEnable = false,
            };
            serial.Open();
            serial.Write(frame, 0, frame.Length);
            TryReadResponse(serial);
        }
    }

    private static byte[] BuildFrame(int command, int address, int data)
    {
        var commandByte = (byte)(command & 0xFF);
        var addressByte = (byte)(address & 0xFF);
        var payload = (byte)(data & 0xFF);
        // Command 0x06, address 1 and data 0x04 give checksum 0x06 ^ 0x01 ^ 0x04 = 0x03.
        var checksum = (byte)(commandByte ^ addressByte ^ payload);
        return new[] { commandByte, addressByte, payload, checksum };
    }

    private static void TryReadResponse(SerialPort port)
    {
        // Reads until four bytes arrive or a read times out. The reply is discarded and only
        // drains the port.
        var buffer = new byte[4];
        var offset = 0;
        while (offset < buffer.Length)
        {
            try
            {
                offset += port.Read(buffer, offset, buffer.Length - offset);
            }
            catch (TimeoutException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Normally open rules energise the coil to activate. Normally closed rules de-energise it.
    /// </summary>
    private static bool ActiveCoilState(RelayRule rule) => !rule.NormallyClosed;

    private static bool IdleCoilState(RelayRule rule) => rule.NormallyClosed;

    private void Publish(string text)
    {
        if (!_disposed)
        {
            bool[] activeCopy;
            // The flags are copied under the lock so a snapshot doesn't change when later pulses
            // update the array.
            lock (_sync)
                activeCopy = _activeRelays.ToArray();
            CurrentStatus = new RelayStatusSnapshot(text, activeCopy);
            StatusChanged?.Invoke(CurrentStatus);
        }
    }

    private static string RelayLabel(RelayFunction function)
    {
        return function switch
        {
            RelayFunction.LastLap => "Dernier tour",
            RelayFunction.Checkered => "Damier",
            RelayFunction.Red => "Rouge",
            RelayFunction.Yellow => "Yellow",
            RelayFunction.Green => "Green",
            RelayFunction.WarmUp => "Warm up",
            RelayFunction.Stop => "Stop",
            _ => "None",
        };
    }
}

/// <summary>
/// Rule for one relay index. By default it is disabled, has no function and lasts two seconds.
/// </summary>
internal sealed class RelayRule
{
    public bool Enabled { get; set; }
    public RelayFunction Function { get; set; } = RelayFunction.None;
    public int DurationSeconds { get; set; } = 2;
    public bool NormallyClosed { get; set; }
}

internal sealed class RelayStatusSnapshot
{
    public string Message { get; }
    public bool[] ActiveRelays { get; }

    public RelayStatusSnapshot(string message, bool[] activeRelays)
    {
        Message = message;
        // A defensive copy, so the caller changing its array later doesn't alter this snapshot.
        ActiveRelays = activeRelays.ToArray();
    }
}

/*
 * Sends the race status to a device on a serial port as a one-line text command, and sends each
 * status only once until it changes. SendStatus checks the config, maps the status to a command
 * and opens the port just for that write. Results and errors go out only as text through
 * StatusChanged, never as exceptions.
 */
using System.IO.Ports;

namespace SyveVio;

internal sealed class PharosController : IDisposable
{
    private readonly PanelConfig _config;
    /// <summary>
    /// The last status written, used to skip repeats. Unknown means nothing has been sent, so the
    /// next known status always goes out.
    /// </summary>
    private RaceStatus _lastSent = RaceStatus.Unknown;

    public event Action<string>? StatusChanged;

    public PharosController(PanelConfig config)
    {
        _config = config;
    }

    public void Reconfigure()
    {
        // Clearing the remembered status makes the next SendStatus write even if the status
        // matches the one sent before reconfiguring.
        _lastSent = RaceStatus.Unknown;
        Publish(_config.PharosEnabled ? "PHAROS: ready" : "PHAROS: disabled");
    }

    public void SendStatus(RaceStatus status)
    {
        // A repeated status returns here without opening the port. For example, Green, Green,
        // Yellow writes GREEN, then YELLOW.
        if (!_config.PharosEnabled || status == RaceStatus.Unknown || status == _lastSent)
            return;

        var command = CommandFor(status);
        if (command.Length == 0)
            return;

        var port = _config.PharosPort.Trim();
        if (port.Length == 0)
        {
            Publish("PHAROS: COM port missing");
            return;
        }

        try
        {
            using var serialPort = new SerialPort(port, _config.PharosBaudRate, Parity.None, 8, StopBits.One)
            {
                NewLine = "\n",
                WriteTimeout = 700,
                ReadTimeout = 700,
                DtrEnable = true,
                RtsEnable = true,
            };
            serialPort.Open();
            serialPort.WriteLine(command);
            // Updated only after a successful write, so a failed send is retried on the next call
            // with the same status.
            _lastSent = status;
            Publish("PHAROS: " + command + " -> " + port);
        }
        catch (Exception exception)
        {
            // Open or write failures, such as a busy port or a timeout, are reported and
            // swallowed. The caller never sees an exception.
            Publish("PHAROS error: " + exception.Message);
        }
    }

    public void Dispose()
    {
    }

    private void Publish(string text)
    {
        StatusChanged?.Invoke(text);
    }

    private static string CommandFor(RaceStatus status)
    {
        return status switch
        {
            RaceStatus.Green => "GREEN",
            RaceStatus.Yellow => "YELLOW",
            RaceStatus.Red => "RED",
            RaceStatus.Checkered => "CHECKERED",
            RaceStatus.WarmUp => "WARMUP",
            RaceStatus.Stop => "ST",
            _ => string.Empty,
        };
    }
}

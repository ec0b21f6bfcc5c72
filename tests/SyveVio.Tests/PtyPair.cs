/*
 * Starts socat to create two linked ptys in a fresh temp folder, then waits up to 5 s for both
 * links to appear. It opens the peer end for reading. A background thread appends everything read
 * to a list shared under a lock. WaitForBytes polls that list every 20 ms and Clear empties it.
 * Dispose kills socat and closes the reader, which ends the read thread.
 */
using System.Diagnostics;

namespace SyveVio.Tests;

/// <summary>
/// A linked pair of pseudo-terminals made by socat: the program under test opens PortName, the
/// test reads what arrives at the other end.
/// </summary>
internal sealed class PtyPair : IDisposable
{
    private readonly Process _socat;
    private readonly FileStream _reader;
    private readonly List<byte> _received = new();
    private readonly Thread _thread;

    public PtyPair()
    {
        var folder = Path.Combine(Path.GetTempPath(), "syvevio-pty-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        PortName = Path.Combine(folder, "device");
        var peer = Path.Combine(folder, "peer");
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={peer}") { UseShellExecute = false })!;
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!(File.Exists(PortName) && File.Exists(peer)) && DateTime.UtcNow < deadline) Thread.Sleep(20);
        _reader = new FileStream(peer, FileMode.Open, FileAccess.Read);
        _thread = new Thread(ReadLoop) { IsBackground = true };
        _thread.Start();
    }

    public string PortName { get; }

    /// <summary>
    /// Waits until at least count bytes have arrived, then returns all of them.
    /// </summary>
    public byte[] WaitForBytes(int count, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            lock (_received)
            {
                // Returns everything received so far, which can be more than count.
                if (_received.Count >= count) return _received.ToArray();
            }
            Thread.Sleep(20);
        }
        // After the timeout, returns whatever arrived, possibly fewer bytes. A caller comparing
        // the result then fails its assertion.
        lock (_received) return _received.ToArray();
    }

    public void Clear()
    {
        lock (_received) _received.Clear();
    }

    private void ReadLoop()
    {
        var buffer = new byte[1024];
        try
        {
            int read;
            while ((read = _reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Only the first read bytes of the buffer are copied.
                lock (_received) _received.AddRange(buffer.Take(read));
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // Kill can throw if socat has already exited, and that is ignored.
        try { _socat.Kill(); } catch { }
        _reader.Dispose();
    }
}

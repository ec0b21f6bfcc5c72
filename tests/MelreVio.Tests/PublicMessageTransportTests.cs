/*
 * Runs PublicMessageTransport against a local HTTP listener that answers one request, then checks
 * the path and form body it received and the exception raised for an error status.
 */
using System.Net;
using System.Net.Sockets;

namespace MelreVio.Tests;

[Collection("UserSettings")]
public sealed class PublicMessageTransportTests
{
    [Fact]
    public async Task PostsTheMessageAsFormFieldsToThePublicMessageAction()
    {
        using var server = new LoopbackApi(200, "{\"ok\":true}");

        await PublicMessageTransport.SendAsync("club lyon", "A&1", ("RACE DIRECTION", "Safety car", true));

        Assert.Equal("/api.php?action=publicMessage", server.PathAndQuery);
        // Form encoding turns spaces into "+" and "&" into "%26", and an urgent message sends
        // urgent=1.
        Assert.Equal("slug=club+lyon&activationCode=A%261&title=RACE+DIRECTION&message=Safety+car&urgent=1", server.Body);
    }

    [Fact]
    public async Task AnErrorAnswerThrowsWithCodeAndBody()
    {
        using var server = new LoopbackApi(403, "bad token");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => PublicMessageTransport.SendAsync("club", "x", ("RACE DIRECTION", "", false)));

        Assert.Equal("HTTP 403: bad token", error.Message);
        // The body is still sent in full on error: an empty message gives an empty field, and a
        // non-urgent one gives urgent=0.
        Assert.EndsWith("&message=&urgent=0", server.Body);
    }

    /// <summary>
    /// Answers one request and points the saved ApiUrl at itself.
    /// </summary>
    private sealed class LoopbackApi : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _serve;

        public string PathAndQuery { get; private set; } = "";
        public string Body { get; private set; } = "";

        public LoopbackApi(int status, string answer)
        {
            // Port 0 makes the system pick a free port, and the probe is stopped so HttpListener
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Saving the settings points ApiUrl at this listener, which is how SendAsync finds it;
            // this writes the shared settings file, hence the collection.
            new AppSettings { ApiUrl = $"http://127.0.0.1:{port}/api.php" }.Save();
            _serve = Task.Run(async () =>
            {
                var context = await _listener.GetContextAsync();
                // Path and body are stored before the answer is written, so both are set by the
                // time the client gets its response.
                PathAndQuery = context.Request.Url!.PathAndQuery;
                using (var reader = new StreamReader(context.Request.InputStream))
                    Body = await reader.ReadToEndAsync();
                context.Response.StatusCode = status;
                var bytes = System.Text.Encoding.UTF8.GetBytes(answer);
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            });
        }

        public void Dispose()
        {
            // Waits up to 5 s for the serving task, then closes the listener either way.
            _serve.Wait(5000);
            _listener.Close();
        }
    }
}

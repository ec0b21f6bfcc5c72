using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using static MelreVio.Tests.OfficialFolderSelectionDialogTests;

// The test below turns on the process-wide cross-thread check and closes the forms it finds open,
// so no other test runs beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreVio.Tests;

[Collection("UserSettings")]
public sealed class OfficialResultsUploadDialogTests
{
    [Theory]
    [InlineData(false, "POST /api.php?action=officialResultsUpload&slug=club&activationCode=A1")]
    [InlineData(true, "POST /tracking/api/official-results/upload")]
    public void SendUploadsThePdfAndClosesTheDialog(bool tracking, string upload)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                lock (requests) requests.Add(context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery);
                var body = System.Text.Encoding.UTF8.GetBytes("{\"ok\":true,\"folders\":[]}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        var pdf = Path.Combine(Path.GetTempPath(), $"resultats-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(pdf, PdfSignatureStampTests.MinimalPdf());
        var settings = new AppSettings { Slug = "club", ActivationCode = "A1", ApiUrl = url + "api.php" };
        var log = new List<string>();
        var result = DialogResult.None;
        // Windows makes this check under a debugger: a control touched off its own thread throws.
        Control.CheckForIllegalCrossThreadCalls = true;
        try
        {
            var ui = new Thread(() =>
            {
                // Mono's WindowsFormsSynchronizationContext posts to one static control, which may
                // belong to another test's thread; it is pointed at this one.
                var pump = new Control();
                pump.CreateControl();
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, pump);
                using var dialog = new OfficialResultsUploadDialog(settings, "", "", log.Add, tracking ? OfficialUploadTarget.Tracking(url, "t0ken") : null);
                ((TextBox)typeof(OfficialResultsUploadDialog).GetField("_pdfPath", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dialog)).Text = pdf;
                using var timer = new System.Windows.Forms.Timer { Interval = 200 };
                var watch = Stopwatch.StartNew();
                timer.Tick += (_, _) =>
                {
                    if (watch.ElapsedMilliseconds > 10000) dialog.Close();
                    // The destination dialog gets a new folder name, the message box is closed.
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form != dialog).ToList())
                    {
                        if (form is not OfficialFolderSelectionDialog)
                        {
                            form.Close();
                            continue;
                        }
                        Find<ComboBox>(form).Text = "Finale";
                        Find<SendPdfButton>(form).PerformClick();
                    }
                };
                timer.Start();
                // The click is posted, as a user's would be, so the destination dialog's own loop
                // runs the timer.
                dialog.Shown += (_, _) => dialog.BeginInvoke(new Action(() => Find<SendPdfButton>(dialog).PerformClick()));
                result = dialog.ShowDialog();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(30000));
        }
        finally
        {
            Control.CheckForIllegalCrossThreadCalls = false;
            server.Stop();
            File.Delete(pdf);
        }

        Assert.Equal(DialogResult.OK, result);
        lock (requests) Assert.Contains(upload, requests);
        Assert.Equal(tracking ? "PDF officiel Tracking envoye: " + Path.GetFileNameWithoutExtension(pdf) : "PDF officiel envoye: " + Path.GetFileNameWithoutExtension(pdf), log.Last());
    }
}

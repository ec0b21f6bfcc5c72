/*
 * Starts the WinForms app in one of three modes chosen by command-line flags: a serial self-test
 * that exits without a window, a serial panels window, or the main LED panel window built from the
 * loaded config. Errors before or during startup are written to a log file, and for startup
 * failures the user also gets a dialog.
 */
using System.Text;

namespace SyveVio;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The handlers are attached before any form runs. UI-thread exceptions are logged
            // only, with no dialog shown.
            Application.ThreadException += static (_, e) => LogStartupError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
            {
                if (e.ExceptionObject is Exception exception)
                    LogStartupError(exception);
            };

            // Flags match case-insensitively and are checked in order, so the self-test wins if
            // both flags are given.
            if (args.Any(arg => arg.Equals("--serial-self-test", StringComparison.OrdinalIgnoreCase)))
            {
                SerialPanelProtocol.SelfTest();
                return;
            }

            if (args.Any(arg => arg.Equals("--serial-panels", StringComparison.OrdinalIgnoreCase)))
            {
                // The panels form gets the full argument list, including the flag itself.
                using var form = new SerialPanelsForm(args);
                Application.Run(form);
                return;
            }

            var config = PanelConfig.LoadOrCreate();
            using var ledPanelForm = new LedPanelForm(config);
            Application.Run(ledPanelForm);
        }
        catch (Exception exception)
        {
            // Only exceptions that escape startup or Application.Run reach this catch and its
            // dialog.
            LogStartupError(exception);
            MessageBox.Show(
                "SyveVio n'a pas pu demarrer.\n\n" + exception.Message + "\n\nUn log a ete cree dans le dossier de l'application.",
                "SyveVio",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void LogStartupError(Exception exception)
    {
        try
        {
            // The log goes next to the executable and is appended to, so entries from several
            // failed starts build up.
            var path = Path.Combine(AppContext.BaseDirectory, "SyveVio_error.log");
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {exception}\r\n\r\n";
            File.AppendAllText(path, line, Encoding.UTF8);
        }
        catch
        {
        }
    }
}

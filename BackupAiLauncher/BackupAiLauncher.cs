/*
 * Starts the bundled UI executable with DOTNET_ROOT set to the Runtime folder beside it, returning
 * 0 once started or 1 if either is missing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class BackupAiLauncher
{
    [STAThread]
    private static int Main()
    {
        Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string ui = Path.Combine(baseDirectory, "BackupAgent.UI.exe");
        string runtime = Path.Combine(baseDirectory, "Runtime");

        if (!File.Exists(ui) || !Directory.Exists(runtime))
        {
            // RightAlign together with RtlReading lays the message out right-to-left, matching the
            // script it is written in.
            MessageBox.Show(
                "فایل\u200Cهای برنامه کامل نیستند؛ Backup AI را دوباره نصب کنید.",
                "Backup AI",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error,
                MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return 1;
        }

        // UseShellExecute must be false so that the EnvironmentVariables set below are applied to
        // the child process.
        var info = new ProcessStartInfo(ui)
        {
            UseShellExecute = false,
            WorkingDirectory = baseDirectory
        };
        info.EnvironmentVariables["DOTNET_ROOT"] = runtime;
        // The launcher does not wait for the UI to exit, so a return of 0 only means the process
        // was started.
        Process.Start(info);
        return 0;
    }
}

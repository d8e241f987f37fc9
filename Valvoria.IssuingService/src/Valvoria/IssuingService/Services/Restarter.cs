using System.Diagnostics;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace Valvoria.IssuingService.Services;

// Ends the one-time boot-setup host. Under the Windows Service it exits with a restart exit code so the
// service can be relaunched. In an interactive console run it starts a fresh detached process and exits.
public static class Restarter
{
    public static void RestartIntoNormalMode(ILogger logger)
    {
        if (WindowsServiceHelpers.IsWindowsService())
        {
            // Exit does not return, so the return statements are never reached.
            Environment.Exit(10);
            return;
        }

        // A run that is neither a service nor interactive just exits with 0 and no relaunch.
        if (Environment.UserInteractive)
        {
            TryRelaunch(logger);
            Environment.Exit(0);
            return;
        }

        Environment.Exit(0);
    }

    private static void TryRelaunch(ILogger logger)
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var exe = Path.Combine(baseDir, OperatingSystem.IsWindows() ? "Valvoria.IssuingService.exe" : "Valvoria.IssuingService");
            ProcessStartInfo psi = File.Exists(exe)
                ? new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = baseDir }
                : new ProcessStartInfo("dotnet", $"\"{Path.Combine(baseDir, "Valvoria.IssuingService.dll")}\"") { UseShellExecute = false, WorkingDirectory = baseDir };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            // A failed relaunch is only logged, and the caller still exits with 0.
            logger.LogWarning(ex, "Could not relaunch automatically; re-run the launcher to start Valvoria.");
        }
    }
}

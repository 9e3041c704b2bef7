using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Launcher.Services;

public class ServerProcessService : IServerProcessService
{
    public bool IsRunning(string exePath)
    {
        // Candidates come by file name; only one started from this very path counts. A process
        // whose path can't be read (another user's, elevated) does not match.
        string exeName = Path.GetFileNameWithoutExtension(exePath);
        string fullPath = Path.GetFullPath(exePath);
        return Process.GetProcessesByName(exeName).Any(p =>
        {
            try { return string.Equals(p.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        });
    }

    public async Task<bool> EnsureRunningAsync(string exePath, string workingDirectory = null, int startupWaitMs = 3000)
    {
        if (IsRunning(exePath))
            return true;

        if (!File.Exists(exePath))
            return false;

        string workDir = workingDirectory ?? Path.GetDirectoryName(exePath);
        try
        {
            Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = workDir });
        }
        catch
        {
            return false;
        }

        // After the wait the result only says a process from that path exists, not that it is
        // ready.
        await Task.Delay(startupWaitMs);
        return IsRunning(exePath);
    }

    public void Stop(string exePath)
    {
        string exeName = Path.GetFileNameWithoutExtension(exePath);
        string fullPath = Path.GetFullPath(exePath);
        foreach (var proc in Process.GetProcessesByName(exeName))
        {
            try
            {
                // Only a process started from this very path is stopped, as in IsRunning. Asks for
                // a graceful close first and kills only if the process is still alive after three
                // seconds; errors per process are ignored.
                if (!string.Equals(proc.MainModule?.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                    continue;
                proc.CloseMainWindow();
                if (!proc.WaitForExit(3000))
                    proc.Kill();
            }
            catch { }
        }
    }
}

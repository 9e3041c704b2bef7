using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Launcher.Services;

public class ServerProcessService : IServerProcessService
{
    public bool IsRunning(string exePath)
    {
        // Matches by file name only, so any process with that name counts, whatever its path.
        string exeName = Path.GetFileNameWithoutExtension(exePath);
        return Process.GetProcessesByName(exeName).Length > 0;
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

        // After the wait the result only says a process with that name exists, not that it is
        // ready.
        await Task.Delay(startupWaitMs);
        return IsRunning(exePath);
    }

    public void Stop(string exePath)
    {
        string exeName = Path.GetFileNameWithoutExtension(exePath);
        foreach (var proc in Process.GetProcessesByName(exeName))
        {
            try
            {
                // Asks for a graceful close first and kills only if the process is still alive
                // after three seconds; errors per process are ignored.
                proc.CloseMainWindow();
                if (!proc.WaitForExit(3000))
                    proc.Kill();
            }
            catch { }
        }
    }
}

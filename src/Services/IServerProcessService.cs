namespace Launcher.Services;

/// <summary>Только для локального запуска exe на машине разработчика (поле <c>localServerExePath</c> в сервере).</summary>
public interface IServerProcessService
{
    /// <summary>True, если процесс с этим полным путём к exe уже запущен.</summary>
    bool IsRunning(string exePath);

    /// <summary>
    /// startupWaitMs defaults to 3000 ms; processes are matched by full exe path, as in IsRunning.
    /// </summary>
    Task<bool> EnsureRunningAsync(string exePath, string? workingDirectory = null, int startupWaitMs = 3000);

    void Stop(string exePath);
}

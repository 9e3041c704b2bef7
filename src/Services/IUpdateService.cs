/*
 * Contract for checking whether an update exists, then downloading and applying it.
 */
namespace Launcher.Services;

public interface IUpdateService
{
    Task<bool> CheckForUpdatesAsync();
    Task DownloadAndApplyUpdateAsync(IProgress<double>? progress = null);
}

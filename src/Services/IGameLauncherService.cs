/*
 * Contract for checking a GTA V folder, then launching against a server with optional progress
 * text.
 */
using Launcher.Models;

namespace Launcher.Services;

public interface IGameLauncherService
{
    LaunchCheckResult CheckInstallation(string gtaPath);
    Task<LaunchResult> LaunchAsync(ServerInfo server, string gtaPath, IProgress<string>? progress = null);
}

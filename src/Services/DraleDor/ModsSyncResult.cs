/*
 * Carries a mods sync outcome: its status, file count and bytes downloaded.
 */
namespace Launcher.Services.DraleDor;

public sealed record ModsSyncResult(ModsSyncStatus Status, int FileCount, long DownloadedBytes);

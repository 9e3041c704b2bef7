/*
 * Returns a fixed one-entry server list without any network call.
 */
using Launcher.Models;

namespace Launcher.Services;

public class ServerListService : IServerListService
{
    private const string MainServerHost = "IP_ТВОЕГО_VDS";
    private const int MainServerPort = 7788;

    public Task<List<ServerInfo>> GetServersAsync()
    {
        var servers = new List<ServerInfo>
        {
            new()
            {
                ID = "brirelio-main",
                Name = "BRIRELIO",
                IP = MainServerHost,
                Port = MainServerPort,
                Version = "Legacy 1.0.3889.0",
                MaxPlayers = 32,
                isOnline = true
            }
        };

        // The task is already completed, so awaiting callers continue without waiting.
        return Task.FromResult(servers);
    }
}

/*
 * Contract that asynchronously supplies the list of servers to show.
 */
using Launcher.Models;

namespace Launcher.Services;

public interface IServerListService
{
    Task<List<ServerInfo>> GetServersAsync();
}

namespace Launcher.Models;

public class ServerInfo
{
    public string Name { get; set; } = string.Empty;
    public string IP { get; set; } = string.Empty;
    /// <summary>
    /// Zero until set, and a zero port is not a usable endpoint.
    /// </summary>
    public int Port { get; set; }
    public int PlayersOnline { get; set; }
    /// <summary>
    /// May be zero, so guard any occupancy ratio against division by zero.
    /// </summary>
    public int MaxPlayers { get; set; }
    public string ID { get; set; } = string.Empty;
    public bool isOnline { get; set; }

    /// <summary>Версия геймрежима сервера (например 1.0.0).</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// Полный путь к исполняемому файлу локального сервера (только на ПК разработчика).
    /// </summary>
    public string? LocalServerExePath { get; set; }

    /// <summary>Рабочий каталог для процесса сервера.</summary>
    public string? LocalServerWorkingDir { get; set; }
}

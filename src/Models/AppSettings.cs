namespace Launcher.Models;

/// <summary>
/// Initializer defaults apply to any property absent from saved settings.
/// </summary>
public class AppSettings
{
    /// <summary>Путь к папке GTA V (<c>GTA5.exe</c>).</summary>
    public string GtaPath { get; set; } = string.Empty;

    /// <summary>После запуска клиента закрывать лаунчер.</summary>
    public bool CloseLauncherAfterStart { get; set; } = true;

    /// <summary>
    /// Defaults to false until the user turns it on.
    /// </summary>
    public bool IsDarkTheme { get; set; }
    public bool AutoCheckUpdates { get; set; } = true;
    public string LastServerId { get; set; } = string.Empty;

    /// <summary>Язык UI: <c>ru-RU</c> или <c>en-US</c>.</summary>
    public string Language { get; set; } = "ru-RU";

    /// <summary>Корень API (без завершающего слэша).</summary>
    public string BackendBaseUrl { get; set; } = "http://localhost:5000";
}

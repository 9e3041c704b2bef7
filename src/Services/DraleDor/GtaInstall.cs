using System.IO;

namespace Launcher.Services.DraleDor;

/// <summary>Найденная папка с базовой игрой GTA V (обычно корень, где лежит <c>GTA5.exe</c>).</summary>
public sealed record GtaInstall(string Directory, string Source, string Version)
{
    public string ExePath => Path.Combine(Directory, "GTA5.exe");
    /// <summary>
    /// Exact string match, so any other build, newer ones included, counts as unsupported.
    /// </summary>
    public bool IsSupportedVersion => Version == SupportedVersion;

    /// <summary>Единственная сборка GTA V, с которой работает клиент.</summary>
    public const string SupportedVersion = "1.0.3889.0";
}

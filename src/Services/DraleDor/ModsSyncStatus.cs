namespace Launcher.Services.DraleDor;

/// <summary>Статус фоновой синхронизации модов с API манифеста.</summary>
public enum ModsSyncStatus
{
    /// <summary>На сервере нет модов для этой сборки клиента.</summary>
    NoMods,

    UpToDate,
    Updated,
    /// <summary>
    /// Distinct from NoMods, because here the manifest itself could not be read.
    /// </summary>
    ManifestUnavailable,
    Disabled
}

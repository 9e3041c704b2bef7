/*
 * Records what an install changed and stores it as indented JSON in install.json inside a data
 * directory. Save creates that directory before writing; Load gives null when the file is absent.
 */
using System.IO;
using System.Text.Json;

namespace Launcher.Services.DraleDor;

public sealed class DraleDorInstallState
{
    public bool InstalledScriptHook { get; set; }
    public bool AddedNoBattlEye { get; set; }
    public bool AddedStraightToGame { get; set; }
    public string GtaDir { get; set; } = string.Empty;
    public string Shortcut { get; set; } = string.Empty;
    public string? PlayerModsBackup { get; set; }

    public string? AsiSha256 { get; set; }

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    /// <summary>
    /// Lets keys of any letter case bind to these properties.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public static string PathIn(string dataDir) => Path.Combine(dataDir, "install.json");

    public static DraleDorInstallState? Load(string dataDir)
    {
        // Any failure, such as unreadable or malformed JSON, is caught and reported as null, like
        // a missing file.
        try
        {
            string path = PathIn(dataDir);
            return File.Exists(path) ? JsonSerializer.Deserialize<DraleDorInstallState>(File.ReadAllText(path), ReadOptions) : null;
        }
        catch { return null; }
    }

    public void Save(string dataDir)
    {
        DraleDorEnvironment.EnsureDataDir(dataDir);
        File.WriteAllText(PathIn(dataDir), JsonSerializer.Serialize(this, WriteOptions), DraleDorEnvironment.Utf8NoBom);
    }
}

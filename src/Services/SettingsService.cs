/*
 * Loads and saves AppSettings as settings.json next to the executable. Current is never null: a
 * missing file leaves it as is, and an unreadable file or a JSON null resets it to defaults.
 */
using System.IO;
using System.Text.Json;
using Launcher.Models;

namespace Launcher.Services;

public class SettingsService : ISettingsService
{
    private readonly string _filePath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "settings.json");

    public AppSettings Current { get; private set; } = new();

    public void Load()
    {
        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                Current = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch
        {
            Current = new AppSettings();
        }
    }

    public void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(
                Current,
                new JsonSerializerOptions { WriteIndented = true });

            // Write errors are swallowed, so callers cannot tell that a save failed.
            File.WriteAllText(_filePath, json);
        }
        catch
        {
        }
    }
}

/*
 * Contract that exposes the current settings, with explicit Load and Save calls.
 */
using Launcher.Models;

namespace Launcher.Services;

public interface ISettingsService
{
    AppSettings Current { get; }
    void Load();
    void Save();
}

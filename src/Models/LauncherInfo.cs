/*
 * Holds the launcher's display name, version and status, with ready-state defaults.
 */
namespace Launcher.Models;

public class LauncherInfo
{
    public string Name { get; set; } = "BRIRELIO Launcher";
    public string Version { get; set; } = "v1.0.0";
    public string Status { get; set; } = "Ready";
}

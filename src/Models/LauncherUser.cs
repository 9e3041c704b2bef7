namespace Launcher.Models;

/// <summary>
/// Сессия лаунчера для шапки главной: берётся с бэкенда после входа, либо из сохранённого токена при старте.
/// </summary>
public class LauncherUser
{
    /// <summary>
    /// Every field is nullable with no default, so check before displaying.
    /// </summary>
    public string? Id { get; set; }
    public string? Nickname { get; set; }

    /// <summary>Игровое имя пользователя.</summary>
    public string? GameName { get; set; }
    public string? Role { get; set; }
}

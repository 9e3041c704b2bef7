using Launcher.Models;

namespace Launcher.Services;

public interface ILauncherSessionService
{
    LauncherUser? CurrentUser { get; }

    bool IsAuthenticated { get; }

    event EventHandler? SessionChanged;

    /// <summary>
    /// Unlike SetAuthenticatedUser, takes no token; use that one when the session must survive a
    /// restart.
    /// </summary>
    void SetUser(LauncherUser user);

    /// <summary>Сохраняет сессию лаунчера вместе с токеном.</summary>
    void SetAuthenticatedUser(LauncherUser user, string sessionToken);

    /// <summary>Пытается восстановить сессию по сохранённому токену.</summary>
    Task<bool> TryRestoreAsync();

    void Logout();
}

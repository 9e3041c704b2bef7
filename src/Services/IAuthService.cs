namespace Launcher.Services;

public interface IAuthService
{
    /// <summary>
    /// Открывает браузер на странице входа бэкенда.
    /// </summary>
    void OpenLoginPage();

    /// <summary>
    /// Turns the code from the browser login into a session response.
    /// </summary>
    Task<LauncherAuthResponse> ExchangeCodeAsync(string code);
    Task<LauncherAuthResponse> ValidateSessionAsync(string token);
    Task<bool> RevokeSessionAsync(string token);
}

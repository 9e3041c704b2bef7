/*
 * Holds the signed-in user and session token in memory and keeps the token in a per-user file
 * encrypted with Windows DPAPI. SetAuthenticatedUser stores a new token. TryRestoreAsync reads the
 * saved token at startup and has IAuthService validate it. Logout clears everything and revokes
 * the old token without waiting. Each change raises SessionChanged, so listeners re-read
 * CurrentUser and IsAuthenticated.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Launcher.Models;

namespace Launcher.Services;

public record LaunchResult(bool Success, string? ErrorMessage);

public class LauncherSessionService : ILauncherSessionService
{
    private readonly string _sessionDirectory = Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "BRIRELIO");

    private readonly IAuthService _authService;

    private string? _currentSessionToken;

    private string SessionFilePath => Path.Combine(
        _sessionDirectory,
        "launcher.session");

    public LauncherUser? CurrentUser { get; private set; }

    public bool IsAuthenticated => CurrentUser != null;

    public event EventHandler? SessionChanged;

    public LauncherSessionService(IAuthService authService)
    {
        _authService = authService;
    }

    /// <summary>
    /// Only the user changes here; the token and the saved file stay as they were.
    /// </summary>
    public void SetUser(LauncherUser? user)
    {
        CurrentUser = user;

        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetAuthenticatedUser(
        LauncherUser? user,
        string sessionToken)
    {
        // An empty token is rejected before any state changes.
        if (string.IsNullOrWhiteSpace(sessionToken))
        {
            throw new ArgumentException(
                "Launcher session token is empty.",
                nameof(sessionToken));
        }

        _currentSessionToken = sessionToken;
        CurrentUser = user;

        try
        {
            SaveToken(sessionToken);
        }
        catch
        {
            // В памяти сессия всё равно остаётся рабочей.
            // При закрытии лаунчера нужно будет войти заново.
        }

        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    
    public async Task<bool> TryRestoreAsync()
    {
        string? token;

        try
        {
            // LoadToken returns null when no file exists. Read or decryption errors, such as a
            // file written by another Windows user, throw into the catch.
            token = LoadToken();
        }
        catch
        {
            // Файл сессии повреждён: удаляем его.
            DeleteStoredToken();
            return false;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        var result = await _authService.ValidateSessionAsync(token);

        if (result?.Ok == true && result.User != null)
        {
            _currentSessionToken = token;

            CurrentUser = new LauncherUser
            {
                Id = result.User.Id,
                Nickname = result.User.Nickname,
                GameName = result.User.GameName,
                Role = result.User.Role
            };

            SessionChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        // Only reasons meaning the token itself is bad clear the session. For example,
        // network_error is not in ShouldDeleteToken, so the file is kept for a retry on the next
        // start. An Ok response without a User has no Reason, which maps to "unknown" and also
        // keeps the file.
        if (ShouldDeleteToken(result?.Reason ?? "unknown"))
        {
            _currentSessionToken = null;
            CurrentUser = null;

            DeleteStoredToken();
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }

        return false;
    }

    public void Logout()
    {
        // The token is copied before it is cleared so it can still be revoked after local state is
        // wiped.
        var tokenToRevoke = _currentSessionToken;

        _currentSessionToken = null;
        CurrentUser = null;

        DeleteStoredToken();
        SessionChanged?.Invoke(this, EventArgs.Empty);

        if (!string.IsNullOrWhiteSpace(tokenToRevoke))
        {
            // Revocation is not awaited, so logout completes locally at once; RevokeSessionAsync
            // reports failure as false, which is ignored.
            _ = RevokeInBackgroundAsync(tokenToRevoke);
        }
    }
    
    private async Task RevokeInBackgroundAsync(string token)
    {
        await _authService.RevokeSessionAsync(token);
    }
    
    private static bool ShouldDeleteToken(string? reason)
    {
        return reason is
            "invalid_session" or
            "session_revoked" or
            "session_expired" or
            "launcher_access_denied";
    }

    private void SaveToken(string token)
    {
        Directory.CreateDirectory(_sessionDirectory);

        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(token),
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);

        // The real file is replaced only after the whole encrypted token is written to the temp
        // file.
        var tempPath = SessionFilePath + ".tmp";

        File.WriteAllBytes(tempPath, protectedBytes);

        File.Move(
            tempPath,
            SessionFilePath,
            overwrite: true);
    }
    
    private string? LoadToken()
    {
        if (!File.Exists(SessionFilePath))
        {
            return null;
        }

        var protectedBytes = File.ReadAllBytes(SessionFilePath);

        var unprotectedBytes = System.Security.Cryptography.ProtectedData.Unprotect(
            protectedBytes,
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);

        return System.Text.Encoding.UTF8.GetString(unprotectedBytes);
    }

    private void DeleteStoredToken()
    {
        try
        {
            if (File.Exists(SessionFilePath))
            {
                File.Delete(SessionFilePath);
            }

            // A temp file left by an interrupted save is removed too.
            var tempPath = SessionFilePath + ".tmp";

            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch
        {
            // Нет смысла мешать выходу/ошибке токена из-за удаления файла.
        }
    }
}

namespace Launcher.Services;

/// <summary>Регистрирует учётную запись пользователя на бэкенде.</summary>
public interface IBackendAccountService
{
    Task EnsureAccountRegisteredAsync(string authUserId, string username, string? email = null);
}
